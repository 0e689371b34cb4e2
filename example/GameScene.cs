// The engine's part: builds the scene that CameraMoves expects, with placeholder
// objects for the art, as Unity would load it from the game's scene and prefabs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Holds the roots of one built scene. The camera object carries CameraMoves, InvEquipment and both
/// AudioSources, UI is the root of every menu, and Items is the item table. The tests reach the
/// game only through these fields.
/// </summary>
public class GameScene
{
    public GameObject Camera;
    public GameObject UI;
    public CameraMoves Game;
    public InvEquipment Equipment;
    /// <summary>
    /// Items keeps the order of items.txt with blank and comment lines dropped, so Items[n] is the
    /// n-th item line. The tests rely on this when they pick Items[9] as a helm or Items[12] as
    /// boots.
    /// </summary>
    public List<InvBaseItem> Items;

    // Builds the scene and activates it: OnEnable runs now, Start with the first frame.
    public static GameScene Build()
    {
        GameScene scene = new GameScene();
        // Items must be read before Create runs, because HeroPrefab sizes each model part from the
        // icon ids in Items, and the item database is given this same list.
        scene.Items = ReadItems(Path.Combine(AppContext.BaseDirectory, "items.txt"));
        scene.Create();
        return scene;
    }

    /// <summary>
    /// Each data line has tab-separated cells: the item name, a Slot enum name, an integer icon id,
    /// and a comma-separated list of stats. No line is skipped on error: an unknown enum name, a
    /// bad number or a missing cell throws, and the whole load stops.
    /// </summary>
    public static List<InvBaseItem> ReadItems(string path)
    {
        List<InvBaseItem> items = new List<InvBaseItem>();
        foreach (string line in File.ReadAllLines(path))
        {
            // A line counts as a comment only when '#' is its very first character; a line holding
            // nothing but whitespace is skipped because Trim empties it.
            if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
            string[] cells = line.Split('\t');
            InvBaseItem item = new InvBaseItem();
            item.name = cells[0];
            // Enum.Parse is case-sensitive here. It also accepts a numeric string, which is cast
            // straight to Slot.
            item.slot = (InvBaseItem.Slot)Enum.Parse(typeof(InvBaseItem.Slot), cells[1]);
            item.icon_id = int.Parse(cells[2], CultureInfo.InvariantCulture);
            // Every item needs a fourth cell with at least one stat. An empty cell splits into one
            // empty string, and Enum.Parse throws on that.
            foreach (string stat in cells[3].Split(','))
            {
                // Trim removes the spaces around each comma, but the id and the amount must be
                // separated by exactly one space. With two spaces, parts[1] would be empty and
                // float.Parse would throw.
                string[] parts = stat.Trim().Split(' ');
                // The invariant culture makes an amount such as "2.5" parse the same way whatever
                // the machine's locale is.
                item.stats.Add(new InvStat { id = (InvStat.Identifier)Enum.Parse(typeof(InvStat.Identifier), parts[0]), amount = float.Parse(parts[1], CultureInfo.InvariantCulture) });
            }
            items.Add(item);
        }
        return items;
    }

    /// <summary>
    /// The object is deactivated only after it is parented, so it sits in the hierarchy but stays
    /// hidden. A null parent leaves it at the scene root.
    /// </summary>
    static GameObject Make(string name, GameObject parent, bool active = true)
    {
        GameObject go = new GameObject(name);
        if (parent != null) go.transform.parent = parent.transform;
        if (!active) go.SetActive(false);
        return go;
    }

    static UILabel Label(string name, GameObject parent, string text = "", bool active = true)
    {
        // The label sits on its own child object named name, which is the name the screen text
        // shows before the label's text, as in "Coins: 1 coins".
        UILabel label = Make(name, parent, active).AddComponent<UILabel>();
        label.text = text;
        return label;
    }

