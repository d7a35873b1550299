/// <summary>
/// Binds four libc calls through P/Invoke so a file can be opened, mapped into memory, unmapped and
/// closed; it loads only where libc.so.6 exists.
/// </summary>
internal static class LibC
{
    [System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "open")]
    public static extern nint Open(string path, int flags);

    [System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "close")]
    public static extern void Close(nint handle);

    /// <summary>
    /// Returns the mapped address; mmap reports failure with MAP_FAILED, which is -1.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "mmap")]
    public static extern nint MemoryMap(nint address, uint length, int protection, int flags, nint handle, uint offset);

    [System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "munmap")]
    public static extern nint MemoryUnmap(nint address, uint length);
}
