/*
 * Runs whole co-op scenarios on several Machine instances, the first of each session being the
 * host. Each test builds a session from folders (with or without the plug-in, or with its config
 * turned off), sends commands such as key P, esc, end and quit through Do, and advances time with
 * Machine.Step. It then checks the text each machine shows on Screen, prints to Output and reports
 * as TimeScale. Some tests step only part of the session, leaving the other machines unadvanced.
 */
using System.IO;
using Xunit;

namespace SpellBrigadeCoopPause.Tests;

/// Every pause job between a host (Alice) and clients (Bob, Carol), each a game stand-in with or without the
/// plug-in, in one session on loopback.
public class CoopTests
{
    /// <summary>
    /// Every folder here is made without modded: false, which is what the mixed-session tests pass
    /// for a player lacking the plug-in.
    /// </summary>
    private static Machine[] ThreeModded() =>
        Machine.Session(Machine.NewFolder(), Machine.NewFolder(), Machine.NewFolder());

    /// <summary>
    /// Every machine given is stepped, not only the presser, so the others' screens can be checked
    /// straight after.
    /// </summary>
    private static void Press(Machine who, params Machine[] all)
    {
        who.Do("key P");
        Machine.Step(0.5f, all);
    }

    [Fact]
    public void AClientsPauseKeyFreezesEveryoneInItsColour()
    {
        var all = ThreeModded();
        var (host, bob, carol) = (all[0], all[1], all[2]);

        Press(bob, all);

        Assert.StartsWith("PAUSED (#4C8CF2) | You paused", bob.Screen);
        Assert.StartsWith("PAUSED (#4C8CF2) | Bob paused", host.Screen);
        Assert.StartsWith("PAUSED (#4C8CF2) | Bob paused", carol.Screen);
        Assert.All(all, m => Assert.Equal("0", m.TimeScale));
    }

    [Fact]
    public void EnoughVotesCountDownThenGiveTheTimeBack()
    {
        var all = ThreeModded();
        var (host, bob, carol) = (all[0], all[1], all[2]);
        Press(host, all);
        // Three players under the default Majority rule need 2 votes (VoteRules gives 2 for 3), so
        // the tally starts at 0/2.
        Assert.Contains("votes to go on: 0/2", carol.Screen);

        Press(bob, all);
        Assert.Contains("votes to go on: 1/2", carol.Screen);
        // Carol's vote makes 2 of 2, so the countdown starts at the default 3 seconds and then
        // needs a further 3 s of stepping to reach GO! and time scale 1.
        Press(carol, all);

        Assert.Contains("screen: 3 ", carol.Output);
        Machine.Step(3f, all);
        Assert.All(all, m => Assert.Contains("screen: GO!", m.Output));
        Assert.All(all, m => Assert.Equal("1", m.TimeScale));
    }

    [Fact]
    public void TheHostForcesAfterVotingAndAClientTakesItsVoteBack()
    {
        var all = ThreeModded();
        var (host, bob) = (all[0], all[1]);
        // Bob's first press pauses, his second votes and his third takes the vote back.
        Press(bob, all);
        Press(bob, all);
        Assert.Contains("you voted  ·  press P to take it back", bob.Screen);

        Press(bob, all);
        Assert.Contains("votes to go on: 0/2 | press P to vote to go on", bob.Screen);

        // With the default HostCanForce, the host's first press counts as its vote and its second
        // press resumes everyone without waiting for more votes.
        Press(host, all);
        Assert.Contains("press P again to go on anyway", host.Screen);
        Press(host, all);
        Assert.All(all, m => Assert.Contains("press P to pause again", m.Screen));
    }

    [Fact]
    public void TheEscapeMenuPausesEveryoneAndClosingItVotes()
    {
        var all = ThreeModded();
        var (host, bob) = (all[0], all[1]);

        bob.Do("esc");
        Machine.Step(0.5f, all);
        Assert.StartsWith("PAUSED (#4C8CF2) | Bob paused", host.Screen);

        bob.Do("esc");
        Machine.Step(0.5f, all);
        Assert.Contains("votes to go on: 1/2", host.Screen);
    }

