/*
 * Routes the plug-in's messages to one log source. Every call before Init is dropped silently, and
 * Debug lines also need debugOn to say yes at the moment of the call.
 */
using System;
using BepInEx.Logging;

namespace PeldeBex.Core
{
    /// <summary>The plug-in's log. Debug lines are written only while debugOn says so.</summary>
    internal static class Log
    {
        private static ManualLogSource _source;
        private static Func<bool> _debugOn;

        public static void Init(ManualLogSource source, Func<bool> debugOn)
        {
            _source = source;
            _debugOn = debugOn;
        }

        public static void Info(string text) { if (_source != null) _source.LogInfo(text); }
        public static void Warning(string text) { if (_source != null) _source.LogWarning(text); }
        public static void Error(string text) { if (_source != null) _source.LogError(text); }

        public static void Debug(string text)
        {
            // debugOn is asked on each call, so a setting changed while running takes effect for
            // the very next line.
            if (_source != null && _debugOn != null && _debugOn()) _source.LogDebug(text);
        }
    }
}