    /// <summary>
    /// This is an instance method because every button targets Camera, so it must only be called
    /// after Create has assigned Camera; otherwise click.target would be null. The object name and
    /// functionName are the same string, so the name a test clicks is the name of the CameraMoves
    /// method that runs.
    /// </summary>
    GameObject Button(string message, GameObject parent, bool active = true)
    {
        GameObject go = Make(message, parent, active);
        go.AddComponent<UIButton>();
        UIButtonMessage click = go.AddComponent<UIButtonMessage>();
        click.target = Camera;
        click.functionName = message;
        return go;
    }

    static UISlider Slider(string name, GameObject parent, bool withLabel = false)
    {
        UISlider slider = Make(name, parent).AddComponent<UISlider>();
        // The optional label is a child named name + " text", which is where the result panel
        // shows texts such as "HeroLevel text: hero level 1".
        if (withLabel) Label(name + " text", slider.gameObject);
        return slider;
    }

    int MaxIcon(InvBaseItem.Slot slot)
    {
        // Returns the highest icon id among the items of that slot, or 0 when no item has that
        // slot. For example, if two Helm items have icon ids 0 and 1, the result is 1.
        return Items.Where(i => i.slot == slot).Select(i => i.icon_id).DefaultIfEmpty(0).Max();
    }

    // A model part with one leaf child for each look it can show.
    GameObject Part(string name, GameObject parent, string[] first, InvBaseItem.Slot slot, params string[] last)
    {
        // Children are added in a fixed order: the first leaves, then one leaf per icon id of the
        // slot, then the last leaves. With an empty first list, child i is the leaf named "<slot>
        // i".
        GameObject part = Make(name, parent);
        foreach (string leaf in first) Make(leaf, part);
        // The bound is inclusive, so the highest icon id still gets its own leaf; with a maximum
        // of 1 the leaves are "Helm 0" and "Helm 1". MaxIcon is evaluated again on every pass but
        // always gives the same value.
        for (int i = 0; i <= MaxIcon(slot); i++) Make(slot + " " + i, part);
        foreach (string leaf in last) Make(leaf, part);
        return part;
    }

    GameObject HeroPrefab()
    {
        GameObject hero = Host.Prefab("hero");
        hero.AddComponent<Animator>();
        // The hero's Pivot sits 1 unit up, while each enemy's Pivot sits 0.8 up. The life bar test
        // expects a bar to be placed exactly at its enemy's Pivot.
        Make("Pivot", hero).AddComponent<Pivot>().transform.localPosition = new Vector3(0, 1, 0);
        HeroParts parts = hero.AddComponent<HeroParts>();
        string[] none = new string[0];
        // Several parts share one slot: Bracers drive the forearm and the left gauntlet, Chest
        // drives the chestplate and both shoulders, and Boots drive both legs. Each of these parts
        // therefore gets the same number of look leaves.
        parts.C_forearm_NoShield = Part("C_forearm_NoShield", hero, new[] { "bare arm", "bracers" }, InvBaseItem.Slot.Bracers);
        parts.C_Shield_noDefense = Part("C_Shield_noDefense", hero, new[] { "shield base" }, InvBaseItem.Slot.Shield);
        parts.C_L_Gauntlet = Part("C_L_Gauntlet", hero, none, InvBaseItem.Slot.Bracers);
        parts.L_forearm = Make("L_forearm", hero);
        parts.L_forearm_shackled = Make("L_forearm_shackled", hero);
        parts.C_Helmet = Part("C_Helmet", hero, none, InvBaseItem.Slot.Helm);
        parts.C_Chestplate = Part("C_Chestplate", hero, none, InvBaseItem.Slot.Chest);
        parts.C_L_Shoulder = Part("C_L_Shoulder", hero, none, InvBaseItem.Slot.Chest);
        parts.C_R_Shoulder = Part("C_R_Shoulder", hero, none, InvBaseItem.Slot.Chest);
        parts.C_R_leggear = Part("C_R_leggear", hero, none, InvBaseItem.Slot.Boots);
        parts.C_L_leggear = Part("C_L_leggear", hero, none, InvBaseItem.Slot.Boots);
        // "knife" comes after all the Weapon leaves, so it never shifts the child index of a
        // weapon look.
        parts.C_Weapon = Part("C_Weapon", hero, none, InvBaseItem.Slot.Weapon, "knife");
        return hero;
    }