    [Fact]
    public void AClientWhoPausedWaitsOutTheCooldownAndTheHostNever()
    {
        var all = ThreeModded();
        var (host, bob, carol) = (all[0], all[1], all[2]);
        Press(bob, all);
        Press(host, all);
        Press(host, all);
        // The forced resume starts the countdown and Bob's cooldown together; about 3 s of
        // stepping later, the default 10 s leaves 7.
        Machine.Step(3f, all);

        Press(bob, all);
        Assert.Equal("You can pause again in 7 s", bob.Screen);
        // A refused press sends nothing on, so Carol keeps running.
        Assert.Equal("1", carol.TimeScale);

        // The host is never held by a cooldown.
        Press(host, all);
        Assert.StartsWith("PAUSED", carol.Screen);
    }

    [Fact]
    public void PlayersWithoutTheModAreNamedWhilePaused()
    {
        var all = Machine.Session(Machine.NewFolder(), Machine.NewFolder(), Machine.NewFolder(modded: false));
        var (host, bob) = (all[0], all[1]);

        Press(bob, all);
        Machine.Step(2f, all);

        Assert.EndsWith("Carol doesn't have Co-op Pause: they can still move | veil", host.Screen);
        Assert.EndsWith("Carol doesn't have Co-op Pause: they can still move | veil", bob.Screen);
    }

    [Fact]
    public void AModdedClientIsToldTheHostLacksTheMod()
    {
        // Here the host is the one without the plug-in.
        var all = Machine.Session(Machine.NewFolder(modded: false), Machine.NewFolder());
        var bob = all[1];

        Press(bob, all);
        Machine.Step(2f, all);

        Assert.Equal("Can't pause: the host needs Co-op Pause installed", bob.Screen);
        Assert.Equal("1", bob.TimeScale);
    }

    [Fact]
    public void AClientUnfreezesWhenTheHostGoesSilent()
    {
        var all = ThreeModded();
        var (host, bob) = (all[0], all[1]);
        Press(host, all);

        // Only Bob is stepped, so nothing new reaches him from the host; his view gives up once
        // more than 6 s pass since the last state, which happens between 5.5 s and 6.5 s here.
        Machine.Step(5.5f, bob);
        Assert.Equal("0", bob.TimeScale);
        Machine.Step(1f, bob);

        Assert.Equal("(nothing)", bob.Screen);
        Assert.Equal("1", bob.TimeScale);
    }

    [Fact]
    public void TheRunEndingUnpausesEveryone()
    {
        var all = ThreeModded();
        Press(all[1], all);

        all[0].Do("end");
        Machine.Step(0.5f, all);

        Assert.All(all, m => Assert.Equal("(nothing)", m.Screen));
        Assert.All(all, m => Assert.Equal("1", m.TimeScale));
    }

    [Fact]
    public void EveryoneElseLeavingUnpausesTheHost()
    {
        var all = ThreeModded();
        var host = all[0];
        Press(all[1], all);

        all[1].Do("quit");
        all[2].Do("quit");
        // Only the host is stepped once both clients have quit.
        Machine.Step(3f, host);

        Assert.Equal("(nothing)", host.Screen);
        Assert.Equal("1", host.TimeScale);
    }

    [Fact]
    public void AHostWithTheModOffIgnoresTeammates()
    {
        var folder = Machine.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        // The file name matches the GUID that BasePlugin uses to name the config, and it applies
        // to the host only.
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "com.zalrifen.spellbrigadecooppause.cfg"),
            "[General]\nEnabled = false\n");
        var all = Machine.Session(folder, Machine.NewFolder());

        Press(all[1], all);

        // Bob's own Output is checked too, so his press does not freeze him when the host ignores
        // it.
        Assert.All(all, m => Assert.DoesNotContain("PAUSED", m.Output));
        Assert.Equal("1", all[0].TimeScale);
    }
}
