using System;
using System.Runtime.InteropServices;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.Bacnet
{
    /// <summary>
    /// BACnet client: ReadProperty/WriteProperty of Present_Value, the transport is left to the
    /// derived class.
    /// </summary>
    public abstract class ConnectBacnetBase
    {
        protected const byte SERVICE_READ_PROPERTY = 12;
        protected const byte SERVICE_WRITE_PROPERTY = 15;

        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_GetAPIMajorVersion();
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_GetAPIMinorVersion();

        private byte _invokeId;

        public abstract void Connect();
        public abstract void Disconnect();
        public abstract bool IsInitialize();

        /// <summary>
        /// Sends a confirmed request (NPDU+APDU) and returns the APDU of the answer with the same
        /// invoke id; throws TimeoutException when none comes.
        /// </summary>
        protected abstract byte[] SendConfirmedRequest(string ip, ushort port, byte[] npdu, byte invokeId, bool trace);

        public bool GetValue(BacnetPortMfc port, string ip, ushort iSlavePort, string objectID, uint objectType, bool trace)
        {
            uint instance = Convert.ToUInt32(objectID);
            byte id = _invokeId++;
            byte[] apdu = SendConfirmedRequest(ip, iSlavePort, Request(id, SERVICE_READ_PROPERTY, objectType, instance, null), id, trace);
            // ComplexACK: type, invoke id, service, object id (5), property id (2), opening tag 3
            if (apdu.Length < 11 || (apdu[0] & 0xF0) != 0x30 || apdu[2] != SERVICE_READ_PROPERTY)
                return false;
            // context tags 0 (object id), 1 (property id), optional 2 (array index), then the value
            int pos = 3;
            for (int tag = 0; tag < 3 && pos < apdu.Length && (apdu[pos] & 0xF8) == ((tag << 4) | 0x08); tag++)
                pos += 1 + (apdu[pos] & 0x07);
            double value;
            if (pos + 1 >= apdu.Length || apdu[pos] != 0x3E || !DecodeApplicationValue(apdu, pos + 1, out value))
                return false;

            for (int i = 0; i < port.Config.Items.Length && i < port.MultiInputs.Length; i++)
            {
                BacnetPortConfigItem item = port.Config.Items[i];
                if (item.ObjectID == objectID && (uint)item.ObjectType == objectType)
                {
                    port.MultiInputs[i].Value = item.IsBoolean ? (value != 0 ? 100 : 0) : value;
                    return true;
                }
            }
            return false;
        }

        public bool SetValue(string ip, ushort iSlavePort, string objectID, uint objectType, byte priority, float value, bool trace)
        {
            uint instance = Convert.ToUInt32(objectID);
            byte[] data;
            if (objectType == (uint)BacnetObjectType.Binary_Input || objectType == (uint)BacnetObjectType.Binary_Output || objectType == (uint)BacnetObjectType.Binary_Value)
            {
                data = new byte[] { 0x91, (byte)(value != 0 ? 1 : 0) }; // enumerated active/inactive
            }
            else
            {
                byte[] f = BitConverter.GetBytes(value);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(f);
                data = new byte[] { 0x44, f[0], f[1], f[2], f[3] }; // real
            }
            byte[] prio = priority >= 1 && priority <= 16 ? new byte[] { 0x49, priority } : new byte[0];
            byte[] value2 = new byte[data.Length + 2 + prio.Length];
            value2[0] = 0x3E;
            Array.Copy(data, 0, value2, 1, data.Length);
            value2[data.Length + 1] = 0x3F;
            Array.Copy(prio, 0, value2, data.Length + 2, prio.Length);

            byte id = _invokeId++;
            byte[] apdu = SendConfirmedRequest(ip, iSlavePort, Request(id, SERVICE_WRITE_PROPERTY, objectType, instance, value2), id, trace);
            // SimpleACK
            return apdu.Length >= 3 && (apdu[0] & 0xF0) == 0x20 && apdu[2] == SERVICE_WRITE_PROPERTY;
        }

        /// <summary>
        /// NPDU (expecting reply) and confirmed request for Present_Value of one object.
        /// </summary>
        private static byte[] Request(byte invokeId, byte service, uint objectType, uint instance, byte[] tail)
        {
            uint oid = (objectType << 22) | (instance & 0x3FFFFF);
            byte[] head = new byte[] { 0x01, 0x04, 0x00, 0x05, invokeId, service,
                0x0C, (byte)(oid >> 24), (byte)(oid >> 16), (byte)(oid >> 8), (byte)oid,
                0x19, (byte)BacnetPropertyID.PRESENT_VALUE };
            if (tail == null)
                return head;
            byte[] r = new byte[head.Length + tail.Length];
            Array.Copy(head, r, head.Length);
            Array.Copy(tail, 0, r, head.Length, tail.Length);
            return r;
        }

        /// <summary>
        /// Decodes an application tagged boolean, unsigned, signed, real, double or enumerated.
        /// </summary>
        protected static bool DecodeApplicationValue(byte[] b, int pos, out double value)
        {
            value = 0;
            int tag = b[pos] >> 4;
            int len = b[pos] & 0x07;
            pos++;
            if (tag == 1)
            {
                value = len;
                return true;
            }
            if (pos + len > b.Length)
                return false;
            switch (tag)
            {
                case 2:
                case 9:
                    ulong u = 0;
                    for (int i = 0; i < len; i++)
                        u = (u << 8) | b[pos + i];
                    value = u;
                    return true;
                case 3:
                    long s = (b[pos] & 0x80) != 0 ? -1 : 0;
                    for (int i = 0; i < len; i++)
                        s = (s << 8) | b[pos + i];
                    value = s;
                    return true;
                case 4:
                case 5:
                    byte[] f = new byte[len];
                    Array.Copy(b, pos, f, 0, len);
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(f);
                    value = tag == 4 ? BitConverter.ToSingle(f, 0) : BitConverter.ToDouble(f, 0);
                    return true;
            }
            return false;
        }
    }
}
