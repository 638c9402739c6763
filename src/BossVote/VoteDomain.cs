using System;
using System.Collections.Generic;

namespace PeldeBex.BossVote
{
    /// <summary>
    /// The vote's numbers and limits, and the few decisions that read them.
    ///
    /// Everything here is pure: no Unity, nothing on the wire.
    /// </summary>
    internal static class VoteSettings
    {
        /// <summary>Default radius in meters, Nearby scope.</summary>
        public const float DefaultRadius = 100f;

        public const float MinRadius = 20f;
        public const float MaxRadius = 500f;

        /// <summary>Default timeout in seconds.</summary>
        public const int DefaultTimeoutSeconds = 60;
        public const int MinTimeoutSeconds = 10;
        public const int MaxTimeoutSeconds = 300;

        /// <summary>How far from the altar, in meters, the initiator may be and
        /// still count as operating it.</summary>
        public const float MaxInitiatorDistance = 15f;

        /// <summary>How long the initiator waits for the server to answer an attempt.</summary>
        public const float AckSeconds = 10f;

        /// <summary>Extra time on top of the server's deadline before the local
        /// attempt gives up.</summary>
        public const float GraceSeconds = 10f;

        /// <summary>How long an approved vote waits for the initiator's report.</summary>
        public const float AwaitReportSeconds = 30f;

        public const float ViewGraceSeconds = 5f;

        public const int MaxNameLength = 48;
        public const int MaxDetailLength = 120;

        public static float ClampRadius(float radius)
        {
            // Math.Max and Math.Min return NaN when given NaN. Without this check, a NaN radius
            // would include nobody. Infinity clamps to MaxRadius.
            if (float.IsNaN(radius)) return DefaultRadius;
            return Math.Min(MaxRadius, Math.Max(MinRadius, radius));
        }

        public static int ClampTimeout(int seconds)
        {
            // Example: 0 becomes 10, and 1000 becomes 300.
            return Math.Min(MaxTimeoutSeconds, Math.Max(MinTimeoutSeconds, seconds));
        }

        /// <summary>Whether a distance (meters from the altar to the initiator)
        /// still counts as the initiator operating the altar.</summary>
        public static bool InRange(float distance)
        {
            // NaN counts as out of range. Exactly 15 m is still in range.
            return !float.IsNaN(distance) && distance <= MaxInitiatorDistance;
        }
    }

    /// <summary>
    /// One member of a vote, keyed by peer id.
    /// </summary>
    internal sealed class VoteMember
    {
        /// <summary>
        /// Id and Name are fixed. Only State changes, and a null name becomes "".
        /// </summary>
        public long Id { get; }
        public string Name { get; }
        public VoterState State { get; set; }

        public VoteMember(long id, string name, VoterState state = VoterState.Waiting)
        {
            Id = id;
            Name = name ?? "";
            State = state;
        }
    }

    /// <summary>
    /// A ready check for one boss at one altar.
    /// </summary>
    internal sealed class Vote
    {
        public long Id { get; internal set; }

        /// <summary>The id the initiating client asked with.</summary>
        public long RequestId { get; internal set; }

        public string AltarKey { get; internal set; }

        /// <summary>Display name, for chat and the prompt.</summary>
        public string Boss { get; internal set; }
        /// <summary>The boss's spawn identity; falls back to Boss when none is given.</summary>
        public string BossToken { get; internal set; }
        public long InitiatorId { get; internal set; }
        public string InitiatorName { get; internal set; }

        public float StartTime { get; internal set; }
        public float Deadline { get; internal set; }

        public VoteOutcome Outcome { get; internal set; }
        public string Detail { get; internal set; } = "";

        /// <summary>Approved, and waiting for the initiator to report how the
        /// summon went. The vote stays in the book until then, so the altar
        /// stays taken.</summary>
        public bool AwaitingReport { get; internal set; }
        public float ReportDeadline { get; internal set; }

        public List<VoteMember> Members { get; } = new List<VoteMember>();

        /// <summary>
        /// Goes false on any outcome, Approved included. An approved vote awaiting report is not
        /// open, but it is still in the book.
        /// </summary>
        public bool IsOpen { get { return Outcome == VoteOutcome.None; } }
        public int Size { get { return Members.Count; } }

