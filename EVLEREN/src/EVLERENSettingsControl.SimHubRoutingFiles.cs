/*
 * Works out which SimHub effects are routed to one output device and channel, for the plugin
 * overview, from three sources: saved SimHub settings JSON, recent .sichannels exports, and
 * SimHub's running sound-output objects. The file paths gather candidates from fixed SimHub and
 * user folders plus bounded recursive searches, rank them by how well their names and contents
 * match a normalized device key, and pass the winners to readers that pull out effect labels. The
 * live path finds the ShakeIT plugin instance, walks the channel-settings dictionaries of its
 * output managers and collects each EffectToChannelsMapStore as a candidate that is scored against
 * device, channel, zone and shaker. Two time-stamped caches keep repeated UI refreshes from
 * rescanning disk or re-probing objects on every call. Nearly every step swallows exceptions and
 * falls back to an empty list, false or a zero score, so a failure shows up as "no effects" rather
 * than as an error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using GameReaderCommon;
using EVLEREN.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Walks the saved-settings candidate files in ranked order and returns the labels from the
        /// first file that yields any for this route, with that file's source label. If no file
        /// yields labels, it returns an empty list but still reports the first non-empty source
        /// label it saw, so the overview can say where it looked.
        /// </summary>
        private static List<string> TryGetSavedSimHubRoutedEffectsForPluginOverview(string device, int channel, string zoneId, string shaker, out string sourceLabel)
        {
            sourceLabel = string.Empty;
            var result = new List<string>();
            string fallbackSource = string.Empty;

            try
            {
                // Channels are numbered from 1, so zero or negative means no route and nothing is
                // read.
                if (channel <= 0)
                    return result;

                foreach (var path in GetSimHubShakeItSettingsCandidatesForPluginOverview())
                {
                    string source;
                    var labels = ReadSimHubShakeItActiveEffectsForPluginOverview(path, device, channel, zoneId, shaker, out source);
                    // The first file with any labels wins, so the ranking from
                    // GetSimHubShakeItSettingsCandidatesForPluginOverview decides which file is
                    // used when several disagree.
                    if (labels.Count > 0)
                    {
                        sourceLabel = source;
                        return labels;
                    }

                    // Only the first non-empty source is kept; later files cannot overwrite it.
                    if (!string.IsNullOrWhiteSpace(source) && string.IsNullOrWhiteSpace(fallbackSource))
                        fallbackSource = source;
                }
            }
            catch
            {
            }

            // The fallback label is also returned after an exception, because the catch falls
            // through to here.
            sourceLabel = fallbackSource;
            return result;
        }

        /// <summary>
        /// Reads effect labels for a channel from the best-ranked recent .sichannels export that
        /// matches the device. It needs both a device name and a positive channel, since candidates
        /// are ranked by device match.
        /// </summary>
        private static List<string> TryGetRecentSimHubExportedSichannelsEffectsForPluginOverview(string device, int channel, out string sourceLabel)
        {
            sourceLabel = string.Empty;
            var result = new List<string>();
            try
            {
                if (string.IsNullOrWhiteSpace(device) || channel <= 0)
                    return result;

                // The loop body returns on its first pass, so only the top-ranked candidate is
                // ever read, and the source label is set even when that file has no labels for the
                // channel.
                foreach (var path in GetRecentSimHubExportedSichannelsCandidatesForPluginOverview(device))
                {
                    var labels = ReadSimHubSichannelsEffectsForPluginOverview(path, channel);
                    sourceLabel = "recent SimHub sound-output export";
                    if (labels.Count > 0)
                        return labels;

                    // A recent export for the selected device is stronger than older/global SimHub JSONs.
                    // If it exists but has no data for the selected channel, report no active effects.
                    return result;
                }
            }
            catch
            {
            }

            // Reached only when no candidate file exists or an exception occurs, so the caller
            // sees an empty label and can tell that no export was found.
            sourceLabel = string.Empty;
            return result;
        }

        /// <summary>
        /// Collects .sichannels files from a short list of folders, scores each against the
        /// normalized device key, and returns at most four paths, best score first and then newest.
        /// Files that score zero are dropped, so a device with no match anywhere gives an empty
        /// list.
        /// </summary>
        private static List<string> GetRecentSimHubExportedSichannelsCandidatesForPluginOverview(string device)
        {
            var result = new List<string>();
            try
            {
                var deviceKey = NormalizeSetupAssistantDeviceMatchKey(device);
                if (string.IsNullOrWhiteSpace(deviceKey))
                    return result;

                var roots = new List<string>();
                // Root order only matters for de-duplication; the final order comes from the score
                // and timestamp sort below. The EVLEREN profile folder comes first, then
                // Documents\SimHub, Documents, Downloads and Desktop.
                AddSichannelsSearchRootForPluginOverview(roots, GetSimHubEvlerenProfileFolderForPluginOverview());

                var personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                AddSichannelsSearchRootForPluginOverview(roots, Path.Combine(personal, "SimHub"));
                AddSichannelsSearchRootForPluginOverview(roots, personal);

                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                AddSichannelsSearchRootForPluginOverview(roots, Path.Combine(userProfile, "Downloads"));
                AddSichannelsSearchRootForPluginOverview(roots, Path.Combine(userProfile, "Desktop"));

                // Full paths are compared without case so the same file reached through two roots
                // is scored once.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var files = new List<string>();
                foreach (var root in roots)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                            continue;

                        // Only the top level of each root is listed, which keeps a large Downloads
                        // or Documents folder from being walked recursively.
                        foreach (var path in Directory.GetFiles(root, "*.sichannels", SearchOption.TopDirectoryOnly))
                        {
                            if (string.IsNullOrWhiteSpace(path))
                                continue;

                            var full = Path.GetFullPath(path);
                            if (seen.Add(full))
                                files.Add(full);
                        }
                    }
                    catch
                    {
                    }
                }

                // Example: file A scores 1870 and was written yesterday, file B also scores 1870
                // but was written today, file C scores 0. C is removed, and B is placed before A
                // by the newer timestamp.
                var scored = files
                    .Select(f => new
                    {
                        File = f,
                        Score = ScoreSimHubSichannelsFileForDeviceForPluginOverview(f, deviceKey),
                        Stamp = SafeGetLastWriteTimeUtcForPluginOverview(f)
                    })
                    .Where(x => x.Score > 0)
                    .OrderByDescending(x => x.Score)
                    .ThenByDescending(x => x.Stamp)
                    .Take(4)
                    .ToList();

                // Prefer ordinary SimHub exports over EVLEREN sanity files when an ordinary export
                // scores well. Sanity cases are still a fallback.
                var nonSanity = scored
                    .Where(x => !Path.GetFileName(x.File).StartsWith("EVLEREN_", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // The filter only replaces the list when at least one ordinary export is among the
                // top four. If all four are EVLEREN_ files, they stay as the fallback.
                if (nonSanity.Count > 0)
                    scored = nonSanity;

                foreach (var item in scored)
                    result.Add(item.File);
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Adds a folder to the search roots once, after resolving it to a full path and comparing
        /// without case. A null list, a blank path, or a path that GetFullPath rejects is ignored.
        /// </summary>
        private static void AddSichannelsSearchRootForPluginOverview(List<string> roots, string path)
        {
            try
            {
                if (roots == null || string.IsNullOrWhiteSpace(path))
                    return;

                var full = Path.GetFullPath(path);
                if (!roots.Contains(full, StringComparer.OrdinalIgnoreCase))
                    roots.Add(full);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue when the timestamp cannot be read, so such files sort as the
        /// oldest in the descending sorts that use this.
        /// </summary>
        private static DateTime SafeGetLastWriteTimeUtcForPluginOverview(string path)
        {
            try
            {
                return File.GetLastWriteTimeUtc(path);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Scores how strongly a .sichannels file belongs to a device: a file-name match with base
        /// 700, plus a match for each metadata field under ChannelSettings with base 1100, plus 50
        /// if the file has an effect map. Example with a 10-character device key that equals both
        /// the file name key and the Name field: 710 + 1110 + 50 = 1870.
        /// </summary>
        private static int ScoreSimHubSichannelsFileForDeviceForPluginOverview(string path, string deviceKey)
        {
            var score = 0;

            try
            {
                if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(deviceKey) || !File.Exists(path))
                    return 0;

                score = 0;

                var fileNameKey = NormalizeSetupAssistantDeviceMatchKey(Path.GetFileNameWithoutExtension(path));
                // The file name is scored before the file is read, so an unreadable or non-JSON
                // file can still score on its name alone.
                score += ScoreNormalizedDeviceTextMatchForPluginOverview(fileNameKey, deviceKey, 700);

                // The read allows sharing, so a file that SimHub holds open can still be scored.
                var json = ReadAllTextSharedForPluginOverview(path);
                if (string.IsNullOrWhiteSpace(json))
                    return score;

                JObject root;
                try
                {
                    root = JObject.Parse(json);
                }
                catch
                {
                    return score;
                }

                var cs = root["ChannelSettings"] as JObject;
                if (cs == null)
                    return score;

                // Each metadata field is scored on its own and the results add up, so a file whose
                // name, device name and hardware IDs all match outranks one that matches a single
                // field.
                var metaTokens = new[] { "Name", "OutputId", "OutputDeviceId", "HardwareID1", "HardwareID2", "HardwareID3", "DeviceName", "FriendlyName", "DriverName" };
                foreach (var token in metaTokens)
                {
                    var value = cs[token];
                    if (value != null)
                        score += ScoreNormalizedDeviceTextMatchForPluginOverview(NormalizeSetupAssistantDeviceMatchKey(value.ToString()), deviceKey, 1100);
                }

                // The 50-point bonus only breaks ties between otherwise similar files. It is only
                // added once the file already matches the device, so it never lifts a file with no
                // device match above the zero cut-off.
                if (score > 0 && cs["EffectToChannelsMapStore"] is JObject)
                    score += 50;
            }
            catch
            {
            }

            return score;
        }

        /// <summary>
        /// Returns a graded match score between two normalized keys: an exact match scores highest,
        /// then the haystack containing the needle, then the needle containing a haystack of 6 or
        /// more characters, and otherwise a small sum for needle tokens found in the haystack. With
        /// base 700 and a 10-character needle these give 710, 610, and 450 plus the haystack
        /// length.
        /// </summary>
        private static int ScoreNormalizedDeviceTextMatchForPluginOverview(string haystackKey, string needleKey, int exactBase)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(haystackKey) || string.IsNullOrWhiteSpace(needleKey))
                    return 0;

                // The length bonus is capped at 200, so an exact match at base 700 can reach at
                // most 900 and never crosses into the range that base 1100 gives.
                if (string.Equals(haystackKey, needleKey, StringComparison.OrdinalIgnoreCase))
                    return exactBase + Math.Min(200, needleKey.Length);

                if (haystackKey.Contains(needleKey))
                    return exactBase - 100 + Math.Min(160, needleKey.Length);

                // The minimum length of 6 stops a short haystack such as a generic word from
                // matching inside almost any device key.
                if (needleKey.Contains(haystackKey) && haystackKey.Length >= 6)
                    return exactBase - 250 + Math.Min(120, haystackKey.Length);

                var score = 0;
                // Tokens shorter than 3 characters are skipped, and each matching token adds four
                // points per character, capped at 70. For example, a 5-character token adds 20 and
                // a 20-character token adds 70.
                foreach (var token in SplitDeviceMatchTokensForPluginOverview(needleKey))
                {
                    if (token.Length >= 3 && haystackKey.Contains(token))
                        score += Math.Min(70, token.Length * 4);
                }
                return score;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads a whole file as text and returns an empty string for a blank path, a missing file,
        /// or a read that fails twice.
        /// </summary>
        private static string ReadAllTextSharedForPluginOverview(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return string.Empty;

                // Allowing ReadWrite and Delete sharing lets the read succeed while another
                // process has the file open for writing or deletion.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                // The second attempt uses File.ReadAllText as a plain fallback, and any failure
                // there ends as an empty string.
                try { return File.ReadAllText(path); }
                catch { return string.Empty; }
            }
        }
        /// <summary>
        /// Builds the ranked list of saved SimHub routing JSON files: the two fixed ShakeIT
        /// settings file names under each likely SimHub folder, plus a bounded search for other
        /// JSON files that look like routing settings. Files whose path looks like the main
        /// bass-shaker settings come first, then newer files, with at most 60 kept. The result is
        /// cached for 1.8 seconds.
        /// </summary>
        private static IEnumerable<string> GetSimHubShakeItSettingsCandidatesForPluginOverview()
        {
            // Routing probes are read-only and run from a WPF overview.  Keep this quick with a
            // small cache plus common SimHub locations and bounded searches.
            try
            {
                var nowUtc = DateTime.UtcNow;
                // An empty cached list is never returned, so a probe that found nothing is
                // repeated on the next call instead of being trusted for the cache period.
                if (_simHubSavedRoutingCandidateCache != null && _simHubSavedRoutingCandidateCache.Count > 0)
                {
                    // A copy of the cache is returned so callers cannot change the cached list.
                    if ((nowUtc - _simHubSavedRoutingCandidateCacheUtc).TotalMilliseconds < 1800)
                        return _simHubSavedRoutingCandidateCache.ToList();
                }
            }
            catch
            {
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var candidates = new List<string>();

            // The fixed file names are added only when the file exists, and every path passes
            // through the same seen set that the folder searches use, so each file appears once.
            Action<string> add = path =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(path))
                        return;

                    var full = Path.GetFullPath(path);
                    if (!seen.Add(full))
                        return;

                    if (File.Exists(full))
                        candidates.Add(full);
                }
                catch
                {
                }
            };

            try
            {
                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // Walks from the application's base folder up through every parent to the drive
                // root, so a PluginsData folder is found whether the app runs from the SimHub
                // folder or from a subfolder of it.
                for (var d = string.IsNullOrWhiteSpace(baseDirectory) ? null : new DirectoryInfo(baseDirectory); d != null; d = d.Parent)
                {
                    add(Path.Combine(d.FullName, "PluginsData", "Common", "ShakeITBassShakersSettings.json"));
                    add(Path.Combine(d.FullName, "PluginsData", "Common", "ShakeITBSV3Settings.json"));
                    AddSimHubRoutingJsonCandidatesForPluginOverview(candidates, seen, Path.Combine(d.FullName, "PluginsData"));
                }
            }
            catch
            {
            }

            try
            {
                // The same fixed names and search are tried under both Program Files folders,
                // because SimHub may sit under either one.
                var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                add(Path.Combine(programFilesX86, "SimHub", "PluginsData", "Common", "ShakeITBassShakersSettings.json"));
                add(Path.Combine(programFilesX86, "SimHub", "PluginsData", "Common", "ShakeITBSV3Settings.json"));
                AddSimHubRoutingJsonCandidatesForPluginOverview(candidates, seen, Path.Combine(programFilesX86, "SimHub", "PluginsData"));
            }
            catch
            {
            }

            try
            {
                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                add(Path.Combine(programFiles, "SimHub", "PluginsData", "Common", "ShakeITBassShakersSettings.json"));
                add(Path.Combine(programFiles, "SimHub", "PluginsData", "Common", "ShakeITBSV3Settings.json"));
                AddSimHubRoutingJsonCandidatesForPluginOverview(candidates, seen, Path.Combine(programFiles, "SimHub", "PluginsData"));
            }
            catch
            {
            }

            try
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                add(Path.Combine(local, "SimHub", "PluginsData", "Common", "ShakeITBassShakersSettings.json"));
                add(Path.Combine(local, "SimHub", "PluginsData", "Common", "ShakeITBSV3Settings.json"));
                // Under local and roaming application data, and under Documents, the search starts
                // at the SimHub folder itself rather than at PluginsData.
                AddSimHubRoutingJsonCandidatesForPluginOverview(candidates, seen, Path.Combine(local, "SimHub"));
            }
            catch
            {
            }

            try
            {
                var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                add(Path.Combine(roaming, "SimHub", "PluginsData", "Common", "ShakeITBassShakersSettings.json"));
                add(Path.Combine(roaming, "SimHub", "PluginsData", "Common", "ShakeITBSV3Settings.json"));
                AddSimHubRoutingJsonCandidatesForPluginOverview(candidates, seen, Path.Combine(roaming, "SimHub"));
            }
            catch
            {
            }

            try
            {
                var documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                add(Path.Combine(documents, "SimHub", "PluginsData", "Common", "ShakeITBassShakersSettings.json"));
                add(Path.Combine(documents, "SimHub", "PluginsData", "Common", "ShakeITBSV3Settings.json"));
                AddSimHubRoutingJsonCandidatesForPluginOverview(candidates, seen, Path.Combine(documents, "SimHub"));
            }
            catch
            {
            }

            try
            {
                // A null current directory becomes an empty string, so the paths are built
                // relative to it and the call does not throw.
                add(Path.Combine(Environment.CurrentDirectory ?? string.Empty, "PluginsData", "Common", "ShakeITBassShakersSettings.json"));
                add(Path.Combine(Environment.CurrentDirectory ?? string.Empty, "PluginsData", "Common", "ShakeITBSV3Settings.json"));
                AddSimHubRoutingJsonCandidatesForPluginOverview(candidates, seen, Path.Combine(Environment.CurrentDirectory ?? string.Empty, "PluginsData"));
            }
            catch
            {
            }

            try
            {
                // Files are checked for existence again because time may have passed since they
                // were added. Example: a ShakeITBSV3Settings.json file written last month sorts
                // above an unrelated profile JSON written today, because the primary-name check
                // comes before the timestamp.
                candidates = candidates
                    .Where(f => !string.IsNullOrWhiteSpace(f) && File.Exists(f))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(f => LooksLikePrimarySimHubRoutingSettingsFileForPluginOverview(f) ? 1 : 0)
                    .ThenByDescending(f => SafeGetLastWriteTimeUtcForPluginOverview(f))
                    .Take(60)
                    .ToList();

                // The cache stores its own copy, so later changes to the returned list do not
                // change it.
                _simHubSavedRoutingCandidateCache = candidates.ToList();
                _simHubSavedRoutingCandidateCacheUtc = DateTime.UtcNow;
            }
            catch
            {
            }

            return candidates;
        }
        /// <summary>
        /// Adds JSON files under a root that look like SimHub routing settings, adding at most 80
        /// per root and sharing the caller's seen set so files already listed are skipped.
        /// </summary>
        private static void AddSimHubRoutingJsonCandidatesForPluginOverview(List<string> candidates, HashSet<string> seen, string root)
        {
            try
            {
                if (candidates == null || seen == null || string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                    return;

                // The UI must stay responsive, so this is a small bounded search.
                var added = 0;
                // The enumeration stops after 1200 folders or 260 files, and the 80-file limit
                // below then caps how many of those are accepted, so a large folder tree costs a
                // bounded amount of work.
                foreach (var f in EnumerateFilesSafeForPluginOverview(root, "*.json", maxDirectories: 1200, maxFiles: 260))
                {
                    try
                    {
                        if (added >= 80)
                            break;

                        if (!LooksLikeSimHubRoutingSettingsFileForPluginOverview(f))
                            continue;

                        var full = Path.GetFullPath(f);
                        if (!seen.Add(full))
                            continue;

                        candidates.Add(full);
                        added++;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lists matching files under a root by depth-first traversal, stopping once maxDirectories
        /// folders have been visited or maxFiles files have been found. A folder that cannot be
        /// listed is skipped without ending the walk, and any partial results are still returned.
        /// </summary>
        private static IEnumerable<string> EnumerateFilesSafeForPluginOverview(string root, string pattern, int maxDirectories, int maxFiles)
        {
            var results = new List<string>();
            try
            {
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                    return results;

                // An explicit stack rather than recursion keeps deep trees from growing the call
                // stack, and the folder counter includes the root.
                var stack = new Stack<string>();
                stack.Push(root);
                var directories = 0;
                while (stack.Count > 0 && directories < maxDirectories && results.Count < maxFiles)
                {
                    var current = stack.Pop();
                    directories++;
                    try
                    {
                        foreach (var file in Directory.GetFiles(current, pattern))
                        {
                            results.Add(file);
                            if (results.Count >= maxFiles)
                                break;
                        }
                    }
                    catch
                    {
                    }

                    // This second check stops the walk before more child folders are pushed once
                    // the file limit is reached inside a folder.
                    if (results.Count >= maxFiles)
                        break;

                    try
                    {
                        foreach (var child in Directory.GetDirectories(current))
                            stack.Push(child);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return results;
        }

        /// <summary>
        /// Decides whether a path looks like the main ShakeIT bass-shaker settings by testing the
        /// normalized file and folder name for fixed substrings. It is used only as the first sort
        /// key, so a false result just moves the file down the list.
        /// </summary>
        private static bool LooksLikePrimarySimHubRoutingSettingsFileForPluginOverview(string path)
        {
            try
            {
                var key = NormalizeSetupAssistantDeviceMatchKey((Path.GetFileName(path) ?? string.Empty) + " " + (Path.GetDirectoryName(path) ?? string.Empty));
                return key.Contains("shakeitbass") ||
                       key.Contains("shakeitbsv3") ||
                       key.Contains("bassshaker") ||
                       key.Contains("bassshakers") ||
                       (key.Contains("shake") && key.Contains("bass"));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tests whether a JSON file is worth treating as SimHub routing settings: it must be
        /// non-empty, at most 4 MiB (4,194,304 bytes), recent or in an interesting path, and
        /// contain at least one known routing key.
        /// </summary>
        private static bool LooksLikeSimHubRoutingSettingsFileForPluginOverview(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return false;

                var info = new FileInfo(path);
                // The size limit keeps large unrelated JSON files from being read in full on the
                // UI path.
                if (info.Length <= 0 || info.Length > 4 * 1024 * 1024)
                    return false;

                var key = NormalizeSetupAssistantDeviceMatchKey((Path.GetFileName(path) ?? string.Empty) + " " + (Path.GetDirectoryName(path) ?? string.Empty));
                var interestingPath = key.Contains("shake") || key.Contains("bass") ||
                                      key.Contains("channel") || key.Contains("channels") ||
                                      key.Contains("sound") || key.Contains("output") ||
                                      key.Contains("profile") || key.Contains("setting");

                // A file whose path has none of the listed words is accepted only if it was
                // written in the last 90 days. A file in an interesting path is kept at any age.
                if (!interestingPath && SafeGetLastWriteTimeUtcForPluginOverview(path) < DateTime.UtcNow.AddDays(-90))
                    return false;

                var text = ReadAllTextSharedForPluginOverview(path);
                if (string.IsNullOrWhiteSpace(text))
                    return false;

                // The check is a plain case-insensitive text search, so the file does not have to
                // parse as JSON to pass here.
                return text.IndexOf("EffectToChannelsMapStore", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       text.IndexOf("MapsStore", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       text.IndexOf("GlobalChannelsSettings", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads routed effect labels for a channel from SimHub's running sound-output objects
        /// rather than from files. Candidates tied at the best positive score are all read and
        /// their labels merged. When nothing scores above zero, a lone enabled candidate is still
        /// used.
        /// </summary>
        private List<string> TryGetLiveSimHubRoutedEffectsForPluginOverview(string device, int channel, string zoneId, string shaker, out string sourceLabel)
        {
            sourceLabel = string.Empty;
            var result = new List<string>();

            try
            {
                if (channel <= 0)
                    return result;

                // Plugin or its PluginManager can be null, for example before the plugin is
                // attached, and then nothing is probed.
                var manager = Plugin?.PluginManager;
                if (manager == null)
                    return result;

                var candidates = GetCachedLiveSimHubEffectMapCandidatesForPluginOverview(manager);
                if (candidates == null || candidates.Count <= 0)
                    return result;

                var deviceKey = NormalizeSetupAssistantDeviceMatchKey(device);
                // The score uses device, channel, zone and shaker together, so candidates for
                // other devices or zones fall below the one that matches this route.
                var scored = candidates
                    .Select(c => new { Candidate = c, Score = ScoreSimHubLiveEffectMapCandidateForRoute(c, deviceKey, channel, zoneId, shaker) })
                    .OrderByDescending(c => c.Score)
                    .ToList();

                var bestScore = scored.Count > 0 ? scored[0].Score : 0;
                var selectedCandidates = new List<SimHubLiveEffectMapCandidate>();
                // When the best score is positive, every candidate with exactly that score is
                // kept, so two output managers that match equally both add their labels.
                if (bestScore > 0)
                {
                    selectedCandidates = scored
                        .Where(c => c.Score == bestScore)
                        .Select(c => c.Candidate)
                        .ToList();
                }
                else if (candidates.Count == 1 && candidates[0].IsEnabled)
                {
                    // A single enabled output manager is treated as the current one even without a match.
                    selectedCandidates.Add(candidates[0]);
                }
                else
                {
                    return result;
                }

                // The source label is set before any label is read, so a matched candidate with no
                // effects on this channel still reports the live source with an empty list.
                if (selectedCandidates.Count > 0)
                    sourceLabel = "SimHub live Sound Output";

                // Labels are de-duplicated with an exact, case-sensitive check, while the final
                // sort ignores case.
                foreach (var candidate in selectedCandidates)
                {
                    var labels = ReadLiveSimHubEffectMapLabelsForPluginOverview(candidate.Store, channel);
                    foreach (var label in labels)
                    {
                        if (!result.Contains(label))
                            result.Add(label);
                    }
                }

                result.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Returns the live effect-map candidates, reusing the last probe if it is under 650 ms old
        /// so that rapid UI refreshes do not repeat the probe.
        /// </summary>
        private List<SimHubLiveEffectMapCandidate> GetCachedLiveSimHubEffectMapCandidatesForPluginOverview(object manager)
        {
            try
            {
                var now = DateTime.UtcNow;
                // Unlike the file cache, an empty candidate list is cached too, so an unsuccessful
                // probe is not retried until 650 ms have passed.
                if (_simHubLiveRoutingProbeCache != null && (now - _simHubLiveRoutingProbeCacheUtc).TotalMilliseconds < 650)
                    return _simHubLiveRoutingProbeCache;

                var candidates = new List<SimHubLiveEffectMapCandidate>();
                CollectTargetedLiveSimHubBassShakersEffectMapCandidatesForPluginOverview(manager, candidates);

                _simHubLiveRoutingProbeCache = candidates;
                _simHubLiveRoutingProbeCacheUtc = now;
                return candidates;
            }
            catch
            {
                // After an exception the cache is left as it was and an empty list is returned.
                return new List<SimHubLiveEffectMapCandidate>();
            }
        }

        /// <summary>
        /// Finds the ShakeIT sound plugin, gathers its output managers from the Output,
        /// Settings.OutputManager and Settings.CurrentOutputManager members, and adds effect-map
        /// candidates from each distinct manager.
        /// </summary>
        private static void CollectTargetedLiveSimHubBassShakersEffectMapCandidatesForPluginOverview(object manager, List<SimHubLiveEffectMapCandidate> candidates)
        {
            try
            {
                if (manager == null || candidates == null)
                    return;

                // The generated-actions lookup is tried only when the direct instance lookup finds
                // nothing.
                var soundPlugin = FindManualSimHubBassShakersPluginInstanceForPluginOverview(manager);
                if (soundPlugin == null)
                    soundPlugin = FindManualSimHubBassShakersPluginFromGeneratedActionsForPluginOverview(manager);

                if (soundPlugin == null)
                    return;

                var roots = new List<NamedObjectForPluginOverview>();
                // The root names become prefixes of each candidate's path label.
                AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, "ShakeITBSV3Plugin", soundPlugin, "Output");

                var settings = GetNamedMemberValueForManualSimHubProbeForPluginOverview(soundPlugin, "Settings");
                if (settings != null)
                {
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, "ShakeITBSV3Plugin.Settings", settings, "OutputManager");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, "ShakeITBSV3Plugin.Settings", settings, "CurrentOutputManager");
                }

                // Reference equality is used so that one manager object reached through two
                // members, such as OutputManager and CurrentOutputManager, is probed only once,
                // whatever equality its own type defines.
                var probedRoots = new HashSet<object>(ReferenceEqualityComparerForPluginOverview.Instance);
                foreach (var root in roots)
                {
                    if (root == null || root.Value == null)
                        continue;

                    var rootType = SafeTypeNameForManualProbe(root.Value);
                    // A root is probed only if its type name contains "OutputManager", so a member
                    // of another type with the same name is skipped.
                    if (rootType.IndexOf("SoundOutputManager", StringComparison.OrdinalIgnoreCase) < 0 &&
                        rootType.IndexOf("OutputManager", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    if (!probedRoots.Add(root.Value))
                        continue;

                    AddTargetedLiveSimHubBassOutputCandidatesForPluginOverview(root.Name, root.Value, candidates);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks through up to three channel-settings dictionaries on an output manager and adds a
        /// candidate for each entry that holds an EffectToChannelsMapStore.
        /// </summary>
        private static void AddTargetedLiveSimHubBassOutputCandidatesForPluginOverview(string rootName, object outputManager, List<SimHubLiveEffectMapCandidate> candidates)
        {
            try
            {
                if (outputManager == null || candidates == null)
                    return;

                // All three dictionary names are tried and any that exist are probed, with the
                // reference set below skipping one that returns the same object as another.
                var dictionaryNames = new[] { "ChannelsSettingsV3", "ChannelsSettingsEx", "ChannelsSettings" };
                var dictionaries = new List<NamedObjectForPluginOverview>();
                foreach (var dictionaryName in dictionaryNames)
                {
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(dictionaries, rootName, outputManager, dictionaryName);
                }

                var probedDictionaries = new HashSet<object>(ReferenceEqualityComparerForPluginOverview.Instance);
                foreach (var dictionaryRoot in dictionaries)
                {
                    if (dictionaryRoot == null || dictionaryRoot.Value == null)
                        continue;

                    if (!probedDictionaries.Add(dictionaryRoot.Value))
                        continue;

                    foreach (var item in EnumerateManualSimHubDictionaryEntriesForPluginOverview(dictionaryRoot.Value, 24).ToList())
                    {
                        if (item == null || item.Value == null)
                            continue;

                        // The plain member lookup is tried first and the manual probe is used only
                        // when it returns null.
                        var store = GetNamedMemberValueForPluginOverview(item.Value, "EffectToChannelsMapStore") ??
                                    GetNamedMemberValueForManualSimHubProbeForPluginOverview(item.Value, "EffectToChannelsMapStore");

                        if (store == null)
                            continue;

                        // The path label is the dictionary's name, or the root name if that is
                        // null, followed by a dot and the sanitized entry name.
                        AddLiveSimHubEffectMapCandidateForPluginOverview(item.Value, store, candidates, (dictionaryRoot.Name ?? rootName ?? string.Empty) + "." + SanitizeManualSimHubProbePathTokenForPluginOverview(item.Name));
                    }
                }
            }
            catch
            {
            }
        }
    }
}
