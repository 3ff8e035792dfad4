/*
 * Checks the plug-in's core rules with hand-traced times: the vote thresholds, the host's
 * PauseSession with its epochs, votes, countdown and cooldowns, the client's PauseView, which
 * takes host states by epoch and gives up on silence, the TimeScaleKeeper, the roster of players
 * who greeted, and the text codecs for states, requests, denials and missing lists. Each time is a
 * float in seconds passed into the call, so every expected number can be worked out from the
 * arguments alone.
 */
using System.Linq;
using SpellBrigadeCoopPause.Core;
using Xunit;

namespace SpellBrigadeCoopPause.Tests;

public class VoteRulesTests
{
    [Fact]
    public void EachRuleNeedsItsShareAndAlwaysOne()
    {
        // Whatever the rule, at least 1 vote is needed, even with no voters.
        Assert.Equal(1, VoteRules.Needed(0, VoteRule.All));
        Assert.Equal(1, VoteRules.Needed(1, VoteRule.Majority));
        // Majority needs more than half (4 players need 3), while Half needs half rounded up (5
        // players need 3).
        Assert.Equal(new[] { 2, 2, 3, 3 }, new[] { 2, 3, 4, 5 }.Select(n => VoteRules.Needed(n, VoteRule.Majority)));
        Assert.Equal(new[] { 1, 2, 2, 3 }, new[] { 2, 3, 4, 5 }.Select(n => VoteRules.Needed(n, VoteRule.Half)));
        Assert.Equal(new[] { 2, 3, 4, 5 }, new[] { 2, 3, 4, 5 }.Select(n => VoteRules.Needed(n, VoteRule.All)));
    }
}

public class PauseSessionTests
{
    private static readonly ulong[] ThreeVoters = { 0, 1, 2 };

    [Fact]
    public void PauseVoteAndUnvoteChangeOnlyWhatTheyMay()
    {
        var s = new PauseSession();
        // A vote before any pause is refused.
        Assert.False(s.Vote(1));
        Assert.True(s.RequestPause(1));
        Assert.False(s.RequestPause(2));
        Assert.Equal(1UL, s.PausedBy);
        Assert.True(s.Vote(2));
        Assert.False(s.Vote(2));
        Assert.False(s.Unvote(1));
        Assert.True(s.Unvote(2));
        Assert.False(s.HasVoted(2));
        // Only the three accepted changes (pause, vote, unvote) raise the epoch; the refused calls
        // leave it alone.
        Assert.Equal(3, s.Epoch);
    }

    [Fact]
    public void EnoughVotesFromPlayersStillHereStartTheCountdownThatTickEnds()
    {
        var s = new PauseSession();
        s.RequestPause(0);
        s.Vote(0);
        s.Vote(7);
        // Player 7 is not among the voters, so only player 0's vote counts, and Majority of three
        // needs 2.
        Assert.False(s.TryResumeByVote(ThreeVoters, VoteRule.Majority, 10f, 3f));
        s.Vote(1);
        Assert.True(s.TryResumeByVote(ThreeVoters, VoteRule.Majority, 10f, 3f));
        Assert.Equal(PausePhase.Countdown, s.Phase);
        // The countdown started at 10 for 3 s, so it ends at 13 and not before; a further Tick has
        // nothing left to end.
        Assert.False(s.Tick(12.9f));
        Assert.True(s.Tick(13f));
        Assert.Equal(PausePhase.Running, s.Phase);
        Assert.False(s.Tick(14f));
    }

    [Fact]
    public void AForcedOrZeroCountdownAndForceRun()
    {
        var s = new PauseSession();
        // A countdown can only start from a pause.
        Assert.False(s.StartCountdown(0f, 3f));
        s.RequestPause(1);
        // A zero-second countdown goes straight back to Running but still reports success.
        Assert.True(s.StartCountdown(5f, 0f));
        Assert.Equal(PausePhase.Running, s.Phase);

        s.RequestPause(2);
        Assert.True(s.ForceRun());
        Assert.False(s.ForceRun());
        // ForceRun takes no time, and player 2 is left with no cooldown.
        Assert.Equal(0f, s.CooldownLeft(2, 5f, 30f, 0));
    }

