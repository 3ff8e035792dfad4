using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SpellBrigadeCoopPause.Game;

/// <summary>
/// Player names and colours for the pause screen. The names come from the players' GameplayPlayerIdentity
/// objects, and the lookup runs again at most every couple of seconds.
/// </summary>
internal static class PlayerNames
{
    private static readonly Dictionary<ulong, string> Names = new();
    private static readonly HashSet<ulong> Ids = new();
    /// <summary>
    /// -1 so the first use runs a lookup.
    /// </summary>
    private static float _nextLook = -1f;
    private const float LookSeconds = 2f;
    /// <summary>
    /// Longer names are cut to 23 characters plus an ellipsis, 24 in all.
    /// </summary>
    private const int MaxLength = 24;

    /// Every live player's client id, by the same walk that names them. The pause uses it to work out who
    /// the host is not hearing from, so it must use the same notion of "in the run" as the name lookup.
    public static IEnumerable<ulong> PlayerIds
    {
        get
        {
            var now = Time.unscaledTime;
            // At most one lookup every LookSeconds. Between lookups the last result stands.
            if (now >= _nextLook)
            {
                Refresh(now);
            }
            return Ids;
        }
    }

    public static string Of(ulong clientId)
    {
        var now = Time.unscaledTime;
        if (now >= _nextLook)
        {
            Refresh(now);
        }
        if (Names.TryGetValue(clientId, out var name))
        {
            return name;
        }
        return clientId == PauseNet.ServerClientId ? "The host" : "A teammate";
    }

    private static void Refresh(float now)
    {
        _nextLook = now + LookSeconds;
        try
        {
            // Logged once: if nobody is ever named, whether this lookup runs at all is the first thing to check.
            ModLog.StepOnce("names", "first GameplayPlayerIdentity name lookup");
            // Cleared first, so players who left drop out.
            Names.Clear();
            Ids.Clear();
            var found = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<GameplayPlayerIdentity>());
            foreach (var obj in found)
            {
                var identity = obj?.TryCast<GameplayPlayerIdentity>();
                if (identity == null)
                {
                    continue;
                }
                // Added before the name check, so a player with no name still counts as in the
                // run.
                Ids.Add(identity.OwnerClientId);
                var name = identity.GetDisplayName();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }
                name = name.Trim();
                if (name.Length > MaxLength)
                {
                    name = name[..(MaxLength - 1)] + "…";
                }
                Names[identity.OwnerClientId] = name;
            }
            ModLog.InfoOnce("names-found", $"Player names for the pause screen: {Names.Count} found.");
        }
        catch (Exception e)
        {
            // The lookup failed. The message falls back to "The host" / "A teammate", and the next try waits longer.
            _nextLook = now + 30f;
            ModLog.ErrorThrottled("player-name", e, now, 60f);
        }
    }

    /// "Alice, Bob and Carol". Ids nobody has heard a name for get the same fallback Of uses.
    public static string List(IReadOnlyList<ulong> clients)
    {
        var now = Time.unscaledTime;
        // Like Of: a client that paused itself never calls Of, and nothing else names the players there.
        if (now >= _nextLook)
        {
            Refresh(now);
        }
        var names = new List<string>();
        foreach (var client in clients)
        {
            names.Add(Names.TryGetValue(client, out var name) ? name : client == PauseNet.ServerClientId ? "The host" : "A teammate");
        }
        if (names.Count <= 1)
        {
            return names.Count == 0 ? "" : names[0];
        }
        // Two names give "A and B", with no comma.
        return string.Join(", ", names.GetRange(0, names.Count - 1)) + " and " + names[names.Count - 1];
    }

    /// The player's colour in the run, or none when the manager has no info for them yet.
    public static Color? ColorOf(ulong clientId)
    {
        try
        {
            var manager = Singleton<GameplayPlayerManager>.Instance;
            var info = manager != null ? manager.GetPlayerDisplayInfo(clientId) : null;
            if (info == null)
            {
                return null;
            }
            var color = info.Color;
            // A pause needs a visible colour: the band and the words must not thin out to see-through.
            color.a = 1f;
            return color;
        }
        catch (Exception e)
        {
            // Without a colour the overlay keeps its own.
            ModLog.ErrorThrottled("player-color", e, Time.unscaledTime, 60f);
            return null;
        }
    }
}
