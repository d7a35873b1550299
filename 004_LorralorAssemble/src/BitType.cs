/// <summary>
/// Sixteen one-bit flags filling a 16-bit unsigned value, so several pins combine with bitwise OR.
/// </summary>
[System.FlagsAttribute]
internal enum BitType : ushort
{
    None = 0,
    Pin1 = 1,
    Pin2 = 2,
    Pin3 = 4,
    Pin4 = 8,
    Pin5 = 16,
    Pin6 = 32,
    Pin7 = 64,
    Pin8 = 128,
    Pin9 = 256,
    Pin10 = 512,
    Pin11 = 1024,
    Pin12 = 2048,
    Pin13 = 4096,
    Pin14 = 8192,
    Pin15 = 16384,
    Pin16 = 32768,
}