    [Fact]
    public void TheCooldownFollowsWhoPausedButNeverTheHost()
    {
        var s = new PauseSession();
        s.RequestPause(1);
        s.StartCountdown(100f, 3f);
        // Player 1's cooldown runs from the countdown start: 100 + 30 = 130, so 18 s remain at
        // 112, and the result never drops below 0 at 131.
        Assert.Equal(18f, s.CooldownLeft(1, 112f, 30f, 0));
        Assert.Equal(0f, s.CooldownLeft(1, 131f, 30f, 0));
        Assert.Equal(0f, s.CooldownLeft(1, 112f, 0f, 0));
        // Only the player who paused is held, and the last argument names player 0 as the host,
        // who is never held.
        Assert.Equal(0f, s.CooldownLeft(2, 112f, 30f, 0));

        s.RequestPause(0);
        s.StartCountdown(100f, 3f);
        Assert.Equal(0f, s.CooldownLeft(0, 101f, 30f, 0));
        s.ClearCooldowns();
        Assert.Equal(0f, s.CooldownLeft(1, 112f, 30f, 0));
    }

    [Fact]
    public void TheSnapshotCarriesWhatClientsShow()
    {
        var s = new PauseSession();
        Assert.Equal(PauseState.Running(0), s.Snapshot(0f, ThreeVoters, VoteRule.All));
        s.RequestPause(2);
        s.Vote(1);
        s.Vote(9);
        // Vote 9 is accepted and raises the epoch to 3, but it is left out of the snapshot because
        // 9 is not a voter; All of three needs 3.
        Assert.Equal(new PauseState(PausePhase.Paused, 2, 0, 3, new ulong[] { 1 }, 3), s.Snapshot(1f, ThreeVoters, VoteRule.All));
        s.StartCountdown(1f, 3f);
        // The countdown ends at 4, so 1.7656 s remain and are sent as 1766 ms; starting it raised
        // the epoch to 4.
        Assert.Equal(new PauseState(PausePhase.Countdown, 2, 1766, 4), s.Snapshot(2.2344f, ThreeVoters, VoteRule.All));
    }
}

public class PauseViewTests
{
    private static PauseState Paused(int epoch) => new(PausePhase.Paused, 1, 0, epoch, new ulong[] { 4 }, 2);
    private static PauseState Countdown(int epoch, int ms) => new(PausePhase.Countdown, 1, ms, epoch);

    [Fact]
    public void OnlyNewerEpochsChangeThePhase()
    {
        var v = new PauseView();
        Assert.False(v.HeardFromHost);
        Assert.True(v.Apply(Paused(5), 0f));
        Assert.True(v.Frozen && v.HasVoted(4) && v.Needed == 2);
        // An older epoch is ignored entirely.
        Assert.False(v.Apply(PauseState.Running(4), 1f));
        Assert.True(v.Frozen);
        // The same epoch does not change the phase, yet its vote list replaces the old one.
        Assert.False(v.Apply(new PauseState(PausePhase.Running, 0, 0, 5, new ulong[] { 3 }), 1f));
        Assert.True(v.Frozen && v.HasVoted(3));
    }

    [Fact]
    public void ASameEpochCountdownIsTakenOnlyWhenShorter()
    {
        var v = new PauseView();
        v.Apply(Countdown(3, 2000), 8f);
        // Applied at 9, this countdown would end at 11, later than the 10 already held, so it is
        // not taken; 0.5 s left shows as 1.
        v.Apply(Countdown(3, 2000), 9f);
        Assert.Equal(1, v.CountdownNumber(9.5f));
        // Applied at 7.9, it ends at 9.9, sooner than 10, so it replaces the held end.
        v.Apply(Countdown(3, 2000), 7.9f);
        Assert.Equal(0, v.CountdownNumber(9.9f));
    }

