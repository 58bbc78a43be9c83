using System.IO.Compression;
using System.Security.Cryptography;

namespace LansaLin;

internal static class Utils
{
    /// <summary>
    /// Rounds up: Div1(1000, 8) is 125 and Div1(1001, 8) is 126.
    /// </summary>
    internal static int Div1(int value, int divisor) {
        return (value + divisor - 1) / divisor;
    }

    internal static byte[] GetMD5(byte[] data) {
        return MD5.HashData(data);
    }
    internal static bool IsArrayEqual(byte[] left, byte[] right) {
        return left.AsSpan().SequenceEqual(right);
    }

    #region 압축 유틸리티
    static internal byte[]? Compress(byte[] data)
    {
        byte[] result;
        using (MemoryStream output = new())
        {
            // leaveOpen keeps output readable after the deflate stream is disposed, and that
            // disposal flushes the last block. So ToArray must come after it.
            using (DeflateStream stream = new(output, CompressionLevel.Fastest, true))
                stream.Write(data);
            result = output.ToArray();
        }
        return result;
    }

    static internal byte[] Decompress(byte[] data)
    {
        // One byte over 4096, so filling the whole buffer means the output is too large. A full 32
        // by 32 block of 3-byte pixels is 3072 bytes.
        byte[] tempSpan = new byte[4097];
        using (MemoryStream input = new(data, writable: false))
        using (DeflateStream stream = new(input, CompressionMode.Decompress))
        {
            int read = stream.ReadAtLeast(tempSpan, tempSpan.Length, false);
            if (read == tempSpan.Length)
                throw new InvalidDataException("화면 블록의 압축 해제 크기가 너무 큽니다.");
            return tempSpan[..read];
        }
    }
    #endregion
}
