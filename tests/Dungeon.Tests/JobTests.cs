/*
 * Each test plays the real Game through the Harness, calling its private input and frame handlers
 * by reflection and reading its private fields to check the result, and stopping it in a finally
 * block so the window unloads even when an assert fails. The tests share one save file in the
 * scratch folder the Harness sets up, and the assembly runs them one at a time, so each test that
 * needs a fresh run deletes the save first. Button and Click reach the on-screen buttons, Foe
 * plants an enemy, and LastLog reads the newest message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Dungeon;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.GraphicsLibraryFramework;
using Xunit;
using static Dungeon.Tests.Harness;

namespace Dungeon.Tests;

// One test for each thing a player does: the title menu, hero creation, walking, fighting, items, descending,
// save and continue, death and revive, music, full screen and the screenshot run, played through the Game's own handlers.
public class JobTests
{
    /// <summary>
    /// Calls the method named by list, such as MenuButtons, which returns a list of tuples, and
    /// hands back entry i as an ITuple so its members are read by position; member 1 is the label
    /// in the asserts below.
    /// </summary>
    private static ITuple Button(Game g, string list, int i) => (ITuple)((IList)Call(g, list)!)[i]!;

    private static void Click(Game g, ITuple b)
    {
        // x, y, w, h are the last four members of each button tuple.
        int n = b.Length;
        // Aims at the centre of the button, x + w/2 and y + h/2; a button at x 100 and w 200 is
        // clicked at 200. Each member is unboxed as float, so this throws if a tuple holds ints
        // there.
        g.MousePosition = new Vector2((float)b[n - 4]! + (float)b[n - 2]! / 2, (float)b[n - 3]! + (float)b[n - 1]! / 2);
        // The mouse position must be set before this call, since the handler finds the button
        // under it.
        Call(g, "OnMouseDown", new MouseButtonEventArgs(MouseButton.Left));
    }

    private static Enemy Foe(Game g, int x, int y, int hp = 100, int dmg = 3)
    {
        // HP defaults to 100 so one swing never kills it, and MoveEvery 1 lets it act every turn.
        var e = new Enemy { X = x, Y = y, Rx = x, Ry = y, Kind = EnemyKind.Rat, Name = "RAT", Hp = hp, MaxHp = hp, Dmg = dmg, MoveEvery = 1 };
        Get<List<Enemy>>(g, "_enemies").Add(e);
        return e;
    }

    private static string LastLog(Game g)
    {
        // Throws on an empty log; the tests call this only right after an action that logs.
        var log = Get<IList>(g, "_log");
        var m = log[log.Count - 1]!;
        // The log entry's type is not public here, so its Text field is read by reflection.
        return (string)m.GetType().GetField("Text")!.GetValue(m)!;
    }

    [Fact]
    public void Title_menu_moves_wraps_and_clicks()
    {
        SaveSystem.Delete();
        var g = Start();
        try
        {
            Frames(g, 2);
            Assert.True(Get<bool>(g, "_inMenu"));
            Assert.Equal(new[] { "NEW GAME", "QUIT" }, new[] { 0, 1 }.Select(i => (string)Button(g, "MenuButtons", i)[1]!));
            // Two entries, so Up from 0 wraps to the last.
            Key(g, Keys.Up);
            Assert.Equal(1, Get<int>(g, "_menuSel"));          // wraps to QUIT
            // S moves down and wraps from the last entry back to 0.
            Key(g, Keys.S);
            Assert.Equal(0, Get<int>(g, "_menuSel"));
            Click(g, Button(g, "MenuButtons", 0));
            Assert.True(Get<bool>(g, "_inCreate"));
        }
        finally { Stop(g); }
    }

    [Fact]
    public void Hero_creation_names_spends_points_and_begins()
    {
        SaveSystem.Delete();
        var g = Start();
        try
        {
            // Space confirms like Enter.
            Key(g, Keys.Space);                                // NEW GAME
            // Letters are uppercased and the '!' is dropped, giving 7 characters.
            Type(g, "elara 7!");
            Assert.Equal("ELARA 7", Get<string>(g, "_name"));
            // The name is capped at 14: "ELARA 7" plus the first 7 letters, "ABCDEFG"; Backspace
            // then removes the G.
            Type(g, "abcdefghijkl");
            Assert.Equal(14, Get<string>(g, "_name").Length);
            Key(g, Keys.Backspace);
            Assert.Equal("ELARA 7ABCDEF", Get<string>(g, "_name"));

            int Attr(string f) => Get<int>(g, f);
            int Sum() => Attr("_str") + Attr("_dex") + Attr("_vit") + Attr("_luk");
            // The starting attributes already spend the whole pool of 44.
            Assert.Equal(44, Sum());
            Key(g, Keys.Up);                                   // wraps to LUCK
            Assert.Equal(3, Get<int>(g, "_createSel"));
            int luk = Attr("_luk");
            Key(g, Keys.Right);
            Assert.Equal(luk, Attr("_luk"));                   // the pool of 44 is spent
            // Twenty presses reach the floor of 3 and free the points taken off luck, so the +
            // below has one to spend.
            for (int i = 0; i < 20; i++) Key(g, Keys.Left);
            Assert.Equal(3, Attr("_luk"));                     // not below 3
            Click(g, Button(g, "AttrButtons", 7));             // LUCK +
            Assert.Equal(4, Attr("_luk"));
            // Whatever Tab does to the four values, the pool stays spent and each stays within 3
            // to 18.
            Key(g, Keys.Tab);
            Assert.Equal(44, Sum());
            Assert.All(new[] { "_str", "_dex", "_vit", "_luk" }, f => Assert.InRange(Attr(f), 3, 18));
            Frames(g, 2);

            Click(g, Button(g, "CreateButtons", 1));           // BEGIN
            Assert.False(Get<bool>(g, "_inCreate"));

            // A save now exists, so the menu shows CONTINUE first.
            Key(g, Keys.Escape);                               // to the menu, then a blank-named hero
            Key(g, Keys.Down);                                 // past CONTINUE to NEW GAME
            Key(g, Keys.Enter);
            // The name is blanked, then the create screen is left and entered again before BEGIN;
            // the hero still ends up named HERO.
            Set(g, "_name", "");
            Key(g, Keys.Escape);
            Key(g, Keys.Down);
            Key(g, Keys.Enter);
            Key(g, Keys.Enter);
            Assert.Equal("HERO", Get<string>(g, "_name"));
        }
        finally { Stop(g); }
    }

    [Fact]
    public void Walking_glides_turns_and_bumps_into_walls()
    {
        var g = NewRun();
        try
        {
            // No enemy may stand on the open cell, or W would attack instead of moving.
            Get<List<Enemy>>(g, "_enemies").Clear();
            var (x, y) = FaceOpen(g);
            float fx = Get<float>(g, "_rcx"), fz = Get<float>(g, "_rcz");
            Key(g, Keys.W);
            // The logical cell changes at once; only the drawn position glides.
            Assert.Equal((x, y), (Px(g), Py(g)));
            // A twentieth of a second moves the drawn position part of a cell, not all of it.
            Call(g, "OnUpdateFrame", new FrameEventArgs(0.05));
            float moved = Math.Abs(Get<float>(g, "_rcx") - fx) + Math.Abs(Get<float>(g, "_rcz") - fz);
            Assert.InRange(moved, 0.05f, 0.95f);               // part of the way: a glide, not a jump
            Frames(g);
            // Once the glide ends the view sits at the centre of the cell.
            Assert.Equal(x + 0.5f, Get<float>(g, "_rcx"));
            Assert.Equal(y + 0.5f, Get<float>(g, "_rcz"));
            Assert.True(Get<bool[,]>(g, "_seen")[x, y]);

            int dir = Get<int>(g, "_dir");
            // With DX and DY ordered up, right, down, left, turning right is dir + 1 mod 4.
            Key(g, Keys.D);
            Frames(g);
            Assert.Equal((dir + 1) % 4, Get<int>(g, "_dir"));

            // walk on until a wall stops the hero: the last step only bumps
            for (int i = 0; i < 40; i++) { Key(g, Keys.S); Frames(g, 10); }
            var at = (Px(g), Py(g));
            // Against a wall the key neither moves the hero nor starts a glide.
            Key(g, Keys.S);
            Assert.Equal(at, (Px(g), Py(g)));
            Assert.False(Get<bool>(g, "_anim"));
        }
        finally { Stop(g); }
    }

    [Fact]
    public void Fight_swings_hurts_and_the_shield_halves_the_blow()
    {
        var g = NewRun();
        try
        {
            Get<List<Enemy>>(g, "_enemies").Clear();
            Get<List<Item>>(g, "_items").Clear();
            // No dodges and no crits, so each blow and counter-blow is exact.
            Set(g, "_dodgePct", 0); Set(g, "_critPct", 0);
            var (x, y) = FaceOpen(g);
            var rat = Foe(g, x, y, dmg: 3);
            int hp = Get<int>(g, "_hp");

            Key(g, Keys.Space);
            // One swing takes between the least and most attack damage off 100.
            Assert.InRange(rat.Hp, 100 - Get<int>(g, "_atkMax"), 100 - Get<int>(g, "_atkMin"));
            Assert.True(rat.Flash > 0);
            Assert.Equal(hp - 3, Get<int>(g, "_hp"));          // it hits back when adjacent
            Assert.True(Get<float>(g, "_screenFlash") > 0);
            Assert.StartsWith("RAT HITS YOU FOR 3", LastLog(g));

            Set(g, "_shield", 1);
            // F spends a turn in which the rat strikes; the shield halves 3 to 2 rounding up, so
            // HP falls 3 + 2 = 5 in all, and the charge is used up.
            Key(g, Keys.F);
            Assert.Equal(hp - 5, Get<int>(g, "_hp"));          // 3 halved, rounded up
            Assert.Equal(0, Get<int>(g, "_shield"));

            rat.Hp = 1;
            // The rat has 1 HP left, so the swing kills it and the hero stays on the cell behind
            // it.
            Key(g, Keys.W);                                    // forward into it swings too
            Assert.Empty(Get<List<Enemy>>(g, "_enemies"));
            Assert.Equal((x - Harness.DX[Get<int>(g, "_dir")], y - Harness.DY[Get<int>(g, "_dir")]), (Px(g), Py(g)));
            Frames(g, 2);
        }
        finally { Stop(g); }
    }

    [Fact]
    public void Stepping_on_items_uses_them()
    {
        var g = NewRun();
        try
        {
            var enemies = Get<List<Enemy>>(g, "_enemies");
            var items = Get<List<Item>>(g, "_items");
            enemies.Clear(); items.Clear();
            var (x, y) = FaceOpen(g);
            // From 1 HP a potion worth 5 gives 6.
            items.Add(new Item { X = x, Y = y, Kind = ItemKind.Potion, Value = 5 });
            Set(g, "_hp", 1);
            Key(g, Keys.W);
            Assert.Equal(6, Get<int>(g, "_hp"));
            Assert.Empty(items);
            Assert.Equal("POTION +5 HP", LastLog(g));

            // The near one is 2 cells away and the far one 4.
            var near = Foe(g, x + 2, y, hp: 5);
            var far = Foe(g, x + 4, y, hp: 5);
            int I(string f) => Get<int>(g, f);
            var before = new Dictionary<string, int>();
            foreach (var f in new[] { "_gold", "_atkMin", "_maxHp", "_shield", "_torchTurns", "_dodgePct", "_critPct", "_atkTurns", "_regenTurns", "_freeze", "_haste" })
                before[f] = I(f);
            // Every kind is placed on the same cell and collected by CollectAt directly, so no
            // step or turn passes between them.
            foreach (ItemKind k in Enum.GetValues<ItemKind>())
            {
                items.Add(new Item { X = x, Y = y, Kind = k, Value = 7 });
                Call(g, "CollectAt", x, y);
            }
            Assert.Empty(items);
            // Each of these raises a stat by the item's Value of 7, but the sword adds 1, the ring
            // adds 4 and the whetstone sets the bonus to 3.
            Assert.Equal(before["_gold"] + 14, I("_gold"));             // gold and gem
            Assert.Equal(before["_atkMin"] + 1, I("_atkMin"));          // sword
            Assert.Equal(before["_maxHp"] + 7, I("_maxHp"));            // heart
            Assert.Equal(before["_shield"] + 7, I("_shield"));
            Assert.Equal(before["_torchTurns"] + 7, I("_torchTurns"));  // oil
            Assert.Equal(before["_dodgePct"] + 4, I("_dodgePct"));      // ring
            Assert.Equal(before["_critPct"] + 4, I("_critPct"));
            Assert.Equal(3, I("_atkBonus"));                            // whetstone
            Assert.Equal(before["_atkTurns"] + 7, I("_atkTurns"));
            Assert.Equal(before["_regenTurns"] + 7, I("_regenTurns"));  // herb
            Assert.Equal(before["_freeze"] + 7, I("_freeze"));          // hourglass
            Assert.Equal(before["_haste"] + 7, I("_haste"));            // boots
            Assert.True(Get<bool[,]>(g, "_seen").Cast<bool>().All(s => s));   // map
            Assert.DoesNotContain(near, enemies);                       // fire scroll: within 3 burns
            Assert.Contains(far, enemies);
            Frames(g, 2);
        }
        finally { Stop(g); }
    }

    [Fact]
    public void The_exit_leads_to_a_new_deeper_level()
    {
        var g = NewRun();
        try
        {
            var lv = Level(g);
            var (ex, ey) = lv.ExitPos;
            // Picks a direction whose cell behind the exit is floor, so the hero can stand there
            // and step onto the exit; First throws if none is.
            int d = Enumerable.Range(0, 4).First(k => lv.At(ex - Harness.DX[k], ey - Harness.DY[k]) == Tile.Floor);
            int sx = ex - Harness.DX[d], sy = ey - Harness.DY[d];
            // The drawn position is moved too, so the step starts from the new cell and not from
            // the old one.
            Set(g, "_px", sx); Set(g, "_py", sy); Set(g, "_rcx", sx + 0.5f); Set(g, "_rcz", sy + 0.5f); Set(g, "_dir", d);
            Get<List<Enemy>>(g, "_enemies").Clear();
            Get<List<Item>>(g, "_items").Clear();

            Key(g, Keys.W);
            // Depth is unchanged until the glide onto the exit finishes.
            Assert.Equal(1, Get<int>(g, "_depth"));              // the step plays out first
            Frames(g);
            Assert.Equal(2, Get<int>(g, "_depth"));
            Assert.NotSame(lv, Level(g));
            Assert.Equal(Level(g).Start, (Px(g), Py(g)));
            Assert.True(Get<float>(g, "_levelBanner") > 0);
            Assert.True(Get<float>(g, "_descendFlash") > 0);
            var foes = Get<List<Enemy>>(g, "_enemies");
            Assert.InRange(foes.Count, 1, 8);
            // Every foe on depth 2 has at least 8 HP.
            Assert.All(foes, e => Assert.True(e.Hp >= 4 + 4));   // base HP + 2 a depth
            // Going down writes the save.
            Assert.Equal(2, SaveSystem.Load()!.Depth);           // saved on the new floor
        }
        finally { Stop(g); }
    }

    [Fact]
    public void Save_then_continue_restores_the_run()
    {
        var g = NewRun();
        SaveData s1;
        try
        {
            var (x, y) = FaceOpen(g);
            // Clears the target cell so W steps rather than attacks.
            Get<List<Enemy>>(g, "_enemies").RemoveAll(e => e.X == x && e.Y == y);
            Key(g, Keys.W); Frames(g);
            Key(g, Keys.A); Frames(g);
            Set(g, "_gold", 77); Set(g, "_regenTurns", 5);
            // Going back to the menu saves, and the menu then offers to continue at the saved
            // depth.
            Key(g, Keys.Escape);
            Assert.Equal("CONTINUE - DEPTH 1", (string)Button(g, "MenuButtons", 0)[1]!);
            s1 = SaveSystem.Load()!;
            Assert.Equal((x, y, 77, 5), (s1.Px, s1.Py, s1.Gold, s1.RegenTurns));
        }
        finally { Stop(g); }

        // A second Game reads the save the first one left.
        var g2 = Start();
        try
        {
            // Going into hero creation and back writes nothing, and the menu returns to CONTINUE,
            // as the next Enter shows.
            Key(g2, Keys.Down); Key(g2, Keys.Enter);           // NEW GAME ...
            Key(g2, Keys.Escape);                              // ... and back
            Key(g2, Keys.Enter);                               // CONTINUE
            Assert.False(Get<bool>(g2, "_inCreate"));
            Assert.False(Get<bool>(g2, "_inMenu"));
            Assert.Equal((s1.Px, s1.Py, s1.Dir, s1.Hp, s1.Gold, s1.RegenTurns, s1.Name),
                (Px(g2), Py(g2), Get<int>(g2, "_dir"), Get<int>(g2, "_hp"), Get<int>(g2, "_gold"), Get<int>(g2, "_regenTurns"), Get<string>(g2, "_name")));
            Assert.Equal(s1.Tiles, Level(g2).FlatTiles());
            Assert.Equal(s1.Seen, (bool[])Call(g2, "FlattenSeen")!);
            Assert.Equal(s1.Enemies.Select(e => (e.X, e.Y, e.Hp)), Get<List<Enemy>>(g2, "_enemies").Select(e => (e.X, e.Y, e.Hp)));
            // The save keeps each item kind as an int, so the live kind is cast to compare.
            Assert.Equal(s1.Items.Select(i => (i.X, i.Y, i.Kind)), Get<List<Item>>(g2, "_items").Select(i => (i.X, i.Y, (int)i.Kind)));
            Frames(g2, 2);
            // Changed after loading, so the 99 found below can only come from the save on unload.
            Set(g2, "_gold", 99);
        }
        finally { Stop(g2); }                                  // closing the window saves too
        Assert.Equal(99, SaveSystem.Load()!.Gold);
    }

    [Fact]
    public void Death_removes_the_save_and_revive_costs_gold()
    {
        var g = NewRun();
        try
        {
            // Starting a run already wrote a save.
            Assert.NotNull(SaveSystem.Load());
            Get<List<Enemy>>(g, "_enemies").Clear();
            Set(g, "_dodgePct", 0);
            var (x, y) = FaceOpen(g);
            // Its counter-blow of 999 kills the hero in one turn.
            Foe(g, x, y, dmg: 999);
            Key(g, Keys.Space);
            Assert.True(Get<bool>(g, "_dead"));
            // Death deletes the save.
            Assert.Null(SaveSystem.Load());
            Frames(g, 2);

            Set(g, "_gold", 49);
            Key(g, Keys.C);                                    // 30 + 20 x 1 = 50 needed
            Assert.True(Get<bool>(g, "_dead"));
            Set(g, "_gold", 55);
            Key(g, Keys.C);
            Assert.False(Get<bool>(g, "_dead"));
            // 55 minus the 50 paid leaves 5, and the hero comes back at full HP with a save
            // written again.
            Assert.Equal(5, Get<int>(g, "_gold"));
            Assert.Equal(Get<int>(g, "_maxHp"), Get<int>(g, "_hp"));
            Assert.NotNull(SaveSystem.Load());

            // The rat is still there, so this swing draws another killing blow.
            Key(g, Keys.Space);                                // falls again
            Assert.Null(SaveSystem.Load());
            Key(g, Keys.Enter);                                // roll a new hero ...
            Assert.True(Get<bool>(g, "_inCreate"));
            Key(g, Keys.Escape);                               // ... but go back: nothing is written
            Assert.DoesNotContain("CONTINUE", (string)Button(g, "MenuButtons", 0)[1]!);
            // The window closes on the create screen, and unloading there writes no save either.
            Key(g, Keys.Enter);                                // create screen again, then the window closes
        }
        finally { Stop(g); }
        Assert.Null(SaveSystem.Load());
    }

    [Fact]
    public void Each_floor_has_its_own_looping_music_and_M_toggles_it()
    {
        // The same depth always gives the same samples, and another depth gives different ones.
        short[] a = MusicGen.Generate(1), b = MusicGen.Generate(1), c = MusicGen.Generate(2);
        Assert.Equal(a, b);
        Assert.NotEqual(a, c);
        // At 44100 samples a second the loop runs between 2 and 60 seconds.
        Assert.InRange(a.Length / 44100.0, 2, 60);
        // The peak must pass 3000 of the 32767 a 16-bit sample allows, so the track is audible.
        Assert.True(a.Max(v => Math.Abs((int)v)) > 3000);
        // The first and last samples lie within 300 of each other, so the repeat has no jump.
        Assert.InRange(a[0] - a[^1], -300, 300);               // the loop joins without a click

        var g = NewRun();
        try
        {
            var audio = Get<Audio>(g, "_audio");
            short[] amb = (short[])Call(audio, "Ambient")!;
            Assert.InRange(amb[0] - amb[^1], -300, 300);       // so does the ambient drone
            Key(g, Keys.M);
            Assert.False(audio.MusicOn);
            Assert.Equal("MUSIC OFF", LastLog(g));
            Frames(g, 2);
            Key(g, Keys.M);
            Assert.True(audio.MusicOn);
        }
        finally { Stop(g); }
    }

    [Fact]
    public void F11_toggles_full_screen()
    {
        // F11 works on the title menu, with no run begun.
        var g = Start();
        try
        {
            Key(g, Keys.F11);
            Assert.Equal(WindowState.Fullscreen, g.WindowState);
            Frames(g, 2);
            Key(g, Keys.F11);
            Assert.Equal(WindowState.Normal, g.WindowState);
        }
        finally { Stop(g); }
    }

    [Fact]
    public void Screenshot_run_writes_four_screens_and_leaves_the_save()
    {
        var g = NewRun();
        // Stopping the run leaves its save on disk to compare against afterwards.
        Stop(g);
        string savePath = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "TorchlightDepths", "save.json");
        byte[] save = File.ReadAllBytes(savePath);
        string dir = Path.Combine(Path.GetTempPath(), "torchlight-shots-" + Environment.ProcessId);
        // With CAPTURE_DIR set, the program's own entry point writes its screens there as bitmaps.
        Environment.SetEnvironmentVariable("CAPTURE_DIR", dir);
        try { typeof(Game).Assembly.EntryPoint!.Invoke(null, null); }
        finally { Environment.SetEnvironmentVariable("CAPTURE_DIR", null); }

        foreach (var name in new[] { "0-menu", "1-hero", "2-explore", "3-depths" })
        {
            byte[] bmp = File.ReadAllBytes(Path.Combine(dir, name + ".bmp"));
            Assert.Equal((byte)'B', bmp[0]);
            // In a BMP header width is at byte 18, height at 22 and bits per pixel at 28.
            Assert.Equal((1280, 720, 24), (BitConverter.ToInt32(bmp, 18), BitConverter.ToInt32(bmp, 22), (int)BitConverter.ToInt16(bmp, 28)));
            int drawn = 0;                                     // pixels unlike the corner's background
            // Pixels start after the 54-byte header, 3 bytes each; a 1280-pixel row is 3840 bytes,
            // a multiple of 4, so rows have no padding. Each pixel is compared with the first one.
            for (int i = 54; i + 2 < bmp.Length; i += 3) if (bmp[i] != bmp[54] || bmp[i + 1] != bmp[55] || bmp[i + 2] != bmp[56]) drawn++;
            // More than a fiftieth of the screen, 18432 pixels, must differ from that first pixel.
            Assert.True(drawn > 1280 * 720 / 50, name + " is a blank screen");
        }
        // The capture run leaves the saved file byte for byte as it was.
        Assert.Equal(save, File.ReadAllBytes(savePath));
    }
}