        /// <summary>
        /// Includes the initiator, who starts Ready. A vote of three approves when this reaches 3.
        /// </summary>
        public int ReadyCount
        {
            get
            {
                int count = 0;
                foreach (VoteMember member in Members)
                    if (member.State == VoterState.Ready) count++;
                return count;
            }
        }

        public VoteMember Find(long id)
        {
            foreach (VoteMember member in Members)
                if (member.Id == id) return member;
            return null;
        }
    }

    /// <summary>
    /// The server's list of votes.
    ///
    /// One vote per altar, and one open vote per player at a time. Every
    /// resolution path removes the vote from the book, except an approval,
    /// which stays until the initiator reports or the report deadline passes.
    ///
    /// No Unity, no RPCs: the clock is a parameter.
    /// </summary>
    internal sealed class VoteBook
    {
        /// <summary>
        /// Ids rise from firstId and are never reused. Clear does not reset this.
        /// </summary>
        private long _nextId;
        /// <summary>
        /// Both maps have to stay in step. Only Remove and Clear take entries out of them.
        /// </summary>
        private readonly Dictionary<long, Vote> _byId = new Dictionary<long, Vote>();
        private readonly Dictionary<string, Vote> _byAltar = new Dictionary<string, Vote>();

        public VoteBook(long firstId = 1)
        {
            _nextId = firstId;
        }

        public int OpenCount
        {
            get
            {
                int count = 0;
                foreach (Vote vote in _byId.Values) if (vote.IsOpen) count++;
                return count;
            }
        }

        /// <summary>
        /// Counts approved votes still awaiting a report. OpenCount does not.
        /// </summary>
        public int Count { get { return _byId.Count; } }

        /// <summary>
        /// Returns a copy, so Drop and Tick can resolve and remove votes while looping over it.
        /// </summary>
        public List<Vote> OpenVotes()
        {
            var list = new List<Vote>();
            foreach (Vote vote in _byId.Values) if (vote.IsOpen) list.Add(vote);
            return list;
        }

        public Vote Find(long voteId)
        {
            Vote vote;
            _byId.TryGetValue(voteId, out vote);
            return vote;
        }

        /// <summary>
        /// Returns null for a null key, because Dictionary.TryGetValue throws on a null key.
        /// </summary>
        public Vote ForAltar(string altarKey)
        {
            if (altarKey == null) return null;
            Vote vote;
            _byAltar.TryGetValue(altarKey, out vote);
            return vote;
        }

        /// <summary>
        /// Opens a vote. The initiator is in it from the start, already ready.
        /// </summary>
        /// <param name="group">The other players to ask. May be empty.</param>
        /// <returns>What happened, with the vote when one was created and the
        /// busy member's name when one was busy.</returns>
        public OpenResult Open(string altarKey, string boss, string bossToken, long requestId, long initiatorId, string initiatorName,
                               IEnumerable<VoteMember> group, float now, int timeoutSeconds)
        {
            if (altarKey == null) throw new ArgumentNullException("altarKey");

            // An approved vote awaiting report still holds its altar. The altar stays refused
            // until the report arrives or the report deadline passes.
            if (_byAltar.ContainsKey(altarKey)) return new OpenResult { Status = OpenStatus.AltarBusy };

            // No duplicates, and never twice the same peer id.
            var ids = new HashSet<long> { initiatorId };
            var members = new List<VoteMember> { new VoteMember(initiatorId, initiatorName, VoterState.Ready) };
            if (group != null)
            {
                foreach (VoteMember member in group)
                {
                    // Null entries and repeated ids are skipped, the initiator's own id included.
                    // The first occurrence wins.
                    if (member == null || !ids.Add(member.Id)) continue;
                    // Members are copied as Waiting. A state set by the caller is dropped, and the
                    // caller's objects are never stored.
                    members.Add(new VoteMember(member.Id, member.Name, VoterState.Waiting));
                }
            }

            // The initiator has to be free.
            foreach (Vote open in _byId.Values)
                if (open.IsOpen && open.Find(initiatorId) != null)
                    return new OpenResult { Status = OpenStatus.InitiatorBusy };

            // One busy member refuses the whole attempt rather than quietly
            // shrinking the group.
            foreach (VoteMember member in members)
            {
                // Checks run in order: altar, then initiator, then members. The first failure is
                // what is reported. Only open votes make a player busy.
                foreach (Vote open in _byId.Values)
                {
                    if (open.IsOpen && open.Find(member.Id) != null)
                        return new OpenResult { Status = OpenStatus.MemberBusy, BusyName = member.Name };
                }
            }

            // Nothing is added and no id is used until every check passes. Example: now 100 with
            // timeout 60 gives deadline 160, and timeout 5 clamps to 10, giving 110.
            var vote = new Vote
            {
                Id = _nextId++,
                RequestId = requestId,
                AltarKey = altarKey,
                Boss = boss ?? "",
                BossToken = bossToken ?? boss ?? "",
                InitiatorId = initiatorId,
                InitiatorName = initiatorName ?? "",
                StartTime = now,
                Deadline = now + VoteSettings.ClampTimeout(timeoutSeconds),
            };
            vote.Members.AddRange(members);

            _byId[vote.Id] = vote;
            _byAltar[altarKey] = vote;

            // The vote is registered before resolving, so an approval alone stays in the book
            // awaiting report and keeps the altar taken.
            if (members.Count < 2)
            {
                // Alone, so there is nothing to vote on.
                Resolve(vote, VoteOutcome.Approved, "", now);
                return new OpenResult { Status = OpenStatus.ApprovedAlone, Vote = vote };
            }

            return new OpenResult { Status = OpenStatus.Opened, Vote = vote };
        }

