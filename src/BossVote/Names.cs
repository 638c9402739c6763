using System.Collections.Generic;
using PeldeBex.Core;

namespace PeldeBex.BossVote
{
    /// <summary>
    /// Wire names for everything this module registers.
    /// </summary>
    internal static class Names
    {
        // --- RPCs -------------------------------------------------------------

        /// <summary>An initiator asking the server for a vote.</summary>
        public const string RequestRpc = "Request";

        /// <summary>The state of an open vote, sent to its members.</summary>
        public const string StateRpc = "State";

        /// <summary>Sent when an attempt is refused.</summary>
        public const string RefusedRpc = "Refused";

        /// <summary>How a vote ended.</summary>
        public const string ResultRpc = "Result";

        /// <summary>A member's ready or decline answer.</summary>
        public const string AnswerRpc = "Answer";

        /// <summary>The initiator telling the server whether the approved summon happened.</summary>
        public const string ReportRpc = "Report";

        // --- Harmony group ----------------------------------------------------

        /// <summary>The name of this module's Harmony patch group.</summary>
        public const string VotesGroup = "Votes";

        /// <summary>Every RPC name and the Harmony id this module uses.</summary>
        public static IEnumerable<string> All(ModInfo mod)
        {
            // A new RPC constant above has to be added here as well, or All no longer lists every
            // name this module uses.
            yield return mod.RpcName(RequestRpc);
            yield return mod.RpcName(StateRpc);
            yield return mod.RpcName(AnswerRpc);
            yield return mod.RpcName(ResultRpc);
            yield return mod.RpcName(ReportRpc);
            yield return mod.RpcName(RefusedRpc);
            // The patch group goes through HarmonyId, not RpcName. Plugin applies the group under
            // the same text, "Votes".
            yield return mod.HarmonyId(VotesGroup);
        }
    }
}
