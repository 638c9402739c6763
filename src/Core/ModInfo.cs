namespace PeldeBex.Core
{
    /// <summary>A plug-in's identity, and the names it registers under.</summary>
    internal sealed class ModInfo
    {
        public string Guid { get; }
        public string Name { get; }
        public string Version { get; }

        public ModInfo(string guid, string name, string version)
        {
            Guid = guid;
            Name = name;
            Version = version;
        }

        /// <summary>An RPC name under the GUID, so it cannot meet another plug-in's.</summary>
        public string RpcName(string name)
        {
            return Guid + ".rpc." + name;
        }

        /// <summary>A Harmony id under the GUID, one for each patch group.</summary>
        public string HarmonyId(string group)
        {
            return Guid + ".harmony." + group;
        }
    }
}
