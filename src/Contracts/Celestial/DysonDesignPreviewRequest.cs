/*
 * Requests a preview of Dyson design steps, optionally guarded by an expected design state hash.
 */
namespace Norretro.Contracts.Celestial
{
    using System.Collections.Generic;

    public sealed class DysonDesignPreviewRequest
    {
        public string? ExpectedDesignStateHash { get; set; }
        public List<DysonDesignPreviewStep>? Steps { get; set; }
    }
}
