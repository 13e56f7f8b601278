/*
 * Checks the CSV facade end to end against two sheets that the shared Game fixture builds in
 * memory and serves through the loader hook. Every test in the CSV collection sees the same static
 * CSV state, so tests that change the language, data path, isPlaying or hooks restore them in
 * finally blocks and reload. ITEM_POTION spans ids 5001 to 5010 with rows 5001 and 5002; ELEMENTAL
 * spans 1 to 3 with rows 1 and 2.
 */
#define SA_DEV_LOG

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

[Collection("CSV")]
public class CSVTests
{
    private readonly Game game;

    /// <summary>
    /// xUnit hands in the collection's single Game, built before the first test, so InitRequests
    /// and InitOutput record the very first load.
    /// </summary>
    public CSVTests(Game game)
    {
        this.game = game;
    }

    [Fact]
    public void LoadsEverySheetAtStartThroughTheLoader()
    {
        // Touching CSV.Table in the Game constructor loaded every sheet at once, in the order
        // SheetName declares them, with ELEMENTAL asked for under BattleModule/.
        Assert.Equal(new[] { "BattleModule/CSV_ELEMENTAL.bytes", "CSV_ITEM_POTION.bytes" }, game.InitRequests);
        Assert.Contains("Can't Find Enum Information : ITEM_STAGE", game.InitOutput);
        Assert.Equal(-1, CSV.GetSheetNumber(SheetName.ITEM_STAGE));
    }

