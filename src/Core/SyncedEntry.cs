using System;
using BepInEx.Configuration;

namespace PeldeBex.Core
{
    /// <summary>
    /// A config entry that every peer takes from the server. Its file value is this machine's
    /// own; on a client the server's value is used over it, and a world override over both.
    /// </summary>
    internal sealed class SyncedEntry<T> : ISyncedEntry
    {
        private readonly ConfigEntry<T> _file;
        private readonly T _default;
        private bool _locked;
        private T _server;
        private bool _hasOverride;
        private T _override;

        public SyncedEntry(ConfigEntry<T> file, string key, T defaultValue, string description)
        {
            _file = file;
            _default = defaultValue;
            Key = key;
            Description = description ?? "";
        }

        public string Key { get; }
        public Type ValueType { get { return typeof(T); } }
        public string Description { get; }

        /// <summary>The value in force: the world override, else the server's, else the file's.</summary>
        public T Value
        {
            get { return _hasOverride ? _override : _locked ? _server : _file.Value; }
        }

        /// <summary>This machine's file value, as the text a server sends.</summary>
        public string Serialize() { return Text(_file.Value); }
        public string DefaultText { get { return Text(_default); } }
        public string EffectiveText() { return Text(Value); }
        public bool HasOverride { get { return _hasOverride; } }
        public string OverrideText { get { return _hasOverride ? Text(_override) : ""; } }

        /// <returns>Null when the text is a value of this entry, with its canonical form;
        /// otherwise why not.</returns>
        public string Validate(string text, out string canonical)
        {
            try
            {
                canonical = Text(Parse(text));
                return null;
            }
            catch (Exception)
            {
                canonical = null;
                return Key + " does not take '" + text + "'. It takes " + Kind() + ".";
            }
        }

        /// <summary>The server's value, used over the file's until Unlock.</summary>
        public void SetServerValue(string text)
        {
            _server = Parse(text);
            _locked = true;
        }

        /// <summary>Back to the file value: the server's value and any override are dropped.</summary>
        public void Unlock()
        {
            _locked = false;
            _hasOverride = false;
        }

        public void SetOverride(string textOrNull)
        {
            if (textOrNull == null) { _hasOverride = false; return; }
            _override = Parse(textOrNull);
            _hasOverride = true;
        }

        /// <summary>Writes a new value into the .cfg file.</summary>
        public void SetFileValue(string text) { _file.Value = Parse(text); }

        public string[] Describe()
        {
            var record = new string[DescribeIndex.Length];
            record[DescribeIndex.TypeName] = typeof(T).Name;
            record[DescribeIndex.Default] = DefaultText;
            record[DescribeIndex.Description] = Description;
            record[DescribeIndex.Acceptable] = string.Join(", ", Options());
            record[DescribeIndex.Min] = "";
            record[DescribeIndex.Max] = "";
            return record;
        }

        /// <summary>The words this entry takes, when it takes only words.</summary>
        public string[] Options()
        {
            if (typeof(T).IsEnum) return Enum.GetNames(typeof(T));
            return typeof(T) == typeof(bool) ? new[] { "true", "false" } : new string[0];
        }

        private string Kind()
        {
            string[] options = Options();
            return options.Length > 0 ? "one of " + string.Join(", ", options) : "a " + typeof(T).Name;
        }

        private static T Parse(string text)
        {
            return (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
        }

        private static string Text(T value)
        {
            return TomlTypeConverter.ConvertToString(value, typeof(T));
        }
    }
}
