/*
 * Builds request frames for Torvonix modules on an RS485 bus and decodes the replies into numbers.
 * Each method resolves the module address and pin, where a temporary value overrides the stored
 * one, and refuses with ComPortMissing when both equal ushort.MaxValue. It then forms a command as
 * a base code plus the pin and allocates a receive buffer of the expected reply length. It uses
 * NormalTimeout, or a method-specific timeout once the port has errors, and calls SendAndReceive.
 * Readers decode payload bytes from index 4, most as a big-endian 16-bit number with a fixed
 * scale, and map reply bytes 255/255 to a sentinel value.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Languages;

namespace Lorralor.Assemble.Model.Communication.Torvonix
{
    public static class PortIO
    {
        /// <summary>
        /// The timeout passed to SendAndReceive while port.ErrorCount is 0. It is a mutable static
        /// shared by every method here, so changing it affects all requests in the process.
        /// </summary>
        public static int NormalTimeout = 200;

        #region Private Methoden

        /// <summary>
        /// bestimmt die Modul Adresse
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        internal static ulong ModulAdress(BasicPortBaseMfc port)
        {
            // ushort.MaxValue in TempModulAddress means no override. Any other value replaces the
            // module's stored address; for example, a temporary 5 is used instead of a stored 12.
            ulong address = port.Modul.Address;

            if (port.TempModulAddress != ushort.MaxValue)
                address = port.TempModulAddress;

            return address;
        }

        /// <summary>
        /// bestimmt die maximale Pin-Nummer
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        internal static ushort MaxPinNummer(BasicPortBaseMfc port)
        {
            // Follows the same override rule as ModulAdress: TempMAddress wins unless it is
            // ushort.MaxValue. The returned pin is the offset added to each command base.
            ushort pin = port.MAddress;

            if (port.TempMAddress != ushort.MaxValue)
                pin = port.TempMAddress;

            return pin;
        }

        #endregion

        #region Torvonix 420 Konfiguration

        /// <summary>
        ///     Setzen der Port-Konfiguration allgemein
        /// </summary>
        public static ResultInfo SetConfiguration(IConnectRS485 rs485Instance, BasicPortBaseMfc port, int type)
        {
            // Uses config code 0x30 with the resolved pin, so pin 3 gives command 0x33.
            ushort pinnummer = MaxPinNummer(port);

            return PortIO.SetConfiguration(rs485Instance, port, 0x30, type, pinnummer);
        }

        /// <summary>
        ///     Setzen der Port-Konfiguration allgemein
        /// </summary>
        public static ResultInfo SetConfiguration(IConnectRS485 rs485Instance, BasicPortBaseMfc port, int type, ushort pinnummer)
        {
            // Same as the overload above, except that the caller supplies the pin instead of it
            // being resolved from the port.
            return PortIO.SetConfiguration(rs485Instance, port, 0x30, type, pinnummer);
        }

        /// <summary>
        ///     SetConfiguration
        /// </summary>
        public static ResultInfo SetConfiguration(IConnectRS485 rs485Instance,
                                                    BasicPortBaseMfc port,
                                                    int configCode,
                                                    int type,
                                                    ushort pinnummer)
        {
            ulong iAddress = ModulAdress(port);

            // The request is refused only when the address and the pin are both 65535. If just one
            // of them is, the frame is still sent with that value.
            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);

            // The command is the base plus the pin; for example, configCode 0x30 with pin 2 gives
            // 0x32 (50).
            int command = configCode + pinnummer;
            byte[] recvbuffer = new byte[6];

            int timeout = NormalTimeout;
            // After earlier errors the wait drops from NormalTimeout (200 by default) to 90, and
            // the last SendAndReceive argument repeats that 90.
            if (port.ErrorCount > 0)
                timeout = 90;

            // Sends the type as the first data value and 0 as the second and expects a 6-byte
            // reply. Only the returned result is used, not the reply bytes.
            return rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                type,
                                                0,
                                                recvbuffer,
                                                6,
                                                timeout,
                                                90);
        }


        /// <summary>
        /// GetConfiguration
        /// </summary>
        public static ResultInfo GetConfiguration(IConnectRS485 rs485Instance,
                                                    BasicPortBaseMfc port,
                                                    int configCode,
                                                    out int type)
        {
            ulong iAddress = ModulAdress(port);
            ushort pinnummer = MaxPinNummer(port);
            // -1 marks an unknown type and remains after a refusal or a failed exchange.
            type = -1;

            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);


            // data to modul
            int command = configCode + pinnummer;
            // The reply is 7 bytes long, and the type is read from byte 4.
            byte[] recvbuffer = new byte[7];

            int timeout = NormalTimeout;
            if (port.ErrorCount > 0)
                timeout = 35;

            ResultInfo result = rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                0,
                                                0,
                                                recvbuffer,
                                                7,
                                                timeout,
                                                35);

            // The type is taken from the reply only when SendAndReceive reports that it can
            // continue.
            if (result.CanContinue)
            {
                type = (int)recvbuffer[4];
            }

            return result;
        }

        /// <summary>
        ///     Setzen der Kombimode
        /// </summary>
        public static ResultInfo SetKombiMode(IConnectRS485 rs485Instance,
                                                BasicPortBaseMfc port,
                                                int kombimode,
                                                int kombipin)
        {
            ulong iAddress = ModulAdress(port);
            ushort pinnummer = MaxPinNummer(port);

            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);

            // Unlike the other requests, the command is the mode itself with no pin added. The pin
            // goes as the first data value and kombipin as the second.
            int command = kombimode;
            byte[] recvbuffer = new byte[6];

            int timeout = NormalTimeout;
            if (port.ErrorCount > 0)
                timeout = 90;

            return rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                pinnummer,
                                                kombipin,
                                                recvbuffer,
                                                6,
                                                timeout,
                                                90);
        }

        /// <summary>
        ///     Auslesen der Kombimode
        /// </summary>
        public static ResultInfo GetKombiMode(IConnectRS485 rs485Instance,
                                                BasicPortBaseMfc port,
                                                out int kombimode,
                                                out int kombipin)
        {
            ulong iAddress = ModulAdress(port);
            ushort pinnummer = MaxPinNummer(port);
            // Both outputs stay 0 unless the exchange succeeds.
            kombimode = 0;
            kombipin = 0;

            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);

            // data to modul
            int command = 0x50 + pinnummer;
            // Reads with base 0x50 plus the pin. The 8-byte reply carries the mode in byte 4 and
            // the pin in byte 5.
            byte[] recvbuffer = new byte[8];

            int timeout = NormalTimeout;
            // Here the error timeout of 300 is longer than the default NormalTimeout of 200, not
            // shorter.
            if (port.ErrorCount > 0)
                timeout = 300;

            ResultInfo result = rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                0,
                                                0,
                                                recvbuffer,
                                                8,
                                                timeout,
                                                300);

            if (result.CanContinue)
            {
                kombimode = (int)recvbuffer[4];
                kombipin = (int)recvbuffer[5];
            }

            return result;
        }

        #endregion


        #region SetValues

        /// <summary>
        /// Setzen eines Ausgabewertes
        /// </summary>
        public static ResultInfo SetValue(IConnectRS485 rs485Instance, BasicPortBaseMfc port,
                            double value, ushort recvLength)
        {
            // The cast truncates toward zero, so 3.9 is sent as 3 and -3.9 as -3. The high data
            // value is always 0.
            int iValue = (int)value;
            return SetValue(rs485Instance, port, iValue, 0, recvLength);
        }

        /// <summary>
        ///     Setzen eines Ausgabewertes für DC 0-...
        ///     Analogausgänge werden mit 10 multipliziert !!!!
        /// </summary>
        public static ResultInfo SetValueAnalog(IConnectRS485 rs485Instance, BasicPortBaseMfc port, double value, ushort recvLength)
        {
            // Spannungen werden 10fach übertragen
            int iValue = (int)(value * 10.0f);
            // With the x10 scaling, 2.5 is sent as 25 and 2.57 truncates to 25, so one decimal
            // place is kept.
            return SetValue(rs485Instance, port, iValue, 0, recvLength);
        }

        /// <summary>
        ///     Setzen eines Ausgabewertes
        /// </summary>
        private static ResultInfo SetValue(IConnectRS485 rs485Instance,
                                            BasicPortBaseMfc port,
                                            int iValue,
                                            int iValueHigh,
                                            ushort recvLength)
        {
            ushort pinnummer = MaxPinNummer(port);
            ulong iAddress = ModulAdress(port);

            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);

            // data to modul
            int command = 0x20 + pinnummer;
            // Analog and FastDI ports use base 0xA0 on module type 12 with FirmwareID above 7, on
            // type 71 with FirmwareID above 0, and on any type 72; all other cases use 0x20. Pin 1
            // on a type 72 module gives 0xA1, and on type 12 with firmware 7 it gives 0x21.
            if (port.PortType == PortTypes.Analog || port.PortType == PortTypes.FastDI)
            {
                // der LTA-Pro(12) hat 160/161 (ab IO Firmware > 7)
                if ((port.Modul.ModulType == 12 && port.Modul.FirmwareID > 7)
                    || (port.Modul.ModulType == 71 && port.Modul.FirmwareID > 0)
                    || (port.Modul.ModulType == 72))
                    command = 0xA0 + pinnummer; //clickSwitch/analog IN
                else
                    command = 0x20 + pinnummer; // standard 7 and other
            }
            else
                command = 0x20 + pinnummer;

            // The caller's recvLength sizes the buffer and is also passed as the expected reply
            // length. The reply bytes are not decoded; only the result is returned.
            byte[] recvbuffer = new byte[recvLength];
            int timeout = NormalTimeout;
            if (port.ErrorCount > 0)
                timeout = 50;

            // send and receive normal
            return rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                iValue,
                                                iValueHigh,
                                                recvbuffer,
                                                recvLength,
                                                timeout,
                                                50);
        }

        #endregion


        #region Torvonix 420 GetValues


        /// <summary>
        /// fordert die Ausgangswert von einem 010V/Torvonix 420 Ausgang an
        /// dieser ist allerdings x10 so gesetzt.
        /// D.h. '25' wäre 2,5 V Ausgang
        ///      '100' wäre 10V Ausgang
        /// </summary>
        public static ResultInfo GetValueAusgang_010V(IConnectRS485 rs485Instance, BasicPortBaseMfc port, out double value)
        {
            // Resolves the pin first, so a TempMAddress override applies, then delegates to the
            // overload with an explicit pin.
            ushort pinnummer = MaxPinNummer(port);

            return GetValueAusgang_010V(rs485Instance, port, pinnummer, out value);
        }
        /// <summary>
        /// fordert die Ausgangswert von einem 010V/Torvonix 420 Ausgang an
        /// dieser ist allerdings x10 so gesetzt.
        /// D.h. '25' wäre 2,5 V Ausgang
        ///      '100' wäre 10V Ausgang
        /// </summary>
        public static ResultInfo GetValueAusgang_010V(IConnectRS485 rs485Instance, BasicPortBaseMfc port, ushort pinnummer, out double value)
        {
            // Only the address is resolved here. The pin comes from the caller, so the 65535 check
            // uses the pin as given.
            ulong iAddress = ModulAdress(port);
            value = 0.0;

            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);

            // data to modul
            int command = 0x90 + pinnummer;

            // The command is 0x90 plus the pin (0x92 for pin 2), and the value sits in reply byte
            // 4.
            byte[] recvbuffer = new byte[7];

            int timeout = NormalTimeout;
            if (port.ErrorCount > 0)
                timeout = 50;

            ResultInfo result = rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                0,
                                                0,
                                                recvbuffer,
                                                7,
                                                timeout,
                                                50);

            if (result.CanContinue)
            {
                // Because a single byte is divided by 10, the value ranges from 0.0 to 25.5.
                value = (double)recvbuffer[4] / 10.0f;
            }

            return result;
        }

        /// <summary>
        ///     fordert die Ausgangswert von einem PWM an
        /// </summary>
        public static ResultInfo GetValueAusgang_PWM(IConnectRS485 rs485Instance, BasicPortBaseMfc port, out double value)
        {
            ushort pinnummer = MaxPinNummer(port);

            return GetValueAusgang_PWM(rs485Instance, port, pinnummer, out value);
        }

        /// <summary>
        ///     fordert die Ausgangswert von einem PWM an
        /// </summary>
        public static ResultInfo GetValueAusgang_PWM(IConnectRS485 rs485Instance, BasicPortBaseMfc port, ushort pinnummer, out double value)
        {
            ulong iAddress = ModulAdress(port);
            value = 0.0f;

            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);

            // data to modul
            int command = 0x90 + pinnummer;

            // Uses the same 0x90-based request and 7-byte reply as GetValueAusgang_010V.
            byte[] recvbuffer = new byte[7];

            int timeout = NormalTimeout;
            if (port.ErrorCount > 0)
                timeout = 50;

            ResultInfo result = rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                0,
                                                0,
                                                recvbuffer,
                                                7,
                                                timeout,
                                                50);

            if (result.CanContinue)
            {
                // Byte 4 is returned without scaling, so the value lies between 0 and 255.
                value = (double)recvbuffer[4];
            }

            return result;
        }

        /// <summary>
        ///     fordert die Ausgangswert von einem Torvonix Ausgang an
        /// </summary>
        public static ResultInfo GetValueBaseAusgang(IConnectRS485 rs485Instance, BasicPortBaseMfc port, out double value)
        {
            ushort pinnummer = MaxPinNummer(port);

            return GetValueBaseAusgang(rs485Instance, port, pinnummer, out value);
        }

        /// <summary>
        ///     fordert die Ausgangswert von einem Torvonix Ausgang an
        /// </summary>
        public static ResultInfo GetValueBaseAusgang(IConnectRS485 rs485Instance, BasicPortBaseMfc port, ushort pinnummer, out double value)
        {
            ulong iAddress = ModulAdress(port);
            value = 0.0f;

            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);

            // data to modul
            int command = 0x30 + pinnummer;

            // Base 0x30 is the same code SetConfiguration sends by default, and the value is byte
            // 4 without scaling.
            byte[] recvbuffer = new byte[7];

            int timeout = NormalTimeout;
            if (port.ErrorCount > 0)
                timeout = 50;

            ResultInfo result = rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                0,
                                                0,
                                                recvbuffer,
                                                7,
                                                timeout,
                                                50);

            if (result.CanContinue)
            {
                value = (double)recvbuffer[4];
            }

            return result;
        }


        /// <summary>
        ///     fordert das Auslesen eines Temperatureingang an
        /// </summary>
        public static ResultInfo GetValueTemperatur(IConnectRS485 rs485Instance, BasicPortBaseMfc port, out double value)
        {
            // Resolves the pin before delegating, so a TempMAddress override applies.
            ushort pinnummer = MaxPinNummer(port);

            return GetValueTemperatur(rs485Instance, port, pinnummer, out value);
        }

        /// <summary>
        ///     fordert das Auslesen eines Temperatureingang an
        /// </summary>
        public static ResultInfo GetValueTemperatur(IConnectRS485 rs485Instance, BasicPortBaseMfc port, ushort pinnummer, out double value)
        {
            ulong iAddress = ModulAdress(port);
            value = 0.0f;

            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);

            // data to modul
            int command = 0x20 + pinnummer;

            // The 8-byte reply holds the reading in byte 4 (high) and byte 5 (low).
            byte[] recvbuffer = new byte[8];

            int timeout = NormalTimeout;
            if (port.ErrorCount > 0)
                timeout = 35;

            ResultInfo result = rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                0,
                                                0,
                                                recvbuffer,
                                                8,
                                                timeout,
                                                35);


            if (result.CanContinue)
            {
                // A 255/255 reply becomes -272.0 while the result stays successful, so callers can
                // detect it only through the value. Decoding it normally would give 65535/10 - 273
                // = 6280.5.
                if (recvbuffer[4] == 255 && recvbuffer[5] == 255)
                {
                    value = -272.0; // trägt sonst nirgends Fehler ein !!; 
                    return result;
                }

                // Tenths minus 273: bytes 11 and 184 give 11*256+184 = 3000, and 300.0 - 273 =
                // 27.0.
                value = (((((double)recvbuffer[4]) * 256 + ((double)recvbuffer[5])) / 10) - 273);
            }

            return result;
        }

        /// <summary>
        ///     fordert das Auslesen eines Widerstandseingang an
        /// </summary>
        public static ResultInfo GetValueWiderstand(IConnectRS485 rs485Instance, BasicPortBaseMfc port, out double value)
        {
            // Uses the same 0x20 request and 8-byte reply as the temperature reader, with no
            // overload taking an explicit pin.
            ushort pinnummer = MaxPinNummer(port);
            ulong iAddress = ModulAdress(port);
            value = 0.0f;

            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);

            // data to modul
            int command = 0x20 + pinnummer;
            byte[] recvbuffer = new byte[8];

            int timeout = NormalTimeout;
            if (port.ErrorCount > 0)
                timeout = 35;

            ResultInfo result = rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                0,
                                                0,
                                                recvbuffer,
                                                8,
                                                timeout,
                                                35);

            if (result.CanContinue)
            {
                // Uses the same 255/255 sentinel and -272.0 value as GetValueTemperatur.
                if (recvbuffer[4] == 255 && recvbuffer[5] == 255)
                {
                    value = -272.0; // trägt sonst nirgends Fehler ein !!; 
                    return result;
                }

                // A raw 16-bit number without scale: bytes 1 and 44 give 300.
                value = (((double)recvbuffer[4]) * 256 + ((double)recvbuffer[5]));
            }

            return result;
        }

        /// <summary>
        ///     fordert die Ausgangswert von einem Torvonix Ausgang an
        ///     0 = False
        ///     100 = True
        /// </summary>
        public static ResultInfo GetValueStroemung(IConnectRS485 rs485Instance, BasicPortBaseMfc port, out double value)
        {
            ushort pinnummer = MaxPinNummer(port);

            return GetValueStroemung(rs485Instance, port, pinnummer, out value);
        }

        /// <summary>
        ///     fordert die Ausgangswert von einem Torvonix Ausgang an
        ///     0 = False
        ///     100 = True
        /// </summary>
        public static ResultInfo GetValueStroemung(IConnectRS485 rs485Instance, BasicPortBaseMfc port, ushort pinnummer, out double value)
        {
            ulong iAddress = ModulAdress(port);
            value = 0.0f;
            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);

            // data to modul
            int command = 0x20 + pinnummer;
            // Uses the same 0x20 request and 8-byte reply as the temperature reader.
            byte[] recvbuffer = new byte[8];

            int timeout = NormalTimeout;
            if (port.ErrorCount > 0)
                timeout = 35;

            ResultInfo result = rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                0,
                                                0,
                                                recvbuffer,
                                                8,
                                                timeout,
                                                35);

            if (result.CanContinue)
            {
                // Only the sentinel test reads the payload: 255/255 gives 0.0, and any other reply
                // gives 100.0.
                if (recvbuffer[4] == 255 && recvbuffer[5] == 255)
                {
                    value = 0.0; // trägt sonst nirgends Fehler ein !!; 
                    return result;
                }

                value = 100.0;
            }

            return result;
        }



        /// <summary>
        ///     fordert das Auslesen eines Strahlungseinganges an
        /// </summary>
        public static ResultInfo GetValueStrahlung(IConnectRS485 rs485Instance, BasicPortBaseMfc port, out double value)
        {
            ushort pinnummer = MaxPinNummer(port);

            ulong iAddress = ModulAdress(port);
            value = 0.0f;

            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);

            // data to modul
            int command = 0x20 + pinnummer;
            // Uses the same 0x20 request and 8-byte reply as the temperature reader.
            byte[] recvbuffer = new byte[8];

            int timeout = NormalTimeout;
            if (port.ErrorCount > 0)
                timeout = 35;

            ResultInfo result = rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                0,
                                                0,
                                                recvbuffer,
                                                8,
                                                timeout,
                                                35);

            if (result.CanContinue)
            {
                if (recvbuffer[4] == 255 && recvbuffer[5] == 255)
                {
                    value = -272.0; // trägt sonst nirgends Fehler ein !!; 
                    return result;
                }
                // Simplifies to raw - 2400: bytes 9 and 196 give 2500, and (250 - 240) * 10 = 100.
                // Raw values below 2400 come out negative.
                value = (((((double)recvbuffer[4]) * 256 + ((double)recvbuffer[5])) / 10.0) - 240.0) * 10;
            }

            return result;
        }

        /// <summary>
        ///     fordert das Auslesen eines Impulseinganges an
        /// </summary>
        public static ResultInfo GetValueImpuls(IConnectRS485 rs485Instance, BasicPortBaseMfc port, out double value, out double total)
        {
            // Sends mode 0x00 as the first data value; GetValueDurchfluss shares this path with
            // mode 0x01.
            return GetValueSourceTorvonix(rs485Instance, port, 0x00, out value, out total);
        }

        /// <summary>
        ///     fordert das Auslesen eines Durchflusseinganges an
        /// </summary>
        public static ResultInfo GetValueDurchfluss(IConnectRS485 rs485Instance, BasicPortBaseMfc port, out double value, out double total)
        {
            return GetValueSourceTorvonix(rs485Instance, port, 0x01, out value, out total);
        }

        /// <summary>
        ///     fordert das Auslesen eines Impuls/Durchflusseinganges an
        /// </summary>
        private static ResultInfo GetValueSourceTorvonix(IConnectRS485 rs485Instance, BasicPortBaseMfc port, byte mode, out double value, out double total)
        {
            ushort pinnummer = MaxPinNummer(port);

            ulong iAddress = ModulAdress(port);
            value = 0.0f;
            total = 0.0f;

            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);

            // data to modul
            int command = 0x20 + pinnummer;
            // The 12-byte reply holds the current value in bytes 4-5 and the total in bytes 6-9.
            byte[] recvbuffer = new byte[12];

            int timeout = NormalTimeout;
            if (port.ErrorCount > 0)
                timeout = 35;

            ResultInfo result = rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                mode,
                                                0,
                                                recvbuffer,
                                                12,
                                                timeout,
                                                35);

            if (result.CanContinue)
            {
                // The sentinel test looks only at bytes 4 and 5 but sets both outputs to -272.0.
                if (recvbuffer[4] == 255 && recvbuffer[5] == 255)
                {
                    value = -272.0; // trägt sonst nirgends Fehler ein !!; 
                    total = -272.0;
                    return result;
                }

                value = (((double)recvbuffer[4]) * 256 + ((double)recvbuffer[5]));
                // A big-endian 32-bit total: bytes 0, 1, 0, 0 give 65536. The largest possible
                // total, 4294967295, fits exactly in a double.
                total = (((double)recvbuffer[6]) * 256.0 * 256.0 * 256.0) + (((double)recvbuffer[7]) * 256.0 * 256.0) + (((double)recvbuffer[8]) * 256.0) + ((double)recvbuffer[9]);
            }

            return result;
        }

        /// <summary>
        ///     20ma ( 4 bis 20 ma)  Eingang
        /// </summary>
        public static ResultInfo GetValueEingang_420MA(IConnectRS485 rs485Instance, BasicPortBaseMfc port, out double value)
        {
            ushort pinnummer = MaxPinNummer(port);

            ulong iAddress = ModulAdress(port);
            value = 0.0f;

            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);

            // data to modul
            int command = pinnummer + 0x80;
            // Base 0x80 plus the pin selects the current input.
            byte[] recvbuffer = new byte[8];

            int timeout = NormalTimeout;
            if (port.ErrorCount > 0)
                timeout = 35;

            ResultInfo result = rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                0,
                                                0,
                                                recvbuffer,
                                                8,
                                                timeout,
                                                35);

            if (result.CanContinue)
            {
                if (recvbuffer[4] == 255 && recvbuffer[5] == 255)
                {
                    value = -272.0; // trägt sonst nirgends Fehler ein !!; 
                    return result;
                }

                // Hundredths: bytes 4 and 176 give 1200, which is 12.00. The left operand is a
                // double, so the division by 100 keeps fractions.
                value = (((double)recvbuffer[4]) * 256 + ((double)recvbuffer[5])) / 100;
            }

            return result;
        }


        /// <summary>
        ///     Spannungseingang 0-10V (420 Plus)
        /// </summary>
        public static ResultInfo GetValueEingang_010V(IConnectRS485 rs485Instance, BasicPortBaseMfc port, out double value)
        {
            ushort pinnummer = MaxPinNummer(port);

            ulong iAddress = ModulAdress(port);
            value = 0.0f;

            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);

            // data to modul
            int command = pinnummer + 0x70;
            // Base 0x70 is the same command GetValueEingang_PWM sends; the two methods differ only
            // in scale.
            byte[] recvbuffer = new byte[8];

            int timeout = NormalTimeout;
            if (port.ErrorCount > 0)
                timeout = 35;

            ResultInfo result = rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                0,
                                                0,
                                                recvbuffer,
                                                8,
                                                timeout,
                                                35);

            if (result.CanContinue)
            {
                if (recvbuffer[4] == 255 && recvbuffer[5] == 255)
                {
                    value = -272.0; // trägt sonst nirgends Fehler ein !!; 
                    return result;
                }

                // Hundredths: a raw 1000 gives 10.0, and a raw 250 gives 2.5.
                value = (((double)recvbuffer[4]) * 256 + ((double)recvbuffer[5])) / 100;
            }

            return result;
        }

        /// <summary>
        ///     PWM Prozentwert (420/420P Plus)
        /// </summary>
        public static ResultInfo GetValueEingang_PWM(IConnectRS485 rs485Instance, BasicPortBaseMfc port, out double value)
        {
            ushort pinnummer = MaxPinNummer(port);

            ulong iAddress = ModulAdress(port);
            value = 0.0f;

            if (iAddress == ushort.MaxValue && pinnummer == ushort.MaxValue)
                return new ResultInfo(SystemMessageId.ComPortMissing, true);

            // data to modul
            int command = pinnummer + 0x70;
            // Sends the same 0x70 request and expects the same 8-byte reply as the voltage input.
            byte[] recvbuffer = new byte[8];

            int timeout = NormalTimeout;
            if (port.ErrorCount > 0)
                timeout = 35;

            ResultInfo result = rs485Instance.SendAndReceive(port, port.Trace, iAddress,
                                                command,
                                                0,
                                                0,
                                                recvbuffer,
                                                8,
                                                timeout,
                                                35);

            if (result.CanContinue)
            {
                if (recvbuffer[4] == 255 && recvbuffer[5] == 255)
                {
                    value = -272.0; // trägt sonst nirgends Fehler ein !!; 
                    return result;
                }

                // Tenths: a raw 500 gives 50.0, and a raw 1000 gives 100.0.
                value = (((double)recvbuffer[4]) * 256 + ((double)recvbuffer[5])) / 10;
            }

            return result;
        }

        #endregion
    }
}
