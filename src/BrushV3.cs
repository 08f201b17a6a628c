/*
 * Copies scan-board parameters from a source piece of equipment to target equipment. ReadData
 * reads a set of address blocks from the source, and BrushData writes the resulting list to the
 * targets in list order. ReadConfigFile supplies the addresses and lengths listed in V3.txt.
 * CalcPkgLength resizes several of those blocks from fields of the 0x2000000 block once that block
 * is read, and ReadData puts fixed blocks and one-byte commands ahead of them. Both BrushData
 * overloads write 0xff to 0x2000100 and 0x2000102 before the loop and 0 after it, skip two
 * optional blocks unless flags in the read data enable them, and report through the Pencent
 * callback, where 101 marks the end and the flag tells success from failure.
 */
using Controls.MessageBox;
using Nova.DMLayer.Common;
using Nova.SampleFrameWork.Common;
using Nova.SampleFrameWork.Utilities;
using ProtocalLibComomon;
using ProtocalLibComomon.Logic;
using ScanBoardAccessor;
using ScanBoardAccessor.Opration;
using SI.ControllerMode;
using SI.ControllerMode.Equipment;
using SI.ControllerMode.XxController;
using SI.ControllerNetworkLayer;
using Singleton;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ThirdGenProtocolLib;

namespace FormatBrush
{
    /// <summary>
    /// Implements IFormatBrush for PackageRequestV3 requests. It holds no fields, so all state
    /// lives in the arguments and in the singletons it calls.
    /// </summary>
    public class BrushV3 : AbstractService<BrushV3>, IFormatBrush
    {
        /// <summary>
        /// Writes the prepared packages to the target equipment, each as a bin page. Returns true
        /// only when every write and every cabinet check passed; any failure reports 101 with false
        /// and returns false. Every element must be a PackageRequestV3, because each one is cast
        /// directly; an element of another type throws and lands in the general catch.
        /// </summary>
        public bool BrushData(List<IPackage> packages, List<AbstractEquipment> equipments,
            bool isBroadCast, Action<double, bool> Pencent)
        {
            try
            {
                double preNum = 0;
                // Four steps beyond the packages share the bar. For example, 16 packages give an
                // addNum of 5: the first report is 5, the loop ends at 80 (16 * 5), and the
                // closing reports are 100 and 101. An empty list gives 25 and sends only the
                // surrounding writes.
                double addNum = 100.0 / (packages.Count + 4);
                if (Pencent != null)
                {
                    Pencent(addNum, true);
                }
                PackageResult res;
                // The writes are framed by two pairs. 0x10000C6 gets 0 here and 1 at the very end,
                // with sleep time 50 both times, and 0x2000100 and 0x2000102 get 0xff here and 0
                // after the loop. Any early return skips the closing writes.
                res = SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[] { 0 }, 0x10000C6, 50), false, equipments, isBroadCast);
                if (res != PackageResult.Success)
                {
                    if (Pencent != null)
                    {
                        // Reporting 101 with false is the end-of-failure signal on every error
                        // path in this method.
                        Pencent(101, false);
                    }
                    return false;
                }

