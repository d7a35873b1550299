using System;
using System.Runtime.InteropServices;

namespace MonoServer.Model.PHOENIX.PLCnext
{
	/// <summary>
	/// Thin static wrappers over PlcNative. Each one returns the native result unchanged, and
	/// when it is false, ArpPlc_GetLastError gives the detailed error.
	/// </summary>
	public class ArpPlcAnsiC
	{
		#region Public Methods

		/// <summary>
		/// Operation for access ARP.PLC.ANSI-C @see ArpPlcAnsiC.h @see a_util_result.h
		/// </summary>
		/// <param name="buffer">Pointer to the user buffer.</param>
		/// <param name="bufferSize">Size of the user buffer in bytes.</param>
		public static void ArpPlc_GetLastError(out string buffer, out int bufferSize)
		{
			// Unlike the other wrappers, this one returns nothing. The error text and its size
			// come back only through the out parameters.
			PlcNative.GetLastError(out buffer, out bufferSize);
		}

		private static int initErrorNumber;

		/// <summary>
		/// Loads the PLCnext firmware (system module) from binaryDir with the application and its
		/// ACF settings; false when the loader returns an error number.
		/// </summary>
		public static bool ArpPlcDomain_InitEx(string binaryDir, string applicationName, string acfSettingsPath)
		{
			initErrorNumber = SystemModuleNative.LoadSystemModule(binaryDir, applicationName, acfSettingsPath);
			return initErrorNumber == 0;
		}

		/// <summary>
		/// Error number of the last ArpPlcDomain_InitEx.
		/// </summary>
		public static int ArpPlc_GetErrorNumber()
		{
			return initErrorNumber;
		}

		/// <summary>
		/// Returns the hardware id of the PLC device. @see ArpPlcAnsiC.h
		/// </summary>
		/// <param name="outBytes">Buffer to write the hardware id into. Must be at least 32 bytes long.</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcDevice_GetUniqueHardwareId(byte[] outBytes)
		{
			// The native call writes into a fixed 32-byte unmanaged block. Then outBytes.Length
			// bytes of that block are copied back, and the copy runs whether the call returned
			// true or false.
			IntPtr ptrOutBytes = Marshal.AllocHGlobal(32);
			try
			{
				bool result = PlcNative.GetUniqueHardwareId(ptrOutBytes);
				Marshal.Copy(ptrOutBytes, outBytes, 0, outBytes.Length);
				return result;
			}
			finally
			{
				// This runs even when the native call or the copy throws, so the unmanaged block
				// is freed on every path.
				Marshal.FreeHGlobal(ptrOutBytes);
			}
		}

		/// <summary>
		/// Loads the plc domain. @see ArpPlcAnsiC.h
		/// </summary>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcDomain_Load()
		{
			bool result = PlcNative.LoadDomain();
			return result;
		}

		/// <summary>
		/// Starts the ARP.PLC.Domain. @see ArpPlcAnsiC.h
		/// </summary>
		/// <param name="plcStartKind">Selects either coldstart or warmstart.</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcDomain_Start(TPlcStartKind plcStartKind)
		{
			// The enum is passed as its underlying int value, so TPlcStartKind members must keep
			// the numeric values the native side expects.
			bool result = PlcNative.StartDomain((int)plcStartKind);
			return result;
		}

		/// <summary>
		/// Stops the ARP.PLC.Domain. @see ArpPlcAnsiC.h
		/// </summary>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcDomain_Stop()
		{
			bool result = PlcNative.StopDomain();
			return result;
		}

		/// <summary>
		/// Resets the ARP.PLC.Domain. @see ArpPlcAnsiC.h
		/// </summary>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcDomain_Reset()
		{
			bool result = PlcNative.ResetDomain();
			return result;
		}

		/// <summary>
		/// Gets the ARP.PLC.Domain state. @see ArpPlcAnsiC.h
		/// </summary>
		/// <returns>Returns the current state. Check op ArpPlc_GetLastError to see if an error occurred.</returns>
		public static TPlcState ArpPlcDomain_GetPlcState()
		{
			// Only the low six bits of the native state are kept before the cast to TPlcState. For
			// example, a raw value of 65 (binary 1000001) maps to 1, so higher bits never reach
			// callers.
			TPlcState result = (TPlcState)(PlcNative.GetPlcState() & 63);
			return result;
		}

		/// <summary>
		/// Registers one user callback function to be called by the ARP.PLC.Domain @see ArpPlcAnsiC.h
		/// </summary>
		/// <param name="handler">Pointer to the user callback function.</param>
		public static void ArpPlcDomain_SetHandler(FPtr handler)
		{
			PlcNative.SetHandler(handler);
		}

