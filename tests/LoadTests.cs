/*
 * Checks how the plug-in loads: the handshake and vote patch groups are applied with their Harmony
 * ids, and a config with Enabled false leaves both unpatched so the game's own summon runs. The
 * third test reads the generated cfg file for its sections and defaults, edits two entries, and
 * starts a second World on the same folder to show that the edited values are read at the next
 * start.
 */
using System.IO;
using HarmonyLib;
using PeldeBex.BossVote;
using Xunit;

namespace PeldeBex.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadsAndPatchesTheHandshakeThenTheVotes()
        {
            using var world = new World();
            Assert.Contains("PeldeBex Boss Vote 1.0.0 loaded.", world.Output);
            // Both patch groups report themselves applied, and the Votes Harmony id has patches on
            // record.
            Assert.True(Plugin.Network.Applied && Plugin.Votes.Applied);
            Assert.True(Harmony.HasAnyPatches(Plugin.Mod.HarmonyId("Votes")));
        }

        [Fact]
        public void DisabledInConfigPatchesNothingAndTheGameSummons()
        {
            // World.With starts from the given cfg text, here turning the mod off.
            using var world = World.With("[General]\nEnabled = false\n");
            Assert.Contains("Disabled in config. No patches, no RPCs.", world.Output);
            Assert.False(Harmony.HasAnyPatches(Plugin.Mod.HarmonyId("Handshake")) || Harmony.HasAnyPatches(Plugin.Mod.HarmonyId("Votes")));
            string output = world.Do("join Bob 10 0", "offer");
            // With nothing patched, the offering summons straight away, with no ready check.
            Assert.Contains("Boss spawned: the Stagwarden", output);
        }

        [Fact]
        public void ConfigFileHoldsTheEightEntriesAndAnEditedValueIsUsedOnTheNextStart()
        {
            string folder, text;
            using (var world = new World())
            {
                folder = world.Config;
                text = File.ReadAllText(world.CfgPath);
                // With DebugLogging false by default, no debug lines appear during a vote.
                Assert.DoesNotContain("[Debug", world.Do("join Bob 10 0", "offer"));
            }
            foreach (string line in new[] { "[General]", "DebugLogging = false", "[Keys]", "ReadyKey = F7", "DeclineKey = F8",
                "[Vote]", "Scope = Nearby", "Radius = 100", "TimeoutSeconds = 60", "## Who votes. Nearby:" })
                Assert.Contains(line, text);
            // Enabled appears twice, once under General and once under Vote.
            Assert.Equal(2, World.Count(text, "\nEnabled = true"));

            // The edited file replaces the cfg before the next World reads it.
            File.WriteAllText(Path.Combine(folder, BuildInfo.Guid + ".cfg"),
                text.Replace("ReadyKey = F7", "ReadyKey = F9").Replace("DebugLogging = false", "DebugLogging = true"));
            using (var world = new World(config: folder))
            {
                string output = world.Do("join Bob 10 0", "offer");
                Assert.Contains("F9 to ready up", output);
                Assert.Contains("[Debug", output);
            }
        }
    }
}
