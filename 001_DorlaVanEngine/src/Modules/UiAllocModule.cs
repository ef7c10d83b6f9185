/*
 * Speeds up the game's HUD text by rewriting the IL of several HUD and inventory methods so their
 * number and timer formatting calls go to static replacements here, which return strings stored
 * per value instead of building new ones. Install registers each group of transpilers only after
 * Il.Ready accepts the library methods it matches. Each transpiler then finds its call pattern,
 * patches only when the expected number of sites is found, and reports the result. At run time the
 * replacements check the AllocHudText switch and use the game's call for out-of-range input.
 * Otherwise they fill lazily grown tables or a dictionary, counting hits in Cached and misses in
 * Built, and with AllocVerify on the game's own string wins any disagreement.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using static DorlaVan.Engine.CrowdAllocModule;

namespace DorlaVan.Engine
{
  /// <summary>
  /// HUD text caching: the HUD's per-frame number and timer texts (ToFastString(int),
  /// int.ToString, Concat, Format, GetTimeString) are swapped for strings built once per value.
  /// Every swap is guarded against other transpilers and counted.
  /// </summary>
  [EngineModule]
  public static class UiAllocModule
  {
    /// <summary>
    /// Main switch. Every replacement reads s_feature.On on each call, so turning it off makes the
    /// patched sites produce the game's output without removing any patch.
    /// </summary>
    static readonly Feature s_feature = Features.Register(
      "AllocHudText", true,
      "HUD numbers (health, stamina, eitr, food timers, status effect timers, mount bars, "
      + "inventory stack and quality counts) reuse strings built once per value.");

    /// <summary>
    /// When on, every cached path also computes the game's string and passes both through Verify.
    /// </summary>
    static readonly Feature s_verify = Features.Register(
      "AllocVerify", false,
      "Lab: also runs the game's own call next to each Alloc* replacement, uses its answer "
      + "and logs any difference. Slower.");

    /// <summary>
    /// The transpilers match call instructions against these exact overloads, and Install hands
    /// them to Il.Ready before registering each group that depends on them.
    /// </summary>
    static readonly System.Reflection.MethodInfo s_toFastString =
      AccessTools.Method(typeof(StringExtensionMethods), nameof(StringExtensionMethods.ToFastString),
        new[] { typeof(int) });
    static readonly System.Reflection.MethodInfo s_intToString =
      AccessTools.Method(typeof(int), nameof(int.ToString), Type.EmptyTypes);
    static readonly System.Reflection.MethodInfo s_concat2 =
      AccessTools.Method(typeof(string), nameof(string.Concat), new[] { typeof(string), typeof(string) });
    static readonly System.Reflection.MethodInfo s_format2 =
      AccessTools.Method(typeof(string), nameof(string.Format), new[] { typeof(string), typeof(object), typeof(object) });
    static readonly System.Reflection.MethodInfo s_getTimeString =
      AccessTools.Method(typeof(StatusEffect), nameof(StatusEffect.GetTimeString),
        new[] { typeof(float), typeof(bool), typeof(bool) });

    /// <summary>
    /// Cached counts answers served from a table and Built counts strings created and stored; every
    /// replacement that reaches its cache bumps one of them.
    /// </summary>
    public static long Cached;
    public static long Built;
    public static long VerifyChecks;
    public static long VerifyMismatches;
    public static int SitesPatched;
    public static int SitesLeft;
    /// <summary>
    /// Last result of TimeStringPatchedNow, returned between its periodic checks.
    /// </summary>
    public static bool TimeStringPatched;

    // telemetry: one counter per callsite
    public static long HealthTexts;
    public static long StaminaTexts;
    public static long AdrenalineTexts;
    public static long EitrTexts;
    public static long MountTexts;
    public static long FoodTexts;
    public static long GuardianPowerTexts;
    public static long IconTexts;
    public static long EnemyHudTexts;
    public static long InventoryTexts;

    // ints 0 .. MaxInt are cached; anything else runs the original
    const int MaxInt = 65536;
    // food timers arrive as suffix-specific string concatenations
    const int MaxSuffixed = 4096;

    /// <summary>
    /// Indexed by the int itself, where null marks a value not built yet; it grows by doubling from
    /// 512 up to MaxInt entries.
    /// </summary>
    static string[] s_ints = new string[512];

    /// <summary>
    /// Per-suffix cache for food timers: Texts[v] holds v followed by Suffix, grown by doubling up
    /// to MaxSuffixed entries.
    /// </summary>
    sealed class SuffixTable
    {
      internal readonly string Suffix;
      internal string[] Texts = new string[64];
      internal SuffixTable(string suffix) { Suffix = suffix; }
    }

    /// <summary>
    /// Starts empty, and SuffixFor replaces the whole array when a suffix is added.
    /// </summary>
    static SuffixTable[] s_suffixes = new SuffixTable[0];

    // "{0}/{1}" counts (inventory slots) - value pairs interned once,
    // same strings the game's former Format call returned
    const string StackFormat = "{0}/{1}";
    /// <summary>
    /// When the dictionary holds this many pairs, StackText clears it entirely.
    /// </summary>
    const int MaxStackTexts = 4096;
    /// <summary>
    /// Keyed by stack in the high 32 bits and max in the low 32 bits; see StackText.
    /// </summary>
    static readonly Dictionary<long, string> s_stackTexts = new Dictionary<long, string>(256);

    // GetTimeString for the UI callers (status icons, guardian power bar): one table per
    // flag combination, built lazily
    const int MaxSeconds = 7200;
    /// <summary>
    /// Indexed by the flags value from TimeText, with bit 1 for sufix and bit 0 for
    /// alwaysShowMinutes; each table stays null until first use.
    /// </summary>
    static readonly string[][] s_times = new string[4][];
    /// <summary>
    /// Countdown to the next patch-info check in TimeStringPatchedNow; 0 forces a check on the next
    /// call.
    /// </summary>
    static int s_timeCheckIn;

    /// <summary>
    /// Finds replacement methods by name on this class; callers pass nameof so the names track the
    /// methods.
    /// </summary>
    static System.Reflection.MethodInfo Ours(string name)
    {
      return AccessTools.DeclaredMethod(typeof(UiAllocModule), name);
    }

    /// <summary>
    /// The groups are independent: one that Il.Ready rejects is skipped while the others are still
    /// registered.
    /// </summary>
    static void Install(Harmony harmony)
    {
      if (Il.Ready("UiAlloc", "AllocHudText (Hud bars)",
        ("StringExtensionMethods.ToFastString(int)", s_toFastString)))
      {
        // UpdateHealth/Stamina/Adrenaline/Eitr share the shape; UpdateMount has two sites
        foreach (string method in new[] { "UpdateHealth", "UpdateStamina", "UpdateAdrenaline",
          "UpdateEitr", "UpdateMount" })
          Il.Transpile(harmony, "UiAlloc", typeof(Hud), method, Ours(nameof(FastStringSites)));
      }

      if (Il.Ready("UiAlloc", "AllocHudText (food timers)",
        ("int.ToString()", s_intToString), ("string.Concat(string, string)", s_concat2)))
        Il.Transpile(harmony, "UiAlloc", typeof(Hud), "UpdateFood", Ours(nameof(FoodSites)));

      if (Il.Ready("UiAlloc", "AllocHudText (time texts)",
        ("StatusEffect.GetTimeString(float, bool, bool)", s_getTimeString)))
      {
        Il.Transpile(harmony, "UiAlloc", typeof(Hud), "UpdateGuardianPower", Ours(nameof(TimeSites)));
        Il.Transpile(harmony, "UiAlloc", typeof(StatusEffect), "GetIconText", Ours(nameof(TimeSites)));
      }

      if (Il.Ready("UiAlloc", "AllocHudText (enemy HUD)",
        ("int.ToString()", s_intToString)))
        Il.Transpile(harmony, "UiAlloc", typeof(EnemyHud), "UpdateHuds", Ours(nameof(EnemyHudSites)));

      if (Il.Ready("UiAlloc", "AllocHudText (inventory)",
        ("int.ToString()", s_intToString), ("string.Format(string, object, object)", s_format2)))
        Il.Transpile(harmony, "UiAlloc", typeof(InventoryGrid), "UpdateGui", Ours(nameof(InventorySites)));

      // Resetting the countdown makes the next TimeText call re-read GetTimeString's patch info
      // instead of trusting a state kept while the feature was off.
      s_feature.Switched += (bool on) =>
      {
        if (on) s_timeCheckIn = 0;
      };
    }

    /// <summary>
    /// Every mismatch is counted, but only the first 50 are logged.
    /// </summary>
    static void Mismatch(string site, string ours, string game)
    {
      VerifyMismatches++;
      if (VerifyMismatches <= 50)
        EnginePlugin.Log.LogWarning($"AllocVerify: {site}: cached '{ours}' vs the game's '{game}'");
    }

    // --- bars: ToFastString(int) ---------------------------------------------------------------

    static IEnumerable<CodeInstruction> FastStringSites(IEnumerable<CodeInstruction> code,
      System.Reflection.MethodBase original)
    {
      // UpdateMount has two ToFastString sites
      int expected = original?.Name == "UpdateMount" ? 2 : 1;
      // Each matched ToFastString call is retargeted to the counter method picked from the patched
      // method's name; 2 sites are expected in UpdateMount and 1 elsewhere.
      return Il.SwapAll(code, original, "UiAlloc", "ToFastString -> cached",
        ci => ci.Calls(s_toFastString),
        _ => Ours(FastTextFor(original)), expected);
    }

    /// <summary>
    /// Any other name falls back to FastText, which caches the same way without a per-bar counter.
    /// </summary>
    static string FastTextFor(System.Reflection.MethodBase original)
    {
      switch (original?.Name)
      {
        case "UpdateHealth": return nameof(FastTextHealth);
        case "UpdateStamina": return nameof(FastTextStamina);
        case "UpdateAdrenaline": return nameof(FastTextAdrenaline);
        case "UpdateEitr": return nameof(FastTextEitr);
        case "UpdateMount": return nameof(FastTextMount);
        default: return nameof(FastText);
      }
    }

    // --- status timers: StatusEffect.GetTimeString(t, true|false, true|false) --------------------

    // UpdateGuardianPower and GetIconText
    static IEnumerable<CodeInstruction> TimeSites(IEnumerable<CodeInstruction> code,
      System.Reflection.MethodBase original)
    {
      // GetIconText is declared on StatusEffect, so its site goes to TimeTextIcon and the Hud site
      // goes to TimeTextGuardianPower. Both keep GetTimeString's (float, bool, bool) signature, so
      // swapping the call needs no other stack change.
      return Il.SwapAll(code, original, "UiAlloc", "GetTimeString -> cached",
        ci => ci.Calls(s_getTimeString),
        _ => Ours(original?.DeclaringType == typeof(StatusEffect)
          ? nameof(TimeTextIcon) : nameof(TimeTextGuardianPower)), 1);
    }

    // --- EnemyHud: two int.ToString() sites -----------------------------------------------------

    static IEnumerable<CodeInstruction> EnemyHudSites(IEnumerable<CodeInstruction> code,
      System.Reflection.MethodBase original)
    {
      // Two sites are expected. int.ToString() is an instance call on a value type, so the IL
      // pushes the int's address, and IntTextEnemyHud takes ref int to consume that same stack.
      return Il.SwapAll(code, original, "UiAlloc", "int.ToString -> cached",
        ci => ci.Calls(s_intToString), _ => Ours(nameof(IntTextEnemyHud)), 2);
    }

    // --- food timers: int + suffix --------------------------------------------------------------

    // food timers: int.ToString() + constant suffix
    static IEnumerable<CodeInstruction> FoodSites(IEnumerable<CodeInstruction> code,
      System.Reflection.MethodBase original)
    {
      // Il.Guard hands over the instruction list, and FoodSitesIn does the matching and editing.
      return Il.Guard(code, original, "UiAlloc", list => FoodSitesIn(list, original));
    }

    static List<CodeInstruction> FoodSitesIn(List<CodeInstruction> list, System.Reflection.MethodBase original)
    {
      // If another mod has transpiled UpdateFood, the list comes back unchanged and is reported
      // with count -1.
      string foreign = Il.ForeignTranspiler(original);
      if (foreign != null)
      {
        Il.Report("UiAlloc", original, $"left as it is: transpiled by {foreign}", -1, 0);
        return list;
      }

      // ldloca + int.ToString() + ldstr + Concat -> IntSuffixText(ref value, suffix)
      var sites = new List<int>();
      // Scans for the four-instruction pattern. Unlabeled on the last three means no branch lands
      // inside it, so turning them into other instructions cannot strand a jump; each search
      // resumes after the previous hit.
      for (int from = 0; ;)
      {
        int hit = Il.Find(list, from,
          ci => ci.opcode == OpCodes.Ldloca_S || ci.opcode == OpCodes.Ldloca,
          ci => ci.Calls(s_intToString) && Il.Unlabeled(ci),
          ci => ci.opcode == OpCodes.Ldstr && ci.operand is string && Il.Unlabeled(ci),
          ci => ci.Calls(s_concat2) && Il.Unlabeled(ci));
        if (hit < 0) break;
        sites.Add(hit);
        from = hit + 4;
      }
      // Only exactly two matches are patched. The ToString becomes a nop, leaving the local's
      // address and the suffix on the stack, and Concat becomes IntSuffixText(ref int, string),
      // which consumes both.
      if (sites.Count == 2)
      {
        foreach (int at in sites)
        {
          Il.Set(list[at + 1], OpCodes.Nop, null);
          Il.Set(list[at + 3], OpCodes.Call, Ours(nameof(IntSuffixText)));
        }
      }
      // Reports the number of sites found against the expected 2, whether or not they were
      // patched.
      Il.Report("UiAlloc", original, "int.ToString() + suffix -> cached", sites.Count, 2);
      return list;
    }

    // --- inventory: StackFormat, concat and int texts -------------------------------------------

    // InventoryGrid.UpdateGui: the int texts and the "{0}/{1}" stack counts
    static IEnumerable<CodeInstruction> InventorySites(IEnumerable<CodeInstruction> code,
      System.Reflection.MethodBase original)
    {
      return Il.Guard(code, original, "UiAlloc", list => InventorySitesIn(list, original));
    }

    static List<CodeInstruction> InventorySitesIn(List<CodeInstruction> list,
      System.Reflection.MethodBase original)
    {
      string foreign = Il.ForeignTranspiler(original);
      if (foreign != null)
      {
        Il.Report("UiAlloc", original, $"left as it is: transpiled by {foreign}", -1, 0);
        return list;
      }

      // The two plain int.ToString sites go to IntTextInventory before the stack-count search
      // runs.
      Il.SwapGroup(list, original, "UiAlloc", "int.ToString -> cached",
        ci => ci.Calls(s_intToString), _ => Ours(nameof(IntTextInventory)), 2);

      // the stack counts: ldstr + load + ldfld + box int + load + ldfld + ldfld + box int + Format(string, object, object)
      // -> StackText(format, stack, max) - the value pair interned
      var sites = new List<int>();
      for (int from = 0; ;)
      {
        // The first load and ldfld yield stack and the second load with two ldfld yields max; each
        // is boxed for Format(string, object, object).
        int hit = Il.Find(list, from,
          ci => ci.opcode == OpCodes.Ldstr && ci.operand is string format && format == StackFormat,
          ci => Il.IsValueLoad(ci) && Il.Unlabeled(ci),
          ci => ci.opcode == OpCodes.Ldfld && Il.Unlabeled(ci),
          ci => IsBoxInt(ci) && Il.Unlabeled(ci),
          ci => Il.IsValueLoad(ci) && Il.Unlabeled(ci),
          ci => ci.opcode == OpCodes.Ldfld && Il.Unlabeled(ci),
          ci => ci.opcode == OpCodes.Ldfld && Il.Unlabeled(ci),
          ci => IsBoxInt(ci) && Il.Unlabeled(ci),
          ci => ci.Calls(s_format2) && Il.Unlabeled(ci));
        if (hit < 0) break;
        sites.Add(hit);
        from = hit + 9;
      }
      // Only a single match is patched. Both box instructions become nops so the raw ints stay on
      // the stack, and Format becomes StackText(string, int, int), which takes them in the same
      // order.
      if (sites.Count == 1)
      {
        int at = sites[0];
        Il.Set(list[at + 3], OpCodes.Nop, null);
        Il.Set(list[at + 7], OpCodes.Nop, null);
        Il.Set(list[at + 8], OpCodes.Call, Ours(nameof(StackText)));
      }
      Il.Report("UiAlloc", original, "\"{0}/{1}\" stack text -> cached", sites.Count, 1);

      return list;
    }

    static bool IsBoxInt(CodeInstruction ci)
    {
      // Only a box of int qualifies, so a boxed value of any other type leaves the pattern
      // unmatched.
      return ci.opcode == OpCodes.Box && ci.operand is Type box && box == typeof(int);
    }

    // --- replacements ---------------------------------------------------------------------------

    static string CachedInt(int value)
    {
      // Callers pass only 0 .. MaxInt - 1. Example: a 512-entry array and value 1000 doubles to
      // 1024, while value 40000 doubles to 65536, the cap, which still covers the highest index
      // 65535.
      if (value >= s_ints.Length)
      {
        int length = s_ints.Length;
        while (length <= value) length *= 2;
        Array.Resize(ref s_ints, Math.Min(length, MaxInt));
      }
      string text = s_ints[value];
      // The new string is stored, so later calls with the same value get that same instance back.
      if (text == null)
      {
        Built++;
        return s_ints[value] = value.ToString();
      }
      Cached++;
      return text;
    }

    // int.ToString() outside 0 .. MaxInt (negatives, huge values) runs the original
    static string IntText(ref int value)
    {
      int v = value;
      // The uint cast folds negatives into the range check: -1 becomes 4294967295, which is above
      // MaxInt, so it takes the game's path just like 65536 and up.
      if (!s_feature.On || (uint)v >= MaxInt) return v.ToString();
      string text = CachedInt(v);
      return s_verify.On ? Verify("int.ToString", text, v.ToString()) : text;
    }

    /// <summary>
    /// Takes ref int to match the address the patched call site already pushes; IntTextInventory
    /// does the same.
    /// </summary>
    static string IntTextEnemyHud(ref int value)
    {
      EnemyHudTexts++;
      return IntText(ref value);
    }

    static string IntTextInventory(ref int value)
    {
      InventoryTexts++;
      return IntText(ref value);
    }

    // one method per bar, each counted in its own field
    static string FastTextHealth(int value) { HealthTexts++; return FastText(value); }
    static string FastTextStamina(int value) { StaminaTexts++; return FastText(value); }
    static string FastTextAdrenaline(int value) { AdrenalineTexts++; return FastText(value); }
    static string FastTextEitr(int value) { EitrTexts++; return FastText(value); }
    static string FastTextMount(int value) { MountTexts++; return FastText(value); }

    /// <summary>
    /// ToFastString(int) is a static method taking the int by value, so these replacements take int
    /// rather than ref int; the range check matches IntText.
    /// </summary>
    static string FastText(int value)
    {
      if (!s_feature.On || (uint)value >= MaxInt)
        return StringExtensionMethods.ToFastString(value);
      string text = CachedInt(value);
      return s_verify.On
        ? Verify("ToFastString", text, StringExtensionMethods.ToFastString(value))
        : text;
    }

    static string IntSuffixText(ref int value, string suffix)
    {
      FoodTexts++;
      int v = value;
      // A null suffix or a value outside 0 .. MaxSuffixed - 1 is concatenated directly and never
      // stored.
      if (!s_feature.On || (uint)v >= MaxSuffixed || suffix == null)
        return v.ToString() + suffix;
      SuffixTable table = SuffixFor(suffix);
      // Example: value 1500 in a 64-entry table doubles it to 2048; value 3000 reaches 4096, the
      // MaxSuffixed cap.
      if (v >= table.Texts.Length)
      {
        int length = table.Texts.Length;
        while (length <= v) length *= 2;
        Array.Resize(ref table.Texts, Math.Min(length, MaxSuffixed));
      }
      string text = table.Texts[v];
      if (text == null)
      {
        Built++;
        text = table.Texts[v] = v.ToString() + suffix;
      }
      else
        Cached++;
      return s_verify.On
        ? Verify("int.ToString() + suffix", text, v.ToString() + suffix)
        : text;
    }

    /// <summary>
    /// Literal suffixes loaded by ldstr are interned, so the reference pass usually hits. The
    /// equality pass still finds the table for an equal string held in another instance, and only a
    /// truly new suffix appends one table.
    /// </summary>
    static SuffixTable SuffixFor(string suffix)
    {
      SuffixTable[] suffixes = s_suffixes;
      for (int i = 0; i < suffixes.Length; i++)
        if (ReferenceEquals(suffixes[i].Suffix, suffix)) return suffixes[i];
      for (int i = 0; i < suffixes.Length; i++)
        if (suffixes[i].Suffix == suffix) return suffixes[i];
      // a new constant showed up: the array is swapped whole (other threads keep the old one)
      var table = new SuffixTable(suffix);
      var grown = new SuffixTable[suffixes.Length + 1];
      Array.Copy(suffixes, grown, suffixes.Length);
      grown[suffixes.Length] = table;
      s_suffixes = grown;
      return table;
    }

    // "{0}/{1}" with non-negative values, interned by the pair; the table is cleared when full
    static string StackText(string format, int stack, int max)
    {
      InventoryTexts++;
      // The feature being off, a negative count, or any format other than "{0}/{1}" (by reference
      // or by value) goes straight to string.Format.
      if (!s_feature.On || stack < 0 || max < 0 || format == null
        || !ReferenceEquals(format, StackFormat) && format != StackFormat)
        return string.Format(format, stack, max);
      // Example: stack 3 and max 20 give (3 << 32) | 20 = 12884901908. The uint cast keeps max
      // from sign-extending into the stack half.
      long key = ((long)stack << 32) | (uint)max;
      if (!s_stackTexts.TryGetValue(key, out string text))
      {
        Built++;
        text = string.Format(format, stack, max);
        // Clearing everything at MaxStackTexts bounds memory; any pair dropped this way is simply
        // rebuilt on its next use.
        if (s_stackTexts.Count >= MaxStackTexts) s_stackTexts.Clear();
        s_stackTexts[key] = text;
      }
      else
        Cached++;
      return s_verify.On
        ? Verify("inventory stack text", text, string.Format(format, stack, max))
        : text;
    }

    // GetTimeString(time, sufix, alwaysShowMinutes): interned by whole seconds (rounded up)
    // and flags; anything outside 1 .. MaxSeconds runs the original
    static string TimeTextGuardianPower(float time, bool sufix, bool alwaysShowMinutes)
    {
      GuardianPowerTexts++;
      return TimeText(time, sufix, alwaysShowMinutes);
    }

    static string TimeTextIcon(float time, bool sufix, bool alwaysShowMinutes)
    {
      IconTexts++;
      return TimeText(time, sufix, alwaysShowMinutes);
    }

    static string TimeText(float time, bool sufix, bool alwaysShowMinutes)
    {
      // !(time > 0f) also sends NaN to the game's call, as does any time TimeStringPatchedNow
      // reports another mod on GetTimeString.
      if (!s_feature.On || !(time > 0f) || TimeStringPatchedNow())
        return StatusEffect.GetTimeString(time, sufix, alwaysShowMinutes);
      // Example: 12.3 becomes 13, and results of MaxSeconds or more use the game's call.
      int seconds = Mathf.CeilToInt(time);
      if (seconds < 1 || seconds >= MaxSeconds)
        return StatusEffect.GetTimeString(time, sufix, alwaysShowMinutes);
      // Example: sufix true with alwaysShowMinutes false gives flags 2.
      int flags = (sufix ? 2 : 0) | (alwaysShowMinutes ? 1 : 0);
      var texts = s_times[flags];
      // Tables start at 64 entries and double; seconds 100 in a 64-entry table grows it to 128,
      // and the length never exceeds MaxSeconds, which is above every allowed index.
      if (texts == null || seconds >= texts.Length)
      {
        int length = texts != null ? texts.Length : 64;
        while (length <= seconds) length *= 2;
        length = Math.Min(length, MaxSeconds);
        if (texts == null) texts = new string[length];
        else Array.Resize(ref texts, length);
        s_times[flags] = texts;
      }
      string text = texts[seconds];
      if (text == null)
      {
        Built++;
        // The text is built from the first time seen for this rounded second and flag pair, then
        // returned for every later time that rounds the same way.
        text = texts[seconds] = StatusEffect.GetTimeString(time, sufix, alwaysShowMinutes);
      }
      else
        Cached++;
      return s_verify.On
        ? Verify("StatusEffect.GetTimeString", text, StatusEffect.GetTimeString(time, sufix, alwaysShowMinutes))
        : text;
    }

    // anyone else patching GetTimeString: the text is built the game's way until they are
    // gone (re-checked every 600 calls)
    static bool TimeStringPatchedNow()
    {
      // Between checks the last result is returned. The countdown starts at 0, so the very first
      // call checks.
      if (--s_timeCheckIn > 0) return TimeStringPatched;
      s_timeCheckIn = 600;
      bool patched = false;
      // Any prefix, postfix, transpiler, finalizer or IL manipulator whose owner Il.Ours rejects
      // makes the method count as foreign-patched.
      var info = s_getTimeString == null ? null : Harmony.GetPatchInfo(s_getTimeString);
      if (info != null)
        foreach (var patch in info.Prefixes) patched |= !Il.Ours(patch.owner);
      if (info != null)
        foreach (var patch in info.Postfixes) patched |= !Il.Ours(patch.owner);
      if (info != null)
        foreach (var patch in info.Transpilers) patched |= !Il.Ours(patch.owner);
      if (info != null)
        foreach (var patch in info.Finalizers) patched |= !Il.Ours(patch.owner);
      if (info != null)
        foreach (var patch in info.ILManipulators) patched |= !Il.Ours(patch.owner);
      // Logs only when the state changes, not at every check.
      if (patched != TimeStringPatched)
        EnginePlugin.Log.LogInfo(patched
          ? "AllocHudText: StatusEffect.GetTimeString is patched by another mod; time texts are not cached."
          : "AllocHudText: StatusEffect.GetTimeString unpatched; time texts are cached.");
      TimeStringPatched = patched;
      return patched;
    }

    static string Verify(string site, string ours, string game)
    {
      VerifyChecks++;
      // Equal strings return the cached one; otherwise Mismatch counts it and the game's string is
      // returned.
      if (string.Equals(ours, game)) return ours;
      Mismatch(site, ours, game);
      return game;
    }
  }
}
