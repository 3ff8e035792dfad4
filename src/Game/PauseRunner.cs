/*
 * Runs the co-op pause on every machine, host or client, once a frame. The pause key and the
 * escape menu become pause requests. On the host a request goes straight into the shared
 * PauseSession; a client sends it over the network and later applies the state the host
 * broadcasts. The host ticks the session, re-checks votes and publishes snapshots, along with the
 * list of players without the mod while paused. All state is static and shared with the network
 * callbacks that Init wires up. Update resets everything on the frame co-op, the connection or the
 * run ends, and LateUpdate then writes the time scale and draws the overlay.
 */
using System;
using System.Collections.Generic;
using SpellBrigadeCoopPause.Core;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SpellBrigadeCoopPause.Game;

/// <summary>
/// Drives the pause every frame. It reads the pause key and the escape menu and runs the host's session.
/// It applies the host's state on every machine, holds the time scale and draws the overlay.
/// </summary>
public class PauseRunner : MonoBehaviour
{
    /// <summary>
    /// While the session is not running, the host re-sends its state at least this often, even when
    /// nothing changed.
    /// </summary>
    private const float HeartbeatSeconds = 1f;
    /// <summary>
    /// A client that asked and heard nothing from the host for this long decides the host lacks
    /// Co-op Pause, and shows that for 4 seconds.
    /// </summary>
    private const float NoAnswerSeconds = 2f;

    /// <summary>
    /// Static, so all PauseRunner instances and the callbacks set in Init share one session, view,
    /// time scale keeper and roster.
    /// </summary>
    private static readonly PauseSession Session = new();
    private static readonly PauseView View = new();
    private static readonly TimeScaleKeeper Keeper = new();
    private static readonly ModdedRoster Roster = new();

    /// <summary>
    /// On the host this is filled by PublishMissing from the roster; on a client it is replaced by
    /// whatever the host's missing-list message holds.
    /// </summary>
    private static List<ulong> _missing = new();
    private static string _missingKey = "";
    /// <summary>
    /// The epoch and state last applied on the host. -1 makes the next Publish count as a change,
    /// since the session's epoch starts at 0 and only rises.
    /// </summary>
    private static int _broadcastEpoch = -1;
    private static PauseState _lastBroadcast = PauseState.Running(-1);
    /// <summary>
    /// When a client first asked without having heard from the host; -1 means no request is
    /// waiting.
    /// </summary>
    private static float _askedAt = -1f;
    private static float _noHostModUntil = -1f;
    private static float _deniedUntil = -1f;
    private static string _deniedText = "";
    private static float _nextHello;
    /// <summary>
    /// The _was* fields hold last frame's values, so Update acts only on the frame one of them
    /// flips.
    /// </summary>
    private static bool _wasConnected;
    private static bool _wasInRun;
    private static float _nextHeartbeat;
    private static bool _wasCoop;
    /// <summary>
    /// _menuPaused means the current pause came from opening the escape menu, so closing the menu
    /// should vote to go on; _menuSawPause means that pause has shown up in the view.
    /// </summary>
    private static bool _menuPaused;
    private static bool _menuSawPause;

    public PauseRunner(IntPtr ptr) : base(ptr)
    {
    }

    public static void Init()
    {
        PauseNet.RequestReceived = OnRequest;
        PauseNet.StateReceived = state => View.Apply(state, Time.unscaledTime);
        PauseNet.HelloReceived = client => Roster.Hello(client, Time.unscaledTime);
        PauseNet.MissingReceived = missing => _missing = missing;
        PauseNet.DeniedReceived = ms => ShowDenied(ms / 1000f, Time.unscaledTime);
    }

