using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using SpellBrigadeCoopPause.Core;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;

namespace SpellBrigadeCoopPause.Game
{
    /// Moves pause messages between players in a game.
    ///
    /// Clients send requests to the host; the host decides and sends the pause state to everyone.
    internal static class PauseNet
    {
        /// <summary>
        /// Every player must use the same name; a message sent under another name never reaches
        /// OnReceived.
        /// </summary>
        public const string MessageName = "SpellBrigadeCoopPause.State";

        /// The host's client id.
        public const ulong ServerClientId = 0;

        static CustomMessagingManager.HandleNamedMessageDelegate _handler;
        static IntPtr _registeredOn;

        /// Host side: a pause request arrived.
        public static Action<ulong, PauseRequest> RequestReceived;

        /// Client side: the host sent a new pause state.
        public static Action<PauseState> StateReceived;

        /// Host side: a client said hello: it has this mod on.
        public static Action<ulong> HelloReceived;

        /// Client side: the host named who is missing the mod in this session.
        public static Action<List<ulong>> MissingReceived;

        /// Client side: the host refused a pause on the cooldown.
        public static Action<int> DeniedReceived;

        /// <summary>
        /// Null when reading the singleton throws, which Connected then treats as no session.
        /// </summary>
        public static NetworkManager Manager { get { try { return NetworkManager.Singleton; } catch { return null; } } }

        /// A session is running: the manager is listening and has a custom messaging manager.
        public static bool Connected(NetworkManager nm) =>
            nm != null && nm.IsListening && nm.CustomMessagingManager != null;

        public static bool IsHost(NetworkManager nm) => Connected(nm) && nm.IsServer;

        /// This machine's client id in the session, 0 outside one.
        public static ulong LocalClientId(NetworkManager nm) => Connected(nm) ? nm.LocalClientId : 0;

        /// A second player is in the session: a client always has the host, the host needs another player.
        public static bool InCoop(NetworkManager nm)
        {
            // Any exception counts as not in co-op.
            try
            {
                if (!Connected(nm)) { return false; }
                if (!nm.IsServer) { return true; }
                // On the host, any player id other than the host's 0 is a second player.
                foreach (ulong pid in PlayerNames.PlayerIds)
                {
                    if (pid != ServerClientId) { return true; }
                }
                return false;
            }
            catch { return false; }
        }

        /// True while `client` is in the session: the host is always online, a client id
        /// gone from ConnectedClients is someone who left the room.
        public static bool IsConnected(NetworkManager nm, ulong client)
        {
            try
            {
                // Only the host checks. A client, or a machine outside a session, treats every id
                // as present, and so does a failed lookup.
                if (!IsHost(nm)) { return true; }
                return client == ServerClientId || nm.ConnectedClients.ContainsKey(client);
            }
            catch { return true; }
        }

        /// Puts this machine on the lookout for pause messages: one handler for the session's messaging
        /// manager, which is recreated for every session.
        public static void EnsureHandler(NetworkManager nm)
        {
            // Forgetting the pointer outside a session makes the next session's manager get
            // registered, even if it sits at the same address.
            if (!Connected(nm)) { _registeredOn = IntPtr.Zero; return; }
            CustomMessagingManager cmm = nm.CustomMessagingManager;
            // The handler is registered once per messaging manager, not once ever.
            if (_registeredOn == cmm.Pointer) { return; }
            // The converted delegate is built once, kept in a static field, and reused for every
            // manager.
            ModLog.Step("PauseNet: registering the named message handler");
            // The managed delegate has to be converted to a native one or Unity cannot call it.
            if (_handler == null) { _handler = DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>((Action<ulong, FastBufferReader>)OnReceived); }
            cmm.RegisterNamedMessageHandler(MessageName, _handler);
            _registeredOn = cmm.Pointer;
            ModLog.Info($"Listening for co-op pause messages ({(nm.IsServer ? "host" : "client")}, client id {nm.LocalClientId}).");
        }

        public static void SendRequest(NetworkManager nm, PauseRequest request) =>
            Send(nm, PauseRequestCodec.Encode(request), toServer: true);

        public static void SendHello(NetworkManager nm) =>
            Send(nm, ModdedRoster.EncodeHello(), toServer: true);

        public static void BroadcastMissing(NetworkManager nm, IEnumerable<ulong> missing) =>
            Send(nm, ModdedRoster.EncodeMissing(missing), toServer: false);

        /// <summary>
        /// Only the refused client receives this.
        /// </summary>
        public static void SendDenied(NetworkManager nm, ulong client, int msLeft) =>
            Send(nm, PauseRequestCodec.EncodeDenied(msLeft), toServer: false, client);

        public static void Broadcast(NetworkManager nm, PauseState state) =>
            Send(nm, state.Encode(), toServer: false);

        static void Send(NetworkManager nm, string payload, bool toServer, ulong? to = null)
        {
            try
            {
                // WriteValueSafe stores a string as a length plus two bytes per char, hence Length
                // * 2 with room to spare: a 20-char payload gets 104 bytes. A write that does not
                // fit throws and is logged below.
                var data = new FastBufferWriter(payload.Length * 2 + 64, Allocator.Temp);
                // Disposed here: the writer holds native memory.
                using (data)
                {
                    // toServer takes precedence over `to`. With neither, the message goes to
                    // everyone in the session.
                    data.WriteValueSafe(payload);
                    // The messaging manager of the session now running.
                    CustomMessagingManager cmm = nm.CustomMessagingManager;
                    // Requests go to the host; on the host that is itself.
                    if (toServer) { cmm.SendNamedMessage(MessageName, ServerClientId, data); }
                    else if (to.HasValue) { cmm.SendNamedMessage(MessageName, to.Value, data); }
                    else { cmm.SendNamedMessageToAll(MessageName, data); }
                }
            }
            catch (Exception e) { ModLog.ErrorThrottled("send", e, Time.unscaledTime, 10f); }
        }

        /// <summary>
        /// Exceptions are caught and logged at most every 10 s per key, so a bad message does not
        /// propagate out of the handler.
        /// </summary>
        static void OnReceived(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out string payload);
                // The host listens for requests, every client listens for states.
                if (IsHost(Manager))
                {
                    // On the host, a payload is tried as a request, then as a hello; anything else
                    // is dropped without a log. The host never acts on states, refusals or missing
                    // lists.
                    if (PauseRequestCodec.TryDecode(payload, out PauseRequest request))
                    {
                        RequestReceived?.Invoke(sender, request);
                    }
                    else if (ModdedRoster.IsHello(payload))
                    {
                        HelloReceived?.Invoke(sender);
                    }
                    return;
                }
                // Only the host's messages count.
                if (sender != ServerClientId) { return; }
                // Clients drop anything not sent by the host. Payloads are tried in this order;
                // one that would decode as more than one kind goes to the first.
                if (PauseState.TryDecode(payload, out PauseState state))
                {
                    StateReceived?.Invoke(state);
                }
                else if (PauseRequestCodec.TryDecodeDenied(payload, out int msLeft))
                {
                    DeniedReceived?.Invoke(msLeft);
                }
                else if (ModdedRoster.TryDecodeMissing(payload, out List<ulong> missing))
                {
                    MissingReceived?.Invoke(missing);
                }
                else
                {
                    // The key is fixed, so only the first unknown payload of the process is
                    // logged.
                    ModLog.WarnOnce("bad-payload", $"Ignored a co-op pause message this version doesn't understand: '{payload}'.");
                }
            }
            catch (Exception e) { ModLog.ErrorThrottled("receive", e, Time.unscaledTime, 10f); }
        }
    }
}