    [Fact]
    public void LoadsFromPackagesInEditMode()
    {
        var dataPath = Application.dataPath;
        var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(folder, "Packages/CSV/Items"));
        Directory.CreateDirectory(Path.Combine(folder, "Packages/CSV/Battle"));
        // In edit mode the sheets are found under Packages/CSV in two separate subfolders, with no
        // BattleModule/ prefix.
        File.WriteAllBytes(Path.Combine(folder, "Packages/CSV/Items/CSV_ITEM_POTION.bytes"), Game.Potion("plain"));
        File.WriteAllBytes(Path.Combine(folder, "Packages/CSV/Items/CSV_ITEM_POTION_KR.bytes"), Game.Potion("Korean"));
        File.WriteAllBytes(Path.Combine(folder, "Packages/CSV/Battle/CSV_ELEMENTAL.bytes"), Game.Elemental("plain"));
        try
        {
            Application.isPlaying = false;
            Application.dataPath = folder;
            CSV.Load(SheetName.ITEM_POTION);
            CSV.Load(SheetName.ELEMENTAL);
            // Both a plain and a _KR potion file exist and the language is KR, so the _KR file is
            // read; ELEMENTAL has only a plain file.
            Assert.Equal("Korean", CSV.GetString(5001, ITEM_POTION.Name));
            Assert.Equal("plain", CSV.GetString(1, ELEMENTAL.Name));
        }
        finally
        {
            Application.isPlaying = true;
            Application.dataPath = dataPath;
            CSV.Load(SheetName.ITEM_POTION);
            CSV.Load(SheetName.ELEMENTAL);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ReadsOneValueOfEachCellType()
    {
        // Through the loader, the KR language reads the unsuffixed file, which holds the Korean
        // name.
        Assert.Equal("빨간 물약", CSV.GetString(5001, ITEM_POTION.Name));
        Assert.Equal("빨간 물약", CSV.Get<string>(5001, ITEM_POTION.Name));
        Assert.Equal(100, CSV.GetInt(5001, ITEM_POTION.Price));
        Assert.Equal(100, CSV.Get<int>(5001, ITEM_POTION.Price));
        Assert.Equal(1.5f, CSV.GetFloat(5001, ITEM_POTION.Power));
        Assert.Equal(1.5, CSV.GetDouble(5001, ITEM_POTION.Power));
        Assert.Equal("Heals a little.", CSV.GetString(5001, ITEM_POTION.Desc));
        Assert.Equal("Heals a little.", CSV.Get<string>(5001, ITEM_POTION.Desc));
    }

    [Fact]
    public void AMissingCellIsEmptyInsideTheRangeAndDefaultOutside()
    {
        // Id 5003 lies inside 5001..5010 but has no cells, so the getters give empty values; 5011
        // is outside the range, so they give null.
        Assert.Equal(string.Empty, CSV.GetString(5003, ITEM_POTION.Name));
        Assert.Equal(0, CSV.GetInt(5003, ITEM_POTION.Price));
        Assert.Empty(CSV.Get<int[]>(5003, ITEM_POTION.Tags));
        Assert.Null(CSV.GetString(5011, ITEM_POTION.Name));
        Assert.Null(CSV.Get<int[]>(5011, ITEM_POTION.Tags));
        Assert.Null(CSV.GetInts(5011, ITEM_POTION.Tags));
    }

    [Fact]
    public void ACellOfTheWrongTypeGivesTheDefault()
    {
        // Row 5002 stores Price as the Text "free", which is not parsed, so the numeric getters
        // give 0.
        Assert.Equal(0, CSV.GetInt(5002, ITEM_POTION.Price));
        Assert.Equal(0, CSV.GetDouble(5002, ITEM_POTION.Price));
        Assert.Null(CSV.GetString(5001, ITEM_POTION.Power));
        Assert.Equal(0, CSV.Get<int>(5001, ITEM_POTION.Tags));
        // Get<int[]> and GetInts differ: on a single int cell the first gives null and the second
        // an empty array, and GetInts on the string array Tags gives null.
        Assert.Null(CSV.Get<int[]>(5001, ITEM_POTION.Price));
        Assert.Empty(CSV.GetInts(5001, ITEM_POTION.Price));
        Assert.Null(CSV.GetInts(5001, ITEM_POTION.Tags));
    }

    [Fact]
    public void ANullOrUnknownEnumGivesTheGettersDefaults()
    {
        // A null enum gives 0, while an enum with no sheet, such as LanguageCode, gives empty
        // values rather than null.
        Assert.Equal(0, CSV.GetInt(5001, null));
        Assert.Equal(string.Empty, CSV.GetString(5001, LanguageCode.EN));
        Assert.Empty(CSV.GetStrings(5001, LanguageCode.EN));
        Assert.Empty(CSV.GetColumnInt(LanguageCode.EN));
    }

    [Fact]
    public void ReadsArraysConvertingMixedElements()
    {
        // Bonus holds the int 3 and the Number 4.5; the int getter turns 4.5 into 4, while the
        // float and double getters keep it.
        Assert.Equal(new[] { 3, 4 }, CSV.GetInts(1, ELEMENTAL.Bonus));
        Assert.Equal(new[] { 3f, 4.5f }, CSV.GetFloats(1, ELEMENTAL.Bonus));
        Assert.Equal(new[] { 3, 4.5 }, CSV.GetDoubles(1, ELEMENTAL.Bonus));
        Assert.Equal(new[] { 3, 4.5 }, CSV.Get<double[]>(1, ELEMENTAL.Bonus));
        Assert.Equal(new[] { "heal", "rare" }, CSV.GetStrings(5001, ITEM_POTION.Tags));
        Assert.Equal(new[] { "heal", "rare" }, CSV.Get<string[]>(5001, ITEM_POTION.Tags));
    }

    [Fact]
    public void ReadsAWholeColumn()
    {
        // A column maps each id that has the cell to its value, so Desc lists only 5001.
        Assert.Equal(new Dictionary<int, string> { [5001] = "빨간 물약", [5002] = "Blue" }, CSV.GetColumnString(ITEM_POTION.Name));
        Assert.Equal(new Dictionary<int, string> { [5001] = "Heals a little." }, CSV.GetColumn<string>(ITEM_POTION.Desc));
        Assert.Equal(new Dictionary<int, int> { [1] = 1, [2] = 2 }, CSV.GetColumnInt(ELEMENTAL.ID));
        Assert.Equal(new Dictionary<int, float> { [1] = 1.25f, [2] = 0.75f }, CSV.GetColumnFloat(ELEMENTAL.Ratio));
        Assert.Equal(new[] { 3, 4 }, CSV.GetColumnInts(ELEMENTAL.Bonus)[1]);
        Assert.Equal(new[] { 3f, 4.5f }, CSV.GetColumnFloats(ELEMENTAL.Bonus)[1]);
        Assert.Equal(new[] { "heal", "rare" }, CSV.GetColumnStrings(ITEM_POTION.Tags)[5001]);
    }

    [Fact]
    public void AColumnWithACellThatCannotConvertIsNull()
    {
        // One cell that cannot convert, 5002's "free" Price or an array in Bonus, makes the whole
        // column null rather than leaving that id out.
        Assert.Null(CSV.GetColumnInt(ITEM_POTION.Price));
        Assert.Null(CSV.GetColumnInt(ELEMENTAL.Bonus));
    }

    [Fact]
    public void MapsRowsToObjectsLeavingOutARowThatFails()
    {
        // Row 5002 is dropped because its Price "free" cannot fill the int field, which leaves a
        // single Potion keyed by 5001.
        var potion = Assert.Single(CSV.GetSheet<Potion>(SheetName.ITEM_POTION)).Value;
        Assert.Equal(5001, potion.ID);
        Assert.Equal("빨간 물약", potion.Name);
        Assert.Equal(100, potion.Price);
        Assert.Equal(1.5, potion.Power);
        Assert.Equal(new[] { "heal", "rare" }, potion.Tags);
        Assert.Equal("Heals a little.", potion.Desc);
    }

    [Fact]
    public void ListsTheRowIds()
    {
        // GetIds promises no order, so it is sorted; GetRow counts the 2 rows with data, not the
        // ten ids of the range.
        Assert.Equal(new[] { 5001, 5002 }, CSV.GetIds(SheetName.ITEM_POTION).OrderBy(id => id));
        Assert.Equal(2, CSV.GetRow(SheetName.ITEM_POTION));
        Assert.True(CSV.IsExistID(SheetName.ITEM_POTION, 5002));
        Assert.False(CSV.IsExistID(SheetName.ITEM_POTION, 5003));
    }

    [Fact]
    public void UnloadEmptiesTheSlotAndTheSheetIsReadAgain()
    {
        CSV.Unload(SheetName.ITEM_POTION);
        Assert.Null(CSV.Table[(int)SheetName.ITEM_POTION]);
        game.Requested.Clear();
        // The next getter reloads the emptied sheet by itself and requests only that file.
        Assert.Equal("빨간 물약", CSV.GetString(5001, ITEM_POTION.Name));
        Assert.Equal(new[] { "CSV_ITEM_POTION.bytes" }, game.Requested);

        CSV.Unload((int)SheetName.ELEMENTAL);
        Assert.Null(CSV.Table[(int)SheetName.ELEMENTAL]);
        game.Requested.Clear();
        CSV.Load();
        // Load with no argument requests only the sheet whose slot is empty.
        Assert.Equal(new[] { "BattleModule/CSV_ELEMENTAL.bytes" }, game.Requested);

        CSV.Unload();
        Assert.All(CSV.Table, Assert.Null);
        game.Requested.Clear();
        CSV.Load();
        Assert.Equal(new[] { "BattleModule/CSV_ELEMENTAL.bytes", "CSV_ITEM_POTION.bytes" }, game.Requested);
    }

    [Fact]
    public void SwitchingTheLanguageReloadsLocalizedSheets()
    {
        try
        {
            LanguageUtility.SetLanguageCode(LanguageCode.EN);
            Assert.Equal(LanguageCode.EN, LanguageUtility.GetLanguageCode());
            Assert.Equal("EN", PlayerPrefs.GetString("LanguageCode"));
            game.Requested.Clear();
            CSV.Load();
            // After the language changes, Load requests every sheet again under its _EN name,
            // although both sheets were already loaded.
            Assert.Equal(new[] { "BattleModule/CSV_ELEMENTAL_EN.bytes", "CSV_ITEM_POTION_EN.bytes" }, game.Requested);
            Assert.Equal("Red Potion", CSV.GetString(5001, ITEM_POTION.Name));
            Assert.Equal("Fire", CSV.GetString(1, ELEMENTAL.Name));
        }
        finally
        {
            LanguageUtility.SetLanguageCode(LanguageCode.KR);
            CSV.Load();
        }
    }

    [Fact]
    public void FindsTheItemTypeOfAnId()
    {
        // Id 5002 falls in ITEM_POTION, which ItemType lists, so its item type is 5000 and its
        // sheet number is ITEM_POTION's.
        Assert.Equal(5000, CSV.GetItemType(5002));
        Assert.Equal((int)SheetName.ITEM_POTION, CSV.GetItemTypeSheetNumber(5002));
        // Id 2 is in the range of ELEMENTAL, which is not an item sheet.
        Assert.Equal(0, CSV.GetItemType(2));
        Assert.Equal(0, CSV.GetItemTypeSheetNumber(2));
    }

    [Fact]
    public void ChecksumSumsTheMD5BytesOfTheSheets()
    {
        // Each file holds its body's MD5 in bytes 14 to 29, after 2 + 8 + 4 header bytes; the
        // checksum adds those 16 bytes over the sheets.
        long Sum(string file) => game.Files[file].Skip(14).Take(16).Sum(b => (long)b);
        var battleModule = Sum("BattleModule/CSV_ELEMENTAL.bytes");
        Assert.Equal(battleModule + Sum("CSV_ITEM_POTION.bytes"), CSV.GetCheckSum());
        Assert.Equal(battleModule, CSV.GetCheckSum(CSV.CSVType.BattleModule));
    }

    [Fact]
    public void SafeCastFindsTheColumnEnumByName()
    {
        // The sheet name matches regardless of case; an unknown sheet or column gives null.
        Assert.Equal(ITEM_POTION.Price, CSVUtility.SafeCast("item_potion", "Price"));
        Assert.Null(CSVUtility.SafeCast("NO_SHEET", "Price"));
        Assert.Null(CSVUtility.SafeCast("ITEM_POTION", "Weight"));
    }

    [Fact]
    public void WithoutHooksTheAdapterFallsBackToTheEngine()
    {
        Assert.Equal(typeof(ITEM_POTION), CSVAdapter.GetType("ITEM_POTION"));
        game.Requested.Clear();
        Assert.Equal(game.Files["CSV_ITEM_POTION.bytes"], CSVAdapter.ResourceLoader("CSV_ITEM_POTION.bytes").bytes);
        Assert.Equal(new[] { "CSV_ITEM_POTION.bytes" }, game.Requested);

        var dataPath = Application.dataPath;
        var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(folder, "Resources"));
        File.WriteAllBytes(Path.Combine(folder, "Resources/CSV_X.bytes"), new byte[] { 1, 2, 3 });
        try
        {
            // Clearing both hooks makes the adapter fall back to Resources.Load under
            // dataPath/Resources and to its own type lookup, logging an Unlinked warning for each.
            CSVAdapter.SetGetTypeFunc(null);
            CSVAdapter.SetResourceLoaderFunc(null);
            Application.dataPath = folder;
            var output = Game.CaptureConsole(() =>
            {
                Assert.Equal(new byte[] { 1, 2, 3 }, CSVAdapter.ResourceLoader("CSV_X.bytes").bytes);
                Assert.Equal(typeof(LanguageCode), CSVAdapter.GetType("LanguageCode"));
            });
            Assert.Contains("Unlinked Resource loader", output);
            Assert.Contains("Unlinked GetTypeFunc", output);
        }
        finally
        {
            game.Register();
            Application.dataPath = dataPath;
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void LogsEachProblemOnce()
    {
        // A queue of size 2 drops the oldest item on overflow, so 1 is gone once 3 enters.
        var queue = new FixedSizedQueue<int>(2);
        queue.Enqueue(1);
        queue.Enqueue(2);
        queue.Enqueue(3);
        Assert.Equal(new[] { 2, 3 }, queue);

        // Ten other messages push out whatever an earlier test logged.
        for (var i = 0; i < 10; i++)
            CSV.Log("other message " + i);
        var output = Game.CaptureConsole(() =>
        {
            // The same problem reported twice is logged once, because its message is still among
            // the recent ones.
            CSV.GetSheetNumber(null);
            CSV.GetSheetNumber(null);
        });
        Assert.Single(Regex.Matches(output, "Enum Record is Null"));
    }
}

public class CSVSheetTests
{
    [Fact]
    public void RefusesABrokenSheet()
    {
        var bytes = Game.Elemental("Fire");
        Assert.Equal("ELEMENTAL", new CSVSheet(bytes).SheetName);
        Assert.Throws<Exception>(() => new CSVSheet(null));

        var token = (byte[])bytes.Clone();
        // Changing byte 1 turns the leading N2 into N3, which the sheet rejects as Wrong
        // SheetData.
        token[1] = (byte)'3';
        Assert.StartsWith("Wrong SheetData", Assert.Throws<Exception>(() => new CSVSheet(token)).Message);

        var changed = (byte[])bytes.Clone();
        // Byte 30 is the first body byte after the 2 + 8 + 4 + 16 header bytes, so the stored MD5
        // no longer matches.
        changed[30] ^= 1;
        Assert.Equal("Wrong Checksum", Assert.Throws<Exception>(() => new CSVSheet(changed)).Message);
    }
}
