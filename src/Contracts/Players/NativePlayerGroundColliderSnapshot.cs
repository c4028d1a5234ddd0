/*
 * Has no members, so an instance can only mark that a value is present.
 */
namespace Norretro.Contracts.Players
{
    public sealed class NativePlayerGroundColliderSnapshot
    {
    }
}
