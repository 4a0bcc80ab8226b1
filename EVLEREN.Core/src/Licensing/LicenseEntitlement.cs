/*
 * Holds one license state: a flag, an expiry, descriptive texts and a case-insensitive,
 * duplicate-free feature list. A license counts only while the flag is set and the expiry lies in
 * the future. Feature checks go through that same test, so an expired entitlement grants no
 * features even if its list is filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVLEREN.Core.Licensing
{
    public sealed class LicenseEntitlement
    {
        public bool IsLicensed { get; set; }
        public string EditionName { get; set; }
        public string StatusText { get; set; }
        public string ProductName { get; set; }
        public string VariantName { get; set; }
        public DateTime ValidUntilUtc { get; set; }
        public DateTime LastValidatedUtc { get; set; }
        public string Source { get; set; }
        public List<string> LicensedFeatures { get; private set; }

        /// <summary>
        /// Defaults describe an unlicensed free edition; the MinValue expiry means the currency
        /// test fails until ValidUntilUtc is set.
        /// </summary>
        public LicenseEntitlement()
        {
            EditionName = "Free";
            StatusText = "Unlicensed";
            ProductName = string.Empty;
            VariantName = string.Empty;
            ValidUntilUtc = DateTime.MinValue;
            LastValidatedUtc = DateTime.MinValue;
            Source = string.Empty;
            LicensedFeatures = new List<string>();
        }

        public bool IsCurrentlyLicensed
        {
            get { return IsLicensed && ValidUntilUtc.ToUniversalTime() > DateTime.UtcNow; }
        }

        /// <summary>
        /// Comparison ignores case, and blank ids never match.
        /// </summary>
        public bool HasFeature(string featureId)
        {
            if (!IsCurrentlyLicensed)
                return false;

            if (string.IsNullOrWhiteSpace(featureId))
                return false;

            return LicensedFeatures.Any(f => string.Equals(f, featureId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Replaces the list: it clears first so null input leaves it empty, trims each id, drops
        /// blanks, and keeps the first spelling of case-insensitive duplicates, so "Foo" and "foo "
        /// become just "Foo".
        /// </summary>
        public void SetLicensedFeatures(IEnumerable<string> featureIds)
        {
            LicensedFeatures.Clear();

            if (featureIds == null)
                return;

            foreach (var raw in featureIds)
            {
                var id = (raw ?? string.Empty).Trim();
                if (id.Length == 0)
                    continue;

                if (!LicensedFeatures.Any(f => string.Equals(f, id, StringComparison.OrdinalIgnoreCase)))
                    LicensedFeatures.Add(id);
            }
        }

        /// <summary>
        /// Features and the product and variant texts stay empty, as in the constructor; a blank
        /// status becomes "Unlicensed" and a null source becomes empty.
        /// </summary>
        public static LicenseEntitlement CreateUnlicensed(string statusText, string source)
        {
            return new LicenseEntitlement
            {
                IsLicensed = false,
                EditionName = "Free",
                StatusText = string.IsNullOrWhiteSpace(statusText) ? "Unlicensed" : statusText.Trim(),
                Source = source ?? string.Empty,
                ValidUntilUtc = DateTime.MinValue,
                LastValidatedUtc = DateTime.MinValue
            };
        }
    }
}
