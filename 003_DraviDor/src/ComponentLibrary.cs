using System;
using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// A library of compound component definitions authored in the Unity Editor.
    /// Each component is a compound hierarchy (e.g., Window with Frame + Glass + Casing)
    /// that the agent references by type name in XML blueprints.
    /// </summary>
    [CreateAssetMenu(fileName = "NewComponentLibrary", menuName = "DraviDor/Component Library")]
    public class ComponentLibrary : ScriptableObject
    {
        /// <summary>
        /// The text of defaultValue decides the kind. If it parses as an invariant-culture float it
        /// is numeric and usable in size expressions, otherwise it is a string used for color and
        /// texture substitution.
        /// </summary>
        [Serializable]
        public class ParameterDef
        {
            public string name;
            public string defaultValue;
        }

        /// <summary>
        /// The position, additionalParams and repeatParams fields are read by CompoundExpander.
        /// Their keys and position names are matched ignoring case.
        /// </summary>
        [Serializable]
        public class ChildDef
        {
            /// <summary>Component type name: "Geometry", "Opening", "Cubemap", "Window", etc.</summary>
            public string type;
            /// <summary>How this child relates to its parent: "base" means structural child.</summary>
            public string relation;
            /// <summary>Face name for OpeningBox derived positioning: "north", "south", etc.</summary>
            public string face;
            /// <summary>Sub-face position: "left", "right", "top", "bottom".</summary>
            public string position;
            /// <summary>Color expression with parameter substitution: "{paramName}" or hardcoded name.</summary>
            public string color;
            /// <summary>Texture expression with parameter substitution: "{paramName}" or hardcoded name.</summary>
            public string texture;
            /// <summary>
            /// Arithmetic expressions for width, height, depth, offset — all parameter-driven.
            /// Format: "width:{paramA}+0.05, height:{paramA}+0.05, offset:[-0.01, 0, 0]"
            /// Evaluated with recursive descent parser supporting +, -, *, / and {param} references.
            /// </summary>
            [TextArea(1, 3)]
            public string additionalParams;
            /// <summary>
            /// Optional repeat configuration.
            /// Format: "count:N, stride:expr, axis:x|y|z"
            /// When specified, this child is repeated N times with each instance offset by stride along the given axis.
            /// </summary>
            [Tooltip("Repeat child N times: count: expr, stride: expr, axis: x|y|z")]
            [TextArea(1, 2)]
            public string repeatParams;
            /// <summary>Per-instance color for odd-indexed repeat copies. If set, used instead of 'color' for alternating instances.</summary>
            [Tooltip("Alternating color for odd-indexed repeat instances")]
            public string colorAlt;
            /// <summary>
            /// Index of another child within this compound that will be the actual parent of this child.
            /// -1 (default) = child becomes a direct child of the compound root.
            /// Used for hierarchical diagram compounds where boxes nest inside each other.
            /// </summary>
            [Tooltip("Index of sibling child to parent under (-1 = compound root)")]
            public int parentChild = -1;
        }

        /// <summary>
        /// Size expressions match parameter names ignoring case. Color and texture placeholders
        /// must match the casing of the name exactly.
        /// </summary>
        [Serializable]
        public class CompoundComponentDef
        {
            /// <summary>The component type name the agent uses in XML (e.g., "Window", "FacadeWall").</summary>
            public string name;
            /// <summary>Human-readable description for agent tool discovery.</summary>
            [TextArea(1, 2)]
            public string description;
            /// <summary>Parameters the agent can vary.</summary>
            public List<ParameterDef> parameters = new List<ParameterDef>();
            /// <summary>Template children that will be instantiated with parameter substitution.</summary>
            public List<ChildDef> children = new List<ChildDef>();
        }

        public string libraryName;
        /// <summary>All compound component definitions in this library.</summary>
        public List<CompoundComponentDef> components = new List<CompoundComponentDef>();

        /// <summary>Look up a component definition by type name (case-insensitive).</summary>
        public CompoundComponentDef GetComponent(string componentName)
        {
            // This is a linear scan. When names are duplicated or differ only in case, the
            // earliest entry wins.
            for (int i = 0; i < components.Count; i++)
            {
                if (string.Equals(components[i].name, componentName, StringComparison.OrdinalIgnoreCase))
                    return components[i];
            }
            return null;
        }

        /// <summary>
        /// Get all component names in this library.
        /// </summary>
        public List<string> GetComponentNames()
        {
            // Names are returned in list order exactly as stored, including duplicates and nulls.
            var names = new List<string>(components.Count);
            for (int i = 0; i < components.Count; i++)
                names.Add(components[i].name);
            return names;
        }
    }
}
