using System.Collections.Generic;

namespace SpellBrigadeCoopPause.Core;

// What one client believes about the pause. The state frames are
// broadcast and the network can drop or reorder any of them; applying
// them by epoch keeps every client converging on one state.
//
// Why these rules:
//  - Epochs only move forward, so a late frame from an older pause can
//    never step on the current one.
//  - A client that reconnects sees a state with a higher epoch (including
//    the "nobody is paused" one) and catches up.
//  - Nothing here knows about Unity or Netcode, so it is a pure state
//    machine, testable without either.
public sealed class PauseView
{
    // How long a frozen client waits without hearing from the host
    // before it un-freezes on its own.
    public const float HostSilenceSeconds = 6f;

    // How long "GO!" stays up after a resume.
    public const float GoSeconds = 0.7f;

    private PausePhase _phase;

    public PausePhase Phase => _phase;

    /// <summary>
    /// An epoch of -1 means no state has been applied since construction or the last Reset.
    /// </summary>
    public bool HeardFromHost => _epoch >= 0;
    public ulong PausedBy => _pausedBy;
    public IReadOnlyList<ulong> Voted { get; private set; } = System.Array.Empty<ulong>();
    public int Needed { get; private set; }
    public bool HasVoted(ulong client)
    {
        foreach (var v in Voted) if (v == client) return true;
        return false;
    }

    public bool Frozen => _phase != PausePhase.Running;

    public int CountdownNumber(float now)
    {
        if (_phase != PausePhase.Countdown) return 0;
        var left = _countdownEndsAt - now;
        if (left <= 0f) return 0;
        int whole = (int)left;
        // 2.3 s left shows 3, and exactly 2.0 s left shows 2.
        return left > whole ? whole + 1 : whole;   // ceiling, so it never reads 0 before GO
    }

    // The "GO!" that is shown for GoSeconds after the pause ends.
    public bool ShowGo(float now) => _phase == PausePhase.Running && now < _goUntil;

    private ulong _pausedBy;
    private float _countdownEndsAt;
    private float _lastHeard;
    private float _goUntil = -1f;

    private int _epoch = -1;

    // Apply a state that arrived from the network.
    // Returns true when a newer epoch was taken over, so the caller can
    // react (freeze, unfreeze, leave the pause panel, show "GO!").
    public bool Apply(PauseState state, float now)
    {
        // A lower epoch is stale.
        if (state.Epoch < _epoch) return false;
        // Repeats of the current epoch also refresh this, so they act as heartbeats for the
        // silence timeout.
        _lastHeard = now;

        // Votes are taken from every state, even one of our own epoch.
        Voted = state.Voted;
        Needed = state.Needed;

        if (state.Epoch == _epoch)
        {
            // Same epoch: only a shorter countdown is taken, so the
            // earliest proposed end wins.
            if (_phase == PausePhase.Countdown
                && state.Phase == PausePhase.Countdown)
            {
                float proposed = now + state.CountdownMs / 1000f;
                // The 50 ms margin ignores a late repeat of the same countdown. With the end at
                // 10.0, 2000 ms arriving at 7.9 gives 9.9 and is taken, while at 8.0 it gives 10.0
                // and is ignored.
                if (proposed < _countdownEndsAt - 0.05f) _countdownEndsAt = proposed;
            }
            return false;
        }

        var before = _phase;
        _epoch = state.Epoch;
        _pausedBy = state.PausedBy;

        // A countdown with nothing left resumes right away.
        if (state.Phase == PausePhase.Countdown && state.CountdownMs <= 0)
        {
            // The constructor clamps negatives, so this only happens for 0.
            _phase = PausePhase.Running;
        }
        else
        {
            _phase = state.Phase;
            if (_phase == PausePhase.Countdown)
                _countdownEndsAt = now + state.CountdownMs / 1000f;
        }

        // GO appears only when going from frozen to running. A fresh Running state while already
        // running shows nothing.
        if (before != PausePhase.Running && _phase == PausePhase.Running)
            _goUntil = now + GoSeconds;   // resumed: show GO

        return true;
    }

    // Called every frame. Drives our own countdown, the "GO!" that follows
    // it, and the safety net for a host that went silent mid-pause.
    //
    // hostSendsHeartbeats: the silence timeout only runs when the host is
    // expected to keep sending states.
    //
    // Returns true when this call ended the pause.
    public bool Tick(float now, bool hostSendsHeartbeats)
    {
        // This check comes before the silence check, so an expired countdown counts as a normal
        // resume and shows GO.
        if (_phase == PausePhase.Countdown && now >= _countdownEndsAt)
        {
            _phase = PausePhase.Running;
            _goUntil = now + GoSeconds;
            return true;
        }

        if (Frozen && hostSendsHeartbeats && now - _lastHeard > HostSilenceSeconds)
        {
            _phase = PausePhase.Running;
            // No GO here. The epoch is kept, so only a higher epoch can freeze this client again.
            _goUntil = -1f;
            return true;
        }
        return false;
    }

    // Back to a clean slate: nobody is paused, any countdown is abandoned.
    // Returns whether we were frozen.
    public bool Reset()
    {
        bool was = Frozen;
        _phase = PausePhase.Running;
        _pausedBy = 0;
        // After this, the next state is accepted whatever its epoch.
        _epoch = -1;
        Voted = System.Array.Empty<ulong>();
        Needed = 0;
        _goUntil = -1f;
        return was;
    }
}