    [Fact]
    public void GoShowsAfterAFreezeEnds()
    {
        var v = new PauseView();
        v.Apply(PauseState.Running(1), 0f);
        // GO never shows without an earlier freeze.
        Assert.False(v.ShowGo(0f));
        v.Apply(Countdown(2, 3000), 0f);
        // At 0.5 s, 2.5 s remain, which shows as 3.
        Assert.Equal(3, v.CountdownNumber(0.5f));
        Assert.True(v.Tick(3f, true));
        Assert.True(v.ShowGo(3.5f));
        // GO shows at 0.5 s past the end of the countdown but no longer at 0.7 s.
        Assert.False(v.ShowGo(3.7f));

        v.Apply(Paused(3), 4f);
        // A zero-length countdown unfreezes at once and counts as a freeze ending, so GO shows.
        Assert.True(v.Apply(Countdown(4, 0), 5f));
        Assert.False(v.Frozen);
        Assert.True(v.ShowGo(5f));
    }

    [Fact]
    public void AFrozenClientGivesUpOnASilentHost()
    {
        var v = new PauseView();
        v.Apply(Paused(1), 0f);
        // The repeated state at 4 moves the last-heard time to 4.
        v.Apply(Paused(1), 4f);
        Assert.False(v.Tick(10.1f, false));
        // With false as its second argument, Tick never gives up; with true, exactly 6 s is not
        // yet enough, but 6.1 s is.
        Assert.False(v.Tick(10f, true));
        Assert.True(v.Tick(10.1f, true));
        Assert.False(v.Frozen || v.ShowGo(10.1f));
        // After giving up, the same epoch is refused so the stale pause does not freeze again; a
        // newer one is accepted.
        Assert.False(v.Apply(Paused(1), 11f));
        Assert.True(v.Apply(Paused(2), 11f));
    }

    [Fact]
    public void ResetAcceptsTheNextStateWhateverItsEpoch()
    {
        var v = new PauseView();
        v.Apply(Paused(9), 0f);
        Assert.True(v.Reset());
        Assert.False(v.Reset());
        Assert.False(v.HeardFromHost || v.HasVoted(4));
        // After Reset, even epoch 0 is accepted, despite the 9 seen earlier.
        Assert.True(v.Apply(Paused(0), 1f));
    }
}

public class TimeScaleKeeperTests
{
    [Fact]
    public void HoldsZeroWhileFrozenThenGivesBackTheGamesLastWish()
    {
        var k = new TimeScaleKeeper();
        Assert.Null(k.Update(false, 1f));
        // Freezing returns 0 to set and remembers the game's 1.5.
        Assert.Equal(0f, k.Update(true, 1.5f));
        // Reading 0 while holding is the keeper's own value, so there is nothing to set and the
        // wish stays as it was.
        Assert.Null(k.Update(true, 0f));
        // The game asked for 2 during the freeze: 2 becomes the wish, and 0 is set again.
        Assert.Equal(0f, k.Update(true, 2f));
        Assert.True(k.Holding);
        Assert.Equal(2f, k.Update(false, 0f));
        Assert.False(k.Holding);

        k.Update(true, 0f);
        // The game was already at 0 when this freeze began, so unfreezing has nothing to give back
        // and returns null.
        Assert.Null(k.Update(false, 0f));
    }
}

public class ModdedRosterTests
{
    [Fact]
    public void AGreetingCountsFifteenSecondsAndMissingSkipsTheHost()
    {
        var r = new ModdedRoster();
        r.Hello(1, 10f);
        r.Hello(3, 0f);
        Assert.True(r.IsModded(1, 25f));
        // A greeting counts for 15 s inclusive: heard at 10, it lasts through 25 but not 25.1.
        Assert.False(r.IsModded(1, 25.1f));
        Assert.Equal(new ulong[] { 1 }, r.Modded(20f));
        // Host 0 is skipped, 1 has greeted recently, 3's greeting from time 0 has lapsed by 20,
        // and the duplicate 2 comes back once.
        Assert.Equal(new ulong[] { 2, 3 }, r.Missing(new ulong[] { 3, 0, 1, 2, 2 }, 0, 20f));
        r.Clear();
        Assert.False(r.IsModded(1, 10f));
    }
}

