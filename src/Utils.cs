/*
 * Helpers for screen packing: rounding-up division, MD5 hashing, byte comparison, and raw deflate
 * compression and bounded decompression.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace LansaLin;

internal static class Utils
{
    /// <summary>
    /// Rounds up: DivideRoundingUp(1000, 8) is 125 and DivideRoundingUp(1001, 8) is 126.
    /// </summary>
    internal static int DivideRoundingUp(int value, int divisor) {
        return (value + divisor - 1) / divisor;
    }

    internal static byte[] GetMD5(byte[] data) {
        return MD5.HashData(data);
    }
    internal static bool IsArrayEqual(byte[] left, byte[] right) {
        return left.AsSpan().SequenceEqual(right);
    }

    #region 압축 유틸리티
    static internal byte[] Compress(byte[] data)
    {
        using (MemoryStream output = new())
        {
            // leaveOpen true keeps output readable after disposing the DeflateStream flushes the
            // compressed data into it.
            using (DeflateStream stream = new(output, CompressionLevel.Fastest, true))
                stream.Write(data);
            return output.ToArray();
        }
    }

    static internal byte[] Decompress(byte[] data)
    {
        // One byte more than the 4096 allowed, so a full read shows that the output would exceed
        // the limit.
        byte[] buffer = new byte[4097];
        using (MemoryStream input = new(data, writable: false))
        using (DeflateStream stream = new(input, CompressionMode.Decompress))
        {
            // Reads until the buffer is full or the stream ends; reaching 4097 bytes means more
            // than 4096 bytes of output, which is rejected.
            int read = stream.ReadAtLeast(buffer, buffer.Length, false);
            if (read == buffer.Length)
                throw new InvalidDataException("화면 블록의 압축 해제 크기가 너무 큽니다.");
            return buffer[..read];
        }
    }
    #endregion
}
