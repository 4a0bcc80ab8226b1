using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;

namespace EVLEREN
{
    public partial class EVLERENPlugin : IPlugin, IDataPlugin, IWPFSettings, INotifyPropertyChanged
    {
        // ===== FOV per-game map load =====
        private void LoadFovGameMap()
        {
            _fovGameMap.Clear();
            try
            {
                var p = GetFovGameMapFilePath();
                if (!File.Exists(p))
                {
                    FovGameMappingStatus = "Map file missing";
                    return;
                }

                var lines = File.ReadAllLines(p);
                foreach (var raw in lines)
                {
                    var line = raw?.Trim();
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    if (line.StartsWith("#")) continue;

                    // Format: GameId=AXIS[|CUSTOM ADVICE]
                    var idx = line.IndexOf('=');
                    if (idx <= 0) continue;

                    var gameId = line.Substring(0, idx).Trim();
                    var raw2 = line.Substring(idx + 1).Trim();
                    if (string.IsNullOrWhiteSpace(gameId) || string.IsNullOrWhiteSpace(raw2)) continue;

                    var axis = raw2;
                    var customAdvice = "";
                    var barIdx = raw2.IndexOf('|');
                    if (barIdx >= 0)
                    {
                        axis = raw2.Substring(0, barIdx).Trim();
                        customAdvice = raw2.Substring(barIdx + 1).Trim();
                    }
                    if (string.IsNullOrWhiteSpace(axis)) continue;

                    _fovGameMap[gameId] = (axis.ToUpperInvariant(), customAdvice);
                }

                FovGameMappingStatus = $"Map loaded ({_fovGameMap.Count} entries)";
            }
            catch (Exception ex)
            {
                FovGameMappingStatus = "Map load failed: " + ex.Message;
            }
        }

        public string GetFovGameMapPath()
        {
            try { return GetFovGameMapFilePath(); } catch { return string.Empty; }
        }

        public void ReloadFovGameMap()
        {
            try
            {
                EnsureFovGameMapFileExists();
                LoadFovGameMap();
                UpdateFovGameAdvice(_currentGameId);
                NotifySettingsUiChanged();
            }
            catch { /* ignore */ }
        }

        // ===== AutoStart settings =====
        public bool AutoStartEnabled { get; set; } = false;

        public string AutoStartMapPath
        {
            get
            {
                try { return GetAutoStartMapFilePath(); } catch { return string.Empty; }
            }
        }

// ===== Tab 4 (App AutoStart) UI state =====
        public string AutoStartSelectedGameId
        {
            get => _autoStartSelectedGameId;
            set
            {
                var v = string.IsNullOrWhiteSpace(value) ? "*" : value.Trim();
                if (string.Equals(_autoStartSelectedGameId, v, StringComparison.OrdinalIgnoreCase))
                    return;

                // Cleanup/persist the rows of the current selection before switching
                
try
{
    if (_autoStartUiReady && !_autoStartLoadingRows)
    {
        SaveSelectedGameRowsIntoMap();
        SaveAutoStartMap();
    }
}
catch { }
_autoStartSelectedGameId = v;
                RaisePropertyChanged(nameof(AutoStartSelectedGameId));
            }
        }

        public AutoStartRow AutoStartSelectedRow
        {
            get => _autoStartSelectedRow;
            set { _autoStartSelectedRow = value; RaisePropertyChanged(nameof(AutoStartSelectedRow)); }
        }

        private string GetAutoStartMapFilePath()
        {
            var pluginsDataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "EVLEREN");
            if (!Directory.Exists(pluginsDataDir)) Directory.CreateDirectory(pluginsDataDir);
            return Path.Combine(pluginsDataDir, "EVLEREN_AppAutoStart.ini");
        }

