using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// SNMP Port: je Variable der Config ein Connector (32 + Index), gelesen und geschrieben über den SnmpComPort des Moduls.
    /// </summary>
    public class SnmpPortMfc : ConfigPortBaseMfc<SnmpPortConfig>
    {
        #region Constructor / Init
        public SnmpPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Snmp)
        {
        }
        #endregion

        public SnmpPortConfig Config { get { return _config; } }

        #region Port Values
        /// <summary>
        /// Gelesen werden die Variablen mit IsOutput.
        /// </summary>
        protected override bool IsRead(int n)
        {
            return n < _config.Items.Length && _config.Items[n].IsOutput;
        }
        #endregion

        #region Multi Ports
        protected override PortConnector CreateMultiConnector(int n)
        {
            SnmpPortConfigItem item = _config.Items[n];
            return CreateMultiConnector(n, item.IsInput, item.IsOutput, item.IsBoolean, item.Min, item.Max, item.DecimalPlaces);
        }
        #endregion
    }
}