    public void Update()
    {
        // Unscaled time, so timers and countdowns keep running whatever the time scale is.
        var now = Time.unscaledTime;
        try
        {
            var nm = PauseNet.Manager;
            PauseNet.EnsureHandler(nm);
            var connected = PauseNet.Connected(nm);
            // With no connection this machine acts as its own host, so the session still runs
            // offline.
            var host = !connected || PauseNet.IsHost(nm);
            var inRun = InRun();
            var coop = PauseNet.InCoop(nm);

            // The edge checks run before input, so a pause left from an ended co-op game, session
            // or run is cleared before new requests are handled.
            if (!coop && _wasCoop)
            {
                LeaveCoop(nm, host, now);
            }
            _wasCoop = coop;

            if (connected != _wasConnected)
            {
                _wasConnected = connected;
                LeaveSession(connected ? "joined a session" : "left the session");
            }

            if (_wasInRun && !inRun)
            {
                EndRun(nm, host, now);
            }
            _wasInRun = inRun;

            var menu = PauseMenuWatch.Update(now);
            // Outside a co-op run, or with the mod off, a menu-caused pause is forgotten so a
            // later menu close casts no vote.
            if (inRun && coop && ModConfig.Enabled.Value)
            {
                HandleInput(nm, host, menu, now);
            }
            else
            {
                _menuPaused = false;
            }

            // Clients greet every 5 seconds, well inside the 15 seconds after which the host's
            // roster forgets them.
            if (connected && !host && now >= _nextHello)
            {
                _nextHello = now + ModdedRoster.HelloSeconds;
                PauseNet.SendHello(nm);
            }

            if (host)
            {
                // The vote check also runs every frame, so when a modded player drops out of the
                // voters and the count needed falls, the pause can resume without a new vote.
                if (Session.Tick(now))
                {
                    ModLog.Info("Countdown over: back to the game.");
                }
                TryResumeByVote(nm, now);
                Publish(nm, connected, now);
            }

            if (View.Tick(now, connected && !host) && !host)
            {
                ModLog.Info("Unfrozen (countdown over, or the host stopped answering).");
            }

            // Any word from the host cancels the no-answer timer; otherwise, 2 seconds after an
            // unanswered request, the warning shows for 4 seconds.
            if (View.HeardFromHost)
            {
                _askedAt = -1f;
            }
            else if (_askedAt >= 0f && now - _askedAt > NoAnswerSeconds)
            {
                _askedAt = -1f;
                _noHostModUntil = now + 4f;
                ModLog.Warn("The host didn't answer the pause request: it probably doesn't have Co-op Pause installed.");
            }
        }
        catch (Exception e)
        {
            ModLog.ErrorThrottled("runner", e, now, 10f);
        }
    }

    public void LateUpdate()
    {
        var now = Time.unscaledTime;
        try
        {
            // Keeper gives a value only when the time scale must be written; writing it in
            // LateUpdate puts it after this frame's Update calls.
            var scale = Keeper.Update(View.Frozen, Time.timeScale);
            if (scale.HasValue)
            {
                ModLog.StepOnce($"timescale-{scale.Value}", $"first Time.timeScale = {scale.Value}");
                Time.timeScale = scale.Value;
            }
            DrawOverlay(now);
        }
        catch (Exception e)
        {
            ModLog.ErrorThrottled("late", e, now, 10f);
        }
    }

    public void OnApplicationQuit()
    {
        // Puts normal speed back if the mod was holding the time scale, so quitting mid-pause does
        // not leave it held.
        if (Keeper.Holding)
        {
            Time.timeScale = 1f;
        }
        ModLog.Step(ModLog.CleanExit);
    }

    private static void HandleInput(NetworkManager nm, bool host, int menu, float now)
    {
        // One key cycles by state: pause when not paused (a countdown included), then vote to go
        // on, then force the countdown for a host allowed to force, else take the vote back. A
        // client who already voted and presses again sends Unvote.
        if (PausePressed())
        {
            // A key press takes over from the menu, so closing the menu afterwards casts no vote.
            _menuPaused = false;
            var me = PauseNet.LocalClientId(nm);
            PauseRequest request;
            if (View.Phase != PausePhase.Paused)
            {
                request = PauseRequest.Pause;
            }
            else if (!View.HasVoted(me))
            {
                request = PauseRequest.Resume;
            }
            else if (host && ModConfig.HostCanForce.Value)
            {
                request = PauseRequest.Force;
            }
            else
            {
                request = PauseRequest.Unvote;
            }
            Ask(nm, host, now, request);
            return;
        }

        // If the menu's pause was seen and then ended some other way, the menu stops owning it and
        // closing the menu votes nothing.
        if (_menuPaused)
        {
            if (View.Phase == PausePhase.Paused)
            {
                _menuSawPause = true;
            }
            else if (_menuSawPause)
            {
                _menuPaused = false;
            }
        }

        if (!ModConfig.PauseWithMenu.Value)
        {
            return;
        }

        // menu above zero is taken as the menu opening and below zero as it closing; opening it
        // while already paused requests nothing.
        if (menu > 0 && View.Phase != PausePhase.Paused)
        {
            _menuPaused = true;
            _menuSawPause = false;
            ModLog.Info("Escape menu opened: pausing everyone.");
            Ask(nm, host, now, PauseRequest.Pause);
            return;
        }

        if (menu < 0 && _menuPaused)
        {
            _menuPaused = false;
            if (View.Phase == PausePhase.Paused && !View.HasVoted(PauseNet.LocalClientId(nm)))
            {
                ModLog.Info("Escape menu closed: voting to go on.");
                Ask(nm, host, now, PauseRequest.Resume);
            }
        }
    }

