/*
 * Creates one shared object on first use and picks its FormatBrush from the selected equipment
 * connection mode: V4 and V4Hybrid get BrushV4, while V3 and Hybrid get BrushV3.
 */
using ProtocalLibComomon;
using Singleton;
using SI.ControllerMode.Equipment;
using SI.ControllerMode;

namespace FormatBrush
{
    public class BrushCommon
    {
        public IFormatBrush FormatBrush = null;

        private static readonly object syncRoot = new object();
        private static BrushCommon instance = null;
        public static BrushCommon Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // Checked again inside the lock so that two threads which both saw null
                        // before locking still create only one instance.
                        if (instance == null)
                        {
                             instance = new BrushCommon();
                        }
                    }
                }
                return instance;
            }
        }
        private BrushCommon()
        {
            // The field initializer has already set FormatBrush to null, so the first access
            // always picks a brush from the mode selected at that moment.
            if (this.FormatBrush == null)
            {
                SetCommand();
            }
        }

        /// <summary>
        /// A later call replaces FormatBrush with one that matches the mode selected at that time.
        /// </summary>
        public void SetCommand()
        {
            EquipmentConnectionMode selectedEquipmentConnectionMode = NormalSingleton<SelectedEquipmentManager>.Instance.SelectedEquipmentConnectionMode;

            switch (selectedEquipmentConnectionMode)
            {
                case EquipmentConnectionMode.V4:
                case EquipmentConnectionMode.V4Hybrid:
                    this.FormatBrush = new BrushV4();
                    break;
                case EquipmentConnectionMode.V3:
                case EquipmentConnectionMode.Hybrid:
                    this.FormatBrush = new BrushV3();
                    break;
                // Any other mode leaves FormatBrush unchanged, so on first construction it stays
                // null.
                default:
                    break;
            }
        }
    }
}
