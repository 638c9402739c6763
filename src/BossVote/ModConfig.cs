/*
 * Builds the plugin's settings in one constructor. The master switch, the log switch and the two
 * answer keys are bound to the local config file, while the vote switch, scope, radius and timeout
 * are bound through SyncedConfig under the Vote section. Each field is assigned once here, and
 * callers read the entry's Value whenever they need the current setting.
 */
using BepInEx.Configuration;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.BossVote
{
    /// <summary>
    /// The local config file, and the vote settings bound through the synced
    /// config so every peer uses the server's values.
    /// </summary>
    internal sealed class ModConfig
    {
        // --- Local: one person's machine only --------------------------------

        public ConfigEntry<bool> Enabled;
        public ConfigEntry<bool> DebugLogging;
        public ConfigEntry<KeyCode> ReadyKey;
        public ConfigEntry<KeyCode> DeclineKey;

        // --- Synced: identical on every peer that has the mod ----------------

        public SyncedEntry<bool> VoteEnabled;
        public SyncedEntry<VoteScope> Scope;
        /// <summary>
        /// The range quoted in its description is not applied at binding. GroupPlanner.Select
        /// passes the value through VoteSettings.ClampRadius, so 5 reads as 20 and 800 reads as
        /// 500.
        /// </summary>
        public SyncedEntry<float> Radius;
        /// <summary>
        /// This is also clamped where it is read. VoteBook.Open runs it through
        /// VoteSettings.ClampTimeout, so a setting of 3 gives a 10 second deadline and 900 gives
        /// 300.
        /// </summary>
        public SyncedEntry<int> TimeoutSeconds;

        public ModConfig(ConfigFile file, SyncedConfig synced)
        {
            Enabled = file.Bind("General", "Enabled", true,
                "Master switch. When false the mod applies no patches and registers no RPCs. " +
                "Needs a restart. A server with the mod on refuses clients that have it off.");

            DebugLogging = file.Bind("General", "DebugLogging", false,
                "Write detailed lines to the BepInEx log.");

            VoteEnabled = synced.Bind("Vote", "Enabled", true,
                "Summoning a boss at an altar starts a ready check when more than one player is in the vote. " +
                "Off means every summon is the base game's.");

            Scope = synced.Bind("Vote", "Scope", VoteScope.Nearby,
                "Who votes. Nearby: every living player within Vote.Radius meters of the altar. Everyone: every connected player.");

            Radius = synced.Bind("Vote", "Radius", VoteSettings.DefaultRadius,
                "Meters from the altar a living player must be within to vote, when Vote.Scope is Nearby. " +
                "From " + VoteSettings.MinRadius + " to " + VoteSettings.MaxRadius + ".");

            TimeoutSeconds = synced.Bind("Vote", "TimeoutSeconds", VoteSettings.DefaultTimeoutSeconds,
                "Seconds the group has to answer before the summon is cancelled. " +
                "From " + VoteSettings.MinTimeoutSeconds + " to " + VoteSettings.MaxTimeoutSeconds + ".");

            ReadyKey = file.Bind("Keys", "ReadyKey", KeyCode.F7,
                "Press while a ready check is open to say you are ready.");

            DeclineKey = file.Bind("Keys", "DeclineKey", KeyCode.F8,
                "Press while a ready check is open to decline. One decline cancels the summon.");
        }
    }
}
