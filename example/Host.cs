/*
 * Plays the loader and the game around the plug-in from a script of text commands. The constructor
 * resets the static state of Time, ZInput, GUI and the character list, and builds two altars and,
 * unless dedicated, a local player. It then finds and makes the plug-in class by reflection, calls
 * its Awake and Start, wakes ZNet as server, and hooks the config api's callbacks. Do runs one
 * command and then always one Frame, even when the command threw. Frame moves the shared clock,
 * hands queued keys to Update and OnGUI, and lets Watch print what changed since the last
 * snapshot. RemoteGame objects play the other players, looked up by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using UnityEngine;
using PeldeBex.BossVote;
using PeldeBex.Core;

namespace PeldeBex.Example
{
    /// <summary>
    /// Plays the loader and the game around the plug-in: a world with the local player Alice, an
    /// altar that takes an item and one with item stands, the plug-in loaded as the loader loads
    /// it, ZNet started, and frames (Update, then OnGUI) on a clock that advances 0.1 s a frame.
    /// Each command runs one frame after it. What changes in the world is printed.
    /// </summary>
    internal sealed class Host
    {
        public const float FrameSeconds = 0.1f;
        public const string Offering = "$item_hornbone";

        private readonly BaseUnityPlugin _plugin;
        private readonly ZNet _net;
        private readonly Player _me;
        private readonly OfferingBowl _itemAltar;
        private readonly OfferingBowl _standAltar;
        /// <summary>
        /// Names match case-insensitively, so "leave bob" finds the game that "join Bob" made;
        /// joining twice under one name replaces the older entry.
        /// </summary>
        private readonly Dictionary<string, RemoteGame> _remotes = new Dictionary<string, RemoteGame>(StringComparer.OrdinalIgnoreCase);
        private readonly List<KeyCode> _keys = new List<KeyCode>();
        private readonly Type _api;
        /// <summary>
        /// Watch's last snapshot. The global key and character counts act as high-water marks, so
        /// only entries appended since the last frame get printed.
        /// </summary>
        private int _offerings, _stands, _globalKeys, _bosses;

        public Host(string configFolder, bool dedicated)
        {
            Paths.ConfigPath = configFolder;
            // These are static, so they are reset here; otherwise keys, drawn text or characters
            // left by an earlier Host in the same process would carry into this one.
            Time.unscaledTime = 0f;
            Application.isBatchMode = dedicated;
            // A dedicated run looks headless: batch mode and a Null graphics device. A hosted run
            // gets a real device type.
            SystemInfo.graphicsDeviceType = dedicated ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
            ZInput.m_keysDown.Clear();
            GUI.Drawn.Clear();
            Character.GetAllCharacters().Clear();

            // The world.
            ZDOMan.instance = new ZDOMan(1L);
            ZoneSystem.instance = new ZoneSystem();
            Localization.instance = new Localization();
            Localization.instance.AddWord("enemy_stagwarden", "the Stagwarden");
            Localization.instance.AddWord("enemy_mossmatron", "the Moss Matron");
            // A dedicated server has no HUD, so the instance stays null there.
            MessageHud.instance = dedicated ? null : new MessageHud();
            _itemAltar = Altar("Horn altar", new Vector3(0f, 0f, 0f), "Stagwarden", "$enemy_stagwarden", "stagwarden_called");
            _itemAltar.m_bossItem = new GameObject("HornBone").AddComponent<ItemDrop>();
            _itemAltar.m_bossItem.m_itemData.m_shared.m_name = Offering;
            // m_bossItems is how many of the offering one use takes. With the six given to Alice
            // below, that is enough for three offerings.
            _itemAltar.m_bossItems = 2;
            _standAltar = Altar("Moss altar", new Vector3(3f, 0f, 0f), "MossMatron", "$enemy_mossmatron", "mossmatron_called");
            _standAltar.m_useItemStands = true;
            // Watch counts every non-empty name in this array as a filled stand, so both stands
            // start out filled.
            _standAltar.m_itemStands = new[] { "$item_moss_crown", "$item_ember_eye" };
            if (!dedicated)
            {
                _me = new GameObject("Player").AddComponent<Player>();
                _me.m_playerName = "Alice";
                _me.GetInventory().AddItem(Offering, 6);
            }
            // Stays null on a dedicated server; Offer checks for that before touching the player.
            Player.m_localPlayer = _me;

            // The loader: the plug-in class of the plug-in's assembly, made, then Awake and Start.
            Assembly assembly = typeof(Plugin).Assembly;
            // Every concrete type deriving from BaseUnityPlugin and carrying BepInPlugin is made.
            // If there are several, the last one found is the one kept.
            foreach (Type type in assembly.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                    _plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
            // Awake, then Start, as Unity calls them. Call also finds private methods, so these
            // may be private.
            Call(_plugin, "Awake");
            Call(_plugin, "Start");

            // The game: ZNet wakes up as the server.
            _net = new GameObject("ZNet").AddComponent<ZNet>();
            _net.m_dedicated = dedicated;
            _net.m_worldName = "Meadowfold";
            _net.m_playerName = dedicated ? "" : "Alice";
            // The local character gets its own ZDO, so ZNet has an id for it, as the remote games
            // have for theirs.
            if (_me != null) _net.m_characterID = ZDOMan.instance.CreateNewZDO(_me.transform.position).m_uid;
            // ZNet wakes only after the plug-in's Awake and Start. Whatever the plug-in set up for
            // ZNet's start is therefore already in place.
            Call(_net, "Awake");

            // ConfigApi is internal, so it is reached by its name, and its callbacks are set as
            // fields, the way another plug-in would.
            _api = assembly.GetType("PeldeBex.Core.ConfigApi");
            _api.GetField(ConfigApiNames.OnResult).SetValue(null, new Action<string, string, string, string, string>(
                (counter, key, scope, status, message) => Say("Result " + counter + ": " + status + ". " + message)));
            _api.GetField(ConfigApiNames.OnChanged).SetValue(null, new Action(
                () => Say("Synced values changed (change " + ApiGet(ConfigApiNames.ChangeCounter) + ").")));
            // Takes the starting offering and stand counts without printing them. Global keys and
            // characters already present are still printed, because that part of Watch ignores the
            // flag.
            Watch(false);
            // The game's first frame comes before anyone can type a command.
            Frame();
        }

        public static void Say(string text) { Console.Out.WriteLine(text); }

        /// <summary>One command, then one frame.</summary>
        public void Do(string line)
        {
            // An empty line gives no words; the w[0] in Command then throws, and the message is
            // printed like any other failure.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                Command(words);
            }
            catch (Exception ex)
            {
                Say("Command failed: " + ex.Message);
            }
            // Runs whether or not the command failed, so every line costs exactly one frame of
            // game time.
            Frame();
        }

        private void Command(string[] w)
        {
            switch (w[0])
            {
                // join NAME X Z [VERSION]. Without a version, the build's own version is used; the
                // word "none" sends no version at all.
                case "join": Join(w[1], Float(w[2]), Float(w[3]), w.Length > 4 ? w[4] : BuildInfo.Version); break;
                // Remote throws for a name that never joined, so nothing is removed in that case.
                case "leave": Remote(w[1]).Leave(); _remotes.Remove(w[1]); break;
                case "move": Move(w[1], Float(w[2]), Float(w[3])); break;
                case "offer": Offer(w.Length > 1 && w[1] == "stands"); break;
                // The remote always asks at the item altar. The server it targets is this game's
                // own uid, since this game is the server.
                case "request": Remote(w[1]).Request(_itemAltar, ZNet.GetUID()); break;
                // Any word other than "ready" counts as not ready.
                case "answer": Remote(w[1]).Answer(w[2] == "ready", ZNet.GetUID()); break;
                // Key names are parsed case-insensitively and stay queued until the next frame,
                // which the Do after this command runs.
                case "key": _keys.Add((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); break;
                // The half-frame margin absorbs float drift. For wait 1, t runs 0, 0.1 … 0.9, so
                // 10 frames, and Do adds one more. Without the margin, ten sums of 0.1f can stay
                // just under 1 and give an eleventh.
                case "wait": for (float t = 0f; t < Float(w[1]) - FrameSeconds / 2f; t += FrameSeconds) Frame(); break;
                // GUI.Drawn holds only what the last OnGUI drew, because Frame clears it just
                // before each OnGUI.
                case "screen": Say(GUI.Drawn.Count == 0 ? "Screen: no card." : "Screen:\n" + string.Join("\n", GUI.Drawn).Trim()); break;
                // Closes the world the way Unity would by destroying ZNet. The Host can still be
                // used afterwards.
                case "end": Call(_net, "OnDestroy"); Say("The world ended."); break;
                case "cfg": Cfg(w); break;
                default: Say("Unknown command: " + w[0]); break;
            }
        }

        private void Frame()
        {
            // The clock moves before Update, so the plug-in sees each frame at a new time, 0.1 s
            // after the last.
            Time.unscaledTime += FrameSeconds;
            // Keys queued by "key" commands are down only during this frame's Update and OnGUI;
            // the clear after OnGUI lifts them again.
            ZInput.m_keysDown.Clear();
            foreach (KeyCode key in _keys) ZInput.m_keysDown.Add(key);
            _keys.Clear();
            Call(_plugin, "Update");
            // Cleared before OnGUI, so the screen command shows this frame's drawing alone.
            GUI.Drawn.Clear();
            Call(_plugin, "OnGUI");
            ZInput.m_keysDown.Clear();
            Watch(true);
        }

        // ── The world ──────────────────────────────────────────────────────

        private static OfferingBowl Altar(string name, Vector3 position, string boss, string token, string globalKey)
        {
            OfferingBowl bowl = new GameObject(name).AddComponent<OfferingBowl>();
            bowl.transform.position = position;
            bowl.m_nview = bowl.gameObject.AddComponent<ZNetView>();
            bowl.m_nview.m_zdo = ZDOMan.instance.CreateNewZDO(position);
            bowl.m_bossPrefab = new GameObject(boss);
            bowl.m_bossPrefab.AddComponent<Character>().m_name = token;
            bowl.m_setGlobalKey = globalKey;
            return bowl;
        }

        private void Join(string name, float x, float z, string version)
        {
            var remote = new RemoteGame(name, new Vector3(x, 0f, z));
            _remotes[name] = remote;
            Say(remote.Connect(_net, version == "none" ? null : version)
                ? name + " joined." : name + " was not let in.");
        }

        private void Move(string name, float x, float z)
        {
            if (name == "me") _me.transform.position = new Vector3(x, 0f, z);
            else Remote(name).Move(new Vector3(x, 0f, z));
        }

        private void Offer(bool stands)
        {
            if (_me == null) { Say("There is no local player."); return; }
            if (stands) _standAltar.Interact(_me, false, false);
            else _itemAltar.UseItem(_me, _me.GetInventory().GetItem(Offering));
        }

        private RemoteGame Remote(string name)
        {
            RemoteGame remote;
            if (!_remotes.TryGetValue(name, out remote)) throw new ArgumentException(name + " has not joined.");
            return remote;
        }

        /// <summary>Prints each change in the offering count, the filled stands, the world's global
        /// keys and the bosses.</summary>
        private void Watch(bool print)
        {
            // On a dedicated server there is no inventory, so the count is 0.
            int offerings = _me != null ? _me.GetInventory().CountItems(Offering) : 0;
            int stands = 0;
            foreach (string item in _standAltar.m_itemStands) if (!string.IsNullOrEmpty(item)) stands++;
            if (print && offerings != _offerings) Say("Offerings: " + _offerings + " -> " + offerings);
            if (print && stands != _stands) Say("Filled stands: " + _stands + " -> " + stands);
            List<string> keys = ZoneSystem.instance.m_globalKeys;
            for (int i = _globalKeys; i < keys.Count; i++) Say("Global key set: " + keys[i]);
            List<Character> all = Character.GetAllCharacters();
            // Any character added to the list counts as a spawned boss, whatever made it.
            for (int i = _bosses; i < all.Count; i++)
                Say("Boss spawned: " + Localization.instance.Localize(all[i].m_name) + " at " + all[i].transform.position);
            _offerings = offerings;
            _stands = stands;
            _globalKeys = keys.Count;
            _bosses = all.Count;
        }

        // ── The config api, by reflection, as a settings screen calls it ───

        private void Cfg(string[] w)
        {
            switch (w[1])
            {
                case "keys":
                    Say("Keys: " + string.Join(", ", (string[])ApiGet(ConfigApiNames.Keys)));
                    break;
                case "describe": Record(typeof(DescribeIndex), ApiCall(ConfigApiNames.Describe, w[2])); break;
                case "options":
                    // A null result, for an unknown key, prints as an empty list.
                    Say("Options: " + string.Join(", ", (string[])ApiCall(ConfigApiNames.Options, w[2]) ?? new string[0]));
                    break;
                case "values": Record(typeof(ValuesIndex), ApiCall(ConfigApiNames.Values, w[2])); break;
                case "role":
                    foreach (string name in new[] { ConfigApiNames.ApiVersion, ConfigApiNames.Guid, ConfigApiNames.Name,
                        ConfigApiNames.ModVersion, ConfigApiNames.Active, ConfigApiNames.Connected, ConfigApiNames.Role,
                        ConfigApiNames.World, ConfigApiNames.CanChangeServer, ConfigApiNames.ChangeCounter })
                        Say(name + ": " + ApiGet(name));
                    break;
                case "set":
                    // The syntax is "cfg set SCOPE KEY [TEXT]": the words are reordered into
                    // Request(key, scope, text), and a missing text is sent as "".
                    ApiCall(ConfigApiNames.Request, w[3], w[2], w.Length > 4 ? w[4] : "");
                    break;
                default: Say("Unknown cfg command: " + w[1]); break;
            }
        }

        private object ApiGet(string name)
        {
            PropertyInfo property = _api.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            return property.GetValue(null);
        }

        private object ApiCall(string name, params object[] args)
        {
            // Reflection needs exactly as many arguments as the method has parameters; the params
            // array is passed through as is.
            return _api.GetMethod(name, BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
        }

        /// <summary>Each slot of a record by the name of its index.</summary>
        private static void Record(Type index, object value)
        {
            string[] record = (string[])value;
            if (record == null) { Say("No such key."); return; }
            // Each public constant of the index type names a slot, and its value is the position
            // in the record. Length is the record's size, not a slot, so it is skipped.
            foreach (FieldInfo slot in index.GetFields(BindingFlags.Public | BindingFlags.Static))
                if (slot.Name != "Length") Say(slot.Name + ": " + record[(int)slot.GetRawConstantValue()]);
        }

        internal static void Call(object target, string method)
        {
            // NonPublic lets this reach private Unity messages such as Awake. A method that is not
            // there makes GetMethod return null, and the Invoke then throws.
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(target, null);
        }

        private static float Float(string text)
        {
            // Invariant culture, so "1.5" parses the same whatever the machine's locale.
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
