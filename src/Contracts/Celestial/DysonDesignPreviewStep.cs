/*
 * One preview step: a local id and an optional structure request.
 */
namespace Norretro.Contracts.Celestial
{
    public sealed class DysonDesignPreviewStep
    {
        public int LocalId { get; set; }
        public DysonStructureRequest? Structure { get; set; }
    }
}
