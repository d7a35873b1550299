/*
 * Drives an AT-command modem on a serial port to send and receive SMS for an SmsPortMfc. The
 * constructor builds the serial connector from the interface settings. SmsModemInitialize then
 * probes the modem and sets _modemFlag, which picks the send and list path: 2 for hex-encoded
 * text, 1 for PDU. CallSmsSendMessage and CallSmsReadMessage need a nonzero flag; on failure they
 * reset it to 0 and disconnect, so the next initialization probes again. Every serial exchange
 * goes through ReadData, which writes a command plus carriage return and collects the reply
 * through ReadData3. Each public operation takes the port lock, then the connection lock, and
 * releases them in reverse order.
 */
namespace Lorralor.Assemble.Model.Communication.CustomProtocol
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO.Ports;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication.Interfaces;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Ports.Extensions;

    /// <summary>
    /// 连接串口设备
    /// </summary>
    public class ConnectCustomSerial : ConnectCustomBase
    {
        //AT指令间隔读取时间
        private int _commandSleepTime = 300;

        //短信在指令延时

        private int _sendTimeout = 6000;

        /// <summary>
        /// Modem state: 0 means not initialized, so Send and ReadSmsEx refuse to work. 1 selects
        /// the PDU path and 2 the hex-encoded text path. Initialization sets it, and a failed send
        /// or read resets it.
        /// </summary>
        private int _modemFlag;

        /// <summary>
        /// Cleared during initialization when the first marker is seen or the echo step gets no
        /// valid reply; when true, the echo step runs.
        /// </summary>
        private bool _sendOut;
        //是否是DATA数据类型

        private bool _isTypeDataEx;

        //串口通信协议连接器
        private SerialPortProtocolConnector _serialPortConnector;

        // 连接信息
        private CommunicationInterface _connectInfo; 

        /// <summary>
        /// Matches a block at the start of the reply: a "+CMGR:" or "+CMTR:" header with a number
        /// and optional two-digit fields, then CRLF, a line of hex digits and CRLF; ReadSmsEx reads
        /// its numbered groups.
        /// </summary>
        private static readonly Regex SmsDataString = new Regex("^\\+(CM[GT]R):\\s+(\\d+), (, (\\d\\d)|)(, (\\d\\d)|)\\r\\n([0-9A-Fa-f]+)\\r\\n");

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="connectInfo">连接信息</param>	
        public ConnectCustomSerial(CommunicationInterface connectInfo)
        {
            // Kept so each operation can lock on this connection's LockObject in addition to the
            // port's own lock.
            _connectInfo = connectInfo;

            // 初始化通信端口
            var comName = connectInfo.GetStringSetting(InterfaceSettingIndex.COM);
            // Settings left unset come back as int.MinValue, which is passed through unchanged.
            var baudRate = connectInfo.GetIntSetting(InterfaceSettingIndex.BaudRate, int.MinValue);
            // Parity and stop bits are stored by enum name, so an unknown name makes Enum.Parse
            // throw and the constructor fails.
            var parity = (Parity)Enum.Parse(typeof(Parity), connectInfo.GetStringSetting(InterfaceSettingIndex.Parity));
            var stopBits = (StopBits)Enum.Parse(typeof(StopBits), connectInfo.GetStringSetting(InterfaceSettingIndex.StopBits));
            var dataBits = connectInfo.GetIntSetting(InterfaceSettingIndex.DataBits, int.MinValue);
            this.WaitAfterWriteTimeout= connectInfo.GetIntSetting(InterfaceSettingIndex.SleepTime, int.MinValue);
            // The prefix wait reuses the SleepTime setting after the same zero-to-infinite mapping
            // as the write timeout.
            this.WaitForPrefixTimeout=  WriteTimeoutValue(this.WaitAfterWriteTimeout);

            // A configured 0 becomes -1, the value SerialPort treats as an infinite timeout.
            this.WriteTimeout=  WriteTimeoutValue(connectInfo.GetIntSetting(InterfaceSettingIndex.SendTimeout, int.MinValue)); ;
            this.ReadTimeout=  WriteTimeoutValue(connectInfo.GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, int.MinValue));
            _modemFlag = 0;
            // Timeouts are copied onto the underlying SerialPort after construction so writes and
            // reads use the configured values.
            _serialPortConnector = new SerialPortProtocolConnector(comName, baudRate, parity, stopBits, dataBits);
            _serialPortConnector.SerialPort.ReadTimeout = ReadTimeout;
            _serialPortConnector.SerialPort.WriteTimeout = WriteTimeout;
            // Exposes the serial connector through the base class field, so the base's connector
            // and Disconnect calls act on this port.
            this._connector = _serialPortConnector;
        }
        /// <summary>
        /// Maps 0 to -1 and returns any other value unchanged, e.g. 0 gives -1 and 5000 stays 5000.
        /// </summary>
        private static int WriteTimeoutValue(int sendTimeout)
        {
            return sendTimeout == 0 ? -1 : sendTimeout;
        }
      
        /// <summary>
        /// 配置Modem信号已经连接串口
        /// </summary>
        public ResultInfo SmsModemInitialize(SmsPortMfc customPort)
        {
            // Already initialized: the probe is skipped until a send or read failure resets
            // _modemFlag to 0.
            if (_modemFlag > 0)
            {
                return ResultInfo.OK;
            }
            // Port lock first, then connection lock, the same order as the send and read paths;
            // both are released in finally.
            MonitorExt.Enter2(customPort.LockObject, customPort);
            MonitorExt.Enter2(this._connectInfo.LockObject, customPort);
            // Collects a transcript of the probe only when customPort.Trace is set, and is logged
            // and sent in a message at the end.
            var sb = new StringBuilder();
            ResultInfo resultInfo;
            try
            {
                 // DTR and RTS are raised and the encoding is set to ASCII before any command is
                 // written.
                 _serialPortConnector.SerialPort.DtrEnable=true;
                _serialPortConnector.SerialPort.RtsEnable = true;
                _serialPortConnector.SerialPort.Encoding = Encoding.ASCII;
                _isTypeDataEx = false;
                _sendOut = true;

                // WriteCommand only appends to the transcript; the exchange with the modem is the
                // ReadData call below, which with an empty string writes just a carriage return.
                WriteCommand(customPort, sb, "ATZ");
                // The first reply decides the modem type by the marker it contains.
                if (ReadData("", _commandSleepTime, out var reply))
                {
                    var replyU = reply.ToUpper();
                    if (replyU.Contains("ZTE"))
                    {
                        // This modem type skips the echo step and the text-mode and notification
                        // steps, and uses the shorter failure branch at the end.
                        _isTypeDataEx = true;
                        _sendOut = false;
                        WriteCommand(customPort, sb, "OK");
                    }
                    else if (replyU.Contains("SIMCOM"))
                    {
                        WriteCommand(customPort, sb, "AT+CMIC=0,9");
                        WriteCommand(customPort, sb, "ATE0");
                        // If the reply is not valid, one more read is made and its reply is logged
                        // with CR and LF shown as escape text so the transcript stays on one line.
                        if (!ReadData("", _commandSleepTime, out reply))
                        {
                            WriteCommand(customPort,sb,"L:" );

                            ReadData("", _commandSleepTime, out reply);
                            WriteCommand(customPort, sb, "R:" + reply.Replace("\r","\\r").Replace("\n","\\n"));
                        }
                    }
                    if(customPort.Trace || Trace )
                    {
                        WriteCommand(customPort, sb, "Reply:" + reply);

                    }
                }
                else
                {
                    WriteCommand(customPort, sb, "Reply TimeOut");
                }
                // response commands to the modem by disable message echoing
                if (_sendOut)
                {
                    WriteCommand(customPort, sb, "ATE0");
                    if (!ReadData("", _commandSleepTime, out reply))
                    {
                        _sendOut = false;
                        WriteCommand(customPort, sb, "ATE1");

                    }
                    WriteCommand(customPort, sb, reply);

                }
                // The character-set step; a failed read is only noted in the transcript and does
                // not stop the sequence.
                WriteCommand(customPort, sb, "AT+CSCS=\"UCS2\"");
                if (!ReadData("", _commandSleepTime, out var replyA))
                {

                    WriteCommand(customPort, sb, "ATCE0");
                }
                WriteCommand(customPort, sb, replyA);
                // Text-mode and new-message notification steps, skipped for the modem type flagged
                // by _isTypeDataEx.
                if (!_isTypeDataEx)
                {
                    WriteCommand(customPort, sb, "AT+CMGF=1");

                    if (!ReadData("", _commandSleepTime, out var replyS))
                    {
                        WriteCommand(customPort, sb, "ATCMF1");
                    }
                    WriteCommand(customPort, sb, replyS);

                    WriteCommand(customPort, sb, "AT+CNMI=2,1,0,0,0");

                    if (!ReadData("", _commandSleepTime, out var replyC))
                    {
                        WriteCommand(customPort, sb, "ATCNMI=2,1,0,0,0");

                    }
                    WriteCommand(customPort, sb, replyC);
                }
                // A valid reply here selects the PDU path (flag 1), which Send uses with AT+CMGW.
                WriteCommand(customPort, sb, "ATCOK");

                if (ReadData("", _commandSleepTime, out var replyD))
                {
                    _modemFlag = 1;
                    WriteCommand(customPort, sb, replyD);
                    WriteCommand(customPort, sb, "ATCOF");
                }
                else
                {
                    // Fallback probe: two more valid replies in a row select the hex text path
                    // (flag 2). A second failure leaves the flag at 0, so a later call runs the
                    // whole sequence again.
                    if (!_isTypeDataEx)
                    {
                        WriteCommand(customPort, sb, "");
                        if (ReadData("", _commandSleepTime, out var replyE))
                        {
                            WriteCommand(customPort, sb, replyE);
                            WriteCommand(customPort, sb, "");
                            if (ReadData("", _commandSleepTime, out replyE))
                            {
                                _modemFlag = 2;
                                WriteCommand(customPort, sb, replyE);
                                WriteCommand(customPort, sb, "ATCOK");
                            }
                            else
                            {
                                WriteCommand(customPort, sb, replyE);
                                WriteCommand(customPort, sb, "");
                                ReadData("", _commandSleepTime, out replyE);
                                WriteCommand(customPort, sb, replyE);
                            }
                        }
                        else
                        {
                            WriteCommand(customPort, sb, replyE);
                            // A failed fallback read disconnects and returns PortSetValueFailed;
                            // the transcript goes to the log and to a ComPortDisconnected message
                            // only when tracing.
                            this._connector.Disconnect();
                            if (customPort.Trace)
                            {
                                string sS = sb.ToString();

                                LogMfc.Debug(sS);
                                MsgMfc.SendMessage(customPort, SystemMessageId.ComPortDisconnected, new[] { sS});

                            }

                            return new ResultInfo(SystemMessageId.PortSetValueFailed, new[] { "Modem is not working at this port,please check your hardwork!", "Check text mode immpossible." }, true);


                        }
                    }
                    else
                    {
                        // For the flagged modem type there is no fallback, so a failed check
                        // disconnects and fails right away.
                        _connector.Disconnect();
                        WriteCommand(customPort, sb, replyD);
                        if (customPort.Trace)
                        {

                            string ss = sb.ToString();
                            LogMfc.Debug(ss);
                            MsgMfc.SendMessage(customPort, SystemMessageId.ComPortDisconnected, new[] { ss });

                        }


                        return new ResultInfo(SystemMessageId.PortSetValueFailed, new[] { "Modem is not working at this port,please check your hardwork!", "Check text mode immpossible." }, true);

                    }


                }

                // Reached after a successful probe; the transcript is sent with ComPortConnected.
                if (customPort.Trace)
                {
                    string ss = sb.ToString();
                    LogMfc.Debug(ss);
                    MsgMfc.SendMessage(customPort, SystemMessageId.ComPortConnected, new[] { ss });
                }
                resultInfo = ResultInfo.OK;
            }
            catch (Exception ex)
            {
                // Any exception becomes a PortSetValueFailed result that carries the exception
                // message, so callers get a ResultInfo instead of an exception.
                if (customPort.Trace)
                {
                    string ss = sb.ToString();
                    LogMfc.Debug(ss);
                    MsgMfc.SendMessage(customPort, SystemMessageId.ComPortDisconnected, new[] { ss });
                }
                LogMfc.DebugExc("Modem is not working at this port,please check your hardwork!", ex);
                resultInfo = new ResultInfo(SystemMessageId.PortSetValueFailed, new[] { "Modem is not working at this port,please check your hardwork!(" + ex.Message }, true);

            }
            finally
            {

                // Locks are released in the reverse order of acquisition, on every path including
                // the early returns.
                Monitor.Exit(this._connectInfo.LockObject);
                Monitor.Exit(customPort.LockObject);
            }

            return resultInfo;
        }
        /// <summary>
        /// Adds a line to the transcript only when the port traces; it never writes to the serial
        /// port.
        /// </summary>
        private static void WriteCommand(SmsPortMfc p,StringBuilder sb,String s )
        {
            if (p.Trace)
            {
                sb.AppendLine(s);
            }

        }
        /// <summary>
        /// 向指定端口发送短信
        /// </summary>
        /// <param name="parm">{SmsPortMfc}</param>
        public void CallSmsSendMessage(object parm)
        {
            // The thread argument must be an object array whose first element is the SmsPortMfc.
            var p = (SmsPortMfc)((object[])parm)[0];
            if (Trace)
            {
                LogMfc.Debug("CallSmsSendMessage()");
            }
            MonitorExt.Enter2(p.LockObject, p);
            MonitorExt.Enter2(this._connectInfo.LockObject, p);
            var sb = new StringBuilder();

            try
            {

                if (Trace)
                {
                    LogMfc.Debug("Monitor.Enter()");
                }
                // The pending text is taken and cleared before sending, so it is not sent again on
                // the next call even if this send fails.
                var content = p.SmsOutput;
                p.SmsOutput = string.Empty;
                var bFailed = false;
                // Sends the same text to every configured number. The per-number reasons are
                // joined with ';', e.g. success then "Sending" gives ";Sending".
                for (var i = 0; i < p.PhoneNumbers.Length; i++)
                {
                    var reason = Send(p.PhoneNumbers[i], content);
                    if (reason != "") bFailed = true;
                    if (i > 0) sb.Append(';');
                    sb.Append(reason);
                }
                // Any failed number resets _modemFlag to 0 and disconnects, so the modem is probed
                // again before the next use.
                if (bFailed)
                {
                    _modemFlag = 0;
                    this._connector.Disconnect();
                    LogMfc.Debug("Send Failed:" + sb.ToString() + ";This Time:" + p.PhoneNumber + ";SmsContent:" + content + ";");

                    // The failure message carries the joined reasons, the content and the port's
                    // current phone number value.
                    MsgMfc.SendMessage(p, SystemMessageId.PortSetValueFailed, new[] { sb.ToString(), content, p.PhoneNumber.Value.ToString() });

                }
                else
                {
                    if (Trace)
                    {
                        LogMfc.Debug("Send OK!" + ";This Time:" + p.PhoneNumber +
                            ";SmsContent:" + content + ";");
                    }
                }
            }
            catch (Exception e)
            {
                // An exception is reported with whatever reasons were collected before it;
                // _modemFlag is left unchanged on this path.
                LogMfc.DebugExc("Send Failed", e);
                MsgMfc.SendMessage(p, SystemMessageId.PortSetValueFailed, new[] { e.Message, sb.ToString(), p.PhoneNumber.Value.ToString() });
            }
            finally
            {
                Monitor.Exit(this._connectInfo.LockObject);
                Monitor.Exit(p.LockObject);
                if (Trace)
                {
                    LogMfc.Debug("Monitor.Exit()");
                }
            }
        }
        /// <summary>
        /// 接收并处理短信
        /// </summary>
        /// <param name="parm">{SmsPortMfc}</param>
        public void CallSmsReadMessage(object parm)
        {
            // Same argument shape as CallSmsSendMessage: an object array holding the SmsPortMfc
            // first.
            var p = (SmsPortMfc)((object[])parm)[0];
            if (Trace)
            {
                LogMfc.Debug("CallSmsReadMessage()");
            }
            MonitorExt.Enter2(p.LockObject, p);
            MonitorExt.Enter2(this._connectInfo.LockObject, p);
            SMS sms;
            var reason = string.Empty;
            try
            {
                if (Trace)
                {
                    LogMfc.Debug("Monitor.Enter()");
                }
                var list = new List<SMS>();
                // Read messages are listed first; unread ones are listed only if that succeeded,
                // and the first failure reason is kept.
                reason = this.ReadSmsEx(list, SmsMessageStatus.ReceivedRead);
                if (reason == "") reason = this.ReadSmsEx(list, SmsMessageStatus.ReceivedUnread);
                // Ticks are 100 ns, so 60,000,000 × 100 = 6,000,000,000 ticks, i.e. 600 s:
                // messages older than ten minutes are deleted.
                var cutoff = (DateTime.Now.Ticks - 60000000L * 100L);
                var lastReceived = p.LastMessageReceivedTicks;
                var newest = lastReceived;
                for (var i = 0; i < list.Count; i++)
                {
                    sms = list[i];
                    // Expired messages are deleted whatever their sender, and a failed delete is
                    // only logged.
                    if (sms.Time.Ticks < cutoff)
                    {
                        var deleteReason = Delete(sms);

                        if (deleteReason == "")
                        {
                            if (Trace)
                            {
                                LogMfc.Debug("Delete: " + sms.ToString());
                            }
                        }
                        else
                        {
                            LogMfc.Debug("Delete Failed:" + deleteReason + ": " + sms.ToString());
                        }
                    }
                    else
                    {
                        // Messages at or before the last handled timestamp were processed on an
                        // earlier poll and are skipped.
                        if (sms.Time.Ticks <= lastReceived)
                        {
                            if (Trace)
                            {
                                LogMfc.Debug("History: " + sms.ToString());
                            }
                            continue;
                        }
                        var knownSender = false;
                        // A sender counts as known when its number equals any configured phone
                        // number exactly.
                        for (var j = 0; j < p.PhoneNumbers.Length; j++)
                        {
                            if (sms.Sender.Number == p.PhoneNumbers[j])
                            {
                                knownSender = true;
                            }
                        }

                        if (knownSender)
                        {
                            // Text is uppercased and split into commands, each split into a name
                            // and a value. Only pairs whose value parses as a number reach
                            // HandleInputMessageCommand, stamped with the message time.
                            var commands = sms.Text.ToUpper().Split(SmsPortMfc.SplitCommandChars);
                            foreach (var command in commands)
                            {
                                var nameAndValue = command.Split(SmsPortMfc.SplitValueChars);
                                if (nameAndValue.Length == 2 && ConvertMfc.TryParseAnyDouble(nameAndValue[1], out var d))
                                {
                                    p.HandleInputMessageCommand(nameAndValue[0], d, sms.Time.Ticks);
                                }
                            }
                            // Only messages from known senders advance the high-water mark.
                            if (sms.Time.Ticks > newest)
                            {
                                newest = sms.Time.Ticks;
                            }
                        }
                        else if (Trace)
                        {
                            LogMfc.Debug("Invalid phoneNumber: " + sms.ToString());
                        }
                    }
                }
                // The mark is stored even when a listing failed, so messages already handled are
                // not handled again.
                p.LastMessageReceivedTicks = newest;
                if (reason == "")
                {
                    if (Trace)
                    {
                        LogMfc.Debug("Connected ok on " + p.Name);
                    }
                    // A clean read records the current time as the last successful poll.
                    p.SetValueOkTicks = DateTime.Now.Ticks;
                }
                else
                {
                    // A listing failure resets the modem state and disconnects, like a failed
                    // send.
                    _modemFlag = 0;
                    this._connector.Disconnect();

                    LogMfc.Debug("Receive Failed with " + reason + " ,Port:" + p.Name);

                    MsgMfc.SendMessage(p, SystemMessageId.PortGetValueFailed, new[] { reason });
                }
                return;
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc("Receive Failed", ex);
                MsgMfc.SendMessage(p, SystemMessageId.PortGetValueFailed, new[] { ex.Message, reason });

                return;
            }
            finally
            {
                Monitor.Exit(this._connectInfo.LockObject);
                Monitor.Exit(p.LockObject);
                if (Trace)
                {
                    LogMfc.Debug("Monitor.Exit()");
                }
            }

        }

        /// <summary>
        /// Returns an empty string on success, otherwise a short reason naming the failed step.
        /// </summary>
        private string Send(string phoneNumber, string content)
        {
            if (_modemFlag == 2)
            {
                // Text path: the receiver is sent as the hex form of "+" plus the number, so it
                // matches the UCS2 character set chosen during initialization.
                var command = "AT+CMGS=\"" + ConvertMfc.UnicodeStr2HexStr(("+" + phoneNumber)) + "\"";
                if (!ReadData(command, _commandSleepTime, out var reply))
                {
                    return "Set Receiver";
                }
                // The body is hex-encoded and ended by Ctrl-Z (code 26) and a carriage return,
                // which ends message entry; the longer send timeout applies.
                command = ConvertMfc.UnicodeStr2HexStr(content) + char.ConvertFromUtf32(26) + "\r";
                if (!ReadData(command, _sendTimeout, out reply))
                {
                    return "Sending";
                }
                if (reply.EndsWith("\r\nOK\r\n"))
                {
                    return "";
                }
                return "Reply: " + reply;
            }
            if (_modemFlag == 1)
            {
                var pdu = new SmsPdu(new SmsAddress(phoneNumber), content);
                // The length argument is (PduString.Length - 2) / 2, e.g. a 40-character PDU gives
                // 19. Ctrl-Z ends the PDU.
                var command = "AT+CMGW=" + ((pdu.PduString.Length - 2) / 2) + "\r" + pdu.PduString + char.ConvertFromUtf32(26);
                ReadData(command, _sendTimeout, out var reply);
                if (reply.EndsWith("\r\nOK\r\n"))
                {
                    return "";
                }
                // A "> ERROR" ending gets one extra read, and success is accepted only if that
                // second reply ends in OK.
                if (reply.EndsWith("\r\n> ERROR\r\n"))
                {
                    reply = ReadData3(_sendTimeout);
                    if (reply.EndsWith("\r\nOK\r\n"))
                    {
                        return "";
                    }
                }
                return "Reply: " + reply;
            }
            return "SMS Device Wrong";
        }

        /// <summary>
        /// Appends parsed messages of the given status to allSms and merges multipart pieces.
        /// Returns an empty string on success, otherwise a reason.
        /// </summary>
        private string ReadSmsEx(List<SMS> allSms, SmsMessageStatus type)
        {
            if (_modemFlag == 0)
            {
                return "SMS Device Wrong";
            }
            var storage = "CMGR";
            string reply;
            // Except for the modem type flagged by _isTypeDataEx, a storage command must get a
            // valid reply before the list is requested.
            if ((!_isTypeDataEx) && (!ReadData("AT+" + storage + "\"", _sendTimeout, out reply)))
            {
                return "Reply: " + storage;
            }
            if (_modemFlag == 1)
            {
                // The PDU path passes the status as its numeric enum value.
                if (!ReadData("AT+CMGL=" + ((int)type), _sendTimeout, out reply))
                {
                    return "PDU Mode:" + type;
                }
                var lines = reply.Split('\r');
                // Stops two lines short of the end so the PDU line after each header always
                // exists.
                for (var k = 0; k < lines.Length - 2; k++)
                {
                    try
                    {
                        // Matching is case-insensitive on "CMGR: "; the offset + 6 skips exactly
                        // that six-character tag to reach the index field.
                        var n = lines[k].ToUpper().IndexOf(storage + ": ");
                        if (n >= 0)
                        {
                            var fields = lines[k].Substring(n + 6).Split(',', '\r');
                            if (int.TryParse(fields[0], out int index))
                            {
                                var pdu = lines[k + 1];
                                // Strips leading characters below '0', such as the newline left by
                                // splitting on '\r', so the PDU starts at its first hex digit.
                                while ((pdu.Length > 0) && (pdu[0] < '0'))
                                    pdu = pdu.Substring(1);
                                allSms.Add(new SMS(pdu, new SmsMemoryIndex(storage, index)));
                            }
                            else
                            {
                                LogMfc.Debug("SMS Wrong Number:" + fields[0]);
                            }
                            // Skips the PDU line just consumed so it is not examined as a header.
                            k++;
                        }
                    }
                    catch (Exception e)
                    {
                        // A malformed entry is logged and skipped, and the remaining lines are
                        // still read.
                        LogMfc.DebugExc("Error to process PDU", e);
                    }
                }
            }
            else
            {

               // Maps the status to its text-mode name; any status not listed, including
               // ReceivedUnread, becomes "REC UNREAD".
               string status=type switch 
                       { SmsMessageStatus.All => "ALL",SmsMessageStatus.ReceivedRead => "REC READ",SmsMessageStatus.StoredSent => "STO SENT",SmsMessageStatus.StoredUnsent => "STO UNSENT",_ => "REC UNREAD"}; 
                 
                if (!ReadData("AT+CMGL=\"" + status + "\"", _commandSleepTime, out reply))
                {
                    return "Text Mode:" + type;
                }
                try
                {
                    // Each regex match gives one message; a bad date or index is logged and that
                    // match skipped, and the loop moves to the next match.
                    var m = SmsDataString.Match(reply);

                    while (m.Success)
                    {
                        try
                        {
                            if (!PduEx.performDecode(m.Groups[5].Value, out DateTime scts))
                            {
                                LogMfc.Debug("Error Date:" + m.Groups[5].Value);
                            }
                            else
                            {
                                if (int.TryParse(m.Groups[1].Value, out int index))
                                {
                                    allSms.Add(new SMS(
                                        ConvertMfc.HexStr2UnicodeStr(m.Groups[3].Value),
                                        scts,
                                        ConvertMfc.HexStr2UnicodeStr(m.Groups[6].Value),
                                        new SmsMemoryIndex(storage, index)));
                                }
                                else
                                {
                                    LogMfc.Debug("SMS Wrong Number:" + m.Groups[1].Value);
                                }

                            }
                        }
                        catch (Exception e)
                        {
                            LogMfc.DebugExc("Error to process Text", e);
                        }
                        m = m.NextMatch();
                    }
                }
                catch (Exception e2)
                {
                    LogMfc.DebugExc("Error to process Text", e2);
                }
            }
            // Merging runs on the whole list, so parts listed by an earlier call with the same
            // list can join parts listed now.
            Merge(allSms);
            return "";
        }
        /// <summary>
        /// For every first part it appends parts 2..PartCount that match on Reference and sender
        /// and lie within 24 hours. Matched parts are removed and their text and memory locations
        /// added to the first part.
        /// </summary>
        private void Merge(List<SMS> allSms)
        {
            for (var i = 0; i < allSms.Count; i++)
            {
                // Only first parts start a merge; later parts are found by the inner search.
                if (!allSms[i].IsMultipart || (allSms[i].PartNumber != 1)) continue;
                for (var j = 2; j <= allSms[i].PartCount; j++)
                {
                    for (var k = 0; k < allSms.Count; k++)
                    {
                        if (allSms[k].IsMultipart && (allSms[k].PartNumber == j) && (allSms[k].Reference == allSms[i].Reference) && (allSms[k].Sender.Number == allSms[i].Sender.Number))
                        {
                            if (Math.Abs((allSms[k].Time - allSms[i].Time).TotalHours) < 24)
                            {
                                allSms[i].Text += allSms[k].Text;
                                allSms[i].Locations.AddRange(allSms[k].Locations);
                                // Removing an entry before i shifts the first part down one place,
                                // so i is decreased to keep pointing at it. E.g. [part2, part1]
                                // with i = 1: removing index 0 makes i = 0.
                                allSms.RemoveAt(k);
                                if (k < i)
                                {
                                    i--;
                                }
                                // The message counts as complete only once the last part number is
                                // joined. A missing middle part is skipped and the rest are still
                                // appended.
                                if (j == allSms[i].PartCount)
                                {
                                    allSms[i].IsMultipart = false;
                                }
                                // Only the first matching entry for each part number is taken.
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every stored location of the message, e.g. all parts of a merged one. Returns an
        /// empty string, or the reason from the last failed location.
        /// </summary>
        private string Delete(SMS sms)
        {
            var reason = "";
            for (var i = 0; i < sms.Locations.Count; i++)
            {
                // Except for the modem type flagged by _isTypeDataEx, the storage command must get
                // a valid reply before AT+CMGD is sent for that index.
                if (_isTypeDataEx || ReadData("AT+" + sms.Locations[i].Storage + "\"", _commandSleepTime, out var reply))
                {
                    if (!ReadData("AT+CMGD=" + sms.Locations[i].Index, _commandSleepTime, out reply))
                    {
                        reason = "Reply: " + sms.Locations[i].Index;
                    }
                }
                else
                {
                    reason = "Reply: " + sms.Locations[i].Storage;
                }
            }
            return reason;
        }


        /// <summary>
        /// Valid means the reply is non-empty and ends with "\r\nOK\r\n" or "\r\n&gt; ERROR\r\n";
        /// any other reply, including a bare "&gt; " prompt, returns false but is still passed out.
        /// </summary>
        private bool ReadData(string sendData, int timeOut, out string reply)
        {
            if (Trace)
            {
                LogMfc.Debug("Starting Send " + sendData);
            }
            // The command is written only if discarding the buffers succeeds, so stale input is
            // not mistaken for this reply.
            if (_serialPortConnector.DiscardBuffer())
            {
                byte[] data = Encoding.ASCII.GetBytes(sendData + '\r');
                _serialPortConnector.SerialPort.BaseStream.Write(data, 0, data.Length);
            }
            if (timeOut > 0)
            {

                // The full timeout is slept before reading, so each call takes at least that long,
                // e.g. 300 ms per short command.
                Thread.Sleep(timeOut);
            }
            // The same timeout is then used again as the budget for each byte of the reply.
            reply = ReadData3(timeOut);
            if ((reply.Length == 0) || (!reply.EndsWith("\r\nOK\r\n") && (!reply.EndsWith("\r\n> ERROR\r\n"))))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads one byte at a time until the last characters end with "\r\nOK\r\n", "\r\n&gt;
        /// ERROR\r\n" or the "&gt; " input prompt. A timeout returns the text collected so far.
        /// </summary>
        private string ReadData3(int timeOut)
        {
            var sb = new StringBuilder();
            // The port timeout is set per call because the send path and the command path use
            // different values.
            _serialPortConnector.SerialPort.ReadTimeout = timeOut;
            var tail = string.Empty;
            int nextByte;
            do
            {
                try
                {
                    nextByte = -1;
                    // Polls about every 10 ms, e.g. 300 ms allows up to 30 attempts. With a
                    // timeout of 0 or less no attempt is made, so the read ends at once.
                    for (var i = timeOut; (nextByte == -1) && (i > 0); i -= 10)
                    {
                        nextByte = _serialPortConnector.ReadByte();
                        Thread.Sleep(10);
                    }
                    if (nextByte != -1)
                    {
                        var ch = (char)nextByte;
                        sb.Append(ch);
                        tail += ch;
                    }
                    // Only the last ten characters are kept for the end check, so the check does
                    // not grow with long replies.
                    if (tail.Length > 10)
                    {
                        tail = tail.Substring(tail.Length - 10, 10);
                    }
                    // No byte within the budget ends the reply: what was received is returned
                    // rather than treated as an error.
                    if (nextByte == -1)
                    {
                        LogMfc.Debug("TimeOut:" + sb.ToString());
                        if (Trace)
                        {
                            LogMfc.Debug("End Reply:" + sb.ToString());
                        }

                        return sb.ToString();
                    }


                }
                catch (TimeoutException)
                {
                    // A read timeout from the port ends the reply the same way as the polling
                    // budget.
                    LogMfc.Debug("TimeOut:" + sb.ToString());
                    if (Trace)
                    {
                        LogMfc.Debug("End Reply:" + sb.ToString());
                    }


                    return sb.ToString();
                }
            } while (!tail.EndsWith("\r\nOK\r\n") && (!tail.EndsWith("\r\n> ERROR\r\n") && (!tail.EndsWith("> "))));
            if (Trace)
            {
                LogMfc.Debug("End Reply:" + sb.ToString());
            }

            return sb.ToString();
        }

    }
}
