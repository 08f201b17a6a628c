/*
 * Checks that once Cards sets the mode and calls SetCommand, BrushCommon hands out BrushV3 for V3
 * and Hybrid and BrushV4 for V4 and V4Hybrid.
 */
using SI.ControllerMode;
using System;
using Xunit;

namespace FormatBrush.Tests
{
    public class BrushCommonTests
    {
        [Theory]
        [InlineData(EquipmentConnectionMode.V3, typeof(BrushV3))]
        [InlineData(EquipmentConnectionMode.Hybrid, typeof(BrushV3))]
        [InlineData(EquipmentConnectionMode.V4, typeof(BrushV4))]
        [InlineData(EquipmentConnectionMode.V4Hybrid, typeof(BrushV4))]
        public void SetCommandPicksTheBrushForTheSelectedMode(EquipmentConnectionMode mode, Type brush)
        {
            Assert.IsType(brush, new Cards(mode).Brush);
        }
    }
}
