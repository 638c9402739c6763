/*
 * Unit tests for the vote rules with no world around them: VoteBook opening, answering, dropping,
 * ticking, reporting and cancelling votes; GroupPlanner choosing members; VoteSettings clamping;
 * VoteText wording; and the small PendingSummon, SummonTicket and KeyHold state holders. Open
 * gives every vote the same boss, the time 100 and a 60 s timeout, so the deadlines and tick times
 * below are reckoned from 100. Each test builds its own book or object, so no state is shared
 * between them.
 */
using System.Collections.Generic;
using PeldeBex.BossVote;
using Xunit;

namespace PeldeBex.Tests
{
    public class VoteRulesTests
    {
        private static VoteMember M(long id, string name) { return new VoteMember(id, name); }

        private static OpenResult Open(VoteBook book, string altar, long initiator, params VoteMember[] group)
        {
            // Every vote opens at time 100 with a 60 s timeout, so its deadline is 160.
            return book.Open(altar, "Boss", null, 1, initiator, "P" + initiator, group, 100f, 60);
        }

        [Fact]
        public void OpenRefusesBusyAltarsInitiatorsAndMembersAndApprovesAlone()
        {
            var book = new VoteBook();
            // Bob twice and the initiator again come to a size of 2: the members are counted once
            // by id, with the initiator among them.
            OpenResult first = Open(book, "a", 1, M(2, "Bob"), M(2, "Bob again"), M(1, "self"));
            Assert.Equal(OpenStatus.Opened, first.Status);
            Assert.Equal(2, first.Vote.Size);
            Assert.Equal(160f, first.Vote.Deadline);
            // Altar a is taken; initiator 2 is already a member; Bob is busy in the first vote,
            // and his name is reported.
            Assert.Equal(OpenStatus.AltarBusy, Open(book, "a", 3).Status);
            Assert.Equal(OpenStatus.InitiatorBusy, Open(book, "b", 2).Status);
            OpenResult busy = Open(book, "b", 3, M(2, "Bob"));
            Assert.Equal(OpenStatus.MemberBusy, busy.Status);
            Assert.Equal("Bob", busy.BusyName);

            // With no members, the vote is approved at once but still holds altar c until it is
            // reported.
            OpenResult alone = Open(book, "c", 4);
            Assert.Equal(OpenStatus.ApprovedAlone, alone.Status);
            Assert.True(alone.Vote.AwaitingReport);
            Assert.Equal(OpenStatus.AltarBusy, Open(book, "c", 5).Status);
        }

        [Fact]
        public void AnswersAreCheckedAndResolveTheVote()
        {
            var book = new VoteBook();
            Vote vote = Open(book, "a", 1, M(2, "Bob"), M(3, "Carl")).Vote;
            Vote resolved;
            Assert.Equal(AnswerStatus.UnknownVote, book.Answer(99, 2, true, 101f, out resolved));
            Assert.Equal(AnswerStatus.NotAMember, book.Answer(vote.Id, 9, true, 101f, out resolved));
            Assert.Equal(AnswerStatus.Recorded, book.Answer(vote.Id, 2, true, 101f, out resolved));
            // With Carl still silent, nothing is resolved yet.
            Assert.Null(resolved);
            Assert.Equal(AnswerStatus.Duplicate, book.Answer(vote.Id, 2, true, 101f, out resolved));
            Assert.Equal(AnswerStatus.Recorded, book.Answer(vote.Id, 3, true, 101f, out resolved));
            Assert.Equal(VoteOutcome.Approved, resolved.Outcome);
            // The approved vote has left the book, so a later answer finds no vote.
            Assert.Equal(AnswerStatus.UnknownVote, book.Answer(vote.Id, 3, false, 101f, out resolved));

            // A changed answer counts: ready, then a decline ends the vote and frees the altar.
            vote = Open(book, "b", 4, M(5, "Dan")).Vote;
            book.Answer(vote.Id, 5, true, 101f, out resolved);
            // Altar c with two members, so Eli's ready alone does not resolve it.
            vote = Open(book, "c", 6, M(7, "Eli"), M(8, "Fay")).Vote;
            book.Answer(vote.Id, 7, true, 101f, out resolved);
            Assert.Equal(AnswerStatus.Recorded, book.Answer(vote.Id, 7, false, 101f, out resolved));
            Assert.Equal(VoteOutcome.Declined, resolved.Outcome);
            Assert.Equal("Eli", resolved.Detail);
            // The declined vote freed altar c.
            Assert.Null(book.ForAltar("c"));
        }

