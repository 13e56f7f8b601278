/*
 * Loads one table sheet from a checksummed binary blob and answers typed lookups by column and row
 * id. The constructor reads, in a fixed order, a header, the column names, an id range, a map from
 * packed cell keys to packed cell values, an array table and two value pools of doubles and
 * strings. Each getter packs the column enum and the id into a key and looks it up in that map. It
 * then uses the top four bits of the value to pick a pool, and the rest as a pool index or an
 * inline integer. In most getters an id inside the stored range with no cell reads as zero, empty
 * or default; other failures are logged through ErrorCode and yield default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LitJson;

public class CSVSheet
{
    /// <summary>
    /// The top four bits of a cell value hold its CSVCellType; 0x10000005 masks to 0x10000000,
    /// which is Text.
    /// </summary>
    private const uint TYPE_FILTER = 0xF0000000;
    /// <summary>
    /// The low 28 bits hold a pool index or, for IntValue, the number itself; 0x20000007 gives
    /// inline 7, so inline integers run from 0 to 268435455.
    /// </summary>
    private const uint INDEX_FILTER = 0x0FFFFFFF;

    /// <summary>
    /// Each value sits wholly in the TYPE_FILTER bits, so a masked cell value casts straight to
    /// this enum; any added type must be a multiple of 0x10000000.
    /// </summary>
    public enum CSVCellType : int
    {
        Number         = 0x00000000,
        Text           = 0x10000000,
        IntValue       = 0x20000000,
        CompressedText = 0x30000000,
        Array          = 0x40000000
    }

    private readonly string sheetName;
    /// <summary>
    /// Column names in column order; a name's position is the column number that sits in the top
    /// byte of a cell key, which GetSheet relies on.
    /// </summary>
    private readonly string[] records;

    /// <summary>
    /// Inclusive bounds for row ids; a missing cell whose id lies in this range counts as empty
    /// rather than as an error.
    /// </summary>
    private readonly int min;
    private readonly int max;

    /// <summary>
    /// The key is the column number shifted left by 24 plus the row id, so column 2 with id 1005
    /// gives 0x020003ED; the value is a packed type and index.
    /// </summary>
    private readonly Dictionary<uint, uint> indexTable;
    /// <summary>
    /// Holds one entry per array cell; each element is its own packed type and index, read with the
    /// same masks as indexTable values.
    /// </summary>
    private readonly uint[][] arrayIndexTable;

    private readonly double[] doubleArray;
    /// <summary>
    /// Shared by Text and CompressedText cells; compressed entries are decompressed again on every
    /// read.
    /// </summary>
    private readonly string[] stringArray;

    /// <summary>
    /// MD5 of every byte after the 30-byte header, verified in the constructor.
    /// </summary>
    private readonly byte[] checksum;

    public string SheetName
    {
        get { return this.sheetName; }
    }

    public string[] Records
    {
        get { return this.records; }
    }

    public DateTime LastDateTime { get; }
    public byte[] Version { get; }

    public byte[] CheckSum
    {
        get { return this.checksum; }
    }

    public int StartIndex
    {
        get { return min; }
    }

    public int EndIndex
    {
        get { return max; }
    }

    /// <summary>
    /// Reads the fields in exactly the order they were written, so moving any read shifts every
    /// field after it. Throws on null input, on a wrong two-byte token, or on a checksum mismatch.
    /// </summary>
    public CSVSheet(byte[] bytes)
    {
        if (bytes == null)
        {
            throw new Exception("CSV Source Byte stream is empty");
        }

        MemoryStream memoryStream = new MemoryStream(bytes);
        BinaryReader binaryReader = new BinaryReader(memoryStream);
        byte[] token              = binaryReader.ReadBytes(2);
        // The first two bytes must be the ASCII letters N and 2; comparing a byte to a char
        // compares their code values.
        if (token[0] != 'N' || token[1] != '2')
        {
            throw new Exception("Wrong SheetData:" + this.sheetName);
        }

        // The header is the token (2 bytes), the date (8), the version (4) and the checksum (16),
        // which totals the 30 bytes skipped when hashing.
        this.LastDateTime = DateTime.FromBinary(binaryReader.ReadInt64());
        this.Version      = binaryReader.ReadBytes(4);
        this.checksum     = binaryReader.ReadBytes(16);
        using (MD5 md5 = MD5.Create())
        {
            // Hashes the input array directly from offset 30, so the result does not depend on the
            // reader's position.
            byte[] hash = md5.ComputeHash(bytes, 30, bytes.Length - 30);
            if (!this.checksum.SequenceEqual(hash))
            {
                throw new Exception("Wrong Checksum");
            }
        }

        // ReadString reads a length-prefixed string, so every name and pool string carries its own
        // length.
        sheetName = binaryReader.ReadString();

        int length = binaryReader.ReadInt32();
        records = new string[length];
        for (int i = 0; i < records.Length; i++)
        {
            records[i] = binaryReader.ReadString();
        }

        min = binaryReader.ReadInt32();
        max = binaryReader.ReadInt32();

        int count = binaryReader.ReadInt32();
        indexTable = new Dictionary<uint, uint>(count);
        for (int i = 0; i < count; i++)
        {
            uint key  = binaryReader.ReadUInt32();
            uint cell = binaryReader.ReadUInt32();
            // Add throws on a duplicate key, so a blob that holds two cells with the same key
            // fails to load.
            indexTable.Add(key, cell);
        }

        // Each array entry is a count followed by that many packed elements.
        arrayIndexTable = new uint[binaryReader.ReadInt32()][];
        for (int i = 0; i < arrayIndexTable.Length; i++)
        {
            arrayIndexTable[i] = new uint[binaryReader.ReadInt32()];
            for (int j = 0; j < arrayIndexTable[i].Length; j++)
            {
                arrayIndexTable[i][j] = binaryReader.ReadUInt32();
            }
        }

        doubleArray = new double[binaryReader.ReadInt32()];
        for (int i = 0; i < doubleArray.Length; i++)
        {
            doubleArray[i] = binaryReader.ReadDouble();
        }

        stringArray = new string[binaryReader.ReadInt32()];
        for (int i = 0; i < stringArray.Length; i++)
        {
            stringArray[i] = binaryReader.ReadString();
        }

        binaryReader.Close();
        memoryStream.Close();
    }

    /// <summary>
    /// Goes through GetIdList, so only ids that have a cell in column 0 count as existing.
    /// </summary>
    public bool IsExistId(int id)
    {
        return this.GetIdList().Contains(id);
    }

    /// <summary>
    /// An array T needs an Array cell, and a non-array T needs any other type. A mismatch matches
    /// neither branch and falls through to ErrorCode at the end. Conversion uses
    /// Convert.ChangeType, so a Number cell of 3.7 read as int rounds to 4, unlike the truncating
    /// cast in GetInt; a pair that cannot convert throws.
    /// </summary>
    public T Get<T>(Enum sheetRecord, int id)
    {
        // The column ordinal goes in the top byte and the id in the low 24 bits, so ids must fit
        // in 24 bits.
        uint index = (Convert.ToUInt32(sheetRecord) << 24) + (uint)id;
        if (this.indexTable.TryGetValue(index, out var value))
        {
            uint arrayIndex = value & INDEX_FILTER;
            CSVCellType type = (CSVCellType)(value & TYPE_FILTER);

            // Creates an array of T's element type, sized from the array table, and converts each
            // element by its own type tag.
            if (typeof(T).IsArray && type == CSVCellType.Array)
            {
                Type elementType = typeof(T).GetElementType();
                if (elementType == null)
                {
                    return ErrorCode<T>(sheetRecord, id);
                }
                
                Array array = Array.CreateInstance(elementType, this.arrayIndexTable[arrayIndex].Length);
                for (int i = 0; i < array.Length; i++)
                {
                    type = (CSVCellType)(this.arrayIndexTable[arrayIndex][i] & TYPE_FILTER);
                    switch (type)
                    {
                        case CSVCellType.Number:
                            array.SetValue(
                                Convert.ChangeType(
                                    this.doubleArray[(int)(this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER)],
                                    elementType), i);
                            break;
                        case CSVCellType.Text:
                            array.SetValue(
                                Convert.ChangeType(
                                    this.stringArray[(int)(this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER)],
                                    elementType), i);
                            break;
                        case CSVCellType.IntValue:
                            array.SetValue(
                                Convert.ChangeType(this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER, elementType),
                                i);
                            break;
                        case CSVCellType.CompressedText:
                            array.SetValue(
                                Convert.ChangeType(
                                    CompressionHelper.DecompressString(
                                        this.stringArray[(int)(this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER)]), elementType), i);
                            break;
                        // Any tag other than the four scalar types makes the whole read fail.
                        default:
                            return ErrorCode<T>(sheetRecord, id);
                    }
                }

                return (T)(object)array;
            }
            else if (!typeof(T).IsArray && type != CSVCellType.Array)
            {
                switch (type)
                {
                    case CSVCellType.Number:
                        return (T)Convert.ChangeType(this.doubleArray[(int)arrayIndex], typeof(T));
                    case CSVCellType.Text:
                        return (T)Convert.ChangeType(this.stringArray[(int)arrayIndex], typeof(T));
                    case CSVCellType.IntValue:
                        return (T)Convert.ChangeType(arrayIndex, typeof(T));
                    case CSVCellType.CompressedText:
                        return (T)Convert.ChangeType(CompressionHelper.DecompressString(this.stringArray[(int)arrayIndex]), typeof(T));
                    default:
                        return ErrorCode<T>(sheetRecord, id);
                }
            }
        }
        else if (id >= this.min && id <= this.max)
        {
            if (!typeof(T).IsArray)
            {
                return default(T);
            }

            return (T)(object)Array.CreateInstance(typeof(T).GetElementType(), 0);
        }

        return ErrorCode<T>(sheetRecord, id);
    }

    /// <summary>
    /// Reads an int, truncating Number cells toward zero, so 3.7 gives 3 and -3.7 gives -3; text
    /// and array cells are errors.
    /// </summary>
    public int GetInt(Enum sheetRecord, int id)
    {
        // Packs the key as Get does but through an unboxing cast to int, which throws unless the
        // enum's underlying type is int.
        uint index = (uint)((int)(object)sheetRecord << 24);
        index +=  (uint)id;

        if (this.indexTable.TryGetValue(index, out var value))
        {
            switch ((CSVCellType)(value & TYPE_FILTER))
            {
                case CSVCellType.Number:
                    return (int)this.doubleArray[(int)(value & INDEX_FILTER)];
                case CSVCellType.IntValue:
                    return (int)(value & INDEX_FILTER);
                default:
                    return ErrorCode<int>(sheetRecord, id);
            }
        }
        else if (id >= this.min && id <= this.max)
        {
            return 0;
        }

        return ErrorCode<int>(sheetRecord, id);
    }

    /// <summary>
    /// Works like GetInt but without truncation; an IntValue cell widens to double, so 0x20000007
    /// yields 7.0.
    /// </summary>
    public double GetDouble(Enum sheetRecord, int id)
    {
        uint index = (uint)((int)(object)sheetRecord << 24);
        index +=  (uint)id;

        if (this.indexTable.TryGetValue(index, out var value))
        {
            switch ((CSVCellType)(value & TYPE_FILTER))
            {
                case CSVCellType.Number:
                    return this.doubleArray[(int)(value & INDEX_FILTER)];
                case CSVCellType.IntValue:
                    return value & INDEX_FILTER;
                default:
                    return ErrorCode<double>(sheetRecord, id);
            }
        }
        else if (id >= this.min && id <= this.max)
        {
            return 0;
        }

        return ErrorCode<double>(sheetRecord, id);
    }

    /// <summary>
    /// Accepts only Text and CompressedText cells; numbers are not formatted as strings but
    /// reported through ErrorCode.
    /// </summary>
    public string GetString(Enum sheetRecord, int id)
    {
        uint index = (uint)((int)(object)sheetRecord << 24);
        index += (uint)id;

        if (this.indexTable.TryGetValue(index, out var value))
        {
            switch ((CSVCellType)(value & TYPE_FILTER))
            {
                case CSVCellType.Text:
                    return this.stringArray[(int)(value & INDEX_FILTER)];
                case CSVCellType.CompressedText:
                    return CompressionHelper.DecompressString(this.stringArray[(int)(value & INDEX_FILTER)]);
                default:
                    return ErrorCode<string>(sheetRecord, id);
            }
        }
        else if (id >= this.min && id <= this.max)
        {
            // A missing cell in range reads as an empty string, not null.
            return string.Empty;
        }

        return ErrorCode<string>(sheetRecord, id);
    }

    /// <summary>
    /// Reads an Array cell as ints, truncating Number elements as GetInt does; any text element
    /// makes the whole read fail.
    /// </summary>
    public int[] GetArrayInt(Enum sheetRecord, int id)
    {
        uint index = (uint)((int)(object)sheetRecord << 24) + (uint)id;

        // The Array test is part of this condition, so an existing non-array cell whose id is in
        // range takes the empty-array branch rather than ErrorCode.
        if (this.indexTable.TryGetValue(index, out var value)  && (value & TYPE_FILTER) == (int)CSVCellType.Array)
        {
            uint arrayIndex = value & INDEX_FILTER;
            int[] ints      = new int[this.arrayIndexTable[arrayIndex].Length];

            for (int i = 0; i < ints.Length; i++)
            {
                switch ((CSVCellType)(this.arrayIndexTable[arrayIndex][i] & TYPE_FILTER))
                {
                    case CSVCellType.Number:
                        ints[i] = (int)this.doubleArray[this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER];
                        break;
                    case CSVCellType.IntValue:
                        ints[i] = (int)(this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER);
                        break;
                    default:
                        return ErrorCode<int[]>(sheetRecord, id);
                }
            }

            return ints;
        }
        else if (id >= this.min && id <= this.max)
        {
            return new int[0];
        }

        return ErrorCode<int[]>(sheetRecord, id);
    }

    /// <summary>
    /// Number elements narrow from double to float; IntValue elements convert exactly only up to
    /// 16777216.
    /// </summary>
    public float[] GetArrayFloat(Enum sheetRecord, int id)
    {
        uint index = (uint)((int)(object)sheetRecord << 24) + (uint)id;

        if (this.indexTable.TryGetValue(index, out var value)  && (value & TYPE_FILTER) == (int)CSVCellType.Array)
        {
            uint arrayIndex = value & INDEX_FILTER;
            float[] arr     = new float[this.arrayIndexTable[arrayIndex].Length];

            for (int i = 0; i < arr.Length; i++)
            {
                switch ((CSVCellType)(this.arrayIndexTable[arrayIndex][i] & TYPE_FILTER))
                {
                    case CSVCellType.Number:
                        arr[i] = (float)this.doubleArray[this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER];
                        break;
                    case CSVCellType.IntValue:
                        arr[i] = this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER;
                        break;
                    default:
                        return ErrorCode<float[]>(sheetRecord, id);
                }
            }

            return arr;
        }
        else if (id >= this.min && id <= this.max)
        {
            return new float[0];
        }

        return ErrorCode<float[]>(sheetRecord, id);
    }

    /// <summary>
    /// Same path as GetArrayInt, but Number elements keep their full double value.
    /// </summary>
    public double[] GetArrayDouble(Enum sheetRecord, int id)
    {
        uint index = (uint)((int)(object)sheetRecord << 24) + (uint)id;

        if (this.indexTable.TryGetValue(index, out var value)  && (value & TYPE_FILTER) == (int)CSVCellType.Array)
        {
            uint arrayIndex = value & INDEX_FILTER;
            double[] array  = new double[this.arrayIndexTable[arrayIndex].Length];

            for (int i = 0; i < array.Length; i++)
            {
                switch ((CSVCellType)(this.arrayIndexTable[arrayIndex][i] & TYPE_FILTER))
                {
                    case CSVCellType.Number:
                        array[i] = this.doubleArray[this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER];
                        break;
                    case CSVCellType.IntValue:
                        array[i] = this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER;
                        break;
                    default:
                        return ErrorCode<double[]>(sheetRecord, id);
                }
            }

            return array;
        }
        else if (id >= this.min && id <= this.max)
        {
            return new double[0];
        }

        return ErrorCode<double[]>(sheetRecord, id);
    }

    /// <summary>
    /// Only Text and CompressedText elements are accepted; a numeric element makes the whole read
    /// fail.
    /// </summary>
    public string[] GetArrayString(Enum sheetRecord, int id)
    {
        uint index = (uint)((int)(object)sheetRecord << 24) + (uint)id;

        if (this.indexTable.TryGetValue(index, out var value) && (value & TYPE_FILTER) == (int)CSVCellType.Array)
        {
            uint arrayIndex = value & INDEX_FILTER;
            string[] result = new string[this.arrayIndexTable[arrayIndex].Length];

            for (int i = 0; i < result.Length; i++)
            {
                switch ((CSVCellType)(this.arrayIndexTable[arrayIndex][i] & TYPE_FILTER))
                {
                    case CSVCellType.Text:
                        result[i] = this.stringArray[this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER];
                        break;
                    case CSVCellType.CompressedText:
                        result[i] = CompressionHelper.DecompressString(this.stringArray[this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER]);
                        break;
                    default:
                        return ErrorCode<string[]>(sheetRecord, id);
                }
            }

            return result;
        }
        else if (id >= min && id <= max)
        {
            return new string[0];
        }

        return ErrorCode<string[]>(sheetRecord, id);
    }

    /// <summary>
    /// Scans every cell and keeps those whose key's top byte matches the column, mapping id to
    /// converted value. Any conversion exception, or an array element of an unsupported type,
    /// discards the partial table and returns ErrorCode's default, null for a dictionary.
    /// </summary>
    public Dictionary<int, T> GetColumn<T>(Enum sheetRecord)
    {
        // Uses the whole cell count as capacity, an upper bound for any one column.
        Dictionary<int, T> table = new Dictionary<int, T>(indexTable.Count);

        uint recordIndex = (uint)((int)(object)sheetRecord << 24);

        Type tableType = typeof(T);
        foreach (KeyValuePair<uint, uint> cell in indexTable)
        {
            // The low 24 bits are the row id; it is computed before the column test so that the
            // catch can report it.
            int id = (int)cell.Key & 0xFFFFFF;
            try
            {
                if (recordIndex == (cell.Key & 0xFF000000))
                {
                    switch ((CSVCellType)(cell.Value & TYPE_FILTER))
                    {
                        case CSVCellType.Number:
                            table.Add(id, (T)Convert.ChangeType(this.doubleArray[(int)(cell.Value & INDEX_FILTER)], tableType));
                            break;
                        case CSVCellType.Text:
                            table.Add(id, (T)Convert.ChangeType(this.stringArray[(int)(cell.Value & INDEX_FILTER)], tableType));
                            break;
                        case CSVCellType.IntValue:
                            table.Add(id, (T)Convert.ChangeType(cell.Value & INDEX_FILTER, tableType));
                            break;
                        case CSVCellType.CompressedText:
                            table.Add(id, (T)Convert.ChangeType(CompressionHelper.DecompressString(this.stringArray[(int)(cell.Value & INDEX_FILTER)]), tableType));
                            break;
                        case CSVCellType.Array:
                            uint arrayIndex = cell.Value & INDEX_FILTER;
                            CSVCellType type;

                            // For an array cell T must itself be an array type, because its
                            // element type drives each conversion.
                            Type elementType = tableType.GetElementType();
                            Array array = Array.CreateInstance(elementType, this.arrayIndexTable[arrayIndex].Length);
                            for (int i = 0; i < array.Length; i++)
                            {
                                type = (CSVCellType)(this.arrayIndexTable[arrayIndex][i] & TYPE_FILTER);
                                switch (type)
                                {
                                    case CSVCellType.Number:
                                        array.SetValue(Convert.ChangeType(this.doubleArray[(int)(this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER)], elementType), i);
                                        break;
                                    case CSVCellType.Text:
                                        array.SetValue(Convert.ChangeType(this.stringArray[(int)(this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER)], elementType), i);
                                        break;
                                    case CSVCellType.IntValue:
                                        array.SetValue(Convert.ChangeType(this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER, elementType), i);
                                        break;
                                    case CSVCellType.CompressedText:
                                        array.SetValue(Convert.ChangeType(CompressionHelper.DecompressString(this.stringArray[(int)(this.arrayIndexTable[arrayIndex][i] & INDEX_FILTER)]), elementType), i);
                                        break;
                                    default:
                                        return ErrorCode<Dictionary<int, T>>(sheetRecord, id);
                                }
                            }

                            table.Add(id, (T)(object)array);
                            break;
                        default:
                            return ErrorCode<Dictionary<int, T>>(sheetRecord, id);
                    }
                }
            }
            catch (Exception)
            {
                return ErrorCode<Dictionary<int, T>>(sheetRecord, id);
            }
        }

        return table;
    }

    /// <summary>
    /// Writes each row as a JSON object keyed by column name and lets LitJson map it to T. Rows
    /// come from GetIdList, so only ids with a column-0 cell appear. A row that fails to map is
    /// logged and left out, and the rest of the sheet still builds.
    /// </summary>
    public Dictionary<int, T> GetSheet<T>()
    {
        List<int> idList            = this.GetIdList();
        Dictionary<int, T> retSheet = new Dictionary<int, T>(idList.Count);
        foreach (int id in idList)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter jsonWriter = new JsonWriter(sb);
            jsonWriter.WriteObjectStart();

            // j steps through the record names in order and also serves as the column number in
            // the key, so records must be in column order.
            uint j = 0;
            foreach (string record in this.records)
            {
                uint index = (j << 24) + (uint)id;

                // A column with no cell for this id is left out of the object entirely.
                if (this.indexTable.TryGetValue(index, out var value))
                {
                    jsonWriter.WritePropertyName(record);

                    switch ((CSVCellType)(value & TYPE_FILTER))
                    {
                        case CSVCellType.Number:
                            jsonWriter.Write(this.doubleArray[(int)(value & INDEX_FILTER)]);
                            break;
                        case CSVCellType.Text:
                            jsonWriter.Write(this.stringArray[(int)(value & INDEX_FILTER)]);
                            break;
                        case CSVCellType.IntValue:
                            // Written as a long, which gives a JSON integer literal.
                            jsonWriter.Write((long)(value & INDEX_FILTER));
                            break;
                        case CSVCellType.CompressedText:
                            jsonWriter.Write(CompressionHelper.DecompressString(this.stringArray[(int)(value & INDEX_FILTER)]));
                            break;
                        case CSVCellType.Array:
                            uint offset = (value & INDEX_FILTER);

                            jsonWriter.WriteArrayStart();

                            for (int i = 0; i < this.arrayIndexTable[offset].Length; i++)
                            {
                                // Elements with any other tag have no case and are skipped, so the
                                // JSON array can be shorter than the stored one.
                                switch ((CSVCellType)(this.arrayIndexTable[offset][i] & TYPE_FILTER))
                                {
                                    case CSVCellType.Number:
                                        jsonWriter.Write(this.doubleArray[(int)(this.arrayIndexTable[offset][i] & INDEX_FILTER)]);
                                        break;
                                    case CSVCellType.Text:
                                        jsonWriter.Write(this.stringArray[(int)(this.arrayIndexTable[offset][i] & INDEX_FILTER)]);
                                        break;
                                    case CSVCellType.IntValue:
                                        jsonWriter.Write((long)(this.arrayIndexTable[offset][i] & INDEX_FILTER));
                                        break;
                                    case CSVCellType.CompressedText:
                                        jsonWriter.Write(CompressionHelper.DecompressString(this.stringArray[(int)(this.arrayIndexTable[offset][i] & INDEX_FILTER)]));
                                        break;
                                }
                            }

                            jsonWriter.WriteArrayEnd();
                            break;
                    }
                }

                j++;
            }

            jsonWriter.WriteObjectEnd();
            try
            {
                retSheet.Add(id, JsonMapper.ToObject<T>(sb.ToString()));
            }
            catch (Exception e)
            {
                StringBuilder builder = new StringBuilder();
                builder.Append("CSV: LitJson Problem - Sheet Name: ");
                builder.AppendLine(sheetName);
                builder.AppendLine(e.StackTrace);
                CSV.LogWarning(builder.ToString());
            }
        }

        return retSheet;
    }

    /// <summary>
    /// Counts the ids from GetIdList, meaning rows that have a cell in column 0.
    /// </summary>
    public int GetRow()
    {
        return this.GetIdList().Count;
    }

    /// <summary>
    /// Built on the first GetIdList call and never rebuilt; no code in this class changes
    /// indexTable after construction.
    /// </summary>
    private List<int> idList;
    /// <summary>
    /// Keeps keys whose top byte is zero, the column-0 cells, so key 0x000003ED yields id 1005. It
    /// returns the cached list itself, so a caller that changes it changes later results.
    /// </summary>
    public List<int> GetIdList()
    {
        if (idList == null)
        {
            idList = new List<int>();
            foreach (uint id in indexTable.Keys)
            {
                if ((id & 0xFF000000) == 0)
                {
                    idList.Add((int)id);
                }
            }
        }
        
        return idList;
    }

    /// <summary>
    /// Logs why a lookup failed and returns default(T), which the getters pass back as their own
    /// result. It rebuilds the key to tell a missing cell apart from a type mismatch.
    /// </summary>
    private T ErrorCode<T>(Enum sheetRecord, int id, string msg = null)
    {
        StringBuilder sb = new StringBuilder();
        // The reason is wrapped in a red rich-text color tag that closes before the optional extra
        // message.
        sb.Append("<color=red>");
        sb.Append("CSV: ");

        uint index = (uint)(Convert.ToInt32(sheetRecord) << 24);
        index += (uint)id;
        
        if (indexTable.ContainsKey(index))
        {
            CSVCellType type = (CSVCellType)(indexTable[index] & TYPE_FILTER);
            // The checks run in order, so the array mismatch messages take priority over the
            // string ones.
            if (typeof(T).IsArray && type != CSVCellType.Array)
            {
                sb.Append("Can't cast Array to non-Array");
            }
            else if (!typeof(T).IsArray && type == CSVCellType.Array)
            {
                sb.Append("Can't cast non-Array to Array");
            }
            else if (typeof(T) == typeof(string) && type != CSVCellType.Text)
            {
                // The first letter of the record name picks the type word in the message; any
                // letter other than f, d or i gets a generic word.
                switch (sheetRecord.ToString()[0])
                {
                    case 'f':
                        sb.Append("Can't cast float to string");
                        break;
                    case 'd':
                        sb.Append("Can't cast double to string");
                        break;
                    case 'i':
                        sb.Append("Can't cast int to string");
                        break;
                    default:
                        sb.Append("Can't cast unknown-type to string");
                        break;
                }
            }
            else if (typeof(T) != typeof(string) && type == CSVCellType.Text)
            {
                sb.Append("Can't cast string to " + typeof(T));
            }
            else
            {
                sb.Append("Unknown problem");
            }
        }
        else
        {
            sb.Append("Can't find value");
        }

        sb.Append(" - Sheet Name: ");
        // The sheet name reported is the enum's type name.
        sb.Append(sheetRecord.GetType());
        sb.Append(", ID: ");
        sb.Append(id.ToString());
        sb.Append(", Record: ");
        sb.Append(sheetRecord);
        sb.Append("</color>");
        sb.Append(" - ");

        if (!string.IsNullOrEmpty(msg))
        {
            sb.AppendLine(msg);
        }

        CSV.LogWarning(sb.ToString());
        return default(T);
    }
}