        private void RefreshAutoStartKnownGames()
        {
            try
            {
                var list = new List<string>();
                list.Add("*");
                list.AddRange(_fovGameMap.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));

                var app = Application.Current;
                if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
                {
                    app.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        AutoStartKnownGames.Clear();
                        foreach (var it in list) AutoStartKnownGames.Add(it);
                    }));
                }
                else
                {
                    AutoStartKnownGames.Clear();
                    foreach (var it in list) AutoStartKnownGames.Add(it);
                }
            }
            catch { /* ignore */ }
        }

        private void EnsureAutoStartMapFileExists()
        {
            try
            {
                var p = GetAutoStartMapFilePath();
                if (!File.Exists(p))
                {
                    var lines = new List<string>();
                    lines.Add("# EVLEREN App AutoStart map");
                    lines.Add("# Sections: [*] = global, [GameId] = per game");
                    lines.Add("# Each row: enabled=0/1 | type=exe/steam | exe=\"...\" | steam=123 | args=... | delayMs=... | close=0/1 | kill=0/1");
                    lines.Add("");
                    lines.Add("[*]");
                    lines.Add("enabled=0 | type=exe | exe=\"\" | args= | delayMs=0 | close=0 | kill=0");
                    lines.Add("");

                    foreach (var g in _fovGameMap.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    {
                        lines.Add("[" + g + "]");
                        lines.Add("enabled=0 | type=exe | exe=\"\" | args= | delayMs=0 | close=0 | kill=0");
                        lines.Add("");
                    }

                    File.WriteAllLines(p, lines, Encoding.UTF8);
                }
            }
            catch
            {
                // ignore
            }
        }


        // ===== Tab 4 app autostart: UI persistence (simple INI file) =====
        private static string Unquote(string s)
        {
            if (s == null) return "";
            s = s.Trim();
            if (s.Length >= 2 && ((s.StartsWith("\"") && s.EndsWith("\"")) || (s.StartsWith("'") && s.EndsWith("'"))))
                return s.Substring(1, s.Length - 2);
            return s;
        }

        private void LoadAutoStartMap()
        {
            _autoStartMap.Clear();
            try
            {
                var p = GetAutoStartMapFilePath();
                if (!File.Exists(p))
                {
                    AutoStartMappingStatus = "AutoStart: map file missing";
                    RaisePropertyChanged(nameof(AutoStartMappingStatus));
                    return;
                }

                string current = "*";
                _autoStartMap[current] = new List<AutoStartEntry>();

                foreach (var raw in File.ReadAllLines(p))
                {
                    var line = raw?.Trim();
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith(";")) continue;

                    // Section header
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        current = line.Substring(1, line.Length - 2).Trim();
                        if (string.IsNullOrWhiteSpace(current)) current = "*";
                        if (!_autoStartMap.ContainsKey(current))
                            _autoStartMap[current] = new List<AutoStartEntry>();
                        continue;
                    }

                    // Row (split by '|')
                    var segs = line.Split('|').Select(x => (x ?? "").Trim()).Where(x => x.Length > 0).ToList();
                    if (segs.Count == 0) continue;

                    var e = new AutoStartEntry { Enabled = false, Type = "exe", ExePath = "", SteamAppId = "", Args = "", DelayMs = 0, CloseOnExit = false, KillOnExit = false };

                    foreach (var seg in segs)
                    {
                        var idx = seg.IndexOf('=');
                        if (idx <= 0) continue;
                        var key = seg.Substring(0, idx).Trim().ToLowerInvariant();
                        var val = seg.Substring(idx + 1).Trim();

                        if (key == "enabled")
                            e.Enabled = (val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase));
                        else if (key == "type")
                            e.Type = string.IsNullOrWhiteSpace(val) ? "exe" : val.Trim().ToLowerInvariant();
                        else if (key == "exe")
                            e.ExePath = Unquote(val);
                        else if (key == "steam" || key == "steamappid" || key == "appid")
                            e.SteamAppId = Unquote(val);
                        else if (key == "args")
                            e.Args = val;
                        else if (key == "delayms")
                        {
                            int d; if (int.TryParse(val, out d)) e.DelayMs = Math.Max(0, Math.Min(300000, d));
                        }
                        else if (key == "close")
                            e.CloseOnExit = (val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase));
                        else if (key == "kill")
                            e.KillOnExit = (val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase));
                    }

                    _autoStartMap[current].Add(e);
                }

                AutoStartMappingStatus = $"AutoStart: loaded ({_autoStartMap.Sum(kvp => kvp.Value.Count)} entries)";
                RaisePropertyChanged(nameof(AutoStartMappingStatus));
            }
            catch (Exception ex)
            {
                AutoStartMappingStatus = "AutoStart: load failed: " + ex.Message;
                RaisePropertyChanged(nameof(AutoStartMappingStatus));
            }
        }

        private void SaveAutoStartMap()
        {
            try
            {
                var p = GetAutoStartMapFilePath();
                var lines = new List<string>();
                lines.Add("# EVLEREN App AutoStart map");
                lines.Add("# Each row: enabled=0/1 | type=exe/steam | exe=\"...\" | steam=123 | args=... | delayMs=... | close=0/1 | kill=0/1");
                lines.Add("");

                foreach (var kvp in _autoStartMap.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    lines.Add("[" + kvp.Key + "]");
                    foreach (var e in kvp.Value)
                    {
                        if (e == null) continue;
                        var sb = new StringBuilder();
                        sb.Append("enabled=" + (e.Enabled ? "1" : "0"));
                        sb.Append(" | type=" + (string.IsNullOrWhiteSpace(e.Type) ? "exe" : e.Type));
                        if ((e.Type ?? "exe") == "steam")
                            sb.Append(" | steam=" + e.SteamAppId);
                        else
                            sb.Append(" | exe=\"" + (e.ExePath ?? "").Replace("\"", "") + "\"");
                        if (!string.IsNullOrWhiteSpace(e.Args))
                            sb.Append(" | args=" + e.Args);
                        if (e.DelayMs > 0)
                            sb.Append(" | delayMs=" + e.DelayMs);
                        sb.Append(" | close=" + (e.CloseOnExit ? "1" : "0"));
                        sb.Append(" | kill=" + (e.KillOnExit ? "1" : "0"));
                        lines.Add(sb.ToString());
                    }
                    lines.Add("");
                }

                File.WriteAllLines(p, lines, Encoding.UTF8);
                AutoStartMappingStatus = $"AutoStart: saved ({_autoStartMap.Sum(kvp => kvp.Value.Count)} entries)";
                RaisePropertyChanged(nameof(AutoStartMappingStatus));
            }
            catch (Exception ex)
            {
                AutoStartMappingStatus = "AutoStart: save failed: " + ex.Message;
                RaisePropertyChanged(nameof(AutoStartMappingStatus));
            }
        }

        private void LoadAutoStartRowsForSelectedGame()
        {
            try
            {
                _autoStartLoadingRows = true;
                AutoStartRows.Clear();
                var g = string.IsNullOrWhiteSpace(AutoStartSelectedGameId) ? "*" : AutoStartSelectedGameId.Trim();
                if (!_autoStartMap.TryGetValue(g, out var list))
                    list = new List<AutoStartEntry>();

                foreach (var e in list)
                {
                    if (e == null) continue;
                    AutoStartRows.Add(new AutoStartRow
                    {
                        Enabled = e.Enabled,
                        Type = string.IsNullOrWhiteSpace(e.Type) ? "exe" : e.Type,
                        ExePath = e.ExePath ?? "",
                        SteamAppId = e.SteamAppId ?? "",
                        Args = e.Args ?? "",
                        DelayMs = e.DelayMs,
                        CloseOnExit = e.CloseOnExit,
                        KillOnExit = e.KillOnExit
                    });
                }

                RaisePropertyChanged(nameof(AutoStartRows));
            }
            catch { /* ignore */ }
            finally
            {
                _autoStartLoadingRows = false;
            }
        }

        private void SaveSelectedGameRowsIntoMap()
        {
            try
            {
                var g = string.IsNullOrWhiteSpace(AutoStartSelectedGameId) ? "*" : AutoStartSelectedGameId.Trim();
                var list = new List<AutoStartEntry>();
                foreach (var r in AutoStartRows)
                {
                    if (r == null) continue;
                    list.Add(new AutoStartEntry
                    {
                        Enabled = r.Enabled,
                        Type = string.IsNullOrWhiteSpace(r.Type) ? "exe" : r.Type.Trim().ToLowerInvariant(),
                        ExePath = r.ExePath ?? "",
                        SteamAppId = r.SteamAppId ?? "",
                        Args = r.Args ?? "",
                        DelayMs = r.DelayMs,
                        CloseOnExit = r.CloseOnExit,
                        KillOnExit = r.KillOnExit
                    });
                }
                _autoStartMap[g] = list;
            }
            catch { /* ignore */ }
        }


        public void AutoStartUiUseActiveGame()
        {
            try
            {
                AutoStartSelectedGameId = string.IsNullOrWhiteSpace(_currentGameId) ? "*" : _currentGameId;
                AutoStartUiReload();
                NotifySettingsUiChanged();
            }
            catch { }
        }

        public void AutoStartUiReload()
        {
            try
            {
                EnsureAutoStartMapFileExists();
                RefreshAutoStartKnownGames();
                LoadAutoStartMap();
                LoadAutoStartRowsForSelectedGame();
                RaisePropertyChanged(nameof(AutoStartMapPath));
            
_autoStartUiReady = true;
NotifySettingsUiChanged();
            }
            catch { }
        }

        public void AutoStartUiGameChanged()
        {
            // Called from the Game combo
            try
            {
                EnsureAutoStartMapFileExists();
                LoadAutoStartMap();
                LoadAutoStartRowsForSelectedGame();
                RaisePropertyChanged(nameof(AutoStartMapPath));
                NotifySettingsUiChanged();
            }
            catch { }
        }

        public void AutoStartUiSave()
        {
            try
            {
                SaveSelectedGameRowsIntoMap();
                SaveAutoStartMap();
                NotifySettingsUiChanged();
            }
            catch { }
        }

        public void AutoStartUiAddRow()
        {
            try
            {
                AutoStartRows.Add(new AutoStartRow { Enabled = false, Type = "exe" });
                SaveSelectedGameRowsIntoMap();
                SaveAutoStartMap();
                NotifySettingsUiChanged();
            }
            catch { }
        }

        public void AutoStartUiRemoveSelectedRow()
        {
            try
            {
                if (AutoStartSelectedRow == null) return;
                AutoStartRows.Remove(AutoStartSelectedRow);
                AutoStartSelectedRow = null;
                SaveSelectedGameRowsIntoMap();
                SaveAutoStartMap();
                NotifySettingsUiChanged();
            }
            catch { }
        }

        private IEnumerable<AutoStartEntry> GetAutoStartEntriesForGame(string gameId)
        {
            var list = new List<AutoStartEntry>();
            if (_autoStartMap.TryGetValue("*", out var a) && a != null) list.AddRange(a);
            if (!string.IsNullOrWhiteSpace(gameId) && _autoStartMap.TryGetValue(gameId.Trim(), out var b) && b != null)
                list.AddRange(b);
            return list.Where(e => e != null && e.Enabled);
        }

        private static string CanonicalExe(string p)
        {
            try { return Path.GetFullPath(p ?? "").Trim(); } catch { return (p ?? "").Trim(); }
        }

        private void AutoStart_OnSessionStarted(string gameId)
        {
            if (!AutoStartEnabled) return;
            try
            {
                EnsureAutoStartMapFileExists();
                LoadAutoStartMap();

                foreach (var entry in GetAutoStartEntriesForGame(gameId))
                {
                    // Steam autostart: launch via steam:// protocol
                    if (string.Equals((entry.Type ?? "exe").Trim(), "steam", StringComparison.OrdinalIgnoreCase))
                    {
                        var appId = (entry.SteamAppId ?? "").Trim();
                        if (string.IsNullOrWhiteSpace(appId)) continue;
                        if (!appId.All(char.IsDigit)) continue;
                        var delay = Math.Max(0, entry.DelayMs);
                        _ = Task.Run(async () =>
                        {
                            if (delay > 0) await Task.Delay(delay).ConfigureAwait(false);
                            try
                            {
                                var psi = new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = "explorer.exe",
                                    Arguments = "steam://rungameid/" + appId,
                                    UseShellExecute = true
                                };
                                System.Diagnostics.Process.Start(psi);
                            }
                            catch { }
                        });
                        continue;
                    }

                    var exe = CanonicalExe(entry.ExePath);
                    if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe)) continue;

                    // Avoid duplicates if same exe and entry already tracked
                    lock (_autoStartLaunched)
                    {
                        if (_autoStartLaunched.Any(x => string.Equals(CanonicalExe(x.Item2.ExePath), exe, StringComparison.OrdinalIgnoreCase)))
                            continue;
                    }

                    var args = entry.Args ?? "";
                    var delayMs = Math.Max(0, entry.DelayMs);

                    _ = Task.Run(async () =>
                    {
                        if (delayMs > 0) await Task.Delay(delayMs).ConfigureAwait(false);
                        try
                        {
                            var psi = new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = exe,
                                Arguments = args,
                                UseShellExecute = true,
                                WorkingDirectory = Path.GetDirectoryName(exe) ?? ""
                            };
                            var p = System.Diagnostics.Process.Start(psi);
                            if (p != null)
                            {
                                lock (_autoStartLaunched)
                                {
                                    _autoStartLaunched.Add((gameId, entry, p));
                                }
                            }
                        }
                        catch { }
                    });
                }
            }
            catch { /* ignore */ }
        }

        private void AutoStart_OnSessionStopped(string gameId)
        {
            if (!AutoStartEnabled) return;
            try
            {
                List<(string, AutoStartEntry, System.Diagnostics.Process)> procs;
                lock (_autoStartLaunched)
                {
                    procs = _autoStartLaunched.ToList();
                    _autoStartLaunched.Clear();
                }

                foreach (var it in procs)
                {
                    var e = it.Item2;
                    var p = it.Item3;
                    if (e == null || p == null) continue;
                    if (!(e.CloseOnExit || e.KillOnExit)) continue;

                    try
                    {
                        if (p.HasExited) continue;
                        if (e.CloseOnExit)
                        {
                            try { p.CloseMainWindow(); } catch { }
                            try { p.WaitForExit(1500); } catch { }
                        }
                        if (!p.HasExited && e.KillOnExit)
                        {
                            try { p.Kill(); } catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { /* ignore */ }
        }

        private void UpdateFovGameAdvice(string gameId)
        {
            if (string.IsNullOrWhiteSpace(gameId))
                gameId = "UnknownGame";

            FovGameId = gameId;

            // Defaults (when not found in map)
            string axis = "Unknown";
            string customAdvice = "";

            // Prefer exact match
            if (_fovGameMap.TryGetValue(gameId, out var mapped))
            {
                axis = mapped.Item1;
                customAdvice = mapped.Item2 ?? "";
            }
            else
            {
                // If SimHub gives something like "SomeTitle - Running", try stripping suffix
                var stripped = gameId.Replace(" - Running", "").Trim();
                if (!string.Equals(stripped, gameId, StringComparison.OrdinalIgnoreCase) &&
                    _fovGameMap.TryGetValue(stripped, out mapped))
                {
                    axis = mapped.Item1;
                    customAdvice = mapped.Item2 ?? "";
                    FovGameId = stripped;
                }
            }

            FovGameFovType = axis;

            // Recommended value based on axis (used by "Auto-set FOV from axis" button)
            double rec = 0;
            if (string.Equals(axis, "VFOV", StringComparison.OrdinalIgnoreCase))
            {
                rec = FovVFovDeg;
            }
            else if (string.Equals(axis, "HFOV", StringComparison.OrdinalIgnoreCase))
            {
                rec = FovIsTriples ? FovTriplesHFovDeg : FovHFovDeg;
            }
            else
            {
                rec = 0; // unknown / non-degree
            }
            FovGameRecommendedValue = rec;

            var extra = "";
            if (FovIsTriples) extra += $"Triples: total HFOV {FovTriplesHFovDeg:0.0}°, side {FovTripleAngleDeg:0.0}°, bezel {FovBezelGapMm:0} mm";
            if (FovIsCurved)
            {
                if (!string.IsNullOrWhiteSpace(extra)) extra += " · ";
                extra += $"Curved radius {FovCurveRadiusMm:0} mm";
            }

            string baseAdvice;
            if (string.Equals(axis, "VFOV", StringComparison.OrdinalIgnoreCase))
                baseAdvice = $"Set VFOV ≈ {rec:0.0}°";
            else if (string.Equals(axis, "HFOV", StringComparison.OrdinalIgnoreCase))
                baseAdvice = FovIsTriples ? $"Set triples/HFOV ≈ {rec:0.0}°" : $"Set HFOV ≈ {rec:0.0}°";
            else if (string.Equals(axis, "F1_SLIDER", StringComparison.OrdinalIgnoreCase))
            {
                baseAdvice = string.IsNullOrWhiteSpace(customAdvice) ? "Non-degree camera slider; match cockpit scale" : customAdvice;
                customAdvice = "";
            }
            else if (string.Equals(axis, "OTHER", StringComparison.OrdinalIgnoreCase))
            {
                baseAdvice = string.IsNullOrWhiteSpace(customAdvice) ? "Unknown FOV axis" : customAdvice;
                customAdvice = "";
            }
            else
                baseAdvice = "No per-title mapping yet";

            // If a custom title-specific note exists, append it
            if (!string.IsNullOrWhiteSpace(customAdvice))
                baseAdvice = baseAdvice + " ::: " + customAdvice;

            FovGameAdvice = string.IsNullOrWhiteSpace(extra) ? baseAdvice + "." : baseAdvice + ". " + extra + ".";

            RaisePropertyChanged(nameof(FovGameId));
            RaisePropertyChanged(nameof(FovGameFovType));
            RaisePropertyChanged(nameof(FovGameAdvice));
            RaisePropertyChanged(nameof(FovGameRecommendedValue));
            RaisePropertyChanged(nameof(FovGameMappingStatus));
        }

        private static void SaveGlobalSettings(GlobalSettingsSnapshot s)
        {
            try
            {
                if (s == null) return;

                var p = GetGlobalSettingsFilePath();
                var inv = System.Globalization.CultureInfo.InvariantCulture;

                var lines = new List<string>
                {
                    "# EVLEREN global settings (auto-generated).",
                    "# Do not edit while SimHub is running.",
                    "DebugMode=" + (s.DebugMode ? "1" : "0"),
                    "TyreSlipLogging=" + (s.TyreSlipLogging ? "1" : "0"),
                    "SuspensionLogging=" + (s.SuspensionLogging ? "1" : "0"),
                    "ReplayLogging=" + (s.ReplayLogging ? "1" : "0"),
                    "AutoStartEnabled=" + (s.AutoStartEnabled ? "1" : "0"),
                    "",
                    "# FOV calculator inputs",
                    "FovUseAutoDetect=" + (s.FovUseAutoDetect ? "1" : "0"),
                    "FovDiagonalInches=" + s.FovDiagonalInches.ToString(inv),
                    "FovAspectPreset=" + (s.FovAspectPreset ?? "16:9"),
                    "FovDistanceCm=" + s.FovDistanceCm.ToString(inv),
                    "FovIsCurved=" + (s.FovIsCurved ? "1" : "0"),
                    $"FovCurveRadiusMm={s.FovCurveRadiusMm}",
                    "FovIsTriples=" + (s.FovIsTriples ? "1" : "0"),
                    "FovTripleAngleDeg=" + s.FovTripleAngleDeg.ToString(inv),
                    "FovTripleDiagonalInches=" + s.FovTripleDiagonalInches.ToString(inv),
                    $"FovTripleCurveRadiusMm={s.FovTripleCurveRadiusMm}",
                    "FovBezelGapMm=" + s.FovBezelGapMm.ToString(inv)
                };

                File.WriteAllLines(p, lines, Encoding.UTF8);
            }
            catch { /* ignore */ }
        }

    } // end class EVLERENPlugin
} // end namespace EVLEREN
