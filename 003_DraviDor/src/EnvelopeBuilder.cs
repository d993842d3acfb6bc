/*
 * Turns a loosely typed argument dictionary into a box-shaped envelope of named anchor zones.
 * ParseSpec fills an EnvelopeSpec, filling in defaults for missing keys. Build then creates one
 * child GameObject per layer, plus "top" and "base", under a parent, records an AnchorZone for
 * each and applies aliases. GetFace looks a zone up by name and hands its center, size and forward
 * to FaceResolver. The anchors dictionary is the shared state: Build fills it and GetFace reads
 * it, so Build must run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    public class EnvelopeBuilder
    {
        /// <summary>
        /// Build uses only Size.x and Size.z as the footprint; the stack height comes from
        /// LayerCount times LayerHeight. Size.y only feeds the default layer height in ParseSpec.
        /// </summary>
        public class EnvelopeSpec
        {
            public Vector3 Size;
            public Vector3 Forward;
            public int LayerCount;
            public float LayerHeight;
            public Dictionary<string, string> Aliases;
        }

        /// <summary>
        /// Center is a world-space point taken from the parent at Build time, so it is a stored
        /// value and does not follow later moves of the parent. Surface zones have a Size.y of 0.
        /// </summary>
        public class AnchorZone
        {
            public string Name;
            public GameObject GameObject;
            public Vector3 Center;
            public Vector3 Size;
            public Vector3 Forward;
            public bool IsSurface;
        }

        /// <summary>
        /// An alias and the name it points to share one AnchorZone instance.
        /// </summary>
        private readonly Dictionary<string, AnchorZone> anchors = new Dictionary<string, AnchorZone>();

        public IReadOnlyDictionary<string, AnchorZone> Anchors => anchors;

        public void Build(EnvelopeSpec spec, Transform parent)
        {
            // Only the dictionary is emptied here, so each Build starts from no anchors.
            anchors.Clear();

            float currentY = 0f;
            float baseFootprintX = spec.Size.x;
            float baseFootprintZ = spec.Size.z;

            // With LayerCount 3 and LayerHeight 1, layer_0, layer_1 and layer_2 are centered at y
            // 0.5, 1.5 and 2.5. A count of zero builds no layers, leaving top and base both at y
            // 0.
            for (int i = 0; i < spec.LayerCount; i++)
            {
                string layerName = $"layer_{i}";
                float yStart = currentY;
                float yEnd = currentY + spec.LayerHeight;
                float yCenter = (yStart + yEnd) * 0.5f;

                var layerGo = new GameObject(layerName);
                layerGo.transform.SetParent(parent, false);
                layerGo.transform.localPosition = new Vector3(0f, yCenter, 0f);

                var anchor = new AnchorZone
                {
                    Name = layerName,
                    GameObject = layerGo,
                    Center = parent.TransformPoint(new Vector3(0f, yCenter, 0f)),
                    Size = new Vector3(baseFootprintX, spec.LayerHeight, baseFootprintZ),
                    Forward = spec.Forward,
                    IsSurface = false
                };
                anchors[layerName] = anchor;
                currentY = yEnd;
            }

            float totalHeight = spec.LayerCount * spec.LayerHeight;

            var topGo = new GameObject("top");
            topGo.transform.SetParent(parent, false);
            topGo.transform.localPosition = new Vector3(0f, totalHeight, 0f);
            // Top sits at the summed layer height and has a zero-height Size.
            anchors["top"] = new AnchorZone
            {
                Name = "top",
                GameObject = topGo,
                Center = parent.TransformPoint(new Vector3(0f, totalHeight, 0f)),
                Size = new Vector3(baseFootprintX, 0f, baseFootprintZ),
                Forward = spec.Forward,
                IsSurface = true
            };

            var baseGo = new GameObject("base");
            baseGo.transform.SetParent(parent, false);
            baseGo.transform.localPosition = Vector3.zero;
            anchors["base"] = new AnchorZone
            {
                Name = "base",
                GameObject = baseGo,
                Center = parent.TransformPoint(Vector3.zero),
                Size = new Vector3(baseFootprintX, 0f, baseFootprintZ),
                Forward = spec.Forward,
                IsSurface = true
            };

            // Each alias looks up the anchors present at that moment. An alias that names another
            // alias works only if that alias was added earlier in the loop. A key equal to an
            // existing name replaces that entry.
            if (spec.Aliases != null)
            {
                foreach (var alias in spec.Aliases)
                {
                    if (anchors.TryGetValue(alias.Value, out var target))
                    {
                        anchors[alias.Key] = target;
                    }
                    else
                    {
                        Debug.LogWarning($"[DraviDor] Alias '{alias.Key}' references unknown anchor '{alias.Value}'");
                    }
                }
            }
        }

        public FaceResolver.FaceRect GetFace(string anchorName, FaceResolver.Face face)
        {
            if (!anchors.TryGetValue(anchorName, out var anchor))
            {
                Debug.LogWarning($"[DraviDor] Unknown anchor: {anchorName}");
                // Unknown names log a warning and return a default FaceRect rather than throwing.
                return default;
            }

            var size = anchor.Size;
            // Vector3 is a struct, so this 0.01 thickness changes only the local copy passed to
            // FaceResolver; the stored zone keeps its zero height.
            if (anchor.IsSurface) size.y = 0.01f;

            return FaceResolver.Resolve(anchor.Center, size, anchor.Forward, face);
        }

        public static EnvelopeSpec ParseSpec(Dictionary<string, object> args)
        {
            var spec = new EnvelopeSpec();

            // size: accepts [W,H,D] array
            if (args.TryGetValue("size", out var sizeObj) && sizeObj is IList sizeList && sizeList.Count >= 3)
            {
                spec.Size = new Vector3(
                    ConversionHelpers.ToFloat(sizeList[0]),
                    ConversionHelpers.ToFloat(sizeList[1]),
                    ConversionHelpers.ToFloat(sizeList[2]));
            }
            else
            {
                // Used when size is missing, not a list, or has fewer than three entries.
                spec.Size = new Vector3(4f, 3f, 4f);
            }

            // forward: accepts direction string
            spec.Forward = ParseForward(args.TryGetValue("forward", out var fwdObj) ? fwdObj as string : "+Z");

            // layers: int
            spec.LayerCount = args.TryGetValue("layers", out var layersObj) ? ConversionHelpers.ToInt(layersObj) : 1;

            // layer_height: defaults to size.y / max(1, layers)
            if (args.TryGetValue("layer_height", out var lhObj))
            {
                spec.LayerHeight = ConversionHelpers.ToFloat(lhObj);
            }
            else
            {
                // With Size.y 3 and a layer count of 0, Max gives a divisor of 1, so the height is
                // 3. LayerCount itself stays 0.
                spec.LayerHeight = spec.Size.y / Mathf.Max(1, spec.LayerCount);
            }

            // aliases: object
            if (args.TryGetValue("aliases", out var aliasesObj) && aliasesObj is Dictionary<string, object> aliasDict)
            {
                spec.Aliases = new Dictionary<string, string>();
                foreach (var kv in aliasDict)
                {
                    // A null value becomes an empty target name, which Build then reports as an
                    // unknown anchor.
                    spec.Aliases[kv.Key] = kv.Value?.ToString() ?? "";
                }
            }

            return spec;
        }

        private static Vector3 ParseForward(string direction)
        {
            // Null, empty or unrecognized strings give +Z. Matching ignores case and surrounding
            // spaces, so " -x" gives Vector3.left.
            if (string.IsNullOrEmpty(direction)) return Vector3.forward;

            string normalized = direction.ToUpperInvariant().Trim();
            switch (normalized)
            {
                case "+Z": case "Z": return Vector3.forward;
                case "-Z": return Vector3.back;
                case "+X": case "X": return Vector3.right;
                case "-X": return Vector3.left;
                default:
                    return Vector3.forward;
            }
        }
    }
}
