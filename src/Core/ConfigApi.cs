/*
 * Exposes the synced config entries to other plug-ins through public static members that they
 * reach by name, and carries change requests to the server and answers back. Attach must come
 * first: it hands over the mod info and the SyncedConfig, which every other member reads. Register
 * hooks the two routed RPCs once ZRoutedRpc exists. Request sends the request; on the server,
 * RPC_Request checks and applies it through Change and replies to the sender alone. RPC_Result
 * then builds a Result record, stores it as LastResult and calls OnResult. Requests refused before
 * sending are answered locally through the same Result path.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace PeldeBex.Core
{
    /// <summary>
    /// The config api: what a settings screen in another plug-in finds by reflection, under the
    /// names in ConfigApiNames, to show the synced entries and ask the server to change them.
    /// </summary>
    internal static class ConfigApi
    {
        /// <summary>
        /// Both names pass through the mod's RpcName, so they are registered and sent under the
        /// mod's own prefix.
        /// </summary>
        private const string RequestRpc = "ConfigRequest";
        private const string ResultRpc = "ConfigResult";

        private static ModInfo _mod;
        private static SyncedConfig _synced;
        /// <summary>
        /// Counts requests per peer from 1, including ones refused before they are sent.
        /// </summary>
        private static int _requests;

        public static int ApiVersion { get { return 1; } }
        public static string Guid { get { return _mod != null ? _mod.Guid : ""; } }
        public static string Name { get { return _mod != null ? _mod.Name : ""; } }
        public static string ModVersion { get { return _mod != null ? _mod.Version : ""; } }

        /// <summary>True once the version handshake is patched in: the plug-in is on.</summary>
        public static bool Active { get { return _mod != null && Harmony.HasAnyPatches(_mod.HarmonyId("Handshake")); } }

        /// <summary>The last Result record, laid out by ResultIndex; null before the first.</summary>
        public static string[] LastResult { get; private set; }

        /// <summary>Called with the fields of each Result, in ResultIndex order.</summary>
        public static Action<string, string, string, string, string> OnResult;

        /// <summary>Called each time this peer's values changed; ChangeCounter counts them.</summary>
        public static Action OnChanged;
        public static int ChangeCounter { get; private set; }

        /// <summary>
        /// Until this is called, Keys is empty, the lookups return null and the text properties
        /// give "". Register and Request need it called first.
        /// </summary>
        internal static void Attach(ModInfo mod, SyncedConfig synced)
        {
            _mod = mod;
            _synced = synced;
        }

        public static string[] Keys
        {
            get
            {
                var keys = new List<string>();
                // Keys come in the order SyncedConfig lists its entries.
                if (_synced != null) foreach (ISyncedEntry entry in _synced.Entries) keys.Add(entry.Key);
                return keys.ToArray();
            }
        }

        /// <summary>A record laid out by DescribeIndex; null for an unknown key.</summary>
        public static string[] Describe(string key)
        {
            ISyncedEntry entry = Find(key);
            return entry != null ? entry.Describe() : null;
        }

        public static string[] Options(string key)
        {
            ISyncedEntry entry = Find(key);
            return entry != null ? entry.Options() : null;
        }

        /// <summary>A record laid out by ValuesIndex; null for an unknown key.</summary>
        public static string[] Values(string key)
        {
            ISyncedEntry entry = Find(key);
            if (entry == null) return null;
            var record = new string[ValuesIndex.Length];
            record[ValuesIndex.Local] = entry.Serialize();
            record[ValuesIndex.ServerDefault] = _synced.ServerText(entry);
            record[ValuesIndex.WorldOverride] = entry.OverrideText;
            record[ValuesIndex.Effective] = entry.EffectiveText();
            // A world override always wins. Otherwise the server default applies during an active
            // session, either once server values have arrived or on the server itself; anything
            // else is local. For example, a client whose handshake succeeded but that has no
            // server values yet still reads Local.
            ValueSource source = entry.HasOverride ? ValueSource.World
                : VersionHandshake.SessionActive && (_synced.HasServerValues || ZNet.instance.IsServer()) ? ValueSource.ServerDefault
                : ValueSource.Local;
            record[ValuesIndex.Source] = source.ToString();
            return record;
        }

        /// <summary>
        /// True whenever a ZNet exists, even in a solo world.
        /// </summary>
        public static bool Connected { get { return ZNet.instance != null; } }

        public static string Role
        {
            get
            {
                ZNet net = ZNet.instance;
                if (net == null) return RoleNames.None;
                if (!net.IsServer()) return RoleNames.Client;
                if (net.IsDedicated()) return RoleNames.Dedicated;
                // A server is Host as soon as one peer is ready and Solo otherwise, so the role
                // can change as players join and leave.
                foreach (ZNetPeer peer in net.GetPeers())
                    if (peer.IsReady()) return RoleNames.Host;
                return RoleNames.Solo;
            }
        }

        public static string World { get { return ZNet.instance != null ? ZNet.instance.GetWorldName() : ""; } }

        public static bool CanChangeServer
        {
            // Reports only what this peer may ask; the server checks admin rights again in Change.
            get { return ZNet.instance != null && (ZNet.instance.IsServer() || VersionHandshake.IsAdmin); }
        }

        /// <summary>
        /// Asks the server to change an entry: scope is a SetScope name (World, Server or
        /// ClearWorld), text the new value (not needed for ClearWorld). The answer comes as a
        /// Result. Returns the request's counter, which the Result carries.
        /// </summary>
        public static int Request(string key, string scope, string text)
        {
            int counter = ++_requests;
            SetScope parsed;
            // TryParse also accepts numbers such as "7", so IsDefined turns away numbers that name
            // no scope. Names match case-insensitively, so "world" is World.
            if (!Enum.TryParse(scope, true, out parsed) || !Enum.IsDefined(typeof(SetScope), parsed))
                Result(counter, key, scope, false, "There is no scope '" + scope + "'. It is World, Server or ClearWorld.");
            else if (ZRoutedRpc.instance == null)
                Result(counter, key, scope, false, "Not in a world.");
            else
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(counter);
                pkg.Write(key ?? "");
                pkg.Write((int)parsed);
                pkg.Write(text ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(_mod.RpcName(RequestRpc), pkg);
            }
            return counter;
        }

        internal static void NoteChanged()
        {
            ChangeCounter++;
            if (OnChanged != null) OnChanged();
        }

        internal static void Register()
        {
            // ZRoutedRpc.instance must already exist here; there is no null check.
            ZRoutedRpc.instance.Register<ZPackage>(_mod.RpcName(RequestRpc), RPC_Request);
            ZRoutedRpc.instance.Register<ZPackage>(_mod.RpcName(ResultRpc), RPC_Result);
        }

        private static ISyncedEntry Find(string key)
        {
            return _synced != null && key != null ? _synced.Find(key) : null;
        }

        // ── Server: a change request ───────────────────────────────────────

        private static void RPC_Request(long sender, ZPackage pkg)
        {
            // Only the server acts on a request; anywhere else it is dropped without an answer.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            int counter = pkg.ReadInt();
            string key = pkg.ReadString();
            int rawScope = pkg.ReadInt();
            string text = pkg.ReadString();
            // The raw int is cast without a check, so an unknown number reaches Change and is
            // refused there as "There is no scope N."
            SetScope scope = (SetScope)rawScope;
            string message;
            bool applied = Change(sender, key, scope, text, out message);
            Log.Info((applied ? "Changed: " : "Refused a change: ") + message);

            ZPackage reply = new ZPackage();
            reply.Write(counter);
            reply.Write(key);
            reply.Write(scope.ToString());
            reply.Write(applied);
            reply.Write(message);
            // The answer goes back to the sender alone.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, _mod.RpcName(ResultRpc), reply);
        }

        private static bool Change(long sender, string key, SetScope scope, string text, out string message)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // The server itself (its own uid) is always allowed; anyone else must be a connected
            // peer whose host name ZNet counts as admin.
            if (sender != ZNet.GetUID() && (peer == null || !ZNet.instance.IsAdmin(peer.GetHostName())))
            {
                message = "Only the host or an admin can change " + key + ".";
                return false;
            }
            ISyncedEntry entry = Find(key);
            if (entry == null)
            {
                message = "There is no setting " + key + ".";
                return false;
            }
            string world = ZNet.instance.GetWorldName();
            // Clearing needs no text, so it skips validation and always succeeds for a known key.
            if (scope == SetScope.ClearWorld)
            {
                _synced.SetWorldOverride(world, entry, null);
                message = key + " has no override in " + world + " now. It is " + entry.EffectiveText() + ".";
                return true;
            }
            string canonical;
            // Validate returns null when the text is good and hands back its canonical form, which
            // is what gets stored and echoed.
            message = entry.Validate(text, out canonical);
            if (message != null) return false;
            if (scope == SetScope.World)
            {
                _synced.SetWorldOverride(world, entry, canonical);
                message = key + " is " + canonical + " in " + world + ".";
                return true;
            }
            if (scope == SetScope.Server)
            {
                // Changes the server's own config value rather than this world's override.
                entry.SetFileValue(canonical);
                message = key + " is " + canonical + " in the server's config.";
                return true;
            }
            message = "There is no scope " + (int)scope + ".";
            return false;
        }

        // ── The requester: the answer ──────────────────────────────────────

        private static void RPC_Result(long sender, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            // Only the server answers.
            ZNetPeer from = net.GetPeer(sender);
            // On the server, only answers from itself count. On a client, the sender must be the
            // peer marked as the server.
            if (net.IsServer() ? sender != ZNet.GetUID() : from == null || !from.m_server) return;
            int counter = pkg.ReadInt();
            string key = pkg.ReadString();
            string scope = pkg.ReadString();
            bool applied = pkg.ReadBool();
            Result(counter, key, scope, applied, pkg.ReadString());
        }

        private static void Result(int counter, string key, string scope, bool applied, string message)
        {
            var record = new string[ResultIndex.Length];
            record[ResultIndex.Counter] = counter.ToString();
            record[ResultIndex.Key] = key ?? "";
            record[ResultIndex.Scope] = scope ?? "";
            record[ResultIndex.Status] = applied ? "applied" : "refused";
            record[ResultIndex.Message] = message;
            // LastResult is set before the callback, so a handler that reads it sees this same
            // record.
            LastResult = record;
            // The fields are passed by position, which relies on ResultIndex numbering them 0 to
            // 4.
            if (OnResult != null) OnResult(record[0], record[1], record[2], record[3], record[4]);
        }
    }
}
