/*
 * Exposes the status, counters, battery values and per-line and per-group flags of a DundH port as
 * PortConnector objects, each registered in ConnectorList under a fixed byte ID from the
 * Connectors enum. Init, shared by all four constructors, builds these connectors through two
 * helpers: boolean ones start at 0, and numeric ones get locked limits whose maxima match the flag
 * and value enums declared further down. GetPortValue pulls the values from the module's ComPort.
 * Setting Refresh to its maximum makes ConnectorValueChanged run such a read at once. Reads and
 * value changes take the port lock first and then the module connection lock. Serialization puts a
 * one-byte version ahead of the base port data.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Serializer;
using static Lorralor.Assemble.Model.Connect.PortConnectorValuePresets;
namespace Lorralor.Assemble.Model.Ports.Extensions
{
  /// <summary>
  /// One port object owns every connector listed below, and all of them are created in Init and
  /// released in Dispose.
  /// </summary>
  public class DundHPortMfc : BasicPortBaseMfc, ITimedGetValue, ISerializeMfc, IDisposable
  {
    /// <summary>
    /// Boolean trigger: setting it to its Max starts an immediate read, and it is put back to Min
    /// at the next change of any other connector.
    /// </summary>
    public PortConnector Refresh;
    public PortConnector StatusZentraleOk;
    public PortConnector StatusServiceTimerOn;
    public PortConnector StatusServiceTimer;
    public PortConnector StatusServiceNotwendig;
    public PortConnector AlarmTemperatur;
    public PortConnector StoerungErdschluss;
    public PortConnector StoerungNetzausfall;
    public PortConnector ErrorController;
    public PortConnector DILZentrale;
    public PortConnector ZaehlerStoerung;
    public PortConnector ZaehlerAlarmL1;
    public PortConnector ZaehlerAlarmL2;
    public PortConnector ZaehlerGruppe1;
    public PortConnector ZaehlerGruppe2;
    public PortConnector ZaehlerGruppe3;
    public PortConnector AkkuSpannung;
    public PortConnector AkkuSpannungLeerlauf;
    public PortConnector AkkuStatus;
    public PortConnector L1Alarm;
    public PortConnector L1AlarmRM;
    public PortConnector L1AlarmRT;
    public PortConnector L1AlarmBUS;
    public PortConnector L1AlarmSchluss;
    public PortConnector L1AlarmBruch;
    public PortConnector L1StoerungRMLeitungsbruch;
    public PortConnector L1StoerungRMKurzschluss;
    public PortConnector L1StoerungRTLeitungsbruch;
    public PortConnector L1StoerungRTKurzschluss;
    public PortConnector L1StatusRTZUTaste;
    public PortConnector L1StatusAbgeschaltet;
    public PortConnector L1StatusReset;
    public PortConnector L1StatusOk;
    public PortConnector L1DIL;
    public PortConnector L2Alarm;
    public PortConnector L2AlarmRM;
    public PortConnector L2AlarmRT;
    public PortConnector L2AlarmBUS;
    public PortConnector L2AlarmSchluss;
    public PortConnector L2AlarmBruch;
    public PortConnector L2StoerungRMLeitungsbruch;
    public PortConnector L2StoerungRMKurzschluss;
    public PortConnector L2StoerungRTLeitungsbruch;
    public PortConnector L2StoerungRTKurzschluss;
    public PortConnector L2StatusRTZUTaste;
    public PortConnector L2StatusAbgeschaltet;
    public PortConnector L2StatusReset;
    public PortConnector L2StatusOk;
    public PortConnector L2DIL;
    public PortConnector G1AlarmWireFault;
    public PortConnector G1StatusLaufrichtung;
    public PortConnector G1StatusLTLaufrichtung;
    public PortConnector G1DIL;
    public PortConnector G2AlarmWireFault;
    public PortConnector G2StatusLaufrichtung;
    public PortConnector G2StatusLTLaufrichtung;
    public PortConnector G2DIL;
    public PortConnector G3AlarmWireFault;
    public PortConnector G3StatusLaufrichtung;
    public PortConnector G3StatusLTLaufrichtung;
    public PortConnector G3DIL;
    public PortConnector G3Alarm;
    public PortConnector Linie1Active;
    public PortConnector Linie2Active;
    public PortConnector Group1Active;
    public PortConnector Group2Active;
    public PortConnector Group3Active;
    public bool Selector0Asked = false;
    /// <summary>
    /// True from a Refresh-triggered read until the next change of another connector, which is when
    /// Refresh is reset to Min.
    /// </summary>
    bool refreshRequested;
    /// <summary>
    /// Version byte written by Serialize; DeSerialize accepts only serializeversion, so the two
    /// must keep the same value (currently 1).
    /// </summary>
    byte serializeId = 1;
    /// <summary>
    /// The four constructors attach the port either to a module or to a function block, with
    /// PortTypes.DundH as the default type; each ends in Init, so every connector exists before the
    /// object is used.
    /// </summary>
    public DundHPortMfc(AnyModulMfc parent, ushort iMAddress, PortTypes portType)
      : base(parent, iMAddress, portType)
    {
      Init();
    }
    public DundHPortMfc(AnyModulMfc parent, ushort iMAddress)
      : base(parent, iMAddress, PortTypes.DundH)
    {
      Init();
    }
    public DundHPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
      : base(fb, iFBAddress, PortTypes.DundH)
    {
      Init();
    }
    public DundHPortMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
      : base(fb, iFBAddress, portType)
    {
      Init();
    }
    void Init()
    {
      GetValueInterval = 1;
      CanChangeConfig = true;
      ConfigType = 1;
      // Current is built with the boolean helper, so it reads 0 until GetPortValue sets it to Min
      // or Max.
      Current = GetNewPortConnector((byte)Connectors.Current);
      // Refresh is built directly rather than through the helper because its second flag is false,
      // unlike the status connectors; it still starts at Min, has locked limits and is not sent to
      // flash.
      Refresh = new PortConnector(this, (byte)Connectors.Refresh, false, false, PortConnectorValueTypes.Boolean);
      Refresh.CanChangeLimits = false;
      Refresh.Value = Refresh.Min;
      Refresh.CanSend2Flash = false;
      ConnectorList.Add(Refresh);

      StatusZentraleOk = GetNewPortConnector((byte)Connectors.StatusZentraleOk);
      StatusServiceTimerOn = GetNewPortConnector((byte)Connectors.StatusServiceTimerOn);

      // The numeric helper takes min, max and decimal places, so StatusServiceTimer accepts 0 to
      // 1000 with no decimals.
      StatusServiceTimer = GetNewPortConnector((byte)Connectors.StatusServiceTimer, 0, 1000, 0);
      StatusServiceNotwendig = GetNewPortConnector((byte)Connectors.StatusServiceNotwendig);
      AlarmTemperatur = GetNewPortConnector((byte)Connectors.AlarmTemperatur);

      StoerungErdschluss = GetNewPortConnector((byte)Connectors.StoerungErdschluss);
      StoerungNetzausfall = GetNewPortConnector((byte)Connectors.StoerungNetzausfall);

      // 511 is the sum of all nine ErrorControllerValues bits (1+2+4+...+256), so any mix of
      // controller errors fits; 127 for DILZentrale likewise covers its seven flags 1 to 64.
      ErrorController = GetNewPortConnector((byte)Connectors.ErrorController, 0, 511, 0);
      DILZentrale = GetNewPortConnector((byte)Connectors.DILZentrale, 0, 127, 0);
      // Counters are whole numbers from 0 to 100000.
      ZaehlerStoerung = GetNewPortConnector((byte)Connectors.ZaehlerStoerung, 0, 100000, 0);
      ZaehlerAlarmL1 = GetNewPortConnector((byte)Connectors.ZaehlerAlarmL1, 0, 100000, 0);
      ZaehlerAlarmL2 = GetNewPortConnector((byte)Connectors.ZaehlerAlarmL2, 0, 100000, 0);
      ZaehlerGruppe1 = GetNewPortConnector((byte)Connectors.ZaehlerGruppe1, 0, 100000, 0);
      ZaehlerGruppe2 = GetNewPortConnector((byte)Connectors.ZaehlerGruppe2, 0, 100000, 0);
      ZaehlerGruppe3 = GetNewPortConnector((byte)Connectors.ZaehlerGruppe3, 0, 100000, 0);

      // Battery voltages range from 0 to 30 with four decimals; AkkuStatus is capped at
      // BelowLimit, the last AkkuStatusValues member, which is 4.
      AkkuSpannung = GetNewPortConnector((byte)Connectors.AkkuSpannung, 0, 30, 4);
      AkkuSpannungLeerlauf = GetNewPortConnector((byte)Connectors.AkkuSpannungLeerlauf, 0, 30, 4);
      AkkuStatus = GetNewPortConnector((byte)Connectors.AkkuStatus, 0, (double)AkkuStatusValues.BelowLimit, 0);

      L1Alarm = GetNewPortConnector((byte)Connectors.L1Alarm);
      L1AlarmRM = GetNewPortConnector((byte)Connectors.L1AlarmRM);
      L1AlarmRT = GetNewPortConnector((byte)Connectors.L1AlarmRT);
      L1AlarmBUS = GetNewPortConnector((byte)Connectors.L1AlarmBUS);
      L1AlarmSchluss = GetNewPortConnector((byte)Connectors.L1AlarmSchluss);
      L1AlarmBruch = GetNewPortConnector((byte)Connectors.L1AlarmBruch);
      L1StoerungRMLeitungsbruch = GetNewPortConnector((byte)Connectors.L1StoerungRMLeitungsbruch);
      L1StoerungRMKurzschluss = GetNewPortConnector((byte)Connectors.L1StoerungRMKurzschluss);
      L1StoerungRTLeitungsbruch = GetNewPortConnector((byte)Connectors.L1StoerungRTLeitungsbruch);
      L1StoerungRTKurzschluss = GetNewPortConnector((byte)Connectors.L1StoerungRTKurzschluss);
      L1StatusRTZUTaste = GetNewPortConnector((byte)Connectors.L1StatusRTZUTaste);
      L1StatusAbgeschaltet = GetNewPortConnector((byte)Connectors.L1StatusAbgeschaltet);
      L1StatusReset = GetNewPortConnector((byte)Connectors.L1StatusReset);
      L1StatusOk = GetNewPortConnector((byte)Connectors.L1StatusOk);
      // 31 is the sum of all DILL1Values bits (1+2+4+8+16); L2DIL uses the same limit.
      L1DIL = GetNewPortConnector((byte)Connectors.L1DIL, 0, 31, 0);

      L2Alarm = GetNewPortConnector((byte)Connectors.L2Alarm);
      L2AlarmRM = GetNewPortConnector((byte)Connectors.L2AlarmRM);
      L2AlarmRT = GetNewPortConnector((byte)Connectors.L2AlarmRT);
      L2AlarmBUS = GetNewPortConnector((byte)Connectors.L2AlarmBUS);
      L2AlarmSchluss = GetNewPortConnector((byte)Connectors.L2AlarmSchluss);
      L2AlarmBruch = GetNewPortConnector((byte)Connectors.L2AlarmBruch);
      L2StoerungRMLeitungsbruch = GetNewPortConnector((byte)Connectors.L2StoerungRMLeitungsbruch);
      L2StoerungRMKurzschluss = GetNewPortConnector((byte)Connectors.L2StoerungRMKurzschluss);
      L2StoerungRTLeitungsbruch = GetNewPortConnector((byte)Connectors.L2StoerungRTLeitungsbruch);
      L2StoerungRTKurzschluss = GetNewPortConnector((byte)Connectors.L2StoerungRTKurzschluss);
      L2StatusRTZUTaste = GetNewPortConnector((byte)Connectors.L2StatusRTZUTaste);
      L2StatusAbgeschaltet = GetNewPortConnector((byte)Connectors.L2StatusAbgeschaltet);
      L2StatusReset = GetNewPortConnector((byte)Connectors.L2StatusReset);
      L2StatusOk = GetNewPortConnector((byte)Connectors.L2StatusOk);
      L2DIL = GetNewPortConnector((byte)Connectors.L2DIL, 0, 31, 0);

      G1AlarmWireFault = GetNewPortConnector((byte)Connectors.G1AlarmWireFault);
      // Direction connectors run from None (0) to Both (3) in LaufrichtungValues.
      G1StatusLaufrichtung = GetNewPortConnector((byte)Connectors.G1StatusLaufrichtung, 0, (double)LaufrichtungValues.Both, 0);
      G1StatusLTLaufrichtung = GetNewPortConnector((byte)Connectors.G1StatusLTLaufrichtung, 0, (double)LaufrichtungValues.Both, 0);
      // 255 is the sum of all eight DILG1Values bits 1 to 128; G2DIL and G3DIL use the same limit.
      G1DIL = GetNewPortConnector((byte)Connectors.G1DIL, 0, 255, 0);

      G2AlarmWireFault = GetNewPortConnector((byte)Connectors.G2AlarmWireFault);
      G2StatusLaufrichtung = GetNewPortConnector((byte)Connectors.G2StatusLaufrichtung, 0, (double)LaufrichtungValues.Both, 0);
      G2StatusLTLaufrichtung = GetNewPortConnector((byte)Connectors.G2StatusLTLaufrichtung, 0, (double)LaufrichtungValues.Both, 0);
      G2DIL = GetNewPortConnector((byte)Connectors.G2DIL, 0, 255, 0);

      G3AlarmWireFault = GetNewPortConnector((byte)Connectors.G3AlarmWireFault);
      G3StatusLaufrichtung = GetNewPortConnector((byte)Connectors.G3StatusLaufrichtung, 0, (double)LaufrichtungValues.Both, 0);
      G3StatusLTLaufrichtung = GetNewPortConnector((byte)Connectors.G3StatusLTLaufrichtung, 0, (double)LaufrichtungValues.Both, 0);
      G3DIL = GetNewPortConnector((byte)Connectors.G3DIL, 0, 255, 0);
      G3Alarm = GetNewPortConnector((byte)Connectors.G3Alarm);

      Linie1Active = GetNewPortConnector((byte)Connectors.Linie1Active);
      Linie2Active = GetNewPortConnector((byte)Connectors.Linie2Active);
      Group1Active = GetNewPortConnector((byte)Connectors.Group1Active);
      Group2Active = GetNewPortConnector((byte)Connectors.Group2Active);
      Group3Active = GetNewPortConnector((byte)Connectors.Group3Active);

    }
    /// <summary>
    /// Releases each connector created in Init and then the base port; a connector added to Init
    /// must also be listed here.
    /// </summary>
    public override void Dispose()
    {
      DisposeConnector(ref Refresh);
      DisposeConnector(ref StatusZentraleOk);
      DisposeConnector(ref StatusServiceTimerOn);
      DisposeConnector(ref StatusServiceTimer);
      DisposeConnector(ref StatusServiceNotwendig);
      DisposeConnector(ref AlarmTemperatur);


      DisposeConnector(ref StoerungErdschluss);
      DisposeConnector(ref StoerungNetzausfall);
      DisposeConnector(ref ErrorController);
      DisposeConnector(ref DILZentrale);
      DisposeConnector(ref ZaehlerStoerung);
      DisposeConnector(ref ZaehlerAlarmL1);
      DisposeConnector(ref ZaehlerAlarmL2);
      DisposeConnector(ref ZaehlerGruppe1);
      DisposeConnector(ref ZaehlerGruppe2);
      DisposeConnector(ref ZaehlerGruppe3);
      DisposeConnector(ref AkkuSpannung);
      DisposeConnector(ref AkkuSpannungLeerlauf);
      DisposeConnector(ref AkkuStatus);
      DisposeConnector(ref L1Alarm);
      DisposeConnector(ref L1AlarmRM);
      DisposeConnector(ref L1AlarmRT);
      DisposeConnector(ref L1AlarmBUS);
      DisposeConnector(ref L1AlarmSchluss);
      DisposeConnector(ref L1AlarmBruch);
      DisposeConnector(ref L1StoerungRMLeitungsbruch);
      DisposeConnector(ref L1StoerungRMKurzschluss);
      DisposeConnector(ref L1StoerungRTLeitungsbruch);
      DisposeConnector(ref L1StoerungRTKurzschluss);
      DisposeConnector(ref L1StatusRTZUTaste);
      DisposeConnector(ref L1StatusAbgeschaltet);
      DisposeConnector(ref L1StatusReset);
      DisposeConnector(ref L1StatusOk);
      DisposeConnector(ref L1DIL);
      DisposeConnector(ref L2Alarm);
      DisposeConnector(ref L2AlarmRM);
      DisposeConnector(ref L2AlarmRT);
      DisposeConnector(ref L2AlarmBUS);
      DisposeConnector(ref L2AlarmSchluss);
      DisposeConnector(ref L2AlarmBruch);
      DisposeConnector(ref L2StoerungRMLeitungsbruch);
      DisposeConnector(ref L2StoerungRMKurzschluss);
      DisposeConnector(ref L2StoerungRTLeitungsbruch);
      DisposeConnector(ref L2StoerungRTKurzschluss);
      DisposeConnector(ref L2StatusRTZUTaste);
      DisposeConnector(ref L2StatusAbgeschaltet);
      DisposeConnector(ref L2StatusReset);
      DisposeConnector(ref L2StatusOk);
      DisposeConnector(ref L2DIL);
      DisposeConnector(ref G1AlarmWireFault);
      DisposeConnector(ref G1StatusLaufrichtung);
      DisposeConnector(ref G1StatusLTLaufrichtung);
      DisposeConnector(ref G1DIL);
      DisposeConnector(ref G2AlarmWireFault);
      DisposeConnector(ref G2StatusLaufrichtung);
      DisposeConnector(ref G2StatusLTLaufrichtung);
      DisposeConnector(ref G2DIL);
      DisposeConnector(ref G3AlarmWireFault);
      DisposeConnector(ref G3StatusLaufrichtung);
      DisposeConnector(ref G3StatusLTLaufrichtung);
      DisposeConnector(ref G3DIL);
      DisposeConnector(ref G3Alarm);


      DisposeConnector(ref Linie1Active);
      DisposeConnector(ref Linie2Active);
      DisposeConnector(ref Group1Active);
      DisposeConnector(ref Group2Active);
      DisposeConnector(ref Group3Active);

      base.Dispose();
    }
    /// <summary>
    /// Builds a boolean connector with locked limits, a start value of 0 and no flash write, and
    /// adds it to ConnectorList.
    /// </summary>
    PortConnector GetNewPortConnector(byte conid)
    {
      PortConnector pc = new PortConnector(this, conid, false, true, PortConnectorValueTypes.Boolean);
      pc.CanChangeLimits = false;
      pc.Value = 0;
      pc.CanSend2Flash = false;
      ConnectorList.Add(pc);
      return pc;
    }

    /// <summary>
    /// The limits are set through SetValueTypeOrLimits first and only then locked. Unlike the
    /// boolean helper, this one sets no start value and leaves CanSend2Flash as it is.
    /// </summary>
    PortConnector GetNewPortConnector(byte conid, double min, double max, byte decimals)
    {
      PortConnector pc = new PortConnector(this, conid, false, true, PortConnectorValueTypes.Number);
      pc.SetValueTypeOrLimits(PortConnectorValueTypes.Number, min, max, decimals, true);
      pc.CanChangeLimits = false;
      ConnectorList.Add(pc);
      return pc;
    }

    /// <summary>
    /// Byte IDs handed to each connector as conid. The numbers are fixed and not grouped in order:
    /// the G*StatusLTLaufrichtung IDs sit at 100 to 102, after G3Alarm, so a new member needs an
    /// unused value.
    /// </summary>
    public enum Connectors : byte
    {
      Current = 1,
      Freigabe = 2,


      Refresh = 11,
      Linie1Active = 12,
      Linie2Active = 13,
      Group1Active = 14,
      Group2Active = 15,
      Group3Active = 16,

      StatusZentraleOk = 20,
      StatusServiceTimerOn = 21,
      StatusServiceTimer = 22,
      StatusServiceNotwendig = 23,
      AlarmTemperatur = 24,
      StoerungErdschluss = 25,
      StoerungNetzausfall = 26,

      ErrorController = 27,
      DILZentrale = 28,

      ZaehlerStoerung = 30,
      ZaehlerAlarmL1 = 31,
      ZaehlerAlarmL2 = 32,
      ZaehlerGruppe1 = 33,
      ZaehlerGruppe2 = 34,
      ZaehlerGruppe3 = 35,


      AkkuSpannung = 40,
      AkkuSpannungLeerlauf = 41,
      AkkuStatus = 42,

      L1Alarm = 50,
      L1AlarmRM = 51,
      L1AlarmRT = 52,
      L1AlarmBUS = 53,
      L1AlarmSchluss = 54,
      L1AlarmBruch = 55,
      L1StoerungRMLeitungsbruch = 56,
      L1StoerungRMKurzschluss = 57,
      L1StoerungRTLeitungsbruch = 58,
      L1StoerungRTKurzschluss = 59,
      L1StatusRTZUTaste = 60,
      L1StatusAbgeschaltet = 61,
      L1StatusReset = 62,
      L1StatusOk = 63,
      L1DIL = 64,

      L2Alarm = 70,
      L2AlarmRM = 71,
      L2AlarmRT = 72,
      L2AlarmBUS = 73,
      L2AlarmSchluss = 74,
      L2AlarmBruch = 75,
      L2StoerungRMLeitungsbruch = 76,
      L2StoerungRMKurzschluss = 77,
      L2StoerungRTLeitungsbruch = 78,
      L2StoerungRTKurzschluss = 79,
      L2StatusRTZUTaste = 80,
      L2StatusAbgeschaltet = 81,
      L2StatusReset = 82,
      L2StatusOk = 83,
      L2DIL = 84,

      G1AlarmWireFault = 90,
      G1StatusLaufrichtung = 91,
      G1DIL = 92,
      G2AlarmWireFault = 93,
      G2StatusLaufrichtung = 94,
      G2DIL = 95,
      G3AlarmWireFault = 96,
      G3StatusLaufrichtung = 97,
      G3DIL = 98,
      G3Alarm = 99,
      G1StatusLTLaufrichtung = 100,
      G2StatusLTLaufrichtung = 101,
      G3StatusLTLaufrichtung = 102


    }
    /// <summary>
    /// Values 0 to 4 held by AkkuStatus.
    /// </summary>
    public enum AkkuStatusValues : byte
    {
      OK,
      NotConnected,
      Fault,
      Testing,
      BelowLimit
    }
    /// <summary>
    /// Single-bit flags whose full set sums to 255, the limit of each G*DIL connector.
    /// </summary>
    [Flags]
    public enum DILG1Values
    {
      None = 0,
      Auflauzeitbegrenzung = 1,
      Lueftungszeitbegrenzung = 2,
      Lueftungszeitnachtrig = 4,
      SpeicherbetriebZu = 8,
      SpeicherbetriebAuf = 16,
      AlarmNachtakten = 32,
      GruppenstörungIstAlarm = 64,
      GruppeZuBeiAlarm = 128,
    }
    /// <summary>
    /// Flags summing to 31, the limit of L1DIL and L2DIL.
    /// </summary>
    [Flags]
    public enum DILL1Values
    {
      None = 0,
      InterneResettaste = 1,
      Reserve4 = 2,
      LinienstoerungIstAlarm = 4,
      RMAlarmNurInternReset = 8,
      ZweiMelderAbhängigkeit = 16,
    }
    /// <summary>
    /// Flags summing to 127, the limit of DILZentrale.
    /// </summary>
    [Flags]
    public enum DILZentraleValues
    {
      None = 0,
      L2IstG3 = 1,
      ZentralAlarm = 2,
      NetzausfallZu = 4,
      BusControlDil4 = 8,
      Reserve5 = 16,
      Reserve6 = 32,
      Reserve7 = 64,
    }
    /// <summary>
    /// Nine bits up to 256 that sum to 511, the limit of ErrorController; for example, 33 = 1+32
    /// means CorrputFlash and Watchdog together.
    /// </summary>
    [Flags]
    public enum ErrorControllerValues
    {
      None = 0,
      CorrputFlash = 1,
      CorrputParameter = 2,
      CorrputDatensatz = 4,
      Datenblockmarke = 8,
      Datensatzmarke = 16,
      Watchdog = 32,
      Oszillator = 64,
      b7 = 128,
      Checksumme = 256
    }
    /// <summary>
    /// Values 0 to 3; Both (3) is the limit of every direction connector.
    /// </summary>
    public enum LaufrichtungValues : byte
    {
      None,
      Open,
      Close,
      Both
    }
    /// <summary>
    /// Runs the base handling under the port lock so it cannot interleave with a read or with a
    /// value change.
    /// </summary>
    public override void OnFreigabeChanged()
    {
      lock (LockObject)
      {
        base.OnFreigabeChanged();
      }
    }
    /// <summary>
    /// Handles Refresh as a one-shot trigger on top of the base handling, and clears the trigger on
    /// the next change of any other connector.
    /// </summary>
    public override void ConnectorValueChanged(PortConnector connector)
    {
      lock (LockObject)
      {
        // Takes the module connection lock after the port lock, the same order GetPortValue uses.
        // Without a module it takes the port lock again, which Monitor allows because the lock is
        // reentrant.
        lock (Modul != null ? (object)Modul.ConnectionObject.LockObject : LockObject)
        {
          try
          {
            base.ConnectorValueChanged(connector);
            if (connector == Refresh)
            {
              // Only the value Max starts a read; a null value or Min does nothing.
              if (Refresh.Value.HasValue && Refresh.Value == Refresh.Max)
              {
                GetPortValue();
                refreshRequested = true;
              }
            }
            else if (refreshRequested)
            {
              // The first change of another connector after a Refresh-triggered read sets Refresh
              // back to Min, so it can be triggered again.
              Refresh.Value = Refresh.Min;
              refreshRequested = false;
            }
          }
          catch (Exception ex)
          {
            // Exceptions are reported through MsgMfc and do not reach the code that changed the
            // value.
            MsgMfc.SendCVCException(connector, ex);
          }
        }
      }
    }

    /// <summary>
    /// Reads all values through the module's ComPort under both locks, and records in Current
    /// whether the read worked.
    /// </summary>
    public override bool GetPortValue()
    {
      lock (LockObject)
      {
        lock (Modul != null ? (object)Modul.ConnectionObject.LockObject : LockObject)
        {
          // Without FreigabeEIC no read is tried and false is returned, and Current is left
          // unchanged.
          if (!FreigabeEIC)
          {
            return false;
          }
          // Marks a read in progress; both branches below clear it again.
          _isReading = true;
          if (Modul != null && Modul.ComPort != null)
          {
            // Current shows how the last read went: Min after an error result, Max otherwise.
            ResultInfo result = Modul.ComPort.GetPortValue(this);
            if (result.IsERROR())
            {
              Current.Value = Current.Min;
            }
            else
            {
              Current.Value = Current.Max;
            }
            // The result is reported before returning; the return value is result.CanContinue, not
            // whether the read succeeded.
            MsgMfc.SendResult(this, result, this.Trace, false);
            _isReading = false;
            return result.CanContinue;
          }
          else
          {
            // Without a module or a ComPort nothing is read and Current keeps its old value.
            _isReading = false;
            return false;
          }
        }
      }
    }
    private bool ReadStatus()
    {
      return false;
    }

    public override bool SetPortValue()
    {
      lock (LockObject)
      {
        lock (Modul != null ? (object)Modul.ConnectionObject.LockObject : LockObject)
        {
          bool valueIsOFF = FreigabeErr;
          return false;
        }
      }
    }


    const byte serializeversion = 1;
    /// <summary>
    /// Writes the version byte first and then the base data; DeSerialize must read them in the same
    /// order.
    /// </summary>
    public void Serialize(SerializeMfc serializer, Stream stream)
    {
      stream.WriteByte(serializeId);
      base.Serialize(serializer, stream);
    }

    public void DeSerialize(SerializeMfc serializer, Stream stream)
    {
      // At the end of the stream ReadByte returns -1, which the cast turns into 255 in an
      // unchecked context, so a truncated stream fails the version check.
      byte v = (byte)stream.ReadByte();
      // Any byte other than 1 throws before any base data is read.
      if (v != serializeversion)
        throw new NotSupportedException("Unsupported D+H port serialize version: " + v.ToString());
      base.DeSerialize(serializer, stream);
    }
  }
}
