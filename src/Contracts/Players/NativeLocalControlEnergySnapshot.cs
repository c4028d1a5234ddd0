/*
 * Energy figures are nullable doubles, so an absent value stays distinct from zero. They sit
 * beside flags about cost inputs and independent debits and an optional Basis string, and nothing
 * here computes or checks them.
 */
namespace Norretro.Contracts.Players
{
    public sealed class NativeLocalControlEnergySnapshot
    {
        public string? Basis { get; set; }
        public bool CostInputsProved { get; set; }
        public bool IndependentDebitsBudgeted { get; set; }
        public bool IndependentDebitsExcluded { get; set; }
        public double? IndependentEnergyPerNativeTickUpperJoules { get; set; }
        public double? LaserRechargeEnergyPerNativeTickUpperJoules { get; set; }
        public double? PerNativeTickEnergyUpperJoules { get; set; }
        public double? ShieldRechargeEnergyPerNativeTickUpperJoules { get; set; }
    }
}
