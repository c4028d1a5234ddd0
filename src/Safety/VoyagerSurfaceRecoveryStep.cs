namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Surface recovery outcome; Continue comes first, so it is the default value.
    /// </summary>
    public enum VoyagerSurfaceRecoveryStep
    {
        Continue,
        Complete,
        Rejected
    }
}
