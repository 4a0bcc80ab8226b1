/*
 * Persists entitlements as a three-line UTF-8 file: a version header, a pipe-separated payload
 * whose text fields are Base64, and an HMAC-SHA256 signature of that payload. The HMAC key is
 * derived from the machine name, so a file only verifies on a machine with the same name. Save
 * builds and signs the payload and writes it to the first write path that accepts it. Load tries
 * the read paths in the same order and returns the first file that parses and verifies, or else an
 * unlicensed entitlement. Read and write errors are caught and reported as false or as an
 * unlicensed result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EVLEREN.Core.Licensing
{
    public static class LicenseEntitlementStore
    {
        /// <summary>
        /// The Version text must match both the header line and the first payload field exactly.
        /// </summary>
        private const string FileName = "license-entitlement-v1.dat";
        private const string Version = "EVLEREN_ENTITLEMENT_V1";

        /// <summary>
        /// Machine-wide application data comes first, then per-user local application data, each
        /// with fixed vendor and product subfolders, and finally the application base directory.
        /// </summary>
        public static string PreferredDirectory
        {
            get
            {
                try
                {
                    string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    if (!string.IsNullOrWhiteSpace(programData))
                        return Path.Combine(programData, "DorsaDex", "EVLEREN");
                }
                catch
                {
                }

                try
                {
                    string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    return Path.Combine(localAppData, "DorsaDex", "EVLEREN");
                }
                catch
                {
                    return AppDomain.CurrentDomain.BaseDirectory;
                }
            }
        }

        public static string PreferredPath
        {
            get { return Path.Combine(PreferredDirectory, FileName); }
        }

        /// <summary>
        /// Returns on the first path that reads successfully, even if that file holds an expired
        /// license; a later path is tried only when the earlier file is missing, unreadable or
        /// fails verification.
        /// </summary>
        public static LicenseEntitlement Load()
        {
            foreach (var path in GetReadPaths())
            {
                try
                {
                    if (!File.Exists(path))
                        continue;

                    LicenseEntitlement result;
                    if (TryRead(path, out result))
                        return result;
                }
                catch
                {
                }
            }

            return LicenseEntitlement.CreateUnlicensed("No shared entitlement found. Validate or refresh the license in the EVLEREN plugin.", PreferredPath);
        }

        /// <summary>
        /// A null entitlement is saved as unlicensed. Returns true after the first successful
        /// write, so the second path is written only if the first one fails.
        /// </summary>
        public static bool Save(LicenseEntitlement entitlement)
        {
            try
            {
                if (entitlement == null)
                    entitlement = LicenseEntitlement.CreateUnlicensed("Unlicensed", "plugin");

                string payload = BuildPayload(entitlement);
                string signature = Sign(payload);
                // Header, payload and signature each end with a newline; TryRead drops blank lines
                // and trims, so the line-ending style does not matter.
                string raw = Version + Environment.NewLine + payload + Environment.NewLine + signature + Environment.NewLine;

                foreach (var path in GetWritePaths())
                {
                    try
                    {
                        var dir = Path.GetDirectoryName(path);
                        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                            Directory.CreateDirectory(dir);

                        File.WriteAllText(path, raw, Encoding.UTF8);
                        return true;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// IsLicensed is stored only if the expiry is still in the future, while the edition and
        /// status defaults follow the isLicensed argument alone; a MinValue last-validated time is
        /// replaced by the current time. The LicenseFeature.AdvancedRoutingFeatures list is
        /// attached only when the stored flag is true.
        /// </summary>
        public static bool SaveFromPlugin(bool isLicensed, string editionName, string statusText, string productName, string variantName, DateTime validUntilUtc, DateTime lastValidatedUtc)
        {
            try
            {
                var entitlement = new LicenseEntitlement
                {
                    IsLicensed = isLicensed && validUntilUtc.ToUniversalTime() > DateTime.UtcNow,
                    EditionName = string.IsNullOrWhiteSpace(editionName) ? (isLicensed ? "Licensed" : "Free") : editionName.Trim(),
                    StatusText = string.IsNullOrWhiteSpace(statusText) ? (isLicensed ? "License active" : "Unlicensed") : statusText.Trim(),
                    ProductName = productName ?? string.Empty,
                    VariantName = variantName ?? string.Empty,
                    ValidUntilUtc = isLicensed ? validUntilUtc.ToUniversalTime() : DateTime.MinValue,
                    LastValidatedUtc = (lastValidatedUtc == DateTime.MinValue ? DateTime.UtcNow : lastValidatedUtc.ToUniversalTime()),
                    Source = "EVLEREN plugin"
                };

                if (entitlement.IsLicensed)
                    entitlement.SetLicensedFeatures(LicenseFeature.AdvancedRoutingFeatures);

                return Save(entitlement);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Yields the preferred path, then the per-user local path, with case-insensitive dedup so
        /// one file is not returned twice when the preferred directory has already fallen back to
        /// local application data. The iterator is lazy, so paths are computed when enumerated.
        /// </summary>
        private static IEnumerable<string> GetWritePaths()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var preferred = PreferredPath;
            if (!string.IsNullOrWhiteSpace(preferred) && seen.Add(preferred))
                yield return preferred;

            string local = string.Empty;
            try
            {
                local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorsaDex", "EVLEREN", FileName);
            }
            catch
            {
            }

            if (!string.IsNullOrWhiteSpace(local) && seen.Add(local))
                yield return local;
        }

        /// <summary>
        /// Same order and dedup as GetWritePaths, so Load reads first from the place Save writes to
        /// first.
        /// </summary>
        private static IEnumerable<string> GetReadPaths()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var preferred = PreferredPath;
            if (!string.IsNullOrWhiteSpace(preferred) && seen.Add(preferred))
                yield return preferred;

            string local = string.Empty;
            try
            {
                local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorsaDex", "EVLEREN", FileName);
            }
            catch
            {
            }

            if (!string.IsNullOrWhiteSpace(local) && seen.Add(local))
                yield return local;
        }

        private static bool TryRead(string path, out LicenseEntitlement entitlement)
        {
            entitlement = null;
            try
            {
                // Blank lines are dropped and the rest trimmed before header, payload and
                // signature are taken from the first three.
                string[] lines = File.ReadAllLines(path, Encoding.UTF8).Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim()).ToArray();
                if (lines.Length < 3)
                    return false;

                if (!string.Equals(lines[0], Version, StringComparison.Ordinal))
                    return false;

                string payload = lines[1];
                string signature = lines[2];
                // The signature covers the payload text exactly as read, so any edit to a field
                // invalidates the file.
                if (!Verify(payload, signature))
                    return false;

                var parts = payload.Split('|');
                // Ten fields: version, flag, expiry, last validation, then five Base64 texts and a
                // Base64 comma-joined feature list.
                if (parts.Length < 10)
                    return false;

                if (!string.Equals(parts[0], Version, StringComparison.Ordinal))
                    return false;

                bool isLicensed;
                // Parse failures are ignored: a bad flag becomes false and a bad date becomes
                // DateTime.MinValue, which fails the expiry test below.
                bool.TryParse(parts[1], out isLicensed);

                DateTime validUntil;
                DateTime.TryParse(parts[2], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out validUntil);

                DateTime lastValidated;
                DateTime.TryParse(parts[3], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out lastValidated);

                var result = new LicenseEntitlement
                {
                    IsLicensed = isLicensed,
                    ValidUntilUtc = validUntil.ToUniversalTime(),
                    LastValidatedUtc = lastValidated.ToUniversalTime(),
                    EditionName = Decode(parts[4]),
                    StatusText = Decode(parts[5]),
                    ProductName = Decode(parts[6]),
                    VariantName = Decode(parts[7]),
                    Source = Decode(parts[8])
                };

                var featureRaw = Decode(parts[9]);
                var features = featureRaw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim());
                result.SetLicensedFeatures(features);

                // An expired or unlicensed file still counts as read: the flag is forced false,
                // features are cleared, and a default status is used only when the stored one is
                // blank.
                if (!result.IsCurrentlyLicensed)
                {
                    result.IsLicensed = false;
                    result.SetLicensedFeatures(new string[0]);
                    if (string.IsNullOrWhiteSpace(result.StatusText))
                        result.StatusText = "Shared entitlement is missing or expired.";
                }

                entitlement = result;
                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Dates use the round-trip "o" format in UTC and the flag uses bool.ToString, matching the
        /// parsing in TryRead.
        /// </summary>
        private static string BuildPayload(LicenseEntitlement entitlement)
        {
            var features = entitlement.LicensedFeatures == null ? string.Empty : string.Join(",", entitlement.LicensedFeatures.ToArray());

            return string.Join("|", new[]
            {
                Version,
                entitlement.IsLicensed.ToString(),
                entitlement.ValidUntilUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                entitlement.LastValidatedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                Encode(entitlement.EditionName),
                Encode(entitlement.StatusText),
                Encode(entitlement.ProductName),
                Encode(entitlement.VariantName),
                Encode(entitlement.Source),
                Encode(features)
            });
        }

        /// <summary>
        /// Base64 keeps '|' and ',' inside texts from breaking the payload split; null encodes as
        /// an empty field.
        /// </summary>
        private static string Encode(string value)
        {
            try { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty)); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Blank or malformed Base64 decodes to an empty string instead of failing the whole read.
        /// </summary>
        private static string Decode(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value)) return string.Empty;
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// SHA-256 of a seed containing the machine name yields a 32-byte key, so renaming the
        /// machine makes existing files fail verification. If hashing throws, a fixed built-in byte
        /// sequence is used instead.
        /// </summary>
        private static byte[] GetHmacKey()
        {
            try
            {
                string seed = "EVLEREN|entitlement|" + Environment.MachineName + "|v1";
                using (var sha = SHA256.Create())
                    return sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
            }
            catch
            {
                return Encoding.UTF8.GetBytes("<entitlement-fallback-key>");
            }
        }

        /// <summary>
        /// Returns the Base64 HMAC of the UTF-8 payload, or an empty string if signing throws.
        /// </summary>
        private static string Sign(string payload)
        {
            try
            {
                using (var hmac = new HMACSHA256(GetHmacKey()))
                    return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload ?? string.Empty)));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Recomputes the signature and compares ordinally; any exception counts as a mismatch.
        /// </summary>
        private static bool Verify(string payload, string signature)
        {
            try
            {
                string expected = Sign(payload);
                return string.Equals(expected, signature ?? string.Empty, StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }
    }
}
