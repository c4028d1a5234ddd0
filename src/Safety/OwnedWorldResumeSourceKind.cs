/*
 * Resume source kind. None comes first, so it is the default value.
 */
namespace Norretro.Bridge.Core.Safety
{
    public enum OwnedWorldResumeSourceKind
    {
        None,
        LastExit,
        OwnedPrimary
    }
}
