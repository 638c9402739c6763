using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using PeldeBex.BossVote;
using PeldeBex.Example;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PeldeBex.Tests
{
    /// <summary>The example's world in this process, started as the host starts it, with what
    /// it prints.</summary>
    internal sealed class World : IDisposable
    {
        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        public readonly string Config;
        public readonly Host Host;

        public World(bool dedicated = false, string config = null)
        {
            // One process holds every world: the patches and the cached screen check of the last go.
            new Harmony("tests").UnpatchAll();
            typeof(BossVoteControl).GetField("_headless", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Config = config ?? Directory.CreateTempSubdirectory("bossvote").FullName;
            Console.SetOut(_out);
            Host = new Host(Config, dedicated);
        }

        /// <summary>A world whose .cfg holds these lines before it starts.</summary>
        public static World With(string cfg, bool dedicated = false)
        {
            string folder = Directory.CreateTempSubdirectory("bossvote").FullName;
            File.WriteAllText(Path.Combine(folder, BuildInfo.Guid + ".cfg"), cfg);
            return new World(dedicated, folder);
        }

        public string CfgPath { get { return Path.Combine(Config, BuildInfo.Guid + ".cfg"); } }
        public string Output { get { return _out.ToString(); } }

        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Do(params string[] commands)
        {
            int start = _out.GetStringBuilder().Length;
            foreach (string command in commands) Host.Do(command);
            return Output.Substring(start);
        }

        public static int Count(string text, string part)
        {
            return (text.Length - text.Replace(part, "").Length) / part.Length;
        }

        public void Dispose()
        {
            Console.SetOut(_console);
        }
    }
}
