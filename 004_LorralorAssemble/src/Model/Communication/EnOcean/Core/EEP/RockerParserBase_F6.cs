/*
 * Decodes rocker-switch telegram bytes into button port values for RPS parsers. The constructor
 * sorts the bound connectors into eight button slots and the energy-bow, simultaneous-count and
 * ButtonUps ports. ParseRockerPacket stores the data byte, clears the per-button flags, calls the
 * subclass's ParseDeviceType, and then writes the flags to the ports. Subclasses fill the flags
 * from dataByte, for example through ParseButtonsStyle1or2 and SetButton. dataByte and the flags
 * therefore hold meaning only while a ParseRockerPacket call is running.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
  #region RockerParserBase_F6

  /// <summary>
  /// Base for rocker switch parsers: each telegram clears all button flags, lets the subclass
  /// decode them, then, when the subclass sets setButtons, writes every bound button port, so a
  /// port not pressed in this telegram returns to Min.
  /// </summary>
  public abstract class RockerParserBase_F6 : RadioPacketRPSParser_F6
  {
    #region common

    /// <summary>
    /// Data byte of the telegram being parsed; ParseRockerPacket sets it before it calls
    /// ParseDeviceType, which is where the subclass reads it.
    /// </summary>
    protected byte dataByte;

    protected PortConnector energyBow;
    protected PortConnector buttonAI;
    protected PortConnector buttonAO;
    protected PortConnector buttonBI;
    protected PortConnector buttonBO;
    protected PortConnector buttonCI;
    protected PortConnector buttonCO;
    protected PortConnector buttonDI;
    protected PortConnector buttonDO;
    protected PortConnector simultan;
    protected PortConnector buttonUpIsI;

    /// <summary>
    /// Pressed flags for the current telegram. ParseRockerPacket resets all of them before each
    /// decode, so a flag is true only if this telegram set it.
    /// </summary>
    protected bool bAI;
    protected bool bAO;
    protected bool bBI;
    protected bool bBO;
    protected bool bCI;
    protected bool bCO;
    protected bool bDI;
    protected bool bDO;

    /// <summary>
    /// Number of buttons pressed together, published unchanged to the simultan port.
    /// </summary>
    protected int simButtons;
    /// <summary>
    /// ParseRockerPacket does not clear this flag, so a subclass that never assigns it leaves the
    /// previous state on the energy-bow port.
    /// </summary>
    protected bool energyBowState;
    protected bool setButtons;

    protected RockerParserBase_F6(FunctionTypes functionType, PortConnector energyBow, PortConnector[] multiOutputs)
      : base(functionType)
    {
      this.energyBow = energyBow;
      InitializeButtons(multiOutputs);
    }

    /// <summary>
    /// Each connector must be an EnoceanPortConnector, or the cast throws. Button suffixes 0 to 7
    /// map in order to AI, AO, BI, BO, CI, CO, DI, DO; other suffixes and types are ignored, and
    /// with a duplicate suffix the later connector wins.
    /// </summary>
    private void InitializeButtons(PortConnector[] connectors)
    {
      for (int i = 0; i < connectors.Length; i++)
      {
        EnoceanPortConnector connector = (EnoceanPortConnector)connectors[i];
        switch (connector.EnoceanType)
        {
          case EnoceanPortConnectorTypes.Button:
            {
              switch (connector.EnoceanSuffix)
              {
                case 0:
                  buttonAI = connector;
                  break;
                case 1:
                  buttonAO = connector;
                  break;
                case 2:
                  buttonBI = connector;
                  break;
                case 3:
                  buttonBO = connector;
                  break;
                case 4:
                  buttonCI = connector;
                  break;
                case 5:
                  buttonCO = connector;
                  break;
                case 6:
                  buttonDI = connector;
                  break;
                case 7:
                  buttonDO = connector;
                  break;
              }
              break;
            }
          case EnoceanPortConnectorTypes.ButtonUps:
            {
              buttonUpIsI = connector;
              break;
            }
          case EnoceanPortConnectorTypes.Simultan:
            {
              simultan = connector;
              break;
            }
        }
      }
    }

    /// <summary>
    /// Always returns null, so rocker telegrams produce no answer packet.
    /// </summary>
    protected AnswerPacket ParseRockerPacket(IParseData0 radioPacket)
    {
      dataByte = radioPacket.Db0;
      bAI = false;
      bAO = false;
      bBI = false;
      bBO = false;
      bCI = false;
      bCO = false;
      bDI = false;
      bDO = false;
      simButtons = 0;
      setButtons = false;
      // The subclass decides here whether button ports are written at all, by setting setButtons.
      ParseDeviceType(radioPacket.NuState);
      if (setButtons)
      {
      if (buttonAI != null) { buttonAI.Value = bAI ? buttonAI.Max : buttonAI.Min; }
      if (buttonAO != null) { buttonAO.Value = bAO ? buttonAO.Max : buttonAO.Min; }
      if (buttonBI != null) { buttonBI.Value = bBI ? buttonBI.Max : buttonBI.Min; }
      if (buttonBO != null) { buttonBO.Value = bBO ? buttonBO.Max : buttonBO.Min; }
      if (buttonCI != null) { buttonCI.Value = bCI ? buttonCI.Max : buttonCI.Min; }
      if (buttonCO != null) { buttonCO.Value = bCO ? buttonCO.Max : buttonCO.Min; }
      if (buttonDI != null) { buttonDI.Value = bDI ? buttonDI.Max : buttonDI.Min; }
      if (buttonDO != null) { buttonDO.Value = bDO ? buttonDO.Max : buttonDO.Min; }
      }
      // Unlike the button ports, the energy-bow and simultan ports are written on every telegram,
      // whatever setButtons holds.
      if (energyBow != null)
      {
        if (energyBowState)
          energyBow.Value = energyBow.Max;
        else
          energyBow.Value = energyBow.Min;
      }
      if (simultan != null) { simultan.Value = (double)simButtons; }

      return null;

    }

    protected abstract void ParseDeviceType(bool nuState);

    /// <summary>
    /// Example with dataByte 0x31 and nuState true: bits 7..5 give 1, which is AO; bit 4 sets the
    /// energy bow; bit 0 is set, so bits 3..1 give 0, which is AI. simButtons ends at 2.
    /// </summary>
    protected void ParseButtonsStyle1or2(bool nuState)
    {
      // Bit 4 is the energy bow (pressed = 1).
      energyBowState = (dataByte & 0x10) == 0x10;

      // Without nuState, no button flag is set, so every bound button port returns to Min, and
      // only the three top bits are published as the simultaneous count.
      if (!nuState)
      {
        setButtons = true;
        simButtons = ((dataByte & 0xE0) >> 5);
        return;
      }
      setButtons = true;
      simButtons = 1;
      ButtonStates buttonState1 = (ButtonStates)(byte)((dataByte & 0xE0) >> 5);
      SetButton(buttonState1);
      // A second action is read only when bit 0 reports one; otherwise simButtons stays at 1.
      if (Bits.IsBitSet(dataByte, 0))
      {
        simButtons++;
        ButtonStates buttonState2 = (ButtonStates)(byte)((dataByte & 0xE) >> 1);
        SetButton(buttonState2);
      }
    }

    /// <summary>
    /// Acts on the ports directly rather than through the flags. Whichever of button1 or button2 is
    /// at Max is released, with button1 checked first. When neither is at Max, button2 is set to
    /// Max.
    /// </summary>
    protected void ToggleButtons(PortConnector button1, PortConnector button2)
    {
      if ((button1.Value.HasValue && button1.Value.Value == button1.Max))
      {
        button1.Value = button1.Min;

        return;
      }
      if ((button2.Value.HasValue && button2.Value.Value == button2.Max))
      {
        button2.Value = button2.Min;

        return;
      }
      button2.Value = button2.Max;
    }

    /// <summary>
    /// Values outside 0 to 7 match no case and set nothing.
    /// </summary>
    protected void SetButton(ButtonStates buttonState1)
    {
      switch (buttonState1)
      {
        case ButtonStates.AI: bAI = true; break;
        case ButtonStates.AO: bAO = true; break;
        case ButtonStates.BI: bBI = true; break;
        case ButtonStates.BO: bBO = true; break;
        case ButtonStates.CI: bCI = true; break;
        case ButtonStates.CO: bCO = true; break;
        case ButtonStates.DI: bDI = true; break;
        case ButtonStates.DO: bDO = true; break;
      }
    }

    protected enum ButtonStates : byte
    {
      AI = 0,
      AO = 1,
      BI = 2,
      BO = 3,
      CI = 4,
      CO = 5,
      DI = 6,
      DO = 7
    }

    #endregion      //common

    #region ToString

    public override string ToString()
    {
      return "Rocker [AI:" + TOS(buttonAI) + " AO:" + TOS(buttonAO) +
          " BI:" + TOS(buttonBI) + " BO:" + TOS(buttonBO) +
          " CI:" + TOS(buttonCI) + " CO:" + TOS(buttonCO) +
          " DI:" + TOS(buttonDI) + " DO:" + TOS(buttonDO) +
          " SB:" + TOS(simultan);
    }

    /// <summary>
    /// Gives "-" for an unbound port, "1" only when the value equals Max, and "0" otherwise,
    /// including when the port has no value.
    /// </summary>
    private static string TOS(PortConnector connector)
    {
      if (connector == null) { return "-"; }
      if (!connector.Value.HasValue) { return "0"; }
      if (connector.Value == connector.Max) { return "1"; }
      return "0";
    }

    #endregion      //ToString
  }
  #endregion
}
