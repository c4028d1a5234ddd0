namespace Norretro.Bridge.Core.Safety
{
    public enum VoyagerWarpPathEnvelope
    {
        Clear
    }
}
