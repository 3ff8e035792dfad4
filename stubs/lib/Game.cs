// Stand-in for the game's own types, in the global namespace as the game has them: the run, the players with
// their names and colours, and the Escape menu. The game stand-in (stubs/game) makes them and sets them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    public Singleton() => Instance = (T)this;

    public static T Instance { get; private set; }
}

public class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
{
    public NetworkSingleton() => Instance = (T)this;

    public static T Instance { get; private set; }
}

public class RunManager : NetworkSingleton<RunManager>
{
    public bool runHasStarted;
}

public class PauseMenuManager : MonoBehaviour
{
    public bool IsOpen { get; set; }
}

public class GameplayPlayerIdentity : MonoBehaviour
{
    internal string DisplayName;

    public ulong OwnerClientId { get; internal set; }

    public string GetDisplayName() => DisplayName;
}

public class PlayerDisplayInfo
{
    public Color Color;
}

/// Keeps one GameplayPlayerIdentity per player in the session, and gives each player a colour of its own.
public class GameplayPlayerManager : Singleton<GameplayPlayerManager>
{
    private static readonly Color[] Colors =
    {
        new(0.90f, 0.30f, 0.30f, 0.8f), new(0.30f, 0.55f, 0.95f, 0.8f),
        new(0.35f, 0.85f, 0.40f, 0.8f), new(0.95f, 0.80f, 0.25f, 0.8f),
    };

    private readonly List<GameplayPlayerIdentity> _players = new();

    /// The players by client id, with their names.
    public void SetPlayers(IReadOnlyDictionary<ulong, string> players)
    {
        _players.ForEach(p => Destroy(p.gameObject));
        _players.Clear();
        foreach (var (id, name) in players.OrderBy(p => p.Key))
        {
            var identity = new GameObject("Player " + name).AddComponent<GameplayPlayerIdentity>();
            identity.OwnerClientId = id;
            identity.DisplayName = name;
            _players.Add(identity);
        }
    }

    /// Null for a client id that is no player here.
    public PlayerDisplayInfo GetPlayerDisplayInfo(ulong clientId) =>
        _players.Any(p => p.OwnerClientId == clientId)
            ? new PlayerDisplayInfo { Color = Colors[clientId % (ulong)Colors.Length] }
            : null;
}