    /// <summary>
    /// Tiles, blocks, keys, blood, enemies, the door and the chest all start from this helper: a
    /// prefab from Host with a SpriteRenderer added.
    /// </summary>
    static GameObject Plain(string name)
    {
        GameObject go = Host.Prefab(name);
        go.AddComponent<SpriteRenderer>();
        return go;
    }

    void Create()
    {
        Camera = new GameObject("Main Camera");
        Camera.tag = "MainCamera";
        // The camera stays inactive while its components are added and wired. It is reactivated
        // only at the end of Create, once every CameraMoves field is set.
        Camera.SetActive(false);
        Camera.transform.position = new Vector3(0, 0, -10);
        // An orthographic size of 4 is the starting zoom. The zoom test shows pinching clamps it
        // between 1 and 7.
        Camera.AddComponent<Camera>().orthographicSize = 4;
        // This one InvEquipment is shared by every equipment slot and backpack slot created below,
        // and by the tests through the Equipment field.
        Equipment = Camera.AddComponent<InvEquipment>();
        CameraMoves game = Camera.AddComponent<CameraMoves>();
        Game = game;
        // There are two AudioSources: audio plays the music, whose clip name the tests read, and
        // Sound is a separate source.
        game.audio = Camera.AddComponent<AudioSource>();
        game.Sound = Camera.AddComponent<AudioSource>();

        InvDatabase database = new GameObject("Item Database").AddComponent<InvDatabase>();
        database.items = Items;

        UI = new GameObject("UI Root");
        game.uicamera = Make("UI Camera", UI).AddComponent<Camera>();

        game.Transition = Make("Transition", UI);
        game.Transition.AddComponent<UIPanel>();
        TweenAlpha transition = game.Transition.AddComponent<TweenAlpha>();
        // The transition fade is created disabled with its factor at 1, so it does nothing until
        // the game enables it.
        transition.enabled = false;
        transition.tweenFactor = 1;

        game.MainMenu = Make("MainMenu", UI);
        // Each message names both the button and the CameraMoves method that a click on it calls.
        foreach (string message in new[] { "StartButtonMainMenu", "ShowCredits", "QuitButton", "DeleteSave" }) Button(message, game.MainMenu);

        game.ResetPanel = Make("ResetPanel", UI).AddComponent<UIPanel>();
        GameObject reset = game.ResetPanel.gameObject;
        Label("Title", reset);
        GameObject fast = Make("FastGame", reset);
        fast.AddComponent<UICheckbox>();
        Label("fast game", fast, "fast game");
        foreach (string message in new[] { "OpenBuyPannelButton", "StartButton", "HideResetPanel", "OpenMainMenuButtonFromPause", "ShareVideo" }) Button(message, reset);
        // This button has no UIButtonMessage, so clicking it calls nothing.
        Make("Unused", reset).AddComponent<UIButton>();
        // The sound toggle starts hidden. Its SoundOff child carries the "sound off" sprite name
        // that the pause test looks for.
        GameObject sound = Button("ToggleSound", reset, false);
        Make("SoundOff", sound).AddComponent<UISprite>().spriteName = "sound off";
        foreach (string name in new[] { "HeroLevel", "MissionA1", "MissionB", "MissionA2" }) Slider(name, reset, true);

        game.TutorialMenu = Make("TutorialMenu", UI);
        game.TutorialMenu.AddComponent<UIPanel>();
        Button("CloseTutorial", game.TutorialMenu);
        for (int i = 1; i <= 4; i++)
        {
            GameObject tutorial = Make("Tutorial" + i, game.TutorialMenu);
            tutorial.AddComponent<UIPanel>();
            Label("Tutorial" + i + " text", tutorial, "tutorial " + i);
        }

        game.PackMenu = Make("PackMenu", UI);
        Label("Coins", game.PackMenu);
        Button("OpenMainMenuButton", game.PackMenu);
        Button("OpenEquipPannelButton", game.PackMenu);
        // Each Price label is a child of its BuyPack button; the label that Label returns is not
        // kept.
        for (int i = 1; i <= 3; i++) Label("Price" + i, Button("BuyPack" + i, game.PackMenu));
        Button("HideCards", game.PackMenu, false);
        // Both cards and the HideCards button start hidden. The test only checks that HideCards
        // becomes visible after a pack is bought.
        game.card1 = Make("Card1", game.PackMenu, false).AddComponent<Card>();
        game.card1.label = Label("Card1 text", game.card1.gameObject);
        game.card2 = Make("Card2", game.PackMenu, false).AddComponent<Card>();
        game.card2.label = Label("Card2 text", game.card2.gameObject);

        game.EquipMenu = Make("EquipMenu", UI);
        // Makes one equipment slot for every Slot value from Weapon up to, but not including,
        // _LastDoNotUse. Each slot's label is named after the slot, which is why the screen shows
        // "Helm: Common Iron Helm".
        for (InvBaseItem.Slot slot = InvBaseItem.Slot.Weapon; slot < InvBaseItem.Slot._LastDoNotUse; slot++)
        {
            UIEquipmentSlot s = Make(slot + " slot", game.EquipMenu).AddComponent<UIEquipmentSlot>();
            s.slot = slot;
            s.equipment = Equipment;
            s.label = Label(slot.ToString(), s.gameObject);
        }
        // Makes one storage slot for each backpack index from 0 to backpack_size - 1. The slot
        // number is the backpack index, so Equipment.backpack.GetItem(i) matches slot i.
        for (int i = 0; i < Equipment.backpack_size; i++)
        {
            UIStorageSlot s = Make("Backpack slot " + i, game.EquipMenu).AddComponent<UIStorageSlot>();
            s.slot = i;
            s.equipment = Equipment;
            s.label = Label("Backpack " + i, s.gameObject);
        }
        foreach (string message in new[] { "OpenBuyPannelButtonFromEquip", "ResetLevel", "ShowHeroInfo", "HideHeroInfo" }) Button(message, game.EquipMenu);
        UITooltip tooltip = Make("Tooltip", game.EquipMenu).AddComponent<UITooltip>();
        // The tooltip's text and its two buttons start hidden. Their names are the click commands
        // EquipUnequip and DeleteItem.
        tooltip.text = Label("Tooltip text", tooltip.gameObject, "", false);
        tooltip.equipButton = Button("EquipUnequip", tooltip.gameObject, false);
        tooltip.deleteButton = Button("DeleteItem", tooltip.gameObject, false);

        game.GameGUI = Make("GameGUI", UI);
        Button("OpenResetPanelWHide", game.GameGUI);
        game.UILife = Slider("UILife", game.GameGUI);
        game.UIEnergy = Slider("UIEnergy", game.GameGUI);
        game.XP = Slider("XP", game.GameGUI);
        game.UILifeText = Label("UILifeText", game.GameGUI);
        game.UIEnergyText = Label("UIEnergyText", game.GameGUI);
        game.XPText = Label("XPText", game.GameGUI);
        game.KeysText = Label("KeysText", game.GameGUI);
        game.CoinsText = Label("CoinsText", game.GameGUI);
        game.LevelText = Label("LevelText", game.GameGUI);
        game.TemporaryItems = Label("TemporaryItems", game.GameGUI);
        game.ChestItemButtons = Make("ChestItemButtons", game.GameGUI);
        // One atlas is shared by the sprite of every chest item button and by each button's Icon.
        UIAtlas atlas = Make("Atlas", UI).AddComponent<UIAtlas>();
        for (int i = 1; i <= 5; i++)
        {
            GameObject button = Button("ChestItemActivate" + i, game.ChestItemButtons);
            button.AddComponent<UISprite>().atlas = atlas;
            // Only the first chest item button starts with its Icon shown.
            Make("Icon", button, i == 1).AddComponent<UISprite>().atlas = atlas;
        }
        game.Lifebars = Make("Lifebars", game.GameGUI);
        game.hittext = Make("HitText", game.GameGUI).AddComponent<HitText>();

        game.CatMenu = Make("CatMenu", UI);
        Label("Message", game.CatMenu);
        Label("Watch", game.CatMenu, "watch");
        Button("OpenBuyPannelButtonFromAd", game.CatMenu);
        Button("WatchVideoAd", game.CatMenu);

        Notification notification = Make("Notification", UI).AddComponent<Notification>();
        notification.label = Label("Notice", notification.gameObject, "", false);
        Make("ObjectPickup", UI).AddComponent<ObjectPickup>();

        // The keys map zoom to life bar scale: (1, 1.6), (4, 1) and (7, 0.6). The zoom test
        // expects a scale of 0.6 at orthographic size 7 and 1.6 at size 1, the curve's two end
        // keys.
        game.Lifebar_scale = new AnimationCurve(new Keyframe(1, 1.6f), new Keyframe(4, 1), new Keyframe(7, 0.6f));

        game.tile_fog = Plain("tile_fog");
        // The two tile prefabs are separate instances built from the same "tile" prefab.
        game.tile_prefabs = new[] { Plain("tile"), Plain("tile") };
        game.blocked_prefabs = new[] { Plain("blocked") };
        game.key_prefab = Plain("key");
        game.bloods = new[] { Plain("blood") };
        game.hero_prefab = HeroPrefab();
        // There are always 15 enemy prefabs, each with an Animator and a Pivot 0.8 units up.
        game.enemy_prefabs = new GameObject[15];
        for (int i = 0; i < 15; i++)
        {
            GameObject enemy = Plain("enemy " + i);
            enemy.AddComponent<Animator>();
            Make("Pivot", enemy).AddComponent<Pivot>().transform.localPosition = new Vector3(0, 0.8f, 0);
            game.enemy_prefabs[i] = enemy;
        }
        game.door_prefab = Plain("door");
        game.door_prefab.AddComponent<Animator>();
        // The door carries an "open door" child that starts inactive.
        Make("open door", game.door_prefab, false);
        game.chest_prefab = Plain("chest");
        game.chest_prefab.AddComponent<Animator>();
        game.lifebar_prefab = Host.Prefab("lifebar");
        game.lifebar_prefab.AddComponent<UISlider>();
        game.lifebar_prefab.AddComponent<FollowTarget>();
        Label("lifebar text", game.lifebar_prefab);

        // Each clip is named after the field it fills, so a test can check which music is playing
        // by its clip name, for example "MainMenuMusic".
        game.MainMenuMusic = new AudioClip("MainMenuMusic");
        game.CombatMusic = new AudioClip("CombatMusic");
        game.ShopMusic = new AudioClip("ShopMusic");
        game.GameOverSound = new AudioClip("GameOverSound");
        game.AttackSounds = new[] { new AudioClip("Attack") };
        // Builds one death clip for each of the 15 enemy prefabs, so both arrays have the same
        // length.
        game.MonsterDies = Enumerable.Range(0, 15).Select(i => new AudioClip("MonsterDies " + i)).ToArray();

        // Activating the camera comes last, so CameraMoves is only enabled once the whole scene
        // and all its references exist.
        Camera.SetActive(true);
    }
}
