/*
 * Binds one native call that loads a named module from a library path and returns an int.
 */
using System.IO.Ports;
using System.Runtime.InteropServices;

internal sealed class SystemModuleNative
{
  [DllImport("/usr/lib/libSystemModuleAndCore.so", EntryPoint = "ArpSystemModule_Load2")]
  public static extern int LoadSystemModule(string moduleName, string libraryPath, string configuration);
}
