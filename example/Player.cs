// The engine's part while the game runs: frames, a player's taps, swipes, pinches and clicks, and the
// screen as text, read from the objects in the scene as a renderer would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

public class Player
{
    /// <summary>
    /// Each Frame advances game time by this step, so one second of waiting is about 30 frames.
    /// </summary>
    public const float FrameSeconds = 1f / 30;
    /// <summary>
    /// Settle stops after this much game time, about 240 frames, even if a coroutine or tween is
    /// still running.
    /// </summary>
    public const float SettleSeconds = 8f;
    // The tile layout of CameraMoves.GenerateTable: odd rows shifted by half a tile.
    const float TileWidth = 2f;
    const float TileHeight = 1.7f;

    public readonly GameScene Scene;
    public readonly List<string> Notices = new List<string>();
    public readonly List<string> Hits = new List<string>();
    /// <summary>
    /// Holds the last recorded text of each label, compared by reference and kept across commands.
    /// A label is added to Notices or Hits again only when its text changes, not on every frame it
    /// stays up.
    /// </summary>
    readonly Dictionary<UILabel, string> seen = new Dictionary<UILabel, string>(ReferenceEqualityComparer.Instance);

    public Player(GameScene scene)
    {
        Scene = scene;
    }

    /// <summary>
    /// Uses two decimals in the invariant culture, so the output is the same in any locale: 0.5
    /// prints as 0.50.
    /// </summary>
    public static string F(float v)
    {
        return v.ToString("0.00", CultureInfo.InvariantCulture);
    }

    // The first frames: Start shows the main menu.
    public string Begin()
    {
        // Frames(0) runs no frame itself. The first frames come from Settle in Run, which always
        // runs at least one.
        return Run("wait 0");
    }