    private static void Ask(NetworkManager nm, bool host, float now, PauseRequest request)
    {
        // The host handles its own request at once with its own client id, and no message goes
        // out.
        if (host)
        {
            OnRequest(PauseNet.LocalClientId(nm), request);
            return;
        }
        ModLog.Info($"Asking the host: {request}.");
        PauseNet.SendRequest(nm, request);
        // Only the first unanswered request starts the timer, so repeated presses do not push the
        // warning back.
        if (!View.HeardFromHost && _askedAt < 0f)
        {
            _askedAt = now;
        }
    }

    private static void OnRequest(ulong client, PauseRequest request)
    {
        var now = Time.unscaledTime;
        // With the mod off on the host, or outside a run, requests are dropped without any answer.
        if (!ModConfig.Enabled.Value || !InRun())
        {
            return;
        }
        var nm = PauseNet.Manager;
        bool changed;
        if (request == PauseRequest.Pause)
        {
            // Pausing while already paused skips the cooldown, and RequestPause then returns
            // false. The server's id is passed as the exempt client, so the host never waits.
            var left = Session.Phase == PausePhase.Paused
                ? 0f
                : Session.CooldownLeft(client, now, ModConfig.PauseCooldownSeconds.Value, PauseNet.ServerClientId);
            if (left > 0f)
            {
                ModLog.Info($"Player {client} may not pause for another {left:0.0} s (cooldown).");
                if (client == PauseNet.LocalClientId(nm))
                {
                    ShowDenied(left, now);
                }
                else if (PauseNet.Connected(nm))
                {
                    // The wait goes out in whole milliseconds: 3.2 s left is sent as 3200 ms,
                    // which ShowDenied rounds up to "4 s".
                    PauseNet.SendDenied(nm, client, (int)(left * 1000f));
                }
                return;
            }
            changed = Session.RequestPause(client);
            if (changed)
            {
                ModLog.Info($"Paused by player {client}.");
            }
        }
        else if (request == PauseRequest.Force)
        {
            // Force counts only from the server's client id and only while HostCanForce is on;
            // anyone else's Force is ignored.
            if (client != PauseNet.ServerClientId || !ModConfig.HostCanForce.Value)
            {
                return;
            }
            changed = Session.StartCountdown(now, ModConfig.CountdownSeconds.Value);
            if (changed)
            {
                ModLog.Info("The host forced the countdown.");
            }
        }
        else if (request == PauseRequest.Unvote)
        {
            changed = Session.Unvote(client);
            if (changed)
            {
                ModLog.Info($"Player {client} took their vote back.");
            }
        }
        else
        {
            changed = Session.Vote(client);
            if (changed)
            {
                ModLog.Info($"Player {client} votes to go on.");
            }
            // The vote check runs even when the vote was a repeat, so a pause that already meets
            // the rule still resumes.
            changed |= TryResumeByVote(nm, now);
        }

        // Only a change publishes here; clients get unchanged state through the heartbeat.
        if (changed)
        {
            Publish(nm, PauseNet.Connected(nm), now);
        }
    }

