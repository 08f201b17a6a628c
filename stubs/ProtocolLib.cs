// Stand-in for the host program's protocol libraries (ProtocalLibComomon, ThirdGenProtocolLib,
// FourthGenProtocolLib): the requests of both card generations and the results the controller gives.
using SI.ControllerMode.Equipment;
using System;

namespace ProtocalLibComomon
{
    /// <summary>
    /// A request to the controller, of either card generation.
    /// </summary>
    public interface IPackage
    {
    }

    public enum PackageResult
    {
        Success,
        OK = Success,
        Memory,
        SystemError,
    }

    public class PackageReadResult
    {
        public PackageResult State { get; set; }

        public byte[] Data { get; set; }
    }

    public class ReadWriteException : Exception
    {
        public PackageResult State { get; set; }
    }
}

namespace ProtocalLibComomon.Logic
{
    public class PollingScannerLogic : Nova.SampleFrameWork.Common.AbstractService<PollingScannerLogic>
    {
        /// <summary>
        /// Whether the card answers. The controller stand-in's cards do not come and go, so there
        /// is nothing to poll for.
        /// </summary>
        public bool CheckOneScannerState(int count, int interval, int wait, AbstractEquipment equipment)
        {
            return ReceivingCard.Answering(equipment) != null;
        }
    }
}

namespace ThirdGenProtocolLib
{
    /// <summary>
    /// A third-generation request: Length bytes, or the bytes of DataThree, from ScanboardAddr on.
    /// </summary>
    public class PackageRequestV3 : ProtocalLibComomon.IPackage
    {
        public uint ScanboardAddr { get; set; }

        public int ScanBoardIndex { get; set; }

        public int Length { get; set; }

        public int PortIndex { get; set; }

        public int SleepTime { get; set; }

        public int Timeout { get; set; }

        public int AfterTimeout { get; set; }

        public byte[] DataThree { get; set; }
    }
}

namespace FourthGenProtocolLib
{
    /// <summary>
    /// A fourth-generation request: Length bytes, or the bytes of DataFour, from Offset on within
    /// the parameter block named by TagAddr.
    /// </summary>
    public class PackageRequestV4 : ProtocalLibComomon.IPackage
    {
        public uint TagAddr { get; set; }

        public int Length { get; set; }

        public int Offset { get; set; }

        public int SleepTime { get; set; }

        public int Timeout { get; set; }

        public int AfterTimeout { get; set; }

        public int Type { get; set; }

        public int ScanBoardIndex { get; set; }

        public byte[] DataFour { get; set; }
    }
}