		/// <summary>
		/// Gets the GDS (Generic Data Store) memory layout size for the user default section, modelled in e!Cockpit. @see ArpPlcAnsiC.h @see a_util_result.h
		/// </summary>
		/// <param name="pGdsBuffer">Pointer to the GDS buffer.</param>
		/// <param name="result">Size in bytes.</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcGds_GetLayoutMemorySize(IntPtr pGdsBuffer, out IntPtr result)
		{
			bool ret = PlcNative.GetLayoutMemorySize(pGdsBuffer, out result);
			return ret;
		}

		/// <summary>
		/// Gets the offset of a given variable within the user default section of byte buffer. @see ArpPlcAnsiC.h
		/// </summary>
		/// <param name="pGdsBuffer">Pointer to the byte buffer.</param>
		/// <param name="variableName">Name of the variable.</param>
		/// <param name="result">Offset in bytes.</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcGds_GetVariableOffset(IntPtr pGdsBuffer, string variableName, out IntPtr result)
		{
			// The offset comes back pointer-sized as an IntPtr, so convert it before using it as
			// an index or a count.
			bool ret = PlcNative.GetVariableOffset(pGdsBuffer, variableName, out result);
			return ret;
		}

		/// <summary>
		/// Gets the byte and bit offset of a given variable within the user default section of byte buffer @see ArpPlcAnsiC.h
		/// </summary>
		/// <param name="pGdsBuffer">Pointer to the byte buffer.</param>
		/// <param name="variableName">Name of the bool variable.</param>
		/// <param name="byteOffset">Byte offset in bytes.</param>
		/// <param name="bitOffset">Bit offset in bits.</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcGds_GetVariableBitOffset(IntPtr pGdsBuffer, string variableName, out IntPtr byteOffset, out IntPtr bitOffset)
		{
			// Bool variables need both results: the byte that holds the variable and the bit
			// within that byte.
			bool ret = PlcNative.GetVariableBitOffset(pGdsBuffer, variableName, out byteOffset, out bitOffset);
			return ret;
		}

		/// <summary>
		/// Starts read access to the GDS buffer by acquiring the read mutex. @see ArpPlcAnsiC.h @see a_util_result.h
		/// </summary>
		/// <param name="pGdsBuffer">Pointer to the GDS buffer.</param>
		/// <param name="pOutCurrentReadData">View on current read data.</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcGds_BeginRead(IntPtr pGdsBuffer, out IntPtr pOutCurrentReadData)
		{
			// On success the read mutex stays held until ArpPlcGds_EndRead is called with the same
			// buffer. pOutCurrentReadData is the view to read from while the mutex is held.
			bool ret = PlcNative.BeginRead(pGdsBuffer, out pOutCurrentReadData);
			return ret;
		}

		/// <summary>
		/// Ends read access to the GDS buffer by releasing the read mutex. @see ArpPlcAnsiC.h
		/// </summary>
		/// <param name="pGdsBuffer">Pointer to the GDS buffer.</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcGds_EndRead(IntPtr pGdsBuffer)
		{
			bool ret = PlcNative.EndRead(pGdsBuffer);
			return ret;
		}

		/// <summary>
		/// Starts write access to the GDS buffer by acquiring the write mutex. @see ArpPlcAnsiC.h @see a_util_result.h
		/// </summary>
		/// <param name="pGdsBuffer">Pointer to the GDS buffer.</param>
		/// <param name="pOutCurrentWriteData">View on current write data.</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcGds_BeginWrite(IntPtr pGdsBuffer, out IntPtr pOutCurrentWriteData)
		{
			// On success the write mutex stays held. Release it with ArpPlcGds_EndWrite, or with
			// ArpPlcGds_EndWriteDataInvalid when the written data should be marked invalid.
			bool ret = PlcNative.BeginWrite(pGdsBuffer, out pOutCurrentWriteData);
			return ret;
		}

		/// <summary>
		/// Ends write access to the GDS buffer by releasing the write mutex. @see ArpPlcAnsiC.h
		/// </summary>
		/// <param name="pGdsBuffer">Pointer to the GDS buffer.</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcGds_EndWrite(IntPtr pGdsBuffer)
		{
			bool ret = PlcNative.EndWrite(pGdsBuffer);
			return ret;
		}

		/// <summary>
		/// Ends write access to the GDS buffer by releasing the write mutex, with invalid write status. @see ArpPlcAnsiC.h
		/// </summary>
		/// <param name="pGdsBuffer">Pointer to the GDS buffer.</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcGds_EndWriteDataInvalid(IntPtr pGdsBuffer)
		{
			// This is the alternative to ArpPlcGds_EndWrite for the same lock. One of the two must
			// end each successful ArpPlcGds_BeginWrite.
			bool ret = PlcNative.EndWriteDataInvalid(pGdsBuffer);
			return ret;
		}

