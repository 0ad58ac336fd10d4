using System;

namespace SolraZo.Core
{
    /// <summary>
    /// Pure decision of which plan a model needs. No Revit references.
    /// </summary>
    public static class PlanCheck
    {
        /// <summary>
        /// Checks run in a fixed order: size first, then linked models, then parts, and only the
        /// first limit hit is reported. Returns null when the model fits the plan.
        /// </summary>
        public static PlanLimitHit Check(PlanLimits plan, double footprintM, double heightM, bool linked, bool needsParts)
        {
            // The 1e-6 tolerance keeps a model exactly at the limit, give or take rounding, from
            // counting as too large.
            if (footprintM > plan.FootprintM + 1e-6 || heightM > plan.HeightM + 1e-6)
            {
                PlanLimits fits = Fitting(footprintM, heightM);
                // When both size limits are exceeded, only the footprint is named in the message.
                string offending = footprintM > plan.FootprintM + 1e-6
                    ? $"{footprintM:0.#} m across"
                    : $"{heightM:0.#} m tall";
                // The suggested plan is the smallest one that fits this size, not necessarily the
                // next plan up.
                string upgrade = fits.Unlimited
                    ? "Upgrade to " + fits.Name + " (no size limit) at modelshop.example/pricing"
                    : $"Upgrade to {fits.Name} (up to {fits.FootprintM:0} m across and {fits.HeightM:0} m tall) at modelshop.example/pricing";
                return new PlanLimitHit(
                    "This model is larger than your plan allows",
                    $"The model is {offending}. {plan.Name} saves models up to "
                    + $"{plan.FootprintM:0} m across and {plan.HeightM:0} m tall. "
                    + upgrade + ", or reduce the scope (choose Building only, or hide parts of the site in the view).");
            }

            if (linked && !plan.Links)
                return new PlanLimitHit(
                    "Linked models are a Studio feature",
                    "This scope includes linked Revit models. Choose \"Building\" or \"Building + site\" to save on "
                    + plan.Name + ". Upgrade to Studio at modelshop.example/pricing to include linked models.");

            if (needsParts && !plan.Parts)
                return new PlanLimitHit(
                    "Splitting into parts is a Studio feature",
                    "The model does not fit your printer bed in one piece. Choose \"Best fit\" or a smaller scale so it prints as one part. "
                    + "Upgrade to Studio at modelshop.example/pricing to split it into parts.");

            return null;
        }

        /// <summary>
        /// The plan a save goes out under: the licence's own plan while it may save, the Free plan
        /// otherwise (signed out, expired, or a plan this build does not know), which is the plan the
        /// Free plan's one export is checked against.
        /// </summary>
        public static PlanLimits Limits(LicenseStatus licence)
        {
            if (!licence.CanSave) return PlanLimits.Free;
            return licence.Plan switch
            {
                "Studio" => PlanLimits.Studio,
                "Pro" => PlanLimits.Pro,
                _ => PlanLimits.Free,
            };
        }

        /// <summary>True when a fetch key asks for the linked-model scope.</summary>
        public static bool IsLinkedKey(string key)
        {
            // A linked key has exactly three colon-separated fields with a non-empty middle one,
            // e.g. "a:b:c" is linked but "a::c" and "a:b" are not.
            string[] parts = key.Split(':');
            return parts.Length == 3 && parts[1].Length > 0;
        }

        private static PlanLimits Fitting(double footprintM, double heightM)
        {
            // Pro is offered only when both footprint and height fit Pro; otherwise Studio is
            // offered.
            if (footprintM <= PlanLimits.Pro.FootprintM && heightM <= PlanLimits.Pro.HeightM)
                return PlanLimits.Pro;
            return PlanLimits.Studio;
        }
    }
}
