/*
 * Plugin entry point that wires the module up in stages. Awake creates the mod identity, the
 * synced config and the settings, in that order because each is built from the one before, then
 * starts logging. Start applies the version handshake patches before the vote patches, and marks
 * the plugin active only when the master switch is on and the handshake applied. While active,
 * Update and OnGUI drive the synced config, the vote clock, key polling and the prompt, skipping
 * vote work whenever its patch group did not apply.
 */
using System;
using BepInEx;
using UnityEngine;
using PeldeBex.BossVote.Patches;
using PeldeBex.Core;

namespace PeldeBex.BossVote
{
    [BepInPlugin(BuildInfo.Guid, BuildInfo.Name, BuildInfo.Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ModInfo Mod;
        internal static ModConfig Cfg;
        internal static SyncedConfig Synced;

        internal static PatchGroup Network;
        internal static PatchGroup Votes;

        private bool _active;
        private bool _headless;

        private void Awake()
        {
            Mod = new ModInfo(BuildInfo.Guid, BuildInfo.Name, BuildInfo.Version);
            Synced = new SyncedConfig(Mod, Config);
            Cfg = new ModConfig(Config, Synced);

            // Logging is up before the first Info call.
            PeldeBex.Core.Log.Init(Logger, () => Cfg.DebugLogging.Value);
        }

        private void Start()
        {
            if (!Cfg.Enabled.Value)
            {
                PeldeBex.Core.Log.Info("Disabled in config. No patches, no RPCs.");
                return;
            }

            VersionHandshake.Init(Mod, Synced);
            Network = PatchGroup.Apply(Mod, "Handshake", VersionHandshake.PatchClasses);
            if (!Network.Applied)
            {
                PeldeBex.Core.Log.Error("The version handshake could not be patched. " +
                               "Boss Vote stays off, because it is not safe without it.");
                return;
            }

            // Read once at start and reused by Update and OnGUI.
            _headless = BossVoteControl.Headless;

            Votes = PatchGroup.Apply(Mod, Names.VotesGroup, VotePatches.All);
            if (!Votes.Applied)
            {
                PeldeBex.Core.Log.Error("Boss votes could not be patched. Summoning stays the base game's.");
            }

            // Reached even when the vote patches failed, so the synced config keeps ticking while
            // vote work stays off.
            _active = true;
            PeldeBex.Core.Log.Info(Mod.Name + " " + Mod.Version + " loaded" + (_headless ? " (headless server)." : "."));
        }

        private void Update()
        {
            if (!_active) return;

            // The unscaled clock keeps every deadline independent of Time.timeScale.
            Synced.Tick(Time.unscaledTime);

            if (Votes == null || !Votes.Applied) return;

            BossVoteControl.Tick(Time.unscaledTime);
            if (!_headless) BossVoteControl.PollKeys();
        }

        private void OnGUI()
        {
            if (!_active || _headless || Votes == null || !Votes.Applied) return;
            BossVoteControl.DrawPrompt();
        }

        /// <summary>The effective switch: the vote patches applied, the synced
        /// setting on, and a session whose version handshake is active.</summary>
        internal static bool VoteOn
        {
            get
            {
                // All three must hold, so a vote enabled in the synced setting still does nothing
                // in a session whose handshake is not active.
                return Votes != null && Votes.Applied
                    && Cfg != null && Cfg.VoteEnabled.Value
                    && VersionHandshake.SessionActive;
            }
        }
    }
}
