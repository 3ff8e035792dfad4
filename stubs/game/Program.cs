// Stand-in for the game and for BepInEx's loading of plug-ins, which can't be had here. Run in the game's folder:
//   solo NAME | host PORT NAME | join PORT NAME
// It reads run, end, esc, key NAME and quit from standard input without holding up the frames, runs about 30
// frames a second, and prints what the screen would show whenever that changes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

var game = new Game(args, Console.Out);
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    for (var line = Console.ReadLine(); line != null; line = Console.ReadLine()) { lines.Add(line); }
    lines.Add("quit");
}) { IsBackground = true }.Start();
var clock = Stopwatch.StartNew();
while (true)
{
    while (lines.TryTake(out var line))
    {
        if (!game.Command(line)) { return; }
    }
    game.Frame((float)clock.Elapsed.TotalSeconds);
    Thread.Sleep(33);
}

/// One player's game. The host tells every client who is in the session and whether the run has started.
public sealed class Game
{
    private const string NameMessage = "Game.Name";
    private const string SessionMessage = "Game.Session";

    private readonly TextWriter _out;
    private readonly string _name;
    private readonly NetworkManager _net;
    private readonly RunManager _run;
    private readonly GameplayPlayerManager _players;
    private readonly PauseMenuManager _menu;
    /// On the host: who is in the session, by client id.
    private readonly Dictionary<ulong, string> _names = new();
    private readonly List<Key> _keys = new();
    private string _screen = "";
    private string _shownPlayers = "";
    private float _timeScale = 1f;

    public Game(string[] args, TextWriter output)
    {
        _out = output;
        _name = args[^1];
        // The network manager is made first, so it reads the network before any other script's Update.
        _net = Make<NetworkManager>();
        _run = Make<RunManager>();
        _players = Make<GameplayPlayerManager>();
        _menu = Make<PauseMenuManager>();
        LoadPlugins();
        _names[0] = _name;
        _players.SetPlayers(_names);
        if (args[0] == "host")
        {
            _net.StartHost(ushort.Parse(args[1]));
            _net.CustomMessagingManager.RegisterNamedMessageHandler(NameMessage, (sender, reader) =>
            {
                reader.ReadValueSafe(out string name);
                _names[sender] = name;
                Share();
            });
            _net.OnClientDisconnectCallback += id =>
            {
                if (_names.Remove(id)) { Share(); }
            };
        }
        else if (args[0] == "join")
        {
            if (!_net.StartClient(ushort.Parse(args[1]))) { throw new IOException("No host on port " + args[1]); }
            _net.CustomMessagingManager.RegisterNamedMessageHandler(SessionMessage, (_, reader) =>
            {
                reader.ReadValueSafe(out string session);
                var parts = session.Split('\n');
                if (_run.runHasStarted != (parts[0] == "run")) { _out.WriteLine(parts[0] == "run" ? "run: started" : "run: ended"); }
                _run.runHasStarted = parts[0] == "run";
                SetPlayers(parts.Skip(1).Select(p => p.Split(' ', 2)).ToDictionary(p => ulong.Parse(p[0]), p => p[1]));
            });
            _net.OnClientConnectedCallback += _ => Send(NameMessage, _name, toAll: false);
            // The session is over: back to the menu, alone.
            _net.OnClientDisconnectCallback += _ =>
            {
                _run.runHasStarted = false;
                SetPlayers(new Dictionary<ulong, string> { [0] = _name });
            };
        }
    }

    /// False once the game has quit.
    public bool Command(string line)
    {
        var words = line.Trim().Split(' ', 2);
        switch (words[0])
        {
            case "run" or "end" when !_net.IsListening || _net.IsServer:
                _run.runHasStarted = words[0] == "run";
                _out.WriteLine(_run.runHasStarted ? "run: started" : "run: ended");
                Share();
                break;
            case "esc":
                _menu.IsOpen = !_menu.IsOpen;
                _out.WriteLine(_menu.IsOpen ? "menu: open" : "menu: closed");
                break;
            case "key" when words.Length == 2 && Enum.TryParse<Key>(words[1], true, out var key):
                _keys.Add(key);
                break;
            case "quit":
                FrameDriver.Quit();
                _net.Shutdown();
                return false;
        }
        return true;
    }

    /// One frame at this time, then what changed on the screen.
    public void Frame(float now)
    {
        FrameDriver.Frame(now, _keys.ToArray());
        _keys.Clear();
        // The overlay's visible texts, biggest first; the big line with its colour.
        var texts = Object.FindObjectsOfType<TextMeshProUGUI>().Where(t => t.isActiveAndEnabled).OrderByDescending(t => t.fontSize);
        var shown = texts.Select((t, i) => i == 0 && t.text != "" ? $"{t.text} ({Hex(t.color)})" : t.text.Replace("\n", " | "))
            .Where(s => s != "")
            .Concat(Object.FindObjectsOfType<Image>().Where(i => i.isActiveAndEnabled).Select(_ => "veil"));
        var screen = string.Join(" | ", shown);
        if (screen != _screen) { _out.WriteLine("screen: " + (screen == "" ? "(nothing)" : screen)); }
        _screen = screen;
        if (Time.timeScale != _timeScale) { _out.WriteLine($"timeScale: {Time.timeScale}"); }
        _timeScale = Time.timeScale;
    }

    /// As BepInEx does: every plug-in class in BepInEx/plugins is made and loaded.
    private static void LoadPlugins()
    {
        var folder = Path.Combine(Paths.BepInExRootPath, "plugins");
        if (!Directory.Exists(folder)) { return; }
        var context = AssemblyLoadContext.GetLoadContext(typeof(Game).Assembly);
        foreach (var dll in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories))
        {
            foreach (var type in context.LoadFromAssemblyPath(Path.GetFullPath(dll)).GetTypes())
            {
                if (typeof(BasePlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() is { } info)
                {
                    Console.WriteLine($"[Message:BepInEx] Loading [{info.Name} {info.Version}]");
                    ((BasePlugin)Activator.CreateInstance(type)).Load();
                }
            }
        }
    }

    private static T Make<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

    private static string Hex(Color c) => $"#{(int)(c.r * 255):X2}{(int)(c.g * 255):X2}{(int)(c.b * 255):X2}";

    /// On the host: everyone gets who is in the session and whether the run has started.
    private void Share()
    {
        if (!_net.IsServer) { return; }
        SetPlayers(_names);
        var players = _names.OrderBy(n => n.Key).Select(n => $"{n.Key} {n.Value}");
        Send(SessionMessage, string.Join("\n", players.Prepend(_run.runHasStarted ? "run" : "menu")), toAll: true);
    }

    private void SetPlayers(IReadOnlyDictionary<ulong, string> players)
    {
        _players.SetPlayers(players);
        var shown = string.Join(", ", players.OrderBy(p => p.Key).Select(p => $"{p.Value} ({p.Key})"));
        if (shown != _shownPlayers) { _out.WriteLine("players: " + shown); }
        _shownPlayers = shown;
    }

    private void Send(string name, string text, bool toAll)
    {
        using var writer = new FastBufferWriter(text.Length * 2 + 64, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(text);
        if (toAll) { _net.CustomMessagingManager.SendNamedMessageToAll(name, writer); }
        else { _net.CustomMessagingManager.SendNamedMessage(name, 0, writer); }
    }
}
