using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;

namespace PeldeBex.Core
{
    /// <summary>
    /// The entries that every peer takes from the server, with the server's world overrides,
    /// which are kept for each world in a file beside the .cfg.
    /// </summary>
    internal sealed class SyncedConfig
    {
        private readonly ConfigFile _file;
        private readonly List<ISyncedEntry> _entries = new List<ISyncedEntry>();
        // What the server last sent, by key: its file value.
        private readonly Dictionary<string, string> _serverTexts = new Dictionary<string, string>();
        private readonly string _worldsPath;
        // World overrides, world by world: world, key, value.
        private readonly List<string[]> _worldOverrides = new List<string[]>();
        private string _lastState;

        public SyncedConfig(ModInfo mod, ConfigFile file)
        {
            _file = file;
            _worldsPath = Path.ChangeExtension(file.ConfigFilePath, ".worlds.cfg");
            if (File.Exists(_worldsPath))
            {
                foreach (string line in File.ReadAllLines(_worldsPath))
                {
                    string[] fields = line.Split('\t');
                    if (fields.Length == 3) _worldOverrides.Add(fields);
                }
            }
            ConfigApi.Attach(mod, this);
        }

        public IList<ISyncedEntry> Entries { get { return _entries; } }

        /// <summary>Binds the entry in the .cfg under section and key; its key here is
        /// "Section.Key".</summary>
        public SyncedEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new SyncedEntry<T>(_file.Bind(section, key, defaultValue, description),
                section + "." + key, defaultValue, description);
            _entries.Add(entry);
            return entry;
        }

        public ISyncedEntry Find(string key)
        {
            foreach (ISyncedEntry entry in _entries)
                if (entry.Key == key) return entry;
            return null;
        }

        /// <summary>The server's file value of an entry: what the server sent, or this machine's
        /// own where it is the server or has heard nothing.</summary>
        public string ServerText(ISyncedEntry entry)
        {
            string text;
            return _serverTexts.TryGetValue(entry.Key, out text) ? text : entry.Serialize();
        }

        public bool HasServerValues { get { return _serverTexts.Count > 0; } }

        /// <summary>
        /// Every frame. When a value changed, however it changed, the change is counted and told,
        /// and a server sends its values again to every validated client.
        /// </summary>
        public void Tick(float time)
        {
            var state = new StringBuilder();
            foreach (ISyncedEntry entry in _entries)
                state.Append(entry.Key).Append('=').Append(entry.EffectiveText()).Append('|')
                    .Append(entry.Serialize()).Append('|').Append(entry.OverrideText).Append('\n');
            string now = state.ToString();
            if (now == _lastState) return;
            bool first = _lastState == null;
            _lastState = now;
            if (first) return;
            ConfigApi.NoteChanged();
            if (ZNet.instance != null && ZNet.instance.IsServer()) VersionHandshake.SendValues();
        }

        // ── The values on the wire ─────────────────────────────────────────

        /// <summary>Each entry's key, file value and world override, then whether the receiver
        /// is an admin.</summary>
        public ZPackage Write(bool admin)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(_entries.Count);
            foreach (ISyncedEntry entry in _entries)
            {
                pkg.Write(entry.Key);
                pkg.Write(entry.Serialize());
                pkg.Write(entry.HasOverride);
                pkg.Write(entry.OverrideText);
            }
            pkg.Write(admin);
            return pkg;
        }

        /// <summary>Takes the server's values. A value that is not one of its entry's is left out
        /// and the entry keeps what it had.</summary>
        public bool Apply(ZPackage pkg)
        {
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                string text = pkg.ReadString();
                bool hasOverride = pkg.ReadBool();
                string overrideText = pkg.ReadString();
                ISyncedEntry entry = Find(key);
                if (entry == null) continue;
                try
                {
                    entry.SetServerValue(text);
                    entry.SetOverride(hasOverride ? overrideText : null);
                    _serverTexts[key] = text;
                }
                catch (Exception)
                {
                    Log.Warning("The server sent '" + text + "' for " + key + ", which is not a value of it. Kept " + entry.EffectiveText() + ".");
                }
            }
            return pkg.ReadBool();
        }

        /// <summary>The session is over: every entry goes back to this machine's file.</summary>
        public void EndSession()
        {
            foreach (ISyncedEntry entry in _entries) entry.Unlock();
            _serverTexts.Clear();
        }

        // ── World overrides (server) ───────────────────────────────────────

        /// <summary>Puts a world's stored overrides in force, and takes any others out.</summary>
        public void LoadWorld(string world)
        {
            foreach (ISyncedEntry entry in _entries) entry.SetOverride(StoredOverride(world, entry.Key));
        }

        /// <summary>Sets (or, with null, removes) a world's override, and keeps it for that world.</summary>
        public void SetWorldOverride(string world, ISyncedEntry entry, string textOrNull)
        {
            entry.SetOverride(textOrNull);
            _worldOverrides.RemoveAll(fields => fields[0] == world && fields[1] == entry.Key);
            if (textOrNull != null) _worldOverrides.Add(new[] { world, entry.Key, textOrNull });
            var lines = new List<string>();
            foreach (string[] fields in _worldOverrides) lines.Add(string.Join("\t", fields));
            File.WriteAllLines(_worldsPath, lines);
        }

        private string StoredOverride(string world, string key)
        {
            foreach (string[] fields in _worldOverrides)
                if (fields[0] == world && fields[1] == key) return fields[2];
            return null;
        }
    }
}