        /// <returns>The status, and the vote when this answer resolved it (so it
        /// can be told to the members).</returns>
        public AnswerStatus Answer(long voteId, long memberId, bool ready, float now, out Vote resolved)
        {
            resolved = null;
            Vote vote;
            // An unknown id and an already resolved vote both give UnknownVote, so a late answer
            // is dropped.
            if (!_byId.TryGetValue(voteId, out vote) || !vote.IsOpen) return AnswerStatus.UnknownVote;

            VoteMember member = vote.Find(memberId);
            if (member == null) return AnswerStatus.NotAMember;

            VoterState wanted = ready ? VoterState.Ready : VoterState.Declined;
            // Only repeating the same answer is Duplicate. Switching between ready and decline is
            // recorded until the vote resolves.
            if (member.State == wanted) return AnswerStatus.Duplicate;

            member.State = wanted;
            // Evaluate may end the vote here, as a timeout too if now is already past the
            // deadline.
            resolved = Evaluate(vote, now);
            return AnswerStatus.Recorded;
        }

        /// <summary>
        /// A member left the game. An open vote they started is cancelled; in any
        /// other open vote they are taken out and the rest is evaluated again.
        /// </summary>
        /// <param name="resolved">Filled with the votes this ended.</param>
        /// <param name="changed">Filled with votes that are still open but whose
        /// group shrank, so the rest of the group can be told.</param>
        public void Drop(long memberId, float now, List<Vote> resolved, List<Vote> changed)
        {
            // A player in several open votes is handled in each one.
            foreach (Vote vote in OpenVotes())
            {
                VoteMember member = vote.Find(memberId);
                if (member == null) continue;

                if (memberId == vote.InitiatorId)
                {
                    Resolve(vote, VoteOutcome.Cancelled, member.Name, now);
                    if (resolved != null) resolved.Add(vote);
                    continue;
                }

                // Removing a waiting member can leave everyone Ready. Example: three members with
                // two Ready, the third leaves, and the vote approves.
                vote.Members.Remove(member);
                Vote result = Evaluate(vote, now);
                if (result != null) { if (resolved != null) resolved.Add(result); }
                else if (changed != null) changed.Add(vote);
            }
        }

        /// <summary>
        /// Drives the timeout. Called every tick with the unscaled clock.
        /// </summary>
        public void Tick(float now, List<Vote> resolved)
        {
            foreach (Vote vote in OpenVotes())
            {
                if (now < vote.Deadline) continue;
                Vote result = Evaluate(vote, now);
                if (result != null && resolved != null) resolved.Add(result);
            }

            // An approved vote waiting on the initiator's report gives up once
            // its report deadline passes, so a lost report cannot hold the altar
            // forever.
            List<Vote> stale = null;
            // Stale votes are collected first and removed afterwards, because removing from a
            // Dictionary during its foreach throws.
            foreach (Vote open in _byId.Values)
            {
                // Example: approved at 160, the vote is removed on the first tick at or after 190.
                if (!open.AwaitingReport || now < open.ReportDeadline) continue;
                if (stale == null) stale = new List<Vote>();
                stale.Add(open);
            }
            if (stale != null) foreach (Vote vote in stale) Remove(vote);
        }

