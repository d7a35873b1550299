/*
 * Wraps one connector so that, while active, its port carries two extra connectors: a binary
 * switch (id 20) and a constant-value connector (id 21) with the wrapped connector's value type
 * and limits. The owner forwards value changes through ConnectorValueChanged. While manual-mode
 * status is off, each new constant value is copied into the wrapped connector. Moving the switch
 * off its minimum turns status on and stops that copying. Activation makes the wrapped connector a
 * non-input and deactivation restores it, while Dispose deactivates and then releases both extra
 * connectors.
 */
using System;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports
{
    /// <summary>
    /// ManualMode host
    /// </summary>
    public class ManualModeMfc : IDisposable
    {
        private PortConnector current;
        public PortConnector ManualMode;
        private PortConnector constValue;
        private PortBaseMfc port;
        private bool isActive = false;
        /// <summary>
        /// 创建手动模式
        /// </summary>
        /// <param name="pcCurrent"></param>
        public ManualModeMfc(PortConnector pcCurrent)
        {
            port = pcCurrent.Port;
            current = pcCurrent;
            // The switch has fixed limits and is not sent to flash; its Min value means manual
            // mode off, and any other value means on, as read in ConnectorValueChanged.
            ManualMode = new PortConnector(port, 20, (false), (true), PortConnectorValueTypes.OutputForceBinary) { CanChangeLimits = false, Send2Flash = false };

            constValue = new PortConnector(port, 21, true, false, pcCurrent.ValueType);
            // Copying pcCurrent's value type and limits means values passed between constValue and
            // current share one type and range.
            constValue.SetValueTypeAndLimitsLike(pcCurrent);

        }
        private bool manualModeStatus = false;
        /// <summary>
        /// 手动模式状态
        /// </summary>
        public bool ManualModeStatus
        {
            get { return manualModeStatus; }
        }
        private void UpdateManualModeStatus(bool c)
        {
            manualModeStatus = c;
        }

        /// <summary>
        /// 是否有任意连线连接
        /// </summary>
        public bool IsConnected
        {
            // True when either hidden connector is wired or the wrapped connector has at least one
            // sink connection.
            get { return ManualMode.IsConnected || constValue.IsConnected || current.SinkConnectionsCount > 0; }
        }

        /// <summary>
        /// 引脚激活控制
        /// </summary>
        public bool IsActive
        {
            get { return isActive; }
            // Activate and Deactivate each check isActive first, so assigning the value the
            // property already has does nothing.
            set
            {
                if (value)
                {
                    Activate();
                }
                else
                {
                    Deactivate();
                }
            }
        }


        #region 创建 包含两个隐藏引脚ManualMode与ConstValue,手动模式下为参数输入值

        void Activate()
        {
            try
            {
                if (!isActive)
                {
                    // The switch is put at its off position before it is added, so a fresh
                    // activation shows manual mode as off.
                    ManualMode.Value = ManualMode.Min;
                    // While the hidden connectors are present, the wrapped connector stops being
                    // an input.
                    current.IsInput = false;
                    port.ConnectorList.Add(ManualMode);
                    port.ConnectorList.Add(constValue);
                    isActive = true;
                }
            }
            catch (Exception e)
            {
                // Errors are reported through MsgMfc rather than thrown; isActive is set last, so
                // any failure before that leaves it false.
                MsgMfc.SendExceptionMessage(port, "A64B77E3-6E6C-4117-91E6-6555BF6B3C47", e);
            }
        }

        #endregion

        #region 关闭 移除手动模式引脚,手动模式下为参数输入值
        /// <summary>
        /// 资源释放
        /// </summary>
        public void Dispose()
        {
            if ((!(port == null)))
            {
                // Deactivate runs first so both connectors leave ConnectorList before they are
                // released; nulling port makes a second Dispose call skip this block.
                Deactivate();
                this.port.DisposeConnector(ref constValue);
                this.port.DisposeConnector(ref this.ManualMode);
                port = null;
            }
            if ((!(current == null)))
            {
                current = null;
            }
        }

        void Deactivate()
        {
            try
            {
                if (isActive)
                {
                    port.ConnectorList.Remove(this.ManualMode);
                    port.ConnectorList.Remove(constValue);
                    current.IsInput = true;
                    isActive = false;
                }
            }
            catch (Exception e)
            {
                MsgMfc.SendExceptionMessage(port, "89C69AA7-0CF8-4BAC-AF29-FC8D22F63F40", e);
            }
        }

        #endregion


        /// <summary>
        /// 值改变外部触发
        /// </summary>
        /// <param name="connector"></param>
        public void ConnectorValueChanged(PortConnector connector)
        {
            try
            {
                // Changes on current are ignored, so the writes this class makes to current are
                // not handled again here.
                if ((!isActive || connector == current))
                {
                    return;
                }
                if (connector == constValue)
                {
                    // Only while status is off does the constant value pass into current; while it
                    // is on, current keeps whatever it was given.
                    if (!ManualModeStatus)
                    {
                        current.Value = constValue.Value;
                    }
                    return;
                }
                if (connector == this.ManualMode)
                {
                    if (ManualMode.Value.HasValue)
                    {
                        // For example, if Min is 0 and Max is 1, a value of 1 turns status on and
                        // 0 turns it off.
                        bool selected = (ManualMode.Value.Value != ManualMode.Min);
                        SetManualModeStatus(selected);
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                MsgMfc.SendCVCException(connector, e);
            }
        }

        /// <summary>
        /// 设置手动模式状态
        /// </summary>
        /// <param name="value"></param>
        public void SetManualModeStatus(bool value)
        {
            // Each branch acts only on a real change; if moving the switch comes back through
            // ConnectorValueChanged, the status already matches and nothing more happens.
            if (value)
            {
                if (!ManualModeStatus)
                {
                    UpdateManualModeStatus(true);
                    this.ManualMode.Value = this.ManualMode.Max;
                }
            }
            else
            {
                if (ManualModeStatus)
                {
                    UpdateManualModeStatus(false);
                    // When manual mode ends, current is reset to the constant value before the
                    // switch goes back to Min.
                    current.Value = constValue.Value;
                    this.ManualMode.Value = this.ManualMode.Min;
                }
            }
        }
    }
}
