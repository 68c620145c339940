/*
 * Runs a turn-based grid dungeon crawler inside an OpenTK window. It has a title menu, a point-buy
 * hero creator, and first-person exploration of generated levels drawn with per-pixel torch
 * lighting and billboard sprites. Key and mouse handlers flip the mode flags (_inMenu, _inCreate,
 * _dead), which decide both which input handler runs and which overlay OnRenderFrame draws over
 * the 3D view. Every player move or attack goes through AdvanceTurn, where enemies act and timed
 * buffs count down. OnUpdateFrame only animates: camera glides, enemy sprite easing, fading
 * flashes and messages, and the descent once a step onto the exit has finished. Progress is
 * written through SaveSystem on each new level, on revive, on return to the menu and on unload,
 * and ContinueGame restores it; capture mode instead stages four fixed screens and writes each one
 * as a BMP file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;

namespace Dungeon
{
    /// <summary>
    /// Keeps the whole game state in its own fields: player stats and buffs, the current Level, the
    /// enemy and item lists, the camera animation and the UI mode flags. Both the update and the
    /// render callbacks read and write them.
    /// </summary>
    public sealed class Game : GameWindow
    {
        /// <summary>
        /// Shared vertex shader for both programs. Vectors are multiplied on the left (vec4 *
        /// matrix), the row-vector order that OpenTK's Matrix4 composes in, so a model built as
        /// scale * rotation * translation applies the scale first. World position is passed on for
        /// lighting and for the fragment shader's tangent frame.
        /// </summary>
        private const string WorldVS = @"#version 330 core
layout(location=0) in vec3 aPos;
layout(location=1) in vec3 aNormal;
layout(location=2) in vec2 aUV;
uniform mat4 uModel;
uniform mat4 uView;
uniform mat4 uProj;
out vec3 vWorld; out vec3 vNormal; out vec2 vUV;
void main(){
    vec4 world = vec4(aPos,1.0) * uModel;
    vWorld = world.xyz;
    vNormal = aNormal * mat3(uModel);
    vUV = aUV;
    gl_Position = world * uView * uProj;
}";

        /// <summary>
        /// Lights walls, floors and ceilings from one point light at the camera. The normal map's
        /// x/y tilt is scaled by uBump before the normal is perturbed. Falloff is uTorch / (1 +
        /// 0.22d + 0.16d²): with uTorch 1, a surface one cell away gets about 0.72 and one three
        /// cells away about 0.32. The final colour is pulled 75% toward the warm torch colour.
        /// </summary>
        private const string WorldFS = @"#version 330 core
in vec3 vWorld; in vec3 vNormal; in vec2 vUV;
uniform sampler2D uTex;
uniform sampler2D uNormal;
uniform vec3 uLightPos;
uniform float uTorch;
uniform float uBump;
out vec4 frag;

// Per-pixel tangent frame from screen-space derivatives (no tangent attribute needed).
mat3 cotangentFrame(vec3 N, vec3 p, vec2 uv){
    vec3 dp1 = dFdx(p), dp2 = dFdy(p);
    vec2 duv1 = dFdx(uv), duv2 = dFdy(uv);
    vec3 dp2perp = cross(dp2, N);
    vec3 dp1perp = cross(N, dp1);
    vec3 T = dp2perp * duv1.x + dp1perp * duv2.x;
    vec3 B = dp2perp * duv1.y + dp1perp * duv2.y;
    float invmax = inversesqrt(max(dot(T,T), dot(B,B)));
    return mat3(T*invmax, B*invmax, N);
}

void main(){
    vec3 tex = texture(uTex, vUV).rgb;
    vec3 N = normalize(vNormal);
    // perturb the geometric normal with the tangent-space bump
    vec3 nt = texture(uNormal, vUV).rgb * 2.0 - 1.0;
    nt.xy *= uBump;
    N = normalize(cotangentFrame(N, vWorld, vUV) * nt);

    vec3 L = uLightPos - vWorld;
    float dist = length(L);
    L /= max(dist, 0.001);
    float diff = max(dot(N, L), 0.0);
    float atten = uTorch / (1.0 + 0.22*dist + 0.16*dist*dist);
    // torch sits at the eye, so the view and light dirs coincide -> N.L drives the glint
    float spec = pow(diff, 24.0) * 0.35;
    vec3 torch = vec3(1.0, 0.82, 0.55);
    float ambient = 0.06;
    vec3 col = tex * (ambient + (0.35 + 0.9*diff) * atten) + spec * atten * torch;
    col *= mix(vec3(1.0), torch, 0.75);
    frag = vec4(col, 1.0);
}";

        /// <summary>
        /// Shades billboards without normals. Texels with alpha below 0.4 are discarded, so cut-out
        /// pixels write no depth and sprites need no back-to-front sorting. Brightness depends only
        /// on distance to the light, with a slightly gentler falloff than WorldFS and a 0.14 floor,
        /// and uTint multiplies the result, which is how hit enemies flash red.
        /// </summary>
        private const string SpriteFS = @"#version 330 core
in vec3 vWorld; in vec3 vNormal; in vec2 vUV;
uniform sampler2D uTex;
uniform vec3 uLightPos;
uniform vec3 uTint;
uniform float uTorch;
out vec4 frag;
void main(){
    vec4 t = texture(uTex, vUV);
    if (t.a < 0.4) discard;
    float dist = length(uLightPos - vWorld);
    float atten = uTorch / (1.0 + 0.20*dist + 0.14*dist*dist);
    vec3 torch = vec3(1.0, 0.82, 0.55);
    vec3 col = t.rgb * (0.14 + 1.2*atten);
    col *= mix(vec3(1.0), torch, 0.5);
    col *= uTint;
    frag = vec4(col, 1.0);
}";

        private Shader _world;
        private Shader _sprite;
        private Mesh _cube, _floor, _ceil, _bill;
        private GlTexture _wallTex, _floorTex, _ceilTex, _exitTex;
        private GlTexture _wallNrm, _floorNrm, _ceilNrm, _flatNrm;
        /// <summary>
        /// Sprite textures keyed by kind; RenderSprites indexes these dictionaries directly, so
        /// every EnemyKind or ItemKind that can be spawned needs an entry here.
        /// </summary>
        private Dictionary<EnemyKind, GlTexture> _enemyTex;
        private Dictionary<ItemKind, GlTexture> _itemTex;
        private Font _font;
        private Hud _hud;
        private Audio _audio;
        /// <summary>
        /// Background music generation started by StartMusic; OnUpdateFrame hands the samples to
        /// Audio once the task completes and then clears the field.
        /// </summary>
        private Task<short[]>? _musicTask;
        /// <summary>
        /// Wall cells with at least one walkable neighbour, rebuilt whenever the level changes;
        /// RenderWorld draws cubes only for these.
        /// </summary>
        private readonly List<(int x, int y)> _visibleWalls = new();

        /// <summary>
        /// Fixed seed: every launch replays the same random sequence, so levels, stat rolls and
        /// combat repeat for the same inputs.
        /// </summary>
        private readonly Random _rng = new(20260729);
        /// <summary>
        /// Stays null until a level is built or loaded; SaveGame and OnRenderFrame check for that
        /// before using it.
        /// </summary>
        private Level _level = null!;

        // player
        private int _px, _py, _dir;                 // direction: 0=N,1=E,2=S,3=W
        /// <summary>
        /// Attack range before _atkBonus; HitEnemy rolls inclusively between these.
        /// </summary>
        private int _hp = 24, _maxHp = 24, _atkMin = 2, _atkMax = 4;
        /// <summary>
        /// The torch, attack, regen, freeze and haste values are turn counters decremented in
        /// TickBuffs; _shield counts hits rather than turns.
        /// </summary>
        private int _gold = 0, _depth = 1, _shield = 0, _torchTurns = 0, _atkTurns = 0, _atkBonus = 0, _regenTurns = 0, _freeze = 0, _haste = 0;
        /// <summary>
        /// Turn counter whose parity decides whether enemies act while haste is active.
        /// </summary>
        private long _turnNo = 0;
        private string _name = "";
        // full attributes behind the character
        private int _str, _dex, _vit, _luk, _dodgePct, _critPct;
        private string _className = "";

        private readonly List<Enemy> _enemies = new();
        private readonly List<Item> _items = new();
        /// <summary>
        /// Fog of war for the minimap, indexed [x, y] and sized to the current level.
        /// </summary>
        private bool[,] _seen = null!;

        // move animation (smooth glide between cells)
        private bool _anim;
        private float _animT, _animDur = 0.11f;
        /// <summary>
        /// Endpoints of the running glide: positions in world units (cell index + 0.5 is a cell
        /// centre) and yaw in radians.
        /// </summary>
        private float _fromCx, _fromCz, _toCx, _toCz, _fromYaw, _toYaw;
        /// <summary>
        /// The camera reads these; they lag behind _px, _py and _dir while an animation runs.
        /// </summary>
        private float _rcx, _rcz, _ryaw;     // render values (from player state)
        /// <summary>
        /// Accumulated yaw that is never wrapped, so a turn always interpolates the short way:
        /// facing west at 3π/2 and turning right goes to 2π, not back to 0.
        /// </summary>
        private float _targetYaw;
        /// <summary>
        /// Set when a step lands on the exit; the descent waits until the glide finishes, and play
        /// input is locked until then.
        /// </summary>
        private bool _pendingDescend;

        // timers / flags
        private float _time;
        /// <summary>
        /// Countdowns in seconds. The two flashes fade in OnUpdateFrame and their values become
        /// overlay alpha; _intro and _levelBanner fade out over their last second.
        /// </summary>
        private float _screenFlash, _descendFlash, _intro, _levelBanner;
        private bool _dead;
        /// <summary>
        /// On-screen messages, oldest first, at most 12, each removed once it is older than 5
        /// seconds.
        /// </summary>
        private readonly List<Msg> _log = new();

        /// <summary>
        /// A struct, so OnUpdateFrame has to copy each entry out, change Age and write it back into
        /// the list.
        /// </summary>
        private struct Msg { public string Text; public Vector4 Color; public float Age; }

        private bool _inMenu = true;
        private enum MenuAction { Continue, NewGame, Quit }
        /// <summary>
        /// The entries actually shown. Continue appears only when a save exists, so selection and
        /// hit-testing index this list, not the enum.
        /// </summary>
        private readonly List<MenuAction> _menuItems = new();
        private int _menuSel;
        /// <summary>
        /// Save loaded on entering the menu; the Continue label and ContinueGame both reuse it.
        /// </summary>
        private SaveData? _menuSave;

        private bool _inCreate;
        private int _createSel;              // 0-3 str dex vit luk
        /// <summary>
        /// Each of the four attributes stays between 3 and 18, and they sum to 44, which leaves 32
        /// points above the minimum to spread.
        /// </summary>
        private const int PbMin = 3, PbMax = 18, PbTotal = 44;
        private enum CreateAction { Reroll, Begin, Back }

        // screenshot capture (set by CAPTURE_DIR): renders a scripted sequence of screens
        private bool _capture;
        private string _capDir = "";
        private int _capShot;
        /// <summary>
        /// Frames rendered since the last screenshot or shot setup.
        /// </summary>
        private int _capSettle;
        /// <summary>
        /// Screens captured in order; a shot's index into this array is also the number at the
        /// front of its file name.
        /// </summary>
        private static readonly string[] CapShots = { "menu", "hero", "explore", "depths" };

        public Game(GameWindowSettings gws, NativeWindowSettings nws) : base(gws, nws) { }

        /// <summary>
        /// Has to be called before the window loads, because OnLoad checks _capture to create the
        /// directory and stage the first screen.
        /// </summary>
        public void EnableCapture(string dir) { _capture = true; _capDir = dir; }

        protected override void OnLoad()
        {
            base.OnLoad();
            // Sets the GL state, both shader programs, the meshes and every texture, then shows
            // the title menu.
            GL.ClearColor(0.02f, 0.02f, 0.03f, 1f);
            GL.Enable(EnableCap.DepthTest);
            // Depth testing for the 3D scene plus standard alpha blending for the translucent HUD
            // quads drawn over it.
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

            // Both programs share the vertex shader and differ only in fragment shading.
            _world = new Shader(WorldVS, WorldFS);
            _sprite = new Shader(WorldVS, SpriteFS);
            _cube = Mesh.Cube();
            _floor = Mesh.FloorTile();
            _ceil = Mesh.CeilTile();
            _bill = Mesh.Billboard();

            // A depth-1 set has to exist here, because RebuildDepthTextures disposes the current
            // textures before making new ones.
            var ws = Textures.StoneWall(_depth);
            var fl = Textures.Floor(_depth);
            var ce = Textures.Ceiling(_depth);
            (_wallTex, _wallNrm) = (ws.Albedo, ws.Normal);
            (_floorTex, _floorNrm) = (fl.Albedo, fl.Normal);
            (_ceilTex, _ceilNrm) = (ce.Albedo, ce.Normal);
            _flatNrm = Textures.FlatNormal();
            _exitTex = Textures.Exit();
            _enemyTex = new()
            {
                [EnemyKind.Rat] = Textures.Rat(),
                [EnemyKind.Bat] = Textures.Bat(),
                [EnemyKind.Slime] = Textures.Slime(),
                [EnemyKind.Skeleton] = Textures.Skeleton(),
            };
            _itemTex = new()
            {
                [ItemKind.Potion] = Textures.Potion(),
                [ItemKind.Gold] = Textures.Gold(),
                [ItemKind.Sword] = Textures.Sword(),
                [ItemKind.Heart] = Textures.Heart(),
                [ItemKind.Shield] = Textures.Shield(),
                [ItemKind.Oil] = Textures.Oil(),
                [ItemKind.Ring] = Textures.Ring(),
                [ItemKind.Gem] = Textures.Gem(),
                [ItemKind.Whetstone] = Textures.Whetstone(),
                [ItemKind.Bread] = Textures.Bread(),
                [ItemKind.Regen] = Textures.Regen(),
                [ItemKind.Hourglass] = Textures.Hourglass(),
                [ItemKind.Boots] = Textures.Boots(),
                [ItemKind.Map] = Textures.Map(),
                [ItemKind.Bomb] = Textures.Bomb(),
            };
            _font = new Font();
            _hud = new Hud(_font);
            _audio = new Audio();

            // The SaveGame inside EnterMenu writes nothing at this point, since no level exists
            // yet.
            EnterMenu();
            if (_capture)
            {
                Directory.CreateDirectory(_capDir);
                // Stages the first scripted screen; CaptureTick moves through the rest from
                // OnRenderFrame.
                SetupShot(0);
            }
        }

        /// <summary>
        /// Reached at startup, from Escape in play or on the create screen, and from capture. The
        /// save runs before _inMenu is set, because SaveGame refuses to write while the menu is
        /// open.
        /// </summary>
        private void EnterMenu()
        {
            SaveGame();                        // bank the hero before going back to the title
            _inCreate = false;
            // Reloaded every time, so Continue reflects the save just written or its deletion
            // after a death.
            _menuSave = SaveSystem.Load();
            _menuItems.Clear();
            if (_menuSave != null) _menuItems.Add(MenuAction.Continue);
            _menuItems.Add(MenuAction.NewGame);
            _menuItems.Add(MenuAction.Quit);
            // Selection resets to the first entry, which is Continue whenever a save exists.
            _menuSel = 0;
            _inMenu = true;
        }

        private void ActivateMenu(MenuAction a)
        {
            switch (a)
            {
                case MenuAction.Continue: ContinueGame(); break;
                case MenuAction.NewGame: EnterCreate(); break;
                case MenuAction.Quit: Close(); break;
            }
        }

        /// <summary>
        /// Clears _dead, so the create screen also serves as the restart path after a death. _name
        /// keeps its last value, so a new hero starts with the name typed before.
        /// </summary>
        private void EnterCreate()
        {
            _inMenu = false;
            _inCreate = true;
            _dead = false;
            _createSel = 0;
            RollStats();                       // stats are rolled before the name is chosen
        }

        // ---------------- stat point buy ----------------

        private int GetAttr(int i) => i == 0 ? _str : i == 1 ? _dex : i == 2 ? _vit : _luk;

        private void SetAttr(int i, int v)
        {
            if (i == 0) _str = v; else if (i == 1) _dex = v; else if (i == 2) _vit = v; else _luk = v;
        }

        /// <summary>
        /// This is zero right after RollStats, so on a freshly rolled hero + does nothing until
        /// some attribute is lowered.
        /// </summary>
        private int PointsLeft() => PbTotal - (_str + _dex + _vit + _luk);

        /// <summary>
        /// Raises an attribute only while unspent points remain and it is below 18.
        /// </summary>
        private void IncAttr(int i)
        {
            if (PointsLeft() > 0 && GetAttr(i) < PbMax) { SetAttr(i, GetAttr(i) + 1); _audio.Play(Sound.Step, 0.3f, 0.2f); }
        }

        /// <summary>
        /// Lowers an attribute down to 3 at most, returning the point to the pool.
        /// </summary>
        private void DecAttr(int i)
        {
            if (GetAttr(i) > PbMin) { SetAttr(i, GetAttr(i) - 1); _audio.Play(Sound.Step, 0.3f, 0.2f); }
        }

        // Deal all unspent points at random (used at the start of a new hero).
        private void RollStats()
        {
            // Starts every attribute at the minimum and hands out the remaining 32 points one at a
            // time to random attributes, skipping any already at 18. The loop always ends, because
            // four capped attributes could hold 72.
            var a = new[] { PbMin, PbMin, PbMin, PbMin };
            int left = PbTotal - (PbMin * 4);
            while (left > 0)
            {
                int i = _rng.Next(4);
                if (a[i] < PbMax) { a[i]++; left--; }
            }
            _str = a[0]; _dex = a[1]; _vit = a[2]; _luk = a[3];
            _audio.Play(Sound.Gold, 0.4f, 0.15f);
        }

        // The character's class is whichever attribute is highest.
        private enum HeroClass { Warrior, Rogue, Guardian, Trickster }

        /// <summary>
        /// Ties go to the first attribute in STR, DEX, VIT, LUK order: STR 11 with DEX 11 gives
        /// Warrior.
        /// </summary>
        private static HeroClass ClassOf(int str, int dex, int vit, int luk)
        {
            int hi = Math.Max(Math.Max(str, dex), Math.Max(vit, luk));
            if (str == hi) return HeroClass.Warrior;
            if (dex == hi) return HeroClass.Rogue;
            if (vit == hi) return HeroClass.Guardian;
            return HeroClass.Trickster;      // LUK
        }

        // Base formula plus a class bonus on top.
        private static (int hp, int atkMin, int atkMax, int dodge, int crit, HeroClass cls) Derive(int str, int dex, int vit, int luk)
        {
            // Worked example for STR 14, DEX 10, VIT 12, LUK 8: hp 24, attack 4 to 8 (1 + 14/4 =
            // 4, then 4 + 2 + 14/6 = 8), dodge 20, crit 16. STR is highest, so the Warrior bonus
            // makes the attack 5 to 9.
            int hp = 12 + vit;
            int mn = 1 + str / 4;
            int mx = mn + 2 + str / 6;
            // Dodge and crit are 2% per point, capped at 40 before the class bonus and at 45 after
            // it.
            int dodge = Math.Clamp(dex * 2, 0, 40);
            int crit = Math.Clamp(luk * 2, 0, 40);
            HeroClass cls = ClassOf(str, dex, vit, luk);
            switch (cls)
            {
                case HeroClass.Warrior: mn++; mx++; break;            // hits harder
                case HeroClass.Rogue: dodge = Math.Clamp(dodge + 5, 0, 45); break;
                case HeroClass.Guardian: hp += 4; break;
                case HeroClass.Trickster: crit = Math.Clamp(crit + 5, 0, 45); break;
            }
            return (hp, mn, mx, dodge, crit, cls);
        }

        private void ApplyStats()
        {
            // Resets max HP, current HP and the attack range to base values derived from the
            // attributes; only BeginRun calls this.
            var (hp, mn, mx, dodge, crit, cls) = Derive(_str, _dex, _vit, _luk);
            _maxHp = hp; _hp = hp;
            _atkMin = mn; _atkMax = mx;
            _dodgePct = dodge; _critPct = crit;
            _className = cls.ToString().ToUpperInvariant();
        }

        private void BeginRun()
        {
            // Starts a fresh run from the create screen: depth, gold and all buffs reset, stats
            // are derived, and the depth-1 textures and first level are built. BuildLevel writes
            // the first save, which works only because _inCreate is cleared before it runs.
            _inCreate = false;
            _dead = false;
            if (string.IsNullOrWhiteSpace(_name)) _name = "HERO";
            _depth = 1;
            _gold = 0; _shield = 0; _torchTurns = _atkTurns = _atkBonus = _regenTurns = _freeze = _haste = 0;
            _turnNo = 0;
            ApplyStats();
            RebuildDepthTextures(_depth);
            BuildLevel();
            // Shows the controls hint for 7 seconds.
            _intro = 7f;
            Log($"{_name} THE {_className} ENTERS >", new Vector4(1f, 0.85f, 0.5f, 1f));
        }

        private void ContinueGame()
        {
            // Restores everything SaveGame wrote, or falls back to the create screen when no save
            // exists.
            var s = _menuSave ?? SaveSystem.Load();
            if (s == null) { EnterCreate(); return; }

            _depth = s.Depth; _hp = s.Hp; _maxHp = s.MaxHp;
            _atkMin = s.AtkMin; _atkMax = s.AtkMax;
            _gold = s.Gold; _shield = s.Shield; _torchTurns = s.TorchTurns; _atkTurns = s.AtkTurns; _atkBonus = s.AtkBonus;
            _regenTurns = s.RegenTurns; _freeze = s.Freeze; _haste = s.Haste;
            _name = string.IsNullOrEmpty(s.Name) ? "HERO" : s.Name;
            _str = s.Str; _dex = s.Dex; _vit = s.Vit; _luk = s.Luk;
            _dodgePct = s.DodgePct; _critPct = s.CritPct; _className = s.ClassName;
            if (string.IsNullOrEmpty(_className))   // save predates class names
            {
                // Dodge, crit and class are recomputed from the four attributes, while HP and
                // attack keep their saved values.
                var d = Derive(_str, _dex, _vit, _luk);
                _dodgePct = d.dodge; _critPct = d.crit; _className = d.cls.ToString().ToUpperInvariant();
            }

            RebuildDepthTextures(_depth);
            _level = new Level(s.W, s.H, s.Tiles, s.StartX, s.StartY, s.ExitX, s.ExitY);
            // Seen flags were stored row-major at index y * W + x, the layout FlattenSeen writes.
            _seen = new bool[s.W, s.H];
            for (int x = 0; x < s.W; x++)
                for (int y = 0; y < s.H; y++)
                    _seen[x, y] = s.Seen[y * s.W + x];

            _px = s.Px; _py = s.Py; _dir = s.Dir;
            // The camera snaps straight to the saved cell and facing, with yaw rebuilt from _dir;
            // for example, dir 3 gives 3π/2.
            _rcx = _px + 0.5f; _rcz = _py + 0.5f; _ryaw = _targetYaw = _dir * MathF.PI / 2f;
            _anim = false; _pendingDescend = false;

            _enemies.Clear();
            // Render positions start equal to grid positions, so restored enemies do not glide in
            // from elsewhere.
            foreach (var e in s.Enemies)
                _enemies.Add(new Enemy
                {
                    X = e.X, Y = e.Y, Rx = e.X, Ry = e.Y,
                    Kind = (EnemyKind)e.Kind, Name = e.Name, Hp = e.Hp, MaxHp = e.MaxHp,
                    Dmg = e.Dmg, MoveEvery = e.MoveEvery, MoveCounter = e.MoveCounter,
                });
            _items.Clear();
            foreach (var it in s.Items)
                _items.Add(new Item { X = it.X, Y = it.Y, Kind = (ItemKind)it.Kind, Value = it.Value });

            // The visible-wall list is not part of the save, so it is rebuilt from the loaded
            // tiles.
            _visibleWalls.Clear();
            for (int x = 0; x < _level.W; x++)
                for (int y = 0; y < _level.H; y++)
                    if (_level.IsWall(x, y) && TouchesOpen(x, y)) _visibleWalls.Add((x, y));

            _inMenu = false;
            _dead = false;
            // No controls hint is shown on continue.
            _intro = 0f;
            StartMusic();
            Log($"WELCOME BACK - DEPTH {_depth}", new Vector4(1f, 0.85f, 0.5f, 1f));
        }

        private void StartMusic()
        {
            // Generates music for the current depth on a worker thread. The depth is copied to a
            // local, so the task sees the value at call time. Starting a new task replaces the
            // field, and the old task's result is then never applied.
            int d = _depth;
            _musicTask = Task.Run(() => MusicGen.Generate(d));
        }

        private void SaveGame()
        {
            if (_capture) return;                       // never touch the real save during captures
            // Nothing is written without a live run, so a save deleted at death stays deleted
            // until a revive or a new run writes one.
            if (_inMenu || _inCreate || _dead || _level == null) return;

            // Enemies and items are written as DTOs with their kinds stored as ints; ContinueGame
            // casts them back, so reordering either enum changes what existing saves load as.
            var s = new SaveData
            {
                Depth = _depth, Hp = _hp, MaxHp = _maxHp, AtkMin = _atkMin, AtkMax = _atkMax,
                Gold = _gold, Shield = _shield, TorchTurns = _torchTurns, AtkTurns = _atkTurns, AtkBonus = _atkBonus,
                RegenTurns = _regenTurns, Freeze = _freeze, Haste = _haste,
                Name = _name, Str = _str, Dex = _dex, Vit = _vit, Luk = _luk,
                DodgePct = _dodgePct, CritPct = _critPct, ClassName = _className,
                Px = _px, Py = _py, Dir = _dir,
                W = _level.W, H = _level.H, Tiles = _level.FlatTiles(),
                StartX = _level.Start.x, StartY = _level.Start.y, ExitX = _level.ExitPos.x, ExitY = _level.ExitPos.y,
                Seen = FlattenSeen(),
            };
            foreach (var e in _enemies)
                s.Enemies.Add(new EnemyDto
                {
                    X = e.X, Y = e.Y, Kind = (int)e.Kind, Hp = e.Hp, MaxHp = e.MaxHp,
                    Dmg = e.Dmg, MoveEvery = e.MoveEvery, MoveCounter = e.MoveCounter, Name = e.Name,
                });
            foreach (var it in _items)
                s.Items.Add(new ItemDto { X = it.X, Y = it.Y, Kind = (int)it.Kind, Value = it.Value });

            SaveSystem.Save(s);
        }

        private bool[] FlattenSeen()
        {
            // Packs _seen row-major at index y * W + x: in a 32-wide level, cell (3, 2) lands at
            // index 67.
            var arr = new bool[_level.W * _level.H];
            for (int x = 0; x < _level.W; x++)
                for (int y = 0; y < _level.H; y++)
                    arr[y * _level.W + x] = _seen[x, y];
            return arr;
        }

        private void RebuildDepthTextures(int depth)
        {
            // Swaps the wall, floor and ceiling albedo and normal textures for the given depth,
            // disposing the old ones first. The exit, flat-normal and sprite textures do not
            // depend on depth and stay as they are.
            _wallTex.Dispose(); _floorTex.Dispose(); _ceilTex.Dispose();
            _wallNrm.Dispose(); _floorNrm.Dispose(); _ceilNrm.Dispose();
            var ws = Textures.StoneWall(depth); _wallTex = ws.Albedo; _wallNrm = ws.Normal;
            var fs = Textures.Floor(depth); _floorTex = fs.Albedo; _floorNrm = fs.Normal;
            var cs = Textures.Ceiling(depth); _ceilTex = cs.Albedo; _ceilNrm = cs.Normal;
        }

        protected override void OnResize(ResizeEventArgs e)
        {
            base.OnResize(e);
            GL.Viewport(0, 0, FramebufferSize.X, FramebufferSize.Y);
        }

        private bool TouchesOpen(int x, int y)
        {
            // True if the cell itself or any of its eight neighbours is walkable. A wall enclosed
            // by walls can never be seen, so it is left out of _visibleWalls.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (_level.IsWalkable(x + dx, y + dy)) return true;
            return false;
        }

        private void SpawnEntities()
        {
            // Fills a freshly built level around the player's start cell, so _px and _py must
            // already be set. Enemies take the first cells of a shuffled floor list that are far
            // enough away; items are placed by random tries.
            var cells = _level.FloorCells();

            void Place(ItemKind kind, int val)
            {
                // Tries up to 40 random floor cells. The item is quietly dropped if none is at
                // least 3 steps from the player, free of other items and not the exit.
                for (int tries = 0; tries < 40; tries++)
                {
                    var c = cells[_rng.Next(cells.Count)];
                    if (Manhattan(c.x, c.y, _px, _py) < 3) continue;
                    if (ItemAt(c.x, c.y) != null) continue;
                    if (_level.At(c.x, c.y) == Tile.Exit) continue;
                    _items.Add(new Item { X = c.x, Y = c.y, Kind = kind, Value = val });
                    return;
                }
            }

            Shuffle(cells);
            // Enemy count grows by two per depth up to 22: depth 1 gives 6, depth 9 and deeper
            // give 22. Fewer appear when too few cells lie 6 or more steps away.
            int budget = Math.Min(4 + _depth * 2, 22);
            int placed = 0;
            foreach (var c in cells)
            {
                if (placed >= budget) break;
                if (Manhattan(c.x, c.y, _px, _py) < 6) continue;
                if (EnemyAt(c.x, c.y) != null) continue;
                _enemies.Add(MakeEnemy(c.x, c.y));
                placed++;
            }

            // loot
            int healingPotions = 3 + _depth / 2;
            int golds = 5 + _depth;
            int swords = _rng.Next(0, 2);
            // A heart appears only on depths divisible by 3.
            int hearts = _depth % 3 == 0 ? 1 : 0;
            int shields = _rng.Next(0, 3) == 0 ? 1 : 0;
            // For example, depth 4 yields 3 + 4/2 = 5 potions healing 12 each, then 9 gold piles
            // worth 13 to 22 each.
            for (int i = 0; i < healingPotions; i++) Place(ItemKind.Potion, 8 + _depth);
            for (int i = 0; i < golds; i++) Place(ItemKind.Gold, _rng.Next(5, 15) + _depth * 2);
            for (int i = 0; i < swords; i++) Place(ItemKind.Sword, 1);
            for (int i = 0; i < hearts; i++) Place(ItemKind.Heart, 4);
            for (int i = 0; i < shields; i++) Place(ItemKind.Shield, 5);

            // rare found items
            if (_rng.Next(3) == 0) Place(ItemKind.Oil, 80);
            // Each rare item is an independent roll (Next(5) == 0 is a 1 in 5 chance). For most
            // kinds the Value is a buff length in turns or a gold amount, as CollectAt reads it.
            if (_rng.Next(5) == 0) Place(ItemKind.Ring, 0);
            if (_rng.Next(4) == 0) Place(ItemKind.Gem, 40 + _depth * 5);
            if (_rng.Next(3) == 0) Place(ItemKind.Whetstone, 45);
            for (int i = 0; i < _rng.Next(1, 3); i++) Place(ItemKind.Bread, 5);
            if (_rng.Next(4) == 0) Place(ItemKind.Regen, 20);
            if (_rng.Next(4) == 0) Place(ItemKind.Hourglass, 12);
            if (_rng.Next(4) == 0) Place(ItemKind.Boots, 20);
            if (_rng.Next(3) == 0) Place(ItemKind.Map, 0);
            if (_rng.Next(3) == 0) Place(ItemKind.Bomb, 0);
        }

        private Enemy MakeEnemy(int x, int y)
        {
            // depth-weighted kind
            EnemyKind kind;
            // One roll of 0-99 picks the kind within a depth band. Depths 1-2 give 60% rats and
            // 40% bats. Depths 3-4 give rat 35, bat 25, slime 25, skeleton 15. Deeper levels give
            // 20% bats, 35% slimes and 45% skeletons.
            int r = _rng.Next(100);
            if (_depth <= 2) kind = r < 60 ? EnemyKind.Rat : EnemyKind.Bat;
            else if (_depth <= 4) kind = r < 35 ? EnemyKind.Rat : r < 60 ? EnemyKind.Bat : r < 85 ? EnemyKind.Slime : EnemyKind.Skeleton;
            else kind = r < 20 ? EnemyKind.Bat : r < 55 ? EnemyKind.Slime : EnemyKind.Skeleton;

            int hp, dmg, every;
            string name;
            switch (kind)
            {
                case EnemyKind.Rat: hp = 5; dmg = 2; every = 1; name = "RAT"; break;
                case EnemyKind.Bat: hp = 4; dmg = 2; every = 1; name = "BAT"; break;
                // MoveEvery 2 makes slimes act only on every second eligible turn.
                case EnemyKind.Slime: hp = 11; dmg = 3; every = 2; name = "SLIME"; break;
                default: hp = 14; dmg = 4; every = 1; name = "SKELETON"; break;
            }
            // Health and damage scale with depth: a skeleton on depth 6 has 14 + 12 = 26 HP and
            // hits for 4 + 6/3 = 6.
            int maxHp = hp + _depth * 2;
            return new Enemy
            {
                X = x, Y = y, Rx = x, Ry = y,
                Kind = kind, Name = name, Hp = maxHp, MaxHp = maxHp,
                Dmg = dmg + _depth / 3, MoveEvery = every,
            };
        }

        // ------------------------------------------------------------------
        // input + turn-based action
        // ------------------------------------------------------------------
        protected override void OnUpdateFrame(FrameEventArgs args)
        {
            // Real-time side only. Apart from triggering Descend after a glide, nothing here
            // changes grid state. All timers run in seconds from args.Time.
            base.OnUpdateFrame(args);
            float dt = (float)args.Time;
            _time += dt;

            // adopt music once the background generation finishes (no frame hitch)
            if (_musicTask != null && _musicTask.IsCompleted)
            {
                // A faulted or cancelled generation is dropped without setting music.
                if (_musicTask.IsCompletedSuccessfully) _audio.SetMusic(_musicTask.Result);
                _musicTask = null;
            }

            // At these rates a 0.6 damage flash fades in about 0.38 s, and a full descend flash of
            // 1 fades in about 0.83 s.
            if (_screenFlash > 0) _screenFlash = MathF.Max(0f, _screenFlash - dt * 1.6f);
            if (_descendFlash > 0) _descendFlash = MathF.Max(0f, _descendFlash - dt * 1.2f);
            if (_intro > 0) _intro -= dt;
            if (_levelBanner > 0) _levelBanner -= dt;
            // Walks backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = _log.Count - 1; i >= 0; i--)
            {
                var m = _log[i]; m.Age += dt; _log[i] = m;
                if (m.Age > 5f) _log.RemoveAt(i);
            }

            // smooth move / turn interpolation
            if (_anim)
            {
                // Progress runs from 0 to 1 over _animDur, which is 0.11 s for steps and 0.12 s
                // for turns.
                _animT += dt / _animDur;
                if (_animT >= 1f)
                {
                    _animT = 1f; _anim = false;
                    _rcx = _toCx; _rcz = _toCz; _ryaw = _toYaw;
                    // The new level is built only once the glide onto the exit has finished, so
                    // the camera visibly arrives before the level is replaced.
                    if (_pendingDescend) { _pendingDescend = false; Descend(); }
                }
                else
                {
                    // Smoothstep easing: a quarter of the time covers about 16% of the way.
                    float t = Smooth(_animT);
                    _rcx = Lerp(_fromCx, _toCx, t);
                    _rcz = Lerp(_fromCz, _toCz, t);
                    _ryaw = Lerp(_fromYaw, _toYaw, t);
                }
            }

            foreach (var e in _enemies)
            {
                // Enemy sprites slide toward their grid cell at 6 cells per second, so a one-cell
                // move takes about 0.17 s and never overshoots.
                e.Rx = Approach(e.Rx, e.X, dt * 6f);
                e.Ry = Approach(e.Ry, e.Y, dt * 6f);
                if (e.Flash > 0) e.Flash = MathF.Max(0f, e.Flash - dt * 4f);
            }
        }

        protected override void OnKeyDown(KeyboardKeyEventArgs e)
        {
            // Keys are handled in priority order. F11 always works. M works everywhere except the
            // create screen, where it becomes a name letter. The menu and create screens then take
            // every other key, followed by Escape and the death screen. Play keys come last and
            // are ignored while an animation or a descent is pending.
            base.OnKeyDown(e);

            if (e.Key == Keys.F11)
            {
                WindowState = WindowState == WindowState.Fullscreen ? WindowState.Normal : WindowState.Fullscreen;
                return;
            }
            if (e.Key == Keys.M && !_inCreate)
            {
                bool on = _audio.ToggleMusic();
                Log(on ? "MUSIC ON" : "MUSIC OFF", new Vector4(0.7f, 0.85f, 1f, 1f));
                return;
            }

            if (_inMenu) { HandleMenuKey(e.Key); return; }
            if (_inCreate) { HandleCreateKey(e.Key); return; }

            if (e.Key == Keys.Escape)
            {
                EnterMenu();
                return;
            }

            if (_dead)
            {
                if (e.Key == Keys.C && _gold >= ReviveCost()) { Revive(); return; }
                if (e.Key == Keys.Enter || e.Key == Keys.Space) EnterCreate();
                return;
            }
            // Blocking input mid-glide keeps the grid position and the camera from drifting apart,
            // and stops a second move before the descent fires.
            if (_anim || _pendingDescend) return;

            switch (e.Key)
            {
                // Directions are relative to facing, modulo 4: +2 is behind, +3 is left, +1 is
                // right. Only a forward step attacks a blocking enemy; the other directions just
                // stop.
                case Keys.W: case Keys.Up: Step(_dir, true); break;                 // forward / attack
                case Keys.S: case Keys.Down: Step((_dir + 2) % 4, false); break;   // backward
                case Keys.Q: Step((_dir + 3) % 4, false); break;                    // strafe left
                case Keys.E: Step((_dir + 1) % 4, false); break;                    // strafe right
                case Keys.A: case Keys.Left: Turn(-1); break;
                case Keys.D: case Keys.Right: Turn(1); break;
                case Keys.Space: case Keys.F: case Keys.Enter: AttackFront(); break;
            }
        }

        private void HandleMenuKey(Keys k)
        {
            // Selection wraps around: with three entries, Up from 0 gives (0 - 1 + 3) % 3 = 2.
            int n = _menuItems.Count;
            if (k == Keys.Escape) { Close(); return; }
            if (k == Keys.W || k == Keys.Up) _menuSel = (_menuSel - 1 + n) % n;
            else if (k == Keys.S || k == Keys.Down) _menuSel = (_menuSel + 1) % n;
            else if (k == Keys.Enter || k == Keys.Space) ActivateMenu(_menuItems[_menuSel]);
        }

        private void HandleCreateKey(Keys k)
        {
            // Only arrows, Backspace, Enter, Tab and Escape act here; letter keys reach
            // OnTextInput as name characters.
            switch (k)
            {
                // Adding 3 modulo 4 moves up one row with wrap-around, so row 0 becomes 3.
                case Keys.Up: _createSel = (_createSel + 3) % 4; break;
                case Keys.Down: _createSel = (_createSel + 1) % 4; break;
                case Keys.Left: DecAttr(_createSel); break;
                case Keys.Right: IncAttr(_createSel); break;
                // Drops the last character using a range slice.
                case Keys.Backspace: if (_name.Length > 0) _name = _name[..^1]; break;
                // Enter starts the run even with an empty name, since BeginRun substitutes HERO.
                case Keys.Enter: BeginRun(); break;
                case Keys.Tab: RollStats(); break;
                case Keys.Escape: EnterMenu(); break;
            }
        }

        // Typed characters become the name (letters, digits, spaces).
        protected override void OnTextInput(TextInputEventArgs e)
        {
            base.OnTextInput(e);
            if (!_inCreate) return;
            foreach (char c in e.AsString)
            {
                // Names are capped at 14 characters. Only letters, digits and spaces are kept,
                // upper-cased.
                if (_name.Length >= 14) break;
                if (char.IsLetterOrDigit(c) || c == ' ')
                    _name += char.ToUpperInvariant(c);
            }
        }

        private void ActivateCreate(CreateAction a)
        {
            switch (a)
            {
                case CreateAction.Reroll: RollStats(); break;
                case CreateAction.Begin: BeginRun(); break;
                case CreateAction.Back: EnterMenu(); break;
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // Handles left clicks only. Hit boxes come from the same layout functions the
            // renderers use, so a click lands on what is drawn.
            base.OnMouseDown(e);
            if (e.Button != MouseButton.Left) return;
            // Window coordinates are converted to framebuffer pixels before any test.
            var (mx, my) = MouseFb();

            if (_inMenu)
            {
                var bs = MenuButtons();
                for (int i = 0; i < bs.Count; i++)
                {
                    var b = bs[i];
                    if (mx >= b.x && mx <= b.x + b.w && my >= b.y && my <= b.y + b.h)
                    {
                        _menuSel = i;
                        ActivateMenu(b.act);
                        break;
                    }
                }
            }
            else if (_inCreate)
            {
                // The +/- steppers are tested before the bottom buttons and return on the first
                // hit; clicking one also selects that attribute row.
                foreach (var row in AttrButtons())
                {
                    if (mx >= row.x && mx <= row.x + row.w && my >= row.y && my <= row.y + row.h)
                    {
                        _createSel = row.i;
                        if (row.delta > 0) IncAttr(row.i); else DecAttr(row.i);
                        return;
                    }
                }
                foreach (var b in CreateButtons())
                {
                    if (mx >= b.x && mx <= b.x + b.w && my >= b.y && my <= b.y + b.h)
                    {
                        ActivateCreate(b.act);
                        break;
                    }
                }
            }
        }

        private (float x, float y) MouseFb()
        {
            // Scales the window mouse position into framebuffer pixels for high-DPI displays: a
            // 1280-wide client over a 2560-wide framebuffer doubles x. A zero client size falls
            // back to a scale of 1 instead of dividing by zero.
            float sx = ClientSize.X > 0 ? (float)FramebufferSize.X / ClientSize.X : 1f;
            float sy = ClientSize.Y > 0 ? (float)FramebufferSize.Y / ClientSize.Y : 1f;
            return (MousePosition.X * sx, MousePosition.Y * sy);
        }

        private List<(MenuAction act, string label, float x, float y, float w, float h)> MenuButtons()
        {
            // Stacks the menu entries vertically, centred and scaled by H / 720. At H = 720 with
            // three entries the stack is 3 * 62 + 2 * 22 = 230 px tall, centred on 374.4, so it
            // starts at 259.4.
            int W = FramebufferSize.X, H = FramebufferSize.Y;
            float ui = H / 720f;
            float bw = 380f * ui, bh = 62f * ui, gap = 22f * ui;
            int n = _menuItems.Count;
            float total = n * bh + (n - 1) * gap;
            float topY = H * 0.52f - total / 2f;
            float cx = W / 2f - bw / 2f;

            var list = new List<(MenuAction, string, float, float, float, float)>();
            for (int i = 0; i < n; i++)
            {
                var act = _menuItems[i];
                string label = act switch
                {
                    MenuAction.Continue => _menuSave != null ? $"CONTINUE - DEPTH {_menuSave.Depth}" : "CONTINUE",
                    MenuAction.NewGame => "NEW GAME",
                    _ => "QUIT",
                };
                list.Add((act, label, cx, topY + i * (bh + gap), bw, bh));
            }
            return list;
        }

        private List<(CreateAction act, string label, float x, float y, float w, float h)> CreateButtons()
        {
            // Places REROLL, BEGIN and BACK side by side at 80% of the height; at H = 720 the row
            // is 3 * 220 + 2 * 28 = 716 px wide, centred horizontally.
            int W = FramebufferSize.X, H = FramebufferSize.Y;
            float ui = H / 720f;
            float bw = 220f * ui, bh = 56f * ui, gap = 28f * ui;
            var defs = new[] { (CreateAction.Reroll, "REROLL"), (CreateAction.Begin, "BEGIN"), (CreateAction.Back, "BACK") };
            float total = defs.Length * bw + (defs.Length - 1) * gap;
            float startX = W / 2f - total / 2f;
            float y = H * 0.80f;

            var list = new List<(CreateAction, string, float, float, float, float)>();
            for (int i = 0; i < defs.Length; i++)
                list.Add((defs[i].Item1, defs[i].Item2, startX + i * (bw + gap), y, bw, bh));
            return list;
        }

        // Y and X layout of an attribute row (used by both drawing and hit-testing).
        private (float lx, float hMinus, float num, float hPlus, float rx, float y, float bw, float bh) AttrRow(int i)
        {
            // Rows are 48 px apart at the 720-line reference height, starting at 37% of the
            // height; every x position is an offset from the screen centre.
            int W = FramebufferSize.X, H = FramebufferSize.Y;
            float ui = H / 720f;
            float cx = W / 2f;
            float y = H * 0.37f + i * 48f * ui;
            return (cx - 330f * ui, cx - 80f * ui, cx - 22f * ui, cx + 34f * ui, cx + 120f * ui, y, 38f * ui, 34f * ui);
        }

        // Clickable - / + buttons for the four attributes.
        private List<(int i, int delta, float x, float y, float w, float h)> AttrButtons()
        {
            // Each attribute gets a -1 box and then a +1 box, both 3 * ui above the text line, the
            // same offset RenderCreate draws the steppers at.
            int H = FramebufferSize.Y;
            float ui = H / 720f;
            var list = new List<(int, int, float, float, float, float)>();
            for (int i = 0; i < 4; i++)
            {
                var row = AttrRow(i);
                float by = row.y - 3f * ui;
                list.Add((i, -1, row.hMinus, by, row.bw, row.bh));
                list.Add((i, +1, row.hPlus, by, row.bw, row.bh));
            }
            return list;
        }

        // ------------------------------------------------------------------
        // actions
        // ------------------------------------------------------------------
        private void Turn(int sign)
        {
            // Changes facing at once and animates only the yaw: _dir wraps to 0..3 while the yaw
            // target keeps accumulating. A turn calls no AdvanceTurn, so enemies do not act.
            _dir = (_dir + sign + 4) % 4;
            // Both glide endpoints are the current spot, so the interpolation leaves position
            // unchanged.
            _fromCx = _toCx = _rcx; _fromCz = _toCz = _rcz;
            _fromYaw = _ryaw;
            _targetYaw += sign * MathF.PI / 2f;
            _toYaw = _targetYaw;
            _animDur = 0.12f; _animT = 0f; _anim = true;
        }

        private void Step(int dir, bool attack)
        {
            // Moves one cell in an absolute direction, or attacks when attack is set and an enemy
            // blocks that cell. Grid position changes immediately and the camera glide follows;
            // pickup, fog reveal and exit detection all use the new cell before enemies act.
            int tx = _px + DX[dir], ty = _py + DY[dir];
            var foe = EnemyAt(tx, ty);
            if (foe != null)
            {
                if (attack) { _audio.Play(Sound.Swing, 0.6f, 0.1f); HitEnemy(foe); AdvanceTurn(); }
                return;                                    // bumping never moves you
            }
            // Walking into a wall costs no turn.
            if (!_level.IsWalkable(tx, ty)) { _audio.Play(Sound.Bump, 0.6f, 0.1f); return; }

            _audio.Play(Sound.Step, 0.55f, 0.12f);
            _fromCx = _rcx; _fromCz = _rcz;
            _toCx = tx + 0.5f; _toCz = ty + 0.5f;
            _fromYaw = _toYaw = _ryaw;
            _animDur = 0.11f; _animT = 0f; _anim = true;

            _px = tx; _py = ty;
            CollectAt(_px, _py);
            MarkSeen();
            // The descent is deferred to OnUpdateFrame, and AdvanceTurn still runs first, so
            // enemies get one more action on the old level.
            if (_level.At(_px, _py) == Tile.Exit) _pendingDescend = true;
            AdvanceTurn();
        }

        private void AttackFront()
        {
            // The swing sound always plays, but a swing at empty air consumes no turn.
            int tx = _px + DX[_dir], ty = _py + DY[_dir];
            _audio.Play(Sound.Swing, 0.6f, 0.1f);
            var foe = EnemyAt(tx, ty);
            if (foe != null) { HitEnemy(foe); AdvanceTurn(); }
        }

        private void HitEnemy(Enemy e)
        {
            // Damage is uniform over the inclusive range plus the whetstone bonus: 2-4 with +3
            // rolls 5, 6 or 7. A crit then doubles it.
            int dmg = _rng.Next(_atkMin + _atkBonus, _atkMax + _atkBonus + 1);
            bool crit = _rng.Next(100) < _critPct;
            if (crit) dmg *= 2;
            e.Hp -= dmg;
            e.Flash = 0.3f;
            _audio.Play(Sound.Hit, 0.8f, 0.12f);
            if (e.Hp <= 0)
            {
                _enemies.Remove(e);
                _audio.Play(Sound.Kill, 0.8f, 0.1f);
                Log($"{e.Name} SLAIN!", new Vector4(0.7f, 1f, 0.7f, 1f));
                // drops - luck improves the odds
                int r = _rng.Next(100);
                // One roll of 0-99 picks the drop. With LUK 10, gold falls below 45 and a potion
                // from 45 to 64 (45 + 15 + 10/2 = 65); otherwise nothing drops.
                int gold = 35 + _luk;
                int potion = gold + 15 + _luk / 2;
                // Drops land on the dead enemy's cell and are collected by stepping there.
                if (r < gold) _items.Add(new Item { X = e.X, Y = e.Y, Kind = ItemKind.Gold, Value = _rng.Next(4, 12) + _depth });
                else if (r < potion) _items.Add(new Item { X = e.X, Y = e.Y, Kind = ItemKind.Potion, Value = 8 + _depth });
            }
            else if (crit)
            {
                Log($"CRITICAL! {e.Name} FOR {dmg}", new Vector4(1f, 0.7f, 0.3f, 1f));
            }
            else Log($"HIT {e.Name} FOR {dmg}", new Vector4(1f, 0.9f, 0.6f, 1f));
        }

        // A Scroll of Fire burns everything around you.
        private void FireBlast(int cx, int cy, int radius, int dmg)
        {
            // Damages every enemy within Manhattan distance radius of (cx, cy), a diamond that
            // covers 25 cells at radius 3. Targets are gathered into a separate list first,
            // because removing from _enemies while enumerating it would throw. Enemies killed here
            // leave no drops.
            _screenFlash = 0.7f; _descendFlash = 0.5f;
            _audio.Play(Sound.Kill, 0.9f, 0f);
            Log("THE SCROLL ERUPTS IN FLAME!", new Vector4(1f, 0.55f, 0.2f, 1f));
            var hit = new List<Enemy>();
            foreach (var e in _enemies)
                if (Manhattan(e.X, e.Y, cx, cy) <= radius) hit.Add(e);
            foreach (var e in hit)
            {
                e.Hp -= dmg; e.Flash = 0.3f;
                if (e.Hp <= 0) { _enemies.Remove(e); Log($"{e.Name} IS INCINERATED", new Vector4(1f, 0.7f, 0.4f, 1f)); }
            }
        }

        private void AdvanceTurn()
        {
            // Each turn, regen heals 1 HP, then enemies act unless frozen, then every buff counter
            // ticks. With haste, enemies act only on odd turn numbers, so every other player
            // action goes unanswered.
            _turnNo++;
            // The counter is decremented only after this, so a herb worth 20 turns heals up to 20
            // HP.
            if (_regenTurns > 0 && _hp < _maxHp) _hp = Math.Min(_maxHp, _hp + 1);
            // Frozen freezes them; Haste lets them act only every other turn.
            if (_freeze == 0 && (_haste <= 0 || _turnNo % 2 != 0))
                AdvanceEnemies();
            TickBuffs();
        }

        // Torch / attack / hourglass / boots count down each turn they're active.
        private void TickBuffs()
        {
            // Each counter logs once, on the turn it reaches zero; the whetstone also clears its
            // attack bonus at that point.
            if (_torchTurns > 0 && --_torchTurns == 0) Log("THE TORCH DIMS AGAIN", new Vector4(0.8f, 0.7f, 0.5f, 1f));
            if (_atkTurns > 0 && --_atkTurns == 0) { _atkBonus = 0; Log("YOUR EDGE DULLS", new Vector4(0.8f, 0.8f, 0.85f, 1f)); }
            if (_regenTurns > 0) _regenTurns--;            // tick is in AdvanceTurn
            if (_freeze > 0 && --_freeze == 0) Log("THE ENEMIES STIR", new Vector4(0.8f, 0.7f, 0.7f, 1f));
            if (_haste > 0 && --_haste == 0) Log("YOUR HASTE FADES", new Vector4(0.8f, 0.85f, 0.85f, 1f));
        }

        private void AdvanceEnemies()
        {
            // occupancy tracking keeps intent lists accurate while enemies also move
            var occupied = new HashSet<(int, int)>();
            // Each enemy, in list order, either attacks when orthogonally adjacent, steps one cell
            // toward the player when within 9 steps, or idles. MoveCounter throttles slow kinds:
            // with MoveEvery 2, an enemy acts on every second call.
            foreach (var e in _enemies) occupied.Add((e.X, e.Y));

            foreach (var e in _enemies)
            {
                int dist = Manhattan(e.X, e.Y, _px, _py);
                if (++e.MoveCounter < e.MoveEvery) continue;
                e.MoveCounter = 0;

                if (dist == 1)
                {
                    PlayerTakeDamage(e);
                    continue;
                }
                // Beyond 9 steps an enemy stays put; no line-of-sight check is made.
                if (dist > 9) continue;                 // not aware of the player

                int sx = Math.Sign(_px - e.X), sy = Math.Sign(_py - e.Y);
                // Bats sometimes veer off wandering instead of going straight.
                bool erratic = e.Kind == EnemyKind.Bat && _rng.Next(100) < 35;
                var opts = new List<(int x, int y)>();
                // An erratic bat first tries a random horizontal and a random vertical shift of
                // -1, 0 or +1, then falls back to the chasing options.
                if (erratic)
                {
                    opts.Add((e.X + _rng.Next(3) - 1, e.Y));
                    opts.Add((e.X, e.Y + _rng.Next(3) - 1));
                }
                // The axis with the larger gap is tried first: from (5, 5) toward a player at (8,
                // 6) it tries (6, 5) and then (5, 6). When enemy and player share a row or column,
                // the zero-sign option is the enemy's own cell and is skipped.
                if (Math.Abs(_px - e.X) >= Math.Abs(_py - e.Y))
                {
                    opts.Add((e.X + sx, e.Y)); opts.Add((e.X, e.Y + sy));
                }
                else
                {
                    opts.Add((e.X, e.Y + sy)); opts.Add((e.X + sx, e.Y));
                }
                // Takes the first option that is walkable, not the player's cell and not held by
                // another enemy; if none qualifies, the enemy stays.
                foreach (var (nx, ny) in opts)
                {
                    if (nx == e.X && ny == e.Y) continue;
                    if (!_level.IsWalkable(nx, ny)) continue;
                    if (nx == _px && ny == _py) continue;        // never step onto the player
                    if (occupied.Contains((nx, ny))) continue;
                    // Occupancy changes at once, so an enemy later in the list cannot move into
                    // the same cell but can take the one just vacated.
                    occupied.Remove((e.X, e.Y));
                    e.X = nx; e.Y = ny;
                    occupied.Add((nx, ny));
                    break;
                }
            }
        }

        private void PlayerTakeDamage(Enemy e)
        {
            // Dodge is rolled first, so a dodged hit leaves the shield charges untouched.
            if (_rng.Next(100) < _dodgePct)
            {
                _audio.Play(Sound.Swing, 0.4f, 0.15f);
                Log($"YOU DODGE THE {e.Name}", new Vector4(0.7f, 0.9f, 1f, 1f));
                return;
            }
            int dmg = e.Dmg;
            // A shield charge halves the hit, rounding up (5 becomes 3, 4 becomes 2), and each hit
            // taken spends one charge.
            if (_shield > 0) { dmg = (dmg + 1) / 2; _shield--; Log($"{e.Name} HITS YOU FOR {dmg} (SHIELDED)", new Vector4(0.7f, 0.85f, 1f, 1f)); if (_shield == 0) Log("YOUR SHIELD SHATTERS", new Vector4(0.6f, 0.7f, 0.9f, 1f)); }
            else Log($"{e.Name} HITS YOU FOR {dmg}", new Vector4(1f, 0.5f, 0.5f, 1f));
            _hp -= dmg;
            _screenFlash = 0.6f;
            _audio.Play(Sound.Hurt, 0.7f, 0.08f);
            if (_hp <= 0)
            {
                _hp = 0;
                // _dead blocks play input and SaveGame, so Escape from the death screen saves
                // nothing.
                _dead = true;
                _audio.Play(Sound.Death, 0.9f, 0f);
                SaveSystem.Delete();                 // the fallen hero's saved state is gone
                Log($"{_name} HAS FALLEN", new Vector4(1f, 0.3f, 0.3f, 1f));
            }
        }

        // Cost of a revive, so dying still stings.
        private int ReviveCost() => 30 + _depth * 20;

        // Spend gold to stand back up exactly where you fell.
        private void Revive()
        {
            // A revive costs 30 + 20 per depth, such as 90 gold on depth 3. HP is fully restored,
            // and enemies stay where they are, including the one that landed the final blow.
            int cost = ReviveCost();
            if (_gold < cost) return;

            _gold -= cost;
            _dead = false;
            _hp = _maxHp;

            // snap the view back to where you stood - no movement animation
            _rcx = _px + 0.5f; _rcz = _py + 0.5f;
            _ryaw = _targetYaw = _dir * MathF.PI / 2f;
            _anim = false;
            _pendingDescend = false;
            _screenFlash = 0f;
            MarkSeen();

            _audio.Play(Sound.Power, 0.9f, 0f);
            Log($"{_name} IS REVIVED!  -{cost} GOLD", new Vector4(0.7f, 1f, 0.8f, 1f));
            // Writes a new save, replacing the one deleted at death, now that _dead is clear.
            SaveGame();
        }

        private void CollectAt(int x, int y)
        {
            // Picks up at most one item per step, the first one listed on that cell, and applies
            // it by kind using item.Value.
            var item = ItemAt(x, y);
            if (item == null) return;
            _items.Remove(item);
            switch (item.Kind)
            {
                case ItemKind.Potion:
                    _hp = Math.Min(_maxHp, _hp + item.Value);
                    _audio.Play(Sound.Potion, 0.8f, 0f);
                    Log($"POTION +{item.Value} HP", new Vector4(0.6f, 1f, 0.7f, 1f));
                    break;
                case ItemKind.Gold:
                    _gold += item.Value;
                    _audio.Play(Sound.Gold, 0.7f, 0.06f);
                    Log($"+{item.Value} GOLD", new Vector4(1f, 0.9f, 0.4f, 1f));
                    break;
                case ItemKind.Sword:
                    _atkMin++; _atkMax++;
                    _audio.Play(Sound.Power, 0.8f, 0f);
                    Log("SHARPER BLADE! +1 ATK", new Vector4(0.8f, 0.9f, 1f, 1f));
                    break;
                case ItemKind.Heart:
                    // A heart raises current HP by the same amount, so it also heals.
                    _maxHp += item.Value; _hp += item.Value;
                    _audio.Play(Sound.Power, 0.8f, 0f);
                    Log($"MAX HP +{item.Value}", new Vector4(1f, 0.6f, 0.7f, 1f));
                    break;
                case ItemKind.Shield:
                    _shield += item.Value;
                    _audio.Play(Sound.Power, 0.8f, 0f);
                    Log($"SHIELD RAISED - HALVES {_shield} HITS", new Vector4(0.7f, 0.85f, 1f, 1f));
                    break;
                case ItemKind.Oil:
                    _torchTurns += item.Value;
                    _audio.Play(Sound.Power, 0.8f, 0f);
                    Log("TORCH OIL - THE LIGHT BLAZES", new Vector4(1f, 0.85f, 0.4f, 1f));
                    break;
                case ItemKind.Ring:
                    // Ring bonuses stack up to 90%, above the 40-45% caps that Derive applies.
                    _dodgePct = Math.Min(90, _dodgePct + 4);
                    _critPct = Math.Min(90, _critPct + 4);
                    _audio.Play(Sound.Power, 0.8f, 0f);
                    Log("A RING - +4% DODGE & CRIT", new Vector4(0.85f, 0.8f, 1f, 1f));
                    break;
                case ItemKind.Gem:
                    _gold += item.Value;
                    _audio.Play(Sound.Gold, 0.8f, 0.05f);
                    Log($"A GLITTERING GEM  +{item.Value} GOLD", new Vector4(0.8f, 0.6f, 1f, 1f));
                    break;
                case ItemKind.Whetstone:
                    // The bonus is set, not added, so a second whetstone only lengthens the
                    // duration.
                    _atkBonus = 3; _atkTurns += item.Value;
                    _audio.Play(Sound.Power, 0.8f, 0f);
                    Log("WHETSTONE - +3 ATK FOR A WHILE", new Vector4(0.9f, 0.9f, 1f, 1f));
                    break;
                case ItemKind.Bread:
                    _hp = Math.Min(_maxHp, _hp + item.Value);
                    _audio.Play(Sound.Potion, 0.7f, 0f);
                    Log($"BREAD +{item.Value} HP", new Vector4(0.8f, 0.7f, 0.5f, 1f));
                    break;
                case ItemKind.Regen:
                    _regenTurns += item.Value;
                    _audio.Play(Sound.Power, 0.8f, 0f);
                    Log("HEALING HERB - REGENERATING", new Vector4(0.6f, 1f, 0.7f, 1f));
                    break;
                case ItemKind.Hourglass:
                    _freeze += item.Value;
                    _audio.Play(Sound.Power, 0.8f, 0f);
                    Log($"HOURGLASS - ENEMIES FROZEN ({_freeze})", new Vector4(0.6f, 0.85f, 1f, 1f));
                    break;
                case ItemKind.Boots:
                    _haste += item.Value;
                    _audio.Play(Sound.Power, 0.8f, 0f);
                    Log($"BOOTS OF HASTE - YOU BLUR AHEAD ({_haste})", new Vector4(0.7f, 0.9f, 0.9f, 1f));
                    break;
                case ItemKind.Map:
                    // Reveals the whole level on the minimap, along with any enemies and items on
                    // it.
                    for (int mx = 0; mx < _level.W; mx++)
                        for (int my = 0; my < _level.H; my++)
                            _seen[mx, my] = true;
                    _audio.Play(Sound.Power, 0.8f, 0f);
                    Log("A MAP - THE FLOOR IS REVEALED", new Vector4(0.9f, 0.85f, 0.6f, 1f));
                    break;
                case ItemKind.Bomb:
                    // Centred on the player with radius 3, and its damage grows with depth.
                    FireBlast(_px, _py, 3, 6 + _depth);
                    break;
            }
        }

        private void Descend()
        {
            // Called only from OnUpdateFrame after the glide onto the exit. HP, gold, stats and
            // buff counters carry over to the new level.
            _depth++;
            _descendFlash = 1f;
            _audio.Play(Sound.Descend, 0.9f, 0f);
            RebuildDepthTextures(_depth);
            BuildLevel();
            Log($"DESCENDING TO DEPTH {_depth}", new Vector4(1f, 0.85f, 0.5f, 1f));
        }

        /// <summary>
        /// Replaces the level and everything in it. The player is placed on the start cell facing
        /// north before SpawnEntities, which keeps spawns away from that cell. The level is saved
        /// at the end, so quitting right after arrival resumes here.
        /// </summary>
        private void BuildLevel()
        {
            _level = new Level(32, 32, _depth, _rng);
            _levelBanner = 2.8f;
            _seen = new bool[_level.W, _level.H];
            _enemies.Clear();
            _items.Clear();
            _px = _level.Start.x; _py = _level.Start.y; _dir = 0;
            _rcx = _px + 0.5f; _rcz = _py + 0.5f; _ryaw = _targetYaw = 0f;
            _anim = false; _pendingDescend = false;
            _visibleWalls.Clear();
            for (int x = 0; x < _level.W; x++)
                for (int y = 0; y < _level.H; y++)
                    if (_level.IsWall(x, y) && TouchesOpen(x, y)) _visibleWalls.Add((x, y));
            SpawnEntities();
            MarkSeen();
            // Music is regenerated for every depth.
            StartMusic();
            SaveGame();
        }

        // ------------------------------------------------------------------
        // render
        // ------------------------------------------------------------------
        protected override void OnRenderFrame(FrameEventArgs args)
        {
            // Draws the 3D scene whenever a level exists, including behind the menu and create
            // overlays, then exactly one 2D layer chosen by mode.
            base.OnRenderFrame(args);
            int W = FramebufferSize.X, H = FramebufferSize.Y;
            GL.Viewport(0, 0, W, H);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            if (_level != null)
            {
                float aspect = W / (float)Math.Max(1, H);
                // The near plane is 0.03 and the far plane 60 world units, and one world unit is
                // one grid cell.
                var proj = Matrix4.CreatePerspectiveFieldOfView(MathHelper.DegreesToRadians(72f), aspect, 0.03f, 60f);

                // The eye sits at half wall height in the centre of its cell. Yaw 0 looks toward
                // -z (north) and yaw π/2 toward +x (east), matching DX and DY.
                var eye = new Vector3(_rcx, 0.5f, _rcz);
                var dir = new Vector3(MathF.Sin(_ryaw), 0f, -MathF.Cos(_ryaw));
                var view = Matrix4.LookAt(eye, eye + dir, Vector3.UnitY);

                // torch that breathes and wavers - the wall is a flame that throws warm light
                float torch = 1.0f + 0.10f * MathF.Sin(_time * 11f) + 0.06f * MathF.Sin(_time * 27f);
                // The two sines keep the flicker between about 0.84 and 1.16, and torch oil
                // multiplies it by 1.7.
                if (_torchTurns > 0) torch *= 1.7f;

                RenderWorld(view, proj, eye, torch);
                RenderSprites(view, proj, eye, torch);
            }
            if (_inMenu) RenderMenu();
            else if (_inCreate) RenderCreate();
            else RenderHud();

            // Capture reads the backbuffer after drawing and before SwapBuffers.
            if (_capture) CaptureTick();

            SwapBuffers();
        }

        // After a few settle frames (so the screen is fully drawn), dump the current backbuffer and
        // move on to the next scripted screen. The real save is already gated off for this run.
        private void CaptureTick()
        {
            if (++_capSettle < 6) return;
            _capSettle = 0;
            // Waits six frames per screen, then writes files named like 2-explore.bmp. After the
            // last name the window closes.
            string name = $"{_capShot}-{CapShots[_capShot]}.bmp";
            SaveScreenshot(Path.Combine(_capDir, name));
            _capShot++;
            if (_capShot >= CapShots.Length) { Close(); return; }
            SetupShot(_capShot);
        }

        private void SetupShot(int i)
        {
            // Indexes match CapShots: the menu, the create screen, a depth-2 corridor, and a
            // depth-6 corridor with every buff.
            switch (i)
            {
                case 0: EnterMenu(); break;
                case 1: EnterCreate(); break;
                case 2: SetupCaptureDungeon(2, false); break;
                case 3: SetupCaptureDungeon(6, true); break;
            }
        }

        // Drop the player into a small, hand-staged room so sprites, items and buffs are all visible.
        private void SetupCaptureDungeon(int depth, bool buffs)
        {
            // Overwrites the player with fixed stats and builds a fresh level without
            // SpawnEntities, then places only the enemies and items staged below.
            _inMenu = false; _inCreate = false; _dead = false; _intro = 0f;
            _name = "ELARA"; _className = "ROGUE";
            _depth = depth;
            _gold = 180; _maxHp = 30; _hp = buffs ? 24 : 21; _atkMin = 3; _atkMax = 6;
            _dodgePct = 25; _critPct = 15;
            _shield = _torchTurns = _atkTurns = _atkBonus = _regenTurns = _freeze = _haste = 0;

            RebuildDepthTextures(depth);
            _level = new Level(32, 32, depth, _rng);
            _seen = new bool[_level.W, _level.H];

            // find the open cell with the most open space ahead, so the player faces a real corridor
            int best = -1, bx = _level.Start.x, by = _level.Start.y, bd = 0;
            // Checks every walkable cell in all four directions, counting open cells ahead up to
            // 9. The strict > keeps the first cell found with the longest run.
            for (int x = 0; x < _level.W; x++)
                for (int y = 0; y < _level.H; y++)
                {
                    if (!_level.IsWalkable(x, y)) continue;
                    for (int dir = 0; dir < 4; dir++)
                    {
                        int run = 0;
                        while (run < 9 && _level.IsWalkable(x + DX[dir] * (run + 1), y + DY[dir] * (run + 1))) run++;
                        if (run > best) { best = run; bx = x; by = y; bd = dir; }
                    }
                }
            _px = bx; _py = by; _dir = bd;
            _rcx = _px + 0.5f; _rcz = _py + 0.5f; _ryaw = _targetYaw = _dir * MathF.PI / 2f;
            _anim = false; _pendingDescend = false;

            _visibleWalls.Clear();
            for (int x = 0; x < _level.W; x++)
                for (int y = 0; y < _level.H; y++)
                    if (_level.IsWall(x, y) && TouchesOpen(x, y)) _visibleWalls.Add((x, y));

            _enemies.Clear();
            _items.Clear();
            void Foe(int ahead, int side, EnemyKind kind, string name, int hp, int dmg)
            {
                // ahead counts along the facing, and side along the direction one turn clockwise
                // (to the right). A target cell that is not walkable is skipped, so a staged enemy
                // or item can be absent.
                int tx = _px + DX[_dir] * ahead + DX[(_dir + 1) % 4] * side;
                int ty = _py + DY[_dir] * ahead + DY[(_dir + 1) % 4] * side;
                if (_level.IsWalkable(tx, ty))
                    _enemies.Add(new Enemy { X = tx, Y = ty, Rx = tx, Ry = ty, Kind = kind, Name = name, Hp = hp, MaxHp = hp, Dmg = dmg, MoveEvery = 1 });
            }
            void Loot(int ahead, int side, ItemKind kind, int val)
            {
                int tx = _px + DX[_dir] * ahead + DX[(_dir + 1) % 4] * side;
                int ty = _py + DY[_dir] * ahead + DY[(_dir + 1) % 4] * side;
                if (_level.IsWalkable(tx, ty)) _items.Add(new Item { X = tx, Y = ty, Kind = kind, Value = val });
            }

            if (!buffs)
            {
                // explore shot: a wounded rat ahead, a coin and a potion in the corridor
                Foe(3, 0, EnemyKind.Rat, "RAT", 7, 2);
                Loot(2, 0, ItemKind.Gold, 20);
                Loot(1, 0, ItemKind.Potion, 10);
            }
            else
            {
                // full-HP fight shot: a skeleton and a slime ahead, every buff active
                Foe(4, 0, EnemyKind.Skeleton, "SKELETON", 22, 6);
                Foe(3, 0, EnemyKind.Slime, "SLIME", 18, 5);
                Loot(2, 0, ItemKind.Shield, 5);
                Loot(1, 0, ItemKind.Gem, 90);
                _shield = 3; _torchTurns = 50; _regenTurns = 15; _atkBonus = 3; _atkTurns = 30;
            }

            MarkSeen();
            Log(buffs ? "THE AIR TURNS COLD..." : "SOMETHING SKITTERS AHEAD", new Vector4(1f, 0.85f, 0.5f, 1f));
        }

        // Read the backbuffer back and write it as a 24-bit BMP (no image-library dependency - GL
        // returns rows bottom-up and BMP is bottom-up too, so no flip is needed).
        private void SaveScreenshot(string path)
        {
            // Reads RGBA with byte packing, so rows are exactly w * 4 bytes. It then writes a
            // 54-byte header (14 file + 40 info) and BGR rows, each padded to a multiple of 4
            // bytes.
            int w = FramebufferSize.X, h = FramebufferSize.Y;
            var px = new byte[w * h * 4];
            GL.PixelStore(PixelStoreParameter.PackAlignment, 1);
            GL.ReadPixels(0, 0, w, h, PixelFormat.Rgba, PixelType.UnsignedByte, px);

            // For w = 1366 a row is 4098 bytes, so each row gets 2 bytes of padding.
            int pad = (4 - (w * 3 % 4)) % 4;
            int imgSize = (w * 3 + pad) * h;
            using var fs = new FileStream(path, FileMode.Create);
            using var bw = new BinaryWriter(fs);
            bw.Write((byte)'B'); bw.Write((byte)'M');
            bw.Write(54 + imgSize);
            bw.Write(0);            // reserved
            bw.Write(54);           // pixel data offset
            bw.Write(40);           // DIB header size
            bw.Write(w);
            bw.Write(h);
            bw.Write((short)1);     // colour planes
            bw.Write((short)24);    // bits per pixel
            bw.Write(0);            // no compression
            bw.Write(imgSize);
            bw.Write(2835); bw.Write(2835);   // ~72 dpi
            bw.Write(0); bw.Write(0);         // palette colours
            var padding = new byte[pad];
            for (int y = 0; y < h; y++)
            {
                int s = y * w * 4;
                for (int x = 0; x < w; x++)
                {
                    int p = s + x * 4;
                    // Alpha is dropped, and BMP stores blue first.
                    bw.Write(px[p + 2]); bw.Write(px[p + 1]); bw.Write(px[p]);  // BGR
                }
                if (pad > 0) bw.Write(padding);
            }
        }

        private void RenderWorld(Matrix4 view, Matrix4 proj, Vector3 eye, float torch)
        {
            // All world geometry shares one shader. Grid cell (x, y) is drawn at world (x, 0, y),
            // so the grid's y axis is world z. Albedo goes to texture unit 0 and normals to unit
            // 1, matching the uTex and uNormal sampler values.
            _world.Use();
            _world.Set("uView", view);
            _world.Set("uProj", proj);
            _world.Set("uLightPos", eye);
            _world.Set("uTorch", torch);
            _world.Set("uTex", 0);
            _world.Set("uNormal", 1);
            _world.Set("uBump", 1f);

            // walls (only those touching open cells)
            _wallTex.Bind(TextureUnit.Texture0);
            _wallNrm.Bind(TextureUnit.Texture1);
            foreach (var (x, y) in _visibleWalls)
            {
                // Each wall is a separate draw call whose model is only a translation.
                _world.Set("uModel", Matrix4.CreateTranslation(x, 0f, y));
                _cube.Draw();
            }

            // floor tiles + exit tile + ceiling
            _floorNrm.Bind(TextureUnit.Texture1);
            for (int x = 0; x < _level.W; x++)
                for (int y = 0; y < _level.H; y++)
                {
                    var t = _level.At(x, y);
                    if (t == Tile.Wall) continue;
                    // The exit tile uses the flat normal map, so it shows no bump.
                    if (t == Tile.Exit)
                    {
                        _exitTex.Bind(TextureUnit.Texture0);
                        _flatNrm.Bind(TextureUnit.Texture1);
                    }
                    else
                    {
                        _floorTex.Bind(TextureUnit.Texture0);
                        _floorNrm.Bind(TextureUnit.Texture1);
                    }
                    _world.Set("uModel", Matrix4.CreateTranslation(x, 0f, y));
                    _floor.Draw();
                }
            _ceilTex.Bind(TextureUnit.Texture0);
            _ceilNrm.Bind(TextureUnit.Texture1);
            // Ceiling tiles sit at height 1, over walkable cells only.
            for (int x = 0; x < _level.W; x++)
                for (int y = 0; y < _level.H; y++)
                {
                    if (!_level.IsWalkable(x, y)) continue;
                    _world.Set("uModel", Matrix4.CreateTranslation(x, 1f, y));
                    _ceil.Draw();
                }
        }

        private void RenderSprites(Matrix4 view, Matrix4 proj, Vector3 eye, float torch)
        {
            // Every sprite is a billboard quad turned about Y to face the eye. Items are drawn
            // first, then enemies.
            _sprite.Use();
            _sprite.Set("uView", view);
            _sprite.Set("uProj", proj);
            _sprite.Set("uLightPos", eye);
            _sprite.Set("uTorch", torch);
            _sprite.Set("uTex", 0);

            foreach (var it in _items)
            {
                // Items float at 0.12 with a 0.05 bob whose phase depends on the cell, so
                // neighbouring items do not move in step.
                float bob = 0.12f + MathF.Sin(_time * 3f + it.X * 1.3f + it.Y) * 0.05f;
                // Scale, then rotation, then translation, composed in OpenTK's row-vector order.
                var model = Matrix4.CreateScale(0.5f)
                          * BillboardRot(it.X + 0.5f, it.Y + 0.5f, eye)
                          * Matrix4.CreateTranslation(it.X + 0.5f, bob, it.Y + 0.5f);
                _sprite.Set("uModel", model);
                _sprite.Set("uTint", new Vector3(1f, 1f, 1f));
                _itemTex[it.Kind].Bind(TextureUnit.Texture0);
                _bill.Draw();
            }

            foreach (var e in _enemies)
            {
                // Enemies are drawn at their smoothed render position, not the grid cell, so they
                // glide between cells.
                float cx = e.Rx + 0.5f, cz = e.Ry + 0.5f;
                var model = BillboardRot(cx, cz, eye)
                          * Matrix4.CreateTranslation(cx, 0f, cz);
                _sprite.Set("uModel", model);
                // A fresh hit tints the sprite red while Flash decays from 0.3 to zero in about
                // 0.075 s.
                Vector3 tint = e.Flash > 0 ? new Vector3(1.8f, 0.7f, 0.7f) : new Vector3(1f, 1f, 1f);
                _sprite.Set("uTint", tint);
                _enemyTex[e.Kind].Bind(TextureUnit.Texture0);
                _bill.Draw();
            }
        }

        /// <summary>
        /// Angle from the sprite to the eye in the xz-plane; rotating the quad by it keeps its face
        /// toward the camera whatever the camera's yaw.
        /// </summary>
        private Matrix4 BillboardRot(float sx, float sz, Vector3 eye)
            => Matrix4.CreateRotationY(MathF.Atan2(eye.X - sx, eye.Z - sz));

        // 3D main menu - the torchlit dungeon drifts behind, dimmed.
        private void RenderMenu()
        {
            int W = FramebufferSize.X, H = FramebufferSize.Y;
            float ui = H / 720f;
            _hud.Begin(W, H);

            // Darkens the live dungeon behind at 72% opacity, or fills the screen when no level
            // exists.
            float over = _level != null ? 0.72f : 1f;
            _hud.Quad(0, 0, W, H, new Vector4(0.03f, 0.03f, 0.05f, over));

            var gold = new Vector4(1f, 0.82f, 0.45f, 1f);
            var mute = new Vector4(0.7f, 0.72f, 0.8f, 1f);
            _hud.TextCentered("TORCHLIGHT DEPTHS", W / 2f, H * 0.20f, 5.2f * ui, gold);
            _hud.TextCentered("A CLAUDE DUNGEON CRAWLER", W / 2f, H * 0.20f + 64f * ui, 1.6f * ui, mute);

            // hover first so the highlight matches the click
            var (mx, my) = MouseFb();
            // This runs every frame, so a resting pointer keeps pulling the selection back to the
            // button under it, even after arrow keys move it.
            var buttons = MenuButtons();
            for (int i = 0; i < buttons.Count; i++)
            {
                var b = buttons[i];
                if (mx >= b.x && mx <= b.x + b.w && my >= b.y && my <= b.y + b.h) { _menuSel = i; break; }
            }

            for (int i = 0; i < buttons.Count; i++)
            {
                var b = buttons[i];
                bool hot = i == _menuSel;
                _hud.Quad(b.x, b.y, b.w, b.h, hot ? new Vector4(0.48f, 0.30f, 0.11f, 0.95f) : new Vector4(0.12f, 0.12f, 0.16f, 0.9f));
                var edge = hot ? gold : new Vector4(0.35f, 0.35f, 0.42f, 1f);
                // Each border is four 3 px strips at the reference height.
                float t = 3f * ui;
                _hud.Quad(b.x, b.y, b.w, t, edge);
                _hud.Quad(b.x, b.y + b.h - t, b.w, t, edge);
                _hud.Quad(b.x, b.y, t, b.h, edge);
                _hud.Quad(b.x + b.w - t, b.y, t, b.h, edge);

                var fg = hot ? new Vector4(1f, 0.96f, 0.86f, 1f) : new Vector4(0.85f, 0.85f, 0.9f, 1f);
                _hud.TextCentered(b.label, b.x + b.w / 2f, b.y + b.h / 2f - 9f * ui, 2.2f * ui, fg);
            }

            _hud.TextCentered("ARROWS + ENTER   OR   MOUSE CLICK        M  MUSIC", W / 2f, H * 0.90f, 1.5f * ui, mute);
            _hud.End();
        }

        // Character-creation overlay: name entry + a four-attribute point buy.
        private void RenderCreate()
        {
            int W = FramebufferSize.X, H = FramebufferSize.Y;
            float ui = H / 720f;
            _hud.Begin(W, H);

            // An 80% dark overlay over the dungeon, or opaque when no level exists.
            float over = _level != null ? 0.80f : 1f;
            _hud.Quad(0, 0, W, H, new Vector4(0.03f, 0.03f, 0.05f, over));

            var gold = new Vector4(1f, 0.82f, 0.45f, 1f);
            var mute = new Vector4(0.68f, 0.70f, 0.80f, 1f);
            var bright = new Vector4(0.96f, 0.96f, 1f, 1f);

            _hud.TextCentered("CREATE YOUR HERO", W / 2f, H * 0.09f, 4f * ui, gold);

            // name field
            float fw = 560f * ui, fh = 58f * ui;
            float fx = W / 2f - fw / 2f, fy = H * 0.20f;
            _hud.TextCentered("NAME", W / 2f, fy - 30f * ui, 1.6f * ui, mute);
            _hud.Quad(fx, fy, fw, fh, new Vector4(0.10f, 0.10f, 0.14f, 0.95f));
            Border(fx, fy, fw, fh, 3f * ui, gold);
            float ts = 2.6f * ui;
            float tx = fx + 18f * ui;
            // Centres the name vertically, assuming text is 8 units tall at scale ts.
            float ty = fy + (fh - 8f * ts) / 2f;
            _hud.Text(_name, tx, ty, ts, bright);
            // The text cursor is on for half a second and off for half a second.
            if ((int)(_time * 2f) % 2 == 0)
                _hud.Quad(tx + _hud.TextWidth(_name, ts) + 2f * ui, fy + fh * 0.22f, 3f * ui, fh * 0.56f, bright);

            // derived stats preview from the current builds + points left
            var d = Derive(_str, _dex, _vit, _luk);
            int left = PointsLeft();
            var (mx, my) = MouseFb();

            float headY = H * 0.30f;
            _hud.TextCentered($"POINTS LEFT  {left}", W / 2f, headY, 1.7f * ui, left > 0 ? new Vector4(0.5f, 1f, 0.6f, 1f) : mute);

            string[] labels = { "STRENGTH", "DEXTERITY", "VITALITY", "LUCK" };
            string[] previews = { $"ATK {d.atkMin}-{d.atkMax}", $"DODGE {d.dodge}%", $"HP {d.hp}", $"CRIT {d.crit}%" };
            var body = new Vector4(0.96f, 0.96f, 1f, 1f);
            for (int i = 0; i < 4; i++)
            {
                var row = AttrRow(i);
                bool sel = i == _createSel;
                if (sel) _hud.Quad(row.lx - 12f * ui, row.y - 6f * ui, 620f * ui, 40f * ui, new Vector4(0.20f, 0.16f, 0.08f, 0.7f));
                _hud.Text(labels[i], row.lx, row.y, 1.9f * ui, sel ? gold : mute);
                _hud.Text(GetAttr(i).ToString(), row.num, row.y, 1.9f * ui, body);
                _hud.Text(previews[i], row.rx, row.y, 1.6f * ui, mute);

                float by = row.y - 3f * ui;
                bool hM = mx >= row.hMinus && mx <= row.hMinus + row.bw && my >= by && my <= by + row.bh;
                bool hP = mx >= row.hPlus && mx <= row.hPlus + row.bw && my >= by && my <= by + row.bh;
                // Steppers are drawn disabled under the same conditions that make IncAttr or
                // DecAttr refuse.
                bool canM = GetAttr(i) > PbMin;
                bool canP = left > 0 && GetAttr(i) < PbMax;
                DrawStepper(row.hMinus, by, row.bw, row.bh, "-", hM, canM, ui, gold, body);
                DrawStepper(row.hPlus, by, row.bw, row.bh, "+", hP, canP, ui, gold, body);
            }

            _hud.TextCentered("CLASS  " + d.cls.ToString().ToUpperInvariant(), W / 2f, H * 0.71f, 2.2f * ui, gold);

            // buttons (+ / - on the attribute rows are handled separately)
            foreach (var b in CreateButtons())
            {
                bool hot = mx >= b.x && mx <= b.x + b.w && my >= b.y && my <= b.y + b.h;
                _hud.Quad(b.x, b.y, b.w, b.h, hot ? new Vector4(0.48f, 0.30f, 0.11f, 0.95f) : new Vector4(0.12f, 0.12f, 0.16f, 0.9f));
                Border(b.x, b.y, b.w, b.h, 3f * ui, hot ? gold : new Vector4(0.35f, 0.35f, 0.42f, 1f));
                _hud.TextCentered(b.label, b.x + b.w / 2f, b.y + b.h / 2f - 8f * ui, 2f * ui, hot ? new Vector4(1f, 0.96f, 0.86f, 1f) : bright);
            }

            _hud.TextCentered("TYPE NAME   ARROWS ADJUST   TAB REROLL   ENTER BEGIN   ESC BACK", W / 2f, H * 0.90f, 1.35f * ui, mute);
            _hud.End();
        }

        private void Border(float x, float y, float w, float h, float t, Vector4 c)
        {
            // Four strips of thickness t along the inside edges of the box.
            _hud.Quad(x, y, w, t, c);
            _hud.Quad(x, y + h - t, w, t, c);
            _hud.Quad(x, y, t, h, c);
            _hud.Quad(x + w - t, y, t, h, c);
        }

        private void DrawStepper(float x, float y, float w, float h, string sym, bool hover, bool enabled, float ui, Vector4 gold, Vector4 white)
        {
            // Disabled takes precedence over hover, so a hovered but unusable button stays dark.
            var bg = !enabled ? new Vector4(0.08f, 0.08f, 0.10f, 0.7f)
                   : hover ? new Vector4(0.48f, 0.30f, 0.11f, 0.95f)
                   : new Vector4(0.16f, 0.16f, 0.20f, 0.95f);
            _hud.Quad(x, y, w, h, bg);
            Border(x, y, w, h, 2f * ui, enabled ? (hover ? gold : new Vector4(0.40f, 0.40f, 0.48f, 1f)) : new Vector4(0.25f, 0.25f, 0.30f, 1f));
            var fg = enabled ? white : new Vector4(0.40f, 0.40f, 0.45f, 1f);
            _hud.TextCentered(sym, x + w / 2f, y + h / 2f - 7f * ui, 1.8f * ui, fg);
        }

        private void RenderHud()
        {
            int W = FramebufferSize.X, H = FramebufferSize.Y;
            float ui = H / 720f;
            _hud.Begin(W, H);

            // red damage flash from screen edges
            if (_screenFlash > 0) _hud.Quad(0, 0, W, H, new Vector4(0.8f, 0.05f, 0.05f, _screenFlash * 0.5f));
            // descend flash
            if (_descendFlash > 0) _hud.Quad(0, 0, W, H, new Vector4(1f, 0.85f, 0.4f, _descendFlash * 0.4f));

            // top-left status
            _hud.Text($"{_name} THE {_className}", 24 * ui, 18 * ui, 2f * ui, new Vector4(1f, 0.82f, 0.45f, 1f));
            _hud.Text($"DODGE {_dodgePct}%  CRIT {_critPct}%", 24 * ui, 46 * ui, 1.4f * ui, new Vector4(0.7f, 0.72f, 0.8f, 1f));

            // bottom-left HP bar + status
            float barW = 320f * ui, barH = 26f * ui;
            float barX = 24 * ui, barY = H - 54 * ui;
            _hud.Quad(barX - 3 * ui, barY - 3 * ui, barW + 6 * ui, barH + 6 * ui, new Vector4(0f, 0f, 0f, 0.6f));
            _hud.Quad(barX, barY, barW, barH, new Vector4(0.25f, 0.05f, 0.06f, 0.9f));
            // Guards against a zero max HP and clamps the fraction to 0..1. Colours switch at 50%
            // and 25%, so 7/24, about 29%, shows yellow.
            float frac = _maxHp > 0 ? Math.Clamp(_hp / (float)_maxHp, 0f, 1f) : 0f;
            var hpCol = frac > 0.5f ? new Vector4(0.3f, 0.85f, 0.35f, 1f) : frac > 0.25f ? new Vector4(0.95f, 0.75f, 0.2f, 1f) : new Vector4(0.95f, 0.25f, 0.2f, 1f);
            _hud.Quad(barX, barY, barW * frac, barH, hpCol);
            _hud.Text($"HP {_hp}/{_maxHp}", barX + 8 * ui, barY + 6 * ui, 1.7f * ui, new Vector4(1, 1, 1, 1));

            _hud.Text($"DEPTH {_depth}", barX, barY - 30 * ui, 2f * ui, new Vector4(0.8f, 0.85f, 1f, 1f));
            _hud.Text($"GOLD {_gold}", barX + 200 * ui, barY - 30 * ui, 2f * ui, new Vector4(1f, 0.9f, 0.4f, 1f));
            var atkCol = _atkBonus > 0 ? new Vector4(0.7f, 1f, 0.8f, 1f) : new Vector4(0.9f, 0.9f, 0.9f, 1f);
            // Shows the effective range including the whetstone bonus, tinted green while the
            // bonus lasts.
            _hud.Text($"ATK {_atkMin + _atkBonus}-{_atkMax + _atkBonus}", barX + 400 * ui, barY - 30 * ui, 2f * ui, atkCol);
            string buffs = "";
            if (_shield > 0) buffs += $"SHIELD {_shield}   ";
            if (_torchTurns > 0) buffs += $"LIGHT {_torchTurns}   ";
            if (_regenTurns > 0) buffs += $"REGEN {_regenTurns}   ";
            if (_freeze > 0) buffs += $"FREEZE {_freeze}   ";
            if (_haste > 0) buffs += $"HASTE {_haste}   ";
            if (buffs.Length > 0) _hud.Text(buffs, 24 * ui, 72 * ui, 1.4f * ui, new Vector4(0.7f, 0.85f, 1f, 1f));

            // message log (bottom, above HP)
            float logY = barY - 70 * ui;
            // Shows up to the five newest messages, newest at the bottom, stacking upward.
            for (int i = _log.Count - 1; i >= 0 && i >= _log.Count - 5; i--)
            {
                var m = _log[i];
                // Opaque for the first 1.67 s, then fading to zero at 5 s, the age at which
                // OnUpdateFrame removes the message.
                float a = Math.Clamp(1.5f - m.Age * 0.3f, 0f, 1f);
                var c = m.Color; c.W = a;
                _hud.Text(m.Text, barX, logY, 1.6f * ui, c);
                logY -= 24 * ui;
            }

            DrawMinimap(W, H, ui);
            DrawCrosshair(W, H, ui);

            // Hidden on the death screen; alpha follows the remaining time, so the banner fades
            // over its last second.
            if (_levelBanner > 0f && !_dead)
            {
                float a = Math.Clamp(_levelBanner, 0f, 1f);
                var shadow = new Vector4(0f, 0f, 0f, a * 0.6f);
                var title = new Vector4(1f, 0.85f, 0.5f, a);
                float cy = H * 0.42f, bs = 5f * ui;
                string bt = $"ENTERING DEPTH {_depth}";
                _hud.TextCentered(bt, W / 2f + 3f * ui, cy + 3f * ui, bs, shadow);
                _hud.TextCentered(bt, W / 2f, cy, bs, title);
            }
            if (_intro > 0f)
            {
                float a = Math.Clamp(_intro, 0f, 1f);
                _hud.TextCentered("WASD MOVE   A/D TURN   Q/E STRAFE   SPACE ATTACK   M MUSIC   F11 WINDOW",
                    W / 2f, 40f * ui, 1.7f * ui, new Vector4(1f, 1f, 1f, a * 0.9f));
            }
            if (!_audio.MusicOn)
                _hud.Text("MUSIC OFF", 24 * ui, H - 84 * ui, 1.4f * ui, new Vector4(0.6f, 0.62f, 0.7f, 0.9f));

            if (_dead)
            {
                _hud.Quad(0, 0, W, H, new Vector4(0.05f, 0f, 0f, 0.6f));
                _hud.TextCentered($"{_name} HAS FALLEN", W / 2f, H / 2f - 80 * ui, 5f * ui, new Vector4(0.95f, 0.2f, 0.2f, 1f));
                _hud.TextCentered($"REACHED DEPTH {_depth}   GOLD {_gold}", W / 2f, H / 2f - 10 * ui, 2.2f * ui, new Vector4(1f, 0.9f, 0.6f, 1f));
                // The revive prompt appears only when gold covers ReviveCost, the same check
                // OnKeyDown makes for C.
                int cost = ReviveCost();
                if (_gold >= cost)
                    _hud.TextCentered($"PRESS C TO REVIVE  ({cost} GOLD)", W / 2f, H / 2f + 44 * ui, 2.2f * ui, new Vector4(0.5f, 1f, 0.6f, 1f));
                else
                    _hud.TextCentered($"REVIVE NEEDS {cost} GOLD - NOT ENOUGH", W / 2f, H / 2f + 44 * ui, 1.8f * ui, new Vector4(0.7f, 0.5f, 0.5f, 1f));
                _hud.TextCentered("PRESS ENTER TO ROLL A NEW HERO", W / 2f, H / 2f + 88 * ui, 1.9f * ui, new Vector4(0.85f, 0.85f, 0.9f, 1f));
            }

            _hud.End();
        }

        private void DrawMinimap(int W, int H, float ui)
        {
            // Top-right map with 5 px cells at the reference height. Only ever-seen cells are
            // drawn, and enemies and items appear on any seen cell, however far away. The player
            // square is drawn last and 1 px larger on each side, so it stays visible over the
            // other marks.
            float cell = 5f * ui;
            float mw = _level.W * cell, mh = _level.H * cell;
            float ox = W - mw - 18 * ui, oy = 18 * ui;
            _hud.Quad(ox - 4 * ui, oy - 4 * ui, mw + 8 * ui, mh + 8 * ui, new Vector4(0, 0, 0, 0.55f));

            for (int x = 0; x < _level.W; x++)
                for (int y = 0; y < _level.H; y++)
                {
                    if (!_seen[x, y]) continue;
                    var t = _level.At(x, y);
                    Vector4 c = t == Tile.Wall ? new Vector4(0.28f, 0.28f, 0.34f, 1f)
                        : t == Tile.Exit ? new Vector4(0.3f, 0.9f, 1f, 1f)
                        : new Vector4(0.5f, 0.45f, 0.4f, 1f);
                    _hud.Quad(ox + x * cell, oy + y * cell, cell, cell, c);
                }
            foreach (var e in _enemies)
                if (_seen[e.X, e.Y]) _hud.Quad(ox + e.X * cell, oy + e.Y * cell, cell, cell, new Vector4(1f, 0.3f, 0.3f, 1f));
            foreach (var it in _items)
                if (_seen[it.X, it.Y]) _hud.Quad(ox + it.X * cell + 1, oy + it.Y * cell + 1, cell - 2, cell - 2, new Vector4(1f, 0.9f, 0.3f, 1f));
            // player
            _hud.Quad(ox + _px * cell - 1 * ui, oy + _py * cell - 1 * ui, cell + 2 * ui, cell + 2 * ui, new Vector4(1, 1, 1, 1));
        }

        private void DrawCrosshair(int W, int H, float ui)
        {
            // Two translucent bars crossing at the screen centre.
            float cx = W / 2f, cy = H / 2f;
            float len = 8 * ui, th = 2 * ui;
            var c = new Vector4(1f, 1f, 1f, 0.35f);
            _hud.Quad(cx - len, cy - th / 2, len * 2, th, c);
            _hud.Quad(cx - th / 2, cy - len, th, len * 2, c);
        }

        private void MarkSeen()
        {
            // Reveals a disc of radius 5 around the player: offset (3, 4) counts since 9 + 16 =
            // 25, while (4, 4) does not. Walls do not block it. The unsigned casts reject negative
            // coordinates in the same comparison as the upper bound.
            for (int dx = -5; dx <= 5; dx++)
                for (int dy = -5; dy <= 5; dy++)
                {
                    int x = _px + dx, y = _py + dy;
                    if ((uint)x >= (uint)_level.W || (uint)y >= (uint)_level.H) continue;
                    if (dx * dx + dy * dy > 25) continue;
                    _seen[x, y] = true;
                }
        }

        private Enemy? EnemyAt(int x, int y)
        {
            // Linear scan that returns the first enemy on the cell, or null.
            foreach (var e in _enemies) if (e.X == x && e.Y == y) return e;
            return null;
        }

        private Item? ItemAt(int x, int y)
        {
            foreach (var it in _items) if (it.X == x && it.Y == y) return it;
            return null;
        }

        private void Log(string s, Vector4 c)
        {
            // Once more than 12 entries are stored, the oldest is dropped.
            _log.Add(new Msg { Text = s, Color = c, Age = 0f });
            if (_log.Count > 12) _log.RemoveAt(0);
        }

        private void Shuffle<T>(IList<T> l)
        {
            // Fisher-Yates shuffle driven by the shared seeded RNG, so it follows the same
            // reproducible sequence.
            for (int i = l.Count - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                (l[i], l[j]) = (l[j], l[i]);
            }
        }

        /// <summary>
        /// Grid distance used for awareness, adjacency, spawn spacing and blast radius; (2, 3) to
        /// (5, 1) is 3 + 2 = 5.
        /// </summary>
        private static int Manhattan(int ax, int ay, int bx, int by) => Math.Abs(ax - bx) + Math.Abs(ay - by);
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;
        /// <summary>
        /// Smoothstep 3t² - 2t³, with zero slope at both ends and 0.5 at t = 0.5.
        /// </summary>
        private static float Smooth(float t) => t * t * (3f - 2f * t);
        /// <summary>
        /// Moves v toward target by at most step without passing it.
        /// </summary>
        private static float Approach(float v, float target, float step)
        {
            if (v < target) return Math.Min(target, v + step);
            if (v > target) return Math.Max(target, v - step);
            return v;
        }

        protected override void OnUnload()
        {
            // SaveGame runs before any resource is disposed. It guards against the menu, the create
            // screen and the death screen on its own.
            SaveGame();   // final autosave before shutting down
            // The ?. skips any resource that was never created.
            _world?.Dispose(); _sprite?.Dispose();
            _cube?.Dispose(); _floor?.Dispose(); _ceil?.Dispose(); _bill?.Dispose();
            _wallTex?.Dispose(); _floorTex?.Dispose(); _ceilTex?.Dispose(); _exitTex?.Dispose();
            _wallNrm?.Dispose(); _floorNrm?.Dispose(); _ceilNrm?.Dispose(); _flatNrm?.Dispose();
            _audio?.Dispose();
            base.OnUnload();
        }

        // direction helpers: 0=N(-z),1=E(+x),2=S(+z),3=W(-x)
        private static readonly int[] DX = { 0, 1, 0, -1 };
        private static readonly int[] DY = { -1, 0, 1, 0 };
    }
}
