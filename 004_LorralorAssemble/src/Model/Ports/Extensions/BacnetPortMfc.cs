using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// BACnet Port: je Objekt der Config ein Connector (32 + Index), gelesen und geschrieben über den BacnetComPort des Moduls.
    /// </summary>
    public class BacnetPortMfc : ConfigPortBaseMfc<BacnetPortConfig>
    {
        #region Constructor / Init
        public BacnetPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Bacnet)
        {
        }
        #endregion

        public BacnetPortConfig Config { get { return _config; } }

        #region Port Values
        /// <summary>
        /// Gelesen werden die Objekte, die nicht geschrieben werden.
        /// </summary>
        protected override bool IsRead(int n)
        {
            return n < _config.Items.Length && !_config.Items[n].IsOutput;
        }
        #endregion

        #region Multi Ports
        protected override PortConnector CreateMultiConnector(int n)
        {
            BacnetPortConfigItem item = _config.Items[n];
            return CreateMultiConnector(n, item.IsOutput, !item.IsOutput, item.IsBoolean, item.Min, item.Max, item.DecimalPlaces);
        }
        #endregion
    }
}