        /// <summary>
        /// The initiator has said how the approved summon went, so the vote stops
        /// waiting for them.
        /// </summary>
        /// <returns>The vote, when this was still waited on; null otherwise.</returns>
        public Vote Report(long voteId, long reporterId, bool performed)
        {
            Vote vote;
            if (!_byId.TryGetValue(voteId, out vote)) return null;
            // Only the initiator's report counts, and only once. A second report finds the vote
            // gone and gets null.
            if (!vote.AwaitingReport || vote.InitiatorId != reporterId) return null;

            // Performed or not, the vote leaves the book.
            Remove(vote);
            return vote;
        }

        /// <summary>
        /// Ends an open vote now with the given outcome.
        /// </summary>
        /// <returns>The vote, or null when it was not open.</returns>
        public Vote Cancel(long voteId, VoteOutcome outcome, string detail, float now)
        {
            Vote vote;
            // Approved votes are not open, so they cannot be cancelled here, only reported or
            // expired.
            if (!_byId.TryGetValue(voteId, out vote) || !vote.IsOpen) return null;
            Resolve(vote, outcome, detail, now);
            return vote;
        }

        public void Clear()
        {
            // _nextId is kept, so ids from before the clear are not handed out again.
            _byId.Clear();
            _byAltar.Clear();
        }

        private Vote Evaluate(Vote vote, float now)
        {
            // A decline ends the vote even when everyone else is ready or the deadline has passed.
            foreach (VoteMember member in vote.Members)
            {
                if (member.State == VoterState.Declined)
                {
                    Resolve(vote, VoteOutcome.Declined, member.Name, now);
                    return vote;
                }
            }

            if (vote.ReadyCount == vote.Size)
            {
                Resolve(vote, VoteOutcome.Approved, "", now);
                return vote;
            }

            // Checked last, so a decline or a full ready on the same tick wins over the timeout.
            if (now >= vote.Deadline)
            {
                var waiting = new List<string>();
                foreach (VoteMember member in vote.Members)
                    if (member.State == VoterState.Waiting) waiting.Add(member.Name);
                // Only Waiting names go in the detail, for example "A, B". It is empty if nobody
                // was waiting.
                Resolve(vote, VoteOutcome.TimedOut, string.Join(", ", waiting.ToArray()), now);
                return vote;
            }

            return null;
        }

        private void Resolve(Vote vote, VoteOutcome outcome, string detail, float now)
        {
            vote.Outcome = outcome;
            vote.Detail = detail ?? "";

            // An approved vote is kept until the initiator reports how the
            // summon went, or until the report deadline.
            if (outcome == VoteOutcome.Approved)
            {
                // The vote stays in both maps, so the altar stays busy until Report or the report
                // deadline.
                vote.AwaitingReport = true;
                vote.ReportDeadline = now + VoteSettings.AwaitReportSeconds;
                return;
            }

            Remove(vote);
        }

        private void Remove(Vote vote)
        {
            vote.AwaitingReport = false;
            _byId.Remove(vote.Id);
            Vote current;
            // The ReferenceEquals guard means removing a vote never drops a different vote stored
            // for the same altar.
            if (_byAltar.TryGetValue(vote.AltarKey, out current) && ReferenceEquals(current, vote))
                _byAltar.Remove(vote.AltarKey);
        }
    }

