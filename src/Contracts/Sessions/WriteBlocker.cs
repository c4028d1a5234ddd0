/*
 * Code and message pair describing one write blocker.
 */
namespace Norretro.Contracts.Sessions
{
    public sealed class WriteBlocker
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}
