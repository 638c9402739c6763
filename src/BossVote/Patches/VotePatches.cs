using System;
using System.Diagnostics.CodeAnalysis;
using HarmonyLib;
using UnityEngine;
using PeldeBex.BossVote;
using PeldeBex.Core;

namespace PeldeBex.BossVote.Patches
{
    /// <summary>
    /// The Harmony half of boss votes. The decisions live in BossVoteControl.
    /// </summary>
    internal static class VotePatches
    {
        /// <summary>
        /// Only the types listed here are patched. A new patch class has to be added to this array.
        /// </summary>
        public static Type[] All
        {
            get
            {
                return new Type[]
                {
                    typeof(RegisterRpcs),
                    typeof(SummonGate),
                    typeof(RestoreAfterUse),
                    typeof(RestoreAfterInteract),
                    typeof(WorldEnd)
                };
            }
        }

        // ---------------------------------------------------------------------
        // World end. The vote state is reset when ZNet goes away.
        // ---------------------------------------------------------------------
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        internal static class WorldEnd
        {
            /// <summary>
            /// Exceptions are swallowed so a reset failure cannot break ZNet teardown.
            /// </summary>
            private static void Postfix()
            {
                try { BossVoteControl.ResetState(); } catch (Exception) { }
            }
        }

        // ---------------------------------------------------------------------
        // RPC registration. ZRoutedRpc is created inside ZNet.Awake, so this
        // runs after it.
        // ---------------------------------------------------------------------
        [HarmonyPatch(typeof(ZNet), "Awake")]
        internal static class RegisterRpcs
        {
            private static void Postfix()
            {
                BossVoteControl.Register();
            }
        }

        // ---------------------------------------------------------------------
        // The spawn entry of the game's OfferingBowl. The original runs only
        // when the vote allows it; otherwise the bowl's key is held.
        // ---------------------------------------------------------------------
        [HarmonyPatch(typeof(OfferingBowl), "InitiateSpawnBoss")]
        internal static class SummonGate
        {
            /// <summary>
            /// Returning false from a Harmony prefix skips the original InitiateSpawnBoss.
            /// </summary>
            [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Harmony injects __instance by name.")]
            private static bool Prefix(OfferingBowl __instance, Vector3 point, bool removeItemsFromInventory)
            {
                // The key is held only when the summon is blocked.
                bool run = BossVoteControl.AllowSummon(__instance, point, removeItemsFromInventory);
                if (!run) BossVoteControl.HoldGlobalKey(__instance);
                return run;
            }
        }

        // ---------------------------------------------------------------------
        // Release the held key on every way out of UseItem and Interact.
        // ---------------------------------------------------------------------
        [HarmonyPatch(typeof(OfferingBowl), "UseItem")]
        internal static class RestoreAfterUse
        {
            /// <summary>
            /// A void Harmony finalizer runs on every exit, even when the original throws, and it
            /// does not swallow the exception.
            /// </summary>
            private static void Finalizer()
            {
                BossVoteControl.ReleaseGlobalKey();
            }
        }

        /// <summary>
        /// Same finalizer as for UseItem.
        /// </summary>
        [HarmonyPatch(typeof(OfferingBowl), "Interact")]
        internal static class RestoreAfterInteract
        {
            private static void Finalizer()
            {
                BossVoteControl.ReleaseGlobalKey();
            }
        }
    }
}
