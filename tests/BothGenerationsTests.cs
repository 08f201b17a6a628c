using Nova.DMLayer.Common;
using ProtocalLibComomon;
using SI.ControllerMode;
using SI.ControllerMode.Equipment;
using System.Collections.Generic;
using System.IO;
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
        [InlineData(EquipmentConnectionMode.V3, "V3.txt", "2000000\t10\n7000000\t4\t0\t0\t0\t01 02 03 04\nzz\n6000200\t200", 0x2000000u, 0x7000000u)]
        [InlineData(EquipmentConnectionMode.V4, "V4.txt", "A0\t10\nA3\t4\t0\t0\t0\t0\t01 02 03 04\nzz\n37\t400", 0xA0u, 0xA3u)]
        public void ReadConfigFileSendsExtraLinesAsIsAndStopsAtAMalformedLine(EquipmentConnectionMode mode, string file, string text,
            uint read, uint extra)
        {
            var cards = new Cards(mode);
            var folder = ApplicationConstants.FormatBrushFolderPath;
            ApplicationConstants.FormatBrushFolderPath = Directory.CreateTempSubdirectory().FullName;
            List<IPackage> packages;
            try
            {
                File.WriteAllText(Path.Combine(ApplicationConstants.FormatBrushFolderPath, file), text);
                packages = cards.Brush.ReadData(cards.Source, null);
            }
            finally
            {
                Directory.Delete(ApplicationConstants.FormatBrushFolderPath, true);
                ApplicationConstants.FormatBrushFolderPath = folder;
            }

            // The line after the malformed one is dropped: the read block and the extra line are last.
            Assert.Equal(read, Cards.Block(packages[^2]).Place);
            Assert.Equal(0x10, Cards.Block(packages[^2]).Data.Length);
            Assert.Equal(extra, Cards.Block(packages[^1]).Place);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Cards.Block(packages[^1]).Data);
        }

        [Theory]
        [InlineData(EquipmentConnectionMode.V3)]
        [InlineData(EquipmentConnectionMode.V4)]
        public void ReadDataFromASourceThatDoesNotAnswerReturnsNull(EquipmentConnectionMode mode)
        {
            var cards = new Cards(mode);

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

            Assert.False(cards.Brush.BrushData(packages, new List<AbstractEquipment> { Cards.Card(9) }, false, cards.Report));

            Assert.Equal((101.0, false), cards.Progress.Last());
        }
    }
}
