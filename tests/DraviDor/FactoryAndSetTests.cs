/*
 * Covers the house factory and blueprint sets. The house tests call FactoryRegistry for defaults,
 * option handling, clamping and window spacing, and validate a generated blueprint. The set tests
 * parse a JSON set, resolve variations into blueprint JSON that BlueprintParser reads, and
 * generate descriptions.
 */
using System.Collections.Generic;
using System.Linq;
using DraviDor;
using Xunit;

namespace DraviDorTests
{
    public class FactoryAndSetTests
    {
        [Fact]
        public void HouseFactoryGeneratesValidHouse()
        {
            Assert.Contains(FactoryRegistry.List(), f => f.Name == "house");
            var house = FactoryRegistry.Get("house");

            // With null options every default applies: an 8×3.6×9 envelope and 37 components.
            var bp = house.Generate(null);
            Assert.Equal(("House", "spatial_atlas", 37), (bp.Name, bp.Stylesheet, bp.Components.Count));
            Assert.Equal(new[] { 8f, 3.6f, 9f }, bp.Envelope.Size);

            // Option values use the types Json.Parse produces, double for width and long for
            // stories.
            var two = house.Generate(new Dictionary<string, object>
                { ["width"] = 10.0, ["stories"] = 2L, ["porch_style"] = "deck", ["chimney"] = false });
            Assert.Equal(2, two.Envelope.Layers);
            Assert.Equal(10f, two.Envelope.Size[0]);
            // Turning off chimney removes the component entirely rather than hiding it.
            Assert.DoesNotContain(two.Components, c => c.Name == "chimney");
            // Validated without a type resolver.
            Assert.Equal(0, BlueprintValidator.Validate(two).ErrorCount);
        }

        [Fact]
        public void HouseFactoryClampsOutOfRangeValues()
        {
            // A float width and an int stories count are also accepted; 30 clamps to 14 and 5 to
            // 2.
            var bp = FactoryRegistry.Get("house").Generate(new Dictionary<string, object> { ["width"] = 30f, ["stories"] = 5 });
            Assert.Equal(14f, bp.Envelope.Size[0]);
            Assert.Equal(2, bp.Envelope.Layers);
            // An unknown factory name gives null rather than an exception.
            Assert.Null(FactoryRegistry.Get("castle"));
        }

        [Fact]
        public void HouseWindowsKeepAFrameApartFromEachOtherAndTheDoor()
        {
            foreach (var (width, windows) in new[] { (6.0, 4L), (8.0, 8L) })
            {
                var bp = FactoryRegistry.Get("house").Generate(new Dictionary<string, object> { ["width"] = width, ["front_windows"] = windows });
                // Sorting by x lets each cutout be compared only with its left neighbour.
                var cuts = bp.Components.Single(c => c.Name == "front_wall").Cutouts.OrderBy(c => c.X).ToList();
                for (int i = 1; i < cuts.Count; i++)
                    Assert.True(cuts[i].X - cuts[i].Width / 2 - (cuts[i - 1].X + cuts[i - 1].Width / 2) > 0.079f, cuts[i].Name);
            }
        }

        /// <summary>
        /// Variations patch the base by component name: wide overrides front_wall's width and the
        /// envelope, and no_chimney removes chimney with _remove and adds a shed. Only wide has a
        /// hand-written description.
        /// </summary>
        const string Set = @"{""name"":""cottages"",
 ""base"":{""name"":""cottage"",""envelope"":{""size"":[8,3.6,9],""layers"":1},
   ""components"":[{""name"":""front_wall"",""type"":""cube"",""anchor"":""base"",""relation"":""centered-on"",""width"":8,""height"":3,""depth"":0.25,""color"":""cream""},
                  {""name"":""chimney"",""type"":""cube"",""anchor"":""top"",""relation"":""on-top-of"",""width"":0.6,""height"":1.5,""depth"":0.6}]},
 ""variations"":{""wide"":{""envelope"":{""size"":[12,3.6,9]},""components"":[{""name"":""front_wall"",""width"":12}]},
   ""no_chimney"":{""components"":[{""name"":""chimney"",""_remove"":1},
     {""name"":""shed"",""type"":""cube"",""anchor"":""base"",""relation"":""on-top-of"",""width"":2,""height"":2,""depth"":2}]}},
 ""variation_descriptions"":{""wide"":""Wide front""}}";

        [Fact]
        public void SetResolvesVariationsAndDescribesThem()
        {
            var set = BlueprintSetMerger.ParseSet(Set, out string error);
            Assert.Null(error);

            // Fields a variation does not mention, such as front_wall's height 3 and cream colour,
            // come from the base.
            var wide = BlueprintParser.Parse(BlueprintSetMerger.Resolve(set, "wide")).Blueprint;
            Assert.Equal(new[] { 12f, 3.6f, 9f }, wide.Envelope.Size);
            Assert.Equal((12f, 3f, "cream"), (wide.Components[0].Width, wide.Components[0].Height, wide.Components[0].Color));

            var noChimney = BlueprintParser.Parse(BlueprintSetMerger.Resolve(set, "no_chimney")).Blueprint;
            Assert.Equal(new[] { "front_wall", "shed" }, noChimney.Components.Select(c => c.Name));
            // Resolving does not change the base.
            Assert.Equal(2, BlueprintParser.Parse(BlueprintSetMerger.Resolve(set, null)).Blueprint.Components.Count);

            // Fills BaseDescription and the variation descriptions on the set. Wide keeps its
            // given text; no_chimney gets a summary of added and removed components.
            BlueprintSetMerger.GenerateAllDescriptions(set);
            Assert.Equal("cream walls, 8x9m, chimney", set.BaseDescription);
            Assert.Equal("Wide front", set.VariationDescriptions["wide"]);
            Assert.Equal("+1 components, -1 components", set.VariationDescriptions["no_chimney"]);
        }

        [Fact]
        public void SetWithoutBaseIsAnError()
        {
            // Failure is reported through the out error with a null result, not by throwing.
            Assert.Null(BlueprintSetMerger.ParseSet("{\"name\":\"x\"}", out string error));
            Assert.Equal("Blueprint set requires a 'base' blueprint object", error);
        }
    }
}
