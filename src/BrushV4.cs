/*
 * Copies scan board parameters from one device to others, using V4.txt as the list of packets.
 * ReadConfigFile splits the file into packets to be read from the source device and packets whose
 * bytes come from the file itself. ReadData fills the first group from the source equipment and
 * then appends the second group. BrushData sends the combined list to the target equipment and
 * then posts a cabinet state operation. Progress callbacks take values from 0 to 100 as progress,
 * and the value 101 marks the end, with the flag giving success or failure.
 */
using Controls.MessageBox;
using FourthGenProtocolLib;
using Nova.DMLayer.Common;
using Nova.SampleFrameWork.Common;
using Nova.SampleFrameWork.Utilities;
using ProtocalLibComomon;
using ScanBoardAccessor;
using SI.ControllerMode.Equipment;
using SI.ControllerNetworkLayer;
using Singleton;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace FormatBrush
{
    /// <summary>
    /// Runs the format brush for fourth-generation packets; it holds no fields, so each call relies
    /// only on its arguments and V4.txt.
    /// </summary>
    public class BrushV4 : AbstractService<BrushV4>, IFormatBrush
    {

        /// <summary>
        /// Sends packets read earlier, with progress reporting, and returns false at the first
        /// failure. Packets already sent before a failure stay sent.
        /// </summary>
        public bool BrushData(List<IPackage> packages, List<AbstractEquipment> equipments, bool isBroadCast, Action<double,bool> Pencent)
        {
            try
            {
                double nowpencent = 0;
                // For 4 packets the step is 25, so progress reads 25, 25, 50, 75 and 100. An empty
                // list gives a step of infinity and sends nothing.
                double StepEcpect = 100.0 / packages.Count;
                // This first report comes before any packet is sent, so the first two reports show
                // the same value.
                Pencent?.Invoke(StepEcpect,true);
                PackageResult result = PackageResult.Memory;
                // Find returns the first match or null, and the cast throws if any element isn't a
                // PackageRequestV4. The general catch handles that throw.
                PackageRequestV4 conAdjustRequest = (PackageRequestV4)packages.Find(r => ((PackageRequestV4)r).TagAddr == 160);
                PackageRequestV4 swAdjustRequest = (PackageRequestV4)packages.Find(r => ((PackageRequestV4)r).TagAddr == 0x37);
                bool isConAdjust = false;
                bool isSwAdjust = false;
                if (conAdjustRequest != null)
                {
                    // Tag 0xA3 packets are sent only when byte 82 of the tag 160 packet equals 3.
                    // Tag 0x2E packets are sent only when byte 846 of the tag 0x37 packet equals
                    // 5 and the tag 160 packet is present too. If a source packet is absent, the
                    // flag stays false and the dependent packets are skipped.
                    isConAdjust = conAdjustRequest.DataFour[82] == 3;
                }
                if (swAdjustRequest != null && conAdjustRequest != null)
                {
                    // DataFour must hold more than 846 bytes here, or the index throws into the
                    // general catch.
                    isSwAdjust = swAdjustRequest.DataFour[846] == 5;
                }

                foreach (var package in packages)
                {
                    nowpencent += StepEcpect;
                    // Repeated adding of a fractional step can drift just past 100, so the value
                    // is capped at 99. The final 100 is left to the success path.
                    if (nowpencent > 100)
                    {
                        nowpencent = 99;
                    }
                    Pencent?.Invoke(nowpencent, true);
                    PackageRequestV4 package4 = (PackageRequestV4)package;
                    if (package4.TagAddr == 0xA3 && !isConAdjust)
                    {
                        continue;
                    }
                    // For tag 0x2E, the tag 160 packet is known to be present here, because
                    // isSwAdjust can only be true when conAdjustRequest is not null.
                    if (package4.TagAddr == 0x2E)
                    {
                        if (!isSwAdjust)
                        {
                            continue;
                        }

                        
                        // Bytes 23–24 and 25–26 are read as little-endian 16-bit values. For
                        // example, bytes 0x80, 0x00 give a width of 128.
                        int scanboardwidth = conAdjustRequest.DataFour[23] | (conAdjustRequest.DataFour[24] << 8);
                        int scanboardheigth = conAdjustRequest.DataFour[25] | (conAdjustRequest.DataFour[26] << 8);

                        // This uses integer division. With width 128 and height 64 the product is
                        // 131072. Then 131072/65535*380 = 760, and (int)(131072/255*0.3) =
                        // (int)(514*0.3) = 154. Finally (760+154)/4 = 228.
                        package4.SleepTime = (scanboardwidth * scanboardheigth * 16 / 65535 * 380 + (int)(scanboardwidth * scanboardheigth * 16 / 255 * 0.3)) / 4;
                    }

                    // A result other than OK ends the whole brush. No later packets are sent.
                    result = SendScanBoardParameters.Instance.Accessor.SendData(package, false, equipments, isBroadCast, 30000);
                    if (result != PackageResult.OK)
                    {
                        NovaMessageBox.Show($"格式刷参数失败,{result}", NovaMessageBoxImage.Error);
                        // 101 with false tells the caller the brush has ended in failure.
                        Pencent?.Invoke(101, false);
                        return false;
                    }
                }
                // This uses the first entry of the selected equipment list, not the equipments
                // argument. An empty list throws, and the failure is reported even though every
                // packet was sent.
                XxControllerCabinetController.Instance.MxPostCabinetStateOp(
                    SelectedEquipmentManager.Instance.SelectedEquipmentList[0].IpAddress, 1);
            }
            catch (ReadWriteException)
            {
                // ReadWriteException and all other exceptions get the same message and the same
                // failure report.
                NovaMessageBox.Show("格式刷参数失败", NovaMessageBoxImage.Error);
                Pencent?.Invoke(101, false);
                return false;
            }
            catch (Exception)
            {
                NovaMessageBox.Show("格式刷参数失败", NovaMessageBoxImage.Error);
                Pencent?.Invoke(101, false);
                return false;
            }
            // On success the caller gets 100, then after a short delay 101 with true as the end
            // signal.
            Pencent?.Invoke(100,true);
            ThreadNewUtils.Delay(100);
            Pencent?.Invoke(101,true);
            return true;
        }

        /// <summary>
        /// Reads the source device and sends at once, without progress reporting. Unlike the other
        /// overload, it skips no tags and sets no sleep times.
        /// </summary>
        public bool BrushData(AbstractEquipment SourceEquipment, List<AbstractEquipment> equipments, bool isBroadCast)
        {
            try
            {
                // ReadData returns null when V4.txt can't be read or any read fails. Enumerating
                // that null throws, and the general catch below reports the failure.
                var packages = ReadData(SourceEquipment, null);
                PackageResult result = PackageResult.Memory;
                foreach (var package in packages)
                {
                    result = SendScanBoardParameters.Instance.Accessor.SendData(package, false, equipments, isBroadCast, 30000);
                    if (result != PackageResult.OK)
                    {
                        NovaMessageBox.Show($"格式刷参数失败,{result}", NovaMessageBoxImage.Error);
                        return false;
                    }
                }
                XxControllerCabinetController.Instance.MxPostCabinetStateOp(
                    SelectedEquipmentManager.Instance.SelectedEquipmentList[0].IpAddress, 1);
            }
            catch (ReadWriteException ex)
            {
                // A ReadWriteException shows its State in the message, while other exceptions show
                // their Message as a warning.
                NovaMessageBox.Show($"格式刷参数失败,{ex.State}", NovaMessageBoxImage.Error);
                return false;
            }
            catch (Exception ex)
            {
                NovaMessageBox.Show("格式刷参数失败," + ex.Message, NovaMessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills each packet from the first group in place by setting its DataFour to the bytes
        /// read back. On any failed read it returns null.
        /// </summary>
        public List<IPackage> ReadData(AbstractEquipment equipment, Action<double, bool> Pencent)
        {
            var pkgInfo = ReadConfigFile();
            if (pkgInfo.Normal == null)
            {
                Pencent?.Invoke(100,false);
                ThreadNewUtils.Delay(100);
                Pencent?.Invoke(101,false);
                return null;
            }
            var packages = pkgInfo.Normal;//需要下发的包体
            // An empty first group gives a step of infinity, but the loop then makes no reports.
            double StepEcpect = 100.0 / packages.Count;
            int nowIndex = 1;
            foreach (var package in packages)
            {
                var result = SendScanBoardParameters.Instance.Accessor.ReadData(package, false,
                    equipment, 30000);
                if (result.State == PackageResult.OK)
                {
                    // Progress goes up only after a successful read. For 5 packets the reports are
                    // 20, 40, 60, 80 and 100.
                    Pencent?.Invoke(StepEcpect * nowIndex++,true);
                    ((PackageRequestV4)package).DataFour = result.Data;
                }

                else
                {
                    Pencent?.Invoke(100,false);
                    ThreadNewUtils.Delay(100);
                    Pencent?.Invoke(101,false);
                    return null;
                }
            }
            // Extra is never null when Normal isn't, so the AddRange is valid. The packets read
            // from the device come first, and the packets from the file follow them.
            pkgInfo.Normal.AddRange(pkgInfo.Extra);
            Pencent?.Invoke(100,true);
            ThreadNewUtils.Delay(100);
            Pencent?.Invoke(101,true);
            return pkgInfo.Normal;

        }

        /// <summary>
        /// The file is read again on every call. Each line holds a hex tag and a hex length, then
        /// optionally a hex offset, three decimal times and space-separated hex bytes.
        /// </summary>
        private (List<IPackage> Normal, List<IPackage> Extra) ReadConfigFile()
        {
            string fileName = Path.Combine(ApplicationConstants.FormatBrushFolderPath, "V4.txt");
            List<IPackage> ControllerPackages = new List<IPackage>();
            List<IPackage> ScanBoardPackages = new List<IPackage>();
            try
            {
                // Blank lines are skipped. A missing file or any malformed line gives two null
                // lists.
                var lines = File.ReadAllLines(fileName);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i]))
                    {
                        continue;
                    }
                    // For example, the line "A0<tab>100" gives tag 160 and length 256, and it goes
                    // to the list that is read from the device.
                    var items = lines[i].Split('\t');
                    var package = new PackageRequestV4();
                    package.TagAddr = uint.Parse(items[0], NumberStyles.HexNumber);
                    package.Length = int.Parse(items[1], NumberStyles.HexNumber);
                    // Once a third field exists, all seven fields are required. Otherwise the
                    // indexing throws into the catch.
                    if (items.Length > 2)
                    {
                        package.Offset = int.Parse(items[2], NumberStyles.HexNumber);
                        package.SleepTime = int.Parse(items[3]);
                        package.Timeout = int.Parse(items[4]);
                        package.AfterTimeout = int.Parse(items[5]);
                        // Two spaces in a row give an empty item, which byte.Parse rejects, so the
                        // whole file gives null lists.
                        var values = items[6].Split(' ');
                        var data = new byte[values.Length];
                        for (int j = 0; j < values.Length; j++)
                        {
                            data[j] = byte.Parse(values[j], NumberStyles.HexNumber);
                        }
                        package.DataFour = data;
                        ScanBoardPackages.Add(package);
                    }
                    else
                    {
                        ControllerPackages.Add(package);
                    }
                }
            }
            catch
            {
                return (null, null);
            }
            return (ControllerPackages, ScanBoardPackages);
        }

        /// <summary>
        /// Builds a PackageRequestV4 from its arguments. Length is not set, unlike for packets
        /// parsed from the file.
        /// </summary>
        private PackageRequestV4 GetPackage(byte[] data, uint tag, int offset, int sleepTime = 0,
            int timeout = 0, int afterTimeout = 0, int type = 0, int scanboardindex = 0)
        {
            return new PackageRequestV4()
            {
                DataFour = data,
                TagAddr = tag,
                Offset = offset,
                Timeout = timeout,
                SleepTime = sleepTime,
                Type = type,
                ScanBoardIndex = scanboardindex,
                AfterTimeout = afterTimeout,
            };
        }
    }
}
