/*
 * Keeps the plugin's license and demo-boost state in files and in the current user's registry, and
 * loads it back into in-memory fields and UI notifications. Each stored record is a pipe-separated
 * tuple followed by a Base64 HMAC-SHA256 signature over that tuple, with the key derived from the
 * machine name. License records also start with a hash of the current license key, so readers
 * reject records written for another key. Files go to every path GetLicenseStateFilePaths yields,
 * readers take the first copy that verifies, and a registry hit is written back to the files. Demo
 * state instead merges file and registry by taking the later of each date, and
 * RaiseLicenseUiStateChanged pushes any license change to the shared entitlement store and to
 * bound UI properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.ComponentModel;

namespace EVLEREN
{
public partial class EVLERENPlugin
{
    /// <summary>
    /// Publishes the shared entitlement first, then raises change events for every property that
    /// derives from the license or demo fields. Any code that changes _licenseValid, the product or
    /// variant names, or the dates must end with this call, or bound UI keeps showing the previous
    /// state.
    /// </summary>
    private void RaiseLicenseUiStateChanged()
    {
        PublishSharedLicenseEntitlement();
        RaisePropertyChanged(nameof(IsLicenseValid));
        RaisePropertyChanged(nameof(IsPaidEdition));
        RaisePropertyChanged(nameof(IsFreeEdition));
        RaisePropertyChanged(nameof(EditionLabel));
        RaisePropertyChanged(nameof(EditionBlurb));
        RaisePropertyChanged(nameof(PremiumActive));
        RaisePropertyChanged(nameof(LicenseStatusText));
        RaisePropertyChanged(nameof(CanValidateLicense));
        RaisePropertyChanged(nameof(StPremiumToastStatusText));
        RaisePropertyChanged(nameof(StPremiumToastDetailText));
        RaisePropertyChanged(nameof(DemoBoostRemainingText));
        RaisePropertyChanged(nameof(DemoBoostProgressPercent));
    }

    /// <summary>
    /// Hands the current entitlement to LicenseEntitlementStore.SaveFromPlugin. It passes the
    /// IsLicenseValid property rather than the raw _licenseValid field, and the normalized edition
    /// name rather than the raw variant.
    /// </summary>
    private void PublishSharedLicenseEntitlement()
    {
        try
        {
            EVLEREN.Core.Licensing.LicenseEntitlementStore.SaveFromPlugin(
                IsLicenseValid,
                GetLicensedEditionName(),
                _licenseStatusText,
                _licensedProductName,
                _licensedVariantName,
                _licenseValidUntilUtc,
                _licenseLastCheckedUtc);
        }
        catch
        {
            // UI can keep the in-memory value even if the shared file cannot be written.
        }
    }

    /// <summary>
    /// Runs after the user edits the key. It drops the in-memory licensed fields without writing a
    /// cache (persistCache is false), clears the instance id and its files, and deletes cache files
    /// from every location. Registry copies of the cache and instance are left in place, but they
    /// carry the old key's hash, so the readers below accept them only if that same key is entered
    /// again.
    /// </summary>
    private void ResetLicenseStateAfterKeyEdit()
    {
        ClearLicensedState(persistCache: false);
        ClearLicenseInstanceState();
        DeleteLicenseCacheFile();
        PurgeLegacyLicenseRegistryValues();
        // A blank key means nothing is entered. A non-blank key still needs validation, because
        // the old licensed state was just dropped.
        if (string.IsNullOrWhiteSpace(_licenseKey))
        {
            SetLicenseStatus("Unlicensed");
        }
        else
        {
            SetLicenseStatus("Key entered. Validate license.");
        }
        RaiseLicenseUiStateChanged();
    }

    /// <summary>
    /// Resets only the licensed fields to their unlicensed defaults. _licensedInstanceId is kept.
    /// With persistCache true, SaveLicenseCache writes the key and a cache record marked invalid,
    /// and also raises the UI events. With false, the caller must raise them itself.
    /// </summary>
    private void ClearLicensedState(bool persistCache)
    {
        _licenseValid = false;
        _licenseValidUntilUtc = DateTime.MinValue;
        _licenseLastCheckedUtc = DateTime.MinValue;
        _licensedProductName = "";
        _licensedVariantName = "";
        if (persistCache)
            SaveLicenseCache();
    }

    /// <summary>
    /// Copies the product and variant names from a license response. The null-coalescing turns a
    /// missing field into an empty string, so later code never sees null names.
    /// </summary>
    private void ApplyLicensedMetaFromJson(string json)
    {
        _licensedProductName = ExtractStringField(json, "product_name")?.Trim() ?? "";
        _licensedVariantName = ExtractStringField(json, "variant_name")?.Trim() ?? "";
    }

    /// <summary>
    /// Returns the machine name as the instance name. If reading it throws, it returns a fixed
    /// product name instead.
    /// </summary>
    private static string BuildLicenseInstanceName()
    {
        try
        {
            return Environment.MachineName;
        }
        catch
        {
            return "EVLEREN";
        }
    }

    /// <summary>
    /// Finds the first "instance" key, matched case-insensitively, then the first '{' after it, and
    /// counts braces up to the matching '}'. For {"instance":{"id":"a1","meta":{}}} the depth goes
    /// 1, 2, 1, 0, and the slice ends at the last '}'. Within that slice, a non-blank "id" wins
    /// over "identifier", and either value is trimmed.
    /// </summary>
    private static string ExtractLicenseInstanceId(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return "";

        try
        {
            const string marker = "\"instance\"";
            int markerIdx = json.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (markerIdx < 0)
                return "";

            int objectStart = json.IndexOf('{', markerIdx);
            if (objectStart < 0)
                return "";

            // The depth starts at zero and the loop starts on the opening brace itself, so the
            // first character sets the depth to 1.
            int depth = 0;
            int objectEnd = -1;
            for (int i = objectStart; i < json.Length; i++)
            {
                if (json[i] == '{')
                    depth++;
                else if (json[i] == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        objectEnd = i;
                        break;
                    }
                }
            }

            // If no matching brace is found, objectEnd stays at -1 and the method returns an empty
            // string.
            if (objectEnd <= objectStart)
                return "";

            string instanceJson = json.Substring(objectStart, objectEnd - objectStart + 1);
            string id = ExtractStringField(instanceJson, "id");
            if (!string.IsNullOrWhiteSpace(id))
                return id.Trim();

            string identifier = ExtractStringField(instanceJson, "identifier");
            if (!string.IsNullOrWhiteSpace(identifier))
                return identifier.Trim();
        }
        catch
        {
            // Ignore malformed instance metadata.
        }

        return "";
    }

    /// <summary>
    /// Reads expires_at as UTC. A missing or blank value, the literal text null, an unparseable
    /// value or any exception all lead to the 10-year fallback below.
    /// </summary>
    private static DateTime GetLicenseValidUntilFromJson(string json)
    {
        try
        {
            string raw = ExtractStringField(json, "expires_at");
            if (!string.IsNullOrWhiteSpace(raw)
                && !string.Equals(raw, "null", StringComparison.OrdinalIgnoreCase)
                && DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime parsed))
            {
                // AssumeUniversal treats a value without an offset as UTC, and AdjustToUniversal
                // converts an offset value. For example, 2030-01-01T02:00:00+02:00 becomes 00:00
                // UTC with Kind set to Utc.
                return parsed.ToUniversalTime();
            }
        }
        catch
        {
            // Fall through to a long local window when the metadata is unavailable.
        }

        // The window is measured from the moment of this call, so a key without an expiry is
        // treated as lasting ten years from each parse.
        return DateTime.UtcNow.AddYears(10);
    }

    private string GetLicensedEditionName()
    {
        return NormalizeLicensedEditionName(_licensedVariantName, _licensedProductName);
    }

    /// <summary>
    /// Builds the one-line edition description. The product name falls back to "EVLEREN" when
    /// blank. The switch matches the exact strings NormalizeLicensedEditionName returns, so both
    /// methods must change together.
    /// </summary>
    private string GetLicensedEditionBlurb()
    {
        string editionName = GetLicensedEditionName();
        string productName = string.IsNullOrWhiteSpace(_licensedProductName) ? "EVLEREN" : _licensedProductName;

        switch (editionName)
        {
            case "Founder":
                return $"Licensed Founder key for {productName}.";
            case "Pioneer":
                return $"Licensed Pioneer key for {productName}.";
            case "Supporter":
                return $"Licensed Supporter key for {productName}.";
            case "Pro (5 PCs)":
                return $"Licensed Pro subscription for {productName} (5 PCs).";
            case "Pro (10 PCs)":
                return $"Licensed Pro subscription for {productName} (10 PCs).";
            case "Pro":
                return $"Licensed Pro subscription for {productName}.";
            // The default branch shows the raw variant name, not the normalized one, and drops the
            // variant phrase when that name is blank.
            default:
                if (!string.IsNullOrWhiteSpace(_licensedVariantName))
                    return $"Licensed {_licensedVariantName} key for {productName}.";
                return $"Licensed key for {productName}.";
        }
    }

    /// <summary>
    /// Maps a variant and product name onto a fixed edition label. The tests run in order: founder,
    /// pioneer, supporter, then pro, and the first substring found in either name wins. For
    /// example, variant "Pro 10 Seats" with product "EVLEREN" becomes "pro 10 seats evleren", which
    /// contains "pro" and "10 seat" and so returns "Pro (10 PCs)".
    /// </summary>
    private static string NormalizeLicensedEditionName(string variantName, string productName)
    {
        string trimmedVariantName = (variantName ?? "").Trim();
        // A null variant concatenates as empty. The combined string is lowercased so the substring
        // checks ignore case.
        string normalized = (variantName + " " + productName).Trim().ToLowerInvariant();

        if (normalized.Contains("founder"))
            return "Founder";
        if (normalized.Contains("pioneer"))
            return "Pioneer";
        if (normalized.Contains("supporter"))
            return "Supporter";
        // The match is by substring, so "pro" anywhere in either name, including inside a longer
        // word, enters the Pro branch. A Pro name with no seat count returns plain "Pro".
        if (normalized.Contains("pro"))
        {
            if (normalized.Contains("10 pc") || normalized.Contains("10 pcs") || normalized.Contains("10 machine") || normalized.Contains("10 machines") || normalized.Contains("10 seat") || normalized.Contains("10 seats"))
                return "Pro (10 PCs)";
            if (normalized.Contains("5 pc") || normalized.Contains("5 pcs") || normalized.Contains("5 machine") || normalized.Contains("5 machines") || normalized.Contains("5 seat") || normalized.Contains("5 seats"))
                return "Pro (5 PCs)";
            return "Pro";
        }
        // A name that matches no known edition is shown as the trimmed variant. If the variant is
        // blank, the result is the generic "Licensed".
        if (!string.IsNullOrWhiteSpace(trimmedVariantName))
            return trimmedVariantName;

        return "Licensed";
    }

    /// <summary>
    /// Names and ids are stored as Base64 of their UTF-8 bytes. The Base64 alphabet has no '|', so
    /// a stored value cannot break the pipe-separated record format. Null is encoded as an empty
    /// string.
    /// </summary>
    private static string EncodeStateText(string value)
    {
        try
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Reverses EncodeStateText. A blank value or invalid Base64 gives an empty string instead of
    /// an exception.
    /// </summary>
    private static string DecodeStateText(string value)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";
            byte[] raw = Convert.FromBase64String(value);
            return Encoding.UTF8.GetString(raw);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Loads the first verified cache record into the license fields, then lets the IsLicenseValid
    /// property decide whether it still counts. If nothing verifies, ReadLicenseCacheFromFile
    /// leaves valid as false, so this takes the failure path. On success, with a known instance id,
    /// it re-saves the instance and activation records, which rewrites them in every location.
    /// Returns true only when the restored state is valid.
    /// </summary>
    private bool TryRestoreCachedLicenseState(bool updateStatusText)
    {
        try
        {
            ReadLicenseCacheFromFile(
                out bool fileValid,
                out var fileValidUntil,
                out var fileLastCheckedUtc,
                out string fileProductName,
                out string fileVariantName,
                out string fileInstanceId);

            _licenseValid = fileValid;
            _licenseValidUntilUtc = fileValidUntil;
            _licenseLastCheckedUtc = fileLastCheckedUtc;
            _licensedProductName = fileProductName ?? "";
            _licensedVariantName = fileVariantName ?? "";

            // A blank cached id leaves _licensedInstanceId as it is, for example the value
            // LoadLicenseInstanceState just read.
            if (!string.IsNullOrWhiteSpace(fileInstanceId))
            {
                string trimmedInstanceId = fileInstanceId.Trim();
                if (!string.Equals((_licensedInstanceId ?? "").Trim(), trimmedInstanceId, StringComparison.Ordinal))
                    _licensedInstanceId = trimmedInstanceId;
            }

            // On failure, the names and expiry are cleared but _licenseLastCheckedUtc keeps the
            // cached value. The status text separates "no key at all" from "key present but not
            // licensed".
            if (!IsLicenseValid)
            {
                _licenseValid = false;
                _licenseValidUntilUtc = DateTime.MinValue;
                _licensedProductName = "";
                _licensedVariantName = "";
                if (updateStatusText)
                    _licenseStatusText = string.IsNullOrWhiteSpace(_licenseKey) ? "Unlicensed" : "No license";
                return false;
            }

            if (!string.IsNullOrWhiteSpace(_licensedInstanceId))
            {
                SaveLicenseInstanceState();
                SaveLocalActivationMarker();
            }

            if (updateStatusText)
                _licenseStatusText = "License active";
            return true;
        }
        catch
        {
            if (updateStatusText)
                _licenseStatusText = string.IsNullOrWhiteSpace(_licenseKey) ? "Unlicensed" : "No license";
            return false;
        }
    }

    /// <summary>
    /// Joins the machine name and user name with '|'. The activation marker stores this value
    /// Base64-encoded, so a marker matches only on the same machine under the same Windows user.
    /// </summary>
    private static string GetMachineHint()
    {
        try
        {
            return Environment.MachineName + "|" + Environment.UserName;
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Uses LocalApplicationData\EVLEREN and creates it when missing. If that throws, it falls back
    /// to the application's base directory.
    /// </summary>
    private static string GetStateDir()
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVLEREN");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return dir;
        }
        catch
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }

    /// <summary>
    /// This second location sits under the application's base directory. It returns an empty string
    /// on failure, and GetLicenseStateFilePaths skips an empty result.
    /// </summary>
    private static string GetPluginDataStateDir()
    {
        try
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "EVLEREN");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return dir;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Yields up to two paths: the per-user local path first, then the plugin-data path. The
    /// case-insensitive set stops the same path from being yielded twice. This is a lazy iterator,
    /// so the directories are resolved and created only when a caller enumerates it. Readers stop
    /// at the first copy that verifies, so the local copy wins when both exist.
    /// </summary>
    private static IEnumerable<string> GetLicenseStateFilePaths(string fileName)
    {
        var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        string localPath = "";
        try
        {
            localPath = Path.Combine(GetStateDir(), fileName);
        }
        catch
        {
            // Ignore and fall back below.
        }

        if (!string.IsNullOrWhiteSpace(localPath) && yielded.Add(localPath))
            yield return localPath;

        string pluginDataPath = "";
        try
        {
            string pluginDataDir = GetPluginDataStateDir();
            if (!string.IsNullOrWhiteSpace(pluginDataDir))
                pluginDataPath = Path.Combine(pluginDataDir, fileName);
        }
        catch
        {
            // Ignore and keep whatever local path succeeded.
        }

        if (!string.IsNullOrWhiteSpace(pluginDataPath) && yielded.Add(pluginDataPath))
            yield return pluginDataPath;
    }

    /// <summary>
    /// Writes the same content to every state path and marks each file hidden. A failure on one
    /// path is swallowed, so the other location is still written.
    /// </summary>
    private static void WriteAllLicenseStateFiles(string fileName, string content)
    {
        foreach (string path in GetLicenseStateFilePaths(fileName))
        {
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                File.WriteAllText(path, content ?? "");
                try
                {
                    File.SetAttributes(path, FileAttributes.Hidden);
                }
                catch
                {
                    // Best-effort only.
                }
            }
            catch
            {
                // Best-effort only.
            }
        }
    }

    /// <summary>
    /// Removes every file copy of the named record. Registry values are not touched here.
    /// </summary>
    private static void DeleteAllLicenseStateFiles(string fileName)
    {
        foreach (string path in GetLicenseStateFilePaths(fileName))
        {
            DeleteFileIfExists(path);
        }
    }

    // Derive a per-machine HMAC key without requiring user input.
    // Keep the demo-state key compatible with older builds; use a broader machine key for license cache itself.
    private static byte[] GetHmacKey(bool legacyUserScoped = false)
    {
        try
        {
            // The legacy seed adds the user name and a v1 tag. The default seed uses only the
            // machine name. The 32-byte SHA-256 digest of the seed becomes the HMAC key.
            string seed = legacyUserScoped
                ? "EVLEREN|demo|" + Environment.MachineName + "|" + Environment.UserName + "|v1"
                : "EVLEREN|state|" + Environment.MachineName + "|v2";
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
            }
        }
        catch
        {
            // If hashing throws, a fixed per-mode byte string is used as the key instead.
            return Encoding.UTF8.GetBytes(legacyUserScoped ? "evleren-demo-fallback-key" : "evleren-state-fallback-key-v2");
        }
    }

    /// <summary>
    /// Returns the Base64 HMAC-SHA256 of the UTF-8 payload, or an empty string if signing throws. A
    /// null payload is signed as an empty string.
    /// </summary>
    private static string HmacSignWithKey(string payload, bool legacyUserScoped)
    {
        try
        {
            using (var hmac = new HMACSHA256(GetHmacKey(legacyUserScoped)))
            {
                byte[] dataBytes = Encoding.UTF8.GetBytes(payload ?? "");
                return Convert.ToBase64String(hmac.ComputeHash(dataBytes));
            }
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Every writer in this class signs with the default machine-scoped key. The legacy key is used
    /// only when verifying.
    /// </summary>
    private static string HmacSign(string payload)
    {
        return HmacSignWithKey(payload, legacyUserScoped: false);
    }

    /// <summary>
    /// Accepts a signature made with either key, so records signed with the legacy key still load.
    /// They are re-signed with the default key the next time they are saved. The comparison is an
    /// exact ordinal string match of the Base64 text.
    /// </summary>
    private static bool HmacVerify(string payload, string sigB64)
    {
        try
        {
            string expectedDefault = HmacSignWithKey(payload, legacyUserScoped: false);
            string expectedLegacy = HmacSignWithKey(payload, legacyUserScoped: true);
            string actual = sigB64 ?? "";
            if (string.Equals(expectedDefault, actual, StringComparison.Ordinal))
                return true;
            return string.Equals(expectedLegacy, actual, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the later of each date from file and registry. This way a stale or deleted copy in one
    /// store cannot move a date earlier. For example, a file saying active until 10:00 and a
    /// registry value saying 12:00 give 12:00, and a missing source contributes DateTime.MinValue,
    /// so the other source wins.
    /// </summary>
    private void LoadDemoState()
    {
        try
        {
            ReadDemoStateFromFile(out DateTime fileActive, out DateTime fileNext, out DateTime fileSeen);
            ReadDemoStateFromRegistry(out DateTime regActive, out DateTime regNext, out DateTime regSeen);

            _demoActiveUntilUtc = MaxDate(fileActive, regActive);
            _demoNextEligibleUtc = MaxDate(fileNext, regNext);
            _demoLastSeenUtc = MaxDate(fileSeen, regSeen);

            RaisePropertyChanged(nameof(IsDemoBoostActive));
            RaisePropertyChanged(nameof(CanActivateDemoBoost));
            RaisePropertyChanged(nameof(DemoBoostStatusText));
            RaisePropertyChanged(nameof(DemoBoostRemainingText));
            RaisePropertyChanged(nameof(DemoBoostProgressPercent));
            RaisePropertyChanged(nameof(StPremiumToastStatusText));
            RaisePropertyChanged(nameof(StPremiumToastDetailText));
            RaisePropertyChanged(nameof(PremiumActive));
        }
        catch
        {
            // Never fail plugin init on state read.
        }
    }

    /// <summary>
    /// Writes the same three dates to both stores, so LoadDemoState's merge sees matching values
    /// next time.
    /// </summary>
    private void SaveDemoState()
    {
        try
        {
            WriteDemoStateToFile(_demoActiveUntilUtc, _demoNextEligibleUtc, _demoLastSeenUtc);
            WriteDemoStateToRegistry(_demoActiveUntilUtc, _demoNextEligibleUtc, _demoLastSeenUtc);
        }
        catch
        {
            // Ignore persist failures.
        }
    }

    /// <summary>
    /// DateTime comparison uses ticks only and ignores Kind. Both inputs here are parsed with
    /// AdjustToUniversal, so they compare as UTC.
    /// </summary>
    private static DateTime MaxDate(DateTime a, DateTime b)
    {
        return a > b ? a : b;
    }

    /// <summary>
    /// The record format is active|next|seen|signature, with round-trip ("o") dates. The signature
    /// covers the first three fields. Unlike the license records, demo state is not tied to the
    /// license key. The first location that verifies is used.
    /// </summary>
    private void ReadDemoStateFromFile(out DateTime activeUntil, out DateTime nextEligible, out DateTime lastSeen)
    {
        activeUntil = DateTime.MinValue;
        nextEligible = DateTime.MinValue;
        lastSeen = DateTime.MinValue;

        foreach (string path in GetLicenseStateFilePaths(DemoStateFileName))
        {
            try
            {
                if (!File.Exists(path))
                    continue;

                string content = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(content))
                    continue;

                var parts = content.Split('|');
                // A record with fewer than four fields is skipped. Fields after the fourth are
                // ignored.
                if (parts.Length < 4)
                    continue;

                string dataTuple = parts[0] + "|" + parts[1] + "|" + parts[2];
                string sigB64 = parts[3];
                if (!HmacVerify(dataTuple, sigB64))
                    continue;

                // On a parse failure, TryParse sets the out value to DateTime.MinValue, which
                // matches the default set above. A verified record with one bad date therefore
                // still returns the other two.
                DateTime.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out activeUntil);
                DateTime.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out nextEligible);
                DateTime.TryParse(parts[2], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out lastSeen);
                return;
            }
            catch
            {
                // Ignore and try next known location.
            }
        }
    }

    /// <summary>
    /// Each date is converted to UTC and written in round-trip "o" format. That is the form the
    /// readers parse with AssumeUniversal.
    /// </summary>
    private void WriteDemoStateToFile(DateTime activeUntil, DateTime nextEligible, DateTime lastSeen)
    {
        try
        {
            string dataTuple = activeUntil.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                               nextEligible.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                               lastSeen.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            string sigB64 = HmacSign(dataTuple);
            WriteAllLicenseStateFiles(DemoStateFileName, dataTuple + "|" + sigB64);
        }
        catch
        {
            // Ignore persist failures.
        }
    }

    /// <summary>
    /// Reads the DemoStateV1 value under HKCU\Software\EVLEREN, which uses the same signed format
    /// as the file. A missing key, a blank value, too few fields or a failed signature leaves all
    /// three dates at DateTime.MinValue.
    /// </summary>
    private void ReadDemoStateFromRegistry(out DateTime activeUntil, out DateTime nextEligible, out DateTime lastSeen)
    {
        activeUntil = DateTime.MinValue;
        nextEligible = DateTime.MinValue;
        lastSeen = DateTime.MinValue;

        try
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\EVLEREN"))
            {
                if (key == null)
                    return;

                string raw = key.GetValue("DemoStateV1") as string;
                if (string.IsNullOrWhiteSpace(raw))
                    return;

                var parts = raw.Split('|');
                if (parts.Length < 4)
                    return;

                string dataTuple = parts[0] + "|" + parts[1] + "|" + parts[2];
                string sigB64 = parts[3];
                if (!HmacVerify(dataTuple, sigB64))
                    return;

                DateTime.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out activeUntil);
                DateTime.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out nextEligible);
                DateTime.TryParse(parts[2], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out lastSeen);
            }
        }
        catch
        {
            // Ignore and leave values at defaults.
        }
    }

    /// <summary>
    /// CreateSubKey opens the key or creates it, so the first save on a clean profile still
    /// succeeds.
    /// </summary>
    private void WriteDemoStateToRegistry(DateTime activeUntil, DateTime nextEligible, DateTime lastSeen)
    {
        try
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\EVLEREN"))
            {
                if (key == null)
                    return;

                string dataTuple = activeUntil.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                                   nextEligible.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                                   lastSeen.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                string sigB64 = HmacSign(dataTuple);
                key.SetValue("DemoStateV1", dataTuple + "|" + sigB64, Microsoft.Win32.RegistryValueKind.String);
            }
        }
        catch
        {
            // Ignore persist failures.
        }
    }

    /// <summary>
    /// These path helpers resolve only under GetStateDir. They do not cover the plugin-data copy
    /// that the multi-path readers and writers use.
    /// </summary>
    private static string GetLicenseKeyPath()
    {
        return Path.Combine(GetStateDir(), LicenseKeyFileName);
    }

    private static string GetLicenseCachePath()
    {
        return Path.Combine(GetStateDir(), LicenseCacheFileName);
    }

    private static string GetLicenseInstancePath()
    {
        return Path.Combine(GetStateDir(), LicenseInstanceFileName);
    }

    private static string GetLicenseActivationMarkerPath()
    {
        return Path.Combine(GetStateDir(), LicenseActivationMarkerFileName);
    }

    /// <summary>
    /// A blank path is ignored, and delete errors are swallowed.
    /// </summary>
    private static void DeleteFileIfExists(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Best-effort only.
        }
    }
    /// <summary>
    /// Deletes the cache files in every location. The LicenseCacheV1 registry value is kept, and it
    /// stays bound to the key it was written for.
    /// </summary>
    private void DeleteLicenseCacheFile()
    {
        DeleteAllLicenseStateFiles(LicenseCacheFileName);
    }

    /// <summary>
    /// Clears the id in memory and in the files. The LicenseInstanceV1 registry copy remains, so
    /// LoadLicenseInstanceState can still restore it for the same key.
    /// </summary>
    private void ClearLicenseInstanceState()
    {
        _licensedInstanceId = "";
        DeleteAllLicenseStateFiles(LicenseInstanceFileName);
    }

    /// <summary>
    /// The record format is keyHash|Base64(id)|signature. The record is accepted only if the
    /// signature verifies and the first field equals KeyHash of the current key, so _licenseKey
    /// must be loaded before this runs. A decoded id that is blank still overwrites
    /// _licensedInstanceId, but the method returns false.
    /// </summary>
    private bool TryLoadLicenseInstanceStateText(string txt)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(txt))
                return false;
            var parts = txt.Split('|');
            if (parts.Length < 3)
                return false;
            string dataTuple = parts[0] + "|" + parts[1];
            string sigB64 = parts[2];
            if (!HmacVerify(dataTuple, sigB64))
                return false;
            if (!string.Equals(parts[0], KeyHash(_licenseKey), StringComparison.Ordinal))
                return false;
            _licensedInstanceId = DecodeStateText(parts[1]).Trim();
            return !string.IsNullOrWhiteSpace(_licensedInstanceId);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Starts from an empty id and tries each file copy in order, then the registry. A registry hit
    /// is saved again, which rewrites the files and the registry value from it.
    /// </summary>
    private void LoadLicenseInstanceState()
    {
        _licensedInstanceId = "";

        foreach (string path in GetLicenseStateFilePaths(LicenseInstanceFileName))
        {
            try
            {
                if (!File.Exists(path))
                    continue;
                if (TryLoadLicenseInstanceStateText(File.ReadAllText(path)))
                    return;
            }
            catch
            {
                // Keep evaluating legacy or fallback copies.
            }
        }

        try
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\EVLEREN"))
            {
                // When the subkey is missing, key is null and raw stays null.
                // TryLoadLicenseInstanceStateText then returns false.
                string raw = key?.GetValue("LicenseInstanceV1") as string;
                if (TryLoadLicenseInstanceStateText(raw))
                    SaveLicenseInstanceState();
            }
        }
        catch
        {
            // Best-effort only.
        }
    }

    /// <summary>
    /// With a blank key or id, this removes the instance files instead of writing them. Otherwise
    /// the same signed payload goes to every file location and to the LicenseInstanceV1 registry
    /// value.
    /// </summary>
    private void SaveLicenseInstanceState()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_licenseKey) || string.IsNullOrWhiteSpace(_licensedInstanceId))
            {
                ClearLicenseInstanceState();
                return;
            }

            string dataTuple = KeyHash(_licenseKey) + "|" + EncodeStateText(_licensedInstanceId.Trim());
            string sigB64 = HmacSign(dataTuple);
            string payload = dataTuple + "|" + sigB64;

            WriteAllLicenseStateFiles(LicenseInstanceFileName, payload);

            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\EVLEREN"))
                {
                    key?.SetValue("LicenseInstanceV1", payload, Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch
            {
                // Best-effort only.
            }
        }
        catch
        {
            // Best-effort only.
        }
    }

    /// <summary>
    /// The record format is keyHash|Base64(machine hint)|Base64("activated")|signature. It returns
    /// true only for a verified copy that matches the current key hash and the current machine|user
    /// hint, and whose third field decodes to "activated", ignoring case. If the Windows user name
    /// changes, the hint differs and the marker no longer matches.
    /// </summary>
    private bool HasLocalActivationMarkerForCurrentKey()
    {
        if (string.IsNullOrWhiteSpace(_licenseKey))
            return false;

        foreach (string path in GetLicenseStateFilePaths(LicenseActivationMarkerFileName))
        {
            try
            {
                if (!File.Exists(path))
                    continue;

                string content = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(content))
                    continue;

                var parts = content.Split('|');
                if (parts.Length < 4)
                    continue;

                string dataTuple = parts[0] + "|" + parts[1] + "|" + parts[2];
                string sigB64 = parts[3];
                if (!HmacVerify(dataTuple, sigB64))
                    continue;

                if (!string.Equals(parts[0], KeyHash(_licenseKey), StringComparison.Ordinal))
                    continue;

                if (!string.Equals(DecodeStateText(parts[1]).Trim(), GetMachineHint(), StringComparison.Ordinal))
                    continue;

                if (string.Equals(DecodeStateText(parts[2]).Trim(), "activated", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
                // Best-effort only.
            }
        }

        return false;
    }

    /// <summary>
    /// A blank key deletes every marker copy instead of writing one. Otherwise it writes a signed
    /// marker for the current key and machine hint.
    /// </summary>
    private void SaveLocalActivationMarker()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_licenseKey))
            {
                DeleteAllLicenseStateFiles(LicenseActivationMarkerFileName);
                return;
            }

            string dataTuple = KeyHash(_licenseKey) + "|" + EncodeStateText(GetMachineHint()) + "|" + EncodeStateText("activated");
            string sigB64 = HmacSign(dataTuple);
            WriteAllLicenseStateFiles(LicenseActivationMarkerFileName, dataTuple + "|" + sigB64);
        }
        catch
        {
            // Best-effort only.
        }
    }

    private void PurgeLegacyLicenseRegistryValues()
    {
    }

    /// <summary>
    /// Loads the key from the first file copy with non-blank trimmed text. If no file has one, it
    /// reads the registry LicenseKey value and re-saves it to the files. The cache, instance and
    /// marker readers all compare against KeyHash(_licenseKey), so this must run before them.
    /// </summary>
    private void LoadLicenseKey()
    {
        try
        {
            PurgeLegacyLicenseRegistryValues();
            _licenseKey = "";

            foreach (string path in GetLicenseStateFilePaths(LicenseKeyFileName))
            {
                try
                {
                    if (!File.Exists(path))
                        continue;

                    string fromFile = (File.ReadAllText(path) ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(fromFile))
                        continue;

                    _licenseKey = fromFile;
                    return;
                }
                catch
                {
                    // Best-effort only. Try the next persisted location.
                }
            }

            // Best-effort only: migrate legacy registry copies forward so users with an existing
            // registry key do not lose entitlement access immediately after the file-store rollout.
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\EVLEREN"))
                {
                    // The null-conditional handles a missing subkey, and trimming matches how the
                    // file copies are read.
                    string fromReg = (key?.GetValue("LicenseKey") as string ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(fromReg))
                    {
                        _licenseKey = fromReg;
                        SaveLicenseKey();
                    }
                }
            }
            catch
            {
                // noop
            }
        }
        catch
        {
            // Any unexpected failure leaves the plugin with no key rather than a partly read one.
            _licenseKey = "";
        }
    }

    /// <summary>
    /// Writes the key as plain text to every file location and to the registry LicenseKey value. An
    /// empty key writes empty content, which LoadLicenseKey treats as no key.
    /// </summary>
    private void SaveLicenseKey()
    {
        try
        {
            WriteAllLicenseStateFiles(LicenseKeyFileName, _licenseKey ?? "");
        }
        catch
        {
            // Best-effort only.
        }

        try
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\EVLEREN"))
            {
                key?.SetValue("LicenseKey", _licenseKey ?? "", Microsoft.Win32.RegistryValueKind.String);
            }
        }
        catch
        {
            // Best-effort only.
        }
    }

    /// <summary>
    /// Loads the instance id first, so TryRestoreCachedLicenseState can compare it with the cached
    /// id and re-save the related records. Then it raises the key and license UI events.
    /// </summary>
    private void LoadLicenseCache()
    {
        try
        {
            PurgeLegacyLicenseRegistryValues();
            LoadLicenseInstanceState();

            if (!TryRestoreCachedLicenseState(updateStatusText: true))
            {
                // With a key present, both failure paths in TryRestoreCachedLicenseState set "No
                // license". This replaces that text with a prompt to validate the loaded key.
                if (!string.IsNullOrWhiteSpace(_licenseKey) && string.Equals(_licenseStatusText, "No license", StringComparison.OrdinalIgnoreCase))
                    SetLicenseStatus("Key loaded. Validate license.");
            }

            RaisePropertyChanged(nameof(LicenseKey));
            RaiseLicenseUiStateChanged();
        }
        catch
        {
            // Best-effort only.
        }
    }

    /// <summary>
    /// Writes the key before the cache. The cache record embeds the key's hash, and a blank key
    /// makes WriteLicenseCacheToFile delete the cache instead. Ends by raising the UI events.
    /// </summary>
    private void SaveLicenseCache()
    {
        try
        {
            SaveLicenseKey();
            WriteLicenseCacheToFile(
                _licenseValid,
                _licenseValidUntilUtc,
                _licenseLastCheckedUtc,
                _licensedProductName,
                _licensedVariantName,
                _licensedInstanceId);

            PurgeLegacyLicenseRegistryValues();
            RaiseLicenseUiStateChanged();
        }
        catch
        {
            // Best-effort only.
        }
    }

    /// <summary>
    /// Trims and lowercases the key before hashing, so " ABC-1 " and "abc-1" map to the same stored
    /// state. The Base64 digest contains no '|', so it can sit in the pipe-separated records.
    /// Returns an empty string if hashing throws.
    /// </summary>
    private static string KeyHash(string key)
    {
        try
        {
            using (var sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes((key ?? "").Trim().ToLowerInvariant());
                return Convert.ToBase64String(sha.ComputeHash(bytes));
            }
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// The record format is
    /// keyHash|Base64(instanceId)|valid|validUntil|checked|Base64(product)|Base64(variant)|signature,
    /// with the signature over the first seven fields. All outputs are set to defaults first, so an
    /// early false return hands back an unlicensed state.
    /// </summary>
    private bool TryReadLicenseCacheStateText(
        string txt,
        out bool valid,
        out DateTime validUntil,
        out DateTime checkedUtc,
        out string productName,
        out string variantName,
        out string instanceId)
    {
        valid = false;
        validUntil = DateTime.MinValue;
        checkedUtc = DateTime.MinValue;
        productName = "";
        variantName = "";
        instanceId = "";
        try
        {
            if (string.IsNullOrWhiteSpace(txt))
                return false;
            var parts = txt.Split('|');
            if (parts.Length < 8)
                return false;

            string dataTuple = parts[0] + "|" + parts[1] + "|" + parts[2] + "|" + parts[3] + "|" + parts[4] + "|" + parts[5] + "|" + parts[6];
            string sigB64 = parts[7];
            if (!HmacVerify(dataTuple, sigB64))
                return false;
            if (!string.Equals(parts[0], KeyHash(_licenseKey), StringComparison.Ordinal))
                return false;

            string parsedInstanceId = DecodeStateText(parts[1]).Trim();
            string currentInstanceId = (_licensedInstanceId ?? "").Trim();
            // The cached id replaces the in-memory id only when both are non-blank and differ. If
            // the in-memory id is blank, it is left alone here, and TryRestoreCachedLicenseState
            // fills it from the returned instanceId.
            if (!string.IsNullOrWhiteSpace(currentInstanceId)
                && !string.IsNullOrWhiteSpace(parsedInstanceId)
                && !string.Equals(parsedInstanceId, currentInstanceId, StringComparison.Ordinal))
            {
                _licensedInstanceId = parsedInstanceId;
            }

            // bool.TryParse reads the "True" and "False" text written by bool.ToString, and gives
            // false on failure.
            bool.TryParse(parts[2], out valid);
            DateTime.TryParse(parts[3], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out validUntil);
            DateTime.TryParse(parts[4], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out checkedUtc);
            productName = DecodeStateText(parts[5]);
            variantName = DecodeStateText(parts[6]);
            instanceId = parsedInstanceId;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries each cache file in order, then the LicenseCacheV1 registry value. A registry hit is
    /// written back through WriteLicenseCacheToFile, which refreshes both the files and the
    /// registry. Each attempt resets the outputs, so a record that fails to verify leaves the
    /// defaults in place.
    /// </summary>
    private void ReadLicenseCacheFromFile(out bool valid, out DateTime validUntil, out DateTime checkedUtc, out string productName, out string variantName, out string instanceId)
    {
        valid = false;
        validUntil = DateTime.MinValue;
        checkedUtc = DateTime.MinValue;
        productName = "";
        variantName = "";
        instanceId = "";

        foreach (string path in GetLicenseStateFilePaths(LicenseCacheFileName))
        {
            try
            {
                if (!File.Exists(path))
                    continue;
                if (TryReadLicenseCacheStateText(File.ReadAllText(path), out valid, out validUntil, out checkedUtc, out productName, out variantName, out instanceId))
                    return;
            }
            catch
            {
                // Try the next known cache location.
            }
        }

        try
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\EVLEREN"))
            {
                string raw = key?.GetValue("LicenseCacheV1") as string;
                if (TryReadLicenseCacheStateText(raw, out valid, out validUntil, out checkedUtc, out productName, out variantName, out instanceId))
                {
                    WriteLicenseCacheToFile(valid, validUntil, checkedUtc, productName, variantName, instanceId);
                    return;
                }
            }
        }
        catch
        {
            // Ignore and keep defaults.
        }
    }

    /// <summary>
    /// With a blank key, this deletes the cache files instead of writing them. Otherwise it builds
    /// the signed eight-field record read by TryReadLicenseCacheStateText and writes it to every
    /// file location and to the LicenseCacheV1 registry value.
    /// </summary>
    private void WriteLicenseCacheToFile(bool valid, DateTime validUntil, DateTime checkedUtc, string productName, string variantName, string instanceId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_licenseKey))
            {
                DeleteLicenseCacheFile();
                return;
            }

            string keyHash = KeyHash(_licenseKey);
            string dataTuple =
                keyHash + "|" +
                EncodeStateText((instanceId ?? "").Trim()) + "|" +
                valid.ToString() + "|" +
                validUntil.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                checkedUtc.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                EncodeStateText(productName) + "|" +
                EncodeStateText(variantName);
            string sigB64 = HmacSign(dataTuple);
            string payload = dataTuple + "|" + sigB64;

            WriteAllLicenseStateFiles(LicenseCacheFileName, payload);

            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\EVLEREN"))
                {
                    key?.SetValue("LicenseCacheV1", payload, Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch
            {
                // Best-effort only.
            }
        }
        catch
        {
            // Best-effort only.
        }
    }

    /// <summary>
    /// Read by bound UI. The private setter raises the change event on every assignment, even when
    /// the value is the same.
    /// </summary>
    public string UpdateStatus
    {
        get { return _updateStatus; }
        private set { _updateStatus = value; RaisePropertyChanged(nameof(UpdateStatus)); }
    }
}
}
