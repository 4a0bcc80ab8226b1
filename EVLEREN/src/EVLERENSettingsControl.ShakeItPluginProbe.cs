/*
 * Reflection-based diagnostic probes that append text lines describing ShakeIt plugin objects
 * reachable from a PluginManager object, for a plugin overview report. Two entry paths find
 * ShakeIt objects: the manager's plugins list, with each wrapper's Instance filtered by type name,
 * and its GeneratedActions dictionary, with entries filtered by key and then followed through
 * delegate targets. Each object found gets a focused member snapshot, a set of candidate roots
 * read from fixed member names such as Output and Settings, and a separate live scan per root
 * whose collected state is printed with fixed caps. The Bass Shakers probe narrows this to the
 * output-manager objects of the ShakeITBSV3Plugin instance and passes them to a shape dumper.
 * Failures are caught and either written as lines or silently skipped, so a single bad object does
 * not end the report.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EVLEREN;
using EVLEREN.Core;
using EVLEREN.UI;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl
    {
        /// <summary>
        /// Writes one report section for ShakeIt plugin instances found in the manager's plugin
        /// list. Matching instances are sorted, and at most 8 are kept. Each one is printed with a
        /// member snapshot, and then up to eight named members of it become extra roots. Every root
        /// gets its own live scan, and the scan's collections are written in fixed, capped blocks.
        /// The section always ends with a blank line, whether it finishes normally, returns early
        /// or fails.
        /// </summary>
        private static void AppendManualSimHubPriorityShakeItPluginInstancesForPluginOverview(List<string> lines, object manager)
        {
            // A null list has nowhere to write, so nothing is appended, not even the section
            // header.
            if (lines == null) return;

            lines.Add("Priority ShakeIt plugin-instance doorway scans");

            try
            {
                if (manager == null)
                {
                    lines.Add("<no PluginManager>");
                    lines.Add(string.Empty);
                    return;
                }

                // The lowercase name is tried first, and the capitalised name is used only when
                // the first lookup yields null.
                var plugins = GetNamedMemberValueForManualSimHubProbeForPluginOverview(manager, "plugins") ?? GetNamedMemberValueForManualSimHubProbeForPluginOverview(manager, "Plugins");
                var instances = new List<NamedObjectForPluginOverview>();

                // A string is excluded because it would enumerate as characters. A plugins value
                // that is not a sequence leaves the instance list empty, which leads to the "no
                // instances" message.
                if (plugins is IEnumerable enumerable && !(plugins is string))
                {
                    // The counter advances for every non-null wrapper, matched or not. The index
                    // in each label is therefore the wrapper's position among non-null entries, so
                    // a match at position 3 is labelled "plugins[3]" even if it is the first
                    // match.
                    int seen = 0;
                    foreach (var pluginWrapper in enumerable)
                    {
                        if (pluginWrapper == null) continue;

                        // When a wrapper has no Instance member, or that member reads as null, the
                        // wrapper itself is treated as the plugin object.
                        var instance = GetNamedMemberValueForManualSimHubProbeForPluginOverview(pluginWrapper, "Instance") ?? pluginWrapper;
                        string typeName = SafeTypeNameForManualProbe(instance);

                        // These are case-insensitive substring checks on the runtime type name.
                        // "ShakeItV3" does not match "ShakeITBSV3Plugin" because "BS" sits between
                        // the two parts, so each of the three checks can match names the other
                        // checks do not.
                        if (typeName.IndexOf("ShakeITBSV3Plugin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            typeName.IndexOf("ShakeITMotorsV3Plugin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            typeName.IndexOf("ShakeItV3", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            instances.Add(new NamedObjectForPluginOverview("PluginManager.plugins[" + seen.ToString(CultureInfo.InvariantCulture) + "].Instance", instance));
                        }

                        seen++;
                        // Only the first 120 non-null wrappers are examined, even if more follow.
                        if (seen >= 120) break;
                    }
                }

                // Bass Shakers instances get sort key 0 and every other match gets 1, so they come
                // first. Ties are then ordered by type name, ignoring case. For example, the keys
                // [Motors, BS] produce the order BS, then Motors.
                instances = instances
                    .OrderBy(p => SafeTypeNameForManualProbe(p.Value).IndexOf("ShakeITBSV3Plugin", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0)
                    .ThenBy(p => SafeTypeNameForManualProbe(p.Value), StringComparer.OrdinalIgnoreCase)
                    .Take(8)
                    .ToList();

                // This also covers the case where the plugins member was missing or was not
                // enumerable.
                if (instances.Count == 0)
                {
                    lines.Add("<no ShakeIt plugin instances found through PluginManager.plugins>");
                    lines.Add(string.Empty);
                    return;
                }

                foreach (var pluginInstance in instances)
                {
                    // This is a defensive skip. Entries built above always carry a non-null
                    // instance, because null wrappers are filtered out and an instance falls back
                    // to its wrapper.
                    if (pluginInstance == null || pluginInstance.Value == null) continue;

                    lines.Add("- Plugin: " + pluginInstance.Name + " = " + DescribeManualSimHubProbeObjectForPluginOverview(pluginInstance.Value));
                    AppendManualSimHubFocusedMemberSnapshotForPluginOverview(lines, pluginInstance.Name, pluginInstance.Value, "  ");

                    // The plugin itself is the first root. Each following entry is added only when
                    // its member exists, is non-primitive and passes the forbidden-object check,
                    // so the list holds one to nine entries.
                    var roots = new List<NamedObjectForPluginOverview>();
                    roots.Add(pluginInstance);

                    AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, pluginInstance.Name, pluginInstance.Value, "Output");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, pluginInstance.Name, pluginInstance.Value, "Settings");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, pluginInstance.Name, pluginInstance.Value, "Profile");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, pluginInstance.Name, pluginInstance.Value, "CurrentProfile");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, pluginInstance.Name, pluginInstance.Value, "OutputManager");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, pluginInstance.Name, pluginInstance.Value, "ChannelSettings");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, pluginInstance.Name, pluginInstance.Value, "ChannelsSettings");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, pluginInstance.Name, pluginInstance.Value, "SoundOutputManager");

                    foreach (var root in roots.Where(r => r != null && r.Value != null).Take(12))
                    {
                        lines.Add("  root: " + root.Name + " = " + DescribeManualSimHubProbeObjectForPluginOverview(root.Value));
                        AppendManualSimHubFocusedMemberSnapshotForPluginOverview(lines, root.Name, root.Value, "    ");

                        // Each root gets a fresh state, so the visited counts, limit flags and
                        // hints are per root and never carry over from one root to the next. A
                        // scan that throws keeps whatever partial state it had already gathered,
                        // and the exception is recorded as an error line.
                        var state = new ManualSimHubLiveProbeStateForPluginOverview();
                        try
                        {
                            ScanManualSimHubLiveShakeItProbeObjectForPluginOverview(root.Value, root.Name, state, 0);
                        }
                        catch (Exception ex)
                        {
                            state.Errors.Add(root.Name + ": " + ex.Message);
                        }

                        // The "limit=yes" line shows that the scan stopped at its internal cap, so
                        // the paths and hints printed below it may be incomplete.
                        lines.Add("    scan: visited=" + state.VisitedCount.ToString(CultureInfo.InvariantCulture) + " limit=" + (state.LimitHit ? "yes" : "no"));
                        foreach (var path in state.InterestingPaths.Take(14))
                        {
                            lines.Add("    path: " + path);
                        }

                        foreach (var member in state.MemberHints.Take(14))
                        {
                            lines.Add("    member: " + member);
                        }

                        foreach (var candidate in state.EffectMapCandidates.Take(10))
                        {
                            // A candidate string can span several lines. The indent helper applies
                            // the "candidate:" prefix and indentation so the entry stays visually
                            // under its root.
                            lines.Add(IndentManualProbeMultilineForPluginOverview(candidate, "    candidate: "));
                        }

                        foreach (var mapHint in state.MapsStoreHints.Take(10))
                        {
                            lines.Add("    maps: " + mapHint);
                        }

                        foreach (var error in state.Errors.Take(6))
                        {
                            lines.Add("    error: " + error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any lines already written before the failure stay in the list. The failure
                // message is added after them, and the blank separator below still follows.
                lines.Add("Priority ShakeIt plugin-instance scan failed: " + ex.Message);
            }

            lines.Add(string.Empty);
        }


        /// <summary>
        /// Writes one report section for ShakeIt entries in the manager's GeneratedActions
        /// dictionary. Up to 360 entries are read, and those whose key mentions ShakeIt are kept,
        /// with Bass Shakers entries first and at most 14 in total. Each kept action is described,
        /// along with its first name-like members. Every member whose name contains "Action" is
        /// then probed as a possible delegate, which leads to scanning the objects behind its
        /// target.
        /// </summary>
        private static void AppendManualSimHubPriorityShakeItActionDoorwaysForPluginOverview(List<string> lines, object manager)
        {
            if (lines == null) return;

            lines.Add("Priority ShakeIt generated-action doorway scans");

            try
            {
                if (manager == null)
                {
                    lines.Add("<no PluginManager>");
                    lines.Add(string.Empty);
                    return;
                }

                var generatedActions = GetNamedMemberValueForManualSimHubProbeForPluginOverview(manager, "GeneratedActions");
                // The dictionary helper limits enumeration to 360 entries. A missing or
                // non-dictionary GeneratedActions value produces an empty list and the
                // "unavailable or empty" line.
                var actionEntries = EnumerateManualSimHubDictionaryEntriesForPluginOverview(generatedActions, 360).ToList();

                if (actionEntries.Count == 0)
                {
                    lines.Add("<GeneratedActions unavailable or empty>");
                    lines.Add(string.Empty);
                    return;
                }

                // This count is the number of entries enumerated, capped at 360, not necessarily
                // the dictionary's full size.
                lines.Add("GeneratedActions entries visible: " + actionEntries.Count.ToString(CultureInfo.InvariantCulture));

                var shakeItActions = new List<NamedObjectForPluginOverview>();
                foreach (var action in actionEntries)
                {
                    // A null entry becomes an empty name that matches nothing. Because of this,
                    // action.Value is only read for non-null entries.
                    var name = action == null ? string.Empty : (action.Name ?? string.Empty);
                    // The checks are case-insensitive. Any key containing "ShakeIt" in any letter
                    // case qualifies, and that includes both plugin names listed before it.
                    if (name.IndexOf("ShakeITBSV3Plugin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("ShakeITMotorsV3Plugin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("ShakeIt", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        shakeItActions.Add(new NamedObjectForPluginOverview(name, action.Value));
                    }
                }

                // Bass Shakers keys sort before all others. The rest follow in case-insensitive
                // key order, and only the first 14 are kept.
                shakeItActions = shakeItActions
                    .OrderBy(a => a.Name.IndexOf("ShakeITBSV3Plugin", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0)
                    .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                    .Take(14)
                    .ToList();

                if (shakeItActions.Count == 0)
                {
                    lines.Add("<no ShakeIt generated actions found>");
                    lines.Add(string.Empty);
                    return;
                }

                foreach (var action in shakeItActions)
                {
                    // Actions whose dictionary value is null are skipped here, after selection, so
                    // they still use up one of the 14 slots.
                    if (action == null || action.Value == null) continue;

                    // The key is passed through the sanitizer before it is placed inside brackets,
                    // so that every printed path has a consistent token form.
                    var actionPath = "PluginManager.GeneratedActions[" + SanitizeManualSimHubProbePathTokenForPluginOverview(action.Name) + "]";
                    lines.Add("- Action: " + actionPath + " = " + DescribeManualSimHubProbeObjectForPluginOverview(action.Value));

                    // Up to 80 members are read once. They are reused both for the display pass
                    // and for the delegate pass that follows.
                    var actionMembers = EnumerateManualSimHubAllInstanceMembersForPluginOverview(action.Value, 80).ToList();
                    // Only the first 18 members are considered for display, and of those only the
                    // ones whose names contain Action, Plugin or Name are printed.
                    foreach (var member in actionMembers.Take(18))
                    {
                        if (member == null) continue;
                        if (member.Name.IndexOf("Action", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            member.Name.IndexOf("Plugin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            member.Name.IndexOf("Name", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            lines.Add("  member: " + member.Name + " = " + DescribeManualSimHubProbeObjectForPluginOverview(member.Value));
                        }
                    }

                    // This pass walks all of the up to 80 members, not just the first 18, so an
                    // Action member beyond the display cap is still probed.
                    foreach (var member in actionMembers)
                    {
                        if (member == null || member.Value == null) continue;
                        if (member.Name.IndexOf("Action", StringComparison.OrdinalIgnoreCase) < 0) continue;

                        AppendManualSimHubDelegateDoorwayProbeForPluginOverview(lines, actionPath + "." + SanitizeManualSimHubProbePathTokenForPluginOverview(member.Name), member.Value, action.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                lines.Add("Priority ShakeIt generated-action scan failed: " + ex.Message);
            }

            lines.Add(string.Empty);
        }

        /// <summary>
        /// Reports a single action member. A non-delegate value is only described. A delegate's
        /// method name and target are printed, and when the delegate has a target, that target plus
        /// the objects reachable through a few fixed member names become scan roots. After
        /// de-duplication, up to 18 of these roots get their own live scan and capped output
        /// blocks, as in the plugin-instance section.
        /// </summary>
        private static void AppendManualSimHubDelegateDoorwayProbeForPluginOverview(List<string> lines, string path, object delegateObject, string actionName)
        {
            try
            {
                if (lines == null || delegateObject == null) return;

                var del = delegateObject as Delegate;
                if (del == null)
                {
                    lines.Add("  doorway: " + path + " = " + DescribeManualSimHubProbeObjectForPluginOverview(delegateObject));
                    return;
                }

                lines.Add("  doorway: " + path + " method=" + (del.Method != null ? del.Method.Name : "<null>") + " target=" + DescribeManualSimHubProbeObjectForPluginOverview(del.Target));

                // With no target object there is nothing to reach. The doorway line written just
                // above is the only output.
                if (del.Target == null)
                {
                    return;
                }

                // The seeds are the target itself and any of the five listed members that the
                // candidate helper accepts, with each path built under "<path>.Target".
                var seeds = new List<NamedObjectForPluginOverview>();
                seeds.Add(new NamedObjectForPluginOverview(path + ".Target", del.Target));
                AddManualSimHubCandidateRootFromMemberForPluginOverview(seeds, path + ".Target", del.Target, "<>4__this");
                AddManualSimHubCandidateRootFromMemberForPluginOverview(seeds, path + ".Target", del.Target, "this$0");
                AddManualSimHubCandidateRootFromMemberForPluginOverview(seeds, path + ".Target", del.Target, "_this");
                AddManualSimHubCandidateRootFromMemberForPluginOverview(seeds, path + ".Target", del.Target, "plugin");
                AddManualSimHubCandidateRootFromMemberForPluginOverview(seeds, path + ".Target", del.Target, "Plugin");

                // The output-related members of each seed are gathered into a separate list, so
                // the new entries are not themselves expanded. Expansion goes only one level below
                // the seeds.
                var secondLevel = new List<NamedObjectForPluginOverview>();
                foreach (var seed in seeds.ToList())
                {
                    if (seed == null || seed.Value == null) continue;
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(secondLevel, seed.Name, seed.Value, "Output");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(secondLevel, seed.Name, seed.Value, "Settings");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(secondLevel, seed.Name, seed.Value, "Profile");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(secondLevel, seed.Name, seed.Value, "CurrentProfile");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(secondLevel, seed.Name, seed.Value, "OutputManager");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(secondLevel, seed.Name, seed.Value, "ChannelSettings");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(secondLevel, seed.Name, seed.Value, "ChannelsSettings");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(secondLevel, seed.Name, seed.Value, "SoundOutputManager");
                }

                seeds.AddRange(secondLevel);

                // Entries are de-duplicated by identity hash plus path name, ignoring case. The
                // same object reached under two different paths is kept twice, while the same
                // object under the same path is kept once. Forbidden objects are removed here as
                // well, and at most 18 roots remain.
                var roots = seeds
                    .Where(r => r != null && r.Value != null && !IsForbiddenManualSimHubProbeObjectForPluginOverview(r.Value))
                    .GroupBy(r => RuntimeHelpers.GetHashCode(r.Value).ToString(CultureInfo.InvariantCulture) + "|" + r.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .Take(18)
                    .ToList();

                foreach (var root in roots)
                {
                    lines.Add("    root: " + root.Name + " = " + DescribeManualSimHubProbeObjectForPluginOverview(root.Value));
                    AppendManualSimHubFocusedMemberSnapshotForPluginOverview(lines, root.Name, root.Value, "      ");

                    // This is a fresh state per root, just as in the plugin-instance section, so
                    // each root's summary covers only that root's own traversal.
                    var state = new ManualSimHubLiveProbeStateForPluginOverview();
                    try
                    {
                        ScanManualSimHubLiveShakeItProbeObjectForPluginOverview(root.Value, root.Name, state, 0);
                    }
                    catch (Exception ex)
                    {
                        state.Errors.Add(root.Name + ": " + ex.Message);
                    }

                    lines.Add("      scan: visited=" + state.VisitedCount.ToString(CultureInfo.InvariantCulture) + " limit=" + (state.LimitHit ? "yes" : "no"));

                    foreach (var found in state.InterestingPaths.Take(14))
                    {
                        lines.Add("      path: " + found);
                    }

                    foreach (var found in state.MemberHints.Take(14))
                    {
                        lines.Add("      member: " + found);
                    }

                    foreach (var found in state.EffectMapCandidates.Take(10))
                    {
                        lines.Add(IndentManualProbeMultilineForPluginOverview(found, "      candidate: "));
                    }

                    foreach (var found in state.MapsStoreHints.Take(10))
                    {
                        lines.Add("      maps: " + found);
                    }

                    foreach (var found in state.Errors.Take(6))
                    {
                        lines.Add("      error: " + found);
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch writes its failure line at the current indentation and does not add a
                // blank line. This method has no section framing of its own and relies on its
                // caller for that.
                if (lines != null)
                {
                    lines.Add("  doorway scan failed at " + (path ?? "<unknown>") + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Appends a root to the list when the named member of the parent has a non-null value that
        /// is neither a primitive JSON-style value nor a forbidden object. The new entry's path is
        /// the parent path, a dot and the sanitized member name. Any exception, including a missing
        /// member, is swallowed, so a failed lookup simply adds nothing.
        /// </summary>
        private static void AddManualSimHubCandidateRootFromMemberForPluginOverview(List<NamedObjectForPluginOverview> roots, string parentPath, object parent, string memberName)
        {
            try
            {
                if (roots == null || parent == null || string.IsNullOrWhiteSpace(memberName)) return;

                var value = GetNamedMemberValueForManualSimHubProbeForPluginOverview(parent, memberName);
                if (value == null) return;
                if (IsPrimitiveJsonProbeValueForPluginOverview(value)) return;
                if (IsForbiddenManualSimHubProbeObjectForPluginOverview(value)) return;

                roots.Add(new NamedObjectForPluginOverview((parentPath ?? string.Empty) + "." + SanitizeManualSimHubProbePathTokenForPluginOverview(memberName), value));
            }
            catch
            {
            }
        }

        private static void AppendManualSimHubFocusedMemberSnapshotForPluginOverview(List<string> lines, string path, object value, string prefix)
        {
            try
            {
                if (lines == null || value == null) return;

                var members = EnumerateManualSimHubAllInstanceMembersForPluginOverview(value, 140).ToList();
                int written = 0;

                foreach (var member in members)
                {
                    if (member == null) continue;

                    var typeName = SafeTypeNameForManualProbe(member.Value);
                    if (LooksLikeManualSimHubProbeMemberForPluginOverview(member.Name, typeName) ||
                        member.Name.IndexOf("Output", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        member.Name.IndexOf("Channel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        member.Name.IndexOf("Profile", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        member.Name.IndexOf("Setting", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        member.Name.IndexOf("Map", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        member.Name.IndexOf("Name", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        member.Name.IndexOf("Id", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        lines.Add((prefix ?? string.Empty) + "member: " + path + "." + SanitizeManualSimHubProbePathTokenForPluginOverview(member.Name) + " = " + DescribeManualSimHubProbeObjectForPluginOverview(member.Value));
                        written++;
                        // The cap counts only written members. For example, 140 enumerated members
                        // with 30 matches produce exactly 26 lines.
                        if (written >= 26) break;
                    }
                }

                if (written == 0)
                {
                    lines.Add((prefix ?? string.Empty) + "member: <none>");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes a focused report section on the Bass Shakers plugin's output managers. The plugin
        /// is found through the plugins list, or through GeneratedActions delegates when the list
        /// lookup fails. Its Output and Settings members, and three members of Settings, are
        /// collected as roots. Each root either is an output manager by type name or is replaced by
        /// its own OutputManager, CurrentOutputManager or Output child. Distinct managers found
        /// this way, up to 6 of them, are passed to the shape dumper.
        /// </summary>
        private static void AppendManualSimHubBassShakersLiveMapShapeProbeForPluginOverview(List<string> lines, object manager)
        {
            if (lines == null) return;

            lines.Add("D289 targeted Bass Shakers live map shape probe");
            lines.Add("Purpose: inspect the live object shape behind ShakeITBSV3Plugin.Output without broad graph traversal.");
            lines.Add("Expected doorway: ShakeITBSV3Plugin -> Output/Settings.OutputManager -> ChannelsSettingsV3/Ex -> AudioChannelSettings -> EffectToChannelsMapStore.");

            try
            {
                if (manager == null)
                {
                    lines.Add("<no PluginManager>");
                    lines.Add(string.Empty);
                    return;
                }

                var bassPlugin = FindManualSimHubBassShakersPluginInstanceForPluginOverview(manager);
                if (bassPlugin == null)
                {
                    // The generated-actions search is tried only when the plugin list gave no
                    // match, and it can still return null.
                    bassPlugin = FindManualSimHubBassShakersPluginFromGeneratedActionsForPluginOverview(manager);
                }

                if (bassPlugin == null)
                {
                    lines.Add("<ShakeITBSV3Plugin instance not found>");
                    lines.Add(string.Empty);
                    return;
                }

                lines.Add("Bass plugin: " + DescribeManualSimHubProbeObjectForPluginOverview(bassPlugin));
                // The member snapshot here uses the simple variant, capped at 42 members, rather
                // than the focused filter.
                AppendManualSimHubSimpleMemberSnapshotForPluginOverview(lines, "BassPlugin", bassPlugin, "  ", 42);

                var roots = new List<NamedObjectForPluginOverview>();
                AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, "BassPlugin", bassPlugin, "Output");
                AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, "BassPlugin", bassPlugin, "Settings");

                // Settings is read a second time, directly, so that its nested managers and
                // profile can be added as roots. This happens even if the Settings root above was
                // rejected as primitive or forbidden.
                var settings = GetNamedMemberValueForManualSimHubProbeForPluginOverview(bassPlugin, "Settings");
                if (settings != null)
                {
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, "BassPlugin.Settings", settings, "OutputManager");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, "BassPlugin.Settings", settings, "CurrentOutputManager");
                    AddManualSimHubCandidateRootFromMemberForPluginOverview(roots, "BassPlugin.Settings", settings, "CurrentProfile");
                }

                var soundOutputManagerRoots = new List<NamedObjectForPluginOverview>();
                // The set uses reference equality, so when Output and Settings.OutputManager
                // resolve to the same object, that object is dumped only once.
                var soundOutputManagerSeen = new HashSet<object>(ReferenceEqualityComparerForPluginOverview.Instance);

                foreach (var root in roots)
                {
                    if (root == null || root.Value == null) continue;

                    var typeName = SafeTypeNameForManualProbe(root.Value);
                    // Any type name containing "OutputManager", which includes SoundOutputManager,
                    // counts as a manager, and such a root is used as is.
                    var isSoundOutputManager = typeName.IndexOf("SoundOutputManager", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                               typeName.IndexOf("OutputManager", StringComparison.OrdinalIgnoreCase) >= 0;

                    var candidate = root.Value;

                    if (!isSoundOutputManager)
                    {
                        // For a root that is not a manager, the first non-null value among
                        // OutputManager, CurrentOutputManager and Output is taken. That child is
                        // treated as a manager without any check of its type name.
                        var child = GetNamedMemberValueForManualSimHubProbeForPluginOverview(candidate, "OutputManager") ??
                                    GetNamedMemberValueForManualSimHubProbeForPluginOverview(candidate, "CurrentOutputManager") ??
                                    GetNamedMemberValueForManualSimHubProbeForPluginOverview(candidate, "Output");
                        if (child != null)
                        {
                            candidate = child;
                            isSoundOutputManager = true;
                        }
                    }

                    if (isSoundOutputManager && candidate != null && !IsForbiddenManualSimHubProbeObjectForPluginOverview(candidate) && soundOutputManagerSeen.Add(candidate))
                    {
                        // The entry keeps the root's path even when the value is that root's
                        // child, so the printed label names the parent member rather than the
                        // child member.
                        soundOutputManagerRoots.Add(new NamedObjectForPluginOverview(root.Name, candidate));
                    }
                }

                if (soundOutputManagerRoots.Count == 0)
                {
                    lines.Add("<SoundOutputManager root not found on Bass plugin>");
                    lines.Add(string.Empty);
                    return;
                }

                // At most 6 distinct managers are dumped. With the five possible roots, fewer than
                // 6 can ever occur.
                foreach (var root in soundOutputManagerRoots.Take(6))
                {
                    AppendManualSimHubSoundOutputManagerShapeForPluginOverview(lines, root.Name, root.Value);
                }
            }
            catch (Exception ex)
            {
                lines.Add("D289 targeted probe failed: " + ex.Message);
            }

            lines.Add(string.Empty);
        }

        /// <summary>
        /// Returns the first plugin object in the manager's plugins list whose runtime type name
        /// contains "ShakeITBSV3Plugin", ignoring case. Each candidate is the wrapper's Instance
        /// value, or the wrapper itself when that value is null. Unlike the section scan, this
        /// search has no 120-entry cap. A missing list, a non-sequence value or any exception
        /// returns null.
        /// </summary>
        private static object FindManualSimHubBassShakersPluginInstanceForPluginOverview(object manager)
        {
            try
            {
                if (manager == null) return null;

                var plugins = GetNamedMemberValueForManualSimHubProbeForPluginOverview(manager, "plugins") ?? GetNamedMemberValueForManualSimHubProbeForPluginOverview(manager, "Plugins");
                if (!(plugins is IEnumerable enumerable) || plugins is string) return null;

                foreach (var pluginWrapper in enumerable)
                {
                    if (pluginWrapper == null) continue;

                    var instance = GetNamedMemberValueForManualSimHubProbeForPluginOverview(pluginWrapper, "Instance") ?? pluginWrapper;
                    var typeName = SafeTypeNameForManualProbe(instance);
                    if (typeName.IndexOf("ShakeITBSV3Plugin", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return instance;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Searches up to 360 GeneratedActions entries whose key contains "ShakeITBSV3Plugin". In
        /// each of those entries it checks every member named with "Action" that holds a delegate
        /// with a target. The target's &lt;&gt;4__this, this$0, plugin or Plugin member, whichever
        /// is first non-null, is returned if its type name contains "ShakeITBSV3Plugin". Unlike the
        /// doorway probe, _this is not tried. It returns null when nothing matches or when an
        /// exception occurs.
        /// </summary>
        private static object FindManualSimHubBassShakersPluginFromGeneratedActionsForPluginOverview(object manager)
        {
            try
            {
                if (manager == null) return null;

                var generatedActions = GetNamedMemberValueForManualSimHubProbeForPluginOverview(manager, "GeneratedActions");
                foreach (var action in EnumerateManualSimHubDictionaryEntriesForPluginOverview(generatedActions, 360))
                {
                    if (action == null || action.Value == null) continue;

                    var name = action.Name ?? string.Empty;
                    if (name.IndexOf("ShakeITBSV3Plugin", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    foreach (var member in EnumerateManualSimHubAllInstanceMembersForPluginOverview(action.Value, 80))
                    {
                        if (member == null || member.Value == null) continue;
                        if (member.Name.IndexOf("Action", StringComparison.OrdinalIgnoreCase) < 0) continue;

                        if (member.Value is Delegate del && del.Target != null)
                        {
                            var target = GetNamedMemberValueForManualSimHubProbeForPluginOverview(del.Target, "<>4__this") ??
                                         GetNamedMemberValueForManualSimHubProbeForPluginOverview(del.Target, "this$0") ??
                                         GetNamedMemberValueForManualSimHubProbeForPluginOverview(del.Target, "plugin") ??
                                         GetNamedMemberValueForManualSimHubProbeForPluginOverview(del.Target, "Plugin");
                            // Only the first non-null member in that fallback chain is
                            // type-checked. If it is not the plugin, the other names on the same
                            // target are not tried, and the search moves on to the next member.
                            if (target != null && SafeTypeNameForManualProbe(target).IndexOf("ShakeITBSV3Plugin", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return target;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
