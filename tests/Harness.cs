// The game as the example hosts it, for the tests: a fixed seed, a temporary save folder, and ways to
// read CameraMoves' own state and to walk the hero.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Tests use one Harness each and dispose it. The assembly attribute above runs them one at a time
/// because Start and Dispose change static state: Host, Application.persistentDataPath and Random's
/// seed.
/// </summary>
public class Harness : IDisposable
{
    /// <summary>
    /// Private fields are reached too, so Get, Set and Call work on CameraMoves' internals by name.
    /// A misspelt name gives a null FieldInfo and then a NullReferenceException.
    /// </summary>
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public readonly string Data;
    public Player Player;
    public readonly List<string> Log = new List<string>();
    public string Screen;

    public Harness(int seed = 1, string data = null)
    {
        // When no folder is given, each Harness gets its own new temp folder. Dispose deletes Data
        // recursively either way, a folder passed in included.
        Data = data ?? Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Data);
        Application.logMessageReceived += OnLog;
        Start(seed);
    }

    void OnLog(string condition, string stackTrace, LogType type)
    {
        Log.Add(condition);
    }

    // A new run of the program over the same save folder.
    public void Start(int seed = 1)
    {
        // Seeding here makes runs with the same seed draw the same random sequence, while the save
        // folder carries over, so calling Start again restarts the program over an existing save.
        Host.Reset();
        Host.Log = null;
        UnityEngine.Random.InitState(seed);
        Application.persistentDataPath = Data;
        Player = new Player(GameScene.Build());
        Screen = Player.Begin();
    }

    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        Host.Reset();
        Directory.Delete(Data, true);
    }

    public string Run(params string[] commands)
    {
        // Screen keeps only the output of the last command.
        foreach (string c in commands) Screen = Player.Run(c);
        return Screen;
    }

    public CameraMoves Game { get { return Player.Scene.Game; } }
    public InvEquipment Equipment { get { return Player.Scene.Equipment; } }
    public string SaveFile { get { return Path.Combine(Data, "MySavedGame.game"); } }

    public static object Get(object o, string field) { return o.GetType().GetField(field, All).GetValue(o); }
    public static void Set(object o, string field, object value) { o.GetType().GetField(field, All).SetValue(o, value); }
    public object Get(string field) { return Get(Game, field); }
    /// <summary>
    /// Picks the first method GetMethods returns with that name and argument count, so overloads
    /// with the same count are not told apart by argument type.
    /// </summary>
    public object Call(string method, params object[] args) { return typeof(CameraMoves).GetMethods(All).First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(Game, args); }

    public object Saves { get { return Get("saves"); } }
    public object Hero { get { return Get("hero"); } }
    public int Save(string field) { return Convert.ToInt32(Get(Saves, field)); }
    public int HeroInt(string field) { return Convert.ToInt32(Get(Hero, field)); }

    /// <summary>
    /// Only the first screen line counts. A space-separated token matches when it equals the
    /// message or is the message followed by '[', so "Start" matches "Start[2]" but not
    /// "StartButton".
    /// </summary>
    public bool Visible(string message) { return Screen.Split('\n')[0].Split(' ').Any(b => b == message || b.StartsWith(message + "[")); }

    // Starts the level the save is at, its tutorial panel closed.
    public void Play(int level, bool fast = true)
    {
        // level_start is set only past level 4, and those levels are entered through the equipment
        // panel's reset button instead of the tutorial close.
        Set(Saves, "level", level);
        if (level > 4) Set(Saves, "level_start", level);
        Set(Saves, "fast_game", fast);
        if (level <= 4) Run("click StartButtonMainMenu", "click CloseTutorial");
        else Run("click StartButtonMainMenu", "click OpenEquipPannelButton", "click ResetLevel");
    }

    /// <summary>
    /// table is a jagged array indexed [x][y]. Height reads only the first column, so it assumes
    /// all columns have that length.
    /// </summary>
    public string Tile(int x, int y) { return Get(((object[])((Array)Get("table")).GetValue(x)).GetValue(y), "contentType").ToString(); }
    public void SetTile(int x, int y, string content) { Set(((object[])((Array)Get("table")).GetValue(x)).GetValue(y), "contentType", Reflect.Enum("CameraMoves+GameTile+TileContentType", content)); }
    public int Width { get { return ((Array)Get("table")).Length; } }
    public int Height { get { return ((Array)((Array)Get("table")).GetValue(0)).Length; } }
    public (int x, int y) HeroAt { get { return (HeroInt("tile_x"), HeroInt("tile_y")); } }

    public IEnumerable<(int x, int y)> Neighbours(int x, int y)
    {
        // All eight surrounding offsets are tried; walk_path alone decides which steps count, with
        // no check here of what the target tile holds.
        for (int i = -1; i <= 1; i++)
            for (int j = -1; j <= 1; j++)
                if ((i != 0 || j != 0) && (bool)Call("walk_path", x, y, i, j)) yield return (x + i, y + j);
    }

    // Walks the hero over free tiles until it stands next to a tile holding that content; returns that tile.
    public (int x, int y) WalkNextTo(string content)
    {
        // Breadth-first search from the hero. from maps each reached tile to the tile it was
        // reached from, and the hero's tile maps to itself.
        Dictionary<(int, int), (int, int)> from = new Dictionary<(int, int), (int, int)>();
        Queue<(int x, int y)> open = new Queue<(int x, int y)>();
        open.Enqueue(HeroAt);
        from[HeroAt] = HeroAt;
        while (open.Count > 0)
        {
            (int x, int y) at = open.Dequeue();
            foreach ((int x, int y) n in Neighbours(at.x, at.y))
            {
                // The content test comes before the visited and Free checks, so a target tile is
                // found even when it is not free. The hero stops on the free tile beside it.
                if (Tile(n.x, n.y) == content)
                {
                    List<(int x, int y)> path = new List<(int x, int y)>();
                    // Rebuilds the route backwards from at, stopping at the hero's tile, so the
                    // hero's own tile is never tapped and a target already adjacent gives no taps.
                    for ((int x, int y) p = at; p != HeroAt; p = from[p]) path.Insert(0, p);
                    foreach ((int x, int y) step in path) Run("tap " + step.x + " " + step.y);
                    return n;
                }
                if (!from.ContainsKey(n) && Tile(n.x, n.y) == "Free")
                {
                    from[n] = at;
                    open.Enqueue(n);
                }
            }
        }
        // Reached once every free tile reachable from the hero has been expanded without any of
        // them touching the content.
        throw new Exception("no way to " + content);
    }

    // Taps a free neighbour of the hero; returns it.
    public (int x, int y) Step()
    {
        (int x, int y) to = Neighbours(HeroAt.x, HeroAt.y).First(n => Tile(n.x, n.y) == "Free");
        // The First call above throws InvalidOperationException when the hero has no free walkable
        // neighbour.
        Run("tap " + to.x + " " + to.y);
        return to;
    }

    // The hero walks out of stamina.
    public void Die()
    {
        Set(Hero, "energy", 10);
        Step();
    }

    public string TapNextTo(string content)
    {
        (int x, int y) t = WalkNextTo(content);
        // Taps the found tile itself once the hero stands beside it.
        return Run("tap " + t.x + " " + t.y);
    }

    // Runs one of CameraMoves' coroutines to its end.
    public void RunRoutine(string method, params object[] args)
    {
        // Call only returns the method's IEnumerator. StartCoroutine on the game's own component
        // drives it, and a wait 0 command then goes through the Player.
        Game.StartCoroutine((IEnumerator)Call(method, args));
        Run("wait 0");
    }
}

public static class Reflect
{
    // An enum value of one of CameraMoves' nested types, by name.
    public static object Enum(string type, string value)
    {
        // Nested types are named with '+' after their outer type, as in CameraMoves+Chest+Type.
        // Enum.Parse throws when the type is not found or the value is not one of its members.
        return System.Enum.Parse(typeof(CameraMoves).Assembly.GetType(type), value);
    }

    // A chest reward or power-up.
    public static object Luck(string value)
    {
        return Enum("CameraMoves+Chest+Type", value);
    }
}
