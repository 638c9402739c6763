/*
 * Runs a ready check before a boss is summoned at an altar, split between the player who makes the
 * offering and the server. AllowSummon blocks the game's summon and BeginRequest sends a request;
 * the server checks the initiator's distance to the altar, picks a group through GroupPlanner and
 * opens a vote in the VoteBook. The server then sends every member the vote's state and, at the
 * end, its result. On approval the initiator's client runs the offering again through
 * PerformSummon, and a one-shot SummonTicket lets that second pass through the gate. The client
 * then reports back, so the server can free the altar. Tick drives the timeouts on both sides from
 * one shared clock value, and every message starts with the Protocol number, which the receiving
 * handler checks first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.BossVote
{
    internal static class BossVoteControl
    {
        // ── Client: one open request ───────────────────────────────────────
        private static PendingSummon _pending;
        /// <summary>
        /// Holds what the initiating client saw at the altar, so the summon can be run again after
        /// approval. It is set and cleared together with the pending request.
        /// </summary>
        private static Context _context;

        /// <summary>
        /// The altar, how it takes its offering and the boss's token, copied when the request is
        /// sent and used later by CheckCanSummon and PerformSummon.
        /// </summary>
        private sealed class Context
        {
            public OfferingBowl Bowl;
            /// <summary>
            /// True when the altar takes its offering from item stands. In that case PerformSummon
            /// calls Interact, and the inventory checks are skipped.
            /// </summary>
            public bool UsesStands;
            /// <summary>
            /// The shared item name used to find and count the offering in the inventory. It is
            /// null when the altar has no boss item.
            /// </summary>
            public string ItemName;
            public string BossToken;
        }

        // ── Client: the vote on screen ─────────────────────────────────────
        //
        // What this client knows of the open vote, as the server last sent it.
        private sealed class View
        {
            /// <summary>
            /// The id the server gave the vote, which is sent back with every answer and matched
            /// against results.
            /// </summary>
            public long VoteId;
            public long InitiatorId;
            public string InitiatorName;
            public string BossToken;
            /// <summary>
            /// Local time rather than server time: RPC_State adds the remaining seconds the server
            /// sent to this client's own _clock.
            /// </summary>
            public float Deadline;       // _clock at which the vote runs out
            public readonly List<VoteMember> Members = new List<VoteMember>();

            /// <summary>
            /// Linear search by player id. Returns null when the id is not a member, which callers
            /// read as "not part of this vote".
            /// </summary>
            public VoteMember Find(long id)
            {
                foreach (VoteMember member in Members)
                    if (member.Id == id) return member;
                return null;
            }
        }

        private static View _view;     // null, unless a vote is open for this client
        /// <summary>
        /// The last time passed to Tick. Every deadline, gap and timeout on both sides is measured
        /// against this value.
        /// </summary>
        private static float _clock;

        /// <summary>
        /// Written first into every package. Each handler drops a package whose first int differs.
        /// </summary>
        private const int Protocol = 1;

        /// <summary>
        /// The server's open votes. ResetState replaces it, which drops every vote it held.
        /// </summary>
        private static VoteBook _book = new VoteBook(1L);
        /// <summary>
        /// One-shot permission for a single altar. PerformSummon arms it, and AllowSummon consumes
        /// it so the game's re-run of the offering is not stopped again.
        /// </summary>
        private static readonly SummonTicket Ticket = new SummonTicket();
        /// <summary>
        /// Starts at the current UTC tick count and is pre-incremented in BeginRequest, so the
        /// first id is one past it.
        /// </summary>
        private static long _nextRequestId = DateTime.UtcNow.Ticks;

        /// <summary>
        /// These read the client view only. With no vote on screen they return "", 0 and false.
        /// </summary>
        internal static bool VoteOpen => _view != null;
        internal static string CurrentBoss => _view == null ? "" : Display(_view.BossToken);
        internal static int GroupSize => _view == null ? 0 : _view.Members.Count;

        /// <summary>
        /// Counts the members shown as Ready in the current view. Returns 0 when no vote is open.
        /// </summary>
        internal static int ReadyCount
        {
            get
            {
                if (_view == null) return 0;
                int ready = 0;
                foreach (VoteMember member in _view.Members)
                    if (member.State == VoterState.Ready) ready++;
                return ready;
            }
        }

        /// <summary>
        /// A short outcome word kept for display. ResetState does not clear it or the summon count.
        /// </summary>
        internal static string LastResult => _lastResult;
        internal static int SummonsPerformed => _summons;

        // ── Client: answer the card on screen ──────────────────────────────

        internal static bool Answer(bool ready)
        {
            // Copied to a local so the rest of the method works on one view, even if a message
            // replaces _view in the meantime.
            View view = _view;
            if (view == null || ZRoutedRpc.instance == null || ZNet.instance == null) return false;

            VoteMember me = view.Find(ZNet.GetUID());
            if (me == null) return false;
            // Pressing the same answer twice sends nothing and returns false. Switching between
            // Ready and Declined is still sent.
            if (me.State == (ready ? VoterState.Ready : VoterState.Declined)) return false;

            // Field order must match what RPC_Answer reads: protocol, vote id, answer.
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(view.VoteId);
            pkg.Write(ready);
            // Sent without a local state change: the member's new state only shows once the server
            // sends the next state.
            ToServer(Names.AnswerRpc, pkg);
            return true;
        }

        // Runs the server half and the client half on their own, so one of
        // them failing does not stop the other. Failures are logged at most
        // every 30 seconds.
        internal static void Tick(float time)
        {
            // Set before either half runs, so both see the same time within one tick.
            _clock = time;
            // Each half has its own try, so an exception in one half still lets the other half
            // run.
            try { ServerTick(time); }
            catch (Exception ex) { Fault("server", ex, time); }
            try { ClientTick(time); }
            catch (Exception ex) { Fault("client", ex, time); }
        }

        /// <summary>
        /// Starts far in the past, so the first failure is always logged.
        /// </summary>
        private static float _lastFault = -1000f;

        /// <summary>
        /// A single timestamp is shared by both halves. For example, a server failure at 10 s hides
        /// a client failure at 25 s, and the next one is logged only from 40 s on.
        /// </summary>
        private static void Fault(string half, Exception ex, float time)
        {
            if (time - _lastFault < 30f) return;
            _lastFault = time;
            Log.Error("Boss vote " + half + " tick failed (shown at most every 30 s): " + ex);
        }

        /// <summary>
        /// Clears both the server and the client state at once. It keeps _lastResult, _summons and
        /// the fault timer.
        /// </summary>
        internal static void ResetState()
        {
            // The new book is seeded from the current tick count rather than the 1 used by the
            // field initializer.
            _book = new VoteBook(DateTime.UtcNow.Ticks);
            _pending = null;
            _context = null;
            _view = null;
            _lastRequest.Clear();
            _promptText = null;
            Ticket.Disarm();
        }

        /// <summary>
        /// Worked out on first read and cached, since neither the batch mode nor the graphics
        /// device changes while running.
        /// </summary>
        private static bool? _headless;
        internal static bool Headless
        {
            get
            {
                if (!_headless.HasValue)
                    _headless = Application.isBatchMode
                        || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
                return _headless.Value;
            }
        }

        // ── Setup ──────────────────────────────────────────────────────────

        internal static void Register()
        {
            // Every machine registers all six handlers. The server-side handlers check IsServer,
            // and the client-side handlers check FromServer.
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Without the RPC system nothing is registered and the state is not reset, so this has
            // to run after ZRoutedRpc.instance exists.
            if (rpc == null) return;
            rpc.Register<ZPackage>(Plugin.Mod.RpcName(Names.RequestRpc), RPC_Request);
            rpc.Register<ZPackage>(Plugin.Mod.RpcName(Names.StateRpc), RPC_State);
            rpc.Register<ZPackage>(Plugin.Mod.RpcName(Names.AnswerRpc), RPC_Answer);
            rpc.Register<ZPackage>(Plugin.Mod.RpcName(Names.ResultRpc), RPC_Result);
            rpc.Register<ZPackage>(Plugin.Mod.RpcName(Names.ReportRpc), RPC_Report);
            rpc.Register<ZPackage>(Plugin.Mod.RpcName(Names.RefusedRpc), RPC_Refused);
            ResetState();
            // Seeds the clock so timers compare against current time before the first Tick
            // arrives.
            _clock = Time.unscaledTime;
        }

        // ── Client: the boundary ───────────────────────────────────────────

        internal static bool AllowSummon(OfferingBowl bowl, Vector3 point, bool removeItemsFromInventory)
        {
            // Returns true to let the game summon and false to stop it. Any path that returns
            // false uses nothing up.
            try
            {
                // With no local player or network, there is nobody to vote with, so the summon
                // goes ahead unchecked.
                if (Player.m_localPlayer == null || ZNet.instance == null) return true;

                string altarKey = AltarKey(bowl);
                // An altar without a valid network view has no key to vote on or to match a ticket
                // to, so it is not gated.
                if (altarKey == null) return true;

                // Checked before VoteOn, so the re-entry from PerformSummon goes through even if
                // voting was switched off in the meantime.
                if (Ticket.TryUse(altarKey))
                {
                    _summons++;
                    Log.Debug("Summon at " + altarKey + " went through with its approval.");
                    return true;
                }

                if (!Plugin.VoteOn) return true;

                // A host alone in the world needs nobody's agreement.
                if (ZNet.instance.IsServer() && !HasOtherPlayers()) return true;

                // Sends the request and stops this attempt. The summon only happens later, from
                // RPC_Result through PerformSummon.
                BeginRequest(bowl, altarKey);
                return false;
            }
            catch (Exception ex)
            {
                // Fail closed: a broken vote must never turn the gate open.
                Log.Error("The boss vote could not start. The summon was stopped and nothing was used. " + ex);
                Say("The boss vote failed. Nothing was used.", center: true);
                return false;
            }
        }

        // ── Client: hold the altar's stock global key back ─────────────────
        private static readonly KeyHold GlobalKeyHold = new KeyHold();

        /// <summary>
        /// Replaces the bowl's global key with the value KeyHold.Take returns. Take's out values go
        /// to PutBack, which writes a name back only when the owner is an OfferingBowl.
        /// </summary>
        internal static void HoldGlobalKey(OfferingBowl bowl)
        {
            try
            {
                // A bowl with no key to set has nothing to hold back.
                if (bowl == null || string.IsNullOrEmpty(bowl.m_setGlobalKey)) return;
                object owner;
                string name;
                bowl.m_setGlobalKey = GlobalKeyHold.Take(bowl, bowl.m_setGlobalKey, out owner, out name);
                PutBack(owner, name);
            }
            catch (Exception ex)
            {
                Log.Error("Could not hold back the altar's global key: " + ex);
            }
        }

        internal static void ReleaseGlobalKey()
        {
            try
            {
                object owner;
                string name;
                // PutBack runs only when Release reports it gave something back.
                if (GlobalKeyHold.Release(out owner, out name)) PutBack(owner, name);
            }
            catch (Exception ex)
            {
                Log.Error("Could not give the altar its global key back: " + ex);
            }
        }

        /// <summary>
        /// A null owner, or one that is not an OfferingBowl, leaves everything unchanged.
        /// </summary>
        private static void PutBack(object owner, string key)
        {
            OfferingBowl bowl = owner as OfferingBowl;
            if (bowl != null) bowl.m_setGlobalKey = key;
        }

        /// <summary>
        /// The local host is not in the peer list, so only ready remote peers count.
        /// </summary>
        private static bool HasOtherPlayers()
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady()) return true;
            return false;
        }

        /// <summary>
        /// Runs only on the initiator's client. It records the pending request and its context,
        /// then asks the server to open a vote.
        /// </summary>
        private static void BeginRequest(OfferingBowl bowl, string altarKey)
        {
            // One request at a time per client: a second altar press while one is active only
            // shows a message.
            if (_pending != null && _pending.Active)
            {
                Say("A boss vote is already running.", center: true);
                return;
            }
            if (ZRoutedRpc.instance == null)
            {
                Say("The boss vote could not start. Nothing was used.", center: true);
                return;
            }

            // boss is the prefab name, used for logging and in the protocol; bossToken is what
            // Display localizes for the screen.
            string boss, bossToken;
            BossNames(bowl, out boss, out bossToken);

            Context context = new Context
            {
                Bowl = bowl,
                UsesStands = bowl.m_useItemStands,
                ItemName = bowl.m_bossItem != null ? bowl.m_bossItem.m_itemData.m_shared.m_name : null,
                BossToken = bossToken,
            };

            // Pre-incremented, so every request from this client gets a fresh id that later
            // replies are matched against.
            long requestId = ++_nextRequestId;
            PendingSummon pending = new PendingSummon(requestId, altarKey, boss, _clock);

            // Field order must match RPC_Request: protocol, request id, altar ZDOID, boss, token,
            // position.
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(requestId);
            pkg.Write(bowl.m_nview.GetZDO().m_uid);
            pkg.Write(boss);
            pkg.Write(bossToken);
            pkg.Write(bowl.transform.position);
            // Stored before the send, so a reply handled at once already finds the pending
            // request.
            _pending = pending;
            _context = context;
            ToServer(Names.RequestRpc, pkg);

            Say(VoteText.Asking(Display(bossToken)));
            Log.Debug("Asked the server for a ready check at " + altarKey + " for " + boss
                + " (request " + requestId + ").");
        }

        /// <summary>
        /// True on the host or a dedicated server, false when the network is down.
        /// </summary>
        private static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        // ── Server: a request came in ──────────────────────────────────────

        private static void RPC_Request(long sender, ZPackage pkg)
        {
            // Clients also have this handler registered, so they ignore requests here.
            if (!IsServer) return;

            try
            {
                if (pkg.ReadInt() != Protocol) return;

                long requestId = pkg.ReadLong();
                ZDOID altarId = pkg.ReadZDOID();
                // Strings from the wire are cleaned and capped at MaxNameLength before they reach
                // logs or the book.
                string boss = VoteText.Clean(pkg.ReadString(), VoteSettings.MaxNameLength);
                string token = VoteText.Clean(pkg.ReadString(), VoteSettings.MaxNameLength);
                Vector3 sentPosition = pkg.ReadVector3();

                // A read past the end of the package throws and lands in the warning below, so a
                // short package is dropped.
                HandleRequest(sender, requestId, altarId, boss, token, sentPosition);
            }
            catch (Exception ex)
            {
                Log.Warning("Ignored a bad boss vote request from " + sender + ": " + ex.Message);
            }
        }

        // ── Server: rate limit ─────────────────────────────────────────────
        // An RPC can be sent repeatedly; without this, one client could open
        // votes in a loop and flood everyone's screens.
        private static readonly Dictionary<long, float> _lastRequest = new Dictionary<long, float>();

        /// <summary>
        /// In metres. It is compared squared: an offset of (30, 0, 30) gives 1800 &gt; 1600, so a
        /// player about 42 m away is refused.
        /// </summary>
        internal const float RequestReach = 40f;
        /// <summary>
        /// Seconds between requests from one sender. A request at 10.0 followed by one at 10.6
        /// drops the second.
        /// </summary>
        internal const float RequestGap = 1f;

        private static void HandleRequest(long sender, long requestId, ZDOID altarId,
            string boss, string token, Vector3 sentPosition)
        {
            // Requests from peers that are gone or not yet ready are dropped silently.
            if (!IsConnected(sender)) return;

            // Only requests that pass the gap update the timestamp, so repeated early requests do
            // not push the window out. Requests refused further on still count.
            float lastAt;
            if (_lastRequest.TryGetValue(sender, out lastAt) && _clock - lastAt < RequestGap)
            {
                Log.Debug("Dropped a boss vote request from " + sender + ": too soon after the last.");
                return;
            }
            // Entries are never removed here; ResetState clears them all.
            _lastRequest[sender] = _clock;

            // Who the server thinks the initiator is: never the name he sent.
            List<PlayerPoint> players = PlayerDirectory.Snapshot();
            // Stays empty when the sender is not in the snapshot. That request is then refused
            // below because him has no value.
            string initiatorName = "";
            PlayerPoint? him = null;
            // If an id appears twice, the last match wins.
            foreach (PlayerPoint point in players)
                if (point.Id == sender) { initiatorName = point.Name; him = point; }
            initiatorName = VoteText.Clean(initiatorName, VoteSettings.MaxNameLength);

            // The place that counts is the altar's, checked on the server.
            // Without a known altar, the position the client sent instead.
            Vector3 position = sentPosition;
            // ZDOID.None means the client named no altar, and then the position it sent is the
            // only position available.
            ZDO altar = altarId == ZDOID.None || ZDOMan.instance == null
                ? null : ZDOMan.instance.GetZDO(altarId);
            // A named altar the server cannot find is refused rather than falling back to the sent
            // position.
            if (altarId != ZDOID.None && altar == null)
            {
                Refuse(sender, requestId, "The server does not know that altar.");
                return;
            }
            if (altar != null) position = altar.GetPosition();

            // A sender with no known position is refused as if too far away.
            if (!him.HasValue || !him.Value.HasPosition
                || (new Vector3(him.Value.X, him.Value.Y, him.Value.Z) - position).sqrMagnitude
                    > RequestReach * RequestReach)
            {
                Refuse(sender, requestId, "You are too far from the altar.");
                return;
            }

            // With voting off, the group is the initiator alone, so the book is handed a
            // one-member group.
            List<VoteMember> group = Plugin.VoteOn
                ? GroupPlanner.Select(players, Plugin.Cfg.Scope.Value, Plugin.Cfg.Radius.Value,
                    position.x, position.y, position.z, sender, initiatorName)
                : new List<VoteMember> { new VoteMember(sender, initiatorName, VoterState.Waiting) };

            // The altar's ZDOID string is the key. It matches the client's AltarKey, which formats
            // the same ZDOID the same way, so RPC_Result can compare them.
            OpenResult opened = _book.Open(altarId.ToString(), boss, token, requestId, sender, initiatorName,
                group, _clock, Plugin.Cfg.TimeoutSeconds.Value);

            switch (opened.Status)
            {
                // Any other status ends the request without a refusal or a message to anyone.
                default: return;

                case OpenStatus.AltarBusy:
                    Refuse(sender, requestId, "Someone is already summoning at this altar.");
                    return;
                case OpenStatus.InitiatorBusy:
                    Refuse(sender, requestId, "You are already in a boss vote.");
                    return;
                case OpenStatus.MemberBusy:
                    Refuse(sender, requestId, (string.IsNullOrEmpty(opened.BusyName) ? "Someone" : opened.BusyName)
                        + " is already in another boss vote. Try again in a moment.");
                    return;

                case OpenStatus.ApprovedAlone:
                    Log.Debug("Vote " + opened.Vote.Id + ": " + initiatorName
                        + " is alone in the group. Approved without a vote.");
                    SendResult(opened.Vote, opened.Vote.Outcome, opened.Vote.Detail);
                    return;

                case OpenStatus.Opened:
                    Log.Debug("Vote " + opened.Vote.Id + " opened by " + initiatorName + " for " + boss
                        + " with " + opened.Vote.Size + " voters.");
                    SendState(opened.Vote);
                    return;
            }
        }

        // ── Server: an answer came in ──────────────────────────────────────

        private static void RPC_Answer(long sender, ZPackage pkg)
        {
            // Clients ignore answers; only the server's book records them.
            if (!IsServer) return;

            try
            {
                if (pkg.ReadInt() != Protocol) return;

                long voteId = pkg.ReadLong();
                bool ready = pkg.ReadBool();

                Vote finished;
                // Anything other than Recorded, such as an unknown vote or a non-member sender, is
                // logged and dropped. finished is non-null only when this answer ended the vote.
                AnswerStatus status = _book.Answer(voteId, sender, ready, _clock, out finished);
                if (status != AnswerStatus.Recorded)
                {
                    Log.Debug("Vote " + voteId + ": answer from " + sender + " ignored (" + status + ").");
                    return;
                }

                // Approved the instant the last Ready lands: nobody else has
                // to answer first.
                if (finished != null)
                    SendResult(finished, finished.Outcome, finished.Detail);
                else
                    SendState(_book.Find(voteId));
            }
            catch (Exception ex)
            {
                Log.Warning("Ignored a bad boss vote answer from " + sender + ": " + ex.Message);
            }
        }

        // ── Server: the initiator reports back ─────────────────────────────

        private static void RPC_Report(long sender, ZPackage pkg)
        {
            // Only the server handles reports.
            if (!IsServer) return;

            try
            {
                if (pkg.ReadInt() != Protocol) return;

                long voteId = pkg.ReadLong();
                bool performed = pkg.ReadBool();
                // The reason is capped at MaxDetailLength, since it is passed on to every member's
                // screen.
                string reason = VoteText.Clean(pkg.ReadString(), VoteSettings.MaxDetailLength);

                // A null vote means the book did not accept the report from this sender for this
                // id, and nothing further happens.
                Vote vote = _book.Report(voteId, sender, performed);
                if (vote == null) return;

                Log.Debug("Vote " + voteId + ": initiator reports "
                    + (performed ? "performed" : "abandoned: " + reason));

                // A performed summon is only logged. An abandoned one sends every member an
                // Abandoned result with the client's reason.
                if (!performed) SendResult(vote, VoteOutcome.Abandoned, reason);
            }
            catch (Exception ex)
            {
                Log.Warning("Ignored a bad boss vote report from " + sender + ": " + ex.Message);
            }
        }

        // ── Server: timing ─────────────────────────────────────────────────

        private static void ServerTick(float now)
        {
            // Skips all work when this is not the server, the votes component is missing, or no
            // vote is open.
            if (!IsServer || Plugin.Votes == null || _book.Count == 0) return;

            // The book fills these lists, and messages go out only after all book changes are
            // done.
            List<Vote> finished = new List<Vote>();
            List<Vote> changed = new List<Vote>();

            // Find the gone first, drop them after, so the open votes are not
            // changed while they are walked.
            HashSet<long> gone = new HashSet<long>();
            // The id set removes duplicates, so a player who is in several votes is dropped once.
            foreach (Vote vote in _book.OpenVotes())
                foreach (VoteMember member in vote.Members)
                    if (!IsConnected(member.Id)) gone.Add(member.Id);

            // Drop first, then let the deadlines run.
            foreach (long id in gone) _book.Drop(id, now, finished, changed);

            // Runs after the drops, so a vote that lost a member and also reached its deadline is
            // handled by the drop first.
            _book.Tick(now, finished);

            // Results go out before states, and a vote that finished is skipped in the state pass
            // by its IsOpen check.
            foreach (Vote vote in finished) SendResult(vote, vote.Outcome, vote.Detail);
            foreach (Vote vote in changed) if (vote.IsOpen) SendState(vote);
        }

        /// <summary>
        /// The server's test for whether an id can still take part. A missing network counts as not
        /// connected.
        /// </summary>
        private static bool IsConnected(long id)
        {
            if (ZNet.instance == null) return false;
            // The local player is not among the peers: he counts as connected,
            // unless this is a dedicated server with nobody at it.
            if (id == ZNet.GetUID()) return !Headless;
            ZNetPeer peer = ZNet.instance.GetPeer(id);
            return peer != null && peer.IsReady();
        }

        // ── Server → clients ───────────────────────────────────────────────
        //
        // Every member gets his own copy of the state.

        private static void SendState(Vote vote)
        {
            // _book.Find can return null, for example when the vote closed between the answer and
            // this call.
            if (vote == null) return;
            // The remaining seconds are sent rather than the deadline, because each machine's
            // clock is its own. This is never negative.
            float timeout = Mathf.Max(0f, vote.Deadline - _clock);

            // One package is built per recipient and sent to that member only; non-members get
            // nothing.
            foreach (VoteMember recipient in vote.Members)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(Protocol);
                pkg.Write(vote.Id);
                pkg.Write(vote.RequestId);
                pkg.Write(vote.InitiatorId);
                pkg.Write(vote.InitiatorName);
                pkg.Write(vote.Boss);
                pkg.Write(vote.BossToken);
                pkg.Write(timeout);
                // Member count, then id, name and state for each member, in the order RPC_State
                // reads them.
                pkg.Write(vote.Members.Count);
                foreach (VoteMember member in vote.Members)
                {
                    pkg.Write(member.Id);
                    pkg.Write(member.Name);
                    pkg.Write((int)member.State);
                }
                ToPeer(recipient.Id, Names.StateRpc, pkg);
            }
        }

        /// <summary>
        /// Sends every member the same package. Its field order must match RPC_Result, which reads
        /// and discards the boss name.
        /// </summary>
        private static void SendResult(Vote vote, VoteOutcome outcome, string detail)
        {
            // Every member hears the result.
            foreach (VoteMember recipient in vote.Members)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(Protocol);
                pkg.Write(vote.Id);
                pkg.Write(vote.RequestId);
                pkg.Write(vote.InitiatorId);
                pkg.Write(vote.InitiatorName);
                pkg.Write(vote.AltarKey);
                pkg.Write(vote.Boss);
                pkg.Write(vote.BossToken);
                pkg.Write((int)outcome);
                // A null detail is sent as an empty string, so the client's ReadString always
                // finds a value.
                pkg.Write(detail ?? "");
                ToPeer(recipient.Id, Names.ResultRpc, pkg);
            }

            Log.Debug("Vote " + vote.Id + " ended: " + outcome + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")") + ".");
        }

        /// <summary>
        /// Goes to the sender alone. RPC_Refused matches it by request id.
        /// </summary>
        private static void Refuse(long target, long requestId, string text)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(requestId);
            pkg.Write(text);
            ToPeer(target, Names.RefusedRpc, pkg);
        }

        // ── Client: server messages ────────────────────────────────────────

        // Every Result and State must genuinely come from THE server, not
        // from some other connected client with a guessed RPC name: doing
        // otherwise would let one player release another's held summon.
        private static bool FromServer(long sender)
        {
            // Decides whether a State, Result or Refused message may be acted on.
            ZNet net = ZNet.instance;
            if (net == null) return false;
            // On the host, the server is this machine, so only messages it sent itself are
            // accepted.
            if (net.IsServer()) return sender == ZNet.GetUID();
            // Only the first ready peer is compared; on a client that connects to the server
            // alone, that peer is the server.
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer.IsReady()) return peer.m_uid == sender;
            return false;
        }

        private static void RPC_State(long sender, ZPackage pkg)
        {
            try
            {
                // The sender is checked before anything is read from the package.
                if (!FromServer(sender) || pkg.ReadInt() != Protocol) return;

                View view = new View();
                view.VoteId = pkg.ReadLong();
                long requestId = pkg.ReadLong();
                view.InitiatorId = pkg.ReadLong();
                view.InitiatorName = VoteText.Clean(pkg.ReadString(), VoteSettings.MaxNameLength);
                string boss = VoteText.Clean(pkg.ReadString(), VoteSettings.MaxNameLength);
                view.BossToken = VoteText.Clean(pkg.ReadString(), VoteSettings.MaxNameLength);
                float timeout = pkg.ReadSingle();
                // NaN or infinity become 0 first, because Clamp does not filter NaN. Then the
                // value is held within 0 to 600 seconds.
                if (float.IsNaN(timeout) || float.IsInfinity(timeout)) timeout = 0f;
                timeout = Mathf.Clamp(timeout, 0f, 600f);

                int count = pkg.ReadInt();
                // A count outside 0 to 256 drops the whole message and leaves the current view as
                // it was.
                if (count < 0 || count > 256) return;
                for (int i = 0; i < count; i++)
                {
                    long id = pkg.ReadLong();
                    string name = VoteText.Clean(pkg.ReadString(), VoteSettings.MaxNameLength);
                    int state = pkg.ReadInt();
                    // Values below zero or above Declined's are shown as Waiting.
                    if (state < 0 || state > (int)VoterState.Declined) state = (int)VoterState.Waiting;
                    view.Members.Add(new VoteMember(id, name, (VoterState)state));
                }

                long mine = ZNet.GetUID();
                // The message is ignored unless this client is a member, so any vote already on
                // screen stays.
                if (view.Find(mine) == null) return; // no longer mine to show

                // The prompt message is shown only for a vote this client was not already showing,
                // not on every update.
                bool appeared = _view == null || _view.VoteId != view.VoteId;
                if (_view != null && _view.VoteId != view.VoteId)
                    Log.Warning("A second boss vote arrived while one is open. Showing the new one.");

                // With a remaining timeout of 30 received at a local clock of 100, the card runs
                // out at 130.
                view.Deadline = _clock + timeout;
                _view = view;

                // Only the initiator links the server's vote id to the pending request, and the
                // remaining time is passed along with it.
                if (view.InitiatorId == mine && _pending != null)
                    _pending.Opened(requestId, view.VoteId, timeout, _clock);

                // No card in a server: there is nobody at it to press a key.
                if (appeared && !Headless)
                    Say(VoteText.Prompt(view.InitiatorName, Display(view.BossToken),
                        Plugin.Cfg.ReadyKey.Value.ToString(), Plugin.Cfg.DeclineKey.Value.ToString()), center: true);
            }
            catch (Exception ex)
            {
                Log.Warning("Ignored a bad vote update: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts as "none" until a result, refusal, timeout or abandonment sets it.
        /// </summary>
        private static string _lastResult = "none";
        private static int _summons;

        private static void RPC_Result(long sender, ZPackage pkg)
        {
            try
            {
                // Read order must match SendResult.
                if (!FromServer(sender) || pkg.ReadInt() != Protocol) return;

                long voteId = pkg.ReadLong();
                long requestId = pkg.ReadLong();
                long initiatorId = pkg.ReadLong();
                string initiatorName = VoteText.Clean(pkg.ReadString(), VoteSettings.MaxNameLength);
                string altarKey = pkg.ReadString();
                // The boss prefab name is read to advance the package and is not used.
                pkg.ReadString();
                string bossToken = VoteText.Clean(pkg.ReadString(), VoteSettings.MaxNameLength);
                int rawOutcome = pkg.ReadInt();
                string detail = VoteText.Clean(pkg.ReadString(), VoteSettings.MaxDetailLength);

                // An outcome number this build does not know is treated as Abandoned.
                VoteOutcome outcome = Enum.IsDefined(typeof(VoteOutcome), rawOutcome)
                    ? (VoteOutcome)rawOutcome : VoteOutcome.Abandoned;

                // Closes the card only when the result is for the vote on screen, so a result for
                // another vote leaves it open.
                if (_view != null && _view.VoteId == voteId) _view = null;
                _lastResult = VoteText.OutcomeName(outcome);

                Say(VoteText.Result(outcome, initiatorName, Display(bossToken), detail), center: true);

                // Everyone sees the message, but only the initiator goes on to handle the summon.
                if (initiatorId != ZNet.GetUID()) return;

                // Read once into locals, which are checked here and later handed to PerformSummon.
                PendingSummon pending = _pending;
                Context context = _context;
                // Goes on only when this result is for this client's pending request at the same
                // altar and Resolved accepts the request and vote ids.
                if (pending == null || pending.AltarKey != altarKey || !pending.Resolved(requestId, voteId, outcome))
                {
                    // An approval this client can no longer use is reported
                    // back, so the server does not keep the altar held.
                    if (outcome == VoteOutcome.Approved)
                    {
                        Log.Warning("Approval for vote " + voteId + " arrived after the request was dropped. No summon.");
                        _lastResult = "abandoned";
                        SendReport(voteId, false, "the answer came too late");
                    }
                    return;
                }

                // Any outcome other than approval clears the request, and nothing is used.
                if (outcome != VoteOutcome.Approved)
                {
                    _pending = null;
                    _context = null;
                    return;
                }

                // The pending fields are cleared only after TryBeginSummon succeeds, so a rejected
                // duplicate leaves them as they were.
                if (!pending.TryBeginSummon()) return; // a late duplicate, or the timeout won
                _pending = null;
                _context = null;
                // Cleared first, so a new request can start as soon as the summon runs.
                PerformSummon(voteId, pending, context);
            }
            catch (Exception ex)
            {
                Log.Warning("Ignored a bad vote result: " + ex.Message);
            }
        }

        private static void RPC_Refused(long sender, ZPackage pkg)
        {
            try
            {
                if (!FromServer(sender) || pkg.ReadInt() != Protocol) return;
                long requestId = pkg.ReadLong();
                string text = VoteText.Clean(pkg.ReadString(), VoteSettings.MaxDetailLength);
                // Refused decides whether this refusal belongs to the open request; a refusal for
                // another request changes nothing.
                if (_pending == null || !_pending.Refused(requestId)) return;
                _pending = null;
                _context = null;
                _lastResult = "abandoned";
                Say(text + " Nothing was used.", center: true);
            }
            catch (Exception ex)
            {
                Log.Warning("Ignored a bad refusal: " + ex.Message);
            }
        }

        // ── Client: timing ─────────────────────────────────────────────────

        private static void ClientTick(float now)
        {
            // Covers the case where the server never answers. The request is dropped locally, and
            // nothing was used because AllowSummon returned false.
            if (_pending != null && _pending.TimeOut(now))
            {
                Context context = _context;
                _pending = null;
                _context = null;
                _lastResult = "timeout";
                // The context can be null here, and then Display falls back to "the boss".
                Say(VoteText.NoServerAnswer(Display(context != null ? context.BossToken : "")), center: true);
                Log.Warning("The server did not answer the boss vote in time. Nothing was used.");
            }

            // Past the deadline the server has already decided; drop the card
            // locally in case the result was delayed in transit.
            if (_view != null && now >= _view.Deadline + VoteSettings.ViewGraceSeconds) _view = null;
        }

        // ── Client: run an approved summon ─────────────────────────────────

        private static void PerformSummon(long voteId, PendingSummon pending, Context context)
        {
            // Checked again on this client, since things can change between the request and the
            // approval.
            string blocked = CheckCanSummon(pending.AltarKey, context);
            if (blocked != null)
            {
                Abandon(voteId, blocked);
                return;
            }

            Player player = Player.m_localPlayer;
            OfferingBowl bowl = context.Bowl;

            // Armed just before the game's altar code runs. That code calls AllowSummon again,
            // which consumes the ticket for this altar key.
            Ticket.Arm(pending.AltarKey);
            try
            {
                // The game's own altar code re-runs its checks on the offering.
                if (context.UsesStands)
                    bowl.Interact(player, false, false);
                else
                {
                    ItemDrop.ItemData item = player.GetInventory().GetItem(context.ItemName);
                    if (item != null) bowl.UseItem(player, item);
                }
            }
            catch (Exception ex)
            {
                Log.Error("The approved summon failed: " + ex);
            }
            // The ticket no longer being armed is taken to mean AllowSummon let the game's summon
            // through. Disarming afterwards means an unused ticket does not stay armed.
            bool consumed = !Ticket.Armed;
            Ticket.Disarm();

            // Either way the server hears back, so it does not keep the altar held.
            if (consumed)
                SendReport(voteId, true, "");
            else
                Abandon(voteId, "the altar did not accept the offering");
        }

        /// <summary>
        /// Returns a short reason to abandon, or null when the summon may go ahead. The reason is
        /// shown and sent in the report.
        /// </summary>
        private static string CheckCanSummon(string altarKey, Context context)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "you are not in the world";
            if (player.IsDead()) return "you died";

            OfferingBowl bowl = context != null ? context.Bowl : null;
            // The bowl must still be valid and have the same ZDO key the vote was opened for.
            if (bowl == null || AltarKey(bowl) != altarKey) return "the altar is gone";

            // VoteSettings.InRange decides the allowed distance from the player to the altar.
            if (!VoteSettings.InRange(Vector3.Distance(player.transform.position, bowl.transform.position)))
                return "you moved away from the altar";

            // Stops a second spawn while the altar already has one queued.
            if (bowl.IsBossSpawnQueued()) return "the boss is already being summoned";

            // Altars using item stands skip the inventory checks here; the game's Interact checks
            // the stands itself.
            if (!context.UsesStands)
            {
                if (bowl.m_bossItem == null || string.IsNullOrEmpty(context.ItemName))
                    return "the altar changed";
                Inventory inventory = player.GetInventory();
                // Needs at least m_bossItems of the offering and a stack that GetItem can return
                // for UseItem.
                if (inventory.CountItems(context.ItemName) < bowl.m_bossItems
                    || inventory.GetItem(context.ItemName) == null)
                    return "you no longer have the offering";
            }

            return null;
        }

        /// <summary>
        /// Shows the reason locally and reports the summon as not performed, so the server sends
        /// everyone an Abandoned result.
        /// </summary>
        private static void Abandon(long voteId, string reason)
        {
            _lastResult = "abandoned";
            Say("The summon was abandoned: " + reason + ". Nothing was used.", center: true);
            SendReport(voteId, false, reason);
        }

        /// <summary>
        /// Without the RPC system nothing is sent, and the server finds out only through its own
        /// timing.
        /// </summary>
        private static void SendReport(long voteId, bool performed, string reason)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(voteId);
            pkg.Write(performed);
            pkg.Write(reason ?? "");
            ToServer(Names.ReportRpc, pkg);
        }

        // ── Client: keys and prompt ────────────────────────────────────────

        internal static void PollKeys()
        {
            // Keys are read only while a vote card is open.
            if (_view == null || Plugin.Cfg == null) return;
            // Ready is checked first, so if both keys go down in the same frame, Ready is sent.
            if (ZInput.GetKeyDown(Plugin.Cfg.ReadyKey.Value, false)) Answer(true);
            else if (ZInput.GetKeyDown(Plugin.Cfg.DeclineKey.Value, false)) Answer(false);
        }

        // Every coordinate is scaled with the interface. The text is cached
        // and only rebuilt when the vote, the seconds left or the counts change.
        private static GUIStyle _box;
        /// <summary>
        /// Created once, on the first draw, because GUI.skin can only be read during OnGUI.
        /// </summary>
        private static GUIStyle _label;

        /// <summary>
        /// The text is null after ResetState, which forces a rebuild on the next draw.
        /// </summary>
        private static string _promptText;
        private static long _promptVote;
        private static int _promptSeconds;
        private static int _promptReady;
        private static int _promptDeclined;
        private static int _promptCount;

        // One line per member, capped: a large group must not push the box
        // off the screen.
        internal const int MaxListed = 8;

        /// <summary>
        /// Draws the vote card near the top of the screen. It shows the prompt, one line per listed
        /// member and the seconds left.
        /// </summary>
        internal static void DrawPrompt()
        {
            View view = _view;
            if (view == null || Plugin.Cfg == null) return;

            // _label is created in the same block, so checking _box alone covers both styles.
            if (_box == null)
            {
                _box = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, padding = new RectOffset(12, 12, 10, 10) };
                _label = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 15, richText = false };
                _label.normal.textColor = Color.white;
            }

            // Rounded up, so 0.2 s left still shows as 1 s, and the number never goes below 0.
            int seconds = Mathf.Max(0, Mathf.CeilToInt(view.Deadline - _clock));
            int ready = 0, declined = 0;
            foreach (VoteMember member in view.Members)
            {
                if (member.State == VoterState.Ready) ready++;
                else if (member.State == VoterState.Declined) declined++;
            }

            // Rebuilt only when a shown number changes; otherwise the cached text is drawn again
            // each frame.
            if (_promptText == null || view.VoteId != _promptVote || seconds != _promptSeconds
                || ready != _promptReady || declined != _promptDeclined || view.Members.Count != _promptCount)
            {
                _promptVote = view.VoteId;
                _promptSeconds = seconds;
                _promptReady = ready;
                _promptDeclined = declined;
                _promptCount = view.Members.Count;

                StringBuilder sb = new StringBuilder();
                sb.AppendLine(VoteText.Prompt(view.InitiatorName, Display(view.BossToken),
                    Plugin.Cfg.ReadyKey.Value.ToString(), Plugin.Cfg.DeclineKey.Value.ToString()));
                int listed = 0;
                foreach (VoteMember member in view.Members)
                {
                    // With 10 members, 8 lines are written; the 9th member triggers "and 2 more",
                    // and the loop stops.
                    if (listed++ == MaxListed)
                    {
                        sb.AppendLine("  and " + (view.Members.Count - MaxListed) + " more");
                        break;
                    }
                    string word = member.State == VoterState.Ready ? "ready"
                        : member.State == VoterState.Declined ? "declined" : "waiting";
                    // An empty name never shows as a blank line.
                    sb.AppendLine("  " + (member.Name.Length == 0 ? "Someone" : member.Name) + ": " + word);
                }
                sb.Append(seconds + " s left");
                _promptText = sb.ToString();
            }

            // Scaled from a 1080-pixel height times the game's GuiScale setting, with 0.5 as the
            // lowest scale. At 1440 pixels and a GuiScale of 1, the scale is about 1.33, and a
            // 2560-wide screen is about 1920 units wide.
            float scale = Mathf.Max(0.5f, Screen.height / 1080f * PlatformPrefs.GetFloat("GuiScale", 1f));
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float width = Screen.width / scale;
            float height = Screen.height / scale;

            // Up to 520 units wide, leaving at least 10 units on each side. The height fits the
            // text plus padding but is capped so the box stays on the screen.
            float boxWidth = Mathf.Min(520f, width - 20f);
            float boxHeight = Mathf.Min(_label.CalcHeight(new GUIContent(_promptText), boxWidth - 24f) + 20f,
                height - 90f);
            // Centred horizontally, 70 units from the top.
            Rect box = new Rect((width - boxWidth) / 2f, 70f, boxWidth, boxHeight);
            GUI.Box(box, GUIContent.none, _box);
            GUI.Label(new Rect(box.x + 12f, box.y + 10f, box.width - 24f, box.height - 20f), _promptText, _label);
            // Restores the previous GUI matrix, so other GUI drawing is not scaled.
            GUI.matrix = old;
        }

        // ── Shared helpers ─────────────────────────────────────────────────

        private static string AltarKey(OfferingBowl bowl)
        {
            // Null for a missing bowl or a bowl without a valid network view; AllowSummon then
            // lets the summon through ungated.
            if (bowl == null || bowl.m_nview == null || !bowl.m_nview.IsValid()) return null;
            // The ZDO id as text is the key both for Ticket and for comparing against the altar
            // key in RPC_Result.
            return bowl.m_nview.GetZDO().m_uid.ToString();
        }

        /// <summary>
        /// Without a boss prefab, both names are the bowl's own name. With one, the token becomes
        /// the boss character's m_name when that is set.
        /// </summary>
        private static void BossNames(OfferingBowl bowl, out string prefab, out string token)
        {
            prefab = bowl.m_bossPrefab != null ? bowl.m_bossPrefab.name : bowl.name;
            token = prefab;
            if (bowl.m_bossPrefab == null) return;

            Character character = bowl.m_bossPrefab.GetComponent<Character>();
            if (character != null && !string.IsNullOrEmpty(character.m_name)) token = character.m_name;
        }

        /// <summary>
        /// An empty token is shown as "the boss". Without localization, the raw token is shown.
        /// </summary>
        private static string Display(string token)
        {
            if (string.IsNullOrEmpty(token)) return "the boss";
            if (Localization.instance == null) return token;
            return Localization.instance.Localize(token);
        }

        private static void Say(string text, bool center = false)
        {
            // A dedicated server has no hud to write to, and reaching for its
            // singleton anyway is a null reference on every prompt it "shows".
            if (Headless || string.IsNullOrEmpty(text)) return;
            MessageHud hud = MessageHud.instance;
            if (hud == null) return;
            hud.ShowMessage(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
                text, 0, null, false, true);
        }

        // ── RPC routing ────────────────────────────────────────────────────
        //
        // Every vote RPC rides the game's own routed-RPC call. The name goes
        // through Plugin.Mod.RpcName, which keeps it apart from other names.
        private static void ToServer(string rpcName, ZPackage pkg)
        {
            // Callers check ZRoutedRpc.instance before calling, and the name is passed through
            // Plugin.Mod.RpcName, the same as in Register.
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.Mod.RpcName(rpcName), pkg);
        }

        /// <summary>
        /// A missing RPC system drops the message without an error.
        /// </summary>
        private static void ToPeer(long peerId, string rpcName, ZPackage pkg)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            rpc.InvokeRoutedRPC(peerId, Plugin.Mod.RpcName(rpcName), pkg);
        }
    }
}
