/*
 * Holds one immutable snapshot of the co-op pause (phase, pauser, countdown, epoch and vote tally)
 * and converts it to and from an eight-field "S" frame. The constructor clamps a negative
 * countdown or needed count to 0, and a null vote list reads as empty. TryDecode parses each field
 * strictly, and any bad part fails the whole frame.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SpellBrigadeCoopPause.Core;

public enum PausePhase : byte
{
    Running,
    Paused,
    Countdown
}

public readonly struct PauseState : System.IEquatable<PauseState>
{
    public const string Prefix = "CP1";

    private readonly PausePhase _phase;
    private readonly ulong _pausedBy;
    private readonly int _countdownMs;
    private readonly int _epoch;
    private readonly IReadOnlyList<ulong> _voted;
    private readonly int _needed;

    public PauseState(PausePhase phase, ulong pausedBy, int countdownMs, int epoch,
                      IReadOnlyList<ulong>? voted = null, int needed = 0)
    {
        _phase = phase;
        _pausedBy = pausedBy;
        _countdownMs = countdownMs < 0 ? 0 : countdownMs;
        _epoch = epoch;
        _voted = voted;
        _needed = needed < 0 ? 0 : needed;
    }

    public PausePhase Phase => _phase;
    public ulong PausedBy => _pausedBy;
    public int CountdownMs => _countdownMs;
    public int Epoch => _epoch;
    /// <summary>
    /// A null list reads as a shared empty array, so a default instance still encodes and compares.
    /// </summary>
    public IReadOnlyList<ulong> Voted => _voted ?? NoVotes;
    public int Needed => _needed;

    private static readonly ulong[] NoVotes = new ulong[0];

    public static PauseState Running(int epoch) => new(PausePhase.Running, 0, 0, epoch);

    /// <summary>
    /// For example, client 7 pausing in epoch 3, with 2 votes needed and votes from clients 7 and
    /// 9, encodes as CP1;S;1;7;0;3;2;7,9.
    /// </summary>
    public string Encode() => string.Join(";",
        Prefix,
        "S",
        ((byte)Phase).ToString(CultureInfo.InvariantCulture),
        PausedBy.ToString(CultureInfo.InvariantCulture),
        CountdownMs.ToString(CultureInfo.InvariantCulture),
        Epoch.ToString(CultureInfo.InvariantCulture),
        Needed.ToString(CultureInfo.InvariantCulture),
        string.Join(",", Voted.Select(v => v.ToString(CultureInfo.InvariantCulture))));

    public static bool TryDecode(string? payload, out PauseState state)
    {
        state = default;
        if (payload is null) return false;
        var parts = payload.Split(';');
        // The vote list is always the eighth field, so a state with no votes still has eight
        // parts, the last one empty.
        if (parts.Length != 8 || parts[0] != Prefix || parts[1] != "S") return false;

        // A phase above 2 has no PausePhase value.
        if (!byte.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var phase) || phase > 2) return false;
        if (!ulong.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out var pausedBy)) return false;
        if (!int.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out var countdownMs)) return false;
        if (!int.TryParse(parts[5], NumberStyles.None, CultureInfo.InvariantCulture, out var epoch)) return false;
        if (!int.TryParse(parts[6], NumberStyles.None, CultureInfo.InvariantCulture, out var needed)) return false;

        var voted = new List<ulong>();
        // An empty field means no votes; splitting it would give one empty id that fails to parse.
        if (parts[7].Length > 0)
        {
            foreach (var id in parts[7].Split(','))
            {
                if (!ulong.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var v)) return false;
                voted.Add(v);
            }
        }
        state = new PauseState((PausePhase)phase, pausedBy, countdownMs, epoch, voted, needed);
        return true;
    }

    public bool Equals(PauseState other) =>
        Phase == other.Phase && PausedBy == other.PausedBy && CountdownMs == other.CountdownMs
        && Epoch == other.Epoch && Needed == other.Needed && Voted.SequenceEqual(other.Voted);

    public override bool Equals(object? obj) => obj is PauseState other && Equals(other);
    /// <summary>
    /// Voted and Needed are left out of the hash, which still agrees with Equals because equal
    /// states hash alike.
    /// </summary>
    public override int GetHashCode() => System.HashCode.Combine(Phase, PausedBy, CountdownMs, Epoch);
    public override string ToString() => Encode();
}
