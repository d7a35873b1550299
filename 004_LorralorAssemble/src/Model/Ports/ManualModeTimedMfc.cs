/*
 * Gives a timer block one hidden binary switch connector on the port of the timer's Current
 * connector and mirrors its state into the timer's ManualMode flag. The constructor takes the
 * timer's Current and Input connectors. Activation turns manual mode off and adds the switch to
 * the port's ConnectorList, and deactivation removes it. The owner forwards value changes through
 * ConnectorValueChanged. A switch value other than Min puts the timer into manual mode, and
 * returning to Min takes it out and copies Input's value into Current.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports
{
    /// <summary>
    /// ManualMode host
    /// </summary>
    public class ManualModeTimedMfc : IDisposable
    {
        private PortConnector current;
        public PortConnector ManualMode;
        private PortConnector input;
        private TimerBaseMfc timer;
        private PortBaseMfc port;
        private bool isActive = false;
        /// <summary>
        /// 创建手动模式
        /// </summary>
        /// <param name="timerBaseMfc"></param>
        public ManualModeTimedMfc(TimerBaseMfc timerBaseMfc)
        {
            timer = timerBaseMfc;
            current = timer.Current;
            port = current.Port;
            // The switch has fixed limits and is not sent to flash; Min means off.
            ManualMode = new PortConnector(port, 20, false, true, PortConnectorValueTypes.OutputForceBinary) { CanChangeLimits = false, Send2Flash = false };
            input = timer.Input;
        }
        private bool manualModeSwitch = false;
        /// <summary>
        /// 手动模式状态
        /// </summary>
        public bool ManualModeSwitch
        {
            get { return manualModeSwitch; }
        }
        private void UpdateManualModeSwitch(bool c)
        {
            manualModeSwitch = c;
        }

        /// <summary>
        /// 是否有任意连线连接
        /// </summary>
        public bool IsConnected
        {
            // Only the hidden switch is checked here; the timer's Current and Input connections
            // are not considered.
            get { return ManualMode.IsConnected; }
        }

        /// <summary>
        /// 引脚激活控制
        /// </summary>
        public bool IsActive
        {
            get { return isActive; }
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


        #region 创建 包含隐藏引脚ManualMode

        void Activate()
        {
            try
            {
                if (!isActive)
                {
                    // If the switch was on, this also copies input into current and clears
                    // timer.ManualMode, so a reactivated block starts outside manual mode.
                    SetManualModeSwitch(false);
                    ManualMode.Value = ManualMode.Min;
                    port.ConnectorList.Add(ManualMode);
                    isActive = true;
                }
            }
            catch (Exception e)
            {
                // Errors are reported, not thrown; isActive is set last, so any failure before it
                // leaves the block inactive.
                MsgMfc.SendExceptionMessage(port, "A64B77E3-6E6C-4117-91E6-6555BF6B3C47", e);
            }
        }

        #endregion

        #region 关闭 移除手动模式引脚
        /// <summary>
        /// 资源释放
        /// </summary>
        public void Dispose()
        {
            if ((!(port == null)))
            {
                // Nulling port afterwards makes a second Dispose call skip this block.
                Deactivate();
                port.DisposeConnector(ref ManualMode);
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
                    // Removing the switch leaves manualModeSwitch and timer.ManualMode as they
                    // were until the next Activate resets them.
                    port.ConnectorList.Remove(ManualMode);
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
                // Changes when inactive and changes on current are ignored; only the switch is
                // handled.
                if ((!isActive || connector == current))
                {
                    return;
                }
                if (connector == ManualMode)
                {
                    if (ManualMode.Value.HasValue)
                    {
                        // For example, if Min is 0 and Max is 1, a value of 1 turns manual mode on
                        // and 0 turns it off.
                        bool selected = (ManualMode.Value.Value != ManualMode.Min);
                        SetManualModeSwitch(selected);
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
        public void SetManualModeSwitch(bool value)
        {
            // Each branch acts only when the flag actually changes, so repeated calls with the
            // same value do nothing.
            if (value)
            {
                if (!ManualModeSwitch)
                {
                    UpdateManualModeSwitch(true);
                    ManualMode.Value = ManualMode.Max;
                    timer.ManualMode = true;
                }
            }
            else
            {
                if (ManualModeSwitch)
                {
                    UpdateManualModeSwitch(false);
                    // When leaving manual mode, current is resynced to input before the switch
                    // returns to Min and the timer is released.
                    current.Value = input.Value;
                    ManualMode.Value = ManualMode.Min;
                    timer.ManualMode = false;
                }
            }
        }
    }
}
