/*
 * Finds the schema's KNX modules, keeps them in a list, and initializes and connects each one's
 * port. It can later disconnect them or switch their tracing as a group. Initialize must run
 * before Disconnect or setting Trace, because both walk the Modules list it creates.
 */
using Lorralor.Assemble.Model;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using System.Net.Sockets;
namespace Lorralor.Assemble.Model.Communication.KNX
{
    public class KNXConnector
    {
        public AnyModulMfcList Modules;
        public IComPortMfc ComPort;
        public KNXConnector() { }
        public KNXConnector(IComPortMfc comPort)
        {
            this.ComPort = comPort;
        }
        public ResultInfo Initialize(SchemaMfc schema)
        {
            LogMfc.Debug("Search for KNX-Module ...");
            // A new list is built on each call, so calling Initialize again replaces the earlier
            // set instead of adding to it.
            this.Modules = new AnyModulMfcList(schema);
            int cnt = schema.ModulesMfc.Count;
            for (int i = 0; i < cnt; i++)
            {
                AnyModulMfc modul = schema.ModulesMfc.Values[i];
                // Each matching module's port is initialized with the schema before Connect is
                // given the module's connection object.
                if (IsKNXModul(modul))
                {
                    Modules.Add(modul);
                    modul.ComPort.Initialize(schema);
                    modul.ComPort.Connect(modul.ConnectionObject);
                }
            }
            LogMfc.Debug("KNX-Search finished.");
            return ResultInfo.OK;
        }
        public ResultInfo Disconnect()
        {
            foreach (AnyModulMfc modul in Modules.Values)
            {
                modul.ComPort.Disconnect();
            }
            return ResultInfo.OK;
        }
        private bool trace;
        public bool Trace
        {
            get
            {
                return trace;
            }
            set
            {
                // The getter returns this stored flag, and the loop below also pushes it to the
                // port of each listed KNX module.
                this.trace = value;
                int cnt = this.Modules.Count;
                for (int i = 0; i < cnt; i++)
                {
                    if (IsKNXModul(this.Modules.Values[i]))
                    {
                        this.Modules.Values[i].ComPort.Trace = value;
                    }
                }
            }
        }
        public static bool IsKNXModul(AnyModulMfc modul)
        {
            // True only for ModulType 0x5C, 0x5D or 0x5E, so any other code is excluded.
            if (modul.ModulType == 0x5C || modul.ModulType == 0x5D || modul.ModulType == 0x5E)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