    /// The host and every modded player who is still connected.
    private static HashSet<ulong> Voters(NetworkManager nm, float now)
    {
        // The host always counts without a greeting, since only clients greet. With two connected
        // modded clients that makes 3 voters, and Majority needs 3 / 2 + 1 = 2.
        var voters = new HashSet<ulong> { PauseNet.ServerClientId };
        foreach (var client in Roster.Modded(now))
        {
            if (PauseNet.IsConnected(nm, client))
            {
                voters.Add(client);
            }
        }
        return voters;
    }

    private static bool TryResumeByVote(NetworkManager nm, float now)
    {
        var voters = Voters(nm, now);
        if (!Session.TryResumeByVote(voters, ModConfig.ResumeVote.Value, now, ModConfig.CountdownSeconds.Value))
        {
            return false;
        }
        ModLog.Info($"Enough votes ({VoteRules.Needed(voters.Count, ModConfig.ResumeVote.Value)} of {voters.Count}): {ModConfig.CountdownSeconds.Value:0.#} s countdown.");
        return true;
    }

    private static string MissingLine()
    {
        // Empty when nobody is missing; otherwise a new line naming them, with "doesn't" for one
        // and "don't" for more.
        if (_missing.Count == 0)
        {
            return "";
        }
        var verb = _missing.Count == 1 ? "doesn't" : "don't";
        return $"\n{PlayerNames.List(_missing)} {verb} have Co-op Pause: they can still move";
    }

    private static void ShowDenied(float secondsLeft, float now)
    {
        // Rounded up, so any wait left shows as at least 1 s. A refusal is an answer, so the
        // no-answer timer stops, and the menu flag drops because no pause happened.
        var seconds = (int)Math.Ceiling(secondsLeft);
        _deniedText = $"You can pause again in {seconds} s";
        _deniedUntil = now + 2f;
        _askedAt = -1f;
        _menuPaused = false;
    }

    private static bool PausePressed()
    {
        var keyboard = Keyboard.current;
        if (keyboard is null)
        {
            return false;
        }
        var name = ModConfig.PauseKey.Value;
        // The configured name is matched case-insensitively to the Input System's Key enum; an
        // empty, unknown or None name disables the key.
        if (string.IsNullOrEmpty(name) || !Enum.TryParse<Key>(name, true, out var key) || key == Key.None)
        {
            return false;
        }
        var control = keyboard[key];
        return control is not null && control.wasPressedThisFrame;
    }

    private static void Publish(NetworkManager nm, bool connected, float now)
    {
        var state = Session.Snapshot(now, Voters(nm, now), ModConfig.ResumeVote.Value);
        // The epoch only moves on session changes, while the voter-based fields of a snapshot,
        // such as the votes needed, can change without it, so the state is also compared with the
        // last one. The host applies it to its own view as clients do.
        var changed = state.Epoch != _broadcastEpoch || !state.Equals(_lastBroadcast);
        if (changed)
        {
            _broadcastEpoch = state.Epoch;
            _lastBroadcast = state;
            View.Apply(state, now);
        }
        if (!connected)
        {
            return;
        }
        // While paused or counting down, the state goes out at least every second even if
        // unchanged; while running it goes out only on a change.
        var heartbeat = Session.Phase != PausePhase.Running && now >= _nextHeartbeat;
        if (!changed && !heartbeat)
        {
            return;
        }
        _nextHeartbeat = now + HeartbeatSeconds;
        PauseNet.Broadcast(nm, state);
        if (Session.Phase != PausePhase.Running)
        {
            PublishMissing(nm, now);
        }
    }

    private static void PublishMissing(NetworkManager nm, float now)
    {
        // The host is left out; any other player counts as missing if it has not greeted within
        // the last 15 seconds.
        _missing = Roster.Missing(PlayerNames.PlayerIds, PauseNet.ServerClientId, now);
        var key = string.Join(",", _missing);
        // The list is logged only when it changes, but sent with every broadcast.
        if (key != _missingKey)
        {
            _missingKey = key;
            ModLog.Info(_missing.Count == 0
                ? "Everyone in the run has Co-op Pause."
                : "Players without Co-op Pause: " + key + ".");
        }
        PauseNet.BroadcastMissing(nm, _missing);
    }

