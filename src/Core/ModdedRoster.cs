using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SpellBrigadeCoopPause.Core;

/// <summary>
/// Who in the group has Co-op Pause, and so can vote to go on, and who did not turn it on.
///
/// The host's own client id never needs to be found. Everyone else is found by the greeting the mod sends
/// on its own.
///
/// A peer that leaves is dropped once its last greeting is old enough, so a vote only ever waits on people
/// who are still there.
/// </summary>
public sealed class ModdedRoster
{
    public const float HelloSeconds = 5f;
    /// <summary>
    /// 15 s is three missed greetings at 5 s each.
    /// </summary>
    public const float ForgetSeconds = 15f;

    private readonly Dictionary<ulong, float> _lastHello = new();

    public void Hello(ulong client, float now) => _lastHello[client] = now;

    /// Switching sessions must not carry the last one's players with it.
    public void Clear() => _lastHello.Clear();

    /// <summary>
    /// Inclusive: a greeting at 10 s still counts at 25 s.
    /// </summary>
    public bool IsModded(ulong client, float now) =>
        _lastHello.TryGetValue(client, out var heard) && now - heard <= ForgetSeconds;

    public IEnumerable<ulong> Modded(float now) =>
        _lastHello.Where(e => now - e.Value <= ForgetSeconds).Select(e => e.Key);

    /// The players other than the host who have not greeted lately: who the host is not hearing from.
    public List<ulong> Missing(IEnumerable<ulong> players, ulong hostClient, float now) =>
        players.Where(p => p != hostClient && !IsModded(p, now)).Distinct().OrderBy(p => p).ToList();

    // ----- the messages -----

    /// "CP1;H": I have Co-op Pause.
    public static string EncodeHello() => "CP1;H";
    /// <summary>
    /// Only this exact text counts as a greeting.
    /// </summary>
    public static bool IsHello(string payload) => payload == "CP1;H";

    /// "CP1;M;<client ids>": the host's list of the players without Co-op Pause.
    public static string EncodeMissing(IEnumerable<ulong> missing) =>
        "CP1;M;" + string.Join(",", missing.Select(m => m.ToString(CultureInfo.InvariantCulture)));

    public static bool TryDecodeMissing(string? payload, out List<ulong> missing)
    {
        missing = new();
        var head = "CP1;M;";
        if (payload == null || !payload.StartsWith(head, StringComparison.Ordinal))
        {
            return false;
        }
        var ids = payload[head.Length..];
        // Nothing after the header is a valid, empty list: everyone has the mod.
        if (ids.Length == 0)
        {
            return true;
        }
        foreach (var part in ids.Split(','))
        {
            // Digits only: no sign, spaces or separators. One bad part, such as an empty one in
            // "1,,2", rejects the whole message.
            if (!ulong.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            {
                return false;
            }
            missing.Add(id);
        }
        return true;
    }
}
