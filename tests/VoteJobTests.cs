/*
 * Runs the ready check end to end in the example world, where Alice (the local player) stands at
 * the altars and others join at given x positions. Commands offer, request, answer, key, move,
 * leave, wait and end drive the vote, and the tests read the messages sent to each peer, the HUD
 * lines and the on-screen card. They cover a vote opening without using items, approval and the
 * summon, refusals by distance or a busy altar, a timeout, the recheck that abandons a summon,
 * players leaving, a world ending, and a headless server.
 */
using PeldeBex.BossVote;
using UnityEngine;
using Xunit;

namespace PeldeBex.Tests
{
    /// <summary>The ready check end to end, in the example's world: Alice at the altars.</summary>
    public class VoteJobTests
    {
        [Fact]
        public void OfferingWithOthersInGameOpensAReadyCheckAndUsesNothing()
        {
            using var world = new World();
            // Bob at 10 is within the default radius of 100, and Carl at 300 is not, so only Bob
            // is asked.
            string output = world.Do("join Bob 10 0", "join Carl 300 0", "offer stands");
            Assert.Contains("Asking everyone to ready up for the Moss Matron.", output);
            Assert.Contains("To Bob: State", output);
            Assert.DoesNotContain("To Carl: State", output);
            // While the vote is open, no stands, boss or global key have been used.
            foreach (string used in new[] { "Filled stands", "Boss spawned", "Global key set" }) Assert.DoesNotContain(used, output);

            // The altar's key was held back and given back: the approved summon sets it.
            output = world.Do("answer Bob ready");
            // Only after Bob's ready does the summon empty the two item stands and set the key.
            Assert.Contains("Filled stands: 2 -> 0", output);
            Assert.Contains("Global key set: mossmatron_called", output);
        }

        [Fact]
        public void AloneVotesOffOrAnAltarWithoutNetworkViewSummonTheGamesWay()
        {
            using (var world = new World())
            {
                // Alone, Alice gets no vote and the game's summon runs at once.
                Assert.Contains("Boss spawned: the Stagwarden", world.Do("offer"));
                // An altar made without a network view summons the game's way even with Bob in the
                // game.
                var bowl = new GameObject("Loose altar").AddComponent<OfferingBowl>();
                bowl.m_useItemStands = true;
                bowl.m_bossPrefab = new GameObject("Stray");
                world.Do("join Bob 10 0");
                bowl.Interact(Player.m_localPlayer, false, false);
                Assert.Contains("Boss spawned", world.Do("wait 0.1"));
            }
            // With the Vote section off, the summon runs at once even with Bob in range.
            using (var world = World.With("[Vote]\nEnabled = false\n"))
                Assert.Contains("Boss spawned: the Stagwarden", world.Do("join Bob 10 0", "offer"));
        }

        [Fact]
        public void ServerRefusesOrDropsRequestsAsTheRulesSay()
        {
            using var world = new World();
            // Bob at 10, Dan at 60 and Eli at 200 from the altar.
            world.Do("join Bob 10 0", "join Dan 60 0", "join Eli 200 0");
            Assert.Contains("To Dan: Refused: You are too far from the altar.", world.Do("request Dan"));
            // One request a second: one sooner is dropped without an answer.
            Assert.DoesNotContain("To Dan", world.Do("move Dan 30 0", "request Dan"));
            // A second later, Alice's offer asks Dan, now at 30.
            Assert.Contains("To Dan: State", world.Do("wait 1", "offer"));
            // A second offer at the same altar is refused while the first vote runs.
            Assert.Contains("A boss vote is already running.", world.Do("offer"));
            Assert.Contains("To Dan: Refused: Someone is already summoning at this altar.", world.Do("wait 1", "request Dan"));

            // A group of one is approved at once.
            world.Do("answer Bob decline", "move Eli 0 0", "move me 300 0", "move Bob 300 0", "move Dan 300 0", "wait 1");
            // Eli alone by the altar is sent the result at once, with no ready check.
            Assert.Contains("To Eli: Result", world.Do("request Eli"));
        }

        [Fact]
        public void CardShowsThePromptEachMemberAndTheSecondsLeft()
        {
            using var world = new World();
            // P1 to P10 at x 1 to 10, all inside the radius.
            for (int i = 1; i <= 10; i++) world.Do("join P" + i + " " + i + " 0");
            string card = world.Do("offer", "screen");
            Assert.Contains("Alice wants to summon the Stagwarden. F7 to ready up, F8 to decline.\n  Alice: ready\n  P1: waiting", card);
            // The card lists Alice and P1 to P7, eight lines, and sums up P8 to P10 as three more.
            Assert.Contains("  P7: waiting\n  and 3 more\n60 s left", card);
        }