    private static void EndRun(NetworkManager nm, bool host, float now)
    {
        // Only the host owns the session; every machine clears its cooldowns and unfreezes its own
        // view.
        if (host && Session.ForceRun())
        {
            ModLog.Info("Run over while paused: unpaused.");
            Publish(nm, PauseNet.Connected(nm), now);
        }
        Session.ClearCooldowns();
        if (View.Reset())
        {
            ModLog.Info("Run over: unfrozen.");
        }
    }

    private static void LeaveCoop(NetworkManager nm, bool host, float now)
    {
        // Unlike the run and session ends, this keeps the cooldowns and the roster.
        _menuPaused = false;
        if (host && Session.ForceRun())
        {
            ModLog.Info("Everyone else left: unpaused (the mod is off in single player).");
            Publish(nm, PauseNet.Connected(nm), now);
        }
        if (View.Reset())
        {
            ModLog.Info("Single player again: unfrozen.");
        }
    }

    private static void LeaveSession(string why)
    {
        // On host and client alike, everything from the old session starts over, and nothing is
        // published.
        Session.ForceRun();
        Session.ClearCooldowns();
        Roster.Clear();
        _missing = new List<ulong>();
        _missingKey = "";
        // Zero makes a client greet the host on its first connected frame.
        _nextHello = 0f;
        // Forces the next Publish to broadcast, even though the session's epoch keeps counting
        // from where it was.
        _broadcastEpoch = -1;
        _askedAt = -1f;
        if (View.Reset())
        {
            ModLog.Info("Unfrozen: " + why + ".");
        }
    }

    private static bool InRun()
    {
        try
        {
            // Any failure reading the run manager counts as not in a run.
            var runManager = NetworkSingleton<RunManager>.Instance;
            return runManager != null && runManager.runHasStarted;
        }
        catch
        {
            return false;
        }
    }

    private static void DrawOverlay(float now)
    {
        // The overlay stays hidden while the mod is off or the escape menu is open.
        if (!ModConfig.Enabled.Value)
        {
            PauseOverlay.Hide();
            return;
        }
        var nm = PauseNet.Manager;
        if (PauseMenuWatch.IsOpen)
        {
            PauseOverlay.Hide();
            return;
        }
        var key = ModConfig.PauseKey.Value.ToUpperInvariant();
        switch (View.Phase)
        {
            case PausePhase.Paused:
            {
                var me = PauseNet.LocalClientId(nm);
                var host = !PauseNet.Connected(nm) || PauseNet.IsHost(nm);
                var who = View.PausedBy == me ? "You paused" : PlayerNames.Of(View.PausedBy) + " paused";
                // The tally shows only when more than one vote is needed, so a lone host sees no
                // count.
                var votes = View.Needed > 1 ? $"  ·  votes to go on: {View.Voted.Count}/{View.Needed}" : "";
                // The hint follows the same order as HandleInput's choice of request, so it names
                // what the next press will do.
                var hint = !View.HasVoted(me)
                    ? "press " + key + " to vote to go on"
                    : host && ModConfig.HostCanForce.Value
                        ? "you voted  ·  press " + key + " again to go on anyway"
                        : "you voted  ·  press " + key + " to take it back";
                var text = who + votes + "\n" + hint + MissingLine();
                PauseOverlay.Show("PAUSED", text, true, PlayerNames.ColorOf(View.PausedBy), now);
                return;
            }
            case PausePhase.Countdown:
            {
                var number = View.CountdownNumber(now);
                // A press during the countdown sends Pause, which can meet the cooldown of the
                // player who paused.
                PauseOverlay.Show(number.ToString(), "press " + key + " to pause again" + MissingLine(), true, null, now);
                return;
            }
            default:
                // Once running, the GO banner takes precedence over the cooldown message, and that
                // over the missing-host-mod warning.
                if (View.ShowGo(now))
                {
                    PauseOverlay.Show("GO!", "", false, null, now);
                    return;
                }
                if (now < _deniedUntil)
                {
                    PauseOverlay.Show("", _deniedText, false, null, now);
                    return;
                }
                if (now < _noHostModUntil)
                {
                    PauseOverlay.Show("", "Can't pause: the host needs Co-op Pause installed", false, null, now);
                    return;
                }
                PauseOverlay.Hide();
                return;
        }
    }
}
