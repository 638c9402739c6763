using System;
using System.Collections.Generic;
using HarmonyLib;

namespace PeldeBex.Core
{
    /// <summary>
    /// A server lets in only clients with this plug-in at its own version, and sends them its
    /// synced values. A client takes them, or, on a server without the plug-in, joins with the
    /// session off.
    /// </summary>
    internal static class VersionHandshake
    {
        internal const string VersionRpc = "Version";
        internal const string ValuesRpc = "Values";

        private static ModInfo _mod;
        private static SyncedConfig _synced;
        // The version each connection sent; none is kept for a connection that sent nothing.
        private static readonly Dictionary<ZRpc, string> Versions = new Dictionary<ZRpc, string>();
        // On a server, the clients that were let in.
        private static readonly HashSet<ZRpc> Validated = new HashSet<ZRpc>();

        /// <summary>True while this peer serves the world, or is a client that the server
        /// validated.</summary>
        public static bool SessionActive { get; private set; }

        /// <summary>On a client, whether the server has it on its admin list.</summary>
        public static bool IsAdmin { get; private set; }

        public static void Init(ModInfo mod, SyncedConfig synced)
        {
            _mod = mod;
            _synced = synced;
        }

        public static Type[] PatchClasses
        {
            get { return new[] { typeof(SessionStart), typeof(Connect), typeof(PeerInfo), typeof(SessionEnd) }; }
        }

        /// <summary>How a peer that sent this version (null: none) is judged, by a server judging
        /// a client or by a client judging the server.</summary>
        public static JoinOutcome Judge(string version, bool byServer)
        {
            if (version == _mod.Version) return JoinOutcome.Validated;
            return version == null && !byServer ? JoinOutcome.JoinsWithoutMod : JoinOutcome.Refused;
        }

        /// <summary>Sends the synced values to every validated client.</summary>
        public static void SendValues()
        {
            if (ZNet.instance == null) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && Validated.Contains(peer.m_rpc)) SendValues(peer);
        }

        private static void SendValues(ZNetPeer peer)
        {
            peer.m_rpc.Invoke(_mod.RpcName(ValuesRpc), _synced.Write(ZNet.instance.IsAdmin(peer.GetHostName())));
        }

        private static void SendVersion(ZRpc rpc)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(_mod.Version);
            rpc.Invoke(_mod.RpcName(VersionRpc), pkg);
        }

        private static void RPC_Version(ZRpc rpc, ZPackage pkg)
        {
            Versions[rpc] = pkg.ReadString();
        }

        private static void RPC_Values(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            try { IsAdmin = _synced.Apply(pkg); }
            catch (Exception ex) { Log.Warning("Ignored bad synced values from the server: " + ex.Message); }
        }

        // ── The connection steps ───────────────────────────────────────────

        /// <summary>A server's session starts with its world's overrides.</summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        internal static class SessionStart
        {
            private static void Postfix(ZNet __instance)
            {
                Versions.Clear();
                Validated.Clear();
                IsAdmin = false;
                SessionActive = __instance.IsServer();
                if (SessionActive) _synced.LoadWorld(__instance.GetWorldName());
                ConfigApi.Register();
            }
        }

        /// <summary>Both sides listen for the other's version; a client sends its own at once,
        /// before its peer info.</summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        internal static class Connect
        {
            private static void Prefix(ZNet __instance, ZNetPeer peer)
            {
                peer.m_rpc.Register(_mod.RpcName(VersionRpc), RPC_Version);
                peer.m_rpc.Register(_mod.RpcName(ValuesRpc), RPC_Values);
                if (!__instance.IsServer()) SendVersion(peer.m_rpc);
            }
        }

        /// <summary>The peer info completes a join, so the other side is judged here. A refused
        /// peer is disconnected before its peer info is taken.</summary>
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        internal static class PeerInfo
        {
            private static bool Prefix(ZNet __instance, ZRpc rpc)
            {
                ZNetPeer peer = __instance.GetPeer(rpc);
                if (peer == null) return true;
                string version;
                Versions.TryGetValue(rpc, out version);
                bool server = __instance.IsServer();
                JoinOutcome outcome = Judge(version, server);

                if (outcome == JoinOutcome.Refused)
                {
                    string reason = version == null
                        ? "it has no " + _mod.Name + ", or has it turned off"
                        : "it has " + _mod.Name + " " + version + " and this has " + _mod.Version;
                    Log.Warning((server ? "Refused the client " + peer.GetHostName() : "Left the server")
                        + ": " + reason + ".");
                    __instance.Disconnect(peer);
                    return false;
                }

                if (server)
                {
                    Validated.Add(rpc);
                    SendVersion(rpc);
                    SendValues(peer);
                }
                else
                {
                    SessionActive = outcome == JoinOutcome.Validated;
                    if (!SessionActive) Log.Info("The server has no " + _mod.Name + ". Joined with it off.");
                }
                return true;
            }
        }

        /// <summary>The session ends with ZNet: the entries go back to this machine's file.</summary>
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        internal static class SessionEnd
        {
            private static void Postfix()
            {
                SessionActive = false;
                IsAdmin = false;
                Versions.Clear();
                Validated.Clear();
                _synced.EndSession();
            }
        }
    }
}
