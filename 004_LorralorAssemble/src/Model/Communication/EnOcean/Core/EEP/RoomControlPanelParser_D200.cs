/*
 * Translates room control panel VLD telegrams into port values and builds the answer telegrams the
 * panel expects. ParsePacket selects a message from the first user byte. A request may be answered
 * either with a 6-byte configuration telegram (first byte 0x05) built from the configuration
 * ports, or with a 5-byte data telegram (first byte 0x02) that carries fan speed, the display
 * figure type and its value, and switch bits. Update messages write fan, presence and timer ports,
 * and temperature messages write the average temperature. The bytes last sent are cached in
 * fields, and GetValue, SetValue and the request path compare against them to decide whether to
 * send again. isParsing blocks SetValue from answering while ParsePacket itself writes ports.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Values;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
  #region Room Control Panel (RCP) (D20001)

  /// <summary>
  /// VLD Profile D2.00.01
  /// </summary>

  public class RoomControlPanelParser_D200 : RadioPacketVLDParser_D2, IEnoceanSetValue, IEnoceanGetValue
  {
    public const double TEMP_SCALE_3 = 3d;
    public const double TEMP_TIMING_MAX = 600d;
    public const double KEEP_ALIVE_MAX = 70d;
    public const double FAN_LEVELS_MAX = 7d;
    public const double PRESENCE_LEVELS_MAX = 7d;
    public const double TEMP_SCALE_12_7 = 12.7;

    public enum DeviceTypes : byte
    {
      RCP_01_Sauter = 1,
    }  //DeviceTypes

    /// <summary>
    /// Starts false, so the first request always gets the configuration telegram; after that it
    /// alternates with the cached configuration bytes to choose which reply to send.
    /// </summary>
    private bool isFirstParse;
    private DeviceTypes deviceType;

    private PortConnector temperatureSetpoint;
    private PortConnector fanSpeeds;
    private PortConnector presenceTimeout;
    private PortConnector keepAliveTimeout;
    private PortConnector temperatureAvg;
    private PortConnector figures;
    private PortConnector switchAI;
    private PortConnector switchAO;
    private PortConnector switchBO;
    private PortConnector switchCO;
    private PortConnector switchDO;
    private PortConnector illuminance;
    private PortConnector humidity;
    private PortConnector airquality;
    private PortConnector os;
    private PortConnector timer;
    private PortConnector temperatureTiming;
    private PortConnector temperatureAvgTime;
    private PortConnector temperatureScale;
    private PortConnector fanLevels;
    private PortConnector presenceLevels;

    /// <summary>
    /// Configuration bytes from the last configuration telegram, compared on each request to detect
    /// changes.
    /// </summary>
    private int timing;
    private byte fans;
    private byte presence;
    private byte keepAlive;
    private byte tempTiming;
    private byte temperature;
    /// <summary>
    /// Figure type and value from the last data telegram; GetValue and SetValue compare against
    /// them to avoid repeating an unchanged answer.
    /// </summary>
    private byte setting;
    private short send;
    private TimeZoneInfo tzi;
    private bool isParsing;

    /// <summary>
    /// Connectors are bound only for the single device type; for any other value, only the average
    /// temperature port passed in separately is used.
    /// </summary>
    public RoomControlPanelParser_D200(DeviceTypes deviceType, PortConnector temperature, PortConnector[] multi, TimeZoneInfo tzi)
      : base(RadioPacketVLDParser_D2.FunctionTypes.RoomControlPanel_00)
    {
      this.deviceType = deviceType;
      this.tzi = tzi;
      temperatureAvg = temperature;
      if (deviceType == DeviceTypes.RCP_01_Sauter)
      {
        InitializeConnectors(multi);
      }
    }

    public override byte DeviceType { get { return (byte)deviceType; } }

    public bool IsParsing { get { return isParsing; } }

    /// <summary>
    /// Each connector is cast to EnoceanPortConnector. Fan speed and presence ports are bound in
    /// either direction. Switch outputs are skipped. Among Number ports, inputs are mapped by
    /// suffix, and the only output bound is suffix 7, used as the timer. With duplicates, the later
    /// connector wins.
    /// </summary>
    private void InitializeConnectors(PortConnector[] connectors)
    {
      foreach (var t in connectors)
      {
        var con = (EnoceanPortConnector)t;
        var type = con.EnoceanType;
        switch (type)
        {
          case EnoceanPortConnectorTypes.RoomTemperature:
            {
              if (con.IsInput)
              {
                temperatureSetpoint = con;
              }
              break;
            }
          case EnoceanPortConnectorTypes.Fanspeeds:
            {
              fanSpeeds = con;
              break;
            }
          case EnoceanPortConnectorTypes.Presence:
            {
              presenceTimeout = con;
              break;
            }
          case EnoceanPortConnectorTypes.FigureTypes:
            {
              if (con.IsInput)
              {
                figures = con;
              }
              break;
            }
          case EnoceanPortConnectorTypes.Illumination:
            {
              if (con.IsInput)
              {
                illuminance = con;
              }
              break;
            }
          case EnoceanPortConnectorTypes.Humidity:
            {
              if (con.IsInput)
              {
                humidity = con;
              }
              break;
            }
          case EnoceanPortConnectorTypes.Switch:
            {
              if (!con.IsInput) { continue; }
              switch (con.EnoceanSuffix)
              {
                case 4:
                  switchCO = con;
                  break;
                case 3:
                  switchBO = con;
                  break;
                case 5:
                  switchDO = con;
                  break;
                case 1:
                  switchAI = con;
                  break;
                case 2:
                  switchAO = con;
                  break;
              }
              break;
            }
          case EnoceanPortConnectorTypes.Number:
            {
              if (con.IsInput)
              {
                switch (con.EnoceanSuffix)
                {
                  case 2:
                    fanLevels = con;
                    break;
                  case 3:
                    presenceLevels = con;
                    break;
                  case 1:
                    keepAliveTimeout = con;
                    break;
                  case 10:
                    temperatureScale = con;
                    break;
                  case 5:
                    temperatureTiming = con;
                    break;
                  case 4:
                    temperatureAvgTime = con;
                    break;
                  case 8:
                    airquality = con;
                    break;
                  case 9:
                    os = con;
                    break;
                }
              }
              else
              {
                if (con.EnoceanSuffix == 7)
                {
                  timer = con;
                }
              }
              break;
            }
        }
      }
    }

    /// <summary>
    /// The finally block clears isParsing even when a short UserData array throws, so SetValue does
    /// not stay blocked afterwards.
    /// </summary>
    public override AnswerPacket ParsePacket(IParseDataVLD radioPacketVLD)
    {
      AnswerPacket answerPacket = null;
      isParsing = true;

      try
      {
        switch (Bits.Get3pos0(radioPacketVLD.UserData[0]))
        {
          case 0x01:
            Bits.Get5pos4(radioPacketVLD.UserData[1]);
            // Bit 7 of the second user byte marks a request for current values.
            bool requestCurrentValues = Bits.GetBool(radioPacketVLD.UserData[1], 7);
            if (requestCurrentValues && isFirstParse)
            {
              // Any configuration byte that differs from the cached one clears isFirstParse, so
              // the configuration telegram is sent again.
              if (temperature != ParseTemperature2Avg())
              {
                isFirstParse = false;
              }
              else if (timing != ParseTimingTemperature())
              {
                isFirstParse = false;
              }
              else if (keepAlive != ParseKeepAliveTimeout())
              {
                isFirstParse = false;
              }
              else if (fans != ParseFanspeeds())
              {
                isFirstParse = false;
              }
              else if (presence != ParsePresenceTimout())
              {
                isFirstParse = false;
              }
              else if (tempTiming != ParseTiming0())
              {
                isFirstParse = false;
              }
            }

            if (requestCurrentValues && isFirstParse)
            {
              byte setting;
              short timerHHmmOrKeystroke;
              ParseSending(out setting, out timerHHmmOrKeystroke);
              answerPacket = ParseCurrentValues(setting, (short)timerHHmmOrKeystroke);
            }                        
            else
            {
              // Any type 0x01 message that is not a request, or a request that arrives while
              // configuration is pending, sends the configuration telegram and arms the data reply
              // for the next request.
              isFirstParse = true;
              answerPacket = ParseCurrentValues();
            }
            break;
          case 0x03:
            if (fanSpeeds != null)
            {
              // A value of 0 leaves the port unchanged and 5 stands for speed 0. For example, 3
              // writes 3 and 5 writes 0.
              byte fand = Bits.Get3pos6(radioPacketVLD.UserData[0]);
              if (fand > 0)
              {

                if (fand == 5)
                {
                  fanSpeeds.Value = 0;
                }
                else
                {
                  fanSpeeds.Value = fand;
                }
              }
            }
            if (presenceTimeout != null)
            {
              // Zero leaves the presence port unchanged.
              byte presence = Bits.Get3pos7(radioPacketVLD.UserData[1]);
              if (presence > 0)
              {
                presenceTimeout.Value = presence;
              }
            }

            if (timer != null)
            {
              if (Bits.Get5pos4(radioPacketVLD.UserData[1]) == 0x05)
              {
                // The value in bytes 2 to 3 arrives in hundredths; for example, 1234 becomes
                // 12.34.
                double value = Bits.GetShortLsbFirst(radioPacketVLD.UserData, 2);
                timer.Value = value / 100d;
              }
            }
            break;
          case 0x04:
            if (temperatureAvg != null)
            {
              // Twelve-bit raw value: byte 1 plus 256 times four bits of byte 2. For example, 0x10
              // with 2 gives 16 + 512 = 528, which RangeValue then scales from 0..SCALE_12BIT to
              // the port's Min..Max.
              int temperature = ((ushort)radioPacketVLD.UserData[1]) + 256 * Bits.Get4pos0(radioPacketVLD.UserData[2]);
              byte selectRv = Bits.Get4pos7(radioPacketVLD.UserData[2]);
              // Selector 0 means a valid reading, 0xF means no data, and any other value marks the
              // data invalid.
              if (selectRv == 0x00)
              {
                temperatureAvg.Value = MathMfc.RangeValue(temperature, temperatureAvg.Min, temperatureAvg.Max, 0, SCALE_12BIT, (int)temperatureAvg.DecimalPlaces);
              }
              else
              {
                if (selectRv == 0xF)
                {
                  temperatureAvg.Value = NullReasons.NoData;
                }
                else
                {
                  temperatureAvg.Value = NullReasons.InvalidDataValue;
                }
              }
            }
            break;
        }
      }
      finally
      {
        isParsing = false;
      }
      return answerPacket;
    }

    /// <summary>
    /// Each computed byte is also cached for the change check on later requests. The temperature
    /// timing is split, with its low four bits going to byte 3 and its high bits to byte 4. For
    /// example, timing 60 gives low 12 and high 3, and presence and fan levels are then merged into
    /// byte 4.
    /// </summary>
    private AnswerPacket ParseCurrentValues()
    {
      AnswerPacketVLD radioPacketVLD = new AnswerPacketVLD(6, true);
      radioPacketVLD.UserData[0] = 0x05;

      tempTiming = ParseTiming0();
      radioPacketVLD.UserData[1] = tempTiming;
      keepAlive = ParseKeepAliveTimeout();
      radioPacketVLD.UserData[2] = keepAlive;

      timing = ParseTimingTemperature();
      int temperatureTimingHigh = timing >> 4;
      int temperatureTimingLow = timing & 0xF;
      radioPacketVLD.UserData[3] = Bits.Set4pos(radioPacketVLD.UserData[3], temperatureTimingLow, 7);
      radioPacketVLD.UserData[4] = (byte)temperatureTimingHigh;
      presence = ParsePresenceTimout();
      radioPacketVLD.UserData[4] = Bits.Set3pos(radioPacketVLD.UserData[4], presence, 7);
      fans = ParseFanspeeds();
      radioPacketVLD.UserData[4] = Bits.Set3pos(radioPacketVLD.UserData[4], fans, 4);
      radioPacketVLD.UserData[5] = 0x00;
      temperature = ParseTemperature2Avg();
      radioPacketVLD.UserData[5] = Bits.Set4pos(radioPacketVLD.UserData[5], temperature, 7);

      return radioPacketVLD;
    }

    /// <summary>
    /// A fan speed above 0 sets bit 7 and writes the speed. Speed 0 writes 5, the same code
    /// ParsePacket reads back as 0. An unbound fan port, or one without a value, leaves the fan
    /// field empty.
    /// </summary>
    private AnswerPacket ParseCurrentValues(byte ts, short s)
    {
      AnswerPacketVLD radioPacketVLD = new AnswerPacketVLD(5, true);
      radioPacketVLD.UserData[0] = 0x02;
      if (fanSpeeds != null)
      {
        if (fanSpeeds.Value.HasValue)
        {
          if (fanSpeeds.Value.Value > 0)
          {
            radioPacketVLD.UserData[0] = Bits.SetBit(radioPacketVLD.UserData[0], 7, true);
            radioPacketVLD.UserData[0] = Bits.Set3pos(radioPacketVLD.UserData[0], fanSpeeds.Value.Value, 6);
          }
          else
          {
            radioPacketVLD.UserData[0] = Bits.Set3pos(radioPacketVLD.UserData[0], 5, 6);
          }
        }
      }

      // Caching ts and s here is what lets GetValue and SetValue skip sending an identical data
      // telegram.
      send = s;
      setting = ts;
      radioPacketVLD.UserData[1] = setting;
      Bits.SetShortLsbFirst(radioPacketVLD.UserData, 2, send);

      if (presenceTimeout != null)
      {
        if (presenceTimeout.Value.HasValue)
        {
          // Presence shares byte 1 with the figure type and is merged in through Set3pos.
          radioPacketVLD.UserData[1] = Bits.Set3pos(radioPacketVLD.UserData[1], presenceTimeout.Value.Value, 7);
        }
      }

      if (switchAI != null)
      {
        if (switchAI.Value.HasValueGT0)
        {
          radioPacketVLD.UserData[4] = Bits.SetBit(radioPacketVLD.UserData[4], 4, true);
        }
      }
      if (switchAO != null)
      {
        if (switchAO.Value.HasValueGT0)
        {
          radioPacketVLD.UserData[4] = Bits.SetBit(radioPacketVLD.UserData[4], 3, true);
        }
      }
      if (switchBO != null)
      {
        // Unlike the other switches, BO sets its bit when the port equals Min rather than when it
        // is above zero.
        if (switchBO.Value.HasValue && switchBO.Value.Value == switchBO.Min)
        {
          radioPacketVLD.UserData[4] = Bits.SetBit(radioPacketVLD.UserData[4], 2, true);
        }
      }
      if (switchCO != null)
      {
        if (switchCO.Value.HasValueGT0)
        {
          radioPacketVLD.UserData[4] = Bits.SetBit(radioPacketVLD.UserData[4], 1, true);
        }
      }
      if (switchDO != null)
      {
        if (switchDO.Value.HasValueGT0)
        {
          radioPacketVLD.UserData[4] = Bits.SetBit(radioPacketVLD.UserData[4], 0, true);
        }
      }

      return radioPacketVLD;
    }

    

    #region  Parser to byte[]



    /// <summary>
    /// Returns the seconds left until the next minute for clock figures and 0 otherwise; GetValue
    /// uses this as the poll interval. With no figure port, or a figure of 0 or less, ts and s stay
    /// 0.
    /// </summary>
    private uint ParseSending(out byte ts, out short s)
    {
      ts = 0;
      s = 0;
      int seconds = 0;

      if (figures != null)
      {
        if (figures.Value.HasValueGT0)
        {
          // Only the low five bits of the figure value select the figure type.
          ts = ((byte)(((int)figures.Value.Value) & 0x1F));
          s = 0;

          switch (ts)
          {
            case 0x01:
            case 0x02:
              // Temperatures are capped at 40 and sent in hundredths; for example, 21.5 gives
              // 2150.
              s = ParseValue(temperatureAvg, 40d, 100);
              break;
            case 0x03:
            case 0x04:
              s = ParseValue(temperatureSetpoint, 40d, 100);
              break;
            case 0x05:
            case 0x06:
            case 0x07:
              s = ParseValue(timer, 40d, 100);
              break;
            case 0x08:
              DateTime dateType08 = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tzi);
              // Time of day in the configured zone, sent as HHMM. For example, 14:05:20 gives 1405
              // and 40 seconds until the next minute.
              s = (short)(dateType08.Hour * 100 + dateType08.Minute);
              seconds = 60 - dateType08.Second;
              break;
            case 0x09:
            case 0x0a:
              DateTime date09 = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tzi);
              // Twelve-hour variants are sent as figure 0x08; for example, 14:05 becomes 205.
              if (date09.Hour < 12)
              {
                ts = 0x08;
                s = (short)(date09.Hour * 100 + date09.Minute);
              }
              else
              {
                ts = 0x08;
                s = (short)((date09.Hour - 12) * 100 + date09.Minute);
              }
              seconds = 60 - date09.Second;
              break;
            case 0x0b:
              DateTime dateType0b = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tzi);
              // Day first: 3 July gives 307. Figure 0x0c sends the month first (703) and is
              // rewritten to 0x0b.
              s = (short)(dateType0b.Day * 100 + dateType0b.Month);
              break;
            case 0x0c:
              ts = 0x0b;
              DateTime dateType0c = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tzi);
              s = (short)(dateType0c.Month * 100 + dateType0c.Day);
              break;
            case 0x0d:
              s = ParseValue(illuminance, SCALE_9999, 1);
              break;
            case 0x10:
              // Humidity and air quality are capped at 100 and multiplied by 100, while
              // illuminance and os are sent unscaled up to SCALE_9999.
              s = ParseValue(humidity, 100, 100);
              break;
            case 0x0e:
              s = ParseValue(airquality, 100, 100);
              break;
            case 0x0f:
              s = ParseValue(os, SCALE_9999, 1);
              break;
          }
        }
      }
      return (uint)seconds;
    }

    /// <summary>
    /// Get the value for a port
    /// </summary>
    public ResultInfo GetValue(EnoceanPortConnector connector, out AnswerPacket answer)
    {
      byte settingType;
      short sendTime;
      // The poll interval follows the clock, so time figures are re-sent about when the minute
      // changes.
      connector.Port.GetValueInterval = ParseSending(out settingType, out sendTime);

      if (this.setting != settingType || this.send != sendTime)
      {
        answer = ParseCurrentValues(settingType, sendTime);
      }
      else
      {
        answer = null;
      }
      return ResultInfo.OK;
    }

    public ResultInfo SetValue(EnoceanPortConnector connector, out AnswerPacket answer)
    {
      answer = null;

      // Port writes made by ParsePacket would otherwise trigger an answer to the telegram being
      // parsed.
      if (isParsing)
      {
        return ResultInfo.OK;
      }
      
      if (connector.IsInput)
      {   
        // A change to any configuration input triggers a full configuration telegram instead of a
        // data telegram.
        if ((connector == fanLevels) || (connector == temperatureTiming) ||
            (connector == presenceLevels) || (connector == temperatureAvgTime) || (connector == temperatureScale) || (connector == keepAliveTimeout))
        {
          answer = ParseCurrentValues();
          return ResultInfo.OK;
        }
      }

      byte ts;
      short s;
      ParseSending(out ts, out s);
      // Data telegrams go out for any data port change, or when the figure type or value has
      // drifted since the last send.
      if ((connector == fanSpeeds) || (connector == figures) || (connector == presenceTimeout) ||
          (connector == switchAI || connector == switchAO) || (connector == switchBO) ||
          (connector == switchCO || connector == switchDO) ||
          (this.setting != ts) || (this.send != s))
      {
        answer = ParseCurrentValues(ts, s);
      }

      return ResultInfo.OK;
    }    

    #endregion   // parser

    //general parsing methods

    #region  parse current values   user byte[]

    private byte ParseFanspeeds()
    {
      // Both unbound and non-positive values give 0. Values above 7 are capped at 7, and fractions
      // are truncated, so 2.9 gives 2.
      byte fans = 0;
      if (fanLevels != null)
      {
        if (fanLevels.Value.HasValueGT0)
        {
          if (fanLevels.Value.Value > FAN_LEVELS_MAX)
          {
            fans = 7;
          }
          else
          {
            fans = (byte)fanLevels.Value.Value;
          }
        }
      }
      return fans;
    }

    private byte ParsePresenceTimout()
    {
      // Same rule as the fan levels: 0 when unbound or not positive, capped at 7, and truncated.
      byte presence = 0;
      if (presenceLevels != null)
      {
        if (presenceLevels.Value.HasValueGT0)
        {
          if (presenceLevels.Value.Value > PRESENCE_LEVELS_MAX)
          {
            presence = 7;
          }
          else
          {
            presence = (byte)presenceLevels.Value.Value;
          }
        }
      }
      return presence;
    }

    private byte ParseKeepAliveTimeout()
    {
      // Capped at 127; a value between 0 and 1 gives 0.
      byte ka = 0;
      if (keepAliveTimeout != null)
      {
        if (keepAliveTimeout.Value.HasValueGT0)
        {
          if (keepAliveTimeout.Value.Value > 127)
          {
            ka = 127;
          }
          else if (keepAliveTimeout.Value.Value >= 1)
          {
            ka = (byte)keepAliveTimeout.Value.Value;
          }
        }
      }
      return ka;
    }

    private byte ParseTiming0()
    {
      // Sent in tenths, capped at 127 above 12.7; for example, 2.35 gives 23, and values below
      // 0.01 give 0.
      byte temptiming = 0;
      if (temperatureScale != null)
      {
        if (temperatureScale.Value.HasValueGT0)
        {
          if (temperatureScale.Value.Value > TEMP_SCALE_12_7)
          {
            temptiming = 127;
          }
          else if (temperatureScale.Value.Value >= 0.01d)
          {
            temptiming = (byte)(temperatureScale.Value.Value * 10d);
          }
        }
      }
      return temptiming;
    }

    /// <summary>
    /// Defaults to 1 when unbound or not positive, and above 3 gives 15. Otherwise the integer part
    /// is multiplied by 5, so 2.7 gives 10 and 0.5 gives 0.
    /// </summary>
    private byte ParseTemperature2Avg()
    {
      byte t;
      if (temperatureAvgTime != null)
      {
        if (temperatureAvgTime.Value.HasValueGT0)
        {
          if (temperatureAvgTime.Value.Value > TEMP_SCALE_3)
          {
            t = 15;
          }
          else
          {
            t = (byte)((int)temperatureAvgTime.Value.Value * 5);
          }
        }
        else
        {
          t = 1;
        }
      }
      else
      {
        t = 1;
      }
      return t;
    }

    /// <summary>
    /// Defaults to 12 when unbound or not positive. Otherwise the value is capped at 600 and
    /// divided by 10 with truncation, so 125 gives 12 and the result never exceeds 60.
    /// </summary>
    private int ParseTimingTemperature()
    {
      if (temperatureTiming != null)
      {
        if (temperatureTiming.Value.HasValueGT0)
        {
          return (int)(Math.Min(temperatureTiming.Value.Value, TEMP_TIMING_MAX) / 10);
        }
      }
      return 12;
    }

    /// <summary>
    /// Returns 0 when the port is unbound or its value is not positive. Otherwise it caps at max,
    /// multiplies and truncates; for example, 55.37 with max 100 and multiplier 100 gives 5537.
    /// </summary>
    private short ParseValue(PortConnector connector, double max, double multiplicator)
    {
      if (connector != null)
      {
        if (connector.Value.HasValueGT0)
        {
          return (short)(Math.Min(connector.Value.Value, max) * multiplicator);
        }
      }
      return 0;
    }

    #endregion // current values
  }
  #endregion
}