                res = SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[] { 0xff }, 0x2000100), false, equipments, isBroadCast);
                if (res != PackageResult.Success)
                {
                    if (Pencent != null)
                    {
                        Pencent(101, false);
                    }
                    return false;
                }
                res = SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[] { 0xff }, 0x2000102), false, equipments, isBroadCast);
                if (res != PackageResult.Success)
                {
                    if (Pencent != null)
                    {
                        Pencent(101, false);
                    }
                    return false;
                }
                // Find casts each element it visits, so a non-PackageRequestV3 element before the
                // match throws. When the address is absent, Find returns null and the flag stays
                // false.
                var CollectPkg = (PackageRequestV3)packages.Find(r => ((PackageRequestV3)r).ScanboardAddr == 0x2000000);
                var IRCasePkg = (PackageRequestV3)packages.Find(r => ((PackageRequestV3)r).ScanboardAddr == 0x6000200);
                bool isExistCollect = false;
                bool isExistIRCase = false;
                if (CollectPkg != null)
                {
                    // The optional block at 0x10000A8 is written only when byte 82 of the
                    // 0x2000000 block is 3. That block must be at least 83 bytes long, or the
                    // index throws into the general catch.
                    isExistCollect = CollectPkg.DataThree[82] == 3;
                }

                if (IRCasePkg != null)
                {
                    // Likewise, the block at address 46 is written only when byte 334 of the
                    // 0x6000200 block is 5.
                    isExistIRCase = IRCasePkg.DataThree[334] == 5;
                }

                foreach (var package in packages)
                {
                    // Progress rises before the skip checks, so skipped packages still advance the
                    // bar. The clamp keeps in-loop reports at or below 100, leaving 101 for the
                    // end signal.
                    preNum += addNum;
                    if (preNum > 100.0)
                    {
                        preNum = 100.0;
                    }
                    if (Pencent != null)
                    {
                        Pencent(preNum, true);
                    }

                    var pkg = (PackageRequestV3)package;
                    if (pkg.ScanboardAddr == 0x10000A8 && !isExistCollect)
                    {
                        continue;
                    }
                    if (pkg.ScanboardAddr == 46 && !isExistIRCase)
                    {
                        continue;
                    }
                    // Bytes 0x100 and 0x102 of the 0x2000000 block are set to 0xf before sending.
                    // This writes into the caller's array, so the caller's list changes too, and
                    // the block needs at least 0x103 bytes.
                    if (pkg.ScanboardAddr == 0x2000000)
                    {
                        pkg.DataThree[0x100] = 0xf;
                        pkg.DataThree[0x102] = 0xf;
                    }
                    // A copy is sent because GetBinPackage replaces the DataThree of the request
                    // it is given. The copy shares the raw array, but pkg keeps its raw data, so
                    // the caller's list is never turned into bin pages.
                    var info = new PackageRequestV3()
                    {
                        AfterTimeout = pkg.AfterTimeout,
                        DataThree = pkg.DataThree,
                        Length = pkg.Length,
                        PortIndex = pkg.PortIndex,
                        ScanboardAddr = pkg.ScanboardAddr,
                        ScanBoardIndex = pkg.ScanBoardIndex,
                        SleepTime = pkg.SleepTime,
                        Timeout = pkg.Timeout,
                    };
                    res = SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(info), false, equipments, isBroadCast);
                    // After the 0x1000080 and 0x100000B commands the code polls the scanner on the
                    // first equipment, waits Delay(10000), then posts cabinet state 1 for the
                    // first selected equipment. All of this happens before res is checked.
                    if (pkg.ScanboardAddr == 0x1000080 || pkg.ScanboardAddr == 0x100000B)
                    {
                        Nova.SampleFrameWork.Common.NormalSingleton<PollingScannerLogic>.Instance.CheckOneScannerState(60, 1000, 300, equipments[0]);
                        ThreadNewUtils.Delay(10000);
                        XxControllerCabinetController.Instance.MxPostCabinetStateOp(SelectedEquipmentManager.Instance.SelectedEquipmentList[0].IpAddress, 1);
                    }

                    // The cabinet list for the first equipment is fetched on every iteration,
                    // though only the two commands below use it. An empty equipments list makes
                    // equipments[0] throw here, which the general catch turns into a failure.
                    var cabinetInfoList = Singleton.NormalSingleton<XxControllerCabinetController>.Instance.GetCabinet(equipments[0].IpAddress);

                    // When IsUServer is set, only 0x1000080 leads to the cabinet and scanner
                    // checks, and 0x100000B skips them. A failed check shows the warning with the
                    // write result res, which can still read Success.
                    if (pkg.ScanboardAddr == 0x1000080 || (pkg.ScanboardAddr == 0x100000B && !SelectedEquipmentManager.Instance.IsUServer))
                    {

                        // EquipsExist polls until every target shows up in the cabinet list, and
                        // it replaces cabinetInfoList through the ref.
                        var isAllExist = EquipsExist(equipments, ref cabinetInfoList);
                        if (!isAllExist)
                        {
                            NovaMessageBox.Show(string.Format("格式刷参数失败,{0}", res), NovaMessageBoxImage.Warning);
                            if (Pencent != null)
                            {
                                Pencent(101, false);
                            }
                            return false;
                        }

                        // A second scanner check, with arguments 20, 1000 and 0, must return true
                        // before the next package goes out.
                        var result = PollingScannerLogic.Instance.CheckOneScannerState(20, 1000, 0, equipments[0]);
                        if (!result)
                        {
                            NovaMessageBox.Show(string.Format("格式刷参数失败,{0}", res), NovaMessageBoxImage.Warning);
                            if (Pencent != null)
                            {
                                Pencent(101, false);
                            }
                            return false;
                        }
                    }
                    // For every other address, a failed write ends the brush here. For the two
                    // commands, the write result is checked only after the waits above.
                    if (res != PackageResult.Success)
                    {
                        NovaMessageBox.Show(string.Format("格式刷参数失败,{0}", res), NovaMessageBoxImage.Warning);
                        if (Pencent != null)
                        {
                            Pencent(101, false);
                        }
                        return false;
                    }

                }

                // With every package written, cabinet state is posted again. Then 0x2000100 and
                // 0x2000102 go back to 0, and 0x10000C6 is set to 1, in that order.
                XxControllerCabinetController.Instance.MxPostCabinetStateOp(SelectedEquipmentManager.Instance.SelectedEquipmentList[0].IpAddress, 1);
                res = SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[] { 0 }, 0x2000100), false, equipments, isBroadCast);
                if (res != PackageResult.Success)
                {
                    if (Pencent != null)
                    {
                        Pencent(101, false);
                    }
                    return false;
                }
                res = SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[] { 0 }, 0x2000102), false, equipments, isBroadCast);
                if (res != PackageResult.Success)
                {
                    if (Pencent != null)
                    {
                        Pencent(101, false);
                    }
                    return false;
                }

                res = SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[] { 1 }, 0x10000C6, 50), false, equipments, isBroadCast);
                if (res != PackageResult.Success)
                {
                    if (Pencent != null)
                    {
                        Pencent(101, false);
                    }
                    return false;
                }

            }
            catch (ReadWriteException ex)
            {
                // A ReadWriteException shows its State in the warning. Any other exception falls
                // to the next catch, which shows its message with the error icon.
                NovaMessageBox.Show(string.Format("格式刷参数失败,{0}", ex.State), NovaMessageBoxImage.Warning);
                if (Pencent != null)
                {
                    Pencent(101, false);
                }
                return false;

            }
            catch (Exception ex)
            {
                NovaMessageBox.Show("格式刷参数失败," + ex.Message,
                    NovaMessageBoxImage.Errors);
                if (Pencent != null)
                {
                    Pencent(101, false);
                }
                return false;
            }
            // On success the bar goes to 100, pauses for Delay(100), and then reports 101 with
            // true.
            if (Pencent != null)
            {
                Pencent(100, true);
            }
            ThreadNewUtils.Delay(100);
            if (Pencent != null)
            {
                Pencent(101, true);
            }
            return true;
        }

        /// <summary>
        /// Returns true when every equipment has a cabinet entry with the same OutputId and Index.
        /// Each round waits 500 and checks; when something is absent, it fetches a fresh list for
        /// the first equipment's IP. It stops after the round in which index reaches 100, so at
        /// most 101 checks, and returns the last result. A full match before that waits another
        /// 2000. An empty equipments list returns true on the first round without touching
        /// equipments[0].
        /// </summary>
        private static bool EquipsExist(List<AbstractEquipment> equipments, ref List<JsonCabinetInfo> cabinetInfoList)
        {
            var isAllExist = false;
            //check all of cabinet exist
            var index = 0;
            while (!isAllExist)
            {
                isAllExist = true;
                ThreadUtils.Delay(500);
                foreach (var item in equipments)
                {
                    bool exist = cabinetInfoList.Exists(r => r.OutputId == item.OutputId && r.Index == item.Index);
                    if (!exist)
                    {
                        isAllExist = false;
                        break;
                    }
                }
                if (index == 100)
                {
                    break;
                }
                if (isAllExist)
                {
                    ThreadNewUtils.Delay(2000);
                    break;
                }
                cabinetInfoList = Singleton.NormalSingleton<XxControllerCabinetController>.Instance.GetCabinet(equipments[0].IpAddress);
                index++;
            }
            return isAllExist;
        }

        /// <summary>
        /// Reads the source with ReadData and writes the list to the targets as plain requests
        /// through SendData. It skips the bin pages, progress reports, 0x10000C6 writes and cabinet
        /// or scanner waits of the other overload. Framing, skip rules and the 0x2000000 patch are
        /// the same, and the first failed write returns false.
        /// </summary>
        public bool BrushData(AbstractEquipment SourceEquipment, List<AbstractEquipment> equipments, bool isBroadCast)
        {
            try
            {
                // ReadData returns null when V3.txt can't be read or any read fails, and nothing
                // is written then.
                var packages = this.ReadData(SourceEquipment, null);
                if (packages == null)
                {
                    return false;
                }

                var res = SendScanBoardParameters.Instance.Accessor.SendData(GetPackage(new byte[] { 0xff }, 0x2000100), false, equipments, isBroadCast);
                if (res != PackageResult.Success)
                {
                    return false;
                }
                res = SendScanBoardParameters.Instance.Accessor.SendData(GetPackage(new byte[] { 0xff }, 0x2000102), false, equipments, isBroadCast);
                if (res != PackageResult.Success)
                {
                    return false;
                }
                // Same flags as the other overload: 0x10000A8 needs byte 82 of 0x2000000 to be 3,
                // and address 46 needs byte 334 of 0x6000200 to be 5.
                var CollectPkg = (PackageRequestV3)packages.Find(r => ((PackageRequestV3)r).ScanboardAddr == 0x2000000);
                var IRCasePkg = (PackageRequestV3)packages.Find(r => ((PackageRequestV3)r).ScanboardAddr == 0x6000200);
                bool isExistCollect = false;
                bool isExistIRCase = false;
                if (CollectPkg != null)
                {
                    isExistCollect = CollectPkg.DataThree[82] == 3;
                }

                if (IRCasePkg != null)
                {
                    isExistIRCase = IRCasePkg.DataThree[334] == 5;
                }
                foreach (var package in packages)
                {
                    var pkg = (PackageRequestV3)package;
                    if (pkg.ScanboardAddr == 0x10000A8 && !isExistCollect)
                    {
                        continue;
                    }
                    if (pkg.ScanboardAddr == 46 && !isExistIRCase)
                    {
                        continue;
                    }

                    if (pkg.ScanboardAddr == 0x2000000)
                    {
                        pkg.DataThree[0x100] = 0xf;
                        pkg.DataThree[0x102] = 0xf;
                    }
                    // Each write passes 30 * 1000 as the extra SendData argument. A failure shows
                    // the warning and returns before the closing writes to 0x2000100 and
                    // 0x2000102.
                    res = SendScanBoardParameters.Instance.Accessor.SendData(package, false, equipments,
                        isBroadCast, 30 * 1000);
                    if (res != PackageResult.Success)
                    {
                      
                        NovaMessageBox.Show(string.Format("格式刷参数失败,{0}", res), NovaMessageBoxImage.Warning);
                        return false;
                    }
                }
                // After the loop, cabinet state 1 is posted for the first selected equipment, then
                // both frame addresses return to 0.
                XxControllerCabinetController.Instance.MxPostCabinetStateOp(SelectedEquipmentManager.Instance.SelectedEquipmentList[0].IpAddress, 1);
                res = SendScanBoardParameters.Instance.Accessor.SendData(GetPackage(new byte[] { 0 }, 0x2000100), false, equipments, isBroadCast);
                if (res != PackageResult.Success)
                {
                    return false;
                }
                res = SendScanBoardParameters.Instance.Accessor.SendData(GetPackage(new byte[] { 0 }, 0x2000102), false, equipments, isBroadCast);
                if (res != PackageResult.Success)
                {
                    return false;
                }
            }
            catch (ReadWriteException ex)
            {
                NovaMessageBox.Show(string.Format("格式刷参数失败,{0}", ex.State), NovaMessageBoxImage.Warning);
                return false;
            }
            catch (Exception ex)
            {
                NovaMessageBox.Show("格式刷参数失败," + ex.Message,
                    NovaMessageBoxImage.Errors);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the list in the exact order BrushData writes it: fixed blocks and commands first,
        /// then the entries from the config file. Returns null when the config file can't be read
        /// and as soon as any read fails.
        /// </summary>
        public List<IPackage> ReadData(AbstractEquipment equipment, Action<double, bool> Pencent)
        {
            // A null first list means the config file could not be used. The bar still gets the
            // same 100, then 101 with false, end sequence as every other failure here.
            var pkgInfo = ReadConfigFile();
            if (pkgInfo.Item1 == null)
            {
                if (Pencent != null)
                {
                    Pencent(100, false);
                }
                ThreadNewUtils.Delay(100);
                if (Pencent != null)
                {
                    Pencent(101, false);
                }
                return null;
            }

            double preNum = 0;
            // Two extra steps cover the 0x8000000 and 0x9000000 reads. For example, 8 file entries
            // give an addNum of 10: the loop reports 10 to 80 and the 0x8000000 read reports 90.
            // Only the first list is read from the source; the second keeps the bytes written in
            // the file.
            double addNum = 100.0 / (pkgInfo.Item1.Count + 2);
            var readres = new PackageReadResult()
            {
                State = PackageResult.SystemError
            };
            foreach (var package in pkgInfo.Item1)
            {
                readres = SendScanBoardParameters.Instance.Accessor.ReadData(package, false, equipment);
                // A success with an empty reply counts as failure. The reply replaces the entry's
                // DataThree, so file entries come back holding the source's data.
                if (readres.State == PackageResult.Success && readres.Data.Length != 0)
                {
                    var pkg = (PackageRequestV3)package;
                    pkg.DataThree = readres.Data;
                    // CalcPkgLength resizes other entries of this same list, which only changes
                    // reads not yet done. The file must list 0x2000000 before 0x3000000,
                    // 0x3004000, 0x4000000 and 0x2C000000 for the new lengths to apply to their
                    // reads.
                    if (pkg.ScanboardAddr == 0x2000000)
                    {
                        CalcPkgLength(pkg.DataThree, pkgInfo.Item1);
                    }
                }
                else
                {
                    if (Pencent != null)
                    {
                        Pencent(100, false);
                    }
                    ThreadNewUtils.Delay(100);
                    if (Pencent != null)
                    {
                        Pencent(101, false);
                    }
                    return null;
                }
                preNum += addNum;
                if (preNum > 100)
                {
                    preNum = 100;
                }
                if (Pencent != null)
                {
                    Pencent(preNum, true);
                }
            }
            // 0x8000000 is read twice. The first 256 bytes give a little-endian 32-bit value in
            // bytes 0 to 3, and the second read asks for that value plus 256. For example, bytes
            // 00 10 00 00 give 0x1000 + 256 = 4352.
            var package257 = new PackageRequestV3
            {
                Length = 0x100,
                ScanboardAddr = 0x8000000
            };
            readres = SendScanBoardParameters.Instance.Accessor.ReadData(package257, false, equipment);
            if (readres.State != PackageResult.Success)
            {
                if (Pencent != null)
                {
                    Pencent(100, false);
                }
                ThreadNewUtils.Delay(100);
                if (Pencent != null)
                {
                    Pencent(101, false);
                }
                return null;
            }
            package257.Length = ((readres.Data[3] << 24) | (readres.Data[2] << 16) | (readres.Data[1] << 8) |
                                  (readres.Data[0])) + 256;
            readres = SendScanBoardParameters.Instance.Accessor.ReadData(package257, false, equipment);
            if (readres.State != PackageResult.Success)
            {
                if (Pencent != null)
                {
                    Pencent(100, false);
                }
                ThreadNewUtils.Delay(100);
                if (Pencent != null)
                {
                    Pencent(101, false);
                }
                return null;
            }
            package257.DataThree = readres.Data;
            if (Pencent != null)
            {
                Pencent(preNum + addNum, true);
            }


            // 0x9000000 uses the same two-pass size read, and its data then gains a two-byte
            // checksum.
            var package255 = new PackageRequestV3
            {
                Length = 0x100,
                ScanboardAddr = 0x9000000
            };
            readres = SendScanBoardParameters.Instance.Accessor.ReadData(package255, false, equipment);
            if (readres.State != PackageResult.Success)
            {
                if (Pencent != null)
                {
                    Pencent(100, false);
                }
                ThreadNewUtils.Delay(100);
                if (Pencent != null)
                {
                    Pencent(101, false);
                }
                return null;
            }
            package255.Length = ((readres.Data[3] << 24) | (readres.Data[2] << 16) | (readres.Data[1] << 8) |
                                  (readres.Data[0])) + 256;

            readres = SendScanBoardParameters.Instance.Accessor.ReadData(package255, false, equipment);
            if (readres.State != PackageResult.Success)
            {
                if (Pencent != null)
                {
                    Pencent(100, false);
                }
                ThreadNewUtils.Delay(100);
                if (Pencent != null)
                {
                    Pencent(101, false);
                }
                return null;
            }
            // The checksum starts at 0xAAAA ^ 0xFFFF = 0x5555 and adds every byte with 16-bit
            // wraparound. It is appended low byte first, and Length grows by 2. For data 01 02 the
            // sum is 0x5558, so 58 55 is appended.
            ushort crc = 0xAAAA ^ 0xFFFF;
            foreach (var value in readres.Data)
            {
                crc += value;
            }

            var len = package255.Length + 2;
            var newData = new byte[len];

            // CopyTo throws if the reply is longer than Length. A shorter reply leaves zero bytes
            // ahead of the checksum.
            readres.Data.CopyTo(newData, 0);

            newData[len - 2] = (byte)crc;
            newData[len - 1] = (byte)(crc >> 8);

            package255.Length = len;
            package255.DataThree = newData;

            // 0x19000000 (0x2000 bytes) and 0x20000000 (0x6400 bytes) are read once at fixed
            // sizes.
            var package253 = new PackageRequestV3
            {
                Length = 0x2000,
                ScanboardAddr = 0x19000000
            };
            readres = SendScanBoardParameters.Instance.Accessor.ReadData(package253, false, equipment);
            if (readres.State != PackageResult.Success)
            {
                if (Pencent != null)
                {
                    Pencent(100, false);
                }
                ThreadNewUtils.Delay(100);
                if (Pencent != null)
                {
                    Pencent(101, false);
                }
                return null;
            }
            package253.DataThree = readres.Data;


            var package254 = new PackageRequestV3
            {
                Length = 0x6400,
                ScanboardAddr = 0x20000000
            };
            readres = SendScanBoardParameters.Instance.Accessor.ReadData(package254, false, equipment);
            if (readres.State != PackageResult.Success)
            {
                if (Pencent != null)
                {
                    Pencent(100, false);
                }
                ThreadNewUtils.Delay(100);
                if (Pencent != null)
                {
                    Pencent(101, false);
                }
                return null;
            }
            package254.DataThree = readres.Data;

            // The two bytes at 0x3000780 are read only to choose the command payloads below; they
            // are never written to the targets.
            var package251 = new PackageRequestV3
            {
                Length = 0x2,
                ScanboardAddr = 0x3000780
            };
            readres = SendScanBoardParameters.Instance.Accessor.ReadData(package251, false, equipment);
            if (readres.State != PackageResult.Success)
            {
                if (Pencent != null)
                {
                    Pencent(100, false);
                }
                ThreadNewUtils.Delay(100);
                if (Pencent != null)
                {
                    Pencent(101, false);
                }
                return null;
            }
            // Success is reported only after the last read, before the list is built.
            if (Pencent != null)
            {
                Pencent(100, true);
            }
            ThreadNewUtils.Delay(100);
            if (Pencent != null)
            {
                Pencent(101, true);
            }

            var data = readres.Data;

            // List order is write order: the 0x9000000 block, 0x1000082, the 0x8000000 block,
            // 0x100000C, the 0x20000000 block, 0x10000A2, the 0x19000000 block, 0x1000089,
            // 0x1000080, 0x100000B, then the file's entries.
            var resList = new List<IPackage>();
            resList.Add(package255);
            // When byte 0 of that read is 5, the 0x1000082 and 0x100000C payloads hold ModelId low
            // byte first, then 0x55, 0xAA and byte 1 of the read; otherwise they hold the two
            // ModelId bytes only. For ModelId 0x0123 and data 05 07 the payload is 23 01 55 AA 07.
            if (data[0] == 5)
            {
                resList.Add(new PackageRequestV3()
                {
                    DataThree = new byte[] { (byte)equipment.ModelId, (byte)(equipment.ModelId >> 8), 0x55, 0xAA, data[1] },
                    ScanboardAddr = 0x1000082,
                    Timeout = 20 * 1000,
                    AfterTimeout = 2000,
                });
            }
            else
            {
                resList.Add(new PackageRequestV3()
                {
                    DataThree = new byte[] { (byte)equipment.ModelId, (byte)(equipment.ModelId >> 8) },
                    ScanboardAddr = 0x1000082,
                    Timeout = 20 * 1000,
                    AfterTimeout = 2000,
                });
            }

            resList.Add(package257);

            if (data[0] == 5)
            {
                resList.Add(new PackageRequestV3()
                {
                    DataThree = new byte[] { (byte)equipment.ModelId, (byte)(equipment.ModelId >> 8), 0x55, 0xAA, data[1] },
                    ScanboardAddr = 0x100000C,
                    Timeout = 40 * 1000,
                    AfterTimeout = 2000,
                });
            }
            else
            {
                resList.Add(new PackageRequestV3()
                {
                    DataThree = new byte[] { (byte)equipment.ModelId, (byte)(equipment.ModelId >> 8) },
                    ScanboardAddr = 0x100000C,
                    Timeout = 40 * 1000,
                    AfterTimeout = 2000,
                });
            }

            resList.Add(package254);
            resList.Add(new PackageRequestV3()
            {
                DataThree = new byte[] { 0x05 },
                ScanboardAddr = 0x10000A2,
                Timeout = 10 * 1000,
                AfterTimeout = 2000,
            });
            resList.Add(package253);
            resList.Add(new PackageRequestV3()
            {
                DataThree = new byte[] { 0x05 },
                ScanboardAddr = 0x1000089,
                Timeout = 10 * 1000,
                AfterTimeout = 2000,
            });
            // After these two commands, the progress overload of BrushData waits for the cabinets
            // to reappear and checks the scanner.
            resList.Add(new PackageRequestV3()
            {
                DataThree = new byte[] { 0x00 },
                ScanboardAddr = 0x1000080,
                Timeout = 40 * 1000,
                AfterTimeout = 2000,
            });
            resList.Add(new PackageRequestV3()
            {
                DataThree = new byte[] { 0x00 },
                ScanboardAddr = 0x100000B,
                Timeout = 20 * 1000,
                AfterTimeout = 2000,
            });


            // The ten fixed items are followed first by the entries read from the source, then by
            // the extra entries with their bytes from the file.
            resList.AddRange(pkgInfo.Item1);
            resList.AddRange(pkgInfo.Item2);

            return resList;
        }

        /// <summary>
        /// Sets Length on entries at four addresses from little-endian fields of data, the
        /// 0x2000000 block, and leaves other entries alone. A null data does nothing. A null
        /// element stops the scan, and an element of another type throws on the cast. When a
        /// 0x4000000 entry is present, data must reach index 251.
        /// </summary>
        public void CalcPkgLength(byte[] data, List<IPackage> packages)
        {
            if (data == null)
            {
                return;
            }
            foreach (var iPackage in packages)
            {
                var item = (PackageRequestV3)iPackage;
                if (item == null)
                {
                    return;
                }
                if (item.ScanboardAddr == 0x3000000)
                {
                    // Length is twice the 16-bit count in bytes 29 and 30. For example, 0x40 and
                    // 0x01 give 320, so the length is 640.
                    item.Length = (data[29] | (data[30] << 8)) * 2;
                }

                if (item.ScanboardAddr == 0x3004000)
                {
                    // The length becomes 0x1000 only when the high nibble of byte 33 is 0;
                    // otherwise the length from the file stays.
                    if ((data[33] >> 4) == 0)
                    {
                        item.Length = 0x1000;
                    }
                }
                if (item.ScanboardAddr == 0x4000000)
                {
                    // Length is byte 34 times the 16-bit value in bytes 31 and 32 times byte 13,
                    // multiplied by 4 when bit 0x10 of byte 251 is set and by 2 otherwise. For
                    // example, 2, 100 and 3 give 600, so 2400 or 1200.
                    if ((data[251] & 0x10) == 0x10)
                    {
                        item.Length = ((data[34] * ((data[31] | (data[32] << 8)))) * (data[13])) * 4;
                    }
                    else
                    {
                        item.Length = ((data[34] * ((data[31] | (data[32] << 8)))) * data[13]) * 2;
                    }
                }
                if (item.ScanboardAddr == 0x2C000000)
                {
                    // h and w are 16-bit little-endian values, and Length is h * w * 4. SleepTime
                    // uses integer division: h = w = 256 gives 1048576 / 0xffff = 16 and 1048576 /
                    // 0xff = 4112, so (16 * 380 + (int)(4112 * 0.3)) / 4 = (6080 + 1233) / 4 =
                    // 1828.
                    var h = data[23] | data[24] << 8;
                    var w = data[25] | data[26] << 8;
                    item.Length = (h * w) * 4;
                    item.SleepTime = (((h * w) * 16 / 0xffff) * 380 + (int)(((h * w) * 16 / 0xff) * 0.3)) / 4;
                }

            }
        }

        /// <summary>
        /// Each line is tab-separated: a hex address and a hex length, then optionally decimal
        /// sleep, timeout and after-timeout values and space-separated hex bytes. Lines with extra
        /// fields go to the second list. Blank lines are skipped. A missing file or any parse
        /// error, a line with 3 to 5 fields among them, gives two null lists.
        /// </summary>
        private (List<IPackage>, List<IPackage>) ReadConfigFile()
        {
            var configFile = Path.Combine(ApplicationConstants.FormatBrushFolderPath, "V3.txt");
            var packages = new List<IPackage>();
            var extraPackages = new List<IPackage>();
            try
            {
                string[] lines = File.ReadAllLines(configFile);
                for (var line = 0; line < lines.Length; line++)
                {
                    if (string.IsNullOrWhiteSpace(lines[line]))
                    {
                        continue;
                    }
                    // Fields are split on tabs only, and fields past the sixth are ignored. Hex
                    // fields must not carry a 0x prefix, which NumberStyles.HexNumber rejects, but
                    // surrounding spaces are allowed.
                    var items = lines[line].Split('\t');
                    var info = new PackageRequestV3()
                    {
                        ScanboardAddr = uint.Parse(items[0], NumberStyles.HexNumber),
                        Length = int.Parse(items[1], NumberStyles.HexNumber),
                    };
                    if (items.Length > 2)
                    {
                        info.SleepTime = int.Parse(items[2]);
                        info.Timeout = int.Parse(items[3]);
                        info.AfterTimeout = int.Parse(items[4]);
                        // Bytes are split on single spaces, so two spaces in a row give an empty
                        // field that fails to parse and voids the whole file. The byte count comes
                        // from this field, not from Length.
                        var values = items[5].Split(' ');
                        var data = new byte[values.Length];
                        for (var i = 0; i < values.Length; i++)
                        {
                            data[i] = byte.Parse(values[i], NumberStyles.HexNumber);
                        }
                        info.DataThree = data;

                        extraPackages.Add(info);
                    }
                    else
                    {
                        // These entries carry only address and length until ReadData fills their
                        // DataThree from the source.
                        packages.Add(info);
                    }
                }
            }
            catch
            {
                return (null, null);
            }
            return (packages, extraPackages);
        }

        /// <summary>
        /// Builds a plain request whose DataThree is the raw data. The second BrushData overload
        /// sends these through SendData.
        /// </summary>
        private PackageRequestV3 GetPackage(byte[] data, uint tag, int sleepTime = 0, int timeout = 0, int afterTimeOut = 0, int scanboardindex = 0)
        {
            return new PackageRequestV3()
            {
                DataThree = data,
                ScanboardAddr = tag,
                Timeout = timeout,
                SleepTime = sleepTime,
                ScanBoardIndex = scanboardindex,
                AfterTimeout = afterTimeOut
            };
        }

        /// <summary>
        /// Builds the same request as GetPackage, then replaces DataThree with the page that
        /// BinOperate.GetBinPage makes from that single request while it still holds the raw data.
        /// </summary>
        private PackageRequestV3 GetBinPackage(byte[] data, uint tag, int sleepTime = 0, int timeout = 0, int afterTimeOut = 0, int scanboardindex = 0)
        {
            var info = new PackageRequestV3()
            {
                DataThree = data,
                ScanboardAddr = tag,
                Timeout = timeout,
                SleepTime = sleepTime,
                ScanBoardIndex = scanboardindex,
                AfterTimeout = afterTimeOut
            };
            info.DataThree = new BinOperate().GetBinPage(new List<PackageRequestV3>() { info });
            return info;
        }

        /// <summary>
        /// Converts pkg in place and returns the same object, so the argument loses its raw
        /// DataThree. This is why BrushData passes a copy.
        /// </summary>
        private PackageRequestV3 GetBinPackage(PackageRequestV3 pkg)
        {
            pkg.DataThree = new BinOperate().GetBinPage(new List<PackageRequestV3>() { pkg });
            return pkg;
        }
    }
}