        [Fact]
        public void KeysAnswerOnceAndAChangedAnswerIsRecorded()
        {
            using var world = new World();
            string output = world.Do("join Bob 10 0", "join Carl 5 5", "request Bob");
            // Bob asked, so Alice, as a member, sees his prompt on the HUD and answers with the
            // keys.
            Assert.Contains("HUD center: Bob wants to summon the Stagwarden.", output);
            Assert.Contains("  Alice: waiting", world.Do("screen"));
            output = world.Do("key F7");
            // F7 records Alice's ready, and the new state goes to Carl.
            Assert.Contains("To Carl: State", output);
            Assert.Contains("  Alice: ready", world.Do("screen"));
            // A second F7 repeats the same answer and sends nothing.
            Assert.DoesNotContain("To ", world.Do("key F7"));
            // F8 turns the recorded ready into a decline, which cancels the vote.
            Assert.Contains("Alice declined. The summon of the Stagwarden is cancelled.", world.Do("key F8"));
        }

        [Fact]
        public void AllReadySummonsOnceAndADeclineOrSilenceCancels()
        {
            using var world = new World();
            world.Do("join Bob 10 0", "offer");
            string output = world.Do("answer Bob ready", "wait 1");
            Assert.Contains("Everyone is ready. Alice summons the Stagwarden.", output);
            // Exactly one spawn, even with the extra second of waiting after approval.
            Assert.Equal(1, World.Count(output, "Boss spawned: the Stagwarden"));
            // Offerings drop from 6 to 4 only on the approved summon.
            Assert.Contains("Offerings: 6 -> 4", output);
            Assert.Contains("Global key set: stagwarden_called", output);
            // The report freed the altar at once.
            Assert.Contains("To Bob: State", world.Do("offer"));

            Assert.Contains("Bob declined. The summon of the Stagwarden is cancelled.", world.Do("answer Bob decline"));
            // Bob never answers the new offer, and after 60 s it times out without using
            // offerings.
            output = world.Do("wait 1", "offer", "wait 60");
            Assert.Contains("No answer from Bob. The summon of the Stagwarden is cancelled.", output);
            Assert.DoesNotContain("Offerings", output);
        }

        [Fact]
        public void AFailedRecheckIsAbandonedAndTold()
        {
            using var world = new World();
            // Alice moves 40 from the altar while Bob's answer is still missing.
            world.Do("join Bob 10 0", "offer", "move me 40 0");
            string output = world.Do("answer Bob ready");
            Assert.Contains("The summon was abandoned: you moved away from the altar. Nothing was used.", output);
            Assert.Contains("Alice did not summon the Stagwarden: you moved away from the altar.", output);
            // Bob is sent two results for this summon.
            Assert.Equal(2, World.Count(output, "To Bob: Result"));
            Assert.DoesNotContain("Boss spawned", output);
        }

        [Fact]
        public void TimingAndLeaving()
        {
            using (var world = World.With("[Vote]\nTimeoutSeconds = 5\n"))
            {
                // A TimeoutSeconds of 5 is raised to the minimum of 10, so the card shows 10 s
                // left.
                Assert.Contains("10 s left", world.Do("join Bob 10 0", "join Carl 5 0", "offer", "screen"));
                // Bob leaves; Carl is ready: the rest approves.
                Assert.Contains("Everyone is ready.", world.Do("answer Carl ready", "leave Bob"));
                // Carl's own vote ends when he leaves.
                Assert.Contains("Carl left. The summon of the Stagwarden is cancelled.", world.Do("wait 1", "request Carl", "leave Carl"));
            }
            using (var world = new World())
            {
                // An approval that is never reported holds the altar for 30 s.
                world.Do("join Bob 10 0", "join Dan 20 0", "move me 300 0", "move Dan 300 0", "request Bob");
                world.Do("move Dan 20 0", "wait 29");
                Assert.Contains("Someone is already summoning", world.Do("request Dan"));
                // At 30.5 s the hold has lapsed, and Dan's request opens a new vote.
                Assert.Contains("To Dan: State", world.Do("wait 1.5", "request Dan"));
            }
        }

        [Fact]
        public void WorldEndResetsEveryVote()
        {
            using var world = new World();
            world.Do("join Bob 10 0", "offer");
            // Ending the world removes the open card.
            Assert.Contains("Screen: no card.", world.Do("end", "screen"));
            Assert.False(BossVoteControl.VoteOpen);
        }

        [Fact]
        public void DedicatedServerRunsOnlyTheServerHalf()
        {
            // Starts as a headless server, so no local player votes or sees a card.
            using var world = new World(dedicated: true);
            Assert.Contains("loaded (headless server).", world.Output);
            string output = world.Do("join Bob 10 0", "join Dan 20 0", "request Bob", "screen");
            Assert.Contains("To Dan: State", output);
            Assert.Contains("Screen: no card.", output);
            Assert.DoesNotContain("HUD", output);
            // Dan's ready was the last answer needed, and both Bob and Dan get the result.
            output = world.Do("answer Dan ready");
            Assert.Contains("To Bob: Result", output);
            Assert.Contains("To Dan: Result", output);
        }
    }
}
