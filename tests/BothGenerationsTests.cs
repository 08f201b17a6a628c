/*
 * Runs each brush check once per generation, V3 and V4, against a fresh Cards, which resets the
 * shared selection and mode and reloads the source. It covers both BrushData overloads, how
 * ReadData treats the settings file, and the failures for a card outside the selection, which gets
 * no answer. Progress is recorded only where cards.Report is passed, so ReadData calls given null
 * leave it empty.
 */
using ProtocalLibComomon;
using SI.ControllerMode;
using SI.ControllerMode.Equipment;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace FormatBrush.Tests
{
    public class BothGenerationsTests
    {
        [Theory]
        [InlineData(EquipmentConnectionMode.V3)]
        [InlineData(EquipmentConnectionMode.V4)]
        public void BrushDataWithProgressWritesTheBlocksOntoTheTargets(EquipmentConnectionMode mode)
        {
            var cards = new Cards(mode);
            var packages = cards.Brush.ReadData(cards.Source, null);

            Assert.True(cards.Brush.BrushData(packages, cards.Targets, false, cards.Report));

            cards.AssertTargetsHoldTheSourceBlocks();
            // A successful brush ends with 100 and then 101, both reported as true.
            Assert.Equal(new[] { (100.0, true), (101.0, true) }, cards.Progress.TakeLast(2));
        }

        [Theory]
        [InlineData(EquipmentConnectionMode.V3)]
        [InlineData(EquipmentConnectionMode.V4)]
        public void BrushDataFromTheSourceWritesTheBlocksOntoTheTargets(EquipmentConnectionMode mode)
        {
            var cards = new Cards(mode);

            Assert.True(cards.Brush.BrushData(cards.Source, cards.Targets, false));

            cards.AssertTargetsHoldTheSourceBlocks();
        }

        [Theory]
        [InlineData(EquipmentConnectionMode.V3, "V3.txt", "2000000\t10\n\n7000000\t4\t0\t0\t0\t01 02 03 04\n6000200\t200\n\n", 0x2000000u, 0x6000200u, 0x7000000u)]
        [InlineData(EquipmentConnectionMode.V4, "V4.txt", "A0\t10\n\nA3\t4\t0\t0\t0\t0\t01 02 03 04\n37\t400\n\n", 0xA0u, 0x37u, 0xA3u)]
        public void ReadConfigFileSkipsBlankLinesSendsExtraLinesAsIsAndFailsOnAMalformedLine(EquipmentConnectionMode mode, string file,
            string text, uint read, uint readAfterBlankLine, uint extra)
        {
            var cards = new Cards(mode);
            List<IPackage> packages = null;

            // The first run uses the file as given; the second turns each blank line into the
            // malformed line zz and must return null.
            Cards.WithConfigFile(file, text, () => packages = cards.Brush.ReadData(cards.Source, null));
            Cards.WithConfigFile(file, text.Replace("\n\n", "\nzz\n"), () => Assert.Null(cards.Brush.ReadData(cards.Source, cards.Report)));

            // The read blocks, then the extra line, come last.
            Assert.Equal(read, Cards.Block(packages[^3]).Place);
            // The length 10 on the first line is hex, so its block holds 0x10 bytes.
            Assert.Equal(0x10, Cards.Block(packages[^3]).Data.Length);
            Assert.Equal(readAfterBlankLine, Cards.Block(packages[^2]).Place);
            // The data line sits second in the file yet comes last, after all read blocks, with
            // its bytes unchanged.
            Assert.Equal(extra, Cards.Block(packages[^1]).Place);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Cards.Block(packages[^1]).Data);
            // Only the failing second run reported progress: 100 then 101, both false.
            Assert.Equal(new[] { (100.0, false), (101.0, false) }, cards.Progress);
        }

        [Theory]
        [InlineData(EquipmentConnectionMode.V3)]
        [InlineData(EquipmentConnectionMode.V4)]
        public void ReadDataFromASourceThatDoesNotAnswerReturnsNull(EquipmentConnectionMode mode)
        {
            var cards = new Cards(mode);

            // Card(9) is not in the selection, so it does not answer.
            Assert.Null(cards.Brush.ReadData(Cards.Card(9), cards.Report));

            Assert.Equal(new[] { (100.0, false), (101.0, false) }, cards.Progress);
        }

        [Theory]
        [InlineData(EquipmentConnectionMode.V3)]
        [InlineData(EquipmentConnectionMode.V4)]
        public void BrushDataOntoATargetThatDoesNotAnswerFails(EquipmentConnectionMode mode)
        {
            var cards = new Cards(mode);
            var packages = cards.Brush.ReadData(cards.Source, null);

            // Writing to Card(9) fails because it does not answer, and the last report is 101 with
            // false.
            Assert.False(cards.Brush.BrushData(packages, new List<AbstractEquipment> { Cards.Card(9) }, false, cards.Report));

            Assert.Equal((101.0, false), cards.Progress.Last());
        }
    }
}
