using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Dungeon;

// One run, as Game.SaveGame writes it and ContinueGame reads it back.
public sealed class SaveData
{
    public int Depth, Hp, MaxHp, AtkMin, AtkMax, Gold, Shield, TorchTurns, AtkTurns, AtkBonus, RegenTurns, Freeze, Haste;
    public string Name = "";
    public int Str, Dex, Vit, Luk, DodgePct, CritPct;
    public string ClassName = "";
    public int Px, Py, Dir;
    public int W, H;
    public byte[] Tiles = Array.Empty<byte>();    // Level.FlatTiles, row-major y * W + x
    public int StartX, StartY, ExitX, ExitY;
    public bool[] Seen = Array.Empty<bool>();     // row-major y * W + x
    public List<EnemyDto> Enemies = new();
    public List<ItemDto> Items = new();
}

public sealed class EnemyDto
{
    public int X, Y, Kind, Hp, MaxHp, Dmg, MoveEvery, MoveCounter;
    public string Name = "";
}

public sealed class ItemDto
{
    public int X, Y, Kind, Value;
}

// A single JSON save in the player's application-data folder (~/.config/TorchlightDepths on Linux).
public static class SaveSystem
{
    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "TorchlightDepths", "save.json");

    public static void Save(SaveData data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(data, Options));
    }

    // Null when there is no save or it cannot be read.
    public static SaveData? Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<SaveData>(File.ReadAllText(FilePath), Options) : null; }
        catch { return null; }
    }

    public static void Delete()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
