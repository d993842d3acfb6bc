/*
 * Parses a JSON blueprint set (a required name, a required base object, optional variations and
 * descriptions) into a BlueprintSet, and turns a chosen variation into a JSON string by
 * deep-cloning the base and merging that variation's diff over it. Merging recurses into nested
 * objects and replaces other values whole. The "components" list is merged per entry, matched by
 * "name", so a diff can patch, add or delete single components. Short descriptions are built from
 * the front wall colour, envelope size and component counts. ParseSet must run first, since
 * Resolve and the description methods read Base and Variations from the set without checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DraviDor
{
    /// <summary>
    /// Parsed .bpset file containing a base blueprint and named variations.
    /// </summary>
    public class BlueprintSet
    {
        public string Name;
        /// <summary>
        /// Parsed base object; Resolve clones it before merging, so it stays unchanged across
        /// calls.
        /// </summary>
        public Dictionary<string, object> Base;
        /// <summary>
        /// Each value is a partial diff shaped like Base, keyed by variation name.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> Variations;
        public string BaseDescription;
        public Dictionary<string, string> VariationDescriptions;

        /// <summary>
        /// Only the two dictionaries are created here, so they can be indexed at once; Name and
        /// Base stay null until ParseSet fills them.
        /// </summary>
        public BlueprintSet()
        {
            Variations = new Dictionary<string, Dictionary<string, object>>();
            VariationDescriptions = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Static utility for parsing .bpset files and resolving variations via deep merge.
    /// </summary>
    public static class BlueprintSetMerger
    {
        private const string REMOVE_KEY = "_remove";
        private const string COMPONENTS_KEY = "components";
        private const string NAME_KEY = "name";

        /// <summary>
        /// Parse a .bpset JSON string into a BlueprintSet.
        /// </summary>
        public static BlueprintSet ParseSet(string json, out string error)
        {
            // Success leaves error null; each failure below returns null with a message set.
            error = null;
            if (string.IsNullOrEmpty(json))
            {
                error = "Empty set JSON";
                return null;
            }

            object raw;
            try
            {
                // Any exception from the parser is turned into an error string instead of
                // propagating.
                raw = Json.Parse(json);
            }
            catch (Exception e)
            {
                error = "JSON parse error: " + e.Message;
                return null;
            }

            // The top level must be an object; an array or scalar is rejected.
            var dict = raw as Dictionary<string, object>;
            if (dict == null)
            {
                error = "Blueprint set must be a JSON object";
                return null;
            }

            var set = new BlueprintSet();

            // A missing or non-string name fails the whole parse.
            if (dict.TryGetValue(NAME_KEY, out var nameObj) && nameObj is string name)
                set.Name = name;
            else
            {
                error = "Blueprint set requires a 'name' field";
                return null;
            }

            if (dict.TryGetValue("base", out var baseObj) && baseObj is Dictionary<string, object> baseDict)
                set.Base = baseDict;
            else
            {
                error = "Blueprint set requires a 'base' blueprint object";
                return null;
            }

            // Optional variations
            if (dict.TryGetValue("variations", out var varsObj) && varsObj is Dictionary<string, object> varsDict)
            {
                // Entries whose value is not an object are dropped silently, so {"a": {...}, "b":
                // 5} keeps only "a".
                foreach (var kvp in varsDict)
                {
                    if (kvp.Value is Dictionary<string, object> varDict)
                        set.Variations[kvp.Key] = varDict;
                }
            }

            // Optional descriptions
            if (dict.TryGetValue("base_description", out var bdObj) && bdObj is string bd)
                set.BaseDescription = bd;
            if (dict.TryGetValue("variation_descriptions", out var vdObj) && vdObj is Dictionary<string, object> vdDict)
            {
                // Non-string values are skipped, and keys are not checked against Variations.
                foreach (var kvp in vdDict)
                {
                    if (kvp.Value is string s)
                        set.VariationDescriptions[kvp.Key] = s;
                }
            }

            return set;
        }

        /// <summary>
        /// Resolve a variation by deep-merging it over the base.
        /// </summary>
        public static string Resolve(BlueprintSet set, string variationName)
        {
            // Cloning first means each call starts from the same untouched base.
            Dictionary<string, object> result = DeepCloneDict(set.Base);

            // A null or unknown variation name yields the plain base, with no error.
            if (variationName != null && set.Variations.TryGetValue(variationName, out var diff))
                MergeDicts(result, diff);

            return Json.Serialize(result);
        }

        /// <summary>
        /// Returns a list of variation keys. First entry is null (base).
        /// </summary>
        public static List<string> AllVariationKeys(BlueprintSet set)
        {
            // The null first entry stands for the base; the other keys follow the dictionary's
            // enumeration order.
            var keys = new List<string> { null };
            foreach (var kvp in set.Variations)
                keys.Add(kvp.Key);
            return keys;
        }

        /// <summary>
        /// Generate a description for a variation key. null means base.
        /// </summary>
        public static string GenerateDescription(BlueprintSet set, string variationKey)
        {
            if (variationKey == null)
                return GenerateBaseDescription(set.Base);

            if (!set.Variations.TryGetValue(variationKey, out var diff))
                return "Unknown variation";

            return GenerateVariationDescription(set.Base, diff);
        }

        /// <summary>
        /// Generate descriptions for all variations, updating the set's description dictionaries.
        /// </summary>
        public static void GenerateAllDescriptions(BlueprintSet set)
        {
            // Only empty or missing descriptions are filled, so text loaded from the file or set
            // earlier is kept on repeated calls.
            if (string.IsNullOrEmpty(set.BaseDescription))
                set.BaseDescription = GenerateBaseDescription(set.Base);

            foreach (var kvp in set.Variations)
            {
                if (!set.VariationDescriptions.ContainsKey(kvp.Key) ||
                    string.IsNullOrEmpty(set.VariationDescriptions[kvp.Key]))
                {
                    set.VariationDescriptions[kvp.Key] = GenerateVariationDescription(set.Base, kvp.Value);
                }
            }
        }

        // ---------------------
        // Description helpers
        // ---------------------

        private static string GenerateBaseDescription(Dictionary<string, object> baseDict)
        {
            var parts = new List<string>();

            // Look for front_wall color
            string color = FindWallColor(baseDict);
            if (color != null)
                parts.Add(color + " walls");

            // Envelope dimensions
            if (baseDict.TryGetValue("envelope", out var envObj) && envObj is Dictionary<string, object> env)
            {
                // Only indices 0 and 2 are used as width and depth. The "0.#" format gives at most
                // one decimal, so [10, 3, 7.5] prints "10x7.5m". Non-numeric entries read as 0.
                if (env.TryGetValue("size", out var sizeObj) && sizeObj is IList sizeList && sizeList.Count >= 3)
                {
                    double w = ToDouble(sizeList[0]);
                    double d = ToDouble(sizeList[2]);
                    parts.Add($"{w:0.#}x{d:0.#}m");
                }
            }

            // Count special components
            if (baseDict.TryGetValue(COMPONENTS_KEY, out var compsObj) && compsObj is IList comps)
            {
                bool hasPorch = false, hasChimney = false, hasStairs = false;
                foreach (var c in comps)
                {
                    if (c is Dictionary<string, object> cd && cd.TryGetValue(NAME_KEY, out var nObj) && nObj is string n)
                    {
                        // Porch and stairs match by substring and chimney only by exact name. Each
                        // feature is listed once, so "front_porch" and "back_porch" give a single
                        // "porch".
                        if (n.Contains("porch")) hasPorch = true;
                        if (n == "chimney") hasChimney = true;
                        if (n.Contains("stairs")) hasStairs = true;
                    }
                }
                if (hasPorch) parts.Add("porch");
                if (hasChimney) parts.Add("chimney");
                if (hasStairs) parts.Add("stairs");
            }

            // For example, a red front wall, size [10,3,8] and a chimney give "red walls, 10x8m,
            // chimney".
            return parts.Count > 0 ? string.Join(", ", parts) : "Base blueprint";
        }

        private static string GenerateVariationDescription(
            Dictionary<string, object> baseDict,
            Dictionary<string, object> diff)
        {
            var parts = new List<string>();

            // Check for color diffs
            string baseColor = FindWallColor(baseDict);
            string diffColor = FindWallColor(diff);
            // A colour is found only if the diff's components include a front_wall entry with a
            // color, and it is listed only when it differs from the base colour.
            if (diffColor != null && diffColor != baseColor)
                parts.Add(diffColor + " walls");

            // Envelope changes
            if (diff.TryGetValue("envelope", out var envObj) && envObj is Dictionary<string, object> env)
            {
                // The size is reported whenever the diff carries one, even if it equals the base
                // size.
                if (env.TryGetValue("size", out var sizeObj) && sizeObj is IList sizeList && sizeList.Count >= 3)
                {
                    double w = ToDouble(sizeList[0]);
                    double d = ToDouble(sizeList[2]);
                    parts.Add($"{w:0.#}x{d:0.#}m envelope");
                }
            }

            // Component changes
            if (diff.TryGetValue(COMPONENTS_KEY, out var diffComps) && diffComps is IList dc)
            {
                int added = 0, removed = 0, modified = 0;
                foreach (var item in dc)
                {
                    if (item is Dictionary<string, object> d)
                    {
                        // A truthy _remove outranks "type". Entries with "type" count as added and
                        // all others as modified, without checking the base. So [{name:"chimney",
                        // _remove:true}, {name:"shed", type:"box"}, {name:"door", color:"blue"}]
                        // gives "+1 components, -1 components, 1 modified".
                        bool isNew = d.ContainsKey("type");
                        bool isRemove = d.TryGetValue(REMOVE_KEY, out var r) &&
                                        ((r is bool rb && rb) || (r is double rd && rd != 0) || (r is long rl && rl != 0));

                        if (isRemove) removed++;
                        else if (isNew) added++;
                        else modified++;
                    }
                }
                if (added > 0) parts.Add($"+{added} components");
                if (removed > 0) parts.Add($"-{removed} components");
                if (modified > 0) parts.Add($"{modified} modified");
            }

            return parts.Count > 0 ? string.Join(", ", parts) : "Minor variation";
        }

        private static string FindWallColor(Dictionary<string, object> dict)
        {
            if (dict.TryGetValue(COMPONENTS_KEY, out var compsObj) && compsObj is IList comps)
            {
                foreach (var c in comps)
                {
                    // The first front_wall entry with a string color wins; later ones are ignored.
                    if (c is Dictionary<string, object> cd &&
                        cd.TryGetValue(NAME_KEY, out var nObj) && nObj is string name &&
                        name == "front_wall" &&
                        cd.TryGetValue("color", out var cObj) && cObj is string color)
                    {
                        return color;
                    }
                }
            }
            return null;
        }

        private static double ToDouble(object obj)
        {
            // Any other type, such as a string or null, reads as 0.
            if (obj is double d) return d;
            if (obj is int i) return i;
            if (obj is long l) return l;
            if (obj is float f) return f;
            return 0;
        }

        // ---------------------
        // Merge logic
        // ---------------------

        private static void MergeDicts(Dictionary<string, object> target, Dictionary<string, object> diff)
        {
            foreach (var kvp in diff)
            {
                // Components are handled before the generic path, so they are never replaced whole
                // when both sides hold a list.
                if (kvp.Key == COMPONENTS_KEY)
                {
                    IList targetComps = target.TryGetValue(COMPONENTS_KEY, out var tc) ? tc as IList : null;
                    IList diffComps = kvp.Value as IList;

                    // With lists on both sides, entries merge by name. If the target has no list,
                    // the diff list is cloned in as it is. If the diff value is not a list, the
                    // target is left unchanged.
                    if (targetComps != null && diffComps != null)
                        target[COMPONENTS_KEY] = MergeComponents(targetComps, diffComps);
                    else if (diffComps != null)
                        target[COMPONENTS_KEY] = DeepClone(diffComps);

                    continue;
                }

                // Nested objects merge in place, which is safe because the target is already a
                // clone. Any other value, including lists and null, replaces the target value.
                // Base envelope {size:[10,3,8], roof:"flat"} with diff {size:[12,3,8]} keeps roof
                // and swaps the whole size list.
                if (kvp.Value is Dictionary<string, object> dictDiff &&
                    target.TryGetValue(kvp.Key, out var existing) &&
                    existing is Dictionary<string, object> dictExisting)
                {
                    MergeDicts(dictExisting, dictDiff);
                }
                else
                {
                    target[kvp.Key] = DeepClone(kvp.Value);
                }
            }
        }

        private static IList MergeComponents(IList baseComps, IList diffComps)
        {
            var result = new List<object>();

            // Base entries are cloned so the in-place patching below never touches the caller's
            // lists.
            foreach (var c in baseComps)
                result.Add(DeepClone(c));

            foreach (var item in diffComps)
            {
                if (!(item is Dictionary<string, object> diffComp))
                    continue;

                // Diff entries without a string name cannot be matched and are skipped.
                string name = diffComp.TryGetValue(NAME_KEY, out var nObj) ? nObj as string : null;
                if (name == null)
                    continue;

                // Only the first entry with the same name is found, so later duplicates are never
                // patched or removed. Matching runs against result, so an entry added by an
                // earlier diff item can be matched by a later one.
                int matchIdx = -1;
                for (int i = 0; i < result.Count; i++)
                {
                    if (result[i] is Dictionary<string, object> existing &&
                        existing.TryGetValue(NAME_KEY, out var eObj) && eObj as string == name)
                    {
                        matchIdx = i;
                        break;
                    }
                }

                // Only true, a non-zero double or a non-zero long count as removal. Any other
                // value, such as 0 or the string "true", falls through and is merged as a patch.
                // Removing an absent name does nothing.
                if (diffComp.TryGetValue(REMOVE_KEY, out var removeVal) &&
                    ((removeVal is bool b && b) || (removeVal is double d && d != 0) || (removeVal is long l && l != 0)))
                {
                    if (matchIdx >= 0)
                        result.RemoveAt(matchIdx);
                    continue;
                }

                if (matchIdx >= 0)
                {
                    // This patch is shallow: each diff key replaces the whole value, so nested
                    // objects inside a component are not merged recursively.
                    var existing = (Dictionary<string, object>)result[matchIdx];
                    foreach (var kvp in diffComp)
                        existing[kvp.Key] = DeepClone(kvp.Value);
                }
                else
                {
                    // New components go at the end, after the base order.
                    result.Add(DeepClone(item));
                }
            }

            return result;
        }

        private static object DeepClone(object obj)
        {
            // Strings, numbers, booleans and null are returned as the same object; only
            // dictionaries and lists are copied.
            if (obj is Dictionary<string, object> d) return DeepCloneDict(d);
            // Any IList, arrays included, comes back as a List<object>.
            if (obj is IList l) return DeepCloneList(l);
            return obj;
        }

        private static Dictionary<string, object> DeepCloneDict(Dictionary<string, object> source)
        {
            var copy = new Dictionary<string, object>(source.Count);
            foreach (var kvp in source)
                copy[kvp.Key] = DeepClone(kvp.Value);
            return copy;
        }

        private static IList DeepCloneList(IList source)
        {
            var copy = new List<object>(source.Count);
            foreach (var item in source)
                copy.Add(DeepClone(item));
            return copy;
        }
    }
}
