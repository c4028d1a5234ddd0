namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Unknown is the default, so an envelope that was never observed is not clear.
    /// </summary>
    public enum VoyagerWarpPathEnvelope
    {
        Unknown,
        Clear
    }
}
