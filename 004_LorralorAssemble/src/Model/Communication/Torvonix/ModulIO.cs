/*
 * Static helpers that talk to bus modules over an IConnectRS485 link and keep schema, config,
 * visualization, firmware and RSS-schema files on the flash volume. Each module call picks a
 * command code and two argument values and passes them, with a fixed-size response buffer, to
 * SendAndReceive. Response bytes are decoded only when the returned ResultInfo reports
 * CanContinue. Schema and config data are stored twice, as a main and a backup file made of
 * 512-byte records: up to 508 data bytes followed by a big-endian CRC32. WriteFileDouble writes
 * both copies block by block, and ReadFileDouble reads them back, switching to the other copy when
 * a block fails its check. WriteFile, WriteFileCrc and WriteFileDouble each call CheckFat32Linux
 * first, do their I/O between ThreadManager.EnterPhysIO and ExitPhysIO, and end with
 * SyncFat32Linux.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Chunk;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication.Torvonix
{
	public static class ModulIO
	{
		/// <summary>
		/// Selects which of the two controllers a PID call targets. Every PID method tests only for
		/// PID1 and sends the second command code for any other value.
		/// </summary>
		public enum PidID : byte
		{
			PID1 = 1,
			PID2
		}

		/// <summary>
		/// Cast to byte and sent as the parameter argument of commands 203/208 and 204/209, so P
		/// goes out as 1 and Mindestdrehzahl as 6.
		/// </summary>
		public enum PidPar : byte
		{
			P = 1,
			I,
			D,
			Runtime,
			Interval,
			Mindestdrehzahl
		}

		/// <summary>
		/// Names without _crc are plain-byte files. The Save methods never write them; they are
		/// only read as a fallback, copied back by File.Copy or deleted after a successful CRC
		/// load.
		/// </summary>
		public const string SchemaFileNameOld = "user.vccs";

		public const string ConfigFileNameOld = "user1.config";

		/// <summary>
		/// The _crc names hold the 508-data-plus-4-CRC block format written by WriteFileDouble or
		/// WriteFileCrc and checked by ReadFileDouble.
		/// </summary>
		public const string SchemaFileNameCrc = "user_crc.vccs";

		public const string ConfigFileNameCrc = "user1_crc.config";

		public const string SchemaRSSFileName = "system_zip.vccs";

		public const string VisualizationFileName = "visualization.vvs";

		public const string VisualizationFileNameTemp = "visualization_temp.vvs";

		/// <summary>
		/// Public and mutable. Changing it alters the first timeout passed by SendPidValue and
		/// ReadPidValue, while their second timeout stays 90.
		/// </summary>
		public static int NormalTimeout = 200;

		/// <summary>
		/// Full paths are built once, in the static field initializers, by joining FlashMfc
		/// directory names and a file name with a backslash.
		/// </summary>
		private static string schemaDirFileNameOld = FlashMfc.SchemaDirectoryName + "\\user.vccs";

		private static string schemaBackupFileNameOld = FlashMfc.BackupDirectoryName + "\\user.vccs";

		private static string configDirFileNameOld = FlashMfc.ConfigDirectoryName + "\\user1.config";

		private static string configBackupFileNameOld = FlashMfc.BackupDirectoryName + "\\user1.config";

		/// <summary>
		/// Main and backup paths come from different FlashMfc directory names. WriteFileDouble and
		/// ReadFileDouble always receive one of each as a pair.
		/// </summary>
		public static string SchemaDirFileNameCrc = FlashMfc.SchemaDirectoryName + "\\user_crc.vccs";

		private static string schemaBackupFileNameCrc = FlashMfc.BackupDirectoryName + "\\user_crc.vccs";

		public static string ConfigDirFileNameCrc = FlashMfc.ConfigDirectoryName + "\\user1_crc.config";

		private static string configBackupFileNameCrc = FlashMfc.BackupDirectoryName + "\\user1_crc.config";

		private static string rssSchemaDirFileName = FlashMfc.SchemaDirectoryName + "\\system_zip.vccs";

		private static string rssSchemaBackupFileName = FlashMfc.BackupDirectoryName + "\\system_zip.vccs";

		private static string visualizationDirFileName = FlashMfc.VisualizationDirectoryName + "\\visualization.vvs";

		/// <summary>
		/// Written with plain WriteFile and read back with LoadFirmware, so this file carries no
		/// CRC blocks.
		/// </summary>
		public static string FirmwareFileName = FlashMfc.FirmwareDirectoryName + "\\firmware.bin";

		/// <summary>
		/// Queries a module's type byte. type stays 0 whenever the call is refused or fails.
		/// </summary>
		public static ResultInfo AskType(IConnectRS485 rs485Instance, ulong modulnummer, out int type, int iTimeout)
		{
			ResultInfo resultInfo;
			type = 0;
			// 65535 is the address SearchModul sends to. Here it is refused with ComPortMissing
			// before anything goes onto the bus.
			if (modulnummer == 65535)
			{
				return new ResultInfo(SystemMessageId.ComPortMissing);
			}
			byte[] response = new byte[6];
			// Command 64 with zero arguments and a 6-byte response. Only byte 3 is used.
			resultInfo = rs485Instance.SendAndReceive(null, false, modulnummer, 64, 0, 0, response, 6, iTimeout, iTimeout, new int[0]);
			if (resultInfo.CanContinue)
			{
				type = response[3];
			}
			return resultInfo;
		}

		/// <summary>
		/// Returns the date string from ReadFirmwareInfo, plus a composite string of hardware name,
		/// date and revision joined by '#'.
		/// </summary>
		public static ResultInfo AskFirmware(IConnectRS485 rs485Instance, ulong modulnummer, out string firmware, out string fullFirmware, int timeout)
		{
			fullFirmware = string.Empty;
			byte hardwareType, revision;
			ResultInfo resultInfo = ReadFirmwareInfo(rs485Instance, modulnummer, out firmware, out hardwareType, out revision, timeout);
			if (resultInfo.CanContinue)
			{
				// Maps the hardware type byte to a fixed name. The case order does not matter,
				// because every case breaks.
				switch (hardwareType)
				{
				case 20:
					fullFirmware = "OIT07_4_3";
					break;
				case 21:
					fullFirmware = "OIT05_4_3";
					break;
				case 22:
					fullFirmware = "OIT07_4_3_fire";
					break;
				case 23:
					fullFirmware = "OIT05_4_3_fire";
					break;
				case 26:
					fullFirmware = "OIT07_7_1";
					break;
				case 25:
					fullFirmware = "OIT09_7_1";
					break;
				case 30:
					fullFirmware = "OIT17_8_1";
					break;
				case 31:
					fullFirmware = "OIT17_9_7";
					break;
				case 24:
					fullFirmware = "OIT17_7_1";
					break;
				}
				// An unmatched hardware type leaves the prefix empty. Type 26 with revision 3
				// gives "OIT07_7_1#" + firmware + "#3", while an unknown type gives "#" + firmware
				// + "#3".
				fullFirmware = fullFirmware + "#" + firmware + "#" + revision;
			}
			return resultInfo;
		}

		/// <summary>
		/// Sends command 66 and reads a 10-byte response. Byte 3 is the hardware type, bytes 4 to 6
		/// the date parts and byte 7 the revision.
		/// </summary>
		private static ResultInfo ReadFirmwareInfo(IConnectRS485 rs485Instance, ulong modulnummer, out string firmware, out byte hardwareType, out byte revision, int timeout)
		{
			firmware = string.Empty;
			hardwareType = 0;
			revision = 0;
			if (modulnummer == 65535)
			{
				return new ResultInfo(SystemMessageId.ComPortMissing);
			}
			byte[] response = new byte[10];
			ResultInfo resultInfo = rs485Instance.SendAndReceive(null, false, modulnummer, 66, 0, 0, response, 10, timeout, timeout, new int[0]);
			if (resultInfo.CanContinue)
			{
				hardwareType = response[3];
				revision = response[7];
				// Byte 4 is an offset from 2000, so the year always has four digits for any byte
				// value.
				int year = 2000 + response[4];
				string day = response[5].ToString();
				if (response[5] < 10)
				{
					day = "0" + response[5].ToString();
				}
				string month = response[6].ToString();
				if (response[6] < 10)
				{
					month = "0" + response[6].ToString();
				}
				// Day and month are zero-padded to two digits, so the result reads as year, month,
				// day with a fixed length of eight characters.
				firmware = year.ToString() + month + day;
			}
			return resultInfo;
		}

		/// <summary>
		/// Sends command 251 to address 65535 and takes the answering module's address and type
		/// from the reply. Both outputs stay 0 when nothing usable comes back.
		/// </summary>
		public static ResultInfo SearchModul(IConnectRS485 rs485Instance, out ulong adresse, out int type, int iTimeout)
		{
			adresse = 0uL;
			type = 0;
			byte[] response = new byte[6];
			ResultInfo resultInfo = rs485Instance.SendAndReceive(null, false, 65535uL, 251, 0, 0, response, 6, iTimeout, iTimeout, new int[0]);
			if (resultInfo.CanContinue)
			{
				// Bytes 1 and 2 form a big-endian 16-bit address, e.g. 0x01 and 0x2C give 256 + 44
				// = 300.
				adresse = (ushort)(response[1] * 256 + response[2]);
				type = response[3];
			}
			return resultInfo;
		}

		/// <summary>
		/// Sends command 65 to the old address with the new address split into two bytes. Values
		/// outside 10..255 are rejected locally with AddressOutOfRange, and nothing is sent.
		/// </summary>
		public static ResultInfo ChangeAddress(IConnectRS485 rs485Instance, ulong oldAddress, ulong newAddress)
		{
			if (newAddress >= 10 && newAddress <= 255)
			{
				// Within the accepted range highByte is always 0 and lowByte equals the address,
				// e.g. 200 gives 0 and 200.
				int highByte = (int)(newAddress / 256);
				int lowByte = (int)(newAddress % 256);
				byte[] response = new byte[6];
				return rs485Instance.SendAndReceive(null, false, oldAddress, 65, highByte, lowByte, response, 6, 50, 50, new int[0]);
			}
			return new ResultInfo(SystemMessageId.AddressOutOfRange);
		}

		/// <summary>
		/// Sends command 250 with both timeout arguments set to 2000, far longer than the 50 used
		/// by most other commands here.
		/// </summary>
		public static ResultInfo ResetModul(IConnectRS485 rs485Instance, ulong modulnummer)
		{
			if (modulnummer == 65535)
			{
				return new ResultInfo(SystemMessageId.ComPortMissing);
			}
			byte[] response = new byte[6];
			return rs485Instance.SendAndReceive(null, false, modulnummer, 250, 0, 0, response, 6, 2000, 2000, new int[0]);
		}

		/// <summary>
		/// Starts a controller with command 200 for PID1 or 205 otherwise. pidMode goes out as the
		/// first argument and targetTemperature as the second.
		/// </summary>
		public static ResultInfo StartPID(IConnectRS485 rs485Instance, ulong modulnummer, PidID pid, int targetTemperature, int pidMode, bool trace)
		{
			if (pid == PidID.PID1)
			{
				return SendPidStart(rs485Instance, modulnummer, 200, targetTemperature, pidMode, trace);
			}
			return SendPidStart(rs485Instance, modulnummer, 205, targetTemperature, pidMode, trace);
		}

		/// <summary>
		/// Shared sender for the start commands. It forwards the trace flag and uses 50 for both
		/// timeouts.
		/// </summary>
		private static ResultInfo SendPidStart(IConnectRS485 rs485Instance, ulong modulnummer, int command, int targetTemperature, int pidMode, bool trace)
		{
			byte[] response = new byte[6];
			return rs485Instance.SendAndReceive(null, trace, modulnummer, command, pidMode, targetTemperature, response, 6, 50, 50, new int[0]);
		}

		/// <summary>
		/// Stops a controller with command 201 for PID1 or 206 otherwise. These are the same codes
		/// that ReadPidState recognises as a stopped state.
		/// </summary>
		public static ResultInfo StopPid(IConnectRS485 rs485Instance, ulong modulnummer, PidID pid, bool trace)
		{
			if (pid == PidID.PID1)
			{
				return SendPidCommand(rs485Instance, modulnummer, 201, trace);
			}
			return SendPidCommand(rs485Instance, modulnummer, 206, trace);
		}

		/// <summary>
		/// Sends a command with both arguments zero and a 6-byte response buffer.
		/// </summary>
		private static ResultInfo SendPidCommand(IConnectRS485 rs485Instance, ulong modulnummer, int command, bool trace)
		{
			byte[] response = new byte[6];
			return rs485Instance.SendAndReceive(null, trace, modulnummer, command, 0, 0, response, 6, 50, 50, new int[0]);
		}

		/// <summary>
		/// Writes one controller parameter with command 203 or 208. The enum value becomes the
		/// first argument and value the second.
		/// </summary>
		public static ResultInfo SetPidPar(IConnectRS485 rs485Instance, ulong modulnummer, PidID pid, PidPar par, int value, bool trace)
		{
			if (pid == PidID.PID1)
			{
				return SendPidParameter(rs485Instance, modulnummer, 203, (byte)par, value, trace);
			}
			return SendPidParameter(rs485Instance, modulnummer, 208, (byte)par, value, trace);
		}

		private static ResultInfo SendPidParameter(IConnectRS485 rs485Instance, ulong modulnummer, int command, int parameter, int value, bool trace)
		{
			byte[] response = new byte[6];
			return rs485Instance.SendAndReceive(null, trace, modulnummer, command, parameter, value, response, 6, 50, 50, new int[0]);
		}

		/// <summary>
		/// Writes the mode with command 210 or 211. GetPidMode reads it back with 212 or 213.
		/// </summary>
		public static ResultInfo SetPidMode(IConnectRS485 rs485Instance, ulong modulnummer, PidID pid, int value, bool trace)
		{
			if (pid == PidID.PID1)
			{
				return SendPidValue(rs485Instance, modulnummer, 210, value, trace);
			}
			return SendPidValue(rs485Instance, modulnummer, 211, value, trace);
		}

		/// <summary>
		/// Maps the flag to 100 for true and 0 for false, then sends command 214 or 215.
		/// ReadPidFreigabe treats any nonzero byte as enabled, so 100 reads back as true.
		/// </summary>
		public static ResultInfo SetPidFreigabe(IConnectRS485 rs485Instance, ulong modulnummer, PidID pid, bool bvalue, bool trace)
		{
			int value = 0;
			if (bvalue)
			{
				value = 100;
			}
			if (pid == PidID.PID1)
			{
				return SendPidValue(rs485Instance, modulnummer, 214, value, trace);
			}
			return SendPidValue(rs485Instance, modulnummer, 215, value, trace);
		}

		/// <summary>
		/// Puts the value in the first argument slot and 0 in the second. Unlike the other PID
		/// senders, it uses NormalTimeout and 90 as timeouts.
		/// </summary>
		private static ResultInfo SendPidValue(IConnectRS485 rs485Instance, ulong modulnummer, int command, int value, bool trace)
		{
			byte[] response = new byte[6];
			return rs485Instance.SendAndReceive(null, trace, modulnummer, command, value, 0, response, 6, NormalTimeout, 90, new int[0]);
		}

		/// <summary>
		/// Reads one parameter with command 204 or 209. The value is a single response byte, so it
		/// is always between 0 and 255.
		/// </summary>
		public static ResultInfo GetPidPar(IConnectRS485 rs485Instance, ulong modulnummer, PidID pid, PidPar par, out int value, bool trace)
		{
			if (pid == PidID.PID1)
			{
				return ReadPidParameter(rs485Instance, modulnummer, 204, (byte)par, out value, trace);
			}
			return ReadPidParameter(rs485Instance, modulnummer, 209, (byte)par, out value, trace);
		}

		/// <summary>
		/// Uses an 8-byte response buffer and takes byte 4 as the value. value stays 0 on failure.
		/// </summary>
		private static ResultInfo ReadPidParameter(IConnectRS485 rs485Instance, ulong modulnummer, int command, int parameter, out int value, bool trace)
		{
			value = 0;
			byte[] response = new byte[8];
			ResultInfo resultInfo = rs485Instance.SendAndReceive(null, trace, modulnummer, command, parameter, 0, response, 8, 50, 50, new int[0]);
			if (resultInfo.CanContinue)
			{
				value = response[4];
			}
			return resultInfo;
		}

		/// <summary>
		/// Reads the mode with command 212 or 213, using the same NormalTimeout and 90 timeouts as
		/// SendPidValue.
		/// </summary>
		public static ResultInfo GetPidMode(IConnectRS485 rs485Instance, ulong modulnummer, PidID pid, out int value, bool trace)
		{
			if (pid == PidID.PID1)
			{
				return ReadPidValue(rs485Instance, modulnummer, 212, out value, trace);
			}
			return ReadPidValue(rs485Instance, modulnummer, 213, out value, trace);
		}

		private static ResultInfo ReadPidValue(IConnectRS485 rs485Instance, ulong modulnummer, int command, out int value, bool trace)
		{
			value = 0;
			byte[] response = new byte[8];
			ResultInfo resultInfo = rs485Instance.SendAndReceive(null, trace, modulnummer, command, 0, 0, response, 8, NormalTimeout, 90, new int[0]);
			if (resultInfo.CanContinue)
			{
				value = response[4];
			}
			return resultInfo;
		}

		/// <summary>
		/// Reads run state, config byte and target temperature with command 202 or 207.
		/// </summary>
		public static ResultInfo GetPidState(IConnectRS485 rs485Instance, ulong modulnummer, PidID pid, out bool isActive, out byte config, out int targetTemperature, bool trace)
		{
			if (pid == PidID.PID1)
			{
				return ReadPidState(rs485Instance, modulnummer, 202, out isActive, out config, out targetTemperature, trace);
			}
			return ReadPidState(rs485Instance, modulnummer, 207, out isActive, out config, out targetTemperature, trace);
		}

		private static ResultInfo ReadPidState(IConnectRS485 rs485Instance, ulong modulnummer, int command, out bool isActive, out byte config, out int targetTemperature, bool trace)
		{
			isActive = false;
			targetTemperature = 0;
			config = 0;
			byte[] response = new byte[8];
			ResultInfo resultInfo = rs485Instance.SendAndReceive(null, trace, modulnummer, command, 0, 0, response, 8, 50, 50, new int[0]);
			if (resultInfo.CanContinue)
			{
				// Byte 3 echoes a start or stop command code: 200/205 mean running and 201/206
				// mean stopped. Any other value leaves isActive false.
				if (response[3] == 201 || response[3] == 206)
				{
					isActive = false;
				}
				else if (response[3] == 200 || response[3] == 205)
				{
					isActive = true;
				}
				config = response[4];
				// The target temperature is a single byte, so values above 255 sent by StartPID
				// cannot come back unchanged here.
				targetTemperature = response[5];
			}
			return resultInfo;
		}

		public static ResultInfo GetPidFreigabe(IConnectRS485 rs485Instance, ulong modulnummer, PidID pid, out bool isActive, bool trace)
		{
			if (pid == PidID.PID1)
			{
				return ReadPidFreigabe(rs485Instance, modulnummer, 216, out isActive, trace);
			}
			return ReadPidFreigabe(rs485Instance, modulnummer, 217, out isActive, trace);
		}

		/// <summary>
		/// Reads the enable flag with command 216 or 217. Byte 4 equal to 0 means disabled, and any
		/// other value means enabled.
		/// </summary>
		private static ResultInfo ReadPidFreigabe(IConnectRS485 rs485Instance, ulong modulnummer, int command, out bool isActive, bool trace)
		{
			isActive = false;
			byte[] response = new byte[8];
			ResultInfo resultInfo = rs485Instance.SendAndReceive(null, trace, modulnummer, command, 0, 0, response, 8, 50, 50, new int[0]);
			if (resultInfo.CanContinue)
			{
				if (response[4] == 0)
				{
					isActive = false;
					return resultInfo;
				}
				isActive = true;
			}
			return resultInfo;
		}

		/// <summary>
		/// Sends command 57 with the frequency divided by 100 using integer division, so 5050 goes
		/// out as 50.
		/// </summary>
		public static ResultInfo SetFrequence(IConnectRS485 rs485Instance, ulong modulnummer, int frequence, bool trace)
		{
			byte[] response = new byte[6];
			return rs485Instance.SendAndReceive(null, trace, modulnummer, 57, frequence / 100, 0, response, 6, 90, 90, new int[0]);
		}

		/// <summary>
		/// Returns the visualization file's last write time, or DateTime.MinValue when the file is
		/// missing or the lookup throws.
		/// </summary>
		public static DateTime GetVisualizationDate()
		{
			try
			{
				if (File.Exists(visualizationDirFileName))
				{
					return new FileInfo(visualizationDirFileName).LastWriteTime;
				}
			}
			catch (Exception ex)
			{
				LogMfc.Debug("ModulIO.CheckVisualization: " + ex.Message);
			}
			return DateTime.MinValue;
		}

		/// <summary>
		/// Writes the firmware as a plain file. Exceptions are only logged, and the returned result
		/// stays OK in every case.
		/// </summary>
		public static ResultInfo SaveFirmware(byte[] firmware)
		{
			ResultInfo resultInfo = ResultInfo.OK;
			try
			{
				WriteFile(firmware, FirmwareFileName);
			}
			catch (Exception ex)
			{
				LogMfc.Debug("SaveFirmware: " + ex.Message);
			}
			return resultInfo;
		}

		/// <summary>
		/// Writes the visualization as a plain file without CRC and without a backup copy.
		/// </summary>
		public static ResultInfo SaveVisualization(byte[] visu)
		{
			ResultInfo resultInfo = ResultInfo.OK;
			try
			{
				WriteFile(visu, visualizationDirFileName);
			}
			catch (Exception ex)
			{
				ResultInfo info = new ResultInfo(ex);
				ResultInfo.Add(resultInfo, info);
				LogMfc.Debug("SaveVisualization: " + ex.Message);
			}
			return resultInfo;
		}

		/// <summary>
		/// Writes the same bytes to the main and backup RSS-schema paths in sequence. If the first
		/// write throws, the backup is not written.
		/// </summary>
		public static ResultInfo SaveRssSchema(byte[] schema)
		{
			ResultInfo resultInfo = ResultInfo.OK;
			try
			{
				WriteFile(schema, rssSchemaDirFileName);
				WriteFile(schema, rssSchemaBackupFileName);
			}
			catch (Exception ex)
			{
				ResultInfo info = new ResultInfo(ex);
				ResultInfo.Add(resultInfo, info);
				LogMfc.Debug("SaveSchemaRSS: " + ex.Message);
			}
			return resultInfo;
		}

		/// <summary>
		/// Writes the schema in the CRC block format to both the main and backup paths. Any
		/// exception thrown past WriteFileDouble becomes the returned result.
		/// </summary>
		public static ResultInfo SaveSchema(byte[] schema)
		{
			ResultInfo resultInfo = ResultInfo.OK;
			try
			{
				resultInfo = WriteFileDouble(schema, SchemaDirFileNameCrc, schemaBackupFileNameCrc);
			}
			catch (Exception ex)
			{
				resultInfo = new ResultInfo(ex);
				LogMfc.Debug("SaveSchema: " + ex.Message);
			}
			return resultInfo;
		}

		/// <summary>
		/// Copies the plain-format schema backup over the plain-format main file, overwriting it.
		/// Errors are only logged.
		/// </summary>
		public static void RestoreSchemaBackupOld()
		{
			try
			{
				if (File.Exists(schemaBackupFileNameOld))
				{
					File.Copy(schemaBackupFileNameOld, schemaDirFileNameOld, true);
				}
			}
			catch (Exception ex)
			{
				LogMfc.Debug("RestoreSchemaBackupOld: " + ex.Message);
			}
		}

		/// <summary>
		/// Returns the firmware bytes, or an empty array when the file is missing or reading it
		/// fails.
		/// </summary>
		public static byte[] LoadFirmware()
		{
			byte[] result;
			try
			{
				if (File.Exists(FirmwareFileName))
				{
					result = FileMfc.ReadAllBytes(FirmwareFileName);
				}
				else
				{
					result = new byte[0];
				}
			}
			catch (Exception ex)
			{
				result = new byte[0];
				LogMfc.Debug("LoadFirmware: " + ex.Message);
			}
			return result;
		}

		/// <summary>
		/// Reads the main RSS-schema file and falls back to the backup when that yields no bytes,
		/// including when the main file is missing or reading it throws.
		/// </summary>
		public static byte[] LoadRssSchema()
		{
			byte[] result;
			string fileName = string.Empty;
			try
			{
				fileName = rssSchemaDirFileName;
				if (!fileName.IsNullOrEmpty() && File.Exists(fileName))
				{
					result = FileMfc.ReadAllBytes(fileName);
				}
				else
				{
					result = new byte[0];
				}
			}
			catch (Exception ex)
			{
				result = new byte[0];
				LogMfc.Debug("LoadSchemaRSS: " + ex.Message);
			}
			// An empty main file also counts as failure here, so a zero-length main file is
			// replaced by the backup's contents.
			if (result.Length == 0 || fileName.IsNullOrEmpty())
			{
				try
				{
					fileName = rssSchemaBackupFileName;
					if (!fileName.IsNullOrEmpty() && File.Exists(fileName))
					{
						result = FileMfc.ReadAllBytes(fileName);
					}
					else
					{
						result = new byte[0];
					}
				}
				catch (Exception ex2)
				{
					result = new byte[0];
					LogMfc.Debug("LoadSchemaRSS: " + ex2.Message);
				}
			}
			return result;
		}

		/// <summary>
		/// Reads the visualization file with no backup fallback. A missing file is logged and
		/// returns an empty array.
		/// </summary>
		public static byte[] LoadVisualization()
		{
			byte[] result;
			string fileName = string.Empty;
			try
			{
				fileName = visualizationDirFileName;
				if (!fileName.IsNullOrEmpty() && File.Exists(fileName))
				{
					result = FileMfc.ReadAllBytes(fileName);
				}
				else
				{
					result = new byte[0];
					LogMfc.Debug("LoadVisualization: No file found : " + fileName + ".");
				}
			}
			catch (Exception ex)
			{
				result = new byte[0];
				LogMfc.Debug("LoadVisualization: " + ex.Message);
			}
			return result;
		}

		/// <summary>
		/// Loads the schema through ReadFileDouble and sets lSaveTime from the main file's write
		/// time. When the CRC files cannot be read, it still returns OK, with an empty schema and
		/// DateTime.MinValue ticks.
		/// </summary>
		public static ResultInfo LoadSchema(ref byte[] schema, ref long lSaveTime, out bool isBuggy)
		{
			isBuggy = false;
			ResultInfo resultInfo = ResultInfo.OK;
			try
			{
				using (MemoryStream memoryStream = new MemoryStream())
				{
					// The block data is collected into memoryStream. On a failed read it may hold
					// a partial result, which is then discarded.
					resultInfo = ReadFileDouble(SchemaDirFileNameCrc, schemaBackupFileNameCrc, memoryStream, out isBuggy);
					if (resultInfo.CanContinue)
					{
						schema = memoryStream.ToArray();
						// When ReadFileDouble had to use blocks from the other copy, or the copies
						// differ in length, both files are rewritten from the recovered data.
						if (isBuggy)
						{
							WriteFileDouble(schema, SchemaDirFileNameCrc, schemaBackupFileNameCrc);
						}
						// The timestamp is taken after any repair write, so it reflects that
						// rewrite.
						FileInfo fileInfo = new FileInfo(SchemaDirFileNameCrc);
						lSaveTime = fileInfo.LastWriteTime.Ticks;
						LogMfc.Debug("ModulIO.LoadSchema: successful");
						try
						{
							// After a successful CRC load, the plain-format schema files are
							// deleted. A failed delete is only logged and does not change the
							// result.
							if (File.Exists(schemaDirFileNameOld))
							{
								File.Delete(schemaDirFileNameOld);
							}
						}
						catch (Exception ex)
						{
							LogMfc.Debug("ModulIO.LoadSchema: delete error. File= " + schemaDirFileNameOld + ", Error= " + ex.Message);
						}
						try
						{
							if (File.Exists(schemaBackupFileNameOld))
							{
								File.Delete(schemaBackupFileNameOld);
							}
						}
						catch (Exception ex2)
						{
							LogMfc.Debug("ModulIO.LoadSchema: delete error. File= " + schemaBackupFileNameOld + ", Error= " + ex2.Message);
						}
						return resultInfo;
					}
					// Reached only when ReadFileDouble returned a result that cannot continue. The
					// log wording depends on whether that result carries an exception.
					if (resultInfo.Exception == null)
					{
						LogMfc.Debug("ModulIO.LoadSchema: an Exception occured, no exception in ReadFileDouble??");
					}
					else
					{
						LogMfc.Debug("ModulIO.LoadSchema Exception: " + resultInfo.Exception.Message);
					}
				}
			}
			catch (Exception ex3)
			{
				LogMfc.Debug("ModulIO.LoadSchema Exception: " + ex3.Message);
			}
			// All failure paths end here and report OK. Callers must detect a failed load from the
			// empty schema or the MinValue time.
			resultInfo = ResultInfo.OK;
			try
			{
				schema = new byte[0];
				lSaveTime = DateTime.MinValue.Ticks;
			}
			catch (Exception ex4)
			{
				LogMfc.Debug("ModulIO.LoadSchema Exception: " + ex4.Message);
			}
			return resultInfo;
		}

		/// <summary>
		/// Reads the plain-format schema backup without any CRC check. A missing file yields an
		/// empty array and MinValue ticks, and an exception leaves both ref values unchanged.
		/// </summary>
		public static ResultInfo LoadSchemaBackupOld(ref byte[] schema, ref long lSaveTime)
		{
			ResultInfo resultInfo = ResultInfo.OK;
			try
			{
				if (File.Exists(schemaBackupFileNameOld))
				{
					schema = FileMfc.ReadAllBytes(schemaBackupFileNameOld);
					FileInfo fileInfo = new FileInfo(schemaBackupFileNameOld);
					lSaveTime = fileInfo.LastWriteTime.Ticks;
					return resultInfo;
				}
				schema = new byte[0];
				lSaveTime = DateTime.MinValue.Ticks;
				return resultInfo;
			}
			catch (Exception ex)
			{
				LogMfc.Debug("ModulIO.LoadSchemaBackupOld: " + ex.Message);
				return resultInfo;
			}
		}

		/// <summary>
		/// Returns true only when both CRC schema files exist and their byte lengths match. Any
		/// exception yields false.
		/// </summary>
		public static bool IsSameSchema()
		{
			bool result = false;
			try
			{
				byte[] backup = null;
				if (File.Exists(SchemaDirFileNameCrc) && File.Exists(schemaBackupFileNameCrc))
				{
					byte[] data = FileMfc.ReadAllBytes(SchemaDirFileNameCrc);
					backup = FileMfc.ReadAllBytes(schemaBackupFileNameCrc);
					if (data.Length == backup.Length)
					{
						result = true;
					}
				}
			}
			catch (Exception)
			{
			}
			return result;
		}

		/// <summary>
		/// Serializes the pack with SerializeMfc(true) into a MemoryTributary, then stores the
		/// bytes with WriteFileDouble. It returns OK in every path, and exceptions are logged.
		/// </summary>
		public static ResultInfo SaveConfigPack(ConfigPack pack)
		{
			ResultInfo resultInfo = ResultInfo.OK;
			try
			{
				SerializeMfc serializeMfc = new SerializeMfc(true);
				byte[] data;
				using (MemoryTributary memoryTributary = new MemoryTributary())
				{
					pack.Serialize(serializeMfc, memoryTributary);
					data = memoryTributary.ToArray();
				}
				WriteFileDouble(data, ConfigDirFileNameCrc, configBackupFileNameCrc);
				return resultInfo;
			}
			catch (Exception ex)
			{
				LogMfc.Debug("ModulIO.SaveConfigPack: " + ex.Message);
				return resultInfo;
			}
		}

		/// <summary>
		/// Deserializes the pack from the CRC config files. If they cannot be read, it falls back
		/// to the plain-format config and then to its plain-format backup, and it returns OK in all
		/// cases.
		/// </summary>
		public static ResultInfo LoadConfigPack(ConfigPack pack)
		{
			ResultInfo resultInfo;
			SerializeMfc serializeMfc = new SerializeMfc(true);
			resultInfo = ResultInfo.OK;
			try
			{
				bool isBuggy = false;
				using (MemoryStream memoryStream = new MemoryStream())
				{
					// Reads and checks the blocks of both CRC copies into memoryStream, switching
					// copies on a bad block.
					resultInfo = ReadFileDouble(ConfigDirFileNameCrc, configBackupFileNameCrc, memoryStream, out isBuggy);
					if (resultInfo.CanContinue)
					{
						// A repaired load rewrites both copies from the recovered data and posts
						// DataRepairedByCRC for the current schema.
						if (isBuggy)
						{
							WriteFileDouble(memoryStream.ToArray(), ConfigDirFileNameCrc, configBackupFileNameCrc);
							MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.DataRepairedByCRC);
						}
						// The stream position is at the end after ReadFileDouble wrote into it. It
						// must be reset, or DeSerialize would start reading at the end.
						memoryStream.Position = 0L;
						pack.DeSerialize(serializeMfc, memoryStream);
						LogMfc.Debug("ModulIO.LoadConfigPack: successful");
						try
						{
							if (File.Exists(configDirFileNameOld))
							{
								File.Delete(configDirFileNameOld);
							}
						}
						catch (Exception ex)
						{
							LogMfc.Debug("ModulIO.LoadConfigPack: delete error. File= " + configDirFileNameOld + ", Error= " + ex.Message);
						}
						try
						{
							if (File.Exists(configBackupFileNameOld))
							{
								File.Delete(configBackupFileNameOld);
							}
						}
						catch (Exception ex2)
						{
							LogMfc.Debug("ModulIO.LoadConfigPack: delete error. File= " + configBackupFileNameOld + ", Error= " + ex2.Message);
						}
						return resultInfo;
					}
					if (resultInfo.Exception == null)
					{
						LogMfc.Debug("ModulIO.LoadConfigPack: an Exception occured, no exception in ReadFileDouble??");
					}
					else
					{
						LogMfc.Debug("ModulIO.LoadConfigPack Exception: " + resultInfo.Exception.Message);
					}
				}
			}
			catch (Exception ex3)
			{
				LogMfc.Debug("ModulIO.LoadConfigPack Exception: " + ex3.Message);
			}
			// Fallback path: reached when the CRC read failed, or when anything in the CRC path
			// threw, including DeSerialize.
			resultInfo = ResultInfo.OK;
			try
			{
				byte[] data = new byte[0];
				if (File.Exists(configDirFileNameOld))
				{
					// The plain-format read is wrapped in EnterPhysIO and ExitPhysIO like the
					// other file I/O. The finally block releases it even if the read throws.
					ThreadManager.EnterPhysIO();
					try
					{
						data = FileMfc.ReadAllBytes(configDirFileNameOld);
					}
					finally
					{
						ThreadManager.ExitPhysIO();
					}
				}
				if (data.Length != 0)
				{
					try
					{
						using (MemoryStream memoryStream = new MemoryStream(data))
						{
							pack.DeSerialize(serializeMfc, memoryStream);
						}
					}
					catch (Exception ex4)
					{
						// If the main plain-format file fails to deserialize, the pack is filled
						// from the plain-format backup instead, and that backup is copied over the
						// main file.
						LogMfc.Debug(ex4.Message);
						if (File.Exists(configBackupFileNameOld))
						{
							data = FileMfc.ReadAllBytes(configBackupFileNameOld);
						}
						if (data.Length != 0)
						{
							using (MemoryStream memoryStream = new MemoryStream(data))
							{
								pack.DeSerialize(serializeMfc, memoryStream);
							}
							File.Copy(configBackupFileNameOld, configDirFileNameOld, true);
						}
					}
					LogMfc.Debug("ModulIO.LoadConfigPack: OK");
				}
			}
			catch (Exception ex5)
			{
				LogMfc.Debug("ModulIO.LoadConfigPack: " + ex5.Message);
			}
			return resultInfo;
		}

		/// <summary>
		/// Probes writability by writing a small text file at the FlashMfc volume root. Any
		/// exception counts as not writable.
		/// </summary>
		private static bool IsVolumeWritable(string volumeName)
		{
			try
			{
				File.WriteAllText(FlashMfc.VolumeName + "/test.txt", "test.txt");
				return true;
			}
			catch (Exception ex)
			{
				LogMfc.Debug(ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Holds GlobalsMfc.LockObject for the whole check. If the volume directory exists but
		/// cannot be written, it runs the fix script with fixed arguments and waits for it to exit.
		/// </summary>
		public static void CheckFat32Linux()
		{
			// Entered with MonitorExt.Enter2 and released with Monitor.Exit in the finally block,
			// so the lock is freed even when the script or the probe throws.
			MonitorExt.Enter2(GlobalsMfc.LockObject, GlobalsMfc.Schema);
			try
			{
				if (Directory.Exists(FlashMfc.VolumeName) && !IsVolumeWritable(FlashMfc.VolumeName))
				{
					LogMfc.Debug("CheckVFATonLinux: Launch Fix script");
					using (Process process = Process.Start(new ProcessStartInfo
					{
						UseShellExecute = false,
						FileName = "/visualization/userapp/fix.sh",
						Arguments = "/dev/mmcblk0 file3",
						Verb = "runas"
					}))
					{
						// Blocks the caller, while it holds the lock, until the script has
						// finished.
						process.WaitForExit();
					}
					LogMfc.Debug("CheckVFATonLinux: Fix script ended");
				}
			}
			catch (Exception ex)
			{
				LogMfc.Debug("CheckVFATonLinux:" + ex.Message + "\r\n" + ex.StackTrace);
			}
			finally
			{
				Monitor.Exit(GlobalsMfc.LockObject);
			}
		}

		/// <summary>
		/// Runs the same script with different fixed arguments after each write and waits for it.
		/// Unlike CheckFat32Linux, it takes no lock.
		/// </summary>
		public static void SyncFat32Linux()
		{
			try
			{
				using (Process process = Process.Start(new ProcessStartInfo
				{
					UseShellExecute = false,
					FileName = "/visualization/userapp/fix.sh",
					Arguments = "/new/visualization visualization",
					Verb = "runas"
				}))
				{
					process.WaitForExit();
				}
			}
			catch (Exception ex)
			{
				LogMfc.Debug("SyncFat32Linux:" + ex.Message + "\r\n" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Writes data as a plain file, replacing any existing content. An empty fileName returns
		/// before any check or write.
		/// </summary>
		public static void WriteFile(byte[] data, string fileName)
		{
			if (fileName == string.Empty)
			{
				return;
			}
			// Runs before the file is opened, so a volume the probe finds not writable gets the
			// script run first.
			CheckFat32Linux();
			// FileMode.Create truncates an existing file, so a failed write can leave the previous
			// content lost.
			using (FileStream fileStream = File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.Write))
			{
				ThreadManager.EnterPhysIO();
				try
				{
					WriteBlocks(data, fileStream);
					fileStream.Flush();
					fileStream.Close();
				}
				finally
				{
					ThreadManager.ExitPhysIO();
				}
			}
			// Runs only when the write completed without throwing, because an exception skips this
			// line.
			SyncFat32Linux();
		}

		/// <summary>
		/// Writes data in chunks of at most 512 bytes. Empty data writes nothing.
		/// </summary>
		private static void WriteBlocks(byte[] data, FileStream fileStream)
		{
			for (int offset = 0; offset < data.Length; offset += 512)
			{
				// rest is how far the data extends past this chunk, e.g. 1100 bytes at offset 1024
				// gives -436, so the last write is 512 - 436 = 76 bytes.
				int rest = data.Length - offset - 512;
				if (rest > 0)
				{
					fileStream.Write(data, offset, 512);
				}
				else
				{
					fileStream.Write(data, offset, 512 + rest);
				}
			}
		}

		/// <summary>
		/// Writes a single file in the CRC block format. Open errors return at once, while write
		/// and close errors are logged and returned as the result.
		/// </summary>
		public static ResultInfo WriteFileCrc(byte[] data, string fileName)
		{
			ResultInfo resultInfo = ResultInfo.OK;
			FileStream fileStream;
			try
			{
				CheckFat32Linux();
				// The open happens before EnterPhysIO, so a failed open returns without entering
				// or exiting the I/O section.
				fileStream = File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.Write);
			}
			catch (Exception ex)
			{
				LogMfc.Debug("ModulIO.WriteFileCrc: " + ex.Message);
				return new ResultInfo(ex);
			}
			ThreadManager.EnterPhysIO();
			try
			{
				// Each record is up to 508 data bytes followed by 4 CRC bytes. 1000 bytes become
				// blocks of 508 and 492, giving a file of 508 + 4 + 492 + 4 = 1008 bytes.
				int blockSize = 508;
				byte[] crc = new byte[4];
				for (int offset = 0; offset < data.Length; offset += 508)
				{
					int rest = data.Length - offset - 508;
					// Only the final block can have a negative rest, so blockSize is shrunk at
					// most once and is never reset.
					if (rest < 0)
					{
						blockSize += rest;
					}
					// The CRC covers only this block's data bytes and is stored big-endian by
					// WriteCrcBytes.
					WriteCrcBytes(data.ComputeCrc32(offset, blockSize), ref crc);
					fileStream.Write(data, offset, blockSize);
					fileStream.Write(crc, 0, 4);
				}
			}
			catch (Exception ex2)
			{
				LogMfc.Debug("ModulIO.WriteFileCrc: " + ex2.Message + "\r\n" + ex2.StackTrace);
				resultInfo = new ResultInfo(ex2);
			}
			finally
			{
				try
				{
					fileStream.Flush();
					fileStream.Close();
					fileStream.Dispose();
				}
				catch (Exception ex3)
				{
					LogMfc.Debug("ModulIO.WriteFileCrc: " + ex3.Message);
					resultInfo = new ResultInfo(ex3);
				}
				ThreadManager.ExitPhysIO();
			}
			// Runs after the stream is closed and the I/O section is left, whatever the result.
			SyncFat32Linux();
			return resultInfo;
		}

		/// <summary>
		/// Writes identical CRC blocks to the main and backup files in one pass, so both copies
		/// keep the same layout for ReadFileDouble to compare block by block.
		/// </summary>
		public static ResultInfo WriteFileDouble(byte[] data, string fileName, string backupName)
		{
			ResultInfo resultInfo = ResultInfo.OK;
			FileStream fileStream = null;
			FileStream backupStream = null;
			// Runs outside the try, but CheckFat32Linux catches its own exceptions.
			CheckFat32Linux();
			try
			{
				// Both files are truncated before any data is written. An error opening either one
				// returns the exception as the result.
				fileStream = File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.Write);
				backupStream = File.Open(backupName, FileMode.Create, FileAccess.Write, FileShare.Write);
			}
			catch (Exception ex)
			{
				LogMfc.Debug("ModulIO.OpenWriteFileDouble: " + ex.Message);
				return new ResultInfo(ex);
			}
			ThreadManager.EnterPhysIO();
			try
			{
				int blockSize = 508;
				byte[] crc = new byte[4];
				// The main copy is written before the backup for each block, using the same CRC
				// bytes, so a failure midway leaves the backup shorter or equal.
				for (int offset = 0; offset < data.Length; offset += 508)
				{
					int rest = data.Length - offset - 508;
					if (rest < 0)
					{
						blockSize += rest;
					}
					WriteCrcBytes(data.ComputeCrc32(offset, blockSize), ref crc);
					fileStream.Write(data, offset, blockSize);
					fileStream.Write(crc, 0, 4);
					backupStream.Write(data, offset, blockSize);
					backupStream.Write(crc, 0, 4);
				}
			}
			catch (Exception ex2)
			{
				LogMfc.Debug("ModulIO.WriteFileDouble: " + ex2.Message + "\r\n" + ex2.StackTrace);
				resultInfo = new ResultInfo(ex2);
			}
			finally
			{
				try
				{
					fileStream.Flush();
					fileStream.Close();
					fileStream.Dispose();
				}
				catch (Exception ex3)
				{
					LogMfc.Debug("ModulIO.WriteFileDouble: " + ex3.Message);
					resultInfo = new ResultInfo(ex3);
				}
				try
				{
					backupStream.Flush();
					backupStream.Close();
					backupStream.Dispose();
				}
				catch (Exception ex4)
				{
					LogMfc.Debug("ModulIO.WriteFileDouble: " + ex4.Message);
					// A close failure on the backup is appended to the result as an ERROR, while a
					// close failure on the main file replaces the result.
					ResultInfo.Add(resultInfo, new ResultInfo(ex4, "ModulIO_WriteFileDoubleError", ResultTypes.ERROR));
				}
				ThreadManager.ExitPhysIO();
			}
			// The sync runs once, after both streams are closed.
			SyncFat32Linux();
			return resultInfo;
		}

		/// <summary>
		/// Rebuilds the data from two CRC-block copies into msResult. Each block is checked against
		/// its stored CRC, and a bad block is reread from the same offset in the other copy.
		/// </summary>
		public static ResultInfo ReadFileDouble(string FileNameData, string FileNameBackup, MemoryStream msResult, out bool isBuggy)
		{
			ResultInfo resultInfo = ResultInfo.OK;
			isBuggy = false;
			int blockSize = 508;
			byte[] computedCrc = new byte[4];
			byte[] storedCrc = new byte[4];
			byte[] block = new byte[508];
			FileStream readStream = null;
			FileStream otherStream = null;
			FileStream switchedStream = null;
			// Labels used only in log messages to tell which copy is being read.
			string readName = "FileFile";
			string otherName = "MemFile";
			if (File.Exists(FileNameData))
			{
				try
				{
					readStream = File.OpenRead(FileNameData);
				}
				catch (Exception ex)
				{
					resultInfo = new ResultInfo(ex, "ModulIO_IOErrorRead", ResultTypes.ERROR);
					LogMfc.Debug("ModulIO.ReadFileDouble: IO-ERROR FileNameData=" + FileNameData + ", Error=" + ex.Message);
				}
			}
			if (File.Exists(FileNameBackup))
			{
				try
				{
					otherStream = File.OpenRead(FileNameBackup);
				}
				catch (Exception ex2)
				{
					resultInfo = ResultInfo.Add(resultInfo, new ResultInfo(ex2, "ModulIO_IOErrorRead", ResultTypes.ERROR));
					LogMfc.Debug("ModulIO.ReadFileDouble: IO-ERROR FileNameData=" + FileNameBackup + ", Error=" + ex2.Message);
					otherStream = null;
				}
			}
			if (otherStream == null && readStream == null)
			{
				return ResultInfo.Add(resultInfo, new ResultInfo(SystemMessageId.LoadError, "ModulIO"));
			}
			// With only one copy openable, both variables point to the same stream. Then no switch
			// is possible, and isBuggy stays false unless set by a bad block.
			if (otherStream == null)
			{
				otherStream = readStream;
			}
			else if (readStream == null)
			{
				readStream = otherStream;
				readName = otherName;
			}
			ThreadManager.EnterPhysIO();
			try
			{
				// Walks the current stream one 512-byte record at a time, until its length is
				// reached.
				while (readStream.Position < readStream.Length)
				{
					// rest measures the space left after this block and its trailing CRC, e.g. a
					// 1008-byte file at position 512 gives 1008 - 4 - 512 - 508 = -16, so
					// blockSize becomes 492.
					long rest = readStream.Length - 4 - readStream.Position - 508L;
					if (rest < 0L)
					{
						// A short block is only valid as the last one in the file; it is sized
						// from 508 again when it is reread from the other copy.
						blockSize = 508 + (int)rest;
					}
					long blockStart = readStream.Position;
					long dataRead = readStream.Read(block, 0, blockSize);
					long blockEnd = readStream.Position;
					long crcRead = readStream.Read(storedCrc, 0, 4);
					WriteCrcBytes(block.ComputeCrc32(0, blockSize), ref computedCrc);
					// A block is accepted only if the full block and all 4 CRC bytes were read and
					// the CRC matches. Acceptance clears switchedStream, so a later bad block may
					// switch copies again.
					if (dataRead == blockSize && crcRead == 4 && CrcEquals(computedCrc, storedCrc))
					{
						switchedStream = null;
						msResult.Write(block, 0, blockSize);
					}
					else if (otherStream != readStream && switchedStream == null && otherStream.Length > blockStart)
					{
						// First failure at this offset: the two streams swap roles and the new
						// stream is positioned at blockStart. The loop then rereads the same block
						// from the other copy, and isBuggy tells callers to rewrite both files.
						isBuggy = true;
						LogMfc.Debug(readName + " CRC-Check failed Crc: 0x" + computedCrc[0]
							.ToString() + ", " + computedCrc[1].ToString() + ", " + computedCrc[2].ToString() + ", " + computedCrc[3].ToString() + "  Block: 0x" + storedCrc[0].ToString() + ", " + storedCrc[1].ToString() + ", " + storedCrc[2].ToString() + ", " + storedCrc[3].ToString() + " at position " + blockStart.ToString() + ". Block-Size: " + blockEnd.ToString() + ". Switch to " + otherName);
						// switchedStream records that a switch just happened, so a second failure
						// before any good block ends the read instead of swapping back and forth.
						switchedStream = readStream;
						string previousName = readName;
						readStream = otherStream;
						readName = otherName;
						otherStream = switchedStream;
						otherName = previousName;
						// Positioning is needed because the other stream still sits where it
						// stopped earlier, not at this block.
						readStream.Position = blockStart;
					}
					else if (switchedStream != null || otherStream == readStream)
					{
						// The block failed in both copies, or only one copy exists, so the read
						// stops with LoadError. msResult keeps the blocks accepted so far.
						LogMfc.Debug(readName + " CRC-Check failed Crc: 0x" + computedCrc[0]
							.ToString() + ", " + computedCrc[1].ToString() + ", " + computedCrc[2].ToString() + ", " + computedCrc[3].ToString() + "  Block: 0x" + storedCrc[0].ToString() + ", " + storedCrc[1].ToString() + ", " + storedCrc[2].ToString() + ", " + storedCrc[3].ToString() + " at position " + blockStart.ToString() + ". Block-Size: " + blockEnd.ToString() + ". Error Read ended");
						return ResultInfo.Add(resultInfo, new ResultInfo(SystemMessageId.LoadError, "ModulIO"));
					}
					else
					{
						// The other copy is too short to contain this offset, so there is nothing
						// to switch to, and the read stops with LoadError.
						LogMfc.Debug(readName + " CRC-Check failed at position " + blockStart.ToString() + " in file " + otherStream.Length.ToString() + ". Error Read ended");
						return ResultInfo.Add(resultInfo, new ResultInfo(SystemMessageId.LoadError, "ModulIO"));
					}
				}
				// Copies of different lengths are marked for repair, even if every block that was
				// read passed its check.
				if (readStream != otherStream && readStream.Length != otherStream.Length)
				{
					isBuggy = true;
				}
			}
			finally
			{
				ThreadManager.ExitPhysIO();
				try
				{
					readStream.Close();
					readStream.Dispose();
				}
				catch (Exception ex3)
				{
					resultInfo = ResultInfo.Add(resultInfo, new ResultInfo(ex3, "ModulIO_IOErrorRead", ResultTypes.ERROR));
				}
				// The other stream is closed separately only when it is a distinct stream, which
				// avoids closing the same stream twice.
				if (otherStream != readStream)
				{
					try
					{
						otherStream.Close();
						otherStream.Dispose();
					}
					catch (Exception ex4)
					{
						resultInfo = ResultInfo.Add(resultInfo, new ResultInfo(ex4, "ModulIO_WriteFileDoubleError", ResultTypes.ERROR));
					}
				}
			}
			return resultInfo;
		}

		/// <summary>
		/// Stores the CRC big-endian into bytes[0..3], e.g. 0x12345678 becomes 0x12, 0x34, 0x56,
		/// 0x78. The array must hold at least 4 bytes.
		/// </summary>
		private static void WriteCrcBytes(uint crc, ref byte[] bytes)
		{
			int index = 3;
			bytes[index] = (byte)crc;
			index--;
			bytes[index] = (byte)(crc >> 8);
			index--;
			bytes[index] = (byte)(crc >> 16);
			index--;
			bytes[index] = (byte)(crc >> 24);
		}

		/// <summary>
		/// Compares exactly the first 4 bytes of both arrays and returns false at the first
		/// difference.
		/// </summary>
		private static bool CrcEquals(byte[] first, byte[] second)
		{
			for (int i = 0; i < 4; i++)
			{
				if (first[i] != second[i])
				{
					return false;
				}
			}
			return true;
		}
	}

}
