using SI.ControllerMode.Equipment;
using System;
using System.Collections.Generic;

namespace ProtocalLibComomon
{
    /// <summary>
    /// A format brush: reads the parameters of one receiving card and writes them onto others.
    /// BrushV3 serves third-generation cards and BrushV4 fourth-generation ones.
    /// </summary>
    public interface IFormatBrush
    {
        bool BrushData(List<IPackage> packages, List<AbstractEquipment> equipments, bool isBroadCast, Action<double, bool> Pencent);

        bool BrushData(AbstractEquipment SourceEquipment, List<AbstractEquipment> equipments, bool isBroadCast);

        List<IPackage> ReadData(AbstractEquipment equipment, Action<double, bool> Pencent);
    }
}
