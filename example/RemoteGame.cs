/*
 * Plays one remote player's game at the far end of a connection to the server's ZNet. Connect
 * makes a peer whose ZRpc delivers everything the server sends to Receive. It then feeds the
 * server the messages a joining game sends: the plug-in's version if any, then PeerInfo. Request
 * and Answer build the plug-in's vote payloads and wrap them in RoutedRPC through Send. Receive
 * prints what arrives and remembers the id of the last vote announced, so that Answer can reply to
 * it.
 */
using UnityEngine;
using PeldeBex.BossVote;
using PeldeBex.Core;

namespace PeldeBex.Example
{
    /// <summary>
    /// Another player's game, with this plug-in (or without it), at the far end of one connection:
    /// it goes through the connection steps, sends what the plug-in on its side sends, and prints
    /// what the server sends it.
    /// </summary>
    internal sealed class RemoteGame
    {
        private const int Protocol = 1;
        /// <summary>
        /// Shared by all remotes in the process, so each one gets a unique uid from 1001 upward.
        /// </summary>
        private static long _lastUid = 1000L;

        private readonly string _name;
        private readonly long _uid = ++_lastUid;
        private readonly ZDO _character;
        private ZNetPeer _peer;
        private long _requests;
        private long _lastVote;
        private bool _gone;

        public RemoteGame(string name, Vector3 position)
        {
            _name = name;
            _character = ZDOMan.instance.CreateNewZDO(position);
        }

        /// <summary>Connects, sends its version (none when null), then its peer info.</summary>
        public bool Connect(ZNet net, string version)
        {
            // The ZRpc is built on Receive, so whatever the server sends to this peer ends up
            // there; the server learns of the connection before any message arrives.
            _peer = new ZNetPeer(new ZRpc(Receive), _name);
            net.OnNewConnection(_peer);
            // The version goes before PeerInfo, so any check on it has run when the peer info
            // arrives. IsReady then reports whether the server let the peer in.
            if (version != null)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(version);
                _peer.m_rpc.Receive(Plugin.Mod.RpcName(VersionHandshake.VersionRpc), pkg);
            }
            ZPackage info = new ZPackage();
            info.Write(_uid);
            info.Write(_name);
            info.Write(_character.GetPosition());
            info.Write(_character.m_uid);
            _peer.m_rpc.Receive("PeerInfo", info);
            return _peer.IsReady();
        }

        public void Leave()
        {
            // Set first, so the Disconnect echoed back to Receive is not reported as being thrown
            // out.
            _gone = true;
            _peer.m_rpc.Receive("Disconnect", new ZPackage());
            Host.Say(_name + " left.");
        }

        public void Move(Vector3 position)
        {
            _character.SetPosition(position);
        }

        /// <summary>Asks for a vote at an altar, as the plug-in's BeginRequest does.</summary>
        public void Request(OfferingBowl altar, long server)
        {
            ZPackage pkg = new ZPackage();
            // The field order has to match what the plug-in on the server reads: protocol, request
            // counter, altar ZDO id, boss prefab, boss name token, position.
            pkg.Write(Protocol);
            pkg.Write(++_requests);
            pkg.Write(altar.m_nview.GetZDO().m_uid);
            pkg.Write(altar.m_bossPrefab.name);
            pkg.Write(altar.m_bossPrefab.GetComponent<Character>().m_name);
            pkg.Write(altar.transform.position);
            Send(server, Names.RequestRpc, pkg);
        }

        /// <summary>Answers the vote it was last sent, as the plug-in's Answer does.</summary>
        public void Answer(bool ready, long server)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            // The id of the last State received; 0 if none has arrived yet.
            pkg.Write(_lastVote);
            pkg.Write(ready);
            Send(server, Names.AnswerRpc, pkg);
        }

        private void Send(long target, string rpc, ZPackage payload)
        {
            // A RoutedRPC message is sender, target, method name, payload. Receive skips the same
            // two longs when reading one.
            ZPackage pkg = new ZPackage();
            pkg.Write(_uid);
            pkg.Write(target);
            pkg.Write(Plugin.Mod.RpcName(rpc));
            pkg.Write(payload);
            _peer.m_rpc.Receive("RoutedRPC", pkg);
        }

        private void Receive(string method, ZPackage pkg)
        {
            if (method == "PeerInfo") return;
            if (method == "Disconnect")
            {
                if (!_gone) Host.Say(_name + " was disconnected.");
                return;
            }
            if (method != "RoutedRPC")
            {
                Host.Say("To " + _name + ": " + Short(method));
                return;
            }
            pkg.ReadLong();
            pkg.ReadLong();
            string name = Short(pkg.ReadString());
            ZPackage payload = pkg.ReadPackage();
            string detail = "";
            // These three payloads begin with the protocol int and the vote id. Refused then
            // carries a reason, which is printed in place of the id.
            if (name == Names.StateRpc || name == Names.ResultRpc || name == Names.RefusedRpc)
            {
                payload.ReadInt();
                long id = payload.ReadLong();
                if (name == Names.StateRpc) _lastVote = id;
                detail = name == Names.RefusedRpc ? ": " + payload.ReadString() : " (vote " + id + ")";
            }
            Host.Say("To " + _name + ": " + name + detail);
        }

        private static string Short(string method)
        {
            // For "a.b.StateRpc" this gives "StateRpc". A name with no dot gives -1 + 1 = 0, so
            // the whole string.
            return method.Substring(method.LastIndexOf('.') + 1);
        }
    }
}
