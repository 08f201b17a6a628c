// Stand-in for the LED controller and the library that talks to it: it reads and writes the
// memory of the in-memory receiving cards in SelectedEquipmentManager.Instance.SelectedEquipmentList.
using FourthGenProtocolLib;
using ProtocalLibComomon;
using SI.ControllerMode.Equipment;
using SI.ControllerMode.XxController;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ThirdGenProtocolLib;

namespace ScanBoardAccessor
{
    public class SendScanBoardParameters
    {
        public static SendScanBoardParameters Instance { get; } = new SendScanBoardParameters();

        public ScanBoardParameterAccessor Accessor { get; } = new ScanBoardParameterAccessor();
    }

    public class ScanBoardParameterAccessor
    {
        /// <summary>
        /// Reads the package's Length bytes from the card.
        /// </summary>
        public PackageReadResult ReadData(IPackage package, bool option, AbstractEquipment equipment, int timeout = 0)
        {
            var card = ReceivingCard.Answering(equipment);
            if (card == null)
            {
                return new PackageReadResult { State = PackageResult.SystemError };
            }
            var data = new byte[package is PackageRequestV4 v4 ? v4.Length : ((PackageRequestV3)package).Length];
            for (var i = 0; i < data.Length; i++)
            {
                card.Memory.TryGetValue(Place(package, i), out data[i]);
            }
            return new PackageReadResult { State = PackageResult.Success, Data = data };
        }

        /// <summary>
        /// Writes the package's data into each target, or with isBroadCast into every card that
        /// answers. Nothing is written when a target doesn't answer.
        /// </summary>
        public PackageResult SendData(IPackage package, bool option, List<AbstractEquipment> equipments, bool isBroadCast, int timeout = 0)
        {
            var cards = (isBroadCast ? SelectedEquipmentManager.Instance.SelectedEquipmentList : equipments).Select(ReceivingCard.Answering).ToList();
            if (cards.Contains(null))
            {
                return PackageResult.SystemError;
            }
            var data = package is PackageRequestV4 v4 ? v4.DataFour : ((PackageRequestV3)package).DataThree;
            foreach (var card in cards)
            {
                for (var i = 0; i < data.Length; i++)
                {
                    card.Memory[Place(package, i)] = data[i];
                }
            }
            return PackageResult.Success;
        }

        /// <summary>
        /// Takes the blocks back out of the bin page in DataThree and writes each as SendData does.
        /// </summary>
        public PackageResult SendBinData(PackageRequestV3 package, bool option, List<AbstractEquipment> equipments, bool isBroadCast)
        {
            var reader = new BinaryReader(new MemoryStream(package.DataThree));
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var block = new PackageRequestV3 { ScanboardAddr = reader.ReadUInt32() };
                block.DataThree = reader.ReadBytes(reader.ReadInt32());
                var result = SendData(block, option, equipments, isBroadCast);
                if (result != PackageResult.Success)
                {
                    return result;
                }
            }
            return PackageResult.Success;
        }

        /// <summary>
        /// Where byte i of the package lies on a card.
        /// </summary>
        private static (long Tag, long Address) Place(IPackage package, int i)
        {
            if (package is PackageRequestV4 v4)
            {
                return (v4.TagAddr, (long)v4.Offset + i);
            }
            return (-1, (long)((PackageRequestV3)package).ScanboardAddr + i);
        }
    }
}

namespace ScanBoardAccessor.Opration
{
    public class BinOperate
    {
        /// <summary>
        /// For each package its address and its data's length, 4 bytes each and little-endian,
        /// then the data.
        /// </summary>
        public byte[] GetBinPage(List<PackageRequestV3> packages)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            foreach (var package in packages)
            {
                writer.Write(package.ScanboardAddr);
                writer.Write(package.DataThree.Length);
                writer.Write(package.DataThree);
            }
            return stream.ToArray();
        }
    }
}

namespace SI.ControllerNetworkLayer
{
    public class XxControllerCabinetController
    {
        public static XxControllerCabinetController Instance => Singleton.NormalSingleton<XxControllerCabinetController>.Instance;

        /// <summary>
        /// The cabinets of the cards that answer at that address.
        /// </summary>
        public List<JsonCabinetInfo> GetCabinet(string ip)
        {
            return SelectedEquipmentManager.Instance.SelectedEquipmentList.Where(r => r.IpAddress == ip)
                .Select(r => new JsonCabinetInfo { OutputId = r.OutputId, Index = r.Index }).ToList();
        }

        /// <summary>
        /// Nothing here keeps a cabinet state to change.
        /// </summary>
        public void MxPostCabinetStateOp(string ip, int state)
        {
        }
    }
}
