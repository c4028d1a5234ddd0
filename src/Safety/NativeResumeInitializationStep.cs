/*
 * Initialization step outcome; Pending comes first, so it is the default value.
 */
namespace Norretro.Bridge.Core.Safety
{
    public enum NativeResumeInitializationStep
    {
        Pending,
        Ready,
        Rejected
    }
}
