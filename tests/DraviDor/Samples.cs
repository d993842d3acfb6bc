/*
 * Holds one blueprint document as JSON text: a versioned shed with envelope settings, anchor
 * aliases, cutouts, rotation and scale, a face-mounted lamp with negative inset, and a changelog.
 */
namespace DraviDorTests
{
    /// <summary>Blueprint inputs shared by the DraviDor tests.</summary>
    static class Samples
    {
        /// <summary>
        /// The aliases let slab anchor to ground and roof to roofline, which stand for base and
        /// top. door_trim anchors to the door cutout by name with a 0.05 margin. The win prefix
        /// with count 2 yields two window cutouts from one entry.
        /// </summary>
        public const string Shed = @"{""name"":""shed"",""version"":2,""stylesheet"":""spatial_atlas"",
 ""envelope"":{""size"":[6,3,4],""forward"":""+Z"",""layers"":1,""layer_height"":3},
 ""aliases"":{""ground"":""base"",""roofline"":""top""},
 ""components"":[
  {""name"":""slab"",""type"":""cube"",""anchor"":""ground"",""relation"":""on-top-of"",""width"":6,""height"":0.2,""depth"":4,""color"":""gray""},
  {""name"":""front_wall"",""type"":""cube"",""anchor"":""slab"",""relation"":""on-top-of"",""face"":""front"",
   ""width"":6,""height"":2.8,""depth"":0.2,""offset"":[0,0,1.9],""color"":""cream"",
   ""cutouts"":[{""name"":""door"",""x"":0,""y"":-0.3,""width"":1.0,""height"":2.2},
              {""name_prefix"":""win"",""count"":2,""width"":0.8,""height"":0.9,""y"":0.4}]},
  {""name"":""door_trim"",""type"":""cube"",""anchor"":""door"",""relation"":""centered-on"",""margin"":0.05,""color"":""white""},
  {""name"":""bench"",""type"":""cube"",""anchor"":""slab"",""relation"":""on-top-of"",""position"":""back-left"",
   ""width"":1.2,""height"":0.45,""depth"":0.4,""rotation"":{""axis"":""Y"",""degrees"":90},""scale"":{""X"":1,""Y"":1,""Z"":1.5}},
  {""name"":""roof"",""type"":""wedge"",""anchor"":""roofline"",""relation"":""on-top-of"",""width"":6.4,""height"":1.2,""depth"":4.4,""color"":""dark_red""},
  {""name"":""lamp"",""type"":""sphere"",""anchor"":""front_wall"",""relation"":""on-face"",""face"":""front"",""position"":""right"",
   ""width"":0.2,""height"":0.2,""depth"":0.2,""inset"":-0.2}],
 ""changelog"":[{""version"":1,""description"":""first draft""},{""version"":2,""description"":""lamp""}]}";
    }
}
