/*
 * Adds Stream.Write overloads that write a whole byte array, or a span copied into a new array
 * first.
 */
using System.IO;

namespace Lorralor.Assemble.Model.Serializer {
  public static class StreamExtension {
    public static void Write(this Stream stream, byte[] buffer) {
      stream.Write(buffer, 0, buffer.Length);
    }

    public static void Write(this Stream stream, System.ReadOnlySpan<byte> buffer) {
      stream.Write(buffer.ToArray(), 0, buffer.Length);
    }
  }
}
