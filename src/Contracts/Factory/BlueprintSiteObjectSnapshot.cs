/*
 * One blueprint object by item id, optional native model index and integer parameters.
 */
namespace Norretro.Contracts.Factory
{
    using System.Collections.Generic;

    public sealed class BlueprintSiteObjectSnapshot
    {
        public int ItemId { get; set; }
        public int? NativeModelIndex { get; set; }
        public List<int> Parameters { get; set; }
    }
}
