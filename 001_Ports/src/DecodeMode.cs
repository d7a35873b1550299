[System.Flags]
public enum DecodeMode
{
    Enabled = 0x1,
}
