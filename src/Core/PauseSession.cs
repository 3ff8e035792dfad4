using System.Collections.Generic;
using System.Linq;

namespace SpellBrigadeCoopPause.Core;

/// <summary>
/// The host's pause state, without any game types. Any player may pause the run. The pause ends with a
/// countdown once enough of the group has voted to go on, or once the host forces it.
///
/// Everything is computed from values passed in; the netcode and the UI only forward.
/// </summary>
public sealed class PauseSession
{
    private PausePhase _phase = PausePhase.Running;
    private ulong _pausedBy;
    private float _countdownEndsAt;
    private int _epoch;
    /// <summary>
    /// When each player's last pause ended, for the cooldown.
    /// </summary>
    private readonly Dictionary<ulong, float> _resumedAt = new();
    private readonly HashSet<ulong> _votes = new();

    public PausePhase Phase => _phase;

    /// Who pressed the pause. Meaningless while <see cref="PausePhase.Running"/>.
    public ulong PausedBy => _pausedBy;

    public int Epoch => _epoch;

    public bool HasVoted(ulong client) => _votes.Contains(client);

    /// "May I pause?": the cooldown left for the client, or 0 for none. The host never waits.
    public float CooldownLeft(ulong client, float now, float cooldown, ulong hostClient)
    {
        // Resumed at 100 with a 30 s cooldown, asked at 112: 18 s left.
        if (client == hostClient || cooldown <= 0f) return 0f;
        if (!_resumedAt.TryGetValue(client, out var resumedAt)) return 0f;
        var left = (resumedAt + cooldown) - now;
        return left > 0f ? left : 0f;
    }

    /// The session ended: the next one must not start with someone's wait left over from the last.
    public void ClearCooldowns() => _resumedAt.Clear();

    /// Freezes the run and clears the votes. False when already paused.
    public bool RequestPause(ulong client)
    {
        if (_phase == PausePhase.Paused)
        {
            return false;
        }
        _phase = PausePhase.Paused;
        _pausedBy = client;
        // A new pause starts with no votes.
        _votes.Clear();
        _epoch++;
        return true;
    }

    /// A vote to go on. Repeats, and votes while not paused, change nothing.
    public bool Vote(ulong client)
    {
        if (_phase != PausePhase.Paused || !_votes.Add(client))
        {
            return false;
        }
        _epoch++;
        return true;
    }

    /// Takes a vote back. False when there was no vote to take.
    public bool Unvote(ulong client)
    {
        if (_phase != PausePhase.Paused || !_votes.Remove(client))
        {
            return false;
        }
        _epoch++;
        return true;
    }

    /// The votes, counted only from the people still here: a player who left must not count for resuming.
    public List<ulong> VotesFrom(ICollection<ulong> voters) =>
        _votes.Where(voters.Contains).OrderBy(v => v).ToList();

    /// Starts the countdown once enough of <paramref name="voters"/> (the host among them) have voted.
    public bool TryResumeByVote(ICollection<ulong> voters, VoteRule rule, float now, float countdownSeconds)
    {
        if (_phase != PausePhase.Paused)
        {
            return false;
        }
        if (VotesFrom(voters).Count < VoteRules.Needed(voters.Count, rule))
        {
            return false;
        }
        return StartCountdown(now, countdownSeconds);
    }

    /// Resumes with a countdown (zero seconds resumes at once). Remembers whoever paused, for the cooldown.
    public bool StartCountdown(float now, float countdownSeconds)
    {
        if (_phase != PausePhase.Paused)
        {
            return false;
        }
        _epoch++;
        _votes.Clear();
        // Only on the way back, a pause that never resumed must not shorten the player's next wait.
        _resumedAt[_pausedBy] = now;
        // A zero or negative countdown goes straight back to running.
        if (countdownSeconds <= 0f)
        {
            _phase = PausePhase.Running;
            return true;
        }
        _phase = PausePhase.Countdown;
        _countdownEndsAt = now + countdownSeconds;
        return true;
    }

    /// Advances the countdown. True on the tick it ends, so the run can resume.
    public bool Tick(float now)
    {
        // Ends on the first tick at or after the end time.
        if (_phase != PausePhase.Countdown || now < _countdownEndsAt)
        {
            return false;
        }
        _phase = PausePhase.Running;
        _epoch++;
        return true;
    }

    /// Back to running from anywhere, used when the run or the session ends mid-pause.
    public bool ForceRun()
    {
        if (_phase == PausePhase.Running)
        {
            return false;
        }
        _phase = PausePhase.Running;
        // Records no resume time, so a forced end gives no cooldown.
        _votes.Clear();
        _epoch++;
        return true;
    }

    /// What to broadcast: the epoch bumps on every change, so receivers apply each state once, in order.
    public PauseState Snapshot(float now, ICollection<ulong> voters, VoteRule rule)
    {
        var remainingMs = _phase == PausePhase.Countdown ? Ms(_countdownEndsAt - now) : 0;
        var vote = _phase == PausePhase.Paused;
        return new PauseState(
            _phase,
            _phase == PausePhase.Running ? 0UL : _pausedBy,
            remainingMs,
            _epoch,
            vote ? VotesFrom(voters) : new List<ulong>(),
            vote ? VoteRules.Needed(voters.Count, rule) : 0);
    }

    /// <summary>
    /// Rounded to the nearest millisecond: 1.2344 s gives 1234. Time already past gives 0.
    /// </summary>
    private static int Ms(float seconds) => seconds <= 0f ? 0 : (int)(seconds * 1000f + 0.5f);
}
