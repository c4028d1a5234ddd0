namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Move ground-gap outcome; Grounded comes first, so it is the default value.
    /// </summary>
    public enum VoyagerMoveGroundGapStep
    {
        Grounded,
        ContinueGap,
        Duplicate,
        Stop,
        Rejected
    }
}
