/*
 * Loads every sheet listed in the SheetName enum into an array of CSVSheet objects when the class
 * is first used, and serves typed lookups by record enum value and row id. Init maps each sheet's
 * own enum value, and every value of that sheet's record enum, to the same array index, so the
 * getters can find the sheet from the record alone through GetSheetNumber. Unload clears slots,
 * and GetSheetNumber reloads a cleared slot the next time it is asked for. Load also reloads
 * sheets whose language has changed. Read chooses the file: in play mode through CSVAdapter, with
 * the folder and locale suffix set by LocaleSheetInfo flags, and otherwise from disk. A failed
 * lookup returns an empty default and logs through a log that skips repeated messages.
 */
#define SA_DEV_LOG

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class CSV
{
    /// <summary>
    /// Per-sheet metadata kept next to the table at the same index; its record map, id range and
    /// load state are filled by Init and updated by Load and Unload.
    /// </summary>
    public class SheetInfo
    {
        public bool isItem;
        public Dictionary<string, Enum> records;
        public string sheetName;
        public int startIndex;
        public int endIndex;
        /// <summary>
        /// Start id rounded down to a multiple of 1000, e.g. a startIndex of 23001 gives 23000;
        /// GetItemType returns it.
        /// </summary>
        public int itemType;
        public bool loaded;
        /// <summary>
        /// Language the loaded data came from; Load() compares it with the current language to
        /// decide whether to reload.
        /// </summary>
        public LanguageCode locale;
    }

    /// <summary>
    /// Total is 0 and BattleModule is 1, so BattleModule doubles as bit 0 of the LocaleSheetInfo
    /// masks.
    /// </summary>
    public enum CSVType
    {
        Total,
        BattleModule
    }

    public const string EXTENSION = ".bytes";

    private static CSVSheet[] _table;
    private static SheetInfo[] _sheetInfo;
    /// <summary>
    /// Keys are enum values of several types. Boxed enums compare by type as well as by value, so
    /// equal numbers from different record enums do not collide.
    /// </summary>
    private static Dictionary<Enum, int> _sheetNum;
    private static bool _initialized = false;

    /// <summary>
    /// Holds recent log messages so that the same text is not printed again while it is still
    /// queued.
    /// </summary>
    private static readonly FixedSizedQueue<string> LogQueue = new FixedSizedQueue<string>(10);

    static CSV()
    {
        Init();
    }

    private static void Init()
    {
        // Set before any work is done, so a failed or repeated call never rebuilds the arrays.
        if (_initialized) return;
        _initialized = true;

        var itemTypeEnum = CSVUtility.GetType("ItemType");
        if (itemTypeEnum == null)
            throw new Exception("Can't Find Sheet Information : There isn't ItemType.cs");

        var sheets = CSVUtility.GetType("SheetName");
        if (sheets == null)
            throw new Exception("Can't Find Sheet Information : There isn't SheetName.cs");

        var names = Enum.GetValues(sheets);
        if (names.Length < 1)
            throw new Exception("Can't Find Sheet Information : SheetName is empty");

        // Each SheetName value is used directly as an index into these arrays, so the values must
        // lie in 0..Length-1.
        _sheetNum = new Dictionary<Enum, int>(names.Length);
        _table = new CSVSheet[names.Length];
        _sheetInfo = new SheetInfo[_table.Length];

        for (int i = 0; i < names.Length; i++)
        {
            var sheetEnum = names.GetValue(i);
            var sheetName = sheetEnum.ToString();
            var sheetNum = Convert.ToInt32(sheetEnum);

            // A sheet whose record enum type cannot be found keeps a null slot and is left out of
            // _sheetNum, so lookups for it return -1.
            var type = CSVUtility.GetType(sheetName);
            if (type == null)
            {
                LogError("Can't Find Enum Information : " + sheetName);
                continue;
            }

            var values = Enum.GetValues(type);
            var records = new Dictionary<string, Enum>(values.Length);
            // A sheet counts as an item sheet when ItemType defines a member with the same name;
            // only those sheets take part in the id-range searches below.
            var isItem = Enum.IsDefined(itemTypeEnum, sheetName);

            foreach (Enum value in values)
                records.Add(value.ToString(), value);

            // Loads eagerly with the current language; startIndex and endIndex below are copied
            // from the sheet that was just built.
            _table[sheetNum] = new CSVSheet(Read(sheetName, LanguageUtility.GetLanguageCode()));
            _sheetInfo[sheetNum] = new SheetInfo()
            {
                isItem = isItem,
                records = records,
                sheetName = sheetName,
                startIndex = _table[sheetNum].StartIndex,
                endIndex = _table[sheetNum].EndIndex,
                itemType = _table[sheetNum].StartIndex - _table[sheetNum].StartIndex % 1000,
                loaded = true,
                locale = LanguageUtility.GetLanguageCode()
            };
            // Dictionary.Add throws if a key is already present, so a record enum shared by two
            // sheets stops Init.
            _sheetNum.Add((Enum)sheetEnum, sheetNum);
            foreach (Enum value in values)
                _sheetNum.Add(value, sheetNum);
        }
    }

    /// <summary>
    /// Falls back to Init if the table is null. Every getter reads through this property.
    /// </summary>
    public static CSVSheet[] Table
    {
        get
        {
            if (_table == null)
                Init();

            return _table;
        }
    }

    public static SheetInfo[] SheetInfoTable
    {
        get { return _sheetInfo; }
    }

    /// <summary>
    /// Each typed getter below follows the same pattern: resolve the sheet from the record's enum,
    /// which may reload an unloaded sheet, then ask that CSVSheet. If the sheet is unknown, it
    /// returns default(T), 0, an empty string or an empty array.
    /// </summary>
    public static T Get<T>(int id, Enum record)
    {
        var num = GetSheetNumber(record);
        if (num >= 0)
        {
            return Table[num].Get<T>(record, id);
        }

        return default(T);
    }

    public static int GetInt(int id, Enum record)
    {
        var num = GetSheetNumber(record);
        if (num >= 0)
        {
            return Table[num].GetInt(record, id);
        }

        return 0;
    }

    public static float GetFloat(int id, Enum record)
    {
        var num = GetSheetNumber(record);
        if (num >= 0)
        {
            return (float)Table[num].GetDouble(record, id);
        }

        return 0f;
    }

    public static double GetDouble(int id, Enum record)
    {
        var num = GetSheetNumber(record);
        if (num >= 0)
        {
            return Table[num].GetDouble(record, id);
        }

        return 0;
    }

    public static string GetString(int id, Enum record)
    {
        var num = GetSheetNumber(record);
        if (num >= 0)
        {
            return Table[num].GetString(record, id);
        }

        return String.Empty;
    }

    public static int[] GetInts(int id, Enum record)
    {
        var num = GetSheetNumber(record);
        if (num >= 0)
        {
            return Table[num].GetArrayInt(record, id);
        }

        return new int[0];
    }

    public static float[] GetFloats(int id, Enum record)
    {
        var num = GetSheetNumber(record);
        if (num >= 0)
        {
            return Table[num].GetArrayFloat(record, id);
        }

        return new float[0];
    }

    public static double[] GetDoubles(int id, Enum record)
    {
        var num = GetSheetNumber(record);
        if (num >= 0)
        {
            return Table[num].GetArrayDouble(record, id);
        }

        return new double[0];
    }

    public static string[] GetStrings(int id, Enum record)
    {
        var num = GetSheetNumber(record);
        if (num >= 0)
        {
            return Table[num].GetArrayString(record, id);
        }

        return new string[0];
    }

    /// <summary>
    /// Returns a whole column keyed by row id. The typed GetColumn wrappers below only fix T.
    /// </summary>
    public static Dictionary<int, T> GetColumn<T>(Enum record)
    {
        var num = GetSheetNumber(record);
        if (num >= 0)
        {
            return Table[num].GetColumn<T>(record);
        }
        return new Dictionary<int, T>();
    }

    public static Dictionary<int, int> GetColumnInt(Enum record)
    {
        return GetColumn<int>(record);
    }

    public static Dictionary<int, float> GetColumnFloat(Enum record)
    {
        return GetColumn<float>(record);
    }

    public static Dictionary<int, string> GetColumnString(Enum record)
    {
        return GetColumn<string>(record);
    }

    public static Dictionary<int, int[]> GetColumnInts(Enum record)
    {
        return GetColumn<int[]>(record);
    }

    public static Dictionary<int, float[]> GetColumnFloats(Enum record)
    {
        return GetColumn<float[]>(record);
    }

    public static Dictionary<int, string[]> GetColumnStrings(Enum record)
    {
        return GetColumn<string[]>(record);
    }

    /// <summary>
    /// Takes a sheet enum value instead of a record. This works because Init stored sheet values in
    /// _sheetNum too.
    /// </summary>
    public static Dictionary<int, T> GetSheet<T>(Enum sheet)
    {
        var num = GetSheetNumber(sheet);
        if (num >= 0)
            return Table[num].GetSheet<T>();
        return new Dictionary<int, T>();
    }

    public static int GetRow(Enum sheet)
    {
        var num = GetSheetNumber(sheet);
        if (num >= 0)
            return Table[num].GetRow();
        return 0;
    }

    public static List<int> GetIds(Enum sheet)
    {
        var num = GetSheetNumber(sheet);
        if (num >= 0)
            return Table[num].GetIdList();
        return new List<int>();
    }

    public static bool IsExistID(Enum sheet, int id)
    {
        var num = GetSheetNumber(sheet);
        if (num >= 0)
            return Table[num].IsExistId(id);
        return false;
    }

    /// <summary>
    /// Accepts either a sheet value or a record value. If the slot was unloaded, it loads it again
    /// before returning the index, so callers always get a live sheet or -1.
    /// </summary>
    public static int GetSheetNumber(Enum record)
    {
        int num;
        if (record != null && _sheetNum != null && _sheetNum.TryGetValue(record, out num) && Table != null)
        {
            // A slot is null here after Unload. The lazy reload keeps it null if Read finds no
            // file, and the check below then falls through to -1.
            if (Table != null && Table[num] == null)
            {
                Load(num, _sheetInfo[num].sheetName);
            }
            if (Table[num] != null)
                return num;
        }

        // The logged text includes the enum type and value, so the de-duplicating log still
        // reports each distinct missing record once.
        if (record != null)
            LogError("Can't Find Sheet Information from " + record.GetType() + "." + record);
        else
            LogError("Enum Record is Null");
        return -1;
    }

    /// <summary>
    /// Outside play mode every sheet is reloaded, so edited files on disk are picked up. In play
    /// mode only unloaded sheets, or sheets loaded under another language, are read again.
    /// </summary>
    public static void Load()
    {
        var locale = LanguageUtility.GetLanguageCode();
        for (var i = 0; i < _sheetInfo.Length; i++)
        {
            if (_sheetInfo[i] != null &&
                (!Application.isPlaying || !_sheetInfo[i].loaded || _sheetInfo[i].locale != locale))
                Load(i, _sheetInfo[i].sheetName);
        }
    }

    /// <summary>
    /// Resolving the number first may already trigger a lazy reload, after which this call reads
    /// the file again.
    /// </summary>
    public static void Load(Enum sheet)
    {
        var num = GetSheetNumber(sheet);
        if (num >= 0)
        {
            Load(num, sheet.ToString());
        }
    }

    /// <summary>
    /// If Read returns null, the old table and its metadata stay in place instead of being cleared.
    /// </summary>
    static void Load(int sheetNum, string sheetName)
    {
        var locale = LanguageUtility.GetLanguageCode();
        var bytes = Read(sheetName, locale);

        if (bytes != null)
        {
            Table[sheetNum] = new CSVSheet(bytes);
            _sheetInfo[sheetNum].loaded = true;
            _sheetInfo[sheetNum].locale = locale;
        }
    }

    /// <summary>
    /// Bit masks per sheet name. Bit 0 routes the sheet to the BattleModule folder. Bit (locale +
    /// 1) set means a file with a "_" + locale suffix exists for that language. Sheets not listed
    /// here use the plain CSV_ folder and no suffix.
    /// </summary>
    public static Dictionary<string, int> LocaleSheetInfo = new Dictionary<string, int>()
    {
        // Shared
        { "ACCOUNT_LEVEL", 0 },
        { "ASYNCPVP_DAILY_REWARD", 131068 },
        { "ASYNCPVP_DEFENCE_REWARD", 0 },
        { "ASYNCPVP_DEFINE", 0 },
        { "ASYNCPVP_NEWRECORD_REWARD", 0 },
        { "ASYNCPVP_SEASON_DEFINE", 131068 },
        { "ATTENDANCE", 131068 },
        { "CASH_POLICY", 0 },
        { "CASH_SHOP_INFO", 131068 },
        { "CASH_SHOP_PRODUCTS", 131068 },
        { "CASH_SHOP_SALES", 65532 },
        { "CHALLENGE_GATE", 131068 },
        { "CHAT_LANGUAGE_CODE", 131068 },
        { "CHOICE_PET", 0 },
        { "COMMON_SCHEDULE", 0 },
        { "COMPOUND_LIST", 0 },
        { "COUNTRY_TIME_MANAGER", 0 },
        { "DAILY_QUEST_REWARD", 0 },
        { "DUNGEON_LIST", 0 },
        { "DUNGEON_SCHEDULE", 0 },
        { "GLOBAL_COMMON_SCHEDULE", 0 },
        { "GROWTH_DISTRIBUTION", 0 },
        { "GROWTH_REVIVAL", 0 },
        { "GROWTH_REVIVAL_EXTEND", 0 },
        { "GUILD_ATTENDANCE", 131068 },
        { "GUILD_DEFINE", 0 },
        { "GUILD_EMBLEM", 131068 },
        { "GUILD_FACILITY", 131068 },
        { "GUILD_POINT", 131068 },
        { "GUILD_RAID", 131068 },
        { "GUILD_RAID_RANKREWARD", 0 },
        { "GUILD_RANKING", 131068 },
        { "GUILD_RIGHT", 131068 },
        { "GUILD_WAR_DEFINE", 0 },
        { "GUILD_WAR_WORLD", 0 },
        { "HOT_TIME_SCHEDULE", 131068 },
        { "HOT_WEEK_SCHEDULE", 131068 },
        { "INVENTORY_POLICY", 0 },
        { "ITEM_AWAKENING_STONE", 131068 },
        { "ITEM_CHALLENGE", 131068 },
        { "ITEM_CHALLENGE_DEFINE", 0 },
        { "ITEM_CHALLENGE_MAZE", 0 },
        { "ITEM_CHAPTERMAP", 131068 },
        { "ITEM_CONSUMABLE", 131068 },
        { "ITEM_DAY_DUNGEON", 131068 },
        { "ITEM_DIALOG_TABLE", 131068 },
        { "ITEM_EQUIPMENT_CRAFT", 131068 },
        { "ITEM_FARM", 131068 },
        { "ITEM_GRADE_TITLE", 131068 },
        { "ITEM_JEWEL", 131068 },
        { "ITEM_LOCALMAP", 131068 },
        { "ITEM_LOTTERY", 131068 },
        { "ITEM_MAIL_PRODUCTS", 131068 },
        { "ITEM_NAVIGATION", 131068 },
        { "ITEM_NONE", 131068 },
        { "ITEM_PET_PIECE", 131068 },
        { "ITEM_POINT", 131068 },
        { "ITEM_POTION", 131068 },
        { "ITEM_QUIZ", 0 },
        { "ITEM_STAGE", 131068 },
        { "ITEM_TREASURE_BOX", 131068 },
        { "LANGUAGE_TIME_MANAGER", 0 },
        { "LOADING_IMAGE", 131068 },
        { "LOADING_TOOLTIP", 131068 },
        { "MAIL_FORM", 131068 },
        { "MAIL_POLICY", 131068 },
        { "NICKNAME", 0 },
        { "NOTICE_POLICY", 131068 },
        { "PARTYPVERAID_STAGE", 131068 },
        { "PARTYPVE_DEFINE", 0 },
        { "PARTYPVE_STAGE", 131068 },
        { "PET_AWAKENING", 0 },
        { "PET_BOARD", 131068 },
        { "PET_BOOK", 0 },
        { "PET_LEVEL", 0 },
        { "PET_RECOMMEND", 0 },
        { "PUSH_POLICY", 131068 },
        { "PVP_DAILY_REWARD", 0 },
        { "PVP_INSIGNIA", 131068 },
        { "PVP_WEEKLY_REWARD", 0 },
        { "RAID_DAILY", 0 },
        { "RAID_OPEN_PROBABILITY", 0 },
        { "RAID_REP_REWARD", 0 },
        { "RAID_WEEKLY", 0 },
        { "REGIONINFO_TB", 0 },
        { "REGION_REPRESENTATIVE_COUNTRY", 131068 },
        { "RESEARCH_HELP", 131068 },
        { "REWARD", 0 },
        { "SHOP_INFO", 131068 },
        { "SHOP_PRODUCTS", 131068 },
        { "SHOP_SALES", 131068 },
        { "SKILL_LEVEL", 0 },
        { "STONE_NEWS", 131068 },
        { "STONE_NEWS_RANKING_REWARD", 0 },
        { "TT_BT", 131068 },
        { "TT_SYSTEM", 131068 },
        { "TT_UI", 131068 },
        { "VENDINGMACHINE", 0 },
        { "VENDINGMACHINEGRADE", 0 },
        { "VENDINGMACHINESEARCH", 0 },
        { "VENDINGMACHINE_INFO", 0 },
        { "VIP_EXPLAIN", 131068 },
        { "VIP_LEVEL", 0 },
        { "VOICELIST_BT", 0 },

        // BattleModule
        { "AFFECT_TYPE", (0 | (int)CSVType.BattleModule) },
        { "AI", (0 | (int)CSVType.BattleModule) },
        { "AVATAR_LEVEL", (0 | (int)CSVType.BattleModule) },
        { "AVATAR_RARITY", (0 | (int)CSVType.BattleModule) },
        { "BATTLE_DEFINE", (0 | (int)CSVType.BattleModule) },
        { "BINDING", (0 | (int)CSVType.BattleModule) },
        { "CONDITION", (0 | (int)CSVType.BattleModule) },
        { "ELEMENTAL", (131068 | (int)CSVType.BattleModule) },
        { "ELEMENTAL_RELATION", (0 | (int)CSVType.BattleModule) },
        { "EQUIPMENT_OPTION", (131068 | (int)CSVType.BattleModule) },
        { "EQUIPMENT_SET", (131068 | (int)CSVType.BattleModule) },
        { "GLOBAL_DEFINE", (0 | (int)CSVType.BattleModule) },
        { "ITEM_AFFECT", (131068 | (int)CSVType.BattleModule) },
        { "ITEM_AI_AFFECT", (0 | (int)CSVType.BattleModule) },
        { "ITEM_AVATAR", (131068 | (int)CSVType.BattleModule) },
        { "ITEM_DECORATION", (0 | (int)CSVType.BattleModule) },
        { "ITEM_EQUIPMENT", (131068 | (int)CSVType.BattleModule) },
        { "ITEM_PASSIVE", (131068 | (int)CSVType.BattleModule) },
        { "ITEM_PET_BASE", (131068 | (int)CSVType.BattleModule) },
        { "ITEM_SEQUENCE", (0 | (int)CSVType.BattleModule) },
        { "ITEM_SKILL", (131068 | (int)CSVType.BattleModule) },
        { "ITEM_TROOPS", (0 | (int)CSVType.BattleModule) },
        { "NOMINATE_SELECT", (0 | (int)CSVType.BattleModule) },
        { "PERSONALITY", (131068 | (int)CSVType.BattleModule) },
        { "PET_CAPTURE", (0 | (int)CSVType.BattleModule) },
        { "PET_EVOLUTION", (0 | (int)CSVType.BattleModule) },
        { "PET_LOYALTY", (0 | (int)CSVType.BattleModule) },
        { "PET_RARITY", (0 | (int)CSVType.BattleModule) },
        { "PET_REVIVAL", (0 | (int)CSVType.BattleModule) },
        { "PET_REVIVAL_CORRECTION", (0 | (int)CSVType.BattleModule) },
        { "TARGETING", (0 | (int)CSVType.BattleModule) }
    };

    /// <summary>
    /// Returns the raw file bytes, or null if nothing matches.
    /// </summary>
    private static byte[] Read(string sheetName, LanguageCode locale)
    {
        if (Application.isPlaying)
        {
            string folder;
            // With BattleModule = 1, the AND tests only bit 0 of the mask.
            if (LocaleSheetInfo.ContainsKey(sheetName) &&
                (LocaleSheetInfo[sheetName] & (int)CSVType.BattleModule) != 0)
                folder = "BattleModule/CSV_";
            else
                folder = "CSV_";
            string localeName;
            // Addition binds tighter than the shift, so this is 1 << (locale + 1). For a locale
            // with value 2 it tests bit 3 (value 8).
            if (LocaleSheetInfo.ContainsKey(sheetName) &&
                (LocaleSheetInfo[sheetName] & (1 << (int)locale + 1)) != 0)
                localeName = "_" + locale.ToString();
            else
                localeName = string.Empty;

            // For example, a sheet with bit 0 set and no locale bit loads "BattleModule/CSV_" +
            // name + ".bytes".
            var res = CSVAdapter.ResourceLoader(folder + sheetName + localeName + EXTENSION);

            if (res != null)
                return res.bytes;
        }
        else
        {
            // Searches all subfolders and takes the first match, trying the locale-specific name
            // before the plain one, whatever the LocaleSheetInfo flags say.
            var path = Application.dataPath + "/Packages/CSV";
            var paths = Directory.GetFiles(path, "CSV_" + sheetName + "_" + locale.ToString() + EXTENSION, SearchOption.AllDirectories);
            if (paths.Length > 0)
                return File.ReadAllBytes(paths[0]);

            paths = Directory.GetFiles(path, "CSV_" + sheetName + EXTENSION, SearchOption.AllDirectories);
            if (paths.Length > 0)
                return File.ReadAllBytes(paths[0]);
        }

        return null;
    }

    /// <summary>
    /// Only known sheets are cleared. Their next lookup reloads them through GetSheetNumber.
    /// </summary>
    public static void Unload(Enum sheet)
    {
        if (GetSheetNumber(sheet) >= 0)
        {
            Unload(GetSheetNumber(sheet));
        }
    }

    /// <summary>
    /// Indexes outside the table are ignored.
    /// </summary>
    public static void Unload(int sheetNum)
    {
        if (sheetNum >= 0 && sheetNum < Table.Length)
        {
            Table[sheetNum] = null;
            _sheetInfo[sheetNum].loaded = false;
        }
    }

    /// <summary>
    /// Clears every slot and then forces a garbage collection to release the parsed data.
    /// </summary>
    public static void Unload()
    {
        for (var i = 0; i < _table.Length; i++)
        {
            _table[i] = null;
            if (_sheetInfo?[i] != null)
            {
                _sheetInfo[i].loaded = false;
            }
        }
        System.GC.Collect();
    }

    /// <summary>
    /// Linear scan over item sheets that returns the rounded itemType of the first sheet whose
    /// inclusive startIndex..endIndex range holds the id, or 0 if none does. The ranges come from
    /// when each sheet was last built by Init.
    /// </summary>
    public static int GetItemType(int id)
    {
        for (var i = 0; i < _sheetInfo.Length; i++)
        {
            // isItem, startIndex, endIndex
            var sheetInfo = _sheetInfo[i];

            if (sheetInfo == null || !sheetInfo.isItem || sheetInfo.startIndex > id || sheetInfo.endIndex < id)
                continue;

            return sheetInfo.itemType;
        }
        
        return 0;
    }

    /// <summary>
    /// Same range scan as GetItemType, but it returns the array index of the matching sheet.
    /// </summary>
    public static int GetItemTypeSheetNumber(int id)
    {
        for (var i = 0; i < _sheetInfo.Length; i++)
        {
            // isItem, startIndex, endIndex
            var sheetInfo = _sheetInfo[i];

            if (sheetInfo == null || !sheetInfo.isItem || sheetInfo.startIndex > id || sheetInfo.endIndex < id)
                continue;

            return i;
        }

        LogError("Can't find sheet number from id: " + id);

        // 0 is also a valid sheet index, so callers cannot tell a miss from sheet 0 except through
        // the logged error.
        return 0;
    }

    /// <summary>
    /// Adds up the CheckSum values of every resolvable sheet, which loads unloaded ones as a side
    /// effect.
    /// </summary>
    public static long GetCheckSum(CSVType type = CSVType.Total)
    {
        var sheets = CSVUtility.GetType("SheetName");

        if (sheets != null)
        {
            var values = Enum.GetValues(sheets);
            if (values.Length > 0)
            {
                long checkSum = 0;
                for (var i = 0; i < values.Length; i++)
                {
                    var sheet = (Enum)values.GetValue(i);
                    var sheetNum = GetSheetNumber(sheet);

                    if (sheetNum < 0)
                        continue;

                    // The filter does not depend on t: for Total all of a sheet's values are
                    // added, and for BattleModule only sheets whose LocaleSheetInfo mask has bit 0
                    // set contribute. A sheet missing from LocaleSheetInfo counts only under
                    // Total.
                    checkSum = (Table[sheetNum].CheckSum.Where(t =>
                    {
                        return (type == CSVType.Total ||
                         (LocaleSheetInfo.ContainsKey(Table[sheetNum].SheetName) && (LocaleSheetInfo[Table[sheetNum].SheetName] & (int)CSVType.BattleModule) != 0));
                    })).Aggregate(checkSum, (current, t) => current + t);
                }
                return checkSum;
            }
        }

        return 0;
    }

    /// <summary>
    /// Conditional on SA_DEV_LOG, so calls from code compiled without that symbol are removed. This
    /// file defines it at the top.
    /// </summary>
    [System.Diagnostics.Conditional("SA_DEV_LOG")]
    public static void Log(string message)
    {
        // Skips a message that is still in LogQueue, so a lookup that fails repeatedly prints once
        // instead of flooding the console.
        if (LogQueue.Contains(message)) return;

        LogQueue.Enqueue(message);
        Debug.Log(message);
    }

    [System.Diagnostics.Conditional("SA_DEV_LOG")]
    public static void LogWarning(string message)
    {
        if (LogQueue.Contains(message)) return;

        LogQueue.Enqueue(message);
        Debug.LogWarning(message);
    }

    [System.Diagnostics.Conditional("SA_DEV_LOG")]
    public static void LogError(string message)
    {
        if (LogQueue.Contains(message)) return;

        LogQueue.Enqueue(message);
        Debug.LogError(message);
    }
}
