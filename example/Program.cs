using System;

namespace PeldeBex.Example
{
    /// <summary>
    /// Starts the host: dotnet run --project example [-- --dedicated] [--config DIR], then reads
    /// one command a line from standard input.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            bool dedicated = Array.IndexOf(args, "--dedicated") >= 0;
            int config = Array.IndexOf(args, "--config");
            string folder = config >= 0 && config + 1 < args.Length ? args[config + 1] : "BepInEx/config";

            Host host = new Host(folder, dedicated);
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.Out.WriteLine("> " + line);
                host.Do(line);
            }
            return 0;
        }
    }
}
