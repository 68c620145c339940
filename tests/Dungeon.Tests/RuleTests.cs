/*
 * Checks the game rules below the input layer by calling them directly: level generation with a
 * seeded Random, the private static Derive method through reflection, and enemy turns through
 * AdvanceTurn in a small walled room built by Arena, where distances are known. A last test shows
 * that SaveSystem.Load returns null for a save that is missing or is not valid JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Dungeon;
using Xunit;
using static Dungeon.Tests.Harness;

namespace Dungeon.Tests;

// The rules the jobs rest on: level generation, stats, enemy turns, buffs, the save file.
public class RuleTests
{
    [Fact]
    public void Generated_levels_are_walled_and_connected()
    {
        // A fixed seed gives the same layout on every run.
        var lv = new Level(32, 32, 4, new Random(4));
        Assert.Equal(Tile.Exit, lv.At(lv.ExitPos.x, lv.ExitPos.y));
        // Cells outside the grid count as walls.
        Assert.True(lv.IsWall(-1, 5) && lv.IsWall(32, 5));
        for (int i = 0; i < 32; i++) Assert.True(lv.IsWall(i, 0) && lv.IsWall(i, 31) && lv.IsWall(0, i) && lv.IsWall(31, i));
        // every open cell is reachable from the start
        var seen = new HashSet<(int, int)> { lv.Start };
        // Depth-first flood fill from the start through walkable cells; Add returns false for a
        // cell already reached, so none is pushed twice.
        var todo = new Stack<(int x, int y)>(seen);
        while (todo.Count > 0)
        {
            var (x, y) = todo.Pop();
            for (int d = 0; d < 4; d++)
                if (lv.IsWalkable(x + DX[d], y + DY[d]) && seen.Add((x + DX[d], y + DY[d]))) todo.Push((x + DX[d], y + DY[d]));
        }
        // Every walkable cell must be reached: the count is one more than FloorCells returns, and
        // nothing outside FloorCells but the extra one may be reached.
        Assert.Equal(lv.FloorCells().Count + 1, seen.Count);
    }

    [Fact]
    public void Attributes_derive_stats_with_the_class_bonus_and_ties_to_the_first()
    {
        // Derive is private and static, so it is found by reflection and invoked with no instance;
        // its six-member tuple is read by position.
        var derive = typeof(Game).GetMethod("Derive", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        ITuple D(int s, int d, int v, int l) => (ITuple)derive.Invoke(null, new object[] { s, d, v, l })!;
        var even = D(11, 11, 11, 11);                       // a tie: STR wins
        Assert.Equal((23, 4, 7, 22, 22, "Warrior"), ((int)even[0]!, (int)even[1]!, (int)even[2]!, (int)even[3]!, (int)even[4]!, even[5]!.ToString()));
        var rogue = D(3, 18, 12, 11);                        // +5 dodge for the class
        Assert.Equal((41, "Rogue"), ((int)rogue[3]!, rogue[5]!.ToString()));
        var guardian = D(3, 3, 18, 18);                      // VIT ties LUK: VIT wins
        Assert.Equal((34, "Guardian"), ((int)guardian[0]!, guardian[5]!.ToString()));
        // Member 4 is capped at 40 before the class adds 5, giving 45.
        var trickster = D(3, 3, 3, 35);                      // crit caps at 40, then +5
        Assert.Equal((45, "Trickster"), ((int)trickster[4]!, trickster[5]!.ToString()));
    }

    // A hero alone in an open 12x12 room, so enemy moves can be counted.
    private static Game Arena()
    {
        var g = NewRun();
        // A 12 by 12 grid stored row by row at y * 12 + x, with walls on the border and floor
        // inside.
        var t = new byte[12 * 12];
        for (int y = 0; y < 12; y++)
            for (int x = 0; x < 12; x++)
                t[y * 12 + x] = (byte)(x == 0 || y == 0 || x == 11 || y == 11 ? Tile.Wall : Tile.Floor);
        Set(g, "_level", new Level(12, 12, t, 1, 1, 10, 10));
        // The seen map must match the new 12 by 12 size.
        Set(g, "_seen", new bool[12, 12]);
        Set(g, "_px", 1); Set(g, "_py", 1); Set(g, "_dodgePct", 0);
        Get<List<Enemy>>(g, "_enemies").Clear();
        Get<List<Item>>(g, "_items").Clear();
        return g;
    }

    private static Enemy Add(Game g, int x, int y, EnemyKind kind, int every)
    {
        var e = new Enemy { X = x, Y = y, Kind = kind, Name = kind.ToString(), Hp = 10, MaxHp = 10, Dmg = 2, MoveEvery = every };
        Get<List<Enemy>>(g, "_enemies").Add(e);
        return e;
    }

    [Fact]
    public void Enemies_close_in_within_nine_cells_slimes_every_other_turn()
    {
        var g = Arena();
        try
        {
            // The rat is 5 cells from the hero at (1,1), the slime 5 cells the other way.
            var rat = Add(g, 6, 1, EnemyKind.Rat, 1);
            var slime = Add(g, 1, 6, EnemyKind.Slime, 2);
            var far = Add(g, 10, 10, EnemyKind.Rat, 1);           // 18 cells away: unaware
            // The rat moves on turn 1 but the slime, with MoveEvery 2, waits until turn 2.
            Call(g, "AdvanceTurn");
            Assert.Equal((5, 1), (rat.X, rat.Y));
            Assert.Equal((1, 6), (slime.X, slime.Y));
            Call(g, "AdvanceTurn");
            Assert.Equal((1, 5), (slime.X, slime.Y));
            Assert.Equal((10, 10), (far.X, far.Y));
            for (int i = 0; i < 3; i++) Call(g, "AdvanceTurn");
            // From (5,1) after turn 1 the rat reaches (4,1), (3,1) and then (2,1) over the next
            // turns, and stays there since the hero holds (1,1).
            Assert.Equal((2, 1), (rat.X, rat.Y));                 // next to the hero, never onto it
        }
        finally { Stop(g); }
    }

    [Fact]
    public void Freeze_stops_enemies_haste_halves_their_turns_regen_heals()
    {
        var g = Arena();
        try
        {
            var rat = Add(g, 8, 1, EnemyKind.Rat, 1);
            // Two turns of freeze keep the rat still and count the freeze down to 0.
            Set(g, "_freeze", 2);
            Call(g, "AdvanceTurn"); Call(g, "AdvanceTurn");
            Assert.Equal(8, rat.X);
            Assert.Equal(0, Get<int>(g, "_freeze"));
            Set(g, "_haste", 4);
            // The turn counter is a long and is reset so that the turns haste skips are known.
            Set(g, "_turnNo", 0L);
            for (int i = 0; i < 4; i++) Call(g, "AdvanceTurn");
            Assert.Equal(6, rat.X);                               // two moves in four turns
            Set(g, "_hp", 5); Set(g, "_regenTurns", 2);
            Set(g, "_freeze", 5);
            for (int i = 0; i < 4; i++) Call(g, "AdvanceTurn");
            // Freeze keeps the rat off the hero, so HP changes only by regen: 5 + 1 + 1 = 7, and
            // it stops after the 2 turns.
            Assert.Equal(7, Get<int>(g, "_hp"));                  // 1 a turn, for 2 turns
        }
        finally { Stop(g); }
    }

    [Fact]
    public void Load_gives_null_for_a_missing_or_unreadable_save()
    {
        SaveSystem.Delete();
        Assert.Null(SaveSystem.Load());
        SaveSystem.Save(new SaveData { Depth = 3 });
        string path = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "TorchlightDepths", "save.json");
        Assert.Equal(3, SaveSystem.Load()!.Depth);
        File.WriteAllText(path, "{ not json");
        Assert.Null(SaveSystem.Load());
        // Deleted so later tests start with no save.
        SaveSystem.Delete();
    }
}
