/*
 * One reason a route is blocked, as a code and a message.
 */
namespace Norretro.Contracts.Celestial
{
    public sealed class VoyagerRouteBlocker
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}
