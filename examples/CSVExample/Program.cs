/*
 * Runs the CSV library outside the engine against sheet files in a Sheets folder beside the
 * executable. It first registers the type lookup and the resource loader and sets
 * Application.isPlaying. It then reads single cells by row id and column enum, maps a whole sheet
 * onto Potion objects, and prints the ids, an item type and the checksum. Last, it switches the
 * language and loads again.
 */
using System;
using System.IO;
using UnityEngine;

// The game's part: its sheets, the sheets that hold items, and one column enum per sheet.
public enum SheetName
{
    ITEM_POTION,
    ELEMENTAL
}

public enum ItemType
{
    ITEM_POTION
}

public enum ITEM_POTION
{
    ID,
    Name,
    Price,
    Power,
    Tags,
    Desc
}

public enum ELEMENTAL
{
    ID,
    Name,
    Ratio
}

public class Potion
{
    public int ID;
    public string Name;
    public int Price;
    public double Power;
    public string[] Tags;
    public string Desc;
}

public static class Program
{
    public static void Main()
    {
        // As the running game: both hooks registered before the first use of CSV.
        var folder = Path.Combine(AppContext.BaseDirectory, "Sheets");
        // The column enums are declared in this assembly, so it is searched first; the library's
        // own assembly supplies the types declared there, such as LanguageCode.
        CSVAdapter.SetGetTypeFunc(name => typeof(Program).Assembly.GetType(name) ?? typeof(CSV).Assembly.GetType(name));
        CSVAdapter.SetResourceLoaderFunc(name =>
        {
            // The requested name is joined onto the folder, so a name with a folder part reads
            // from that subfolder of Sheets.
            var path = Path.Combine(folder, name);
            return File.Exists(path) ? new TextAsset(File.ReadAllBytes(path)) : null;
        });
        Application.isPlaying = true;

        Console.WriteLine("Name (Text): " + CSV.GetString(5001, ITEM_POTION.Name));
        Console.WriteLine("Price (IntValue): " + CSV.GetInt(5001, ITEM_POTION.Price));
        Console.WriteLine("Power (Number): " + CSV.GetFloat(5001, ITEM_POTION.Power));
        Console.WriteLine("Tags (array): " + string.Join(", ", CSV.GetStrings(5001, ITEM_POTION.Tags)));
        Console.WriteLine("Desc (CompressedText): " + CSV.GetString(5001, ITEM_POTION.Desc));
        Console.WriteLine("Ratio of " + CSV.GetString(1, ELEMENTAL.Name) + ": " + CSV.GetDouble(1, ELEMENTAL.Ratio));

        var potion = CSV.GetSheet<Potion>(SheetName.ITEM_POTION)[5002];
        Console.WriteLine("Row 5002: " + potion.Name + ", " + potion.Price + ", " + potion.Power + ", ["
            + string.Join(", ", potion.Tags) + "], " + potion.Desc);
        Console.WriteLine("Ids: " + string.Join(", ", CSV.GetIds(SheetName.ITEM_POTION)));
        Console.WriteLine("Item type of 5002: " + CSV.GetItemType(5002));
        Console.WriteLine("Checksum: " + CSV.GetCheckSum());

        LanguageUtility.SetLanguageCode(LanguageCode.EN);
        // Load asks the loader for the sheets again; with EN set, the tests expect them to be
        // requested under their _EN file names.
        CSV.Load();
        Console.WriteLine("Name after switching to EN: " + CSV.GetString(5001, ITEM_POTION.Name));
    }
}
