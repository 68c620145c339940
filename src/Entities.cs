namespace Dungeon;

public enum EnemyKind { Rat, Bat, Slime, Skeleton }

// Bomb is the fire scroll.
public enum ItemKind { Potion, Gold, Sword, Heart, Shield, Oil, Ring, Gem, Whetstone, Bread, Regen, Hourglass, Boots, Map, Bomb }

public sealed class Enemy
{
    public int X, Y;
    public EnemyKind Kind;
    public int Hp, MaxHp, Dmg;
    /// <summary>
    /// MoveCounter is the per-enemy tally compared against this interval.
    /// </summary>
    public int MoveEvery;     // move every N turns (1 = every turn)
    public int MoveCounter;
    /// <summary>
    /// Kept apart from X and Y so drawing can move smoothly toward the tile position.
    /// </summary>
    public float Rx, Ry;      // visual position
    public float Flash;
    public string Name;
}

public sealed class Item
{
    public int X, Y;
    public ItemKind Kind;
    public int Value;         // potion: heal amount, gold: gold amount
}
