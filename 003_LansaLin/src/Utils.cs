namespace LansaLin;

using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

internal static class Utils {
    public static byte[] GetMD5(byte[] value) => MD5.HashData(value);

    /// <summary>
    /// A null array compares as empty, since AsSpan on null yields an empty span.
    /// </summary>
    public static bool IsArrayEqual(byte[] a, byte[] b) => a.AsSpan().SequenceEqual(b);

    /// <summary>
    /// Inflates raw Deflate data and throws once output would pass 4096 bytes. That limit covers a
    /// 32 x 32 block of 3-byte pixels, 3072 bytes.
    /// </summary>
    public static byte[] Decompress(byte[] source) {
        using var input = new MemoryStream(source);
        using var deflate = new DeflateStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        var buffer = new byte[4096];
        for (int count; (count = deflate.Read(buffer)) > 0;) {
            if (output.Length + count > 4096)
                throw new InvalidDataException("화면 블록이 너무 큽니다.");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }
}
