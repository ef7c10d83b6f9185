using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace DorlaVan.Api;

/// <summary>The mechanics registry. A mod that wants a hard rule forces a mechanic on or off and
/// nothing else overrides it; when it lets go, the player's own setting applies again.</summary>
public static class Mechanics
{
    /// <summary>Version of this API.</summary>
    public const string ApiVersion = "1.0";

    /// <summary>The friendly-crossing mechanic.</summary>
    public const string FriendlyCross = "friendly.cross";

    /// <summary>Raised when a mechanic turns on or off.</summary>
    public static event Action<string, bool> Changed;

    /// <summary>Asked before a player crosses; a non-null answer replaces the verdict.</summary>
    public static event Func<Player, TeleportWorld, TeleportWorld, bool, bool?> CanPlayerCross;

    /// <summary>Raised after a crossing completed.</summary>
    public static event Action<Player, TeleportWorld, TeleportWorld> PlayerCrossed;

    /// <summary>The registered mechanic names, for a consumer that builds its own menu or audit.</summary>
    public static IReadOnlyList<string> All { get; } = new[] { FriendlyCross };

    /// <summary>
    /// Per mechanic, a stack of forcings whose last entry is the innermost; Force keeps each owner
    /// in it at most once.
    /// </summary>
    private static readonly Dictionary<string, List<(string Owner, bool On)>> s_forced =
        new Dictionary<string, List<(string Owner, bool On)>>();

    /// <summary>
    /// A mechanic counts as known only once bound here; Force refuses any other name.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<bool>> s_config =
        new Dictionary<string, ConfigEntry<bool>>();

    /// <summary>Whether <paramref name="mechanic"/> is on: the innermost forcing while one is
    /// active, else the player's own setting.</summary>
    public static bool IsOn(string mechanic)
    {
        if (mechanic != null && s_forced.TryGetValue(mechanic, out var stack) && stack.Count > 0)
            return stack[stack.Count - 1].On;
        // A null or unbound mechanic reads as off.
        return mechanic != null && s_config.TryGetValue(mechanic, out var e) && e.Value;
    }

    /// <summary>True while a mod holds a forcing on <paramref name="mechanic"/> — and who holds the
    /// innermost one. Always false for a mechanic nothing is forcing.</summary>
    public static bool IsForced(string mechanic, out string owner)
    {
        owner = null;
        if (mechanic == null || !s_forced.TryGetValue(mechanic, out var stack) || stack.Count == 0)
            return false;
        owner = stack[stack.Count - 1].Owner;
        return true;
    }

    /// <summary>Forces <paramref name="mechanic"/> on or off, naming who is asking. The innermost
    /// forcing wins; <see cref="Release"/> lets the next one down take over. Returns false for an
    /// unknown mechanic.</summary>
    public static bool Force(string mechanic, bool on, string owner)
    {
        if (mechanic == null || !s_config.ContainsKey(mechanic))
            return false;
        // A null owner is stored as the empty string, which Release matches the same way.
        owner ??= "";
        // Read before the stack changes so Notify raises Changed only when the effective value
        // flips.
        bool was = IsOn(mechanic);
        if (!s_forced.TryGetValue(mechanic, out var stack))
            s_forced[mechanic] = stack = new List<(string, bool)>();
        // Re-forcing moves the owner to the top: A on, B off, then A on again leaves A innermost
        // and the mechanic on.
        stack.RemoveAll(x => x.Owner == owner);          // one forcing per mod, not a pile of them
        stack.Add((owner, on));
        Plugin.Log?.LogInfo($"[API] {mechanic} forced {(on ? "on" : "off")} by {owner}");
        Notify(mechanic, was);
        return true;
    }

    /// <summary>Lets `owner` stop forcing a mechanic (no-op if they held none).</summary>
    public static void Release(string mechanic, string owner)
    {
        if (mechanic == null || !s_forced.TryGetValue(mechanic, out var stack))
            return;
        bool was = IsOn(mechanic);
        // Releasing an owner below the top leaves the effective value as it was, so Notify raises
        // nothing.
        if (stack.RemoveAll(x => x.Owner == (owner ?? "")) > 0)
            Plugin.Log?.LogInfo($"[API] {mechanic} no longer forced by {owner}");
        Notify(mechanic, was);
    }

    /// <summary>Releases every mechanic <paramref name="owner"/> forced — for a mod that is unloading.</summary>
    public static void ReleaseAll(string owner)
    {
        foreach (string mechanic in All)
            Release(mechanic, owner);
    }

    /// <summary>Binds the player's own setting for a mechanic; a change of it is announced unless a
    /// mod is forcing the mechanic.</summary>
    internal static void Bind(string mechanic, ConfigEntry<bool> entry)
    {
        s_config[mechanic] = entry;
        entry.SettingChanged += (_, _) =>
        {
            // While a mod forces it, the player's setting does not decide, so there is nothing to announce.
            if (!IsForced(mechanic, out _))
                Raise(mechanic, entry.Value);
        };
    }

    /// <summary>Asks the listeners whether a crossing may go ahead; the last listener with an answer decides.</summary>
    internal static bool AskCross(Player p, TeleportWorld from, TeleportWorld to, bool allowed)
    {
        // Taken once so the null check and the walk see the same listeners.
        var listeners = CanPlayerCross;
        if (listeners == null)
            return allowed;
        // Every listener is handed the original allowed, not the verdict so far; a listener that
        // throws leaves the verdict untouched.
        bool verdict = allowed;
        foreach (Func<Player, TeleportWorld, TeleportWorld, bool, bool?> ask in listeners.GetInvocationList())
        {
            try
            {
                var v = ask(p, from, to, allowed);
                if (v.HasValue)
                    verdict = v.Value;
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"[API] a CanPlayerCross listener threw: {e.Message}"); }
        }
        return verdict;
    }

    /// <summary>Tells listeners a crossing completed.</summary>
    internal static void Crossed(Player p, TeleportWorld from, TeleportWorld to)
    {
        try { PlayerCrossed?.Invoke(p, from, to); }
        catch (Exception e) { Plugin.Log?.LogWarning($"[API] a PlayerCrossed listener threw: {e.Message}"); }
    }

    private static void Notify(string mechanic, bool was)
    {
        bool now = IsOn(mechanic);
        // Changed fires only on a real flip of the effective value, never on a repeat of the same
        // state.
        if (now != was)
            Raise(mechanic, now);
    }

    private static void Raise(string mechanic, bool on)
    {
        try { Changed?.Invoke(mechanic, on); }
        catch (Exception e) { Plugin.Log?.LogWarning($"[API] a Changed listener threw: {e.Message}"); }
    }
}
