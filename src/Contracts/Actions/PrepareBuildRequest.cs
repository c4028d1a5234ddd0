/*
 * Requests preparation of a build for one building item. It can name a source, destination, stack
 * target and resource node, give a preferred position and model, and set belt path mode, altitudes
 * and previews and an expected stack state hash.
 */
namespace Norretro.Contracts.Actions
{
    using Norretro.Contracts.Factory;

    public sealed class PrepareBuildRequest
    {
        public int? BeltEndAltitudeLevel { get; set; }
        public object? BeltEndpointPreview { get; set; }
        /// <summary>
        /// Unlike the other strings here, the belt path mode starts with a value, so an unset
        /// request still names a mode.
        /// </summary>
        public string BeltPathMode { get; set; } = "native_grid";
        public object? BeltRoutePreview { get; set; }
        public int? BeltStartAltitudeLevel { get; set; }
        public int BuildingItemId { get; set; }
        public int? DestinationObjectId { get; set; }
        public string? ExpectedStackStateHash { get; set; }
        public int InitialSorterFilterItemId { get; set; }
        public Vector3Snapshot? PathEnd { get; set; }
        public int? PreferredModelIndex { get; set; }
        public Vector3Snapshot? PreferredPosition { get; set; }
        public int? ResourceNodeId { get; set; }
        public int? SourceObjectId { get; set; }
        public int? StackOnObjectId { get; set; }
    }
}
