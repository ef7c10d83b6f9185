// Stand-in for the one member of HarmonyX (the Harmony that BepInEx ships as 0Harmony) that the engine reads
// and Lib.Harmony lacks: Patches.ILManipulators. Lib.Harmony registers no IL manipulators, so the list is
// always empty.
using System.Collections.ObjectModel;

namespace HarmonyLib
{
    public static class HarmonyXPatches
    {
        private static readonly ReadOnlyCollection<Patch> s_none = new ReadOnlyCollection<Patch>(new Patch[0]);

        extension(Patches patches)
        {
            public ReadOnlyCollection<Patch> ILManipulators => s_none;
        }
    }
}
