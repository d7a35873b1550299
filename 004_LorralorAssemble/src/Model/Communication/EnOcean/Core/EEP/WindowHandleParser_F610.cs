/*
 * Turns window handle RPS telegrams into one of the values 0.0, 1.0 or 2.0 on a single port, using
 * one of two bit layouts picked by the device type given at construction. Telegrams that fail a
 * layout's guard bits leave the port unchanged. ToString reads the port back and names its state
 * by comparing it with the port's Max and Min.
 */
using System.Linq;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Communication.EnOcean.common;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    public class WindowHandleParser_F610 : RadioPacketRPSParser_F6
    {
        #region DeviceTypes enum

        public enum DeviceTypes : byte
        {
            Normal_00 = 0x00,
            Erp2_01 = 0x01
        }

        #endregion
        private DeviceTypes deviceType;

        private PortConnector handle;
        public WindowHandleParser_F610(DeviceTypes deviceType, PortConnector handle)
            : base(RadioPacketRPSParser_F6.FunctionTypes.WindowHandle_10)
        {
            this.deviceType = deviceType;
            this.handle = handle;
        }

        public override byte DeviceType
        {
            get { return (byte)this.deviceType; }
        }
        public override common.AnswerPacket ParsePacket(IParseData0 radioPacket)
        {
            var db0 = radioPacket.Db0;
            switch (this.deviceType)
            {
                case DeviceTypes.Normal_00:
                    // The Normal layout decodes only when NuState is false and bits 7 and 6 of Db0
                    // are both set.
                    if (!radioPacket.NuState)
                    {
                        if (Bits.GetBool(db0, 7) && Bits.GetBool(db0, 6))
                        {
                            bool R2 = Bits.GetBool(db0, 4);
                            bool R1 = Bits.GetBool(db0, 5);
                            // With bits 5 and 4 both set the result is 0.0. With bit 4 clear it is
                            // 2.0 whatever bit 5 is. With bit 4 set and bit 5 clear it is 1.0.
                            if (R2 && R1)
                                this.handle.Value = 0.0;
                            else if (!R2)
                                this.handle.Value = 2.0;
                            else
                                this.handle.Value = 1.0;
                        }
                    }
                    break;

                case DeviceTypes.Erp2_01:
                    // The Erp2 layout requires bits 6, 3 and 2. Bits 1 and 0 then choose the value
                    // by the same rule, with bit 0 in the place bit 4 held above.
                    if (Bits.GetBool(db0, 6) && Bits.GetBool(db0, 3) && Bits.GetBool(db0, 2))
                    {
                        bool T0 = Bits.GetBool(db0, 0);
                        bool L0 = Bits.GetBool(db0, 1);
                        if (L0 && T0)
                            this.handle.Value = 0.0;
                        else if (!T0)
                            this.handle.Value = 2.0;
                        else
                            this.handle.Value = 1.0;
                    }
                    break;
            }

            return null;
        }

        public override string ToString()
        {
            return " WindowHandle: " + WindowHandleToString(handle);
        }
        static string WindowHandleToString(PortConnector port)
        {
            if (port == null) return "none";

            // Which text 0.0, 1.0 or 2.0 produces depends on the port's configured Min and Max.
            // Any value equal to neither reads as Tilted.
            if (!port.Value.HasValue) return "no value";
            if (port.Value == port.Max) return "Open";
            if (port.Value == port.Min) return "Closed";
            return "Tilted";
        }

    }
}
