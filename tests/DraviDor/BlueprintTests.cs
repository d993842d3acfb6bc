/*
 * Exercises the DraviDor blueprint code on the Shed sample: parsing JSON into a Blueprint,
 * validating anchors, YAML and JSON output that parses back, and a recorder that turns tool-call
 * argument maps into components.
 */
using System.Collections.Generic;
using DraviDor;
using Xunit;

namespace DraviDorTests
{
    public class BlueprintTests
    {
        [Fact]
        public void ParseReadsEveryPart()
        {
            // Parse returns a result holding either a Blueprint or an Error text; passing Error as
            // the assert message shows the text on failure.
            var r = BlueprintParser.Parse(Samples.Shed);
            Assert.False(r.IsError, r.Error);
            var bp = r.Blueprint;
            // One tuple compares the name, version and component count at once.
            Assert.Equal(("shed", 2, 6), (bp.Name, bp.Version, bp.Components.Count));
            Assert.Equal(new[] { 6f, 3f, 4f }, bp.Envelope.Size);
            Assert.Equal("top", bp.Aliases["roofline"]);
            var wall = bp.Components[1];
            Assert.Equal(new[] { 0f, 0f, 1.9f }, wall.Offset);
            Assert.Equal(2, wall.Cutouts.Count);
            Assert.Equal(90f, bp.Components[3].Rotations[0].Degrees);
            Assert.Equal(1.5f, bp.Components[3].Scale.Z);
            // Parameters hold doubles, so -0.2 is compared as a double, while offsets and sizes
            // are floats.
            Assert.Equal(-0.2, bp.Components[5].Parameters["inset"]);
            Assert.Equal(2, bp.Changelog.Count);
        }

        [Fact]
        public void ParseReportsMissingEnvelopeAndBadJson()
        {
            // Three failures: an object without an envelope, a trailing comma in the JSON, and a
            // root that is not an object.
            Assert.Equal("Blueprint requires an 'envelope' section", BlueprintParser.Parse("{\"name\":\"x\"}").Error);
            Assert.StartsWith("JSON parse error:", BlueprintParser.Parse("{\"envelope\":{},}").Error);
            Assert.Equal("Blueprint must be a JSON object", BlueprintParser.Parse("[1]").Error);
        }

        [Fact]
        public void ValidateAcceptsShedAndReportsUnknownAnchor()
        {
            Assert.Equal(0, BlueprintValidator.Validate(BlueprintParser.Parse(Samples.Shed).Blueprint).ErrorCount);

            // Text replacement changes component 0's anchor from ground to roof, which yields
            // exactly one issue.
            var bad = BlueprintParser.Parse(Samples.Shed.Replace("\"anchor\":\"ground\"", "\"anchor\":\"roof\"")).Blueprint;
            var issue = Assert.Single(BlueprintValidator.Validate(bad).Issues);
            Assert.Equal(("error", 0, "anchor"), (issue.Severity, issue.ComponentIndex, issue.Field));
            // The known anchors include the alias roofline, listed after ground.
            Assert.StartsWith("Anchor 'roof' not found. Known anchors: layer_0, top, base, ground, roofline", issue.Message);
        }

        [Fact]
        public void SerializeToYamlAndJsonThatParsesBack()
        {
            var bp = BlueprintParser.Parse(Samples.Shed).Blueprint;

            string yaml = BlueprintSerializer.ToYaml(bp);
            // Line endings are normalised before the slab component's YAML lines are checked.
            Assert.Contains("  - type: cube\n    name: slab\n    anchor: ground\n", yaml.Replace("\r\n", "\n"));

            string json = BlueprintSerializer.ToJson(bp);
            var back = BlueprintParser.Parse(json);
            Assert.False(back.IsError, back.Error);
            // JSON to parse to JSON gives identical text, so the round trip is stable.
            Assert.Equal(json, BlueprintSerializer.ToJson(back.Blueprint));
            Assert.Equal(bp.Components[1].Offset, back.Blueprint.Components[1].Offset);
            Assert.Equal("win", back.Blueprint.Components[1].Cutouts[1].NamePrefix);
        }

        [Fact]
        public void RecorderTurnsToolCallsIntoBlueprint()
        {
            // Recorder calls run start, envelope, create, placement, color, then array; placement
            // and color attach to the created table instead of adding components.
            var rec = new BlueprintRecorder();
            rec.StartRecording("room");
            // Sizes arrive as doubles and the count as a long (3L); the exported components hold
            // them as floats and ints.
            rec.RecordEnvelope(new Dictionary<string, object>
            {
                ["size"] = new List<object> { 4.0, 3.0, 4.0 },
                ["aliases"] = new Dictionary<string, object> { ["floor"] = "base" }
            });
            rec.RecordCreate(new Dictionary<string, object>
                { ["type"] = "cube", ["name"] = "table", ["width"] = 1.2, ["height"] = 0.75, ["depth"] = 0.8 });
            rec.RecordPlacement("place", new Dictionary<string, object>
                { ["object"] = "table", ["anchor"] = "floor", ["relation"] = "on-top-of", ["rotation"] = 45.0 });
            rec.RecordColor("table", "brown");
            rec.RecordArray(new Dictionary<string, object>
                { ["item_name"] = "cup", ["anchor"] = "table", ["face"] = "top", ["count"] = 3L, ["item_width"] = 0.1 });

            var bp = rec.Export();
            // Two components: the table and the array of cups.
            Assert.Equal(("room", 2), (bp.Name, bp.Components.Count));
            var table = bp.Components[0];
            Assert.Equal(("cube", "floor", "brown", 1.2f, 0.8f), (table.Type, table.Anchor, table.Color, table.Width, table.Depth));
            Assert.Equal(45f, table.Rotations[0].Degrees);
            Assert.Equal(("array-on-face", 3), (bp.Components[1].Relation, bp.Components[1].Count));
            // The anchor floor is an alias from the envelope, and table names the first component,
            // so validation finds no errors.
            Assert.Equal(0, BlueprintValidator.Validate(bp).ErrorCount);
        }
    }
}
