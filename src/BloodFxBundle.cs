using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Dismemberment
{
    /// <summary>
    /// AssetBundle loading for the custom blood effects.
    ///
    /// Resolution of the shared bundle 'bradatro_bloodfx_v1':
    /// 1. a copy another mod (such as Crimson Blood) already loaded into the process wins;
    /// 2. otherwise AssetBundle.LoadFromFile on Assets/bradatro_bloodfx_v1 or assets/bradatro_bloodfx_v1
    ///    next to this DLL, or on bradatro_bloodfx_v1 next to it, then a search of the whole
    ///    plugins folder;
    /// 3. if that load fails, a second look for a copy another mod has loaded;
    /// 4. null on every failure: the caller falls back to built-in blood effects.
    ///
    /// bradatro_bloodfx_v1 manifest: plain text asset "mbf_manifest", read with TextAsset.text, lines:
    ///   # comment
    ///   version|1
    ///   bundle|bradatro_bloodfx_v1
    ///   <Kind>|<AssetName>|key=value...
    /// </summary>
    internal static partial class BloodFxBundle
    {
        /// <summary>
        /// Doubles as the name matched against bundles already in memory and as the file name
        /// searched for on disk, so both uses change together.
        /// </summary>
        internal const string BundleName = "bradatro_bloodfx_v1";
        internal const string ManifestAsset = "mbf_manifest";

        /// <summary>
        /// One manifest line other than the bundle line. The first field is Kind, the second is
        /// Name, then come key=value pairs. Keys ignore case, and a key repeated on one line keeps
        /// its last value.
        /// </summary>
        internal sealed class Entry
        {
            internal string Kind;
            internal string Name;
            internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Invariant culture makes "0.5" parse the same under any game locale. A missing key or
            /// unparsable text gives the fallback.
            /// </summary>
            internal float GetFloat(string key, float fallback)
            {
                string s;
                float value;
                if (Values.TryGetValue(key, out s) &&
                    float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    return value;
                }
                return fallback;
            }

            internal int GetInt(string key, int fallback)
            {
                string s;
                int value;
                if (Values.TryGetValue(key, out s) &&
                    int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    return value;
                }
                return fallback;
            }

            internal string GetString(string key, string fallback)
            {
                string value;
                return Values.TryGetValue(key, out value) ? value : fallback;
            }
        }

        private static AssetBundle bundle;
        /// <summary>
        /// Makes Get one-shot: after the first failure, every later call returns null without
        /// searching or logging again.
        /// </summary>
        private static bool attempted;
        /// <summary>
        /// Built once on first use and then kept, even when it stays empty because the manifest
        /// could not be loaded.
        /// </summary>
        private static List<Entry> entries;
        // Loaded assets by name.
        private static readonly Dictionary<string, UnityEngine.Object> Cache =
            new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);

        internal static string Status = "not loaded yet";

        // True when this mod loaded the bundle itself rather than sharing another mod's copy.
        internal static bool LoadedByThisMod;

        internal static bool Available
        {
            get { return bundle != null; }
        }

        // Null when neither an already loaded copy nor any file on disk could be used.
        internal static AssetBundle Get(ManualLogSource log)
        {
            if (bundle != null) { return bundle; }
            if (attempted) { return null; }
            // Set before any work so that a failed load is not retried on every call.
            attempted = true;

            // Checked before touching disk, since Unity refuses to load a second bundle with the
            // same content while one is loaded.
            bundle = FindLoaded();
            if (bundle != null)
            {
                Status = "shared: '" + BundleName + "' was already loaded by another mod";
                log.LogInfo("Blood FX: " + Status);
                return bundle;
            }

            string path = ResolvePath();
            if (path == null)
            {
                Status = "built-in blood effects (no blood bundle installed)";
                log.LogInfo("Blood FX: " + Status);
                return null;
            }

            try
            {
                bundle = AssetBundle.LoadFromFile(path);
            }
            catch (Exception ex)
            {
                bundle = null;
                log.LogWarning("Blood FX: loading " + path + " threw: " + ex.Message);
            }

            if (bundle == null)
            {
                // Another mod may have finished the same load while ours was in flight,
                // or the load did not throw but did not return a bundle either.
                bundle = FindLoaded();
                if (bundle != null)
                {
                    Status = "shared: another copy of '" + BundleName + "' is loaded";
                    log.LogInfo("Blood FX: " + Status);
                    return bundle;
                }
                Status = "failed to load " + path + " (built with an incompatible Unity version, or damaged)";
                log.LogWarning("Blood FX: " + Status);
                return null;
            }

            // Only set on this path; a shared copy leaves it false.
            LoadedByThisMod = true;
            Status = "loaded " + path;
            log.LogInfo("Blood FX: " + Status);
            return bundle;
        }

        /// <summary>
        /// Returns a fresh list on each call, so callers may change it freely. It is empty when the
        /// manifest is missing or has no lines of that kind.
        /// </summary>
        internal static List<Entry> Entries(string kind, ManualLogSource log)
        {
            List<Entry> result = new List<Entry>();
            List<Entry> all = AllEntries(log);
            for (int i = 0; i < all.Count; i++)
            {
                if (string.Equals(all[i].Kind, kind, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(all[i]);
                }
            }
            return result;
        }

        private static List<Entry> AllEntries(ManualLogSource log)
        {
            if (entries != null) { return entries; }
            entries = new List<Entry>();

            TextAsset manifest = Load<TextAsset>(ManifestAsset, log);
            if (manifest == null) { return entries; }

            // Splitting on both CR and LF, with empty entries removed, handles either line ending
            // and drops blank lines.
            string[] lines = manifest.text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            bool sawBundle = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#') { continue; }

                // Fields are not trimmed, so spaces around '|' become part of the kind, name or
                // value.
                string[] parts = line.Split('|');
                if (parts.Length < 2) { continue; }

                string kind = parts[0];
                // Only the exact lowercase "bundle" is special. Every other line, including
                // "version|1", is kept as an ordinary entry of that kind. A mismatched bundle name
                // only warns; the entries are still used.
                if (kind == "bundle")
                {
                    sawBundle = true;
                    if (!string.Equals(parts[1], BundleName, StringComparison.OrdinalIgnoreCase))
                    {
                        log.LogWarning("Blood FX: manifest names bundle '" + parts[1] + "', expected '" + BundleName + "'.");
                    }
                    continue;
                }

                Entry entry = new Entry { Kind = kind, Name = parts[1] };
                for (int j = 2; j < parts.Length; j++)
                {
                    int eq = parts[j].IndexOf('=');
                    // A pair needs a non-empty key before the first '=', and the value keeps any
                    // later '='. Fields without '=' are dropped.
                    if (eq > 0)
                    {
                        entry.Values[parts[j].Substring(0, eq)] = parts[j].Substring(eq + 1);
                    }
                }
                entries.Add(entry);
            }

            if (!sawBundle)
            {
                log.LogWarning("Blood FX: manifest has no bundle line; is this the right bundle?");
            }
            return entries;
        }

        private static AssetBundle FindLoaded()
        {
            try
            {
                AssetBundle[] loaded = AssetBundle.GetAllLoadedAssetBundles();
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (loaded[i] != null && string.Equals(loaded[i].name, BundleName, StringComparison.OrdinalIgnoreCase))
                    {
                        return loaded[i];
                    }
                }
            }
            catch (Exception)
            {
                // Treat a failure as no bundle loaded.
            }
            return null;
        }

        // The file name on disk is the bundle name.
        private static string ResolvePath()
        {
            List<string> candidates = new List<string>();
            try
            {
                // Location is empty for an assembly loaded from memory. The empty check and the
                // catch then leave only the plugins-folder search.
                string assemblyDir = Path.GetDirectoryName(typeof(BloodFxBundle).Assembly.Location);
                if (!string.IsNullOrEmpty(assemblyDir))
                {
                    // Both spellings are tried for case-sensitive file systems; elsewhere they
                    // name the same file.
                    candidates.Add(Path.Combine(assemblyDir, Path.Combine("Assets", BundleName)));
                    candidates.Add(Path.Combine(assemblyDir, Path.Combine("assets", BundleName)));
                    candidates.Add(Path.Combine(assemblyDir, BundleName));
                }
            }
            catch { }

            for (int i = 0; i < candidates.Count; i++)
            {
                if (File.Exists(candidates[i])) { return candidates[i]; }
            }

            // Layouts differ per distribution; search the whole plugins folder.
            try
            {
                // The pattern has no wildcards, so only files named exactly after the bundle
                // match. With several copies, the first one returned wins. Any I/O error aborts
                // the whole search and yields null.
                string[] hits = Directory.GetFiles(Paths.PluginPath, BundleName, SearchOption.AllDirectories);
                if (hits.Length > 0) { return hits[0]; }
            }
            catch { }

            return null;
        }
    }
}
