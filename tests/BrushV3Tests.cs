/*
 * Checks BrushV3 against the third-generation source from Cards: the order and lengths of the
 * packages ReadData returns, when the two extra groups are written, the lengths CalcPkgLength
 * derives from a 0x200-byte first block, and the checksum and model command ReadData builds.
 */
using ProtocalLibComomon;
using SI.ControllerMode;
using System.Collections.Generic;
using System.Linq;
using ThirdGenProtocolLib;
using Xunit;

namespace FormatBrush.Tests
{
    public class BrushV3Tests
    {
        [Fact]
        public void ReadDataReturnsTheBlocksInWriteOrderWithTheDerivedLengths()
        {
            var cards = new Cards(EquipmentConnectionMode.V3);

            var packages = cards.Brush.ReadData(cards.Source, null);

            // The fixed blocks and commands, then V3.txt: 0x3000000 from bytes 29-30, 0x3004000
            // forced to 0x1000, 0x4000000 at 4 bytes a unit, 0x2C000000 from the 2 x 2 size.
            var expected = new (uint, int)[]
            {
                (0x9000000, 260), (0x1000082, 5), (0x8000000, 260), (0x100000C, 5), (0x20000000, 0x6400),
                (0x10000A2, 1), (0x19000000, 0x2000), (0x1000089, 1), (0x1000080, 1), (0x100000B, 1),
                (0x2000000, 0x200), (0x3000000, 0x800), (0x3004000, 0x1000), (0x4000000, 32), (0x6000200, 0x200),
                (0x2C000000, 16),
            };
            Assert.Equal(expected, packages.Select(r => (Cards.Block(r).Place, Cards.Block(r).Data.Length)));
        }

        [Theory]
        [InlineData(3, 0, 0x11, 0)]
        [InlineData(0, 5, 0, 0x22)]
        public void BrushDataSendsTheCollectAndIRGroupsOnlyWhenTheirFlagsAreSet(byte byte82, byte byte334, byte collect, byte ir)
        {
            var cards = new Cards(EquipmentConnectionMode.V3);
            // Byte 82 of 0x2000000 and byte 334 of 0x6000200 are the flags; the source starts with
            // 3 and 5, so each case overwrites both.
            cards.Write(0x2000000, 82, byte82);
            cards.Write(0x6000200, 334, byte334);

            // 0x2E in the file is 46, the address read back below.
            Cards.WithConfigFile("V3.txt", "2000000\t200\n6000200\t200\n10000A8\t1\t0\t0\t0\t11\n2E\t1\t0\t0\t0\t22", () =>
            {
                // Without the two commands after which BrushData waits for the cabinets to come back.
                var packages = cards.Brush.ReadData(cards.Source, null).FindAll(r => Cards.Block(r).Place is not (0x1000080 or 0x100000B));
                // The first target gets the read packages and the second gets the source-to-target
                // overload, so both paths must give the same bytes.
                Assert.True(cards.Brush.BrushData(packages, cards.Targets.Take(1).ToList(), false, null));
                Assert.True(cards.Brush.BrushData(cards.Source, cards.Targets.Skip(1).ToList(), false));
            });

            foreach (var target in cards.Targets)
            {
                Assert.Equal(new[] { collect, ir }, new[] { cards.Read(target, 0x10000A8, 0, 1)[0], cards.Read(target, 46, 0, 1)[0] });
            }
        }

        /// <summary>
        /// With byte 33 at 0x20 and byte 251 at 0x10, the expected 0x3004000 length drops from
        /// 0x1000 to 0x800 and the last factor of the 0x4000000 length goes from 2 to 4.
        /// </summary>
        [Theory]
        [InlineData(0x00, 0x00, 0x1000, 2 * 100 * 3 * 2)]
        [InlineData(0x20, 0x10, 0x800, 2 * 100 * 3 * 4)]
        public void CalcPkgLengthDerivesTheLengthsFromTheFirstBlock(byte byte33, byte byte251, int length3004000, int length4000000)
        {
            // Bytes 29 and 30 are 0x40 and 0x01 and the first expected length is 0x140 x 2; bytes
            // 34, 31 and 13 give the 2 x 100 x 3 in the 0x4000000 length.
            var data = new byte[0x200];
            data[29] = 0x40;
            data[30] = 0x01;
            data[33] = byte33;
            data[251] = byte251;
            data[34] = 2;
            data[31] = 100;
            data[13] = 3;
            data[24] = 1;
            data[26] = 1;
            var packages = new List<IPackage>();
            foreach (var address in new uint[] { 0x3000000, 0x3004000, 0x4000000, 0x2C000000 })
            {
                packages.Add(new PackageRequestV3 { ScanboardAddr = address, Length = 0x800 });
            }

            new BrushV3().CalcPkgLength(data, packages);

            var lengths = packages.Cast<PackageRequestV3>().Select(r => r.Length);
            Assert.Equal(new[] { 0x140 * 2, length3004000, length4000000, 256 * 256 * 4 }, lengths);
            // Bytes 23 to 26 hold 0, 1, 0, 1, the 256 x 256 size that also gives 1828 in
            // BrushV4Tests.
            Assert.Equal(1828, ((PackageRequestV3)packages[3]).SleepTime);
        }

        [Theory]
        [InlineData(5, new byte[] { 0x34, 0x12, 0x55, 0xAA, 7 })]
        [InlineData(4, new byte[] { 0x34, 0x12 })]
        public void ReadDataAppendsTheChecksumAndBuildsTheModelCommand(byte byte0, byte[] model)
        {
            var cards = new Cards(EquipmentConnectionMode.V3);
            // Only byte 0 of 0x3000780 changes; byte 1 stays 7 from Cards and ends the model bytes
            // only when byte 0 is 5.
            cards.Write(0x3000780, 0, byte0);

            // 0x5555 + 0x02 + 0x10 + 0x20 = 0x5587.
            var packages = cards.Brush.ReadData(cards.Source, null);

            // 0x5555 plus the bytes 2, 0x10 and 0x20 of the 0x9000000 block, low byte first.
            Assert.Equal(new byte[] { 0x87, 0x55 }, Cards.Block(packages[0]).Data.TakeLast(2));
            // ModelId 0x1234 comes first, low byte first, and the same bytes go into packages 1
            // and 3.
            Assert.Equal(model, Cards.Block(packages[1]).Data);
            Assert.Equal(model, Cards.Block(packages[3]).Data);
        }
    }
}
