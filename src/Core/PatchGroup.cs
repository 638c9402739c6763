using System;
using HarmonyLib;

namespace PeldeBex.Core
{
    /// <summary>Patch classes applied together under one Harmony id. A group that fails to
    /// patch is taken out whole, so no half of it stays in.</summary>
    internal sealed class PatchGroup
    {
        public bool Applied { get; private set; }

        public static PatchGroup Apply(ModInfo mod, string name, Type[] classes)
        {
            var group = new PatchGroup();
            var harmony = new Harmony(mod.HarmonyId(name));
            try
            {
                foreach (Type patchClass in classes) harmony.CreateClassProcessor(patchClass).Patch();
                group.Applied = true;
            }
            catch (Exception ex)
            {
                harmony.UnpatchAll(harmony.Id);
                Log.Error("The " + name + " patches failed and were all taken out: " + ex);
            }
            return group;
        }
    }
}