    public string Run(string line)
    {
        Notices.Clear();
        Hits.Clear();
        // Empty entries are dropped, so extra spaces do not shift the arguments. A blank line
        // gives no words, and Do returns null.
        string said = Do(line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        // Records texts the command itself set before Settle's first frame can replace them.
        Watch();
        Settle();
        return (said == null ? string.Empty : said + "\n") + Screen();
    }

    public void Frame()
    {
        Host.Frame(FrameSeconds);
        Watch();
    }

    void Frames(float seconds)
    {
        // Counts game time in FrameSeconds steps. wait 1 runs about 30 frames and wait 0 runs
        // none.
        for (float t = 0; t < seconds; t += FrameSeconds) Frame();
    }

    static bool Tweening()
    {
        // An active object counts as tweening while it carries any iTween component, or a
        // TweenAlpha that is still enabled.
        return Host.SceneObjects.Any(o => o.activeInHierarchy && (o.GetComponent<iTween>() != null || (o.GetComponent<TweenAlpha>() != null && o.GetComponent<TweenAlpha>().enabled)));
    }

    // Runs until no coroutine, tween or delayed destroy is left, a few seconds of game time at most.
    void Settle()
    {
        int frames = 0;
        do
        {
            Frame();
            frames++;
        } while ((Host.Busy || Tweening()) && frames * FrameSeconds < SettleSeconds);
    }

    // Notices and hit texts come and go between prints: note each one as it shows.
    void Watch()
    {
        foreach (UILabel label in Scene.UI.GetComponentsInChildren<UILabel>())
        {
            Transform parent = label.transform.parent;
            bool notice = parent != null && parent.GetComponent<Notification>() != null;
            bool hit = parent != null && parent.GetComponent<HitText>() != null;
            string last;
            // Only labels whose parent has Notification or HitText are tracked here. Screen prints
            // the others directly.
            if ((notice || hit) && (!seen.TryGetValue(label, out last) || last != label.text))
            {
                seen[label] = label.text;
                (notice ? Notices : Hits).Add(label.text);
            }
        }
    }

    static Vector2 Center()
    {
        return new Vector2(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f);
    }

    string Do(string[] words)
    {
        if (words.Length == 0) return null;
        // A missing or unreadable number stays 0, because TryParse writes 0 on failure.
        float a = 0, b = 0;
        if (words.Length > 1) float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out a);
        if (words.Length > 2) float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out b);
        switch (words[0])
        {
            case "click":
                // Searches only active buttons and clicks the first one whose functionName equals
                // the argument.
                UIButtonMessage button = Scene.UI.GetComponentsInChildren<UIButtonMessage>().FirstOrDefault(m => words.Length > 1 && m.functionName == words[1]);
                if (button == null) return "no visible button sends " + (words.Length > 1 ? words[1] : "nothing");
                button.SendMessage("OnClick");
                return null;
            case "check":
                UICheckbox box = Scene.UI.GetComponentInChildren<UICheckbox>();
                if (box == null) return "no visible checkbox";
                box.SendMessage("OnClick");
                return null;
            case "select":
                // Equipment slots are matched by their Slot name, such as Weapon, and backpack
                // slots by number, such as 3. Any slot that is not an equipment slot is cast to a
                // storage slot.
                UIItemSlot slot = Scene.UI.GetComponentsInChildren<UIItemSlot>().FirstOrDefault(s => words.Length > 1 && (s is UIEquipmentSlot ? ((UIEquipmentSlot)s).slot.ToString() : ((UIStorageSlot)s).slot.ToString()) == words[1]);
                if (slot == null) return "no visible slot " + (words.Length > 1 ? words[1] : string.Empty);
                slot.SendMessage("OnClick");
                return null;
            case "tap":
                // COL and ROW are truncated to ints, odd rows shift by half a tile and rows run
                // downward. For tap 3 1: x = 3 × 2 + 1 = 7 and y = -1.7, which Row and Column map
                // back to row 1, column 3.
                Vector3 world = new Vector3((int)a * TileWidth + ((int)b % 2) * TileWidth / 2, -(int)b * TileHeight, 0);
                Vector3 screen = Camera.main.WorldToScreenPoint(world);
                EasyTouch.Tap(new Vector2(screen.x, screen.y));
                return null;
            case "swipe":
                Vector2 from = Center();
                EasyTouch.SwipeStart(from);
                Frame();
                // Moves in ten equal steps from the center with a frame after each, so swipe 100 0
                // reaches +10, +20 … +100 pixels. Half a second of frames then follows the end of
                // the swipe.
                for (int i = 1; i <= 10; i++)
                {
                    EasyTouch.SwipeMove(new Vector2(from.x + a * i / 10, from.y + b * i / 10));
                    Frame();
                }
                EasyTouch.SwipeEnd();
                Frames(0.5f);
                return null;
            case "pinch":
                EasyTouch.PinchStart(Center());
                // Uses five equal steps: pinch -50 hands in five moves of -10, which are raised as
                // pinch-in events.
                for (int i = 0; i < 5; i++)
                {
                    EasyTouch.Pinch(a / 5);
                    Frame();
                }
                EasyTouch.PinchEnd();
                return null;
            case "pause":
            case "resume":
                foreach (GameObject go in Host.SceneObjects.Where(o => o.activeInHierarchy && o.GetComponent<CameraMoves>() != null))
                {
                    // Sends true for pause and false for resume, to every active object with
                    // CameraMoves.
                    go.SendMessage("OnApplicationPause", words[0] == "pause");
                }
                return null;
            case "wait":
                Frames(a);
                return null;
            default:
                return "commands: click MESSAGE, tap COL ROW, swipe DX DY, pinch D, select SLOT, check, pause, resume, wait SECONDS, quit";
        }
    }

    // The screen: visible buttons, labels, sliders, checkbox, camera, music, hero's look, notices, hit texts, board.
    public string Screen()
    {
        StringBuilder sb = new StringBuilder();
        List<string> buttons = new List<string>();
        foreach (UIButtonMessage m in Scene.UI.GetComponentsInChildren<UIButtonMessage>())
        {
            // The icon is the first sprite below the button, not on the button's own object, that
            // has a sprite name.
            UISprite icon = m.GetComponentsInChildren<UISprite>().FirstOrDefault(s => s.gameObject != m.gameObject && !string.IsNullOrEmpty(s.spriteName));
            buttons.Add(m.functionName + (icon == null ? string.Empty : "[" + icon.spriteName + "]"));
        }
        sb.AppendLine("buttons: " + string.Join(" ", buttons));
        foreach (UILabel label in Scene.UI.GetComponentsInChildren<UILabel>())
        {
            Transform parent = label.transform.parent;
            // Skips empty labels, and also notice and hit labels, which are printed at the end
            // from Watch's lists.
            if (label.text.Length == 0 || parent.GetComponent<Notification>() != null || parent.GetComponent<HitText>() != null) continue;
            sb.AppendLine("  " + label.name + ": " + label.text.Replace("\n", " | "));
        }
        sb.AppendLine("sliders: " + string.Join(" ", Scene.UI.GetComponentsInChildren<UISlider>().Select(s => s.name + "=" + F(s.sliderValue))));
        foreach (UICheckbox box in Scene.UI.GetComponentsInChildren<UICheckbox>())
        {
            sb.AppendLine("checkbox " + box.name + ": " + (box.isChecked ? "[x]" : "[ ]"));
        }
        Camera cam = Scene.Camera.GetComponent<Camera>();
        sb.AppendLine("camera: x=" + F(cam.transform.position.x) + " y=" + F(cam.transform.position.y) + " size=" + F(cam.orthographicSize));
        sb.AppendLine("music: " + (Scene.Game.audio.isPlaying ? Scene.Game.audio.clip.name : "off"));
        foreach (HeroParts hero in Host.SceneObjects.Where(o => o.activeInHierarchy).Select(o => o.GetComponent<HeroParts>()).Where(p => p != null))
        {
            // A part counts if it is an active transform with no child at all, inactive children
            // included. Parts hidden for the equipment worn are therefore not listed.
            sb.AppendLine("hero: " + string.Join(", ", hero.GetComponentsInChildren<Transform>().Where(t => t.GetComponentsInChildren<Transform>(true).Length == 1).Select(t => t.name)));
        }
        foreach (string notice in Notices) sb.AppendLine("notice: " + notice.Replace("\n", " | "));
        if (Hits.Count > 0) sb.AppendLine("hit texts: " + string.Join(", ", Hits));
        sb.Append(Board());
        return sb.ToString();
    }

    /// <summary>
    /// Marks pairs with Drawn by index, and a lower index is drawn in front. Indexes 5 to 7 are
    /// tile kinds.
    /// </summary>
    static readonly string[] Drawn = { "hero", "enemy", "key", "chest", "door", "tile_fog", "blocked", "tile" };
    static readonly char[] Marks = { 'H', 'E', 'k', 'c', 'D', '#', 'x', '.' };

    public static int Row(Vector3 p)
    {
        // Rows count downward from y 0: y = -3.4 is row 2.
        return (int)Math.Round(-p.y / TileHeight);
    }

    public static int Column(Vector3 p)
    {
        // Removes the half-tile shift of odd rows before dividing: x = 7 on row 1 gives (7 - 1) /
        // 2 = column 3.
        return (int)Math.Round((p.x - Row(p) % 2 * TileWidth / 2) / TileWidth);
    }

    // One cell a tile, odd rows shifted half a cell as the game lays them: what stands in front wins.
    public static char[,] Cells()
    {
        List<KeyValuePair<int, Vector3>> things = new List<KeyValuePair<int, Vector3>>();
        // Draws only active root objects whose names end in (Clone).
        foreach (GameObject go in Host.SceneObjects.Where(o => o.transform.parent == null && o.activeInHierarchy && o.name.EndsWith("(Clone)")))
        {
            // Drops the seven characters of (Clone): enemy(Clone) becomes enemy.
            string kind = go.name.Substring(0, go.name.Length - 7);
            // A kind matches an entry exactly or as that entry followed by a space and more text,
            // such as enemy 2.
            int index = Array.FindIndex(Drawn, d => kind == d || kind.StartsWith(d + " "));
            if (index >= 0) things.Add(new KeyValuePair<int, Vector3>(index, go.transform.position));
        }
        // Returns no board while no tile kind is present.
        if (!things.Any(t => t.Key >= 5)) return null;
        // The grid reaches the largest row and column of any drawn thing. Negative positions are
        // skipped below.
        int rows = things.Max(t => Row(t.Value)) + 1, cols = things.Max(t => Column(t.Value)) + 1;
        char[,] cells = new char[cols, rows];
        int[,] best = new int[cols, rows];
        foreach (KeyValuePair<int, Vector3> t in things)
        {
            int c = Column(t.Value), r = Row(t.Value);
            if (c < 0 || r < 0) continue;
            // The '\0' check is needed because best starts at 0 in every cell, which is also the
            // hero's index.
            if (cells[c, r] == '\0' || t.Key < best[c, r])
            {
                cells[c, r] = Marks[t.Key];
                best[c, r] = t.Key;
            }
        }
        return cells;
    }

    public static string Board()
    {
        char[,] cells = Cells();
        if (cells == null) return string.Empty;
        StringBuilder sb = new StringBuilder("board (# fog, . free, x broken, H hero, E enemy, k key, c chest, D door):\n    ");
        // Column headers show only the last digit, so column 12 is headed 2.
        for (int c = 0; c < cells.GetLength(0); c++) sb.Append((c % 10).ToString(CultureInfo.InvariantCulture) + " ");
        sb.AppendLine();
        for (int r = 0; r < cells.GetLength(1); r++)
        {
            // Each cell prints as two characters, so one extra space shifts odd rows by half a
            // cell, as the tiles are laid.
            sb.Append(r.ToString(CultureInfo.InvariantCulture).PadLeft(3) + (r % 2 == 1 ? "  " : " "));
            for (int c = 0; c < cells.GetLength(0); c++) sb.Append((cells[c, r] == '\0' ? ' ' : cells[c, r]) + " ");
            sb.AppendLine();
        }
        return sb.ToString();
    }
}
