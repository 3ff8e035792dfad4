using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

// Games that load the plug-in share the working directory and the ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpellBrigadeCoopPause.Tests;

/// One player's game stand-in, with its own copy of the stand-ins and of the plug-in, as in a process of its
/// own. Every machine of a test runs its frames on one clock.
public sealed class Machine : AssemblyLoadContext
{
    private static float _now = 1f;
    private static int _port = new Random().Next(20000, 60000);

    private readonly object _game;
    private readonly StringWriter _out = new();

    /// Starts the game in `folder`, with a command line as the game stand-in's.
    public Machine(string folder, params string[] args)
    {
        Folder = folder;
        Directory.SetCurrentDirectory(folder);
        var type = LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "GameStandIn.dll")).GetType("Game");
        _game = Activator.CreateInstance(type, args, _out);
    }

    public string Folder { get; }
    public string Output => _out.ToString();
    public string Screen => Last("screen: ") ?? "(nothing)";
    public string TimeScale => Last("timeScale: ") ?? "1";
    public string Log => File.ReadAllText(Path.Combine(Folder, "BepInEx", "SpellBrigadeCoopPause.log"));

    /// A new game folder, with the plug-in in BepInEx/plugins when `modded`.
    public static string NewFolder(bool modded = true)
    {
        var folder = Directory.CreateTempSubdirectory("coop-pause-").FullName;
        var plugins = Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "plugins")).FullName;
        if (modded) { File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugins, "SpellBrigadeCoopPause.dll")); }
        return folder;
    }

    /// A host and its clients, each in a game folder of its own, with the run started. The host counts its
    /// teammates from its next look for players, at most 2 s on.
    public static Machine[] Session(string host, params string[] clients)
    {
        var port = (_port++).ToString();
        var all = new[] { new Machine(host, "host", port, "Alice") }
            .Concat(clients.Select((folder, i) => new Machine(folder, "join", port, i == 0 ? "Bob" : "Carol"))).ToArray();
        Step(1f, all);
        all[0].Do("run");
        Step(2f, all);
        return all;
    }

    /// Frames at 30 a second for `seconds` on every machine given.
    public static void Step(float seconds, params Machine[] machines)
    {
        for (var i = 0; i < Math.Round(seconds * 30); i++)
        {
            _now += 1f / 30;
            foreach (var m in machines) { m._game.GetType().GetMethod("Frame").Invoke(m._game, new object[] { _now }); }
        }
    }

    /// A line typed into the game, as on its standard input.
    public bool Do(string line) => (bool)_game.GetType().GetMethod("Command").Invoke(_game, new object[] { line });

    /// Each player loads its own stand-ins; the rest comes from the framework.
    protected override Assembly Load(AssemblyName name) =>
        name.Name == "Stubs" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "Stubs.dll")) : null;

    private string Last(string prefix) =>
        Output.Split('\n').Where(l => l.StartsWith(prefix)).Select(l => l[prefix.Length..].TrimEnd()).LastOrDefault();
}
