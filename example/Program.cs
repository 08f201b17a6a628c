/*
 * Drives a brush by hand against in-memory cards: the mode comes from the first argument, the card
 * file's blocks go into the source, then the brush either copies the source onto the targets or
 * reads packages and brushes them, and each block is read back from each target. All three cards
 * must stay in SelectedEquipmentManager's selection, since a card outside it does not answer.
 */
using FormatBrush;
using FourthGenProtocolLib;
using ProtocalLibComomon;
using ScanBoardAccessor;
using SI.ControllerMode;
using SI.ControllerMode.Equipment;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ThirdGenProtocolLib;

namespace Example
{
    /// <summary>
    /// The host program's part: selects the cards and the mode, fills the source card from a card
    /// file, runs the brush that BrushCommon picks and prints what the target cards then hold.
    /// Usage: Example &lt;mode&gt; &lt;card file&gt; [copy]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Enum.Parse throws unless args[0] names a member such as V4Hybrid, and a missing
            // argument throws too.
            var mode = Enum.Parse<EquipmentConnectionMode>(args[0]);
            // V4 and V4Hybrid build tag-and-offset requests; V3 and Hybrid build address requests.
            var fourthGen = mode == EquipmentConnectionMode.V4 || mode == EquipmentConnectionMode.V4Hybrid;
            // The cards share address and output and differ only by Index, which is what tells
            // them apart when a request is answered.
            var source = new ReceivingCard { IpAddress = "127.0.0.1", OutputId = 1, Index = 1, ModelId = 0x1234 };
            var targets = new List<AbstractEquipment>
            {
                new ReceivingCard { IpAddress = "127.0.0.1", OutputId = 1, Index = 2, ModelId = 0x1234 },
                new ReceivingCard { IpAddress = "127.0.0.1", OutputId = 1, Index = 3, ModelId = 0x1234 },
            };
            SelectedEquipmentManager.Instance.SelectedEquipmentConnectionMode = mode;
            SelectedEquipmentManager.Instance.SelectedEquipmentList = new List<AbstractEquipment> { source }.Concat(targets).ToList();

            // Each line: hex address or tag, hex offset, space-separated hex bytes.
            var blocks = File.ReadAllLines(args[1]).Select(r => r.Split('\t')).Select(r => (
                Place: uint.Parse(r[0], NumberStyles.HexNumber),
                Offset: int.Parse(r[1], NumberStyles.HexNumber),
                Data: r[2].Split(' ').Select(b => byte.Parse(b, NumberStyles.HexNumber)).ToArray())).ToList();
            // Each block is written only into the source, not broadcast, and the result of the
            // write is not checked.
            foreach (var block in blocks)
            {
                SendScanBoardParameters.Instance.Accessor.SendData(Package(fourthGen, block.Place, block.Offset, block.Data),
                    false, new List<AbstractEquipment> { source }, false);
            }

            var brush = BrushCommon.Instance.FormatBrush;
            Console.WriteLine($"brush: {brush.GetType().Name}");
            Action<double, bool> progress = (value, ok) => Console.WriteLine($"progress {value:0.##} {ok}");
            bool result;
            // With copy, the brush goes straight from source to targets and no progress is
            // printed.
            if (args.Length > 2 && args[2] == "copy")
            {
                result = brush.BrushData(source, targets, false);
            }
            else
            {
                var packages = brush.ReadData(source, progress);
                // ReadData returns null when the source does not answer or a settings line is
                // malformed; nothing is printed then, and the short-circuit below skips BrushData,
                // so the result is false.
                foreach (var package in packages ?? new List<IPackage>())
                {
                    // Any package that is not a PackageRequestV4 is taken for a PackageRequestV3.
                    Console.WriteLine(package is PackageRequestV4 v4
                        ? $"read tag {v4.TagAddr:X}, {v4.DataFour.Length} bytes"
                        : $"read {((PackageRequestV3)package).ScanboardAddr:X}, {((PackageRequestV3)package).DataThree.Length} bytes");
                }
                result = packages != null && brush.BrushData(packages, targets, false, progress);
            }
            Console.WriteLine($"result: {result}");

            foreach (var target in targets)
            {
                foreach (var block in blocks)
                {
                    // Reads as many bytes as the card file gave; places never written come back as
                    // 0.
                    var read = SendScanBoardParameters.Instance.Accessor.ReadData(Package(fourthGen, block.Place, block.Offset, block.Data), false, target);
                    Console.WriteLine($"card {target.Index} {block.Place:X} +{block.Offset:X}: {BitConverter.ToString(read.Data)}");
                }
            }
            return result ? 0 : 1;
        }

        /// <summary>
        /// A request that writes the data, or reads as many bytes, at the address plus offset, or
        /// at the offset within the tag.
        /// </summary>
        private static IPackage Package(bool fourthGen, uint place, int offset, byte[] data)
        {
            if (fourthGen)
            {
                return new PackageRequestV4 { TagAddr = place, Offset = offset, DataFour = data, Length = data.Length };
            }
            // Third-generation requests fold the offset into the address, so place 0x2000000 with
            // offset 0x52 reaches 0x2000052; fourth-generation ones keep tag and offset apart.
            return new PackageRequestV3 { ScanboardAddr = place + (uint)offset, DataThree = data, Length = data.Length };
        }
    }
}