        [Fact]
        public void DropCancelsTheInitiatorsVoteAndReevaluatesOthers()
        {
            var book = new VoteBook();
            Vote mine = Open(book, "a", 1, M(2, "Bob")).Vote;
            Vote theirs = Open(book, "b", 3, M(4, "Dan"), M(5, "Eli")).Vote;
            Vote resolved;
            book.Answer(theirs.Id, 4, true, 101f, out resolved);
            var ended = new List<Vote>();
            var changed = new List<Vote>();

            // Dropping the initiator cancels his own vote.
            book.Drop(1, 102f, ended, changed);
            Assert.Equal(VoteOutcome.Cancelled, mine.Outcome);
            // Eli leaving leaves only Dan, who is ready, so the vote is approved.
            book.Drop(5, 102f, ended, changed);
            Assert.Equal(VoteOutcome.Approved, theirs.Outcome);
            Assert.Equal(new[] { mine, theirs }, ended);
            // Both votes ended, so neither is listed as merely changed.
            Assert.Empty(changed);

            Vote open = Open(book, "c", 6, M(7, "Fay"), M(8, "Gus")).Vote;
            // Gus leaves while Fay is still silent, so the vote stays open and is listed as
            // changed.
            book.Drop(8, 102f, ended, changed);
            Assert.Equal(new[] { open }, changed);
            Assert.True(open.IsOpen);
        }

        [Fact]
        public void TickTimesOutSilentMembersAndExpiresUnreportedApprovals()
        {
            var book = new VoteBook();
            Vote vote = Open(book, "a", 1, M(2, "Bob"), M(3, "Carl")).Vote;
            Vote approved = Open(book, "b", 4).Vote;
            var ended = new List<Vote>();
            // The alone approval from time 100 is held until 130, 30 s later.
            book.Tick(129.9f, ended);
            Assert.Same(approved, book.ForAltar("b"));
            book.Tick(130f, ended);
            Assert.Null(book.ForAltar("b"));
            book.Tick(159.9f, ended);
            // Expiring the unreported approval does not add it to ended.
            Assert.Empty(ended);
            book.Tick(160f, ended);
            Assert.Equal(VoteOutcome.TimedOut, vote.Outcome);
            // At the deadline of 160 the vote times out and names both silent members.
            Assert.Equal("Bob, Carl", vote.Detail);
        }

        [Fact]
        public void OnlyTheInitiatorReportsOnceAndOnlyOpenVotesCancel()
        {
            var book = new VoteBook();
            Vote approved = Open(book, "a", 1).Vote;
            // Only initiator 1 can report; another id gets null and changes nothing.
            Assert.Null(book.Report(approved.Id, 2, true));
            Assert.Same(approved, book.Report(approved.Id, 1, false));
            Assert.Null(book.Report(approved.Id, 1, false));
            // The report removed the vote, so the book is empty.
            Assert.Equal(0, book.Count);

            Vote open = Open(book, "b", 1, M(2, "Bob")).Vote;
            Assert.Same(open, book.Cancel(open.Id, VoteOutcome.Cancelled, "", 101f));
            // A vote cancels once; a second cancel finds nothing.
            Assert.Null(book.Cancel(open.Id, VoteOutcome.Cancelled, "", 101f));
        }

        [Fact]
        public void GroupPlannerTakesTheLivingWithinTheClampedRadiusOrEveryone()
        {
            // Me is the initiator at the origin; Dead is not alive, Nowhere has no position, and
            // Me again has the initiator's id.
            var players = new List<PlayerPoint>
            {
                new PlayerPoint { Id = 2, Name = "Near", Alive = true, HasPosition = true, X = 19f },
                new PlayerPoint { Id = 3, Name = "Far", Alive = true, HasPosition = true, X = 21f },
                new PlayerPoint { Id = 4, Name = "Dead", Alive = false, HasPosition = true },
                new PlayerPoint { Id = 5, Name = "Nowhere", Alive = true },
                new PlayerPoint { Id = 1, Name = "Me again", Alive = true, HasPosition = true },
            };
            // Radius 5 is lifted by the clamp far enough to take Near at 19 but not Far at 21; the
            // initiator comes first and only once.
            List<VoteMember> near = GroupPlanner.Select(players, VoteScope.Nearby, 5f, 0f, 0f, 0f, 1, "Me");
            Assert.Equal(new[] { "Me", "Near" }, near.ConvertAll(m => m.Name));
            // Everyone ignores the radius.
            Assert.Equal(5, GroupPlanner.Select(players, VoteScope.Everyone, 5f, 0f, 0f, 0f, 1, "Me").Count);
            // NaN falls back to the default radius, which takes Near and Far: three with Me.
            Assert.Equal(3, GroupPlanner.Select(players, VoteScope.Nearby, float.NaN, 0f, 0f, 0f, 1, "Me").Count);
        }