		/// <summary>
		/// Transfers all input variables from Axio PLC to GDS. @see ArpPlcAnsiC.h @see a_util_result.h
		/// </summary>
		/// <param name="timeout">Time in milliseconds to wait to acquire mutex.</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcAxio_ReadFromAxioToGds(UInt32 timeout)
		{
			bool ret = PlcNative.ReadFromAxioToGds(timeout);
			return ret;
		}

		/// <summary>
		/// Transfers all output variables from GDS to Axio PLC. @see ArpPlcAnsiC.h @see a_util_result.h
		/// </summary>
		/// <param name="timeout">Time in milliseconds to wait to acquire mutex.</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcAxio_WriteFromGdsToAxio(UInt32 timeout)
		{
			bool ret = PlcNative.WriteFromGdsToAxio(timeout);
			return ret;
		}

		/// <summary>
		/// Gets address of GDS buffer corresponding to an IO system name & IO system buffer id. @see ArpPlcAnsiC.h @see a_util_result.h
		/// </summary>
		/// <param name="fbIoSystemName">Name of the IO system.</param>
		/// <param name="fbIoBufferId">Unique identifier of the buffer.</param>
		/// <param name="outGdsBuffer">Pointer to address of GDS buffer.</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcIo_GetBufferPtrByBufferID(string fbIoSystemName, string fbIoBufferId, out IntPtr outGdsBuffer)
		{
			bool ret = PlcNative.GetBufferPtrByBufferId(fbIoSystemName, fbIoBufferId, out outGdsBuffer);
			return ret;
		}

		/// <summary>
		/// Retrieves buffer Id from buffer name @see ArpPlcAnsiC.h @see a_util_result.h
		/// </summary>
		/// <param name="fbIoSystemName">FB/IO configuration system name.</param>
		/// <param name="portName">Buffer name.</param>
		/// <param name="outBufferId">Buffer id.</param>
		/// <param name="bufferSize">Max. size of buffer id.</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcIo_GetBufferIDByPortName(string fbIoSystemName, string portName, out string outBufferId, out int bufferSize)
		{
			// bufferSize is filled by the native side as an out value; the caller does not pass it
			// in as a capacity.
			bool ret = PlcNative.GetBufferIdByPortName(fbIoSystemName, portName, out outBufferId, out bufferSize);
			return ret;
		}

		/// <summary>
		/// Retrieves Gds buffer from buffer name. @see ArpPlcAnsiC.h @see a_util_result.h
		/// </summary>
		/// <param name="fbIoSystemName">FB/IO configuration system name</param>
		/// <param name="portName">Buffer name</param>
		/// <param name="outGdsBuffer">Gds buffer</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcIo_GetBufferPtrByPortName(string fbIoSystemName, string portName, out IntPtr outGdsBuffer)
		{
			bool ret = PlcNative.GetBufferPtrByPortName(fbIoSystemName, portName, out outGdsBuffer);
			return ret;
		}

		/// <summary>
		/// Invalidates IO data. @see ArpPlcAnsiC.h @see a_util_result.h
		/// </summary>
		/// <param name="fbIoSystemName">FB/IO configuration system name.</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcIo_SetAllFrameBufferInvalid(string fbIoSystemName)
		{
			// This applies to every frame buffer of the named IO system, not to a single port.
			bool ret = PlcNative.SetAllFrameBufferInvalid(fbIoSystemName);
			return ret;
		}

		/// <summary>
		/// Release GdsBuffer which was locked using ArpPlcGds_BeginRead, ArpPlcGds_BeginWrite. Should be called after ArpPlcIo_GetBufferPtrByPortName or ArpPlcIo_GetBufferPtrByBufferID. @see ArpPlcAnsiC.h @see a_util_result.h
		/// </summary>
		/// <param name="gdsBuffer">GdsBuffer</param>
		/// <returns>True if successful, false if not. In case of errors, calling op ArpPlc_GetLastError will
		/// return a detailed error code.</returns>
		public static bool ArpPlcIo_ReleaseGdsBuffer(IntPtr gdsBuffer)
		{
			// This pairs with ArpPlcIo_GetBufferPtrByPortName and ArpPlcIo_GetBufferPtrByBufferID.
			// Each pointer obtained from them should be released here once the caller is done with
			// it.
			bool ret = PlcNative.ReleaseGdsBuffer(gdsBuffer);
			return ret;
		}
		public static byte[] ReadBytes(IntPtr buffer, int offset, int valueSize)
		{ 
			var ret = new byte[valueSize];
			ReadBytes(buffer, offset, valueSize, ret);
			return ret;
		}
		public static void ReadBytes(IntPtr buffer, int offset, int valueSize, byte[] toBuffer)
		{
			Marshal.Copy(IntPtr.Add(buffer, offset), toBuffer, 0, valueSize);
		}
		#endregion
	}
}
