/*
 * Checks BrushV4 against the fourth-generation source from Cards: ReadData returns the tags of
 * V4.txt in order, and BrushData writes tag A3 or 2E only when the matching flag is set.
 */
using FourthGenProtocolLib;
using SI.ControllerMode;
using System.Linq;
using Xunit;

namespace FormatBrush.Tests
{
    public class BrushV4Tests
    {
        [Fact]
        public void ReadDataReturnsTheBlocksOfV4Txt()
        {
            var cards = new Cards(EquipmentConnectionMode.V4);

            var packages = cards.Brush.ReadData(cards.Source, null);

            var expected = new (uint, int)[] { (0xA0, 0x100), (0x37, 0x400), (0xA3, 0x100), (0x2E, 0x100) };
            Assert.Equal(expected, packages.Select(r => (Cards.Block(r).Place, Cards.Block(r).Data.Length)));
            Assert.Equal(3, Cards.Block(packages[0]).Data[82]);
        }

        [Theory]
        [InlineData(3, 0, true, true, false)]
        [InlineData(0, 5, true, false, true)]
        [InlineData(0, 5, false, false, false)]
        public void BrushDataSendsTheAdjustTagsOnlyWhenTheirFlagsAreSet(byte byte82, byte byte846, bool withTagA0, bool sendsA3, bool sends2E)
        {
            var cards = new Cards(EquipmentConnectionMode.V4);
            cards.Write(0xA0, 82, byte82);
            cards.Write(0x37, 846, byte846);
            var packages = cards.Brush.ReadData(cards.Source, null);
            // The third case drops tag A0, so neither adjust tag is written whatever the flags
            // are, and SleepTime stays 0.
            packages.RemoveAll(r => !withTagA0 && ((PackageRequestV4)r).TagAddr == 0xA0);

            Assert.True(cards.Brush.BrushData(packages, cards.Targets, false, null));

            Assert.Equal(sendsA3 ? 0x11 : 0, cards.Read(cards.Targets[0], 0xA3, 0, 1)[0]);
            Assert.Equal(sends2E ? 0x33 : 0, cards.Read(cards.Targets[0], 0x2E, 0, 1)[0]);
            // 256 x 256 from tag A0's bytes 23-26.
            Assert.Equal(sends2E ? 1828 : 0, ((PackageRequestV4)packages[^1]).SleepTime);
        }
    }
}
