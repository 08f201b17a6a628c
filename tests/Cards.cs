using FourthGenProtocolLib;
using Nova.DMLayer.Common;
using ProtocalLibComomon;
using ScanBoardAccessor;
using SI.ControllerMode;
using SI.ControllerMode.Equipment;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ThirdGenProtocolLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FormatBrush.Tests
{
    /// <summary>
    /// The host program's part: a source card and two target cards on one controller, selected in
    /// the given mode, and the brush that BrushCommon then picks.
    /// </summary>
    internal class Cards
    {
        /// <summary>
        /// A third-generation source: the bytes of 0x2000000 that CalcPkgLength reads, byte 82 = 3,
        /// the size words at 0x8000000 and 0x9000000, 0x3000780 starting with 5, byte 334 of
        /// 0x6000200 = 5.
        /// </summary>
        private static readonly (uint Place, int Offset, byte[] Data)[] V3Blocks =
        {
            (0x2000000, 13, new byte[] { 2 }),
            (0x2000000, 23, new byte[] { 2, 0, 2, 0, 0, 0, 0, 4, 4, 0, 0, 1 }),
            (0x2000000, 82, new byte[] { 3 }),
            (0x2000000, 251, new byte[] { 0x10 }),
            (0x3000780, 0, new byte[] { 5, 7 }),
            (0x3004000, 0, new byte[] { 0x77 }),
            (0x4000000, 0, new byte[] { 0x11, 0x22, 0x33, 0x44 }),
            (0x6000200, 334, new byte[] { 5 }),
            (0x8000000, 0, new byte[] { 4, 0, 0, 0, 0xA1, 0xA2, 0xA3, 0xA4 }),
            (0x9000000, 0, new byte[] { 2, 0, 0, 0, 0x10, 0x20 }),
            (0x19000000, 0, new byte[] { 0x5A }),
            (0x20000000, 0, new byte[] { 0x6B }),
            (0x2C000000, 0, new byte[] { 0xAA, 0xBB }),
        };

        /// <summary>
        /// A fourth-generation source: tag A0 256 wide and 256 high with byte 82 = 3, byte 846 of
        /// tag 37 = 5.
        /// </summary>
        private static readonly (uint Place, int Offset, byte[] Data)[] V4Blocks =
        {
            (0xA0, 23, new byte[] { 0, 1, 0, 1 }),
            (0xA0, 82, new byte[] { 3 }),
            (0x37, 846, new byte[] { 5 }),
            (0xA3, 0, new byte[] { 0x11, 0x22 }),
            (0x2E, 0, new byte[] { 0x33, 0x44 }),
        };

        public readonly ReceivingCard Source = Card(1);

        public readonly List<AbstractEquipment> Targets = new List<AbstractEquipment> { Card(2), Card(3) };

        public readonly IFormatBrush Brush;

        /// <summary>
        /// Reports of progress, in the order given.
        /// </summary>
        public readonly List<(double Value, bool Ok)> Progress = new List<(double Value, bool Ok)>();

        public Cards(EquipmentConnectionMode mode)
        {
            SelectedEquipmentManager.Instance.SelectedEquipmentConnectionMode = mode;
            SelectedEquipmentManager.Instance.SelectedEquipmentList = new List<AbstractEquipment> { Source }.Concat(Targets).ToList();
            BrushCommon.Instance.SetCommand();
            Brush = BrushCommon.Instance.FormatBrush;
            foreach (var block in Blocks)
            {
                Write(block.Place, block.Offset, block.Data);
            }
        }

        private (uint Place, int Offset, byte[] Data)[] Blocks => Brush is BrushV4 ? V4Blocks : V3Blocks;

        /// <summary>
        /// A card on output 1 of the controller; it answers only while it is selected.
        /// </summary>
        public static ReceivingCard Card(int index)
        {
            return new ReceivingCard { IpAddress = "127.0.0.1", OutputId = 1, Index = index, ModelId = 0x1234 };
        }

        /// <summary>
        /// Runs with a settings file of the given text in place of the shipped one.
        /// </summary>
        public static void WithConfigFile(string file, string text, Action run)
        {
            var folder = ApplicationConstants.FormatBrushFolderPath;
            ApplicationConstants.FormatBrushFolderPath = Directory.CreateTempSubdirectory().FullName;
            try
            {
                File.WriteAllText(Path.Combine(ApplicationConstants.FormatBrushFolderPath, file), text);
                run();
            }
            finally
            {
                Directory.Delete(ApplicationConstants.FormatBrushFolderPath, true);
                ApplicationConstants.FormatBrushFolderPath = folder;
            }
        }

        public void Report(double value, bool ok)
        {
            Progress.Add((value, ok));
        }

        /// <summary>
        /// Writes the bytes into the source card at the address plus offset, or at the offset
        /// within the tag.
        /// </summary>
        public void Write(uint place, int offset, params byte[] data)
        {
            var result = SendScanBoardParameters.Instance.Accessor.SendData(Package(place, offset, data), false,
                new List<AbstractEquipment> { Source }, false);
            Assert.Equal(PackageResult.Success, result);
        }

        public byte[] Read(AbstractEquipment card, uint place, int offset, int length)
        {
            return SendScanBoardParameters.Instance.Accessor.ReadData(Package(place, offset, new byte[length]), false, card).Data;
        }

        public void AssertTargetsHoldTheSourceBlocks()
        {
            foreach (var target in Targets)
            {
                foreach (var block in Blocks)
                {
                    Assert.Equal(block.Data, Read(target, block.Place, block.Offset, block.Data.Length));
                }
            }
        }

        /// <summary>
        /// The address or tag of a package, and its bytes.
        /// </summary>
        public static (uint Place, byte[] Data) Block(IPackage package)
        {
            return package is PackageRequestV4 v4 ? (v4.TagAddr, v4.DataFour)
                : (((PackageRequestV3)package).ScanboardAddr, ((PackageRequestV3)package).DataThree);
        }

        private IPackage Package(uint place, int offset, byte[] data)
        {
            if (Brush is BrushV4)
            {
                return new PackageRequestV4 { TagAddr = place, Offset = offset, DataFour = data, Length = data.Length };
            }
            return new PackageRequestV3 { ScanboardAddr = place + (uint)offset, DataThree = data, Length = data.Length };
        }
    }
}
