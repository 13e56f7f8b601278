/*
 * Builds sheet bytes in the layout that CSVSheet reads, so the tests can make sheets in memory.
 * Each cell becomes a 32-bit word: its high bits tag the type, and its low bits hold an int or an
 * index into side lists of arrays, doubles and strings. The side lists are written after the cells
 * because encoding the cells fills them. The body then gets a header: the N2 mark, a fixed
 * timestamp, four bytes and the body's MD5.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>Text to be stored as a CompressedText cell.</summary>
public class Compressed
{
    public Compressed(string text)
    {
        this.Text = text;
    }

    public string Text { get; }
}

/// <summary>
/// Writes a sheet in the layout that CSVSheet(byte[]) reads. A cell value of int is stored as
/// IntValue, double as Number, string as Text, Compressed as CompressedText, object[] as Array.
/// </summary>
public static class SheetWriter
{
    /// <summary>
    /// Each cell is (column index, row id, value); min and max give the sheet's id range.
    /// </summary>
    public static byte[] Write(string name, string[] columns, int min, int max, params (int column, int id, object value)[] cells)
    {
        var arrays = new List<uint[]>();
        var doubles = new List<double>();
        var strings = new List<string>();

        uint Cell(object value)
        {
            switch (value)
            {
                case int number:
                    // An int is ORed into the word itself under tag 2, so it needs no list.
                    return 0x20000000u | (uint)number;
                case double number:
                    doubles.Add(number);
                    // A double carries no tag bits: the word is just its index, so the first
                    // Number is 0.
                    return (uint)(doubles.Count - 1);
                case string text:
                    strings.Add(text);
                    return 0x10000000u | (uint)(strings.Count - 1);
                case Compressed text:
                    strings.Add(Compress(text.Text));
                    return 0x30000000u | (uint)(strings.Count - 1);
                case object[] elements:
                    // Elements are encoded one by one with the same rules, so an array may mix
                    // types, such as a Text and a CompressedText.
                    arrays.Add(elements.Select(Cell).ToArray());
                    return 0x40000000u | (uint)(arrays.Count - 1);
                default:
                    throw new ArgumentException("No cell type for " + value);
            }
        }

        var body = new MemoryStream();
        var writer = new BinaryWriter(body);
        writer.Write(name);
        writer.Write(columns.Length);
        foreach (var column in columns)
            writer.Write(column);
        writer.Write(min);
        writer.Write(max);
        writer.Write(cells.Length);
        foreach (var cell in cells)
        {
            // The key packs the column into the top byte above the id: column 2 with id 5001 gives
            // 0x02001389.
            writer.Write(((uint)cell.column << 24) + (uint)cell.id);
            writer.Write(Cell(cell.value));
        }
        writer.Write(arrays.Count);
        foreach (var array in arrays)
        {
            writer.Write(array.Length);
            foreach (var element in array)
                writer.Write(element);
        }
        writer.Write(doubles.Count);
        foreach (var number in doubles)
            writer.Write(number);
        writer.Write(strings.Count);
        foreach (var text in strings)
            writer.Write(text);
        writer.Flush();
        var bodyBytes = body.ToArray();

        var sheet = new MemoryStream();
        var header = new BinaryWriter(sheet);
        header.Write(Encoding.ASCII.GetBytes("N2"));
        header.Write(new DateTime(2026, 1, 1).ToBinary());
        header.Write(new byte[] { 1, 0, 0, 0 });
        // Only the body is hashed, so changing any body byte makes the stored hash wrong.
        header.Write(MD5.HashData(bodyBytes));
        header.Write(bodyBytes);
        return sheet.ToArray();
    }

    private static string Compress(string text)
    {
        var output = new MemoryStream();
        // The GZip stream is closed before ToArray, which writes its final block into output.
        using (var gzip = new GZipStream(output, CompressionMode.Compress))
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            gzip.Write(bytes, 0, bytes.Length);
        }
        return Convert.ToBase64String(output.ToArray());
    }
}