public class CodecTests
{
    [Fact]
    public void StatesRoundTripAndBadOnesAreRejected()
    {
        var state = new PauseState(PausePhase.Paused, 5, 0, 3, new ulong[] { 5, 7 }, 2);
        // The fields run phase (Paused as 1), the player who paused, the milliseconds, the epoch,
        // the votes needed and then the comma-separated votes.
        Assert.Equal("CP1;S;1;5;0;3;2;5,7", state.Encode());
        Assert.True(PauseState.TryDecode(state.Encode(), out var back));
        Assert.Equal(state, back);
        Assert.True(PauseState.TryDecode(PauseState.Running(4).Encode(), out back));
        Assert.Equal(PauseState.Running(4), back);
        // A trailing empty field is an empty vote list, so the otherwise identical CP2 line fails
        // only on its prefix; the others break the field count, the tag, the phase, a sign, an
        // empty vote or a space.
        foreach (var bad in new[] { null, "CP1;S;1;5;0;3;2", "CP2;S;1;5;0;3;2;", "CP1;R;1;5;0;3;2;", "CP1;S;3;5;0;3;2;",
                     "CP1;S;1;-5;0;3;2;", "CP1;S;1;5;0;3;2;5,,7", "CP1;S;1;5;0; 3;2;" })
        {
            Assert.False(PauseState.TryDecode(bad, out _), bad);
        }
    }

    [Fact]
    public void RequestsAndDenialsRoundTripAndBadOnesAreRejected()
    {
        foreach (var request in new[] { PauseRequest.Pause, PauseRequest.Resume, PauseRequest.Unvote, PauseRequest.Force })
        {
            Assert.True(PauseRequestCodec.TryDecode(PauseRequestCodec.Encode(request), out var back));
            Assert.Equal(request, back);
        }
        // Request values 0 and 5, a leading plus sign, a denial tag and an extra field are all
        // rejected.
        foreach (var bad in new[] { null, "CP1;R;0", "CP1;R;5", "CP1;R;+1", "CP1;D;1", "CP1;R;1;1" })
        {
            Assert.False(PauseRequestCodec.TryDecode(bad, out _), bad);
        }

        // A negative wait is sent as 0.
        Assert.Equal("CP1;D;0", PauseRequestCodec.EncodeDenied(-50));
        Assert.True(PauseRequestCodec.TryDecodeDenied(PauseRequestCodec.EncodeDenied(2500), out var ms));
        Assert.Equal(2500, ms);
        Assert.False(PauseRequestCodec.TryDecodeDenied("CP1;D;-1", out _));
        Assert.False(PauseRequestCodec.TryDecodeDenied("CP1;R;1", out _));
    }

    [Fact]
    public void GreetingsAndMissingListsRoundTripAndBadOnesAreRejected()
    {
        Assert.True(ModdedRoster.IsHello(ModdedRoster.EncodeHello()));
        Assert.False(ModdedRoster.IsHello("CP1;H;"));
        Assert.True(ModdedRoster.TryDecodeMissing(ModdedRoster.EncodeMissing(new ulong[] { 2, 10 }), out var missing));
        Assert.Equal(new ulong[] { 2, 10 }, missing);
        // An empty list still encodes to something that decodes back as empty.
        Assert.True(ModdedRoster.TryDecodeMissing(ModdedRoster.EncodeMissing(new ulong[0]), out missing));
        Assert.Empty(missing);
        foreach (var bad in new[] { null, "CP1;M", "CP1;X;1", "CP1;M;1,,2", "CP1;M; 1" })
        {
            Assert.False(ModdedRoster.TryDecodeMissing(bad, out _), bad);
        }
    }
}
