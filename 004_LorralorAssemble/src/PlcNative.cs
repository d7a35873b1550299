/*
 * Declares P/Invoke bindings into one native PLC library. They cover error retrieval, a hardware
 * ID read, domain load, start, stop, reset and state query, and handler registration. They also
 * cover Gds layout offsets, begin and end calls for reading and writing buffers, Axio transfers by
 * numeric ID, and buffer lookup by frame, port or buffer ID. Handles travel as IntPtr, so the
 * lifetime of native buffers is managed by the caller and the library, not by these declarations.
 */
using System;
using System.Runtime.InteropServices;
using MonoServer.Model.PHOENIX.PLCnext;


internal static class PlcNative
{
  /// <summary>
  /// Only these first two entries set Cdecl explicitly. The message is marshaled from a native
  /// string, and the code comes back by reference.
  /// </summary>
  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlc_GetLastError", CallingConvention = CallingConvention.Cdecl)]
  public static extern void GetLastError(out string message, out int code);

  /// <summary>
  /// No length is passed, so the buffer must already point to memory large enough for whatever the
  /// native side writes.
  /// </summary>
  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcDevice_GetUniqueHardwareId", CallingConvention = CallingConvention.Cdecl)]
  public static extern bool GetUniqueHardwareId(IntPtr buffer);

  /// <summary>
  /// Each bool result in this class uses default marshaling: a 4-byte native integer where any
  /// non-zero value reads as true.
  /// </summary>
  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcDomain_Load")]
  public static extern bool LoadDomain();

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcDomain_Start")]
  public static extern bool StartDomain(int startKind);

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcDomain_Stop")]
  public static extern bool StopDomain();

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcDomain_Reset")]
  public static extern bool ResetDomain();

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcDomain_GetPlcState")]
  public static extern int GetPlcState();

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcDomain_SetHandler")]
  public static extern void SetHandler(FPtr handler);

  /// <summary>
  /// The layout is an opaque native handle; sizes and offsets come back as pointer-sized integers
  /// through out parameters.
  /// </summary>
  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcGds_GetLayoutMemorySize")]
  public static extern bool GetLayoutMemorySize(IntPtr layout, out IntPtr size);

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcGds_GetVariableOffset")]
  public static extern bool GetVariableOffset(IntPtr layout, string variableName, out IntPtr offset);

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcGds_GetVariableBitOffset")]
  public static extern bool GetVariableBitOffset(IntPtr layout, string variableName, out IntPtr offset, out IntPtr bitOffset);

  /// <summary>
  /// The data parameter receives a raw pointer from the native side, and this declaration copies
  /// nothing into managed memory.
  /// </summary>
  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcGds_BeginRead")]
  public static extern bool BeginRead(IntPtr buffer, out IntPtr data);

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcGds_EndRead")]
  public static extern bool EndRead(IntPtr buffer);

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcGds_BeginWrite")]
  public static extern bool BeginWrite(IntPtr buffer, out IntPtr data);

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcGds_EndWrite")]
  public static extern bool EndWrite(IntPtr buffer);

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcGds_EndWriteDataInvalid")]
  public static extern bool EndWriteDataInvalid(IntPtr buffer);

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcAxio_ReadFromAxioToGds")]
  public static extern bool ReadFromAxioToGds(uint id);

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcAxio_WriteFromGdsToAxio")]
  public static extern bool WriteFromGdsToAxio(uint id);

  /// <summary>
  /// The frame, buffer and port names are passed as default-marshaled strings, and the buffer comes
  /// back as an unmanaged pointer.
  /// </summary>
  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcIo_GetBufferPtrByBufferID")]
  public static extern bool GetBufferPtrByBufferId(string frameName, string bufferId, out IntPtr buffer);

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcIo_GetBufferIDByPortName")]
  public static extern bool GetBufferIdByPortName(string frameName, string portName, out string bufferId, out int offset);

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcIo_GetBufferPtrByPortName")]
  public static extern bool GetBufferPtrByPortName(string frameName, string portName, out IntPtr buffer);

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcIo_SetAllFrameBufferInvalid")]
  public static extern bool SetAllFrameBufferInvalid(string frameName);

  [DllImport("/usr/lib/libArp.Plc.AnsiC.so", EntryPoint = "ArpPlcIo_ReleaseGdsBuffer")]
  public static extern bool ReleaseGdsBuffer(IntPtr buffer);
}
