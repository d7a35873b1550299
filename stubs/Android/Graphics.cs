// Stands in for Android.Graphics of Mono.Android: bitmaps kept as their encoded bytes, and text measured with a fixed-advance font.
using System.Linq;

namespace Android.Graphics
{
    public class Bitmap : Java.Lang.Object
    {
        internal Bitmap(byte[] data) => Data = data;

        public byte[] Data { get; }
    }

    public static class BitmapFactory
    {
        static readonly byte[][] signatures = { new byte[] { 0x89, 0x50, 0x4E, 0x47 }, new byte[] { 0xFF, 0xD8, 0xFF }, new byte[] { 0x47, 0x49, 0x46 }, new byte[] { 0x42, 0x4D } };

        /// <summary>PNG, JPEG, GIF and BMP data give a bitmap; other bytes give null, as on Android.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            byte[] bytes = data.Skip(offset).Take(length).ToArray();
            return signatures.Any(s => bytes.Take(s.Length).SequenceEqual(s)) ? new Bitmap(bytes) : null;
        }
    }

    public class Typeface : Java.Lang.Object
    {
        Typeface(bool bold) => IsBold = bold;

        public bool IsBold { get; }
        public static Typeface Default { get; } = new Typeface(false);
        public static Typeface DefaultBold { get; } = new Typeface(true);
    }

    public class Paint : Java.Lang.Object
    {
        public float TextSize { get; set; } = 12;
        public Typeface Typeface { get; private set; } = Typeface.Default;

        public Typeface SetTypeface(Typeface typeface) => Typeface = typeface;

        /// <summary>Each glyph is taken as 0.55 em wide (0.6 em bold) and 0.7 em high; spaces add no ink.</summary>
        public void GetTextBounds(string text, int start, int end, Rect bounds)
        {
            string ink = text.Substring(start, end - start).Trim();
            bounds.Left = 0;
            bounds.Right = (int)(ink.Length * TextSize * (Typeface.IsBold ? 0.6f : 0.55f));
            bounds.Bottom = 0;
            bounds.Top = ink.Length == 0 ? 0 : -(int)(TextSize * 0.7f);
        }
    }

    public class Rect : Java.Lang.Object
    {
        public int Left, Top, Right, Bottom;

        public int Width() => Right - Left;
        public int Height() => Bottom - Top;
    }
}
