/*
 * Starts a single Machine alone in a new or prepared folder and checks what loading leaves behind:
 * the config file with every default and its description, file values read back and clamped, the
 * log's closing step after a quit, and the report a later session gives of one that never quit.
 * The last test makes sure the pause key does nothing outside co-op.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SpellBrigadeCoopPause.Tests;

/// The plug-in loaded by the game stand-in in single player.
public class StartTests
{
    private static string ConfigPath(string folder) =>
        Path.Combine(folder, "BepInEx", "config", "com.zalrifen.spellbrigadecooppause.cfg");

    [Fact]
    public void LoadWritesEveryDefaultWithItsDescription()
    {
        var game = new Machine(Machine.NewFolder(), "solo", "Alice");

        // The pause key in this log line comes from the config, as the F9 test shows.
        Assert.Contains("loaded. Pause key: P.", game.Log);
        var lines = File.ReadAllLines(ConfigPath(game.Folder));
        string[] defaults =
        {
            "Enabled = true", "PauseKey = P", "PauseWithMenu = true", "CountdownSeconds = 3",
            "ResumeVote = Majority", "HostCanForce = true", "PauseCooldownSeconds = 10",
        };
        foreach (var line in defaults)
        {
            // IndexOf gives -1 for a missing line, and a default on the first line would have no
            // room for its description above, so both fail the check.
            var at = System.Array.IndexOf(lines, line);
            Assert.True(at > 0, line);
            Assert.StartsWith("## ", lines[at - 1]);
        }
    }

    [Fact]
    public void ValuesInTheFileAreReadAndClamped()
    {
        var folder = Machine.NewFolder();
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(folder)));
        File.WriteAllText(ConfigPath(folder),
            "[General]\nPauseKey = F9\nCountdownSeconds = 30\nPauseCooldownSeconds = -5\nResumeVote = all\n");

        var game = new Machine(folder, "solo", "Alice");

        Assert.Contains("loaded. Pause key: F9.", game.Log);
        var lines = File.ReadAllLines(ConfigPath(folder));
        // The ranges cap CountdownSeconds at 10 and floor the cooldown at 0, and the enum is read
        // regardless of case and written back as All.
        Assert.Contains("CountdownSeconds = 10", lines);
        Assert.Contains("PauseCooldownSeconds = 0", lines);
        Assert.Contains("ResumeVote = All", lines);
    }

    [Fact]
    public void QuitEndsTheLogWithCleanExit()
    {
        var game = new Machine(Machine.NewFolder(), "solo", "Alice");
        Machine.Step(1f, game);

        // Do returns false once the game quits.
        Assert.False(game.Do("quit"));
        Assert.EndsWith("STEP  clean exit", game.Log.TrimEnd());
    }

    [Fact]
    public void AKilledSessionIsReportedByTheNextOne()
    {
        var folder = Machine.NewFolder();
        var killed = new Machine(folder, "solo", "Alice");
        Machine.Step(1f, killed);
        // The last STEP line of a session that never quit is recorded before a new Machine starts
        // in the same folder.
        var lastStep = killed.Log.Split('\n').Last(l => l.Contains(" STEP  ")).Split(" STEP  ")[1].Trim();

        var next = new Machine(folder, "solo", "Alice");

        Assert.Contains("Previous session did not exit cleanly; its last step was: " + lastStep, next.Log);
        // The earlier log is kept as SpellBrigadeCoopPause.prev.log beside the new one.
        Assert.Contains("STEP  " + lastStep, File.ReadAllText(Path.Combine(folder, "BepInEx", "SpellBrigadeCoopPause.prev.log")));
    }

    [Fact]
    public void InSinglePlayerThePauseKeyChangesNothing()
    {
        var game = new Machine(Machine.NewFolder(), "solo", "Alice");
        game.Do("run");
        game.Do("key P");
        Machine.Step(1f, game);

        // Neither a screen line nor a time-scale change appears when playing alone.
        Assert.DoesNotContain("screen:", game.Output);
        Assert.DoesNotContain("timeScale:", game.Output);
    }
}
