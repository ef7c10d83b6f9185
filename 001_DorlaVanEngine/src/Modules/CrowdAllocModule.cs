using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace DorlaVan.Engine
{
  /// <summary>
  /// The transpiler helpers that the Alloc* modules share (UiAllocModule reads them through
  /// <c>using static</c>). The instruction matching is AllocFixesModule's own; the rest adds the
  /// module name to every report and guards each rewrite against other transpilers and throws.
  /// </summary>
  internal static class CrowdAllocModule
  {
    internal static class Il
    {
      /// <summary>
      /// Keyed by the site text (type, method and what), holding the last count logged, so a
      /// repeated outcome is not logged twice.
      /// </summary>
      static readonly Dictionary<string, int> s_reported = new Dictionary<string, int>();

      // the engine and its labs
      internal static bool Ours(string owner)
      {
        // A null owner is never ours, so an ownerless patch counts as foreign.
        return owner == EnginePlugin.Guid
          || owner != null && owner.StartsWith("valheim.dorlavan.lab", StringComparison.Ordinal);
      }

      internal static int Find(List<CodeInstruction> code, int start, params Func<CodeInstruction, bool>[] pattern)
      {
        return AllocFixesModule.Find(code, start, pattern);
      }

      internal static void Set(CodeInstruction ci, OpCode opcode, object operand)
      {
        AllocFixesModule.Set(ci, opcode, operand);
      }

      internal static bool Unlabeled(CodeInstruction ci)
      {
        return AllocFixesModule.Unlabeled(ci);
      }

      internal static bool IsValueLoad(CodeInstruction ci)
      {
        return AllocFixesModule.IsValueLoad(ci);
      }

      /// <summary>True when every game member the feature needs resolved; else it is logged and left out.</summary>
      internal static bool Ready(string module, string feature, params (string Name, MethodInfo Method)[] needs)
      {
        // Goes through every need rather than stopping at the first gap, so each missing member
        // gets its own warning.
        bool ready = true;
        foreach (var need in needs)
        {
          if (need.Method != null) continue;
          EnginePlugin.Log.LogWarning($"{module}: {feature}: {need.Name} not found, left as in the game.");
          ready = false;
        }
        return ready;
      }

      internal static void Transpile(Harmony harmony, string module, Type type, string method, MethodInfo transpiler)
      {
        string site = $"{type.Name}.{method}";
        try
        {
          MethodInfo original = AccessTools.DeclaredMethod(type, method);
          if (original == null)
          {
            EnginePlugin.Log.LogWarning($"{module}: {site} not found, left as it is.");
            return;
          }
          // Priority.Last runs this transpiler after the others on the method, so it matches
          // against their output.
          harmony.Patch(original, transpiler: new HarmonyMethod(transpiler) { priority = Priority.Last });
        }
        catch (Exception e)
        {
          // Patch failures are logged, not thrown, so one failing site does not stop the other
          // sites from being patched.
          EnginePlugin.Log.LogError($"{module}: {site} not patched: {e}");
        }
      }

      /// <summary>The owner of another mod's transpiler (or IL manipulator) on the method, else null.</summary>
      internal static string ForeignTranspiler(MethodBase original)
      {
        if (original == null) return null;
        Patches patches;
        try { patches = Harmony.GetPatchInfo(original); }
        catch (Exception) { return "an unreadable patch list"; }
        if (patches == null) return null;
        foreach (Patch p in patches.Transpilers) if (!Ours(p.owner)) return p.owner ?? "?";
        foreach (Patch p in patches.ILManipulators) if (!Ours(p.owner)) return p.owner ?? "?";
        return null;
      }

      /// <summary>
      /// Runs the rewrite on copies of the instructions; when it throws, the method is left as it is.
      /// </summary>
      internal static IEnumerable<CodeInstruction> Guard(IEnumerable<CodeInstruction> code, MethodBase original,
        string module, Func<List<CodeInstruction>, List<CodeInstruction>> rewrite)
      {
        var list = new List<CodeInstruction>(code);
        var copy = new List<CodeInstruction>(list.Count);
        // The rewrite works on copies, so instructions it changed before throwing never reach the
        // returned list.
        foreach (CodeInstruction ci in list) copy.Add(new CodeInstruction(ci));
        try
        {
          return rewrite(copy);
        }
        catch (Exception e)
        {
          Report(module, original, $"left as it is, the rewrite threw: {e}", -1, 0);
          return list;
        }
      }

      /// <summary>
      /// Swaps every matching call for its replacement when the method makes exactly the expected number of
      /// them (each replacement is a static taking the call's own arguments); otherwise nothing is swapped.
      /// </summary>
      internal static int SwapGroup(List<CodeInstruction> list, MethodBase original, string module, string what,
        Func<CodeInstruction, bool> match, Func<CodeInstruction, MethodInfo> to, int expected)
      {
        var hits = new List<CodeInstruction>();
        foreach (CodeInstruction ci in list) if (match(ci)) hits.Add(ci);
        // All or nothing: with 3 expected and 4 found, none of the 4 is swapped and 0 is returned.
        if (hits.Count == expected)
          foreach (CodeInstruction ci in hits) Set(ci, OpCodes.Call, to(ci));
        Report(module, original, what, hits.Count, expected);
        return hits.Count == expected ? hits.Count : 0;
      }

      /// <summary>SwapGroup over the whole method, guarded, and not where another mod transpiles it.</summary>
      internal static IEnumerable<CodeInstruction> SwapAll(IEnumerable<CodeInstruction> code, MethodBase original,
        string module, string what, Func<CodeInstruction, bool> match, Func<CodeInstruction, MethodInfo> to, int expected)
      {
        return Guard(code, original, module, list =>
        {
          // Checked at transpile time, since another mod may have patched the method after this
          // module was set up.
          string foreign = ForeignTranspiler(original);
          if (foreign != null)
            Report(module, original, $"left as it is: transpiled by {foreign}", -1, 0);
          else
            SwapGroup(list, original, module, what, match, to, expected);
          return list;
        });
      }

      /// <summary>
      /// One log line per site and outcome: n found of expected (0: any), or, with n below zero, what
      /// happened instead.
      /// </summary>
      internal static void Report(string module, MethodBase original, string what, int n, int expected)
      {
        string site = $"{(original != null ? $"{original.DeclaringType?.Name}.{original.Name}" : "?")}: {what}";
        // Logs again only when the count for a site changes, for example from 2 to 0 after another
        // mod patched it.
        if (s_reported.TryGetValue(site, out int last) && last == n) return;
        s_reported[site] = n;
        if (n < 0)
          EnginePlugin.Log.LogWarning($"{module}: {site}");
        else if (n == 0)
          EnginePlugin.Log.LogWarning($"{module}: {site}: not found (changed by another mod?), left as it is.");
        else if (expected > 0 && n != expected)
          EnginePlugin.Log.LogWarning($"{module}: {site}: {n} sites where the game has {expected} "
            + "(added by another mod or an update?), left as it is.");
        else
          EnginePlugin.Log.LogInfo($"{module}: {site} x{n}");
      }
    }
  }
}
