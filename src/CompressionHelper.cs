using System;
using System.IO;
using System.IO.Compression;
using System.Text;

public static class CompressionHelper
{
    /// <summary>
    /// A CompressedText cell holds Base64 of GZip-compressed UTF-8 text; this returns that text.
    /// </summary>
    public static string DecompressString(string compressedText)
    {
        using (var input = new MemoryStream(Convert.FromBase64String(compressedText)))
        using (var gzip = new GZipStream(input, CompressionMode.Decompress))
        using (var reader = new StreamReader(gzip, Encoding.UTF8))
        {
            return reader.ReadToEnd();
        }
    }
}
