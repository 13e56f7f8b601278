using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The game's part: the sheets it has, the sheets that hold items, and one column enum per sheet.
// ITEM_STAGE has no column enum, so CSV skips it.
public enum SheetName
{
    ELEMENTAL,
    ITEM_POTION,
    ITEM_STAGE
}

public enum ItemType
{
    ITEM_POTION,
    ITEM_STAGE
}

public enum ELEMENTAL
{
    ID,
    Name,
    Ratio,
    Bonus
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

public class Potion
{
    public int ID;
    public string Name;
    public int Price;
    public double Power;
    public string[] Tags;
    public string Desc;
}

/// <summary>
/// Keeps the sheets in memory (Files) and registers both hooks before the first use of CSV, as
/// the game does. Requested records every file name that the loader was asked for.
/// </summary>
public class Game
{
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public readonly List<string> Requested = new List<string>();
    public readonly List<string> InitRequests;
    public readonly string InitOutput;

    public Game()
    {
        Files["CSV_ITEM_POTION.bytes"] = Potion("빨간 물약");
        Files["CSV_ITEM_POTION_EN.bytes"] = Potion("Red Potion");
        Files["BattleModule/CSV_ELEMENTAL.bytes"] = Elemental("불");
        Files["BattleModule/CSV_ELEMENTAL_EN.bytes"] = Elemental("Fire");
        Register();
        Application.isPlaying = true;
        InitOutput = CaptureConsole(() => Assert.NotNull(CSV.Table));
        InitRequests = new List<string>(Requested);
    }

    public void Register()
    {
        CSVAdapter.SetGetTypeFunc(name => typeof(Game).Assembly.GetType(name) ?? typeof(CSV).Assembly.GetType(name));
        CSVAdapter.SetResourceLoaderFunc(name =>
        {
            Requested.Add(name);
            return Files.TryGetValue(name, out var bytes) ? new TextAsset(bytes) : null;
        });
    }

    public static byte[] Potion(string name)
    {
        return SheetWriter.Write("ITEM_POTION", Enum.GetNames(typeof(ITEM_POTION)), 5001, 5010,
            (0, 5001, 5001), (1, 5001, name), (2, 5001, 100), (3, 5001, 1.5),
            (4, 5001, new object[] { "heal", new Compressed("rare") }), (5, 5001, new Compressed("Heals a little.")),
            (0, 5002, 5002), (1, 5002, "Blue"), (2, 5002, "free"));
    }

    public static byte[] Elemental(string name)
    {
        return SheetWriter.Write("ELEMENTAL", Enum.GetNames(typeof(ELEMENTAL)), 1, 3,
            (0, 1, 1), (1, 1, name), (2, 1, 1.25), (3, 1, new object[] { 3, 4.5 }),
            (0, 2, 2), (1, 2, "Water"), (2, 2, 0.75));
    }

    public static string CaptureConsole(Action action)
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(previous);
        }
        return output.ToString();
    }
}

[CollectionDefinition("CSV")]
public class CSVCollection : ICollectionFixture<Game>
{
}
