// Stand-in for the host program's equipment model: the connection modes, the equipment that the
// host program makes and hands in, and the selection the user made in it.
using System.Collections.Generic;
using System.Linq;

namespace SI.ControllerMode
{
    public enum EquipmentConnectionMode
    {
        V3,
        V4,
        Hybrid,
        V4Hybrid,
    }
}

namespace SI.ControllerMode.Equipment
{
    public abstract class AbstractEquipment
    {
        public string IpAddress { get; set; }

        public int OutputId { get; set; }

        public int Index { get; set; }

        public int ModelId { get; set; }
    }

    /// <summary>
    /// A receiving card behind the controller, with its parameter memory: 0 where nothing was
    /// written.
    /// </summary>
    public class ReceivingCard : AbstractEquipment
    {
        /// <summary>
        /// Bytes by place: a fourth-generation card keeps them by tag and offset, a
        /// third-generation one by address, under tag -1.
        /// </summary>
        internal readonly Dictionary<(long Tag, long Address), byte> Memory = new Dictionary<(long Tag, long Address), byte>();

        /// <summary>
        /// The card that answers for the equipment: the selected one with the same IpAddress,
        /// OutputId and Index, or null.
        /// </summary>
        internal static ReceivingCard Answering(AbstractEquipment equipment)
        {
            return SelectedEquipmentManager.Instance.SelectedEquipmentList.OfType<ReceivingCard>().FirstOrDefault(r =>
                r.IpAddress == equipment.IpAddress && r.OutputId == equipment.OutputId && r.Index == equipment.Index);
        }
    }

    public class SelectedEquipmentManager
    {
        public static SelectedEquipmentManager Instance => Singleton.NormalSingleton<SelectedEquipmentManager>.Instance;

        public EquipmentConnectionMode SelectedEquipmentConnectionMode { get; set; }

        /// <summary>
        /// The cards that answer.
        /// </summary>
        public List<AbstractEquipment> SelectedEquipmentList { get; set; } = new List<AbstractEquipment>();

        public bool IsUServer { get; set; }
    }
}

namespace SI.ControllerMode.XxController
{
    public class JsonCabinetInfo
    {
        public int OutputId { get; set; }

        public int Index { get; set; }
    }
}
