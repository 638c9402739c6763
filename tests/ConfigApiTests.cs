/*
 * Exercises the synced config api through the example world's cfg commands, and once through a
 * request that a client peer sends by hand. The first test sets a world override and a server
 * value, then starts a second World on the same config folder to see what was kept, and clears the
 * override there. The second test checks the refusals for a bad enum text, an unknown key and a
 * client that is no admin, then adds that client to the admin list and repeats the same request.
 * BobAsks returns only the output written after it started, so earlier lines cannot satisfy its
 * assertions.
 */
using System.IO;
using PeldeBex.BossVote;
using Xunit;

namespace PeldeBex.Tests
{
    /// <summary>The config api, called by reflection as the example's cfg commands call it.</summary>
    public class ConfigApiTests
    {
        [Fact]
        public void HostChangesTheWorldAndTheServerValuesAndTheWorldKeepsItsOverride()
        {
            string folder;
            using (var world = new World())
            {
                // Kept after this World is disposed, so the second World below loads the same cfg
                // file and world data.
                folder = world.Config;
                Assert.Contains("Keys: Vote.Enabled, Vote.Scope, Vote.Radius, Vote.TimeoutSeconds", world.Do("cfg keys"));
                world.Do("join Bob 10 0", "join Dan 50 0");
                string output = world.Do("cfg set world Vote.Radius 20", "cfg values Vote.Radius");
                Assert.Contains(": applied. Vote.Radius is 20 in Meadowfold.", output);
                Assert.Contains("To Dan: Values", output);
                // The layers: the local and server default values stay 100, and the world override
                // of 20 wins, so the effective value is 20 and its source is World.
                Assert.Contains("Local: 100\nServerDefault: 100\nWorldOverride: 20\nEffective: 20\nSource: World", output);
                // With the radius at 20, Bob at 10 is inside it and gets the vote state, while Dan
                // at 50 is outside and gets none.
                output = world.Do("offer");
                Assert.Contains("To Bob: State", output);
                Assert.DoesNotContain("To Dan: State", output);

                // Bob's decline closes the vote, so the later server change is not made while a
                // vote is running.
                world.Do("answer Bob decline", "cfg set server Vote.TimeoutSeconds 30", "end");
                // A server value is written to the cfg file, unlike the world override, which is
                // not a line in the file.
                Assert.Contains("TimeoutSeconds = 30", File.ReadAllText(world.CfgPath));
            }
            using (var world = new World(config: folder))
            {
                // The world override of 20 came back with the world, without any command in this
                // run.
                Assert.Equal(20f, Plugin.Cfg.Radius.Value);
                // The first command changes a value, and the change is still told.
                string output = world.Do("cfg set clearworld Vote.Radius", "cfg values Vote.Radius");
                Assert.Contains("Synced values changed", output);
                Assert.Contains("Effective: 100\nSource: ServerDefault", output);
            }
        }

        [Fact]
        public void RefusesBadTextsUnknownKeysAndClientsThatAreNoAdmin()
        {
            using var world = new World();
            Assert.Contains(": refused. Vote.Scope does not take 'Sideways'. It takes one of Nearby, Everyone.",
                world.Do("cfg set world Vote.Scope Sideways"));
            Assert.Contains(": refused. There is no setting Vote.Colour.", world.Do("cfg set world Vote.Colour red"));

            world.Do("join Bob 10 0");
            string output = BobAsks(world);
            Assert.Contains("Refused a change: Only the host or an admin can change Vote.Radius.", output);
            Assert.Contains("To Bob: ConfigResult", output);
            // The refused request left the value at its default of 100.
            Assert.Equal(100f, Plugin.Cfg.Radius.Value);

            // The same request from the same peer now succeeds, so only the admin list decides.
            ZNet.instance.m_adminList.Add("Bob");
            Assert.Contains("Changed: Vote.Radius is 20 in Meadowfold.", BobAsks(world));
            Assert.Equal(20f, Plugin.Cfg.Radius.Value);
        }

        /// <summary>Bob's game asks for Vote.Radius 20 in the world, as the api there sends it.</summary>
        private static string BobAsks(World world)
        {
            // Output length before the request, used to cut off everything the world printed
            // earlier.
            int start = world.Output.Length;
            ZNetPeer bob = ZNet.instance.GetPeers()[0];
            var request = new ZPackage();
            // The inner request is read field by field in this order, so the writes must keep it.
            request.Write(1);
            request.Write("Vote.Radius");
            request.Write(0);
            request.Write("20");
            // Bob's uid, the server's uid and the mod's rpc name wrap the request, and the whole
            // package is delivered on Bob's connection as a RoutedRPC, as if his game had sent it.
            var routed = new ZPackage();
            routed.Write(bob.m_uid);
            routed.Write(ZNet.GetUID());
            routed.Write(Plugin.Mod.RpcName("ConfigRequest"));
            routed.Write(request);
            bob.m_rpc.Receive("RoutedRPC", routed);
            // Gives the world a tick so the request is handled before the new output is read.
            world.Do("wait 0.1");
            return world.Output.Substring(start);
        }
    }
}
