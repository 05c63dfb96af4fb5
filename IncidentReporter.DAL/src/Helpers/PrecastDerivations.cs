/*
 * Pure calculations for precast elements: a full id by concatenation, a tonnage from volume, and a
 * stage name taken from the latest milestone date present.
 */
using System;

namespace IncidentReporter.DAL.Helpers
{
    /// <summary>
    /// Derived values for the precast execution panel cascade.
    /// </summary>
    public static class PrecastDerivations
    {
        private const decimal TonnagePerCubicMetre = 2.5M;

        public static string DeriveFullId(string sdId, string uniqueId)
        {
            // A null part counts as empty and no separator is added, so SD1 and 045 give SD1045.
            return (sdId ?? string.Empty) + (uniqueId ?? string.Empty);
        }

        public static decimal? DeriveTonnage(decimal? volM3)
        {
            // Uses 2.5 tonnes per cubic metre, so 4.2 gives 10.5. A null volume stays null.
            return volM3.HasValue ? volM3.Value * TonnagePerCubicMetre : (decimal?)null;
        }

        public static string ComputeStage(DateTime? castedDate, DateTime? dispatchDate, DateTime? erectionDate)
        {
            // Dates are checked from the latest milestone back, so an erection date gives erected
            // even when the cast and dispatch dates are missing.
            if (erectionDate.HasValue)
            {
                return "erected";
            }

            if (dispatchDate.HasValue)
            {
                return "dispatched";
            }

            if (castedDate.HasValue)
            {
                return "cast";
            }

            return "planned";
        }
    }
}
