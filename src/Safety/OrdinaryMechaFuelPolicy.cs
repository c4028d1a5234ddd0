namespace Norretro.Bridge.Core.Safety
{
    /// <summary>Accept only a positive heat operand for a positive fuel type that is native fuel.</summary>
    public static class OrdinaryMechaFuelPolicy
    {
        /// <summary>
        /// Zero heat or fuel type 0 is refused; all three conditions are required.
        /// </summary>
        public static bool IsAccepted(long heatValueJoules, int fuelType, bool nativeItemIsFuel)
            => heatValueJoules > 0 && fuelType > 0 && nativeItemIsFuel;
    }
}
