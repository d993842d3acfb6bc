using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Shared expansion logic for library components: parameter resolution, metric parsing,
    /// position computation, repeat, and color/texture substitution.
    /// </summary>
    public static class CompoundExpander
    {
        // ---- Parameter Resolution ----

        /// <summary>
        /// Resolve numeric parameter values for a component instance.
        /// Starts with library defaults, overrides with comp.Width/Height/Depth,
        /// then overrides with comp.Parameters values.
        /// </summary>
        public static Dictionary<string, float> ResolveParams(
            ComponentLibrary.CompoundComponentDef def, BlueprintComponent comp)
        {
            // Keys ignore case, so a library parameter "Width" and the top-level "width" override
            // share one slot, and placeholder lookups in Tokenize ignore case as well.
            var values = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

            // Start with library defaults (numeric only)
            for (int i = 0; i < def.parameters.Count; i++)
            {
                var param = def.parameters[i];
                // The same invariant-float test sorts every parameter in ResolveStringParams.
                // Defaults that parse are numeric here, and all others, including null, are string
                // parameters there.
                if (float.TryParse(param.defaultValue, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float num))
                {
                    values[param.name] = num;
                }
            }

            // Override with top-level width/height/depth if specified (> 0)
            if (comp.Width > 0f)
                values["width"] = comp.Width;
            // Each size overrides only when positive, so zero or a negative value keeps the
            // library default. These run before comp.Parameters, so a "width" entry there beats
            // comp.Width.
            if (comp.Height > 0f)
                values["height"] = comp.Height;
            if (comp.Depth > 0f)
                values["depth"] = comp.Depth;

            // Override with numeric values from comp.Parameters dictionary
            if (comp.Parameters != null)
            {
                foreach (var kvp in comp.Parameters)
                {
                    // Only boxed double, int, long and float count. A numeric string such as "1.5"
                    // is ignored here and ends up in ResolveStringParams instead.
                    if (kvp.Value is double dVal)
                        values[kvp.Key] = (float)dVal;
                    else if (kvp.Value is int iVal)
                        values[kvp.Key] = iVal;
                    else if (kvp.Value is long lVal)
                        values[kvp.Key] = lVal;
                    else if (kvp.Value is float fVal)
                        values[kvp.Key] = fVal;
                }
            }

            return values;
        }

        // ---- Child Metrics Parsing ----

        /// <summary>
        /// Parsed width/height/depth/offset from a child's AdditionalParams string.
        /// </summary>
        public struct ChildMetrics
        {
            public float Width;
            public float Height;
            public float Depth;
            public float[] Offset; // null if not specified
        }

        /// <summary>
        /// Parse width, height, depth, offset from a child's AdditionalParams string.
        /// AdditionalParams uses "key:value, key:value" format, e.g. "width:{winWidth}+0.05, height:{winHeight}+0.05, offset:[-0.01, 0, 0]".
        /// Arithmetic expressions like "{winWidth}+0.05" are evaluated with recursive descent parser.
        /// </summary>
        public static ChildMetrics ParseChildMetrics(string additionalParams,
            Dictionary<string, float> paramValues,
            float defaultWidth, float defaultHeight, float defaultDepth)
        {
            // Keys that are absent keep the given defaults, and Offset stays null unless an
            // "offset" entry is present.
            var result = new ChildMetrics
            {
                Width = defaultWidth,
                Height = defaultHeight,
                Depth = defaultDepth,
            };

            if (string.IsNullOrEmpty(additionalParams))
                return result;

            // Split by commas, respecting brackets (offset:[0, 0.05, 0])
            var parts = SplitTopLevel(additionalParams, ',');
            for (int i = 0; i < parts.Count; i++)
            {
                string part = parts[i].Trim();
                // The split is at the first colon, so the value part may hold further colons.
                // Parts without any colon are skipped.
                int colonIdx = part.IndexOf(':');
                if (colonIdx < 0) continue;

                // Unknown keys are ignored. If a key repeats, the last occurrence wins.
                string key = part.Substring(0, colonIdx).Trim().ToLowerInvariant();
                string valStr = part.Substring(colonIdx + 1).Trim();

                switch (key)
                {
                    case "width":
                        result.Width = EvaluateExpression(valStr, paramValues);
                        break;
                    case "height":
                        result.Height = EvaluateExpression(valStr, paramValues);
                        break;
                    case "depth":
                        result.Depth = EvaluateExpression(valStr, paramValues);
                        break;
                    case "offset":
                        // The array length is not checked here. ComputeChildPosition ignores any
                        // offset with fewer than three elements.
                        result.Offset = ParseArray(valStr, paramValues);
                        break;
                }
            }

            return result;
        }

        // ---- Child Position Computation ----

        /// <summary>
        /// Compute the local position for a child based on its relation to the parent.
        /// Handles left/right/top/bottom offsets and optional explicit offset array.
        /// </summary>
        public static Vector3 ComputeChildPosition(string position,
            float parentWidth, float parentHeight,
            float childWidth, float childHeight,
            float[] offset)
        {
            // z starts at 0 and changes only through the offset. An unrecognised position such as
            // "center" leaves the child at the parent origin.
            float x = 0f, y = 0f, z = 0f;

            if (!string.IsNullOrEmpty(position))
            {
                switch (position.ToLowerInvariant())
                {
                    case "left":
                        // This aligns edges for centred pivots. Parent width 2 and child width 0.5
                        // give x = -(1 - 0.25) = -0.75, so the left edges coincide.
                        x = -(parentWidth * 0.5f - childWidth * 0.5f);
                        break;
                    case "right":
                        x = parentWidth * 0.5f - childWidth * 0.5f;
                        break;
                    case "bottom":
                        y = -(parentHeight * 0.5f - childHeight * 0.5f);
                        break;
                    case "top":
                        y = parentHeight * 0.5f - childHeight * 0.5f;
                        break;
                }
            }

            // Apply offset if specified
            if (offset != null && offset.Length >= 3)
            {
                // The offset is added after edge alignment, and elements after the third are
                // ignored.
                x += offset[0];
                y += offset[1];
                z += offset[2];
            }

            return new Vector3(x, y, z);
        }

        // ---- Repeat Parsing ----

        /// <summary>
        /// Parsed repeat parameters from a child's RepeatParams string.
        /// Format: "count:N, stride:expr, axis:x|y|z"
        /// </summary>
        public struct RepeatSpec
        {
            public int Count;
            public float Stride;
            public int Axis; // 0=x, 1=y, 2=z
        }

        /// <summary>
        /// Parse repeat parameters from a child's RepeatParams string.
        /// Returns null if no repeat is specified or the count is not greater than one.
        /// </summary>
        public static RepeatSpec? ParseRepeatParams(string repeatParams,
            Dictionary<string, float> paramValues)
        {
            if (string.IsNullOrEmpty(repeatParams))
                return null;

            // Count starts at 1, so text that omits "count" produces no repeat at all.
            int count = 1;
            float stride = 0f;
            int axis = 0; // default x

            var parts = SplitTopLevel(repeatParams, ',');
            for (int i = 0; i < parts.Count; i++)
            {
                string part = parts[i].Trim();
                int colonIdx = part.IndexOf(':');
                if (colonIdx < 0) continue;

                string key = part.Substring(0, colonIdx).Trim().ToLowerInvariant();
                string valStr = part.Substring(colonIdx + 1).Trim();

                switch (key)
                {
                    case "count":
                        // Mathf.RoundToInt rounds halves to even, so 2.5 gives 2. Zero or negative
                        // results clamp to 1, which means no repeat.
                        count = Mathf.Max(1, Mathf.RoundToInt(EvaluateExpression(valStr, paramValues)));
                        break;
                    case "stride":
                        stride = EvaluateExpression(valStr, paramValues);
                        break;
                    case "axis":
                        switch (valStr.ToLowerInvariant())
                        {
                            case "y": axis = 1; break;
                            case "z": axis = 2; break;
                            // Any axis text other than y or z, including an empty one, selects x.
                            default: axis = 0; break;
                        }
                        break;
                }
            }

            // A count of 1 returns null as well, so a stride without a count has no effect.
            if (count <= 1)
                return null; // no actual repetition

            return new RepeatSpec
            {
                Count = count,
                Stride = stride,
                Axis = axis,
            };
        }

        // ---- String Parameter Resolution ----

        /// <summary>
        /// Resolve string parameter values for a component instance.
        /// Only includes non-numeric parameters (colors, textures, etc.).
        /// </summary>
        public static Dictionary<string, string> ResolveStringParams(
            ComponentLibrary.CompoundComponentDef def, BlueprintComponent comp)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Start with library defaults (non-numeric only)
            for (int i = 0; i < def.parameters.Count; i++)
            {
                // This uses the same float test as ResolveParams, so each default lands in exactly
                // one of the two dictionaries.
                var param = def.parameters[i];
                // Skip numeric values — those go into paramValues
                if (float.TryParse(param.defaultValue, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out _))
                    continue;

                // A null default is stored as "", so a placeholder that refers to it is replaced
                // with empty text.
                values[param.name] = param.defaultValue ?? "";
            }

            // Override with comp.Parameters string values
            if (comp.Parameters != null)
            {
                foreach (var kvp in comp.Parameters)
                {
                    // Only string values are copied. Numeric parameters never reach this
                    // dictionary, so "{width}" in a color expression stays literal.
                    if (kvp.Value is string sVal)
                        values[kvp.Key] = sVal;
                }
            }

            return values;
        }

        /// <summary>
        /// Apply color/texture string parameter substitution to a value string.
        /// Replaces {paramName} references with resolved values.
        /// </summary>
        public static string ResolveColor(string colorExpr,
            Dictionary<string, string> stringParams)
        {
            // string.Replace is case-sensitive. The placeholder must match the casing of the key
            // as first inserted, which is the library parameter name when one exists. Unmatched
            // placeholders stay in the text.
            if (string.IsNullOrEmpty(colorExpr) || !colorExpr.Contains("{"))
                return colorExpr;

            foreach (var kvp in stringParams)
            {
                colorExpr = colorExpr.Replace("{" + kvp.Key + "}", kvp.Value);
            }

            return colorExpr;
        }

        /// <summary>
        /// Apply texture string parameter substitution.
        /// </summary>
        public static string ResolveTexture(string textureExpr,
            Dictionary<string, string> stringParams)
        {
            if (string.IsNullOrEmpty(textureExpr) || !textureExpr.Contains("{"))
                return textureExpr;

            foreach (var kvp in stringParams)
            {
                // This follows the same substitution rules as ResolveColor.
                textureExpr = textureExpr.Replace("{" + kvp.Key + "}", kvp.Value);
            }

            return textureExpr;
        }

        // ---- Expression Evaluator (recursive descent) ----

        /// <summary>
        /// Evaluate an arithmetic expression with parameter substitution.
        /// Supports: +, -, *, / operators and {paramName} placeholders.
        /// Example: "{winWidth}+0.05", "{depth}*1.001", "{height}/2"
        /// </summary>
        public static float EvaluateExpression(string expr, Dictionary<string, float> paramValues)
        {
            // Malformed input never throws here. Unknown parameters and missing operands count as
            // 0, and unknown characters are skipped. For example, "{height}/2" with height 3 gives
            // 1.5.
            var tokens = Tokenize(expr, paramValues);
            int pos = 0;
            return ParseExpr(tokens, ref pos);
        }

        // ---- Expression Tokenizer ----

        private enum TokenType { Number, Plus, Minus, Star, Slash, End }

        private struct Token
        {
            public TokenType Type;
            public float Value;
        }

        private static List<Token> Tokenize(string expr, Dictionary<string, float> paramValues)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < expr.Length)
            {
                char c = expr[i];

                // Skip whitespace
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                // Operators
                if (c == '+') { tokens.Add(new Token { Type = TokenType.Plus }); i++; continue; }
                if (c == '-') { tokens.Add(new Token { Type = TokenType.Minus }); i++; continue; }
                if (c == '*') { tokens.Add(new Token { Type = TokenType.Star }); i++; continue; }
                if (c == '/') { tokens.Add(new Token { Type = TokenType.Slash }); i++; continue; }

                // Parameter placeholder: {name}
                if (c == '{')
                {
                    int end = expr.IndexOf('}', i + 1);
                    // An unclosed brace ends tokenising, so the rest is ignored. "1+{w" evaluates
                    // to 1.
                    if (end < 0) break;
                    string paramName = expr.Substring(i + 1, end - i - 1).Trim();
                    float val = 0f;
                    // A parameter that is missing, or a null dictionary, yields 0.
                    if (paramValues != null) paramValues.TryGetValue(paramName, out val);
                    tokens.Add(new Token { Type = TokenType.Number, Value = val });
                    i = end + 1;
                    continue;
                }

                // Number literal
                if (char.IsDigit(c) || c == '.')
                {
                    // Only digits and dots are read, with no sign or exponent. A run that fails to
                    // parse, such as "1.2.3", becomes 0.
                    int start = i;
                    while (i < expr.Length && (char.IsDigit(expr[i]) || expr[i] == '.')) i++;
                    float.TryParse(expr.Substring(start, i - start), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float val);
                    tokens.Add(new Token { Type = TokenType.Number, Value = val });
                    continue;
                }

                // Unknown character — skip
                i++;
            }
            // The End sentinel keeps the parser on a real token, so a missing operand takes the
            // fallback path.
            tokens.Add(new Token { Type = TokenType.End });
            return tokens;
        }

        // ---- Recursive Descent Parser ----
        // Grammar:
        //   expr   = term (('+' | '-') term)*
        //   term   = factor (('*' | '/') factor)*
        //   factor = '-' factor  |  number

        private static float ParseExpr(List<Token> tokens, ref int pos)
        {
            float result = ParseTerm(tokens, ref pos);
            // Parsing stops at the first token that is not + or -. Trailing tokens are ignored, so
            // "2 3" gives 2.
            while (pos < tokens.Count)
            {
                var tok = tokens[pos];
                // Operators are left-associative: "5-2-1" gives 2.
                if (tok.Type == TokenType.Plus) { pos++; result += ParseTerm(tokens, ref pos); continue; }
                if (tok.Type == TokenType.Minus) { pos++; result -= ParseTerm(tokens, ref pos); continue; }
                break;
            }
            return result;
        }

        private static float ParseTerm(List<Token> tokens, ref int pos)
        {
            float result = ParseFactor(tokens, ref pos);
            while (pos < tokens.Count)
            {
                var tok = tokens[pos];
                if (tok.Type == TokenType.Star) { pos++; result *= ParseFactor(tokens, ref pos); continue; }
                // Division by zero yields 0 instead of infinity or NaN.
                if (tok.Type == TokenType.Slash) { pos++; float d = ParseFactor(tokens, ref pos); result = d != 0f ? result / d : 0f; continue; }
                break;
            }
            return result;
        }

        private static float ParseFactor(List<Token> tokens, ref int pos)
        {
            // Unary minus
            if (pos < tokens.Count && tokens[pos].Type == TokenType.Minus)
            {
                pos++;
                // Unary minus binds tighter than * and /, so "-{a}*2" is (-a)*2 and "--2" is 2.
                return -ParseFactor(tokens, ref pos);
            }

            // Number (parameter already resolved in tokenizer)
            if (pos < tokens.Count && tokens[pos].Type == TokenType.Number)
            {
                float val = tokens[pos].Value;
                pos++;
                return val;
            }

            // Fallback
            pos++;
            // The fallback consumes the token and returns 0 for a missing operand: "2*" gives 0
            // and "2+" gives 2.
            return 0f;
        }

        // ---- Helpers ----

        /// <summary>
        /// Split a string by delimiter, but respect bracket nesting (e.g., [0, 0.05, 0.12] is a single token).
        /// </summary>
        private static List<string> SplitTopLevel(string input, char delimiter)
        {
            var result = new List<string>();
            int depth = 0;
            int start = 0;

            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                // Only square brackets nest. Commas inside braces or parentheses still split.
                if (c == '[') depth++;
                else if (c == ']') depth--;
                else if (c == delimiter && depth == 0)
                {
                    result.Add(input.Substring(start, i - start));
                    start = i + 1;
                }
            }

            // A trailing delimiter adds no empty part, but "a,,b" keeps an empty middle part.
            if (start < input.Length)
                result.Add(input.Substring(start));

            return result;
        }

        /// <summary>
        /// Parse an inline array string like "[-0.01, 0, 0]" into float array.
        /// Each element can be an arithmetic expression with {param} references.
        /// </summary>
        private static float[] ParseArray(string arrayStr, Dictionary<string, float> paramValues)
        {
            // Remove brackets
            arrayStr = arrayStr.Trim();
            if (arrayStr.StartsWith("["))
                arrayStr = arrayStr.Substring(1);
            if (arrayStr.EndsWith("]"))
                arrayStr = arrayStr.Substring(0, arrayStr.Length - 1);

            // This is a plain split, so "[]" yields a single 0 element, which ComputeChildPosition
            // then ignores as too short.
            var parts = arrayStr.Split(',');
            var result = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                result[i] = EvaluateExpression(parts[i].Trim(), paramValues);
            }
            return result;
        }
    }
}
