/*
 * Checks the color list behind PnIdDrawingOverrule's static methods: adding a color again for the
 * same id replaces its entry, a color added under ObjectId.Null is not found afterwards, and
 * RemoveColor makes FindColor return null.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.PnIDOverrule;
using System;
using Xunit;

namespace ProcessPower.Tests
{
    public class DrawingOverruleTests
    {
        [Fact]
        public void ColorListAddsReplacesFindsAndRemoves()
        {
            var id = new ObjectId(new IntPtr(4711));
            var red = new Color();
            PnIdDrawingOverrule.AddColor(id, new PaintColorInfo { PaintColor = red, Transparency = 0.5 });
            PnIdDrawingOverrule.AddColor(ObjectId.Null, new PaintColorInfo());
            var blue = new Color();
            PnIdDrawingOverrule.AddColor(id, new PaintColorInfo { PaintColor = blue, Transparency = 0.25 });

            PaintColorInfo found = PnIdDrawingOverrule.FindColor(id);
            // Assert.Same shows FindColor hands back the very Color object given in the second
            // call, with its 0.25 transparency, not the first entry's 0.5.
            Assert.Same(blue, found.PaintColor);
            Assert.Equal(0.25, found.Transparency);
            Assert.Null(PnIdDrawingOverrule.FindColor(ObjectId.Null));

            PnIdDrawingOverrule.RemoveColor(id);
            Assert.Null(PnIdDrawingOverrule.FindColor(id));
        }
    }
}
