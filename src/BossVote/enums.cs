namespace PeldeBex.BossVote
{
    /// <summary>
    /// Who is asked in a vote.
    /// </summary>
    internal enum VoteScope
    {
        /// <summary>
        /// The numbers are explicit. Changing one changes what a stored or sent number means.
        /// </summary>
        Nearby = 0,
        Everyone = 1,
    }

    /// <summary>
    /// How a member voted. The initiator starts as Ready.
    /// </summary>
    internal enum VoterState
    {
        Waiting = 0,
        Ready = 1,
        Declined = 2,
    }

    /// <summary>
    /// How a vote ended. None means still open.
    /// </summary>
    internal enum VoteOutcome
    {
        None = 0,
        Approved = 1,
        Declined = 2,
        TimedOut = 3,
        /// <summary>
        /// Abandoned is an approved summon the initiator did not carry out. Cancelled is the
        /// initiator leaving.
        /// </summary>
        Abandoned = 4,
        Cancelled = 5,
    }

    /// <summary>
    /// Where a client's attempt stands, from what the server has told it.
    /// </summary>
    internal enum RequestPhase
    {
        /// <summary>Sent, and the server has not answered yet.</summary>
        AwaitingOpen = 0,

        /// <summary>The vote is open.</summary>
        Voting = 1,

        /// <summary>The group answered yes: exactly one summon is allowed
        /// through.</summary>
        Approved = 2,

        /// <summary>Finished either way, so late messages and duplicates are
        /// ignored.</summary>
        Finished = 3,
    }

    /// <summary>
    /// What opening a vote found.
    /// </summary>
    internal enum OpenStatus
    {
        Opened = 0,
        /// <summary>Alone: nothing to vote on.</summary>
        ApprovedAlone = 1,
        /// <summary>
        /// An approved vote awaiting report still makes its altar busy.
        /// </summary>
        AltarBusy = 2,
        /// <summary>
        /// Only open votes make a player busy.
        /// </summary>
        InitiatorBusy = 3,
        MemberBusy = 4,
    }

    /// <summary>
    /// A vote answer, after the server checked it.
    /// </summary>
    internal enum AnswerStatus
    {
        UnknownVote = 0,
        NotAMember = 1,
        /// <summary>
        /// The same answer given twice. A changed answer is Recorded instead.
        /// </summary>
        Duplicate = 2,
        /// <summary>Recorded. If it resolved the vote it is returned with it.</summary>
        Recorded = 3,
    }

    /// <summary>
    /// The plugin's identity.
    /// </summary>
    internal static class BuildInfo
    {
        /// <summary>
        /// BepInEx identifies the plugin by this id and names its config file after it. Changing it
        /// makes a new plugin with a new config.
        /// </summary>
        public const string Guid = "com.garletor.peldebex.bossvote";
        public const string Name = "PeldeBex Boss Vote";
        public const string Version = "1.0.0";
    }

    /// <summary>
    /// What this module knows about one player, by peer id.
    /// </summary>
    internal struct PlayerPoint
    {
        /// <summary>
        /// X, Y and Z mean nothing while HasPosition is false.
        /// </summary>
        public long Id;
        public string Name;
        public bool Alive;
        public bool HasPosition;
        public float X;
        public float Y;
        public float Z;
    }

    /// <summary>
    /// The answer to opening a vote: the status, the vote when one was created,
    /// and the busy member's name when one was busy.
    /// </summary>
    internal struct OpenResult
    {
        public OpenStatus Status;
        public Vote Vote;
        public string BusyName;
    }
}
