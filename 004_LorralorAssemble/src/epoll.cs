/// <summary>
/// P/Invokes libc epoll_create, epoll_ctl and epoll_wait, with explicit-layout structs mirroring
/// the kernel's epoll_event so events pass by pointer.
/// </summary>
internal static class Epoll
{
    /// <summary>
    /// The kernel ignores size beyond requiring it to be greater than zero.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "epoll_create")]
    public static extern int Create(int size);

    /// <summary>
    /// eventPointer points to an EpollEvent; operation selects add, modify or delete.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "epoll_ctl")]
    public static extern int Control(int epollHandle, int operation, int handle, nint eventPointer);

    /// <summary>
    /// Returns how many ready events were written to events, 0 on timeout or -1 on error; a timeout
    /// of -1 waits indefinitely.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "epoll_wait")]
    public static extern int Wait(int epollHandle, nint events, int maxEvents, int timeout);

    /// <summary>
    /// Union: all four fields share offset 0, so writing one overwrites the others.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    public struct EpollData
    {
        [System.Runtime.InteropServices.FieldOffset(0)]
        public nint Pointer;

        [System.Runtime.InteropServices.FieldOffset(0)]
        public int FileDescriptor;

        [System.Runtime.InteropServices.FieldOffset(0)]
        public uint U32;

        [System.Runtime.InteropServices.FieldOffset(0)]
        public ulong U64;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    public struct EpollEvent
    {
        [System.Runtime.InteropServices.FieldOffset(0)]
        public int Events;

        /// <summary>
        /// Data sits at offset 4, right after the 32-bit event mask, matching the packed
        /// epoll_event layout Linux uses on x86-64.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(4)]
        public Epoll.EpollData Data;
    }
}