    /// <summary>
    /// Who is asked, from what the server knows about each player.
    /// </summary>
    internal static class GroupPlanner
    {
        /// <returns>The members, initiator first. Nearby means within the radius
        /// (meters), alive and with a known position; the initiator is always
        /// included.</returns>
        public static List<VoteMember> Select(IEnumerable<PlayerPoint> players, VoteScope scope, float radius,
                                              float altarX, float altarY, float altarZ,
                                              long initiatorId, string initiatorName)
        {
            // NaN falls back to the default, and the radius is clamped to 20–500.
            float r = VoteSettings.ClampRadius(radius);
            // Squared distances avoid a square root. Radius 100 compares against 10000.
            float radius2 = r * r;

            var result = new List<VoteMember>();
            // The initiator is always included, alive or not, near or not. VoteBook.Open makes
            // them Ready regardless of this state.
            result.Add(new VoteMember(initiatorId, initiatorName, VoterState.Waiting));
            // Keyed by peer id alone, never by name.
            var seen = new HashSet<long> { initiatorId };

            if (players == null) return result;

            foreach (PlayerPoint player in players)
            {
                // Repeated ids are skipped, the initiator's own entry in players included.
                if (!seen.Add(player.Id)) continue;
                bool include;
                // Everyone ignores Alive and HasPosition.
                if (scope == VoteScope.Everyone)
                {
                    include = true;
                }
                else
                {
                    float dx = player.X - altarX, dy = player.Y - altarY, dz = player.Z - altarZ;
                    // Without a position a player is left out, whatever the coordinates hold.
                    include = player.Alive && player.HasPosition && (dx * dx + dy * dy + dz * dz) <= radius2;
                }

                // An excluded id is taken back out of seen, so a later entry with the same id is
                // judged on its own.
                if (include) result.Add(new VoteMember(player.Id, player.Name, VoterState.Waiting));
                else seen.Remove(player.Id);
            }

            return result;
        }
    }

    /// <summary>
    /// Plain-text strings for the prompt and the chat log.
    /// </summary>
    internal static class VoteText
    {
        public static string Prompt(string initiator, string boss, string readyKey, string declineKey)
        {
            return Name(initiator) + " wants to summon " + boss + ". " +
                   readyKey + " to ready up, " + declineKey + " to decline.";
        }

        public static string Asking(string boss)
        {
            return "Asking everyone to ready up for " + boss + ".";
        }

        public static string Result(VoteOutcome outcome, string initiator, string boss, string detail)
        {
            switch (outcome)
            {
                case VoteOutcome.Approved:
                    return "Everyone is ready. " + Name(initiator) + " summons " + boss + ".";
                case VoteOutcome.Declined:
                    // For Declined, the detail is the decliner's name.
                    return Name(detail) + " declined. The summon of " + boss + " is cancelled.";
                case VoteOutcome.TimedOut:
                    // For TimedOut, the detail is the comma list of members who never answered.
                    return !string.IsNullOrEmpty(detail)
                        ? "No answer from " + detail + ". The summon of " + boss + " is cancelled."
                        : "Time ran out. The summon of " + boss + " is cancelled.";
                case VoteOutcome.Abandoned:
                    return !string.IsNullOrEmpty(detail)
                        ? Name(initiator) + " did not summon " + boss + ": " + detail + "."
                        : Name(initiator) + " did not summon " + boss + ".";
                case VoteOutcome.Cancelled:
                    // The detail is not shown for Cancelled.
                    return Name(initiator) + " left. The summon of " + boss + " is cancelled.";
                default:
                    return "";
            }
        }

        /// <summary>Shown to an initiator whose attempt got no answer from the server.</summary>
        public static string NoServerAnswer(string boss)
        {
            return "No answer from the server. The summon of " + boss + " is cancelled and nothing was used.";
        }

        /// <summary>The lower-case word for an outcome.</summary>
        public static string OutcomeName(VoteOutcome outcome)
        {
            switch (outcome)
            {
                case VoteOutcome.Approved: return "approved";
                case VoteOutcome.Declined: return "declined";
                case VoteOutcome.TimedOut: return "timeout";
                case VoteOutcome.Abandoned: return "abandoned";
                // Cancelled shares the word "abandoned" with Abandoned.
                case VoteOutcome.Cancelled: return "abandoned";
                default: return "none";
            }
        }

        /// <summary>
        /// Control characters below 32 and DEL are dropped. The text is cut at maxLength kept
        /// characters, then trimmed. Example: "  ab\ncd" with max 4 keeps "  ab" and returns "ab".
        /// </summary>
        public static string Clean(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var builder = new System.Text.StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (builder.Length >= maxLength) break;
                if (c < 32 || c == 127) continue;
                builder.Append(c);
            }
            return builder.ToString().Trim();
        }

        private static string Name(string name)
        {
            // A null or empty name shows as "Someone".
            return string.IsNullOrEmpty(name) ? "Someone" : name;
        }
    }
}
