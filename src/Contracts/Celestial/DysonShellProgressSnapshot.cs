/*
 * Reports one shell's id and its cell points.
 */
namespace Norretro.Contracts.Celestial
{
    public sealed class DysonShellProgressSnapshot
    {
        public int CellPoints { get; set; }
        public int ShellId { get; set; }
    }
}