        [Fact]
        public void SettingsClamp()
        {
            // NaN gives the default, infinity the maximum of 500; timeouts clamp to the 10 to 300
            // range.
            Assert.Equal(VoteSettings.DefaultRadius, VoteSettings.ClampRadius(float.NaN));
            Assert.Equal(500f, VoteSettings.ClampRadius(float.PositiveInfinity));
            Assert.Equal(10, VoteSettings.ClampTimeout(0));
            Assert.Equal(300, VoteSettings.ClampTimeout(1000));
            Assert.True(VoteSettings.InRange(15f));
            Assert.False(VoteSettings.InRange(float.NaN));
        }

        [Fact]
        public void TextNamesWhoEndedTheVoteAndCleansWhatCameIn()
        {
            // An empty detail names no one: "Someone" declined.
            Assert.Equal("Someone declined. The summon of X is cancelled.", VoteText.Result(VoteOutcome.Declined, "A", "X", ""));
            Assert.Equal("Time ran out. The summon of X is cancelled.", VoteText.Result(VoteOutcome.TimedOut, "A", "X", ""));
            // Cancelled names the initiator, A, and the detail text is not shown.
            Assert.Equal("A left. The summon of X is cancelled.", VoteText.Result(VoteOutcome.Cancelled, "A", "X", "why"));
            Assert.Equal("abandoned", VoteText.OutcomeName(VoteOutcome.Cancelled));
            // The leading spaces and everything from the newline on are gone, leaving "ab".
            Assert.Equal("ab", VoteText.Clean("  ab\ncd", 4));
        }

        [Fact]
        public void PendingSummonIsApprovedOnceAndIgnoresStaleAnswers()
        {
            // Created at 50, the pending summon times out at 60 unless an Opened arrives before
            // then.
            var pending = new PendingSummon(7, "altar", "Boss", 50f);
            Assert.False(pending.TimeOut(59.9f));
            // Id 6 is not this summon, so it is ignored.
            Assert.False(pending.Opened(6, 1, 60f, 55f));
            Assert.True(pending.Opened(7, 1, 60f, 55f));
            Assert.Equal(125f, pending.Deadline);
            Assert.False(pending.Refused(7));
            // A result for vote 2 is ignored; this summon was opened as vote 1.
            Assert.False(pending.Resolved(7, 2, VoteOutcome.Approved));
            Assert.True(pending.Resolved(7, 1, VoteOutcome.Approved));
            // Once approved, a later result for the same vote cannot change it.
            Assert.False(pending.Resolved(7, 1, VoteOutcome.Declined));
            // An approved summon no longer times out.
            Assert.False(pending.TimeOut(1000f));
            Assert.True(pending.TryBeginSummon());
            // The summon can begin only once.
            Assert.False(pending.TryBeginSummon());

            var silent = new PendingSummon(8, "altar", "Boss", 50f);
            // Never opened, the summon times out at 60 and records TimedOut.
            Assert.True(silent.TimeOut(60f));
            Assert.Equal(VoteOutcome.TimedOut, silent.Outcome);
        }

        [Fact]
        public void TicketAndKeyHoldGiveBackWhatTheyHeld()
        {
            var ticket = new SummonTicket();
            ticket.Arm("a");
            // A ticket armed for a does not work for b, and that failure does not use it up.
            Assert.False(ticket.TryUse("b"));
            Assert.True(ticket.TryUse("a"));
            Assert.False(ticket.TryUse("a"));

            var hold = new KeyHold();
            object owner, staleOwner;
            string key, staleKey;
            // The first take holds bowl1's key and has no earlier holder, so it returns "" and a
            // null owner.
            Assert.Equal("", hold.Take("bowl1", "k1", out staleOwner, out staleKey));
            Assert.Null(staleOwner);
            hold.Take("bowl2", "k2", out staleOwner, out staleKey);
            // Taking again hands back the earlier owner and key as stale.
            Assert.Equal(("bowl1", "k1"), ((string)staleOwner, staleKey));
            Assert.True(hold.Release(out owner, out key));
            Assert.Equal(("bowl2", "k2"), ((string)owner, key));
            // Release gives back only the last holder, and only once.
            Assert.False(hold.Release(out owner, out key));
        }
    }
}
