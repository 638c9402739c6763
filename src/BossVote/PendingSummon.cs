namespace PeldeBex.BossVote
{
    /// <summary>
    /// What the initiating client knows about one summon attempt.
    /// </summary>
    internal sealed class PendingSummon
    {
        public long RequestId { get; private set; }

        /// <summary>Which altar this is about.</summary>
        public string AltarKey { get; private set; }

        /// <summary>Display name, kept for chat lines and logs.</summary>
        public string Boss { get; private set; }

        public RequestPhase Phase { get; private set; }
        public long VoteId { get; private set; }

        /// <summary>Local deadline, moved once the vote is opened.</summary>
        public float Deadline { get; private set; }

        public VoteOutcome Outcome { get; private set; }

        /// <summary>
        /// The attempt starts with AckSeconds to be opened or refused. Example: sent at 50, it
        /// times out locally at 60.
        /// </summary>
        public PendingSummon(long requestId, string altarKey, string boss, float now)
        {
            RequestId = requestId;
            AltarKey = altarKey;
            Boss = boss ?? "";
            Phase = RequestPhase.AwaitingOpen;
            Deadline = now + VoteSettings.AckSeconds;
        }

        public bool Active { get { return Phase != RequestPhase.Finished; } }

        /// <returns>True if this was the attempt still waiting to be opened.</returns>
        public bool Opened(long requestId, long voteId, float secondsLeft, float now)
        {
            if (requestId != RequestId || Phase != RequestPhase.AwaitingOpen) return false;
            Phase = RequestPhase.Voting;
            VoteId = voteId;
            // Example: the server reports 60 s left at now 100, so the local deadline is 170. The
            // server's own result should normally arrive first.
            Deadline = now + secondsLeft + VoteSettings.GraceSeconds;
            return true;
        }

        /// <returns>False for a stale Result (older id, or already resolved).</returns>
        public bool Resolved(long requestId, long voteId, VoteOutcome outcome)
        {
            if (requestId != RequestId) return false;
            // An approval is never overwritten. A duplicate or late Result cannot undo it before
            // TryBeginSummon consumes it.
            if (Phase == RequestPhase.Finished || Phase == RequestPhase.Approved) return false;
            // While AwaitingOpen no vote id is known yet, so any id is accepted and stored.
            if (Phase == RequestPhase.Voting && voteId != VoteId) return false;

            VoteId = voteId;
            Outcome = outcome;
            Phase = outcome == VoteOutcome.Approved ? RequestPhase.Approved : RequestPhase.Finished;
            return true;
        }

        public bool Refused(long requestId)
        {
            // A refusal only counts before the vote opens. Once Voting, it is ignored.
            if (requestId != RequestId || Phase != RequestPhase.AwaitingOpen) return false;
            Phase = RequestPhase.Finished;
            Outcome = VoteOutcome.Cancelled;
            return true;
        }

        /// <summary>Local safety net for an attempt that never got an answer.</summary>
        public bool TimeOut(float now)
        {
            // Approved never times out here. It waits for TryBeginSummon.
            if ((Phase != RequestPhase.AwaitingOpen && Phase != RequestPhase.Voting)
                || now < Deadline) return false;

            Phase = RequestPhase.Finished;
            Outcome = VoteOutcome.TimedOut;
            return true;
        }

        /// <summary>Consumes the approval. True exactly once, so the one
        /// summon the client is allowed through happens exactly once.</summary>
        public bool TryBeginSummon()
        {
            if (Phase != RequestPhase.Approved) return false;
            // The phase goes to Finished, not back to Voting, so a second summon call finds no
            // approval.
            Phase = RequestPhase.Finished;
            return true;
        }
    }
}
