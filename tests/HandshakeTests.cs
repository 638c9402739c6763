/*
 * Tests the version handshake from both sides. Server tests join clients with a matching version,
 * no mod or another version, and watch when the synced values are sent. Client tests end the
 * world's ZNet, make a client ZNet and connect it to a fake server peer whose outgoing rpc names
 * are recorded; Send then feeds packages in as if the server sent them, in the order Version,
 * Values, PeerInfo. The client checks cover taking the server's values, dropping an invalid one,
 * joining with votes off and leaving on a version mismatch.
 */
using System.Collections.Generic;
using PeldeBex.BossVote;
using PeldeBex.Core;
using PeldeBex.Example;
using UnityEngine;
using Xunit;

namespace PeldeBex.Tests
{
    public class HandshakeTests
    {
        [Fact]
        public void ServerLetsInOnlyClientsWithItsVersion()
        {
            using var world = new World();
            // Eve joins with "none", meaning no mod, and Ann joins with 0.9.0, which differs from
            // the server's 1.0.0.
            string output = world.Do("join Bob 10 0", "join Eve 5 0 none", "join Ann 5 0 0.9.0");
            Assert.Contains("Bob joined.", output);
            Assert.Contains("Refused the client Eve: it has no PeldeBex Boss Vote, or has it turned off.", output);
            Assert.Contains("Refused the client Ann: it has PeldeBex Boss Vote 0.9.0 and this has 1.0.0.", output);
            Assert.Contains("Eve was not let in.", output);
            Assert.Contains("Ann was not let in.", output);
            // Only Bob is left among the peers; both refused clients were dropped.
            Assert.Single(ZNet.instance.GetPeers());
        }

        [Fact]
        public void ServerSendsItsValuesOnJoiningAndAgainWhenTheyChange()
        {
            using var world = new World();
            Assert.Contains("To Bob: Values", world.Do("join Bob 10 0"));
            // Unchanged values are not sent again on a later tick.
            Assert.DoesNotContain("To Bob: Values", world.Do("wait 1"));
            // A changed file value is pushed to the joined client on the next tick.
            Plugin.Synced.Find("Vote.Radius").SetFileValue("30");
            Assert.Contains("To Bob: Values", world.Do("wait 1"));
        }

        [Fact]
        public void ClientTakesTheServersValuesAndItsOwnBackAtTheEnd()
        {
            using var world = new World();
            var sent = new List<string>();
            ZNetPeer server = JoinAsClient(world, sent);
            // The client sends its own Version rpc as soon as the connection is made.
            Assert.Contains(Plugin.Mod.RpcName("Version"), sent);

            Send(server, Plugin.Mod.RpcName("Version"), pkg => pkg.Write("1.0.0"));
            Send(server, Plugin.Mod.RpcName("Values"), pkg => Values(pkg, "35"));
            // PeerInfo comes after the version and values, and completes the join.
            Send(server, "PeerInfo", PeerInfo);
            Assert.True(Plugin.VoteOn);
            Assert.Equal(35f, Plugin.Cfg.Radius.Value);

            Send(server, Plugin.Mod.RpcName("Values"), pkg => Values(pkg, "45"));
            Assert.Equal(45f, Plugin.Cfg.Radius.Value);

            // Ending the client's ZNet by reflection closes the session and restores the local
            // radius of 100 in place of the server's 45.
            Host.Call(ZNet.instance, "OnDestroy");
            Assert.False(VersionHandshake.SessionActive);
            Assert.Equal(100f, Plugin.Cfg.Radius.Value);
        }

        [Fact]
        public void ClientBranches()
        {
            using var world = new World();
            // A server without the mod sends no version: the client joins with votes off.
            ZNetPeer server = JoinAsClient(world, new List<string>());
            Send(server, "PeerInfo", PeerInfo);
            // The peer stays ready: a server without the mod does not make the client leave.
            Assert.True(server.IsReady());
            Assert.False(Plugin.VoteOn);
            Assert.Contains("The server has no PeldeBex Boss Vote. Joined with it off.", world.Output);

            // A value that is none of the entry's is left out.
            Send(server, Plugin.Mod.RpcName("Values"), pkg => Values(pkg, "wide"));
            Assert.Equal(100f, Plugin.Cfg.Radius.Value);
            Assert.Contains("The server sent 'wide' for Vote.Radius", world.Output);

            // A server of another version: the client leaves.
            server = JoinAsClient(world, new List<string>());
            Send(server, Plugin.Mod.RpcName("Version"), pkg => pkg.Write("2.0.0"));
            Send(server, "PeerInfo", PeerInfo);
            // The mismatch leaves the peer not ready, since the client left.
            Assert.False(server.IsReady());
            Assert.Contains("Left the server: it has PeldeBex Boss Vote 2.0.0 and this has 1.0.0.", world.Output);
        }

        /// <summary>The world's ZNet ends, and one as a client connects to a server whose
        /// messages are recorded.</summary>
        private static ZNetPeer JoinAsClient(World world, List<string> sent)
        {
            world.Do("end");
            // Made as a client and started by reflection, as the engine calls Awake.
            ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
            net.m_isServer = false;
            Host.Call(net, "Awake");
            // The fake server peer records the name of each rpc the client sends to it and sends
            // nothing back.
            var server = new ZNetPeer(new ZRpc((method, pkg) => sent.Add(method)), "server");
            net.OnNewConnection(server);
            return server;
        }

        private static void Send(ZNetPeer server, string method, System.Action<ZPackage> write)
        {
            var pkg = new ZPackage();
            write(pkg);
            server.m_rpc.Receive(method, pkg);
        }

        private static void Values(ZPackage pkg, string radius)
        {
            // One entry, Vote.Radius, with the given text as its value; the fields after it are
            // written empty or false.
            pkg.Write(1);
            pkg.Write("Vote.Radius");
            pkg.Write(radius);
            pkg.Write(false);
            pkg.Write("");
            pkg.Write(false);
        }

        private static void PeerInfo(ZPackage pkg)
        {
            // Server uid 7, the name "Server", a zero position and no ZDO id.
            pkg.Write(7L);
            pkg.Write("Server");
            pkg.Write(Vector3.zero);
            pkg.Write(ZDOID.None);
        }
    }
}
