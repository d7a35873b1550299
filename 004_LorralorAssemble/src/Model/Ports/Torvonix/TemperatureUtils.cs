/*
 * Answers fixed lookup questions about temperature inputs: whether a port ConfigType counts as a
 * temperature sensor, whether a module type belongs to a fixed set of RTD modules, and which
 * ConfigType values a module type offers for temperature input. The methods share no state and can
 * be called in any order. Each result depends only on its argument.
 */
using System.Collections.Generic;
using Lorralor.Assemble.Model;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Torvonix;
using Lorralor.Assemble.Model.Modules;

namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    /// <summary>
    /// Utils im Zusammenhang mit Temperatursensorik / ConfigTyp.
    /// </summary>
    public static class TemperatureUtils
    {
        #region methods
        /// <summary>
        /// Ermittelt, ob der ConfigType eines Ports als Temperatursensor konfiguriert ist.
        /// </summary>
        /// <param name="configType">ConfigType des Ports</param>
        /// <returns>
        /// <c>true</c> wenn als Temperatursensor konfiguriert.
        /// <c>false</c> sonst.
        /// </returns>
        public static bool IsTemperatureSensor(byte configType)
        {
            // A value counts as a sensor when it equals the PT1000 or KTY10 type or is above 7. So
            // every value from 50 to 59, which TemperaturePortMfc.SetTypeProperties routes to its
            // temperature settings, returns true.
            return configType == (byte)TemperaturePortType.PT1000 ||
                   configType == (byte)TemperaturePortType.KTY10 ||
                   configType > 7; //erweiterte Sensortypen
        }

        /// <summary>
        /// Bestimmt, ob ein Modultyp ein Phoenix-RTD Modul (AXL FxRTDxx bzw IBIL TEMPx) ist.
        /// </summary>
        /// <param name="modulType">-</param>
        /// <returns>
        /// <c>true</c> wenn RTD-Modul.
        /// <c>false</c> wenn kein RTD-Modul.</returns>
        public static bool IsPhoenixRTD(ModulTypes modulType)
        {
            // The seven listed module types return true. Any other value, including an undefined
            // enum value, falls through to false.
            switch (modulType)
            {
                case ModulTypes.PhoenixAXLSERTD4PT1000:
                case ModulTypes.PhoenixAXLSERTD4PT100:
                case ModulTypes.PhoenixAXLFRTD81F:
                case ModulTypes.PhoenixAXLFRTD41H:
                case ModulTypes.PhoenixIBILTEMP2:
                case ModulTypes.PhoenixIBILTEMP4:
                case ModulTypes.PhoenixIBILTEMP8:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Liefert eine Collection der verfügbaren PortTypes (ConfigType-Werte), welche für
        /// Temperature-Eingabe unterstützt werden
        /// </summary>
        /// <param name="modulType">-</param>
        public static IList<byte> GetTemperaturePortTypes(ModulTypes modulType)
        {
            // Module types without a case keep this empty array, so the caller gets an empty list
            // rather than null and can test Count == 0. Each call builds a fresh array.
            byte[] lst = new byte[] { };
            switch (modulType)
            {
                case ModulTypes.Oblerio4AIRTD:
                case ModulTypes.Oblerio8AIRTD:
                    // The entries are not sorted and keep the order written here. Any caller that
                    // lists them as choices sees this order.
                    lst = new byte[] { 2, 56, 55, 53, 58, 57, 59, 51, 54, 52, 50 };
                    break;
                case ModulTypes.TorvonixPID:
                case ModulTypes.TorvonixTemperature:
                case ModulTypes.TorvonixSerieMix:
                case ModulTypes.TorvonixSerieTemperatur:
                case ModulTypes.TorvonixSerieAnalog:
                case ModulTypes.MECIOE:
                case ModulTypes.MECIO:
                    lst = new byte[] { 2, 1 };
                    break;
                case ModulTypes.Beckhoff1RTD:
                case ModulTypes.Beckhoff2RTD:
                case ModulTypes.Beckhoff4RTD:
                case ModulTypes.Beckhoff8RTD:
                    lst = new byte[] { 2 };
                    break;
                case ModulTypes.Eap2020E16XI:
                case ModulTypes.Eap2020E8XI4AO:
                case ModulTypes.Eap2020E4DI4XI2AO2DO:
                case ModulTypes.Eap2020E16NPTC:
                case ModulTypes.Eap2020E8XI4AO_H:
                case ModulTypes.Eap2020E4DI4XI2AO2DO_H:
                    lst = new byte[] { 2, 56, 52, 53 };
                    break;
                // These two types also return true from IsPhoenixRTD. The two Phoenix SE types
                // below each offer only one value.
                case ModulTypes.PhoenixAXLFRTD81F:
                case ModulTypes.PhoenixAXLFRTD41H:
                    lst = new byte[] { 2, 1, 56, 50, 52, 51, 57, 58 };
                    break;
                case ModulTypes.PhoenixAXLSERTD4PT1000:
                    lst = new byte[] { 2 };
                    break;
                case ModulTypes.PhoenixAXLSERTD4PT100:
                    lst = new byte[] { 56 };
                    break;
                case ModulTypes.PhoenixIBILTEMP2:
                case ModulTypes.PhoenixIBILTEMP4:
                case ModulTypes.PhoenixIBILTEMP8:
                    lst = new byte[] { 2 };
                    break;

                default:
                    break;
            }
            // The array is returned as IList<byte> and has a fixed size, so Add or Remove on the
            // result throws NotSupportedException. Writing an element changes only this call's
            // array.
            return lst;
        }
        #endregion
    }
}
