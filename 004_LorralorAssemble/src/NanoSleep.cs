/// <summary>
/// P/Invoke wrapper for libc nanosleep, passing the request and remainder timespecs by reference.
/// </summary>
internal static class NanoSleep
{
    [System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "nanosleep")]
    public static extern int Sleep(ref NanoSleep.TimeSpec request, ref NanoSleep.TimeSpec remaining);

    public static int DefaultCount = 4;
    /// <summary>
    /// Nanoseconds must stay within 0 to 999,999,999.
    /// </summary>
    public struct TimeSpec
    {
        public nint Seconds;
        public nint Nanoseconds;
    }
}
