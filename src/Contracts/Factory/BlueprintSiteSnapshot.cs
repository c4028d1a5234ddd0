/*
 * Lists blueprint objects with whether a native check was performed and whether it passed; Objects
 * starts empty.
 */
namespace Norretro.Contracts.Factory
{
    using System.Collections.Generic;

    public sealed class BlueprintSiteSnapshot
    {
        public bool NativeCheckPassed { get; set; }
        public bool NativeCheckPerformed { get; set; }
        public List<BlueprintSiteObjectSnapshot> Objects { get; set; } = new();
    }
}
