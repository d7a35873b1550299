/*
 * Maps connector values to and from hardware pins that appear as files, such as GPIO value files,
 * PWM channel folders and text value files. AllocatePin opens a handle's streams.
 * GetPortConnectorValue and SetPortConnectorValue convert connector values through
 * ReadGpio/ReadPin and WriteGpio/WritePin/WriteString. Every stream access goes through
 * LockStream/UnlockStream, which lock the whole file, pause briefly and rewind to offset 0, so
 * reused streams always read and write from the start. One read buffer and one timeout pin are
 * shared by all calls on an instance. ReadPin arms a one-second timer that reopens the pin's
 * streams if a read is still running.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Lorralor.Assemble.Model.Common;

using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.Torvonix;

namespace Lorralor.Assemble.Model.Communication.Linux
{
	public class FileConnectionDriver
	{
		/// <summary>
		/// Gates most debug logging; errors in ReadGpio, WriteGpio, ReadPin and the timeout
		/// callback are logged whether or not it is set.
		/// </summary>
		private bool traceEnabled;

		/// <summary>
		/// Used wherever the device file must already exist; opening then fails instead of creating
		/// a file.
		/// </summary>
		private FileMode openMode = FileMode.Open;

		/// <summary>
		/// Used only by OpenStream for non-read streams, so a missing file in an existing folder is
		/// created.
		/// </summary>
		private FileMode createMode = FileMode.OpenOrCreate;

		/// <summary>
		/// Started by ReadPin for 1000 ms and stopped in its finally block; on expiry OnReadTimeout
		/// reopens timeoutPin's streams.
		/// </summary>
		private TimerMfc readTimer;

		/// <summary>
		/// Set just before the timer starts and cleared both in ReadPin's finally block and in the
		/// callback; when it is null, the callback does nothing.
		/// </summary>
		private FilePinHandle timeoutPin;

		/// <summary>
		/// Caps each ReadStreamText call at 200 bytes; longer file content is cut off.
		/// </summary>
		private byte[] readBuffer = new byte[200];

		/// <summary>Folder of the GPIO sysfs class; a setting, so a run can point it at a folder of its own.</summary>
		public static string GpioRoot = "/sys/class/gpio";

		public bool Trace
		{
			get
			{
				return traceEnabled;
			}
			set
			{
				traceEnabled = value;
			}
		}

		public FileConnectionDriver()
		{
			readTimer = new TimerMfc(OnReadTimeout, null);
		}

		/// <summary>
		/// Returns whether the read produced a value. The connector is written in every case, so a
		/// failed read replaces its previous value with the ReadError marker. GPIO and Boolean pins
		/// map their bit to Max or Min; other pins go through ReadPin.
		/// </summary>
		public bool GetPortConnectorValue(PortConnector connector, FilePinHandle iopath)
		{
			DoubleN value = (DoubleN)NullReasons.ReadError;
			bool result = false;
			if (iopath.MultiConfig == MultiPinConfig.GPIO || iopath.MultiConfig == MultiPinConfig.Boolean)
			{
				bool? gpioState = ReadGpio(iopath);
				if (gpioState.HasValue)
				{
					value = (DoubleN)(gpioState.Value ? connector.Max : connector.Min);
				}
				result = gpioState.HasValue;
			}
			else
			{
				// Boolean connectors get the unscaled reading so it can be compared against the
				// pin's Limit.
				DoubleN reading = ReadPin(iopath, connector.ValueType != PortConnectorValueTypes.Boolean);
				if (reading.HasValue)
				{
					switch (connector.ValueType)
					{
					case PortConnectorValueTypes.Number:
						// Clamps to the connector range: with Min 0, Max 100 and a reading of 130,
						// the value becomes 100.
						if (reading.Value < connector.Min)
						{
							value = (DoubleN)connector.Min;
						}
						else if (reading.Value > connector.Max)
						{
							value = (DoubleN)connector.Max;
						}
						else
						{
							value = (DoubleN)reading.Value;
						}
						result = true;
						break;
					case PortConnectorValueTypes.Boolean:
						// Thresholds the raw reading: with Limit 512, a reading of 300 gives Min
						// and a reading of 512 gives Max.
						if (reading.Value < iopath.Limit)
						{
							value = (DoubleN)connector.Min;
						}
						else
						{
							value = (DoubleN)connector.Max;
						}
						result = true;
						break;
					case PortConnectorValueTypes.String:
						if (reading.IsString)
						{
							value = reading;
						}
						else
						{
							value = new DoubleN(reading.ToString());
						}
						result = true;
						break;
					}
				}
			}
			// String connectors take the value directly; the others go through SetValueFromPin,
			// passing whether the connector is an input.
			if (connector.ValueType == PortConnectorValueTypes.String)
			{
				connector.Value = value;
			}
			else
			{
				connector.SetValueFromPin(value, false, connector.IsInput);
			}
			return result;
		}

		/// <summary>
		/// Does nothing when the connector has no value. Otherwise picks a write path by pin
		/// configuration: bit, PWM percentage, plain text, or a scaled number.
		/// </summary>
		public void SetPortConnectorValue(PortConnector connector, FilePinHandle iopath)
		{
			if (connector.Value.HasValue)
			{
				if (iopath.MultiConfig == MultiPinConfig.GPIO || iopath.MultiConfig == MultiPinConfig.Boolean)
				{
					// Any value other than Min writes '1': with Min 0 and Max 1, a value of 1
					// gives true and 0 gives false.
					WriteGpio(iopath, connector.Value.Value != connector.Min);
				}
				else if (iopath.MultiConfig == MultiPinConfig.PWM)
				{
					// The percentage divides by the range but does not subtract Min first, so it
					// matches Value only when Min is 0: with Min = 0, Max = 255 and Value = 51,
					// percent = 20.
					double percent = connector.Value.Value * 100 / (connector.Max - connector.Min);
					if (Trace)
					{
						LogMfc.Debug("PWM " + iopath.Name + " rawvalue=" + connector.Value.Value.ToString() + " Percent=" + percent.ToString());
					}
					WritePin(iopath, percent);
				}
				else if (iopath.MultiConfig == MultiPinConfig.String)
				{
					// Text is written as is, with no scaling or clamping.
					WriteString(iopath, connector.Value.ToString());
				}
				else
				{
					// WritePin converts with ScaleList or Scale and then clamps to PinMin..PinMax.
					WritePin(iopath, connector.Value.Value);
				}
			}
		}

		/// <summary>
		/// Opens or reopens the handle's streams. GPIO pins first have PinPath1 rebuilt from their
		/// Gpio number. PWM pins treat PinPath1 as a channel folder, configure it and open its
		/// duty_cycle file. Other pins use OpenPinStreams, and outputs then get a starting value.
		/// </summary>
		public void AllocatePin(FilePinHandle iopath)
		{
			if (traceEnabled)
			{
				LogMfc.Debug("AllocatePin " + iopath.ToString());
			}
			if (iopath.MultiConfig == MultiPinConfig.GPIO)
			{
				// Overwrites PinPath1, so any path configured for a GPIO pin is replaced.
				ResolveGpioPath(iopath);
			}
			if (iopath.MultiConfig == MultiPinConfig.PWM)
			{
				if (iopath.PinStream1 != null)
				{
					// Closes the existing stream first, so reallocation does not leave the old one
					// open.
					ClosePin(iopath);
				}
				int separatorIndex = iopath.PinPath1.LastIndexOf(Path.DirectorySeparatorChar);
				// A separator at index 0 or 1, or no separator at all (e.g. "/pwm0" or "pwm0"),
				// ends allocation with no stream.
				if (separatorIndex < 2)
				{
					return;
				}
				string directory = iopath.PinPath1.Substring(0, separatorIndex);
				if (Directory.Exists(directory))
				{
					// Passes PinMax as the duty cycle, so ConfigurePwm writes the same number to
					// duty_cycle and period.
					ConfigurePwm(iopath, iopath.PinMax);
					if (Directory.Exists(iopath.PinPath1))
					{
						string path = Path.Combine(iopath.PinPath1, "duty_cycle");
						try
						{
							// A failed open is only logged, leaving PinStream1 null.
							iopath.PinStream1 = new FileStream(path, openMode, FileAccess.ReadWrite, FileShare.ReadWrite);
						}
						catch (Exception ex)
						{
							if (traceEnabled)
							{
								LogMfc.Debug("Error Open Stream=" + ex.Message + " path=" + path);
							}
						}
					}
					else if (traceEnabled)
					{
						LogMfc.Debug("Error Open Stream fail, path inaccessibel=" + iopath.PinPath1);
					}
				}
				else if (traceEnabled)
				{
					LogMfc.Debug("Error Open Stream fail, dir not found path=" + directory);
				}
			}
			else
			{
				OpenPinStreams(iopath);
				// Only outputs with a persistent stream get a starting value; write-only pins
				// leave PinStream1 null and are skipped.
				if (iopath.Direction == PinDirection.Output && iopath.PinStream1 != null)
				{
					if (iopath.MultiConfig == MultiPinConfig.GPIO || iopath.MultiConfig == MultiPinConfig.Boolean)
					{
						if (traceEnabled)
						{
							LogMfc.Debug("GPIO Output LOW " + iopath.ToString());
						}
						// GPIO and Boolean outputs start at '0'.
						WriteGpio(iopath, false);
					}
					else if (iopath.MultiConfig != MultiPinConfig.PWM && iopath.MultiConfig != MultiPinConfig.String)
					{
						if (traceEnabled)
						{
							LogMfc.Debug("Pin init Value=" + iopath.PinMin.ToString() + " / " + iopath.ToString());
						}
						// PinMin is passed as a connector-side value, so WritePin still applies
						// ScaleList or Scale before clamping.
						WritePin(iopath, iopath.PinMin);
					}
				}
			}
			if (traceEnabled)
			{
				LogMfc.Debug("AllocatePin done " + iopath.ToString());
			}
		}

		/// <summary>
		/// Opens PinPath1 with Open for GPIO, Input and Inactive pins, and with OpenOrCreate
		/// otherwise. If an output cannot be opened read-write, a write-only open is tried; if it
		/// succeeds, the pin is marked write-only and each later write reopens the file.
		/// </summary>
		private void OpenPinStreams(FilePinHandle handle)
		{
			if (handle.PinStream1 != null)
			{
				ClosePin(handle);
			}
			try
			{
				// Cleared before each attempt, so an earlier write-only state does not carry over
				// to a pin that now opens normally.
				handle.PinStream1IsWriteOnly = false;
				handle.PinStream1 = OpenStream(handle.PinPath1, handle.MultiConfig == MultiPinConfig.GPIO || handle.Direction == PinDirection.Input || handle.Direction == PinDirection.Inactive);
			}
			catch (Exception ex)
			{
				if (handle.Direction == PinDirection.Output)
				{
					try
					{
						// Only probes access; the stream is closed at once and only the flag
						// remains.
						FileStream stream = new FileStream(handle.PinPath1, openMode, FileAccess.Write, FileShare.ReadWrite);
						try
						{
							handle.PinStream1IsWriteOnly = true;
							stream.Close();
						}
						finally
						{
							((IDisposable)stream)?.Dispose();
						}
					}
					catch (Exception ex2)
					{
						if (traceEnabled)
						{
							LogMfc.Debug("Error AllocatePin WriteOnly=" + ex2.Message + " stream1=" + handle.PinPath1);
						}
					}
				}
				else if (traceEnabled)
				{
					LogMfc.Debug("Error AllocatePin=" + ex.Message + " stream1=" + handle.PinPath1);
				}
			}
			// Opened outside the try, so a failure here propagates to the caller; OnReadTimeout
			// catches it but AllocatePin does not.
			if (handle.MultiConfig == MultiPinConfig.PT1000)
			{
				handle.PinStream2 = OpenStream(handle.PinPath2, true);
			}
		}

		/// <summary>
		/// Returns null when the folder part cannot be taken or does not exist. With "/sys/x/value"
		/// the folder checked is "/sys/x". Both modes share ReadWrite access with other openers.
		/// </summary>
		private FileStream OpenStream(string path, bool read)
		{
			int separatorIndex = path.LastIndexOf(Path.DirectorySeparatorChar);
			if (separatorIndex < 2)
			{
				return null;
			}
			string directory = path.Substring(0, separatorIndex);
			if (Directory.Exists(directory))
			{
				if (read)
				{
					return new FileStream(path, openMode, FileAccess.ReadWrite, FileShare.ReadWrite);
				}
				return new FileStream(path, createMode, FileAccess.ReadWrite, FileShare.ReadWrite);
			}
			if (traceEnabled)
			{
				LogMfc.Debug("Error AllocatePin dir not found =" + directory);
			}
			return null;
		}

		/// <summary>
		/// Polls until the pin reads waitForUp, returning true on a match. It sleeps before every
		/// read, so at least sleepMS passes even when the pin already matches. A null read counts
		/// as no match. breakNow is checked after each failed poll, so a caller holding the
		/// reference can cancel.
		/// </summary>
		public bool WaitGpio(FilePinHandle iopath, bool waitForUp, int waitMS, int sleepMS, ref bool breakNow, bool trace)
		{
			if (iopath.PinStream1 == null)
			{
				if (traceEnabled)
				{
					LogMfc.Debug("Error WaitGpio PinStream1==null ");
				}
				return false;
			}
			if (iopath.MultiConfig != MultiPinConfig.GPIO && iopath.MultiConfig != MultiPinConfig.Boolean)
			{
				if (traceEnabled)
				{
					LogMfc.Debug("Error WaitGpio MultiConfig==null ");
				}
				return false;
			}
			DateTime start = DateTime.UtcNow;
			bool? state = default(bool?);
			int ellapsedMs = 0;
			SleepAndReadGpio(sleepMS, iopath, start, out state, out ellapsedMs);
			while (!state.HasValue || state != waitForUp)
			{
				if (breakNow)
				{
					if (trace)
					{
						LogMfc.Debug("BreakNow after " + ellapsedMs.ToString() + "ms");
					}
					return false;
				}
				// Time is measured from the start and checked only after a failed read: with
				// waitMS 100 and sleepMS 30, reads fall near 30, 60, 90 and 120 ms, and it gives
				// up after the fourth.
				if (ellapsedMs >= waitMS)
				{
					if (trace)
					{
						LogMfc.Debug("Timeout after " + ellapsedMs.ToString() + "ms");
					}
					return false;
				}
				SleepAndReadGpio(sleepMS, iopath, start, out state, out ellapsedMs);
			}
			return true;
		}

		/// <summary>
		/// Elapsed time is the total since tStart, not per call, and includes the read time.
		/// </summary>
		private void SleepAndReadGpio(int sleepMS, FilePinHandle handle, DateTime tStart, out bool? ret, out int ellapsedMs)
		{
			Thread.Sleep(sleepMS);
			ret = ReadGpio(handle);
			ellapsedMs = (int)(DateTime.UtcNow - tStart).TotalMilliseconds;
		}

		public void ReleasePin(FilePinHandle iopath)
		{
			try
			{
				ClosePin(iopath);
			}
			catch (Exception ex)
			{
				if (traceEnabled)
				{
					LogMfc.Debug("ReleasePin Fehler " + iopath.Name + " " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Close and Dispose are each caught separately, so one failing does not stop the rest.
		/// Only PinStream1 is set back to null.
		/// </summary>
		private void ClosePin(FilePinHandle handle)
		{
			if (handle.PinStream1 != null)
			{
				if (traceEnabled)
				{
					LogMfc.Debug("Close IO " + handle.ToString());
				}
				try
				{
					handle.PinStream1.Close();
				}
				catch (Exception ex)
				{
					if (traceEnabled)
					{
						LogMfc.Debug("Error close pinstream1=" + ex.Message);
					}
				}
				try
				{
					handle.PinStream1.Dispose();
				}
				catch (Exception ex2)
				{
					if (traceEnabled)
					{
						LogMfc.Debug("Error dispose pinstream1=" + ex2.Message);
					}
				}
				handle.PinStream1 = null;
			}
			if (handle.PinStream2 != null)
			{
				try
				{
					handle.PinStream2.Close();
				}
				catch (Exception ex3)
				{
					if (traceEnabled)
					{
						LogMfc.Debug("Error close PinStream2=" + ex3.Message);
					}
				}
				try
				{
					handle.PinStream2.Dispose();
				}
				catch (Exception ex4)
				{
					if (traceEnabled)
					{
						LogMfc.Debug("Error dispose PinStream2=" + ex4.Message);
					}
				}
			}
			if (traceEnabled)
			{
				LogMfc.Debug("Close Io done" + handle.ToString());
			}
		}

		/// <summary>
		/// Write-only pins reopen the file for each write; other pins reuse PinStream1. With
		/// neither, nothing is written. IOSync pins call SyncFat32Linux after writing.
		/// </summary>
		public void WriteGpio(FilePinHandle iopath, bool value)
		{
			if (traceEnabled)
			{
				LogMfc.Debug("WriteGpio " + value.ToString() + " / " + iopath.ToString());
			}
			try
			{
				if (iopath.PinStream1IsWriteOnly)
				{
					FileStream stream = new FileStream(iopath.PinPath1, openMode, FileAccess.Write, FileShare.ReadWrite);
					try
					{
						WriteGpioValue(stream, value);
						stream.Close();
					}
					finally
					{
						((IDisposable)stream)?.Dispose();
					}
				}
				else if (iopath.PinStream1 != null)
				{
					WriteGpioValue(iopath.PinStream1, value);
					if (iopath.Direction == PinDirection.IOSync)
					{
						ModulIO.SyncFat32Linux();
					}
				}
			}
			catch (Exception ex)
			{
				LogMfc.Debug("WriteInput Fehler " + iopath.Name + " " + ex.Message);
			}
			if (traceEnabled)
			{
				LogMfc.Debug("WriteGpio done" + iopath.ToString());
			}
		}

		private static void WriteGpioValue(FileStream stream, bool value)
		{
			try
			{
				LockStream(stream);
				// Writes one ASCII byte, '1' (49) or '0' (48), at offset 0, because LockStream has
				// already rewound the stream.
				stream.WriteByte((byte)(value ? 49 : 48));
				stream.Flush();
			}
			finally
			{
				UnlockStream(stream);
			}
		}

		/// <summary>
		/// Only acts on PWM pins. It writes enable 0, period 0, polarity, duty_cycle and then
		/// period PinMax. Each entry is written separately, and WriteFileEntry catches its own
		/// errors, so one failed entry does not stop the later ones.
		/// </summary>
		private void ConfigurePwm(FilePinHandle handle, long value)
		{
			if (handle.MultiConfig != MultiPinConfig.PWM)
			{
				return;
			}
			if (traceEnabled)
			{
				LogMfc.Debug("write pwm=" + value.ToString() + " / " + handle.ToString());
			}
			try
			{
				if (Directory.Exists(handle.PinPath1))
				{
					if (traceEnabled)
					{
						LogMfc.Debug("write pwm" + value.ToString() + " /dir exists " + handle.PinPath1);
					}
					WriteFileEntry(Path.Combine(handle.PinPath1, "enable"), "0");
					WriteFileEntry(Path.Combine(handle.PinPath1, "period"), "0");
					WriteFileEntry(Path.Combine(handle.PinPath1, "polarity"), "normal");
					WriteFileEntry(Path.Combine(handle.PinPath1, "duty_cycle"), value.ToString());
					WriteFileEntry(Path.Combine(handle.PinPath1, "period"), handle.PinMax.ToString());
				}
				else if (traceEnabled)
				{
					LogMfc.Debug("Error write pwm /dir not found =" + handle.PinPath1);
				}
			}
			catch (Exception ex)
			{
				if (traceEnabled)
				{
					LogMfc.Debug("WritePin Fehler PinStream=null " + handle.Name + " " + ex.Message);
				}
			}
			if (traceEnabled)
			{
				LogMfc.Debug("write pwmdone" + handle.ToString());
			}
		}

		/// <summary>
		/// PT1000 pins are read-only and are ignored. The value is converted by PWM percentage,
		/// ScaleList, Scale or as raw, then clamped. With Scale 10, value 3.75, PinMin 0 and PinMax
		/// 100, the pin gets "37".
		/// </summary>
		public void WritePin(FilePinHandle iopath, double value)
		{
			if (iopath.MultiConfig == MultiPinConfig.PT1000)
			{
				return;
			}
			try
			{
				double pinValue = 0.0;
				if (iopath.MultiConfig == MultiPinConfig.PWM)
				{
					// value is a percentage of PinMax: with PinMax = 20000 and value = 25,
					// pinValue = 5000.
					pinValue = iopath.PinMax * value / 100.0;
					if (traceEnabled)
					{
						LogMfc.Debug("WritePin PWMvalue=" + pinValue.ToString() + " = pinmax=" + iopath.PinMax.ToString() + " * value=" + value.ToString() + " / " + iopath.ToString());
					}
				}
				else if (iopath.ScaleList != null)
				{
					double? scaled = iopath.ScaleList.ConvertLineY(value, iopath.DecimalPlaces);
					if (!scaled.HasValue)
					{
						// ScaleList gives null when it cannot convert, and then nothing is
						// written.
						return;
					}
					if (traceEnabled)
					{
						LogMfc.Debug("Write value Scalelist " + iopath.ToString() + " Value=" + value.ToString() + "  convToPinValue=" + scaled.ToString());
					}
					pinValue = scaled.Value;
				}
				else if (iopath.Scale.HasValue)
				{
					pinValue = value * iopath.Scale.Value;
					if (traceEnabled)
					{
						LogMfc.Debug("WritePin " + pinValue.ToString() + " = value=" + value.ToString() + " * scale=" + iopath.Scale.Value.ToString() + " / " + iopath.ToString());
					}
				}
				else
				{
					pinValue = value;
					if (traceEnabled)
					{
						LogMfc.Debug("WritePin rawvalue=" + pinValue.ToString() + " / " + iopath.ToString());
					}
				}
				if (pinValue < iopath.PinMin)
				{
					pinValue = iopath.PinMin;
				}
				else if (pinValue > iopath.PinMax)
				{
					pinValue = iopath.PinMax;
				}
				// The cast truncates toward zero, so 37.9 becomes 37 and -2.7 becomes -2.
				WriteString(iopath, ((long)pinValue).ToString());
			}
			catch (Exception ex)
			{
				if (traceEnabled)
				{
					LogMfc.Debug("WritePin Fehler PinStream=null " + iopath.Name + " " + ex.Message);
				}
			}
			if (traceEnabled)
			{
				LogMfc.Debug("WritePin done" + iopath.ToString());
			}
		}

		/// <summary>
		/// Uses the same write-only or persistent split as WriteGpio, but logs errors only when
		/// tracing.
		/// </summary>
		private void WriteString(FilePinHandle handle, string value)
		{
			try
			{
				if (handle.PinStream1IsWriteOnly)
				{
					FileStream stream = new FileStream(handle.PinPath1, openMode, FileAccess.Write, FileShare.ReadWrite);
					try
					{
						WriteStreamText(stream, value);
						stream.Close();
					}
					finally
					{
						((IDisposable)stream)?.Dispose();
					}
				}
				else if (handle.PinStream1 != null)
				{
					WriteStreamText(handle.PinStream1, value);
					if (handle.Direction == PinDirection.IOSync)
					{
						ModulIO.SyncFat32Linux();
					}
				}
			}
			catch (Exception ex)
			{
				if (traceEnabled)
				{
					LogMfc.Debug("WriteString Fehler " + handle.Name + " " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Each char is cast to a byte, keeping only its low 8 bits. The length is then cut to the
		/// text length, so writing "100" over "2000" leaves "100" rather than "1000".
		/// </summary>
		private void WriteStreamText(FileStream stream, string value)
		{
			try
			{
				LockStream(stream);
				for (int i = 0; i < value.Length; i++)
				{
					stream.WriteByte((byte)value[i]);
				}
				if (stream.Length != value.Length)
				{
					stream.SetLength(value.Length);
				}
				stream.Flush();
			}
			finally
			{
				UnlockStream(stream);
			}
		}

		/// <summary>
		/// Allocates the pin when it has no stream. It reads the first byte after rewinding: '0'
		/// gives false and '1' gives true. Any other byte, end of file or an exception gives null.
		/// The finally block unlocks even when a case returns.
		/// </summary>
		public bool? ReadGpio(FilePinHandle iopath)
		{
			bool? result;
			if (iopath.PinStream1 == null)
			{
				AllocatePin(iopath);
				if (iopath.PinStream1 == null)
				{
					result = null;
					return result;
				}
			}
			try
			{
				LockStream(iopath.PinStream1);
				int byteRead = iopath.PinStream1.ReadByte();
				if (byteRead > 0)
				{
					switch ((char)byteRead)
					{
					case '0':
						result = false;
						return result;
					case '1':
						result = true;
						return result;
					}
				}
			}
			catch (Exception ex)
			{
				LogMfc.Debug("read gpio io=" + iopath.Gpio.ToString() + " error=" + ex.Message);
			}
			finally
			{
				UnlockStream(iopath.PinStream1);
			}
			return null;
		}

		/// <summary>
		/// Runs on the timer if a ReadPin call has not finished within one second. It reopens that
		/// pin's streams, and OpenPinStreams first closes the current ones.
		/// </summary>
		private void OnReadTimeout(object state)
		{
			if (timeoutPin == null)
			{
				return;
			}
			if (traceEnabled)
			{
				LogMfc.Debug("TimerReadFileBinding Timeout " + timeoutPin.ToString());
			}
			try
			{
				OpenPinStreams(timeoutPin);
			}
			catch (Exception ex)
			{
				LogMfc.Debug("Error ReadPin binding timeout=" + ex.Message + " / " + timeoutPin.ToString());
			}
			finally
			{
				timeoutPin = null;
			}
		}

		/// <summary>
		/// Pins without usable streams are allocated first. PWM and Inactive pins always fail, even
		/// after allocation. Single pins parse one number and may scale it; PT1000 pins combine two
		/// readings into a temperature; String pins return the raw text. Other configurations,
		/// parse failures and exceptions return the empty result.
		/// </summary>
		public DoubleN ReadPin(FilePinHandle pinPath, bool scale)
		{
			if (pinPath.PinStream1 == null || (pinPath.MultiConfig == MultiPinConfig.PT1000 && pinPath.PinStream2 == null) || pinPath.MultiConfig == MultiPinConfig.PWM || pinPath.Direction == PinDirection.Inactive)
			{
				AllocatePin(pinPath);
				if (pinPath.PinStream1 == null || (pinPath.MultiConfig == MultiPinConfig.PT1000 && pinPath.PinStream2 == null) || pinPath.MultiConfig == MultiPinConfig.PWM || pinPath.Direction == PinDirection.Inactive)
				{
					if (traceEnabled)
					{
						LogMfc.Debug("ReadPin failed=" + pinPath.ToString());
					}
					return (DoubleN)(DummyClass)null;
				}
			}
			// The timer is armed after allocation, so only the read itself is timed.
			timeoutPin = pinPath;
			readTimer.Start(1000);
			if (traceEnabled)
			{
				LogMfc.Debug("ReadPin =" + pinPath.ToString());
			}
			try
			{
				StringBuilder builder = new StringBuilder();
				ReadStreamText(pinPath.PinStream1, builder);
				string text = builder.ToString();
				switch (pinPath.MultiConfig)
				{
				case MultiPinConfig.Single:
				{
					double rawValue = default(double);
					DoubleN value = (DoubleN)0.0;
					if (text.Length > 0 && ConvertMfc.TryParseAnyDouble(text, out rawValue))
					{
						if (scale)
						{
							if (pinPath.ScaleList != null)
							{
								// The raw value is clamped before conversion: with PinMin 0,
								// PinMax 1023 and a raw value of 1100, ConvertLine gets 1023.
								if (rawValue > pinPath.PinMax)
								{
									rawValue = pinPath.PinMax;
								}
								else if (rawValue < pinPath.PinMin)
								{
									rawValue = pinPath.PinMin;
								}
								value = pinPath.ScaleList.ConvertLine(rawValue);
								if (traceEnabled)
								{
									LogMfc.Debug("Pinconvert " + pinPath.ToString() + " converted=" + value.ToString() + " value=" + rawValue.ToString());
								}
							}
							else if (pinPath.Scale.HasValue)
							{
								// Divides by Scale, the inverse of WritePin's multiply: with Scale
								// 10, a raw 375 reads as 37.5.
								value = (DoubleN)(rawValue / pinPath.Scale.Value);
								if (traceEnabled)
								{
									LogMfc.Debug("PinRead " + value.ToString() + " rawvalue=" + rawValue.ToString() + " / pin.scale=" + pinPath.Scale.Value.ToString());
								}
							}
							else
							{
								value = (DoubleN)rawValue;
								if (traceEnabled)
								{
									LogMfc.Debug("PinRead " + value.ToString());
								}
							}
						}
						else
						{
							value = (DoubleN)rawValue;
							if (traceEnabled)
							{
								LogMfc.Debug("PinRead " + pinPath.ToString() + " =" + value.ToString());
							}
						}
						return value;
					}
					if (traceEnabled)
					{
						LogMfc.Debug("PinRead convert error=" + text);
					}
					break;
				}
				case MultiPinConfig.PT1000:
				{
					double firstValue = 0.0;
					double secondValue = 0.0;
					builder.Clear();
					ReadStreamText(pinPath.PinStream2, builder);
					string secondText = builder.ToString();
					if (traceEnabled)
					{
						LogMfc.Debug("PinRead " + text + " #2=" + secondText);
					}
					// The first text is parsed with TryParseAnyDouble and the second with
					// double.TryParse under the current culture.
					if (text.Length > 0 && ConvertMfc.TryParseAnyDouble(text, out firstValue) && secondText.Length > 0 && double.TryParse(secondText, out secondValue))
					{
						// A second value at or below 1.0, including 0, leaves through break, and
						// the method returns the empty result.
						if (secondValue > 1.0)
						{
							// With firstValue = 1000 and secondValue = 1100, resistance = 1000 and
							// deviation = 0, so the polynomial gives 0; a raw ratio above that gives
							// a positive result.
							double resistance = firstValue * 1100.0 / secondValue;
							double deviation = resistance / 1000.0 - 1.0;
							double temperature = deviation * (255.8723 + deviation * (9.6 + deviation * 0.878));
							if (traceEnabled)
							{
								LogMfc.Debug("PinRead " + text + " #2=" + secondText + " = (" + resistance.ToString() + " / 1000 - 1" + deviation.ToString() + " => r=" + temperature.ToString());
							}
							return (DoubleN)temperature;
						}
						break;
					}
					if (traceEnabled)
					{
						LogMfc.Debug("PinRead convert error=" + text + " <> " + secondText);
					}
					break;
				}
				case MultiPinConfig.String:
					// The text is returned unscaled, including any trailing newline in the file.
					return new DoubleN(text);
				}
			}
			catch (Exception ex)
			{
				LogMfc.Debug("ReadPin=" + pinPath.Name + " error=" + ex.Message);
			}
			finally
			{
				timeoutPin = null;
				readTimer.Stop();
			}
			if (traceEnabled)
			{
				LogMfc.Debug("ReadPin failed " + pinPath.ToString());
			}
			return (DoubleN)(DummyClass)null;
		}

		/// <summary>
		/// Makes one Read call from offset 0. Each byte becomes one char, and bytes beyond 200 are
		/// not read.
		/// </summary>
		private void ReadStreamText(FileStream stream, StringBuilder buffer)
		{
			try
			{
				LockStream(stream);
				int bytesRead = stream.Read(readBuffer, 0, 200);
				for (int i = 0; i < bytesRead; i++)
				{
					buffer.Append((char)readBuffer[i]);
				}
			}
			finally
			{
				UnlockStream(stream);
			}
		}

		/// <summary>
		/// Releases the whole lock range that LockStream took, then waits 2 ms, so each locked
		/// access costs at least about 4 ms.
		/// </summary>
		private static void UnlockStream(FileStream stream)
		{
			stream.Unlock(0L, 2147483647L);
			Thread.Sleep(2);
		}

		/// <summary>
		/// Locks from 0 to int.MaxValue and then rewinds. The rewind is what lets persistent
		/// streams be read and written again from the start.
		/// </summary>
		private static void LockStream(FileStream stream)
		{
			stream.Lock(0L, 2147483647L);
			Thread.Sleep(2);
			stream.Seek(0L, SeekOrigin.Begin);
		}

		private void WriteFileEntry(string dev, string pathEntry, string value)
		{
			WriteFileEntry(Path.Combine(dev, pathEntry), value);
		}

		/// <summary>
		/// Opens with openMode, so the entry must already exist. Errors are logged only when
		/// tracing, and the stream is disposed either way.
		/// </summary>
		private void WriteFileEntry(string stream1Path, string value)
		{
			if (traceEnabled)
			{
				LogMfc.Debug("WritePath " + stream1Path + " val=" + value);
			}
			try
			{
				FileStream stream = new FileStream(stream1Path, openMode, FileAccess.ReadWrite, FileShare.ReadWrite);
				try
				{
					WriteStreamText(stream, value);
				}
				finally
				{
					((IDisposable)stream)?.Dispose();
				}
			}
			catch (Exception ex)
			{
				if (traceEnabled)
				{
					LogMfc.Debug("WriteFileEntry=" + ex.Message + " name=" + stream1Path + " val=" + value + "set force");
				}
			}
			if (traceEnabled)
			{
				LogMfc.Debug("WriteFileEntry done" + stream1Path + " val=" + value);
			}
		}

		/// <summary>
		/// Looks for "gpio" plus the number under GpioRoot. If that folder is missing, it takes the
		/// first folder whose path begins with that path plus "_gpio"; for Gpio 1 the prefix
		/// "gpio1_gpio" does not match "gpio17_gpio". With no match, the unmatched path is kept.
		/// GetDirectories throws if GpioRoot itself is missing.
		/// </summary>
		private void ResolveGpioPath(FilePinHandle handle)
		{
			string name = string.Format("gpio{0}", new object[1] { handle.Gpio });
			string path = Path.Combine(GpioRoot, name);
			if (!Directory.Exists(path))
			{
				string[] directories = Directory.GetDirectories(GpioRoot);
				foreach (string directory in directories)
				{
					if (directory.StartsWith(path + "_gpio"))
					{
						path = directory;
						break;
					}
				}
			}
			handle.PinPath1 = Path.Combine(path, "value");
			if (traceEnabled)
			{
				LogMfc.Debug("Anschluss=" + handle.Gpio.ToString() + " path=" + handle.PinPath1);
			}
		}
	}
}
