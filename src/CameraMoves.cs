/*
 * Runs a tile-based dungeon game from one MonoBehaviour. It builds a grid of staggered,
 * fog-covered tiles, puts the hero in the corner, places enemies, a door, blocked tiles, keys and
 * chests, and reveals tiles around the hero as it moves. Touch input drives play: taps move,
 * attack, pick up keys, open chests or try the door, while swipes and pinches pan and zoom the
 * camera, which Update pulls back inside the map limits. Screens change behind a fading transition
 * whose finish callback names the next method by string, so each StartAnim/FinishAnim pair sets
 * the call order. All progress lives in one serialized SaveInfo; a snapshot taken at each level
 * start lets the results panel animate mission and XP bars from old to new values, and
 * CompleteMission advances mission counters on each game event.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.IO;
using System.Reflection;

/// <summary>
/// Sits on a GameObject that also has a Camera. Panning moves this transform and zooming changes
/// that camera's orthographicSize. Tiles, hero, enemies and pickups are separate spawned objects,
/// tracked through the private nested classes declared at the end.
/// </summary>
public class CameraMoves : MonoBehaviour
{
    /// <summary>
    /// Placed over every tile when the map is built. RemoveFogForTile fades it out and puts a
    /// random floor or blocked prefab in its place.
    /// </summary>
    public GameObject tile_fog;
    /// <summary>
    /// Floor variants. One is chosen at random for each tile when the tile is revealed, so
    /// neighbouring tiles can differ.
    /// </summary>
    public GameObject[] tile_prefabs;
    public GameObject[] blocked_prefabs;
    /// <summary>
    /// GenerateHero, GenerateHeroModel and the action coroutines look up a HeroParts component, a
    /// Pivot child and an Animator (on the root or a child) on this prefab.
    /// </summary>
    public GameObject hero_prefab;
    public GameObject key_prefab;
    public GameObject door_prefab;
    /// <summary>
    /// RemoveFogForTile adds one of these under Lifebars for each revealed enemy. It needs a
    /// FollowTarget, and UpdateUI reads its UISlider and child UILabel.
    /// </summary>
    public GameObject lifebar_prefab;
    public GameObject chest_prefab;
    public GameObject hittext_prefab;

    /// <summary>
    /// KillEnemy spawns one at random under the dead enemy and fades it out over 0.9 seconds.
    /// </summary>
    public GameObject[] bloods;

    /// <summary>
    /// One panel serves three views: death, level completed and pause ("missions"). The methods
    /// that open it pick its buttons, checkboxes and sliders by position, so the child order in its
    /// hierarchy is part of how this class works.
    /// </summary>
    public UIPanel ResetPanel;
    public GameObject MainMenu;
    public GameObject PackMenu;
    public GameObject EquipMenu;
    public GameObject CatMenu;
    public GameObject TutorialMenu;

    public GameObject GameGUI;
    /// <summary>
    /// Needs at least five UIButtons, each with a second UISprite that serves as its icon. Slot 0
    /// shows the key count; ShowChestItem fills only slots 1 to 4 with chest items.
    /// </summary>
    public GameObject ChestItemButtons;

    /// <summary>
    /// Full-screen fade. Its TweenAlpha reports to this object, and the string stored in
    /// callWhenFinished chooses which method runs when the fade finishes.
    /// </summary>
    public GameObject Transition;
    public GameObject Lifebars;
    /// <summary>
    /// Maps the orthographic size, which pinching keeps between 1 and 7, to the scale of the
    /// Lifebars container, so enemy bars keep a usable size while zooming.
    /// </summary>
    public AnimationCurve Lifebar_scale;
    public Camera uicamera;
    private TweenAlpha tweens;

    /// <summary>
    /// Plays one-shot effects. The separate audio source below plays looping music, and its clip is
    /// changed only when it differs from the requested track.
    /// </summary>
    public AudioSource Sound;
    public AudioSource audio;
    public AudioClip MainMenuMusic;
    public AudioClip CombatMusic;
    public AudioClip ShopMusic;
    public AudioClip GameOverSound;
    public AudioClip[] AttackSounds;
    public AudioClip[] MonsterSounds;
    /// <summary>
    /// Indexed by Enemy.type in KillEnemy, so it needs as many entries as enemy_prefabs.
    /// </summary>
    public AudioClip[] MonsterDies;

    /// <summary>
    /// Indexed by Enemy.type. GenerateEnemies takes that type from table_level minus one, and
    /// table_level's largest value is 15, so at least 15 prefabs are required.
    /// </summary>
    public GameObject[] enemy_prefabs;

    public UISlider UILife;
    public UILabel UILifeText;
    public UISlider UIEnergy;
    public UILabel UIEnergyText;
    public UISlider XP;
    public UILabel XPText;
    public UILabel KeysText;
    public UILabel CoinsText;
    public UILabel LevelText;
    public UILabel TemporaryItems;
    public Card card1;
    public Card card2;
    public HitText hittext;

    /// <summary>
    /// Taken from the config's remove_fog value. When true, StartLevel reveals the whole map at
    /// once instead of only the tiles around the hero.
    /// </summary>
    private bool hide_fog = false;

    /// <summary>
    /// Indexed [x][y], where x is the column and y the row. Odd rows are drawn half a tile to the
    /// right, and walk_path's neighbour rule depends on that shift.
    /// </summary>
    private GameTile[][] table;
    private Hero hero;
    private Enemy[] enemies;
    private Key[] keys;
    private Chest[] chests;
    private Door door;
    /// <summary>
    /// Replaced by GenerateLevel for each map. DestroyAll loops over its counts, so it must still
    /// describe the old map when DestroyAll runs.
    /// </summary>
    private Level current_level;

    /// <summary>
    /// Controls the results-panel bar animations. It is false while they play, and the coroutines
    /// jump to their end values as soon as it becomes true. StartButton and OpenBuyPannelButton
    /// turn it true on the first press, so that press only skips the animation.
    /// </summary>
    private bool stop_anims = true;
    /// <summary>
    /// Change in orthographic size per pixel of pinch delta. For example, a 100-pixel pinch changes
    /// the size by 1.
    /// </summary>
    private float pinch_speed = 0.01f;

    private InvEquipment equipment;

    /// <summary>
    /// Persistent progress, written by Save and replaced by Load. Level, coins, XP, items, missions
    /// and the sound and fast-game options all live here.
    /// </summary>
    private SaveInfo saves;
    /// <summary>
    /// Copy taken at StartLevel. It holds only XP and missions, and the results panel animates from
    /// it toward the current saves.
    /// </summary>
    private SaveInfo prev_save;
    private JSONNode config;

    /// <summary>
    /// Content of each of the five item buttons, with _Last marking an empty slot.
    /// ChestItemActivate reads an index and then clears it back to _Last.
    /// </summary>
    private Chest.Type[] button_items;
    private UISprite[] button_icons;

    /// <summary>
    /// Static because SaveInfo's constructor, a nested class with no instance reference, logs the
    /// path.
    /// </summary>
    private static string _FileLocation;
    private static string _FileName;

    /// <summary>
    /// Found in OpenBuyPannelButton_ex. BuyPack and HideCards toggle these, so the shop screen must
    /// have been opened first.
    /// </summary>
    private UIButton HideCardsButton;
    private UIButton BackCardsButton;
    private UIButton NextCardsButton;
    private UIButton First;
    private UIButton Second;
    private UIButton Third;
    private UILabel CoinsLabel;

    /// <summary>
    /// Increased on each death and on quitting from pause. Once it reaches 3 and a video is ready,
    /// OpenBuyPannelButton shows the ad panel and resets it to 0.
    /// </summary>
    private int death_count = 0;
    /// <summary>
    /// When true, the results panel shows the share button and TryDoor waits for the door animation
    /// to finish before opening that panel.
    /// </summary>
    private bool can_record = false;

    /// <summary>
    /// Update runs the edge spring-back and fling only while this is true. Update clears it when
    /// both axes end a frame at rest, so camera motion happens only after a gesture ends. Swipe and
    /// pinch end handlers set it again.
    /// </summary>
    private bool not_ui_event = true;

    /// <summary>
    /// When set, GenerateHeroModel sets life to 1 as each map starts.
    /// </summary>
    private bool die_fast = false;

    /// <summary>
    /// True between SubscribeEvent and UnsubscribeEvent. SubscribeTap and UnsubscribeTap act only
    /// while it is true, so they cannot turn taps back on while a menu has removed every handler.
    /// </summary>
    private bool subs = false;

    void OnCachedAdAvailableEventReceiver() {
        Debug.Log("Ad available");
    }

    /// <summary>
    /// Runs when a video ad ends. It replaces the panel text and hides the second button and second
    /// label, which are the pair OpenAdPanel_ex showed.
    /// </summary>
    void OnAdEndEventReceiver() {
        CatMenu.GetComponentInChildren<UILabel>().text = "Thank you so much for watching the ad.\nIt means so much for us!";
        NGUITools.SetActive(CatMenu.GetComponentsInChildren<UIButton>(true)[1].gameObject, false);
        NGUITools.SetActive(CatMenu.GetComponentsInChildren<UILabel>(true)[1].gameObject, false);
    }

    void OnAdEndEventReceiverIos(Dictionary<string, object> x) {
        OnAdEndEventReceiver();
    }

    /// <summary>
    /// The recording and upload callbacks only log; they change no game state.
    /// </summary>
    public void OnReadyForRecording(bool enabled)
    {
        Debug.Log("//Everyplay event: " + enabled);
    }

    public void RecordingStartedDelegate()
    {
        Debug.Log("//Everyplay: Start recording");
    }

    public void RecordingStoppedDelegate()
    {
        Debug.Log("//Everyplay: Stop recording");
    }

    public void UploadDidStartDelegate(int videoId)
    {
        Debug.Log("//Everyplay: Start upload");
    }

    public void UploadDidCompleteDelegate(int videoId)
    {
        Debug.Log("//Everyplay: End upload");
    }

    /// <summary>
    /// Prepares everything the rest of the class reads before Start runs: save path, transition
    /// receiver, equipment, config and item tuning, the five item buttons, and then the save
    /// itself. Load must come after LoadConfig, because ComputeStartLevel reads config values. It
    /// must also come after equipment is fetched, because a fresh SaveInfo is sized from equipment.
    /// </summary>
    void OnEnable()
    {
        _FileLocation = Application.persistentDataPath;
        _FileName = "MySavedGame.game";
        tweens = Transition.GetComponent<TweenAlpha>();
        // The tween sends its finish call to this GameObject, which is how the method names given
        // to StartAnim and FinishAnim are reached.
        tweens.eventReceiver = gameObject;

        equipment = GetComponent<InvEquipment>();

        LoadConfig();
        
        // Static tuning values on InvGameItem, taken from config before Load deserializes any
        // items.
        InvGameItem.armor = config["armor"].AsInt;
        InvGameItem.weapon = config["weapon"].AsInt;
        InvGameItem.stamina = config["stamina"].AsInt;

        // Any positive value turns on full map reveal for every level.
        if (config["remove_fog"].AsInt > 0)
        {
            hide_fog = true;
        }

        // Five slots: 0 is the key counter, 1 to 4 hold chest items. All start empty (_Last).
        button_items = new Chest.Type[5];
        button_icons = new UISprite[5];

        for (int i = 0; i < 5; i++)
        {
            button_items[i] = Chest.Type._Last;
            // The second UISprite of each button, inactive ones included, is its icon.
            // GetComponentsInChildren returns the hierarchy order, so reordering the button's
            // children changes which sprite is used.
            button_icons[i] = ChestItemButtons.GetComponentsInChildren<UIButton>()[i].GetComponentsInChildren<UISprite>(true)[1];
        }

        Load();

        // Initialize Vungle Ad Manager 
    
        VungleAndroid.init("YOUR_VUNGLE_APP_ID");

        // Subscribe to VungleManager events
        VungleAndroidManager.onCachedAdAvailableEvent += OnCachedAdAvailableEventReceiver;
        VungleAndroidManager.onAdEndEvent += OnAdEndEventReceiver;
    }
    
    void Awake()
    {

    }

    /// <summary>
    /// All tuning comes from this inline JSON, and keys are read by name throughout the class.
    /// Values appear both quoted and bare, and SimpleJSON's AsInt and AsFloat convert either form.
    /// </summary>
    void LoadConfig()
    {
        config = JSON.Parse("{\"remove_fog\" : \"0\",\"hero_life\" : \"200\",\"hero_energy\" : \"1000\",\"hero_damage\" : \"10\",\"hero_xp_lvl2\" : \"500\",\"hero_k_lvl\" : 50,\"weapon\" : \"2\",\"armor\" : \"50\",\"stamina\" : \"10\",\"map_min_w\" : \"7\",\"map_min_h\" : \"5\",\"map_max_w\" : \"12\",\"map_max_h\" : \"8\",\"map_last_1key\" : \"3\",\"map_last_2key\" : \"5\",\"map_last_2chest\" : \"4\",\"map_last_3chest\" : \"8\",\"pack_price1\" : \"5\",\"pack_price2\" : \"20\",\"pack_price3\" : \"70\",\"reset_hp\" : \"1\",\"reset_stamina\" : \"0\",\"map_blocked_base\" : \"15\",\"map_blocked_k\" : \"1.2\",\"map_blocked_max\" : \"25\",\"map_monster_base\" : \"10\",\"map_monster_k\" : \"0.4\",\"map_monster_max\" : \"20\",\"map_min_level_progress\" : \"2\",\"map_k_level_progress\" : \"0.5\",\"coin_base_max\" : 60,\"coin_base_max_1\" : 40,\"coin_base_max_2\" : 25,\"coin_base_max_3\" : 22.5,\"coin_min_max\" : 60,\"coin_min_max_1\" : 20,\"coin_min_max_2\" : 15,\"coin_min_max_3\" : 10,\"coin_k1\" : 1,\"coin_k2\" : 0.5,\"coin_k3\" : 0.5,\"coin_min_bonus\" : 1,\"coin_max_bonus\" : 5}");
    }
    
    /// <summary>
    /// Removes the handlers from EasyTouch's static events, so a disabled component stops receiving
    /// touches. OnDestroy does the same.
    /// </summary>
    void OnDisable()
    {
        UnsubscribeEvent();
    }

    /// <summary>
    /// Forwards app pause and resume to the ad SDK.
    /// </summary>
    void OnApplicationPause(bool state)
    {
        if (state)
        {
            VungleAndroid.onPause();
        }
        else
        {
            VungleAndroid.onResume();
        }
    }

    void OnDestroy()
    {
        UnsubscribeEvent();
    }

    /// <summary>
    /// Restores only the tap handler after an action coroutine ends. Removing it first prevents a
    /// second copy, and the subs check keeps taps off while a menu has removed every gesture
    /// handler.
    /// </summary>
    void SubscribeTap()
    {
        UnsubscribeTap();
        if (!subs)
        {
            return;
        }
        EasyTouch.On_SimpleTap += On_SimpleTap;
    }

    /// <summary>
    /// Called at the start of the move, attack and chest coroutines, so a second tap cannot start
    /// another action while one is still running.
    /// </summary>
    void UnsubscribeTap()
    {
        if (!subs)
        {
            return;
        }
        EasyTouch.On_SimpleTap -= On_SimpleTap;
    }

    /// <summary>
    /// Removing every handler first means repeated calls from StartLevel, HideResetPanel and
    /// CloseTutorial leave exactly one copy of each. In C#, removing a handler that is not attached
    /// does nothing.
    /// </summary>
    void SubscribeEvent() {
        UnsubscribeEvent();
        subs = true;
        EasyTouch.On_SimpleTap += On_SimpleTap;
        EasyTouch.On_SwipeStart += On_SwipeStart;
        EasyTouch.On_Swipe += On_Swipe;
        EasyTouch.On_SwipeEnd += On_SwipeEnd;
        EasyTouch.On_TouchStart2Fingers += On_TouchStart2Fingers;
        EasyTouch.On_PinchIn += On_PinchIn;
        EasyTouch.On_PinchOut += On_PinchOut;
        EasyTouch.On_PinchEnd += On_PinchEnd;
        EasyTouch.On_Cancel2Fingers += On_Cancel2Fingers;
    }

    /// <summary>
    /// Also clears subs, so later SubscribeTap calls do nothing until SubscribeEvent runs again.
    /// </summary>
    void UnsubscribeEvent() {
        EasyTouch.On_SimpleTap -= On_SimpleTap;
        EasyTouch.On_SwipeStart -= On_SwipeStart;
        EasyTouch.On_Swipe -= On_Swipe;
        EasyTouch.On_SwipeEnd -= On_SwipeEnd;
        EasyTouch.On_TouchStart2Fingers -= On_TouchStart2Fingers;
        EasyTouch.On_PinchIn -= On_PinchIn;
        EasyTouch.On_PinchOut -= On_PinchOut;
        EasyTouch.On_PinchEnd -= On_PinchEnd;
        EasyTouch.On_Cancel2Fingers -= On_Cancel2Fingers;

        subs = false;
    }
    
    /// <summary>
    /// Dresses the hero by switching child objects of the HeroParts containers.
    /// GetComponentsInChildren&lt;Transform&gt;(true) puts the container itself at index 0, so
    /// variants start at index 1 and the item's icon_id chooses one. For example, a helm with
    /// icon_id 2 shows child 3. The prefab's child order must therefore match the item icon ids.
    /// </summary>
    void GenerateHeroModel(GameObject go)
    {
        // Runs after GenerateHero has set life, so die_fast leaves the hero starting the map with
        // 1 life.
        if (die_fast)
        {
            hero.life = 1;
        }
        bool has_shield = (equipment.GetItem(InvBaseItem.Slot.Shield) != null);
        bool has_bracers = (equipment.GetItem(InvBaseItem.Slot.Bracers) != null);
        bool has_helm = (equipment.GetItem(InvBaseItem.Slot.Helm) != null);
        bool has_chest = (equipment.GetItem(InvBaseItem.Slot.Chest) != null);
        bool has_boots = (equipment.GetItem(InvBaseItem.Slot.Boots) != null);
        bool has_weapon = (equipment.GetItem(InvBaseItem.Slot.Weapon) != null);

        HeroParts hero_parts = go.GetComponent<HeroParts>();
        
        //forearm naked
        hero_parts.C_forearm_NoShield.SetActive(false);

        // shield
        hero_parts.C_Shield_noDefense.SetActive(false);
        foreach (Transform child in hero_parts.C_Shield_noDefense.GetComponentsInChildren<Transform>(true)) {
            child.gameObject.SetActive(false);
        }
        // Three cases for the left arm. With neither item, the bare forearm shows child 1. With a
        // shield, the shield container shows child 1 and the model at 2+icon_id. With bracers
        // only, the forearm container shows child 2 and the bracer at 3+icon_id. A shield takes
        // priority when both are worn.
        if (!has_bracers && !has_shield) {
            foreach (Transform child in hero_parts.C_forearm_NoShield.GetComponentsInChildren<Transform>(true)) {
                child.gameObject.SetActive(false);
            }
            hero_parts.C_Shield_noDefense.SetActive(false);
            hero_parts.C_forearm_NoShield.SetActive(true);
            hero_parts.C_forearm_NoShield.GetComponentsInChildren<Transform>(true) [1].gameObject.SetActive(true);
        } else if (has_shield) {
            foreach (Transform child in hero_parts.C_Shield_noDefense.GetComponentsInChildren<Transform>(true)) {
                child.gameObject.SetActive(false);
            }
            hero_parts.C_Shield_noDefense.SetActive(true);
            hero_parts.C_forearm_NoShield.SetActive(false);
            hero_parts.C_Shield_noDefense.GetComponentsInChildren<Transform>(true) [1].gameObject.SetActive(true);
            InvGameItem item = equipment.GetItem(InvBaseItem.Slot.Shield);
            hero_parts.C_Shield_noDefense.GetComponentsInChildren<Transform>(true) [2 + item.icon_id].gameObject.SetActive(true);
        } else if (has_bracers) {
            foreach (Transform child in hero_parts.C_forearm_NoShield.GetComponentsInChildren<Transform>(true)) {
                child.gameObject.SetActive(false);
            }
            hero_parts.C_Shield_noDefense.SetActive(false);
            hero_parts.C_forearm_NoShield.SetActive(true);
            hero_parts.C_forearm_NoShield.GetComponentsInChildren<Transform>(true) [2].gameObject.SetActive(true);
            InvGameItem item = equipment.GetItem(InvBaseItem.Slot.Bracers);
            hero_parts.C_forearm_NoShield.GetComponentsInChildren<Transform>(true) [3 + item.icon_id].gameObject.SetActive(true);
        }
        // left gauntlet
        if (!has_bracers) {
            hero_parts.C_L_Gauntlet.SetActive(false);
            hero_parts.L_forearm.SetActive(false);
            hero_parts.L_forearm_shackled.SetActive(true);
        } else {
            foreach (Transform child in hero_parts.C_L_Gauntlet.GetComponentsInChildren<Transform>(true)) {
                child.gameObject.SetActive(false);
            }
            InvGameItem item = equipment.GetItem(InvBaseItem.Slot.Bracers);
            hero_parts.C_L_Gauntlet.GetComponentsInChildren<Transform>(true) [1 + item.icon_id].gameObject.SetActive(true);
            hero_parts.C_L_Gauntlet.SetActive(true);
            hero_parts.L_forearm.SetActive(true);
            hero_parts.L_forearm_shackled.SetActive(false);
        }
        // helmet
        if (has_helm) {
            foreach (Transform child in hero_parts.C_Helmet.GetComponentsInChildren<Transform>(true)) {
                child.gameObject.SetActive(false);
            }
            InvGameItem item = equipment.GetItem(InvBaseItem.Slot.Helm);
            hero_parts.C_Helmet.GetComponentsInChildren<Transform>(true) [1 + item.icon_id].gameObject.SetActive(true);
            hero_parts.C_Helmet.SetActive(true);
        } else {
            hero_parts.C_Helmet.SetActive(false);
        }
        // chestplate and shoulders
        if (has_chest) {
            InvGameItem item = equipment.GetItem(InvBaseItem.Slot.Chest);
            foreach (Transform child in hero_parts.C_Chestplate.GetComponentsInChildren<Transform>(true)) {
                child.gameObject.SetActive(false);
            }
            hero_parts.C_Chestplate.GetComponentsInChildren<Transform>(true) [1 + item.icon_id].gameObject.SetActive(true);
            foreach (Transform child in hero_parts.C_L_Shoulder.GetComponentsInChildren<Transform>(true)) {
                child.gameObject.SetActive(false);
            }
            hero_parts.C_L_Shoulder.GetComponentsInChildren<Transform>(true) [1 + item.icon_id].gameObject.SetActive(true);
            foreach (Transform child in hero_parts.C_R_Shoulder.GetComponentsInChildren<Transform>(true)) {
                child.gameObject.SetActive(false);
            }
            hero_parts.C_R_Shoulder.GetComponentsInChildren<Transform>(true) [1 + item.icon_id].gameObject.SetActive(true);
            hero_parts.C_Chestplate.SetActive(true);
            hero_parts.C_L_Shoulder.SetActive(true);
            hero_parts.C_R_Shoulder.SetActive(true);
        } else {
            hero_parts.C_Chestplate.SetActive(false);
            hero_parts.C_L_Shoulder.SetActive(false);
            hero_parts.C_R_Shoulder.SetActive(false);
        }
        // boots
        if (has_boots) {
            InvGameItem item = equipment.GetItem(InvBaseItem.Slot.Boots);
            foreach (Transform child in hero_parts.C_R_leggear.GetComponentsInChildren<Transform>(true)) {
                child.gameObject.SetActive(false);
            }
            hero_parts.C_R_leggear.GetComponentsInChildren<Transform>(true) [1 + item.icon_id].gameObject.SetActive(true);
            foreach (Transform child in hero_parts.C_L_leggear.GetComponentsInChildren<Transform>(true)) {
                child.gameObject.SetActive(false);
            }
            hero_parts.C_L_leggear.GetComponentsInChildren<Transform>(true) [1 + item.icon_id].gameObject.SetActive(true);
            hero_parts.C_R_leggear.SetActive(true);
            hero_parts.C_L_leggear.SetActive(true);
        } else {
            hero_parts.C_R_leggear.SetActive(false);
            hero_parts.C_L_leggear.SetActive(false);
        }
        // weapon
        if (has_weapon) {
            InvGameItem item = equipment.GetItem(InvBaseItem.Slot.Weapon);
            foreach (Transform child in hero_parts.C_Weapon.GetComponentsInChildren<Transform>(true)) {
                child.gameObject.SetActive(false);
            }
            hero_parts.C_Weapon.GetComponentsInChildren<Transform>(true) [1 + item.icon_id].gameObject.SetActive(true);
            hero_parts.C_Weapon.SetActive(true);
        } else {
            // With no weapon equipped, the last child of C_Weapon is shown, so the unarmed model
            // has to stay last in that hierarchy.
            int count = hero_parts.C_Weapon.GetComponentsInChildren<Transform>(true).Length;
            foreach (Transform child in hero_parts.C_Weapon.GetComponentsInChildren<Transform>(true)) {
                child.gameObject.SetActive(false);
            }
            hero_parts.C_Weapon.GetComponentsInChildren<Transform>(true) [count - 1].gameObject.SetActive(true);
            hero_parts.C_Weapon.SetActive(true);
        }

    }

    /// <summary>
    /// Rebuilds combat stats from config base values plus the stats of every equipped item. Life,
    /// damage and stamina add rounded amounts; Math.Round rounds halves to even, so an Armor of
    /// 12.5 adds 12. The percentage chances and the crit multiplier add raw floats. Current life
    /// and energy are not touched, so callers must reset or clamp those themselves.
    /// </summary>
    void ComputeHeroMaxs()
    {
        hero.life_max = config["hero_life"].AsInt;
        hero.energy_max = config["hero_energy"].AsInt;
        hero.damage = config["hero_damage"].AsInt;
        hero.block = 0;
        // Chances are percentages compared against Range(0, 100), so a crit value of 5 means a 5%
        // crit chance before gear.
        hero.crit = 5;
        hero.crit_multiplier = 1.5f;
        hero.doublecoin = 0;
        hero.stun = 0;
        foreach (InvGameItem item in equipment.equippedItems)
        {
            // Empty equipment slots are null entries.
            if (item == null)
            {
                continue;
            }

            foreach (InvStat stat in item.CalculateStats())
            {
                switch (stat.id)
                {
                    case InvStat.Identifier.Armor:
                        hero.life_max += Convert.ToInt32(Math.Round(stat.amount));
                        break;
                    case InvStat.Identifier.Block:
                        hero.block += stat.amount;
                        break;
                    case InvStat.Identifier.CriticalChance:
                        hero.crit += stat.amount;
                        break;
                    case InvStat.Identifier.CriticalDamage:
                        hero.crit_multiplier += stat.amount;
                        break;
                    case InvStat.Identifier.Damage:
                        hero.damage += Convert.ToInt32(Math.Round(stat.amount));
                        break;
                    case InvStat.Identifier.DoubleCoinChance:
                        hero.doublecoin += stat.amount;
                        break;
                    case InvStat.Identifier.Stamina:
                        hero.energy_max += Convert.ToInt32(Math.Round(stat.amount));
                        break;
                    case InvStat.Identifier.StunChance:
                        hero.stun += stat.amount;
                        break;
                    default:
                        Debug.LogError("This is bad!!");
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Replaces the Hero for a new map. It carries over active_items, and it carries over life and
    /// energy when the previous hero still had both. Invisibility is removed here, so it lasts only
    /// until the next map. Must run after GenerateTable, because it reads table[0][0], and before
    /// enemies and quest objects are placed.
    /// </summary>
    void GenerateHero()
    {
        Dictionary<Chest.Type, int> active_items;
        int life_old = 0;
        int energy_old = 0;
        if (hero != null)
        {
            active_items = hero.active_items;
            life_old = hero.life;
            energy_old = hero.energy;
        }
        else
        {
            active_items = new Dictionary<Chest.Type, int>();
        }
        active_items.Remove(Chest.Type.Invisibility);
        hero = new Hero();
        hero.active_items = active_items;
        ComputeHeroMaxs();
        // With no previous hero both old values are 0, so the hero starts full. With the shown
        // config reset_hp is 1 and reset_stamina is 0, so life refills each map while energy
        // carries over; for example, 400/1000 energy stays 400.
        if (life_old <= 0 || energy_old <= 0)
        {
            hero.life = hero.life_max;
            hero.energy = hero.energy_max;
        }
        else
        {
            if (config["reset_hp"].AsInt > 0)
            {
                hero.life = hero.life_max;
            }
            else
            {
                hero.life = life_old;
            }
            if (config["reset_stamina"].AsInt > 0 || energy_old <= 0)
            {
                hero.energy = hero.energy_max;
            }
            else
            {
                hero.energy = energy_old;
            }
        }


        // Spawned at z 90, which equals RemoveFogForTile's depth for row 0, and then moved onto
        // tile (0,0) keeping that z.
        hero.hero = Instantiate(hero_prefab, new Vector3(0, 0, 90), Quaternion.identity) as GameObject;

        hero.hero.transform.position = new Vector3(table[0][0].position.x, table[0][0].position.y, hero.hero.transform.position.z);
        
        hero.tile_x = 0;
        hero.tile_y = 0;
        
        RemoveFogForTile(hero.tile_x, hero.tile_y);
        
        hero.target.z = hero.hero.transform.position.z;
        
        // World position of the Pivot at spawn time. EnemyAttack and HeroAttack use it to place
        // hit texts.
        hero.pivot = hero.hero.GetComponentInChildren<Pivot>().transform.position;
        
        // Marks the start tile, so GetRandomFreeTile never puts an enemy, key, chest, door or
        // block on it.
        table[hero.tile_x][hero.tile_y].contentType = GameTile.TileContentType.Hero;

        GenerateHeroModel(hero.hero);
    }

    /// <summary>
    /// Flood fill from (x,y) over neighbours accepted by walk_path, marking them walked. A door is
    /// marked walked but the fill does not continue through it, so a door counts as reachable
    /// without acting as a passage; blocked tiles stay unwalked. Recursion can go as deep as the
    /// number of open tiles, at most 12 x 8 = 96 with the shown config.
    /// </summary>
    void WalkAll(int x, int y)
    {
        for (int i = -1; i <= 1; i++)
        {
            for (int j = -1; j <= 1; j++)
            {
                if (!walk_path(x, y, i, j))
                {
                    continue;
                }

                int cur_x = x + i;
                int cur_y = y + j;

                if (table[cur_x][cur_y].contentType == GameTile.TileContentType.Door)
                {
                    table[cur_x][cur_y].walked = true;
                }

                if (table[cur_x][cur_y].walked || table[cur_x][cur_y].contentType == GameTile.TileContentType.Blocked || table[cur_x][cur_y].contentType == GameTile.TileContentType.Door)
                {
                    continue;
                }

                table[cur_x][cur_y].walked = true;

                WalkAll(cur_x, cur_y);
            }
        }
    }

    /// <summary>
    /// True when every non-blocked tile can be reached from a random free tile. GenerateQuest calls
    /// it after each trial block, so it must see the current contentType values. It clears every
    /// walked flag first, because the flags from the previous check are stale.
    /// </summary>
    bool CheckTableWalkable()
    {
        for (int x = 0; x < current_level.gridX; x++)
        {
            for (int y = 0; y < current_level.gridY; y++)
            {
                table[x][y].walked = false;
            }
        }
        int start_x, start_y;
        GetRandomFreeTile(out start_x, out start_y);
        table[start_x][start_y].walked = true;
        WalkAll(start_x, start_y);
        for (int x = 0; x < current_level.gridX; x++)
        {
            for (int y = 0; y < current_level.gridY; y++)
            {
                // Hero, door and enemy tiles must be reached too, so a trial block that cuts off
                // any of them is rejected.
                if (!table[x][y].walked && table[x][y].contentType != GameTile.TileContentType.Blocked)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Creates gridX columns of gridY tiles, all Free and all under fog. Tiles are 2 units apart
    /// across and 1.7 units apart down, and odd rows move right by 1; for example, tile (3,1) sits
    /// at x 7, y -1.7. The fog sits at z 50, while the stored position has z 100, where revealed
    /// floor prefabs are placed.
    /// </summary>
    void GenerateTable()
    {
        float tileWidth = 2f;
        float tileHeight = 1.7f;

        //create empty table
        table = new GameTile[current_level.gridX][];
        for (int x = 0; x < current_level.gridX; x++)
        {
            table[x] = new GameTile[current_level.gridY];
        }

        for (int y = 0; y < current_level.gridY; y++)
        {
            float add_x;
            if (y % 2 == 1)
            {
                add_x = tileWidth / 2;
            }
            else
            {
                add_x = 0;
            }

            for (int x = 0; x < current_level.gridX; x++)
            {
                table[x][y] = new GameTile();
                Vector3 position = new Vector3(x * tileWidth + add_x, -y * tileHeight, 50);

                table[x][y].tile = Instantiate(tile_fog, position, Quaternion.identity) as GameObject;
                table[x][y].position = position + new Vector3(0, 0, 50);
                table[x][y].contentType = GameTile.TileContentType.Free;
                table[x][y].in_fog = true;
            }
        }
    }

    /// <summary>
    /// Tries random cells until one is Free, and returns true only then. If no Free tile is left it
    /// keeps looping, so level sizes must leave room for every object placed.
    /// </summary>
    bool GetRandomFreeTile(out int x, out int y)
    {
        while (true)
        {
            int rand_x = UnityEngine.Random.Range(0, current_level.gridX);
            int rand_y = UnityEngine.Random.Range(0, current_level.gridY);

            if (table[rand_x][rand_y].contentType == GameTile.TileContentType.Free)
            {
                x = rand_x;
                y = rand_y;
                return true;
            }
        }
    }

    /// <summary>
    /// Places the door first, then the blocked tiles, then keys and chests. The walkability check
    /// therefore covers the door and enemies already on the grid, and keys and chests land only on
    /// tiles still reachable. Also resets the hero's key count and fixes how many keys the door
    /// needs.
    /// </summary>
    void GenerateQuest()
    {
        int key = 0;
        int chest = 0;

        int x, y;

        if (GetRandomFreeTile(out x, out y))
        {
            table[x][y].contentType = GameTile.TileContentType.Door;
            door = new Door();
            door.tile_x = x;
            door.tile_y = y;
            door.keys = current_level.keys_num;
            hero.keys = 0;
        }

        int count = 0;

        // Each blocked tile gets up to 10000 random tries, and a try is undone when it cuts off
        // any open tile. If one block runs out of tries, count stays at 10000, so the outer loop
        // frees every blocked tile and starts all the placement again.
        do
        {
            for (int _x = 0; _x < current_level.gridX; _x++)
            {
                for (int _y = 0; _y < current_level.gridY; _y++)
                {
                    if (table[_x][_y].contentType == GameTile.TileContentType.Blocked)
                    {
                        table[_x][_y].contentType = GameTile.TileContentType.Free;
                    }
                }
            }

            for (int block = 0; block < current_level.blocked_num; block++)
            {
                count = 0;
                do
                {
                    count++;
                    
                    GetRandomFreeTile(out x, out y);
                    
                    table[x][y].contentType = GameTile.TileContentType.Blocked;
                    if (!CheckTableWalkable())
                    {
                        table[x][y].contentType = GameTile.TileContentType.Free;
                    }
                    else
                    {
                        break;
                    }
                } while (count < 10000);
                if (count == 10000)
                {
                    break;
                }
            }
        } while (count == 10000);

        // Sized to keys_num, the same number stored as door.keys, so collecting every key on the
        // map opens the door.
        keys = new Key[current_level.keys_num];

        for (; key < current_level.keys_num; key++)
        {
            if (!GetRandomFreeTile(out x,out y))
            {
                break;
            }
            
            table[x][y].contentType = GameTile.TileContentType.Key;
            keys[key] = new Key();
            keys[key].tile_x = x;
            keys[key].tile_y = y;
        }

        chests = new Chest[current_level.chest_num];

        for (; chest < current_level.chest_num; chest++)
        {
            if (!GetRandomFreeTile(out x,out y))
            {
                break;
            }
            table[x][y].contentType = GameTile.TileContentType.Chest;
            chests[chest] = new Chest();
            chests[chest].tile_x = x;
            chests[chest].tile_y = y;
        }
    }

    /// <summary>
    /// Rolls each enemy's tier from level_level using a 0-100 draw: below 40 is one tier lower,
    /// below 70 two lower, below 90 three lower, and otherwise at level. Lower tiers get less XP
    /// and a smaller coin chance. tab then picks the prefab type from table_level and sets damage
    /// 8+2*tab (capped at 68) and life 30+10*tab (capped at 330), each changed by that type's
    /// percentage.
    /// </summary>
    void GenerateEnemies(int level_level)
    {
        int[] table_level = new int[]{1,2,3,4,5,6,7,8,2,4,9,10,3,11,6,7,1,12,9,5,8,4,1,10,7,2,12,5,9,13,8,6,2,7,3,11,14,12,5,1,13,9,8,4,15,10,3,13,1,14,8,5,6,15,11,7,13,10,2,14,9,11,4,15,3,13,14,10,15,12,14,6,11,15,12};
        int[] health_k = new int[]{0,10,-8,-14,-23,-7,-5,-13,-21,17,-4,21,10,20,-12}; //%
        int[] damage_k = new int[]{0, -10,8,14,23,7,5,13,21,-17,4,-21,0,-20,12}; //%

        int x, y;
        int enemy = 0;
        enemies = new Enemy[current_level.enemy_num];
        for (; enemy < current_level.enemy_num; enemy++)
        {
            if (!GetRandomFreeTile(out x,out y))
            {
                break;
            }
            
            table[x][y].contentType = GameTile.TileContentType.Enemy;
            enemies[enemy] = new Enemy();
            enemies[enemy].tile_x = x;
            enemies[enemy].tile_y = y;
            float rand = UnityEngine.Random.Range(0f, 100f);
            // Example at level_level 5 with a draw of 55: tab 3, xp 6, coin chance 25-4*0.5 = 23.
            // Type is table_level[3]-1 = 3. Damage 14 + round(14*14/100) = 16, life 60 +
            // round(60*-14/100) = 52, level 3.
            int tab = level_level;
            enemies[enemy].xp = 10;
            enemies[enemy].coin_chance = config["coin_base_max"].AsFloat;
            if (rand < 40)
            {
                tab -= 1;
                enemies[enemy].xp = 8;
                enemies[enemy].coin_chance = config["coin_base_max_1"].AsFloat - (level_level - 1) * config["coin_k1"].AsFloat;
                if (enemies[enemy].coin_chance < config["coin_min_max_1"].AsFloat)
                {
                    enemies[enemy].coin_chance = config["coin_min_max_1"].AsFloat;
                }
            }
            else if (rand < 70)
            {
                tab -= 2;
                enemies[enemy].xp = 6;
                enemies[enemy].coin_chance = config["coin_base_max_2"].AsFloat - (level_level - 1) * config["coin_k2"].AsFloat;
                if (enemies[enemy].coin_chance < config["coin_min_max_2"].AsFloat)
                {
                    enemies[enemy].coin_chance = config["coin_min_max_2"].AsFloat;
                }
            }
            else if (rand < 90)
            {
                tab -= 3;
                enemies[enemy].xp = 5;
                enemies[enemy].coin_chance = config["coin_base_max_3"].AsFloat - (level_level - 1) * config["coin_k3"].AsFloat;
                if (enemies[enemy].coin_chance < config["coin_min_max_3"].AsFloat)
                {
                    enemies[enemy].coin_chance = config["coin_min_max_3"].AsFloat;
                }
            }
            // Above level_level 1 the tier cannot drop below 1, and a clamped enemy gets xp 8 and
            // a flat 25% coin chance. At level_level 0 or 1 the floor is 0, and the coin chance
            // follows the tier-one rule.
            if (level_level > 1)
            {
                if (tab < 1)
                {
                    tab = 1;
                    enemies[enemy].xp = 8;
                    enemies[enemy].coin_chance = 25;
                }
            }
            else
            {
                if (tab < 0)
                {
                    tab = 0;
                    enemies[enemy].xp = 8;
                    enemies[enemy].coin_chance = config["coin_base_max_1"].AsFloat - (level_level - 1) * config["coin_k1"].AsFloat;
                    if (enemies[enemy].coin_chance < config["coin_min_max_1"].AsFloat)
                    {
                        enemies[enemy].coin_chance = config["coin_min_max_1"].AsFloat;
                    }
                }
            }
            // The first two enemies of every map are always full strength: tier equal to
            // level_level, xp 10 and the base coin chance.
            if (enemy < 2)
            {
                tab = level_level;
                enemies[enemy].xp = 10;
                enemies[enemy].coin_chance = config["coin_base_max"].AsFloat;
            }

            // tab wraps around table_level, so very high levels reuse earlier entries. Table
            // values start at 1, hence the minus one to get a prefab index.
            enemies[enemy].type = table_level[tab % table_level.Length] - 1;
            // Works out to a value from 1 to 4, and RemoveFogForTile uses it in the sorting layer
            // name "Enem"+level, so layers Enem1 to Enem4 and their _rot forms must exist.
            enemies[enemy].level = level_level - tab + 1;

            enemies[enemy].damage = 8 + 2 * tab;
            if (enemies[enemy].damage > 68)
            {
                enemies[enemy].damage = 68;
            }
            // The percentage is applied after the cap and then rounded. For example, damage 20
            // with damage_k -17 becomes 20 + round(-3.4) = 17.
            enemies[enemy].damage += Convert.ToInt32(Math.Round((damage_k[enemies[enemy].type]) * enemies[enemy].damage / 100f));
            
            enemies[enemy].life_max = 30 + 10 * tab; //30 40 50 60 ...
            if (enemies[enemy].life_max > 330)
            {
                enemies[enemy].life_max = 330;
            }
            enemies[enemy].life_max += Convert.ToInt32(Math.Round((health_k[enemies[enemy].type]) * enemies[enemy].life_max / 100f));
            enemies[enemy].life = enemies[enemy].life_max;
        }
    }

    /// <summary>
    /// Reveals one tile once. It fades and destroys the fog over 0.25 seconds, places a random
    /// floor or blocked prefab at the stored position, and spawns the object for whatever occupies
    /// the tile. Enemies, keys, chests and the door get a GameObject only here, so code that
    /// touches those objects must allow null for tiles never revealed.
    /// </summary>
    void RemoveFogForTile(int cur_x, int cur_y)
    {
        if (!table[cur_x][cur_y].in_fog)
        {
            return;
        }
        iTween.FadeTo(table[cur_x][cur_y].tile, 0, 0.25f);
        Destroy(table[cur_x][cur_y].tile, 0.25f);
        if (table[cur_x][cur_y].contentType != GameTile.TileContentType.Blocked)
        {
            table[cur_x][cur_y].tile = Instantiate(tile_prefabs[UnityEngine.Random.Range(0, tile_prefabs.Length)], table[cur_x][cur_y].position, Quaternion.identity) as GameObject;
        }
        else
        {
            table[cur_x][cur_y].tile = Instantiate(blocked_prefabs[UnityEngine.Random.Range(0, blocked_prefabs.Length)], table[cur_x][cur_y].position, Quaternion.identity) as GameObject;
        }
        table[cur_x][cur_y].in_fog = false;

        Vector3 z_position = table[cur_x][cur_y].position;
        // Each lower row gets a z 2 units smaller, so it draws in front. MoveHeroTo shifts the
        // hero's z by the same 2 per row moved.
        z_position.z = 90 - cur_y * 2;
        switch (table[cur_x][cur_y].contentType)
        {
            case GameTile.TileContentType.Free:

                break;
            case GameTile.TileContentType.Enemy:
                
                // Objects are found by tile coordinates because the arrays store positions, not
                // references from the table.
                int enemy_id = FindEnemyAt(cur_x, cur_y);
                enemies[enemy_id].enemy = Instantiate(enemy_prefabs[enemies[enemy_id].type], z_position, Quaternion.identity) as GameObject;

                foreach (SpriteRenderer child in enemies[enemy_id].enemy.GetComponentsInChildren<SpriteRenderer>(true)) {
                    child.sortingLayerName = "Enem" + enemies[enemy_id].level;
                }

                enemies[enemy_id].pivot = enemies[enemy_id].enemy.GetComponentInChildren<Pivot>().transform.position;
                
                // The bar is an NGUI child of Lifebars that follows the enemy's Pivot. UpdateUI
                // fills it and KillEnemy destroys it.
                enemies[enemy_id].lifebar = NGUITools.AddChild(Lifebars, lifebar_prefab);
                enemies[enemy_id].lifebar.GetComponent<FollowTarget>().target = enemies[enemy_id].enemy.GetComponentInChildren<Pivot>().transform;
                
                break;
            case GameTile.TileContentType.Key:
                
                int key_id = FindKeyAt(cur_x, cur_y);
                keys[key_id].key = Instantiate(key_prefab, z_position, Quaternion.identity) as GameObject;
                
                break;
            case GameTile.TileContentType.Chest:
                
                int chest_id = FindChestAt(cur_x, cur_y);
                chests[chest_id].chest = Instantiate(chest_prefab, z_position, Quaternion.identity) as GameObject;

                break;
            case GameTile.TileContentType.Door:
                // The door is raised 0.2 units above the tile centre.
                z_position.y += 0.2f;
                door.door = Instantiate(door_prefab, z_position, Quaternion.identity) as GameObject;

                break;
            case GameTile.TileContentType.Hero:

                break;
            case GameTile.TileContentType.Blocked:

                break;
            default:
                Debug.LogError("This is not right!!!");
                break;
        }
    }

    /// <summary>
    /// Neighbour test for the staggered grid. From (x,y), the offset (i,j) is accepted when it
    /// stays on the grid and, for a row change, i is 0 or points toward the side the row is
    /// shifted. Even rows reach x-1 and x on adjacent rows, and odd rows reach x and x+1; from
    /// (2,1), the row above gives (2,0) and (3,0). (0,0) passes too, so callers also see the tile
    /// itself.
    /// </summary>
    private bool walk_path(int x, int y, int i, int j)
    {
        int add_x = y % 2;

        if (add_x == 0 && j != 0 && i == 1)
        {
            return false;
        }
        if (add_x == 1 && j != 0 && i == -1)
        {
            return false;
        }
        int cur_x = x + i;
        int cur_y = y + j;
        if (cur_x < 0 || cur_x >= current_level.gridX)
        {
            return false;
        }
        if (cur_y < 0 || cur_y >= current_level.gridY)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reveals every tile within depth steps. It walks every path and so revisits tiles, but
    /// RemoveFogForTile returns early for tiles already revealed. With depth 2 from RemoveFog, the
    /// hero sees two rings of neighbours.
    /// </summary>
    void RemoveFogArround(int x, int y, int depth)
    {
        if (depth == 0)
        {
            return;
        }

        for (int i = -1; i <= 1; i++)
        {
            for (int j = -1; j <= 1; j++)
            {
                if (!walk_path(x, y, i, j))
                {
                    continue;
                }

                int cur_x = x + i;
                int cur_y = y + j;
                
                RemoveFogForTile(cur_x, cur_y);

                RemoveFogArround(cur_x, cur_y, depth - 1);
            }
        }
    }

    void RemoveFog(bool all = false)
    {
        if (all)
        {
            for (int x = 0; x < current_level.gridX; x++)
            {
                for (int y = 0; y < current_level.gridY; y++)
                {
                    RemoveFogForTile(x, y);
                }
            }
        }
        else
        {
            RemoveFogArround(hero.tile_x, hero.tile_y, 2);
        }
    }

    /// <summary>
    /// OnEnable has already loaded the save, so the main menu can read saves.sound at once.
    /// </summary>
    void Start()
    {
        GA.API.Design.NewEvent("StartGame");
        OpenMainMenuButton_ex();
    }

    /// <summary>
    /// Levels 1 to 3 use the minimum map size and fixed contents. blocked_num is
    /// gridX*gridX*blocked_k/100; with the shown config that is 7*7*15/100 = 7.35, rounded to 7.
    /// </summary>
    void GenerateTutorialLevel(int level)
    {
        current_level.gridX = config["map_min_w"].AsInt;
        current_level.gridY = config["map_min_h"].AsInt;
        int blocked_k = config["map_blocked_base"].AsInt;
        current_level.blocked_num = Convert.ToInt32(Math.Round((current_level.gridX * current_level.gridX * blocked_k / 100f)));
        if (level == 1)
        {
            current_level.keys_num = 1;
            current_level.chest_num = 0;
            current_level.enemy_num = 0;
        }
        if (level == 2)
        {
            current_level.keys_num = 1;
            current_level.chest_num = 0;
            current_level.enemy_num = 2;
        }
        if (level == 3)
        {
            current_level.keys_num = 1;
            current_level.chest_num = 1;
            current_level.enemy_num = 5;
        }
    }

    /// <summary>
    /// Levels below 4 use the tutorial layouts. From level 4 on the map number restarts at 1
    /// (level-3), and each level adds one column and one row up to the max size. For example, saved
    /// level 6 gives map number 3 and a 9x7 grid. Monster percentage is 10+round(0.8) = 11, giving
    /// round(6.93) = 7 enemies. Blocked percentage is 15+round(2.4) = 17, giving round(10.71) = 11
    /// blocks. Keys are 1 (3 &lt;= map_last_1key) and chests 2.
    /// </summary>
    void GenerateLevel(int level)
    {
        current_level = new Level();

        if (level < 4)
        {
            GenerateTutorialLevel(level);
            return;
        }
        level -= 3;

        current_level.gridX = level + config["map_min_w"].AsInt -1;
        if (current_level.gridX > config["map_max_w"].AsInt)
        {
            current_level.gridX = config["map_max_w"].AsInt;
        }
        
        current_level.gridY = level + config["map_min_h"].AsInt -1;
        if (current_level.gridY > config["map_max_h"].AsInt)
        {
            current_level.gridY = config["map_max_h"].AsInt;
        }

        int enemy_k = config["map_monster_base"].AsInt + Convert.ToInt32(Math.Round(config["map_monster_k"].AsFloat*(level - 1)));
        if (enemy_k > config["map_monster_max"].AsInt)
        {
            enemy_k = config["map_monster_max"].AsInt;
        }
        current_level.enemy_num = Convert.ToInt32(Math.Round(current_level.gridX * current_level.gridY * enemy_k / 100f));

        int blocked_k = config["map_blocked_base"].AsInt + Convert.ToInt32(Math.Round(config["map_blocked_k"].AsFloat*(level - 1)));
        if (blocked_k > config["map_blocked_max"].AsInt)
        {
            blocked_k = config["map_blocked_max"].AsInt;
        }
        current_level.blocked_num = Convert.ToInt32(Math.Round(current_level.gridX * current_level.gridY * blocked_k / 100f));

        current_level.keys_num = 3;
        if (level <= config["map_last_1key"].AsInt)
        {
            current_level.keys_num = 1;
        }
        else if (level <= config["map_last_2key"].AsInt)
        {
            current_level.keys_num = 2;
        }

        current_level.chest_num = 4;
        if (level <= config["map_last_2chest"].AsInt)
        {
            current_level.chest_num = 2;
        }
        else if (level <= config["map_last_3chest"].AsInt)
        {
            current_level.chest_num = 3;
        }
    }

    /// <summary>
    /// Works out the pan limits. It places this transform first at the last tile and then at the
    /// origin, reads Camera.main's viewport corners each time, moves them 4 units inward, and
    /// finally restores the original position. Update keeps x between top_left.x and bot_right.x
    /// and y between bot_right.y and top_left.y. The result depends on the current zoom, so the
    /// pinch handlers call it again.
    /// </summary>
    void ComputeCorners()
    {
        Vector3 self_pos = transform.position;
        transform.position = new Vector3(
            table[current_level.gridX - 1][current_level.gridY - 1].position.x,
            table[current_level.gridX - 1][current_level.gridY - 1].position.y,
            -10);
        transform.position = Camera.main.ViewportToWorldPoint(new Vector3(0f, 1, 0));
        transform.position -= new Vector3(-4f, 4f, 0);
        bot_right = transform.position;
        transform.position = new Vector3(0, 0, -10);
        transform.position = Camera.main.ViewportToWorldPoint(new Vector3(1, 0, 0));
        transform.position += new Vector3(-4f, 4f, 0);
        top_left = transform.position;
        transform.position = self_pos;
    }

    /// <summary>
    /// Turns every top-level menu off, then turns on only the requested one; null leaves everything
    /// hidden.
    /// </summary>
    void HideAllBut(GameObject go)
    {
        NGUITools.SetActive(MainMenu, false);
        NGUITools.SetActive(ResetPanel.gameObject, false);
        NGUITools.SetActive(TutorialMenu, false);
        NGUITools.SetActive(PackMenu, false);
        NGUITools.SetActive(EquipMenu, false);
        NGUITools.SetActive(GameGUI, false);
        NGUITools.SetActive(CatMenu, false);

        if (go != null)
        {
            NGUITools.SetActive(go, true);
        }
    }
    
    /// <summary>
    /// Builds and starts a map for saves.level; GenerateLevel must have set current_level first.
    /// The snapshot is taken before play, the table is built before corners, hero and placement,
    /// and the hero tile is marked before other objects claim Free tiles. Fog is lifted last, so
    /// revealed tiles spawn their contents. Saved levels up to 4 first show that level's tutorial
    /// page and leave input off.
    /// </summary>
    void StartLevel()
    {
        Camera.main.orthographicSize = 4;
        prev_save = new SaveInfo(saves);

        GenerateTable();

        ComputeCorners();
        transform.position = top_left;

        GenerateHero();

        // Enemy strength: saved levels 1 to 3 give 0, level 4 gives 1, and level 10 gives 7.
        GenerateEnemies(saves.level - 3 < 1 ? 0 : saves.level - 3);

        GenerateQuest();

        RemoveFog(hide_fog);

        UpdateUI();

        if (saves.level <= 4)
        {
            OpenTutorialMenu();
        }
        else
        {
            HideAllBut(GameGUI);

            SubscribeEvent();
            if (saves.sound)
            {
                Sound.clip = GameOverSound;
                Sound.Play();
            }
        }
        
        // The clip is changed only when it differs, so music already playing is not restarted.
        if (saves.sound && audio.clip != CombatMusic)
        {
            audio.clip = CombatMusic;
            audio.Play();
        }

        ObjectPickup.Clear();

        UITooltip.ShowText(null);

        GA.API.Design.NewEvent("game:playMap", saves.level);

        CompleteMission(Mission.Event.START_MAP);
    }

    /// <summary>
    /// Destroys every scene object of the current map but keeps the arrays and current_level. It
    /// loops using current_level's counts, so it must run before GenerateLevel replaces
    /// current_level. Objects never revealed are null and are skipped.
    /// </summary>
    void DestroyAll()
    {
        if (table != null)
        {
            for (int x = 0; x < current_level.gridX; x++)
            {
                if (table[x] != null)
                {
                    for (int y = 0; y < current_level.gridY; y++)
                    {
                        if (table[x][y] != null && table[x][y].tile != null)
                        {
                            Destroy(table[x][y].tile);
                        }
                    }
                }
            }
        }

        if (hero != null && hero.hero != null)
        {
            Destroy(hero.hero);
        }

        if (enemies != null)
        {
            for (int i = 0; i < current_level.enemy_num; i++)
            {
                if (enemies[i].lifebar != null) {
                    Destroy(enemies[i].lifebar);
                }
                if (enemies[i].enemy != null) {
                    Destroy(enemies[i].enemy);
                }
            }
        }

        if (keys != null)
        {
            for (int i = 0; i < current_level.keys_num; i++)
            {
                if (keys[i].key != null)
                {
                    Destroy(keys[i].key);
                }
            }
        }
        
        if (chests != null)
        {
            for (int i = 0; i < current_level.chest_num; i++)
            {
                if (chests[i].chest != null)
                {
                    Destroy(chests[i].chest);
                }
            }
        }
        
        if (door != null && door.door != null)
        {
            Destroy(door.door);
        }
    }

    /// <summary>
    /// Refreshes the HUD from hero, saves and the enemy list. It reads door and hero, so it works
    /// only once a map exists, and it is called after nearly every state change.
    /// </summary>
    void UpdateUI()
    {
        UILife.sliderValue = 1f * hero.life / hero.life_max;
        UILifeText.text = hero.life + "/" + hero.life_max;
        UIEnergy.sliderValue = 1f * hero.energy / hero.energy_max;
        UIEnergyText.text = hero.energy + "/" + hero.energy_max;
        
        int sum = 0;
        int hero_level = GetHeroLevel(ref sum);
        // The first call stores the current level as a baseline, so a level-up analytics event is
        // sent only for later gains.
        if (pre_hero_level == 0)
        {
            pre_hero_level = hero_level;
        }
        if (hero_level > pre_hero_level)
        {
            GA.API.Design.NewEvent("game:hero_level", hero_level);
            pre_hero_level = hero_level;
        }
        // XP shown inside the current level. For example, 700 XP gives level 2 with 500 already
        // spent, so the bar reads 200/550 (1*50+500).
        int xp_needed = (hero_level - 1) * config["hero_k_lvl"].AsInt + config["hero_xp_lvl2"].AsInt;
        int xp_has = saves.hero_xp - sum;
        XP.sliderValue = 1f * xp_has / xp_needed;
        XPText.text = xp_has + "/" + xp_needed;

        // Key icon by count from 0 to 4; any other count keeps the previous sprite.
        switch (hero.keys)
        {
            case 0:
                button_icons[0].spriteName = "key empty";
                break;
            case 1:
                button_icons[0].spriteName = "1key";
                break;
            case 2:
                button_icons[0].spriteName = "2keys";
                break;
            case 3:
                button_icons[0].spriteName = "3keys";
                break;
            case 4:
                button_icons[0].spriteName = "4keys";
                break;
        }
        button_icons[0].MakePixelPerfect();
        KeysText.text = hero.keys + "/" + door.keys;
        
        CoinsText.text = saves.coins + "";
        LevelText.text = "Level " + hero_level;

        if (enemies != null)
        {
            for (int i = 0; i < current_level.enemy_num; i++)
            {
                if (enemies[i] != null && enemies[i].lifebar)
                {
                    if (enemies[i].lifebar.GetComponent<UISlider>() != null)
                    {
                        enemies[i].lifebar.GetComponent<UISlider>().sliderValue = 1f * enemies[i].life / enemies[i].life_max;
                    }
                    if (enemies[i].lifebar.GetComponentInChildren<UILabel>() != null)
                    {
                        // Enemy life numbers appear only when zoomed in to orthographic size 2 or
                        // less; otherwise the label is blanked.
                        if (camera.orthographicSize <= 2)
                        {
                            enemies[i].lifebar.GetComponentInChildren<UILabel>().text = enemies[i].life + "/" + enemies[i].life_max;
                        }
                        else
                        {
                            enemies[i].lifebar.GetComponentInChildren<UILabel>().text = string.Empty;
                        }
                    }
                }
            }
        }

        string temp = string.Empty;
        // Lists active power-ups. Stacking items show their count, and one-off items show only
        // their name.
        foreach (Chest.Type luck in hero.active_items.Keys)
        {
            switch (luck)
            {
                case Chest.Type.Attack:
                    temp += "Base attack +" + 10 * hero.active_items[luck] + "%\n";
                    break;
                case Chest.Type.FirstHit:
                case Chest.Type.DoubleCoin:
                case Chest.Type.Invisibility:
                case Chest.Type.XPBonus:
                    temp += Chest.GetName(luck) + "\n";
                    break;
                case Chest.Type.DoubleDamage:
                case Chest.Type.TripleDamage:
                case Chest.Type.Block:
                    temp += Chest.GetName(luck) + " x" + hero.active_items[luck] + "\n";
                    break;
            }
        }
        // The bracketed hex codes are NGUI colour tags for the heading and the list.
        if (temp == string.Empty)
        {
            TemporaryItems.text = temp;
        }
        else
        {
            TemporaryItems.text = "[fff630]Special Powers:\n[FFFFFF]" + temp;
        }
    }

    Vector3 top_left;
    Vector3 bot_right;

    Gesture last_gesture;
    /// <summary>
    /// Public but reset to zero at the end of every Update, so it holds values only within one
    /// frame.
    /// </summary>
    public Vector3 camera_speed = new Vector3(0, 0, 0);
    /// <summary>
    /// Last non-zero swipe movement in world units. Update replays it as a fling that decays each
    /// frame.
    /// </summary>
    Vector3 touchDeltaPosition_glob;
    /// <summary>
    /// Time over which that movement was measured, grown by frames with no movement so that a pause
    /// before release slows the fling.
    /// </summary>
    float touchDeltaTime;
    float prev_touchDeltaTime;

    /// <summary>
    /// Moves the camera only after a gesture ends. On each axis, a camera past a limit is lerped
    /// back at a rate of twice the overshoot, recomputed every frame; for example, 1.5 units past
    /// top_left.x gives rate 3. When no axis needs correcting, the stored swipe delta continues as
    /// a fling. A frame ending with both speeds at zero clears not_ui_event and stops all motion.
    /// </summary>
    void Update()
    {
        if (!not_ui_event)
        {
            camera_speed = Vector3.zero;
            return;
        }
        if (transform.position.x < top_left.x)
        {
            if (camera_speed.x == 0)
            {
                camera_speed.x = (top_left.x - transform.position.x) * 2;
            }
            Vector3 temp = transform.position;
            temp.x = top_left.x;
            transform.position = Vector3.Lerp(transform.position, temp, camera_speed.x * Time.deltaTime);
            if (transform.position.x == top_left.x)
            {
                camera_speed.x = 0;
            }
        }
        else if (transform.position.x > bot_right.x && transform.position.x != top_left.x)
        {
            if (camera_speed.x == 0)
            {
                camera_speed.x = (transform.position.x - bot_right.x) * 2;
            }
            Vector3 temp = transform.position;
            temp.x = bot_right.x;
            transform.position = Vector3.Lerp(transform.position, temp, camera_speed.x * Time.deltaTime);
            if (transform.position.x == bot_right.x)
            {
                camera_speed.x = 0;
            }
        }
        else
        {
            camera_speed.x = 0;
        }

        if (transform.position.y > top_left.y)
        {
            if (camera_speed.y == 0)
            {
                camera_speed.y = (transform.position.y - top_left.y) * 2;
            }
            Vector3 temp = transform.position;
            temp.y = top_left.y;
            transform.position = Vector3.Lerp(transform.position, temp, camera_speed.y * Time.deltaTime);
            if (transform.position.y == top_left.y)
            {
                camera_speed.y = 0;
            }
        }
        else if (transform.position.y < bot_right.y && transform.position.y != top_left.y)
        {
            if (camera_speed.y == 0)
            {
                camera_speed.y = (bot_right.y - transform.position.y) * 2;
            }
            Vector3 temp = transform.position;
            temp.y = bot_right.y;
            transform.position = Vector3.Lerp(transform.position, temp, camera_speed.y * Time.deltaTime);
            if (transform.position.y == bot_right.y)
            {
                camera_speed.y = 0;
            }
        }
        else
        {
            camera_speed.y = 0;
        }

        if (camera_speed.x == 0 && camera_speed.y == 0)
        {
            if (touchDeltaPosition_glob != Vector3.zero)
            {
                // Turns the swipe into a velocity: for example, 0.3 units over 0.02 s is 15 units
                // per second, or 0.25 units in a 60 fps frame. The delta then decays toward zero
                // by 8*deltaTime each frame.
                camera_speed = touchDeltaPosition_glob / touchDeltaTime * Time.deltaTime;
                transform.Translate(camera_speed.x, camera_speed.y, 0, transform);
                touchDeltaPosition_glob = Vector3.Lerp(touchDeltaPosition_glob, Vector3.zero, 8 * Time.deltaTime);
            }
        }
        else
        {
            // Any edge correction cancels the fling, so the spring-back is not fought by leftover
            // swipe speed.
            touchDeltaPosition_glob = Vector3.zero;
        }
        if (camera_speed.x == 0 && camera_speed.y == 0)
        {
            not_ui_event = false;
        }
        camera_speed = Vector3.zero;
    }

    /// <summary>
    /// Fades the transition in and stores the method the tween calls once the screen is covered.
    /// That method rebuilds the screen and calls FinishAnim to fade out. Only one name is stored,
    /// so a second StartAnim before the first finishes replaces the callback.
    /// </summary>
    void StartAnim(string func)
    {
        NGUITools.SetActive(Transition, true);
        tweens.callWhenFinished = func;
        tweens.Play(true);
    }

    /// <summary>
    /// Plays the fade backwards and names the method to call once it is clear. ResetPanelAnimInfo
    /// is passed here so the bar animations start only when the panel is visible.
    /// </summary>
    void FinishAnim(string cb)
    {
        tweens.callWhenFinished = cb;
        tweens.Play(false);
    }

    void FinishAnim()
    {
        FinishAnim("FinishAnim_ex");
    }

    void FinishAnim_ex()
    {
        NGUITools.SetActive(Transition, false);
    }

    void ResetLevel()
    {
        GA.API.Design.NewEvent("inventory:click:StartGame");
        StartAnim("ResetLevel_ex");
    }

    /// <summary>
    /// Restarts after a death or reset. DestroyAll runs first because it loops over the old map's
    /// counts. Active items and item slots 1 to 4 are cleared; slot 0, the key icon, stays.
    /// Missions are paid and the per-game counters zeroed, then ComputeStartLevel picks the restart
    /// level before the map is built.
    /// </summary>
    void ResetLevel_ex()
    {
        DestroyAll();

        if (hero != null)
        {
            hero.active_items = new Dictionary<Chest.Type, int>();
        }
        for (int i = 1; i < 5; i++)
        {
            button_items[i] = Chest.Type._Last;
            button_icons[i].gameObject.SetActive(false);
        }

        ResetMissions();

        ComputeStartLevel();
        GenerateLevel(saves.level);
        StartLevel();

        FinishAnim();
    }

    void QuitButton()
    {
        GA.API.Design.NewEvent("mainMenu:click:Quit");
        Application.Quit();
    }

    void ShowCredits()
    {
        GA.API.Design.NewEvent("mainMenu:click:Credits");
    }

    /// <summary>
    /// Saved levels up to 4 go straight into play; later ones open the shop first.
    /// </summary>
    void StartButtonMainMenu()
    {
        GA.API.Design.NewEvent("mainMenu:click:Play");
        if (saves.level <= 4)
        {
            StartButton();
        }
        else
        {
            StartAnim("OpenBuyPannelButton_ex");
        }
    }

    /// <summary>
    /// Pressed while the results bars are still animating, this only sets stop_anims to skip them;
    /// the next press starts the level.
    /// </summary>
    void StartButton()
    {
        if (!stop_anims)
        {
            stop_anims = true;
            return;
        }
        StartAnim("StartButton_ex");
    }

    void StartButton_ex()
    {
        DestroyAll();
        GenerateLevel(saves.level);
        StartLevel();
        FinishAnim();
    }

    /// <summary>
    /// Quitting from pause counts like a death for the ad schedule.
    /// </summary>
    void OpenMainMenuButtonFromPause()
    {
        death_count++;
        StartAnim("OpenMainMenuButton_ex");
    }

    void OpenMainMenuButton()
    {
        StartAnim("OpenMainMenuButton_ex");
    }

    int pre_hero_level;

    void OpenMainMenuButton_ex()
    {
        HideAllBut(MainMenu);

        UITooltip.ShowText(null);
        GA.API.Design.NewEvent("mainMenu:showMenu");
        if (saves.sound && audio.clip != MainMenuMusic)
        {
            audio.clip = MainMenuMusic;
            audio.Play();
        }
        FinishAnim();
    }

    /// <summary>
    /// stop_anims false lets the panel's bar coroutines play instead of jumping to the end.
    /// </summary>
    void OpenResetPanel()
    {
        stop_anims = false;
        StartAnim("OpenResetPanel_ex");
        
    }

    /// <summary>
    /// CheckCompletedMissions runs first, so finished missions are paid and replaced in saves. The
    /// bars are then drawn from prev_save, the state at level start, and ResetPanelAnimInfo
    /// animates them to saves after the fade. Button 0 is the death view's button and button 4 is
    /// the share button.
    /// </summary>
    void OpenResetPanel_ex()
    {
        UnsubscribeEvent();
        HideAllBut(ResetPanel.gameObject);
        
        CheckCompletedMissions();
        UILabel label = ResetPanel.GetComponentInChildren<UILabel>();
        label.text = "you died";
        UICheckbox[] checkboxes = ResetPanel.GetComponentsInChildren<UICheckbox>(true);
        NGUITools.SetActive(checkboxes[0].gameObject, false);
        UIButton[] buttons = ResetPanel.GetComponentsInChildren<UIButton>(true);
        NGUITools.SetActive(buttons[0].gameObject, true);
        NGUITools.SetActive(buttons[1].gameObject, false);
        NGUITools.SetActive(buttons[2].gameObject, false);
        NGUITools.SetActive(buttons[3].gameObject, false);
        NGUITools.SetActive(buttons[4].gameObject, can_record);
        NGUITools.SetActive(buttons[5].gameObject, false);

        ResetPanelAddInfo_old();
        FinishAnim("ResetPanelAnimInfo");
    }

    /// <summary>
    /// Fills slider 0 with hero XP and sliders 1 to 3 with missionsA[0], missionsB[0] and
    /// missionsA[1] from prev_save, the order ResetPanelAnimInfo_ex animates.
    /// </summary>
    void ResetPanelAddInfo_old()
    {
        UISlider[] labels = ResetPanel.GetComponentsInChildren<UISlider>(true);
        int sum = 0;
        int hero_level = GetHeroLevel(prev_save.hero_xp, ref sum);
        int xp_needed = (hero_level - 1) * config["hero_k_lvl"].AsInt + config["hero_xp_lvl2"].AsInt;
        int xp_has = prev_save.hero_xp - sum;
        UISlider temp = labels[0];
        temp.sliderValue = 1f * xp_has / xp_needed;
        temp.GetComponentInChildren<UILabel>().text = "hero level " + hero_level;
        temp = labels[1];
        temp.GetComponentInChildren<UILabel>().text = prev_save.missionsA[0].GetName();
        temp.sliderValue = 1f * prev_save.missionsA[0].completed / prev_save.missionsA[0].max;
        temp = labels[2];
        temp.GetComponentInChildren<UILabel>().text = prev_save.missionsB[0].GetName();
        temp.sliderValue = 1f * prev_save.missionsB[0].completed / prev_save.missionsB[0].max;
        temp = labels[3];
        temp.GetComponentInChildren<UILabel>().text = prev_save.missionsA[1].GetName();
        temp.sliderValue = 1f * prev_save.missionsA[1].completed / prev_save.missionsA[1].max;
        UICheckbox[] checkboxes = ResetPanel.GetComponentsInChildren<UICheckbox>(true);
        checkboxes[0].isChecked = saves.fast_game;
    }
    
    /// <summary>
    /// Same layout from the current saves, used by the pause view, where nothing animates.
    /// </summary>
    void ResetPanelAddInfo_new()
    {
        UISlider[] labels = ResetPanel.GetComponentsInChildren<UISlider>(true);
        int sum = 0;
        int hero_level = GetHeroLevel(ref sum);
        int xp_needed = (hero_level - 1) * config["hero_k_lvl"].AsInt + config["hero_xp_lvl2"].AsInt;
        int xp_has = saves.hero_xp - sum;
        UISlider temp = labels[0];
        temp.sliderValue = 1f * xp_has / xp_needed;
        temp.GetComponentInChildren<UILabel>().text = "hero level " + hero_level;
        temp = labels[1];
        temp.GetComponentInChildren<UILabel>().text = saves.missionsA[0].GetName();
        temp.sliderValue = 1f * saves.missionsA[0].completed / saves.missionsA[0].max;
        temp = labels[2];
        temp.GetComponentInChildren<UILabel>().text = saves.missionsB[0].GetName();
        temp.sliderValue = 1f * saves.missionsB[0].completed / saves.missionsB[0].max;
        temp = labels[3];
        temp.GetComponentInChildren<UILabel>().text = saves.missionsA[1].GetName();
        temp.sliderValue = 1f * saves.missionsA[1].completed / saves.missionsA[1].max;
        UICheckbox[] checkboxes = ResetPanel.GetComponentsInChildren<UICheckbox>(true);
        checkboxes[0].isChecked = saves.fast_game;
    }

    /// <summary>
    /// Runs as the fade-out callback. It hides the transition and starts the bar animations by
    /// name.
    /// </summary>
    void ResetPanelAnimInfo()
    {
        FinishAnim_ex();
        StartCoroutine("ResetPanelAnimInfo_ex");
    }

    /// <summary>
    /// Lerps a bar from its current value to completed over one second of Time.time; the one-frame
    /// wait lets the panel appear at the old value first. If completed is lower than the start, the
    /// first step already satisfies the &gt;= test, so the bar jumps straight there. When
    /// stop_anims becomes true, the bar snaps to the target.
    /// </summary>
    IEnumerator MissionsAnim1(UISlider mission1, float completed)
    {
        float ti = 1f;

        float start_value = mission1.sliderValue;
        float final_value = 1f * completed;
        float persecond =  (final_value - mission1.sliderValue) / ti;

        if (mission1.sliderValue == final_value)
        {
            yield break;
        }

        yield return null;

        float startTime = Time.time;
        while (true)
        {
            if (stop_anims)
            {
                mission1.sliderValue = final_value;
                break;
            }
            mission1.sliderValue = Mathf.Lerp(start_value, final_value, (Time.time - startTime));
            if (mission1.sliderValue >= final_value)
            {
                mission1.sliderValue = final_value;
                break;
            }
            yield return null;
        }
    }

    /// <summary>
    /// Used when a mission or the hero level changed. The bar fills to 1, then shrinks and fades
    /// out over half a second (rate 2 per second). The new label appears on an empty bar that
    /// scales from 2 down to 1 while fading in, and then fills to the new fraction. Every stage
    /// restores the resting scale, position and full alpha when stop_anims is set.
    /// </summary>
    IEnumerator MissionsAnim2(UISlider mission1, string new_name, float completed)
    {
        float ti = 1f;

        float start_value = mission1.sliderValue;
        float final_value = 1f;
        float persecond = (final_value - mission1.sliderValue) * (ti/2);

        float startTime = Time.time;
        while (true)
        {
            if (stop_anims)
            {
                mission1.sliderValue = final_value;
                break;
            }
            mission1.sliderValue = Mathf.Lerp(start_value, final_value, (Time.time - startTime));
            if (mission1.sliderValue >= final_value)
            {
                break;
            }
            yield return null;
        }

        float current = 1;
        float final = 0;
        persecond = 1 / (ti / 2);
        // Saved so every exit path can put the bar back exactly where it started.
        Vector3 initPos = new Vector3(mission1.transform.position.x, mission1.transform.position.y, mission1.transform.position.z);
        while (true)
        {
            if (stop_anims)
            {
                mission1.transform.localScale = new Vector3(1, 1, 1);
                mission1.transform.position = new Vector3(initPos.x, initPos.y, initPos.z);
                SetAlpha(mission1, 1);
                break;
            }
            current -= Time.deltaTime * persecond;
            mission1.transform.localScale = new Vector3(current, current, current);
            // As scale falls, the bar also drifts slightly left, by 1/100 of the scale lost.
            mission1.transform.position = new Vector3(initPos.x - (1 - current) / 100, initPos.y, initPos.z);
            SetAlpha(mission1, current);
            Debug.Log(current + " " + final + " " + initPos);
            if (current <= final)
            {
                break;
            }
            yield return null;
        }

        final = 1;
        current = 2;

        mission1.GetComponentInChildren<UILabel>().text = new_name;
        mission1.sliderValue = 0;

        while (true)
        {
            if (stop_anims)
            {
                mission1.transform.localScale = new Vector3(1, 1, 1);
                mission1.transform.position = new Vector3(initPos.x, initPos.y, initPos.z);
                SetAlpha(mission1, 1);
                break;
            }
            current -= Time.deltaTime * persecond;
            mission1.transform.localScale = new Vector3(current, current, current);
            mission1.transform.position = new Vector3(initPos.x - (1 - current) / 100, initPos.y, initPos.z);
            SetAlpha(mission1, 2 - current);
            if (current <= final)
            {
                break;
            }
            yield return null;
        }
        SetAlpha(mission1, 1);
        mission1.transform.localScale = new Vector3(1, 1, 1);
        mission1.transform.position = new Vector3(initPos.x, initPos.y, initPos.z);

        yield return null;

        startTime = Time.time;
        start_value = 0;
        final_value = completed;
        persecond = final_value * (ti / 2);
        startTime = Time.time;
        while (true)
        {
            if (stop_anims)
            {
                mission1.sliderValue = final_value;
                break;
            }
            mission1.sliderValue = Mathf.Lerp(start_value, final_value, (Time.time - startTime));
            if (mission1.sliderValue >= final_value)
            {
                break;
            }
            yield return null;
        }
    }

    /// <summary>
    /// Sets alpha on the active widgets under the slider only, since inactive children are not
    /// included.
    /// </summary>
    void SetAlpha(UISlider x, float val)
    {
        UIWidget[] widgets = x.GetComponentsInChildren<UIWidget>();
        for (int i = 0, imax = widgets.Length; i < imax; ++i)
        {
            UIWidget w = widgets[i];
            Color c = w.color;
            c.a = val;
            w.color = c;
        }
    }

    /// <summary>
    /// Compares each slot's mission type in saves with prev_save to choose a plain fill or the swap
    /// animation; the XP bar compares hero levels instead. The four coroutines run together and are
    /// then awaited in turn. Afterwards stop_anims is set to true, so the next button press acts at
    /// once.
    /// </summary>
    IEnumerator ResetPanelAnimInfo_ex()
    {
        UISlider[] labels = ResetPanel.GetComponentsInChildren<UISlider>(true);
        UISlider mission1 = labels[1];
        Coroutine[] cos = new Coroutine[4];
        if (saves.missionsA[0].typeA == prev_save.missionsA[0].typeA)
        {
            cos[0] = StartCoroutine(MissionsAnim1(mission1, 1f * saves.missionsA[0].completed / saves.missionsA[0].max));
        }
        else
        {
            cos[0] = StartCoroutine(MissionsAnim2(mission1, saves.missionsA[0].GetName(), 1f * saves.missionsA[0].completed / saves.missionsA[0].max));
        }
        mission1 = labels[2];
        if (saves.missionsB[0].typeB == prev_save.missionsB[0].typeB)
        {
            cos[1] = StartCoroutine(MissionsAnim1(mission1, 1f * saves.missionsB[0].completed / saves.missionsB[0].max));
        }
        else
        {
            cos[1] = StartCoroutine(MissionsAnim2(mission1, saves.missionsB[0].GetName(), 1f * saves.missionsB[0].completed / saves.missionsB[0].max));
        }
        mission1 = labels[3];
        if (saves.missionsA[1].typeA == prev_save.missionsA[1].typeA)
        {
            cos[2] = StartCoroutine(MissionsAnim1(mission1, 1f * saves.missionsA[1].completed / saves.missionsA[1].max));
        }
        else
        {
            cos[2] = StartCoroutine(MissionsAnim2(mission1, saves.missionsA[1].GetName(), 1f * saves.missionsA[1].completed / saves.missionsA[1].max));
        }
        mission1 = labels[0];
        int sum = 0;
        int hero_level = GetHeroLevel(ref sum);
        int xp_needed = (hero_level - 1) * config["hero_k_lvl"].AsInt + config["hero_xp_lvl2"].AsInt;
        int xp_has = saves.hero_xp - sum;
        // Overwrites sum, which is fine because xp_has was already computed.
        int prev_hero_level = GetHeroLevel(prev_save.hero_xp, ref sum);
        if (prev_hero_level == hero_level)
        {
            cos[3] = StartCoroutine(MissionsAnim1(mission1, 1f * xp_has / xp_needed));
        }
        else
        {
            cos[3] = StartCoroutine(MissionsAnim2(mission1, "hero level " + hero_level, 1f * xp_has / xp_needed));
        }
        foreach (Coroutine c in cos)
        {
            yield return c;
        }
        stop_anims = true;
    }

    /// <summary>
    /// Runs on the panel's own MonoBehaviour, so the fade belongs to that panel. alpha rises as
    /// elapsed time over fadeTime; for 0.4 s it reaches about 0.5 after 0.2 s. onComplete is
    /// optional.
    /// </summary>
    public static void FadeIn(UIPanel uiWidget, float fadeTime, Action onComplete)
    {
        uiWidget.StartCoroutine(DoFadeIn(uiWidget, fadeTime, onComplete));
    }
    
    static IEnumerator DoFadeIn(UIPanel uiWidget, float fadeTime, Action onComplete)
    {
        uiWidget.alpha = 0.0f;
        float fTimer = 0.0f;
        while (fTimer < fadeTime)
        {
            fTimer += Time.deltaTime;
            uiWidget.alpha = fTimer / fadeTime;
            yield return null;
        }
        if (onComplete != null)
        {
            onComplete();
        }
    }
    
    public static void FadeOut(UIPanel uiWidget, float fadeTime, Action onComplete)
    {
        uiWidget.StartCoroutine(DoFadeOut(uiWidget, fadeTime, onComplete));
    }
    
    static IEnumerator DoFadeOut(UIPanel uiWidget, float fadeTime, Action onComplete)
    {
        uiWidget.alpha = 1.0f;
        float fTimer = 0.0f;
        while (fTimer < fadeTime)
        {
            fTimer += Time.deltaTime;
            uiWidget.alpha = 1.0f - (fTimer / fadeTime);
            yield return null;
        }
        if (onComplete != null)
        {
            onComplete();
        }
    }
    
    void OpenNextLevelPanel()
    {
        stop_anims = false;
        StartAnim("OpenNextLevelPanel_ex");
    }

    /// <summary>
    /// Same as the death view, except it shows button 1 (next level) instead of button 0.
    /// </summary>
    void OpenNextLevelPanel_ex()
    {
        UnsubscribeEvent();
        HideAllBut(ResetPanel.gameObject);
        
        CheckCompletedMissions();
        UILabel label = ResetPanel.GetComponentInChildren<UILabel>();
        label.text = "level completed";
        UICheckbox[] checkboxes = ResetPanel.GetComponentsInChildren<UICheckbox>(true);
        NGUITools.SetActive(checkboxes[0].gameObject, false);
        UIButton[] buttons = ResetPanel.GetComponentsInChildren<UIButton>(true);
        NGUITools.SetActive(buttons[0].gameObject, false);
        NGUITools.SetActive(buttons[1].gameObject, true);
        NGUITools.SetActive(buttons[2].gameObject, false);
        NGUITools.SetActive(buttons[3].gameObject, false);
        NGUITools.SetActive(buttons[4].gameObject, can_record);
        NGUITools.SetActive(buttons[5].gameObject, false);

        ResetPanelAddInfo_old();
        FinishAnim("ResetPanelAnimInfo");
    }

    /// <summary>
    /// Pause view: fades the panel in, shows the fast-game checkbox, buttons 2, 3 and 6 and the
    /// current missions, and turns gestures off until HideResetPanel runs.
    /// </summary>
    void OpenResetPanelWHide()
    {
        GA.API.Design.NewEvent("game:clickMenu");
        UnsubscribeEvent();
        HideAllBut(ResetPanel.gameObject);
        FadeIn(ResetPanel, 0.4f, null);
        UICheckbox[] checkboxes = ResetPanel.GetComponentsInChildren<UICheckbox>(true);
        NGUITools.SetActive(checkboxes[0].gameObject, true);
        UILabel label = ResetPanel.GetComponentInChildren<UILabel>();
        label.text = "missions";
        UIButton[] buttons = ResetPanel.GetComponentsInChildren<UIButton>(true);
        NGUITools.SetActive(buttons[0].gameObject, false);
        NGUITools.SetActive(buttons[1].gameObject, false);
        NGUITools.SetActive(buttons[2].gameObject, true);
        NGUITools.SetActive(buttons[3].gameObject, true);
        NGUITools.SetActive(buttons[4].gameObject, false);
        NGUITools.SetActive(buttons[6].gameObject, true);
        UISprite[] sprites = buttons[6].GetComponentsInChildren<UISprite>(true);
        NGUITools.SetActive(sprites[0].gameObject, saves.sound);
        NGUITools.SetActive(sprites[0].gameObject, !saves.sound);

        ResetPanelAddInfo_new();
    }

    /// <summary>
    /// Flips the sound flag and starts or stops the music source. Effects check saves.sound each
    /// time they play.
    /// </summary>
    void ToggleSound()
    {
        UIButton[] buttons = ResetPanel.GetComponentsInChildren<UIButton>(true);
        UISprite[] sprites = buttons[6].GetComponentsInChildren<UISprite>(true);
        saves.sound = !saves.sound;
        NGUITools.SetActive(sprites[0].gameObject, saves.sound);
        NGUITools.SetActive(sprites[0].gameObject, !saves.sound);
        if (saves.sound)
        {
            audio.Play();
        }
        else
        {
            audio.Stop();
        }
    }

    /// <summary>
    /// Closing the pause view stores the fast-game checkbox in saves, which is written to disk by
    /// the next Save, and turns all gestures back on.
    /// </summary>
    public void HideResetPanel()
    {
        UICheckbox checkbox = ResetPanel.GetComponentInChildren<UICheckbox>();
        if (saves.fast_game != checkbox.isChecked)
        {
            GA.API.Design.NewEvent("game:fastgamechanged", checkbox.isChecked ? 1 : 0);
            saves.fast_game = checkbox.isChecked;
        }
        HideAllBut(GameGUI);
        SubscribeEvent();
    }
    /// <summary>
    /// Keeps entry 0 and the entry whose position equals saves.level, and hides the others. The
    /// tutorial pages must therefore be ordered by level after the first entry.
    /// </summary>
    void OpenTutorialMenu()
    {
        HideAllBut(TutorialMenu);
        int i = 0;
        foreach (UIPanel menu in TutorialMenu.GetComponentsInChildren<UIPanel>(true))
        {
            if (i == 0 || i == saves.level)
            {
                menu.gameObject.SetActive(true);
            }
            else
            {
                menu.gameObject.SetActive(false);
            }
            i++;
        }
        GA.API.Design.NewEvent("game:showTut", saves.level);
    }

    void CloseTutorial()
    {
        HideAllBut(GameGUI);
        SubscribeEvent();
        if (saves.sound)
        {
            Sound.clip = GameOverSound;
            Sound.Play();
        }
    }

    void OpenBuyPannelButtonFromAd()
    {
        GA.API.Design.NewEvent("adWindow:click:resume");
        StartAnim("OpenBuyPannelButton_ex");
    }

    void OpenBuyPannelButtonFromEquip()
    {
        GA.API.Design.NewEvent("inventory:click:BuyPacks");
        StartAnim("OpenBuyPannelButton_ex");
    }

    /// <summary>
    /// A first press during the bar animations only skips them. After three deaths, with a video
    /// ready, the ad panel is shown instead of the shop and the count resets.
    /// </summary>
    void OpenBuyPannelButton()
    {
        if (!stop_anims)
        {
            stop_anims = true;
            return;
        }
        if (death_count >= 3 && VungleAndroid.isVideoAvailable())
        {
            // show ad
            StartAnim("OpenAdPanel_ex");
            death_count = 0;
        }
        else
        {
            StartAnim("OpenBuyPannelButton_ex");
        }
    }

    void WatchVideoAd()
    {
        GA.API.Design.NewEvent("adWindow:click:watchAd");
        CatMenu.GetComponentInChildren<UILabel>().text = "Loading...";
        if (VungleAndroid.isVideoAvailable())
        {
            VungleAndroid.playModalAd();
        }
    }

    /// <summary>
    /// Restores the panel text and the second button and label that OnAdEndEventReceiver hides.
    /// </summary>
    void OpenAdPanel_ex()
    {
        HideAllBut(CatMenu);
        CatMenu.GetComponentsInChildren<UILabel>(true)[0].text = "please support the developers\nby watching a video ad";
        NGUITools.SetActive(CatMenu.GetComponentsInChildren<UIButton>(true)[1].gameObject, true);
        NGUITools.SetActive(CatMenu.GetComponentsInChildren<UILabel>(true)[1].gameObject, true);
        
        GA.API.Design.NewEvent("adWindow:init");
        
        FinishAnim();
    }

    /// <summary>
    /// Finds the shop buttons by index: among active children 0 is back, 1 is next and 2 to 4 are
    /// the three packs. Index 5 is looked up including inactive children because it stays hidden
    /// until a pack is bought. BuyPack and HideCards toggle these cached references.
    /// </summary>
    void OpenBuyPannelButton_ex()
    {
        HideAllBut(PackMenu);

        First = PackMenu.GetComponentsInChildren<UIButton>()[2];
        First.GetComponentInChildren<UILabel>().text = config["pack_price1"].AsInt.ToString();

        Second = PackMenu.GetComponentsInChildren<UIButton>()[3];
        Second.GetComponentInChildren<UILabel>().text = config["pack_price2"].AsInt.ToString();

        Third = PackMenu.GetComponentsInChildren<UIButton>()[4];
        Third.GetComponentInChildren<UILabel>().text = config["pack_price3"].AsInt.ToString();

        HideCardsButton = PackMenu.GetComponentsInChildren<UIButton>(true)[5];
        BackCardsButton = PackMenu.GetComponentsInChildren<UIButton>()[0];
        NextCardsButton = PackMenu.GetComponentsInChildren<UIButton>()[1];
        CoinsLabel = PackMenu.GetComponentInChildren<UILabel>();

        CoinsLabel.text = saves.coins + " coins";
        UITooltip.ShowText(null);
        if (saves.sound && audio.clip != ShopMusic)
        {
            audio.clip = ShopMusic;
            audio.Play();
        }
        FinishAnim();
    }

    void OpenEquipPannelButton()
    {
        StartAnim("OpenEquipPannelButton_ex");
    }

    void OpenEquipPannelButton_ex()
    {
        HideAllBut(EquipMenu);
        FinishAnim();
    }

    /// <summary>
    /// Maps a tap to one of the hero's neighbour tiles. The tap is turned into world space and the
    /// nearest neighbour centre within 1.63 units is chosen; neighbours are 2 units apart across
    /// and about 1.97 diagonally. A tap between tiles or farther away does nothing, and the tile's
    /// content decides the action.
    /// </summary>
    void On_SimpleTap(Gesture gesture)
    {
        float find_distance = 1.63f;
        if (hero.hero == null)
        {
            return;
        }

        Vector3 pos = Camera.main.ScreenToWorldPoint(gesture.position);
        // Moved to the tiles' z, so the distance compares x and y only.
        pos.z = table[0][0].position.z;
        float distance = float.MaxValue;
        int tile_x = 0, tile_y = 0;
        bool found = false;
        for (int i = -1; i <= 1; i++)
        {
            for (int j = -1; j <= 1; j++)
            {
                if (!walk_path(hero.tile_x, hero.tile_y, i, j))
                {
                    continue;
                }

                int cur_x = hero.tile_x + i;
                int cur_y = hero.tile_y + j;

                float dist = Vector3.Distance(table[cur_x][cur_y].position, pos);
                if (dist < find_distance && dist < distance)
                {
                    found = true;
                    distance = dist;
                    tile_x = cur_x;
                    tile_y = cur_y;
                }
            }
        }

        if (found)
        {
            // Turns the hero toward the target before the action starts, including for blocked
            // tiles and door attempts.
            RotateHero(tile_x);
            switch (table[tile_x][tile_y].contentType)
            {
                case GameTile.TileContentType.Free:
                    StartCoroutine(MoveHeroTo(tile_x, tile_y));
                    break;
                case GameTile.TileContentType.Enemy:
                    StartCoroutine(HeroAttack(tile_x, tile_y));
                    break;
                case GameTile.TileContentType.Key:
                    PickKey(tile_x, tile_y);
                    break;
                case GameTile.TileContentType.Door:
                    StartCoroutine(TryDoor());
                    break;
                case GameTile.TileContentType.Chest:
                    StartCoroutine(OpenChest(tile_x, tile_y));
                    break;
                case GameTile.TileContentType.Blocked:
                    Notification.ShowText("This is a broken tile, you cannot walk on it.");
                    // wrong tile
                    break;
                case GameTile.TileContentType.Hero:
                    break;
                default:
                    Debug.LogError("What happened!!");
                    break;
            }
        }
    }

    /// <summary>
    /// Only one-finger swipes pan. Clearing not_ui_event stops Update from pulling the camera while
    /// the finger drags.
    /// </summary>
    void On_SwipeStart(Gesture gesture)
    {
        if (EasyTouch.GetTouchCount() != 1)
        {
            return;
        }
        last_gesture = gesture;
        not_ui_event = false;
    }

    /// <summary>
    /// Moves the camera by the finger's world-space movement since the last event, reversed so the
    /// map follows the finger. The last non-zero step and its duration become the fling; frames
    /// with no movement add their time, which slows the fling.
    /// </summary>
    void On_Swipe(Gesture gesture)
    {
        if (EasyTouch.GetTouchCount() != 1)
        {
            return;
        }
        if (last_gesture == null)
        {
            return;
        }

        Vector3 temp = gesture.GetTouchToWordlPoint(0f) - last_gesture.GetTouchToWordlPoint(0f);
        transform.Translate(-temp.x, -temp.y, 0);
        last_gesture = gesture;
        if (temp.x != 0 || temp.y != 0)
        {
            touchDeltaPosition_glob = -temp;
            prev_touchDeltaTime = touchDeltaTime;
            touchDeltaTime = gesture.deltaTime;
        }
        else
        {
            touchDeltaTime += gesture.deltaTime;
        }
    }

    /// <summary>
    /// Adds the previous step's time to the fling duration, lets Update move the camera again and
    /// refreshes lifebar labels.
    /// </summary>
    void On_SwipeEnd(Gesture gesture)
    {
        if (EasyTouch.GetTouchCount() != 1)
        {
            return;
        }
        not_ui_event = true;
        touchDeltaTime += prev_touchDeltaTime;
        last_gesture = null;
        UpdateUI();
    }

    /// <summary>
    /// Turns twist off during two-finger gestures so only pinch zoom applies.
    /// </summary>
    void On_TouchStart2Fingers(Gesture gesture)
    {
        EasyTouch.SetEnableTwist(false);
        EasyTouch.SetEnablePinch(true);
        not_ui_event = false;
    }

    /// <summary>
    /// Pinch-in raises the orthographic size (zooming out), capped at 7; for example, size 4 with a
    /// delta of 50 becomes 4.5. The lifebar scale follows the new size.
    /// </summary>
    void On_PinchIn(Gesture gesture)
    {
        float deltaPinch = gesture.deltaPinch;
        if (camera.orthographicSize + deltaPinch * pinch_speed >= 7f)
        {
            camera.orthographicSize = 7f;
        }
        else
        {
            camera.orthographicSize += deltaPinch * pinch_speed;
        }

        Lifebars.transform.localScale = Vector3.one * Lifebar_scale.Evaluate(camera.orthographicSize);
    }

    /// <summary>
    /// Pinch-out lowers the size (zooming in), down to a minimum of 1.
    /// </summary>
    void On_PinchOut(Gesture gesture)
    {
        float deltaPinch = gesture.deltaPinch;
        if (camera.orthographicSize - deltaPinch * pinch_speed <= 1f)
        {
            camera.orthographicSize = 1f;
        }
        else
        {
            camera.orthographicSize -= deltaPinch * pinch_speed;
        }

        Lifebars.transform.localScale = Vector3.one * Lifebar_scale.Evaluate(camera.orthographicSize);
    }

    /// <summary>
    /// The pan limits depend on the visible area, so they are recomputed after every zoom change.
    /// </summary>
    void On_PinchEnd(Gesture gesture)
    {
        EasyTouch.SetEnableTwist(true);
        not_ui_event = true;
        last_gesture = null;
        ComputeCorners();
        UpdateUI();
    }

    void On_Cancel2Fingers(Gesture gesture)
    {
        EasyTouch.SetEnableTwist(true);
        not_ui_event = true;
        last_gesture = null;
        ComputeCorners();
        UpdateUI();
    }

    /// <summary>
    /// Counts stamina and heal potions still in the slots for analytics. It then clears the hero
    /// tile and object, fires DIED and FINISHED_MAP, and opens the death panel. FINISHED_MAP sees
    /// life or energy at 0, so "finish" missions do not count this map.
    /// </summary>
    void HeroDie()
    {
        int stm = 0, hel = 0;
        foreach (CameraMoves.Chest.Type luck in button_items)
        {
            if (luck == Chest.Type.Stamina1 || luck == Chest.Type.Stamina2)
            {
                stm++;
            }
            if (luck == Chest.Type.Heal)
            {
                hel++;
            }
        }

        if (hero.life <= 0)
        {
            GA.API.Design.NewEvent("game:die:reason:hp", hel);
        }
        else
        {
            GA.API.Design.NewEvent("game:die:reason:stamina", stm);
        }

        table[hero.tile_x][hero.tile_y].contentType = GameTile.TileContentType.Free;
        Destroy(hero.hero);

        if (saves.sound)
        {
            Sound.clip = GameOverSound;
            Sound.Play();
        }

        death_count++;

        CompleteMission(Mission.Event.DIED);
        CompleteMission(Mission.Event.FINISHED_MAP);

        OpenResetPanel();
    }
    
    /// <summary>
    /// Moves one tile. Occupancy changes at once, before the walk animation, and 10 energy is
    /// spent; at 0 or below the hero dies without moving. With 1000 max energy that allows 100
    /// moves. Taps are off during the walk. Enemies turn toward the new position, fog lifts around
    /// it, and on arrival adjacent enemies strike unless Invisibility is active.
    /// </summary>
    IEnumerator MoveHeroTo(int pos_x, int pos_y)
    {
        int delta_tile_y = hero.tile_y - pos_y;

        table[hero.tile_x][hero.tile_y].contentType = GameTile.TileContentType.Free;
        table[pos_x][pos_y].contentType = GameTile.TileContentType.Hero;
        hero.tile_x = pos_x;
        hero.tile_y = pos_y;
        hero.target = table[pos_x][pos_y].position;
        // Keeps the hero's depth matching RemoveFogForTile's rule: 2 units of z per row moved,
        // toward the viewer for lower rows.
        hero.target.z = hero.hero.transform.position.z + 2 * delta_tile_y;

        hero.energy -= 10;
        UpdateUI();
        // Warns once per map below 25% energy, and only when a stamina potion is sitting in a
        // slot.
        if (!current_level.warn_stam && 1f * hero.energy / hero.energy_max < 0.25)
        {
            foreach (Chest.Type luck in button_items)
            {
                if (luck == Chest.Type.Stamina1 || luck == Chest.Type.Stamina2)
                {
                    Notification.ShowText("WARNING: LOW Stamina. Use the Potion to replentish your energy.");
                    current_level.warn_stam = true;
                    break;
                }
            }
        }
        if (hero.energy <= 0)
        {
            HeroDie();

            yield break;
        }

        UnsubscribeTap();

        Animator anim = hero.hero.GetComponent<Animator>();
        if (anim == null)
        {
            anim = hero.hero.GetComponentInChildren<Animator>();
        }
        anim.SetBool("Walk", true);
        hero.moving = true;

        // Each visible enemy is mirrored by flipping scale.x when the hero is on its other side,
        // using the same odd-row shift as RotateHero. Its sprites move to the matching _rot
        // sorting layer.
        foreach (Enemy e in enemies)
        {
            if (e.enemy != null)
            {
                if (hero.tile_y % 2 == 0)
                {
                    if ((e.rotated == false && e.tile_x < hero.tile_x) || (e.rotated == true && e.tile_x >= hero.tile_x))
                    {
                        e.enemy.transform.localScale = new Vector3(-e.enemy.transform.localScale.x, e.enemy.transform.localScale.y, e.enemy.transform.localScale.z);
                        e.rotated = !e.rotated;
                        string layer = "Enem" + e.level;
                        if (e.rotated) {
                            layer = "Enem" + e.level + "_rot";
                        }
                        foreach (SpriteRenderer sr in e.enemy.GetComponentsInChildren<SpriteRenderer>(true)) {
                            sr.sortingLayerName = layer;
                        }
                    }
                }
                else
                {
                    if ((e.rotated == false && e.tile_x <= hero.tile_x) || (e.rotated == true && e.tile_x > hero.tile_x))
                    {
                        e.enemy.transform.localScale = new Vector3(-e.enemy.transform.localScale.x, e.enemy.transform.localScale.y, e.enemy.transform.localScale.z);
                        e.rotated = !e.rotated;
                        string layer = "Enem" + e.level;
                        if (e.rotated) {
                            layer = "Enem" + e.level + "_rot";
                        }
                        foreach (SpriteRenderer sr in e.enemy.GetComponentsInChildren<SpriteRenderer>(true)) {
                            sr.sortingLayerName = layer;
                        }
                    }
                }
            }
        }

        RemoveFog();
        UpdateUI();
                    
        while (hero != null && hero.moving && hero.hero != null)
        {
            // Fast mode walks 1.5 times faster: 3.5 becomes 5.25 units per second.
            hero.hero.transform.position = Vector3.MoveTowards(hero.hero.transform.position, hero.target, hero.speed * Time.deltaTime * ((saves.fast_game) ? 1.5f : 1f));
            // MoveTowards lands exactly on the target, so the equality test ends the walk.
            if (hero.hero.transform.position == hero.target)
            {
                anim = hero.hero.GetComponent<Animator>();
                if (anim == null)
                {
                    anim = hero.hero.GetComponentInChildren<Animator>();
                }
                anim.SetBool("Walk", false);
                hero.moving = false;

                if (!hero.active_items.ContainsKey(Chest.Type.Invisibility))
                {
                    yield return StartCoroutine(EnemiesAttack());
                }

                // Taps return only after the enemy response has finished.
                SubscribeTap();

                yield break;
            }
            yield return new WaitForEndOfFrame();
        }
    }

    /// <summary>
    /// Mirrors the hero when the target column lies on the side it is not facing; in odd rows, the
    /// same column counts as the right side.
    /// </summary>
    void RotateHero(int pos_x)
    {
        if (hero.tile_y % 2 == 0)
        {
            if ((hero.rotated == false && hero.tile_x > pos_x) || (hero.rotated == true && hero.tile_x <= pos_x))
            {
                hero.hero.transform.localScale = new Vector3(-hero.hero.transform.localScale.x, hero.hero.transform.localScale.y, hero.hero.transform.localScale.z);
                hero.rotated = !hero.rotated;
            }
        }
        else
        {
            if ((hero.rotated == false && hero.tile_x >= pos_x) || (hero.rotated == true && hero.tile_x < pos_x))
            {
                hero.hero.transform.localScale = new Vector3(-hero.hero.transform.localScale.x, hero.hero.transform.localScale.y, hero.hero.transform.localScale.z);
                hero.rotated = !hero.rotated;
            }
        }
    }

    /// <summary>
    /// Returns -1 when no key has those coordinates.
    /// </summary>
    int FindKeyAt(int pos_x, int pos_y)
    {
        for (int i = 0; i < current_level.keys_num; i++)
        {
            if (keys[i].tile_x == pos_x && keys[i].tile_y == pos_y)
            {
                return i;
            }
        }
        return -1;
    }
    
    /// <summary>
    /// Builds a weighted reward table from the hero's state, draws one, plays the chest opening,
    /// applies the reward and turns taps back on. The tile is freed at once, so the hero can walk
    /// there later. Weights are relative: with only Heal (220) and Stamina2 (150), a draw from 0 to
    /// 369 picks Heal below 220.
    /// </summary>
    IEnumerator OpenChest(int pos_x, int pos_y)
    {
        int i = FindChestAt(pos_x, pos_y);
        bool found = false;

        table[pos_x][pos_y].contentType = GameTile.TileContentType.Free;

        Dictionary<Chest.Type, int> possible_items = new Dictionary<Chest.Type, int>();
        
        UnsubscribeTap();
        
        for (Chest.Type item = Chest.Type.Attack; item < Chest.Type._Last; item++)
        {
            switch (item)
            {
                // All-keys is offered only while the hero holds no key.
                case Chest.Type.AllKey:
                    if (hero.keys > 0)
                    {
                        continue;
                    }
                    possible_items.Add(item, 10);
                    break;
                // Attack is offered once per map, with weight 100, 200 or 300 as 0, 1 or more
                // other chests have been opened. For example, the third chest opened gives 300.
                case Chest.Type.Attack:
                    if (current_level.found_attack)
                    {
                        continue;
                    }
                    int found_chests = 0;
                    for (int tt = 0; tt < current_level.chest_num; tt++)
                    {
                        if (tt != i && table[this.chests[tt].tile_x][this.chests[tt].tile_y].contentType != GameTile.TileContentType.Chest)
                        {
                            found_chests++;
                        }
                    }
                    if (found_chests == 0)
                    {
                        possible_items.Add(item, 100);
                    }
                    else if (found_chests == 1)
                    {
                        possible_items.Add(item, 200);
                    }
                    else
                    {
                        possible_items.Add(item, 300);
                    }
                    break;
                // Block is left out while a block charge is active or a Block potion already sits
                // in a slot.
                case Chest.Type.Block:
                    if (hero.active_items.ContainsKey(item))
                    {
                        continue;
                    }
                    found = false;
                    foreach (Chest.Type luck in button_items)
                    {
                        if (luck == item)
                        {
                            found = true;
                        }
                    }
                    if (found)
                    {
                        continue;
                    }
                    possible_items.Add(item, 80);
                    break;
                case Chest.Type.DoubleCoin:
                    if (hero.active_items.ContainsKey(item))
                    {
                        continue;
                    }
                    possible_items.Add(item, 2);
                    break;
                // Double and Triple damage are mutually exclusive: neither is offered while either
                // one is active or slotted.
                case Chest.Type.DoubleDamage:
                    if (hero.active_items.ContainsKey(Chest.Type.DoubleDamage) || hero.active_items.ContainsKey(Chest.Type.TripleDamage))
                    {
                        continue;
                    }
                    found = false;
                    foreach (Chest.Type luck in button_items)
                    {
                        if (luck == Chest.Type.DoubleDamage || luck == Chest.Type.TripleDamage)
                        {
                            found = true;
                        }
                    }
                    if (found)
                    {
                        continue;
                    }
                    possible_items.Add(item, 100);
                    break;
                // FirstHit weight falls with stacks: 20, then 10, then 5, and it is not offered at
                // a third stack.
                case Chest.Type.FirstHit:
                    if (hero.active_items.ContainsKey(item))
                    {
                        if (hero.active_items[item] == 1)
                        {
                            possible_items.Add(item, 10);
                        }
                        else if (hero.active_items[item] == 2)
                        {
                            possible_items.Add(item, 5);
                        }
                    }
                    else
                    {
                        possible_items.Add(item, 20);
                    }
                    break;
                case Chest.Type.Heal:
                    possible_items.Add(item, 220);
                    break;
                case Chest.Type.Invisibility:
                    if (hero.active_items.ContainsKey(item))
                    {
                        continue;
                    }
                    possible_items.Add(item, 25);
                    break;
                case Chest.Type.RemoveFog:
                    if (current_level.no_fog)
                    {
                        continue;
                    }
                    possible_items.Add(item, 70);
                    break;
                case Chest.Type.Stamina1:
                    possible_items.Add(item, 40);
                    break;
                case Chest.Type.Stamina2:
                    possible_items.Add(item, 150);
                    break;
                case Chest.Type.TripleDamage:
                    if (hero.active_items.ContainsKey(Chest.Type.DoubleDamage) || hero.active_items.ContainsKey(Chest.Type.TripleDamage))
                    {
                        continue;
                    }
                    found = false;
                    foreach (Chest.Type luck in button_items)
                    {
                        if (luck == Chest.Type.DoubleDamage || luck == Chest.Type.TripleDamage)
                        {
                            found = true;
                        }
                    }
                    if (found)
                    {
                        continue;
                    }
                    possible_items.Add(item, 50);
                    break;
                // XP bonus weighs 30 at first and 15 after one stack, and is not offered after
                // two.
                case Chest.Type.XPBonus:
                    if (hero.active_items.ContainsKey(item))
                    {
                        if (hero.active_items[item] == 1)
                        {
                            possible_items.Add(item, 15);
                        }
                    }
                    else
                    {
                        possible_items.Add(item, 30);
                    }
                    break;
                default:
                    Debug.LogError("should no be here");
                    break;
            }
        }
        
        // Heal and both stamina potions are always added, so the total is never zero.
        int sum = 0;
        foreach (int val in possible_items.Values)
        {
            sum += val;
        }
        int rand = UnityEngine.Random.Range(0, sum);
        sum = 0;
        Chest.Type luck2 = Chest.Type._Last;
        foreach (Chest.Type it in possible_items.Keys)
        {
            sum += possible_items[it];
            if (rand < sum)
            {
                luck2 = it;
                break;
            }
        }

        // animate chest
        Animator anim = chests[i].chest.GetComponent<Animator>();
        anim.Play("Open");
        // Waits until the Open clip is half played before applying the reward.
        yield return StartCoroutine(WaitForAnimation(anim, 0.5f, "Open"));

        switch (luck2)
        {
            // Frees each key tile listed in keys, destroys its object and adds one key per entry.
            case Chest.Type.AllKey:
                foreach (Key k in this.keys)
                {
                    table[k.tile_x][k.tile_y].contentType = GameTile.TileContentType.Free;
                    Destroy(k.key);
                    hero.keys++;
                }
                UpdateUI();
                break;
            case Chest.Type.Attack:
                current_level.found_attack = true;
                if (hero.active_items.ContainsKey(luck2))
                {
                    hero.active_items[luck2]++;
                }
                else
                {
                    hero.active_items.Add(luck2, 1);
                }
                break;
            case Chest.Type.DoubleCoin:
                // Add cannot meet an existing key, because DoubleCoin is left out of the table
                // while active. Invisibility below follows the same rule.
                hero.active_items.Add(luck2, 1);
                break;
            case Chest.Type.FirstHit:
                if (hero.active_items.ContainsKey(luck2))
                {
                    hero.active_items[luck2]++;
                }
                else
                {
                    hero.active_items.Add(luck2, 1);
                }
                break;
            case Chest.Type.Invisibility:
                hero.active_items.Add(luck2, 1);
                break;
            case Chest.Type.RemoveFog:
                current_level.no_fog = true;
                RemoveFog(true);
                break;
            case Chest.Type.Stamina1:
            case Chest.Type.Stamina2:
            case Chest.Type.Heal:
            case Chest.Type.DoubleDamage:
            case Chest.Type.TripleDamage:
            case Chest.Type.Block:
                // Potions and damage or block charges go into an item slot and are used later
                // through ChestItemActivate.
                ShowChestItem(i, luck2);
                break;
            case Chest.Type.XPBonus:
                if (hero.active_items.ContainsKey(luck2))
                {
                    hero.active_items[luck2]++;
                }
                else
                {
                    hero.active_items.Add(luck2, 1);
                }
                break;
            default:
                Debug.LogError("should no be here");
                break;
        }
        // Slot items are announced by the pickup animation, so only the other rewards get floating
        // text.
        switch (luck2)
        {
            case Chest.Type.Stamina1:
            case Chest.Type.Stamina2:
            case Chest.Type.Heal:
            case Chest.Type.DoubleDamage:
            case Chest.Type.TripleDamage:
            case Chest.Type.Block:
                break;
            default:
                hittext.Add(Chest.GetName(luck2), Color.green, 0, chests[i].chest.transform.position);
                break;
        }
        // Set before CompleteMission, which reads it for the heal and stamina missions.
        CameraMoves.MissionParams.last_chest = luck2;
        CompleteMission(Mission.Event.OPEN_CHEST);
        yield return StartCoroutine(WaitForAnimation(anim, 0.9f, "Open"));
        SubscribeTap();
        // Taps come back before the chest fades out over 1.2 seconds.
        iTween.FadeTo(chests[i].chest, 0, 1.2f);
        Destroy(this.chests[i].chest, 1.2f);
        UpdateUI();
    }

    /// <summary>
    /// Puts the reward in the first empty slot from 1 to 4 and animates its icon from the chest to
    /// the button. If all four are full, nothing is stored.
    /// </summary>
    void ShowChestItem(int i, Chest.Type luck)
    {
        for (int o = 1; o < button_items.Length; o++)
        {
            if (button_items[o] == Chest.Type._Last)
            {
                button_items[o] = luck;
                button_icons[o].spriteName = Chest.GetIcon(luck);
                button_icons[o].MakePixelPerfect();
                ObjectPickup.Set(button_icons[o].atlas, button_icons[o].spriteName, chests[i].chest.transform.position, button_icons[o].transform.position, button_icons[o].gameObject);
                break;
            }
        }
    }
    
    /// <summary>
    /// Parameterless wrappers so each of the five UI buttons can call ChestItemActivate by name.
    /// </summary>
    void ChestItemActivate1()
    {
        ChestItemActivate(0);
    }
    
    void ChestItemActivate2()
    {
        ChestItemActivate(1);
    }
    
    void ChestItemActivate3()
    {
        ChestItemActivate(2);
    }
    
    void ChestItemActivate4()
    {
        ChestItemActivate(3);
    }
    
    void ChestItemActivate5()
    {
        ChestItemActivate(4);
    }
    
    /// <summary>
    /// Uses the item in slot i. Block and DoubleDamage give 3 charges and TripleDamage 2. Heal adds
    /// a fifth of max life, Stamina1 two fifths of max energy and Stamina2 one fifth, each capped,
    /// with integer division: 1000 max energy gives +400, and 213 max life heals 42. The Add calls
    /// cannot meet an existing key, because OpenChest does not hand out these items while active or
    /// slotted.
    /// </summary>
    void ChestItemActivate(int i)
    {
        if (button_items[i] == Chest.Type._Last)
        {
            return;
        }
        Chest.Type luck = button_items[i];
        switch (luck)
        {
            case Chest.Type.Block:
                hero.active_items.Add(luck, 3);
                break;
            case Chest.Type.DoubleDamage:
                hero.active_items.Add(luck, 3);
                break;
            case Chest.Type.Heal:
                hero.life += hero.life_max / 5;
                if (hero.life > hero.life_max)
                {
                    hero.life = hero.life_max;
                }
                break;
            case Chest.Type.Stamina1:
                hero.energy += hero.energy_max / 5 * 2;
                if (hero.energy > hero.energy_max)
                {
                    hero.energy = hero.energy_max;
                }
                break;
            case Chest.Type.Stamina2:
                hero.energy += hero.energy_max / 5;
                if (hero.energy > hero.energy_max)
                {
                    hero.energy = hero.energy_max;
                }
                break;
            case Chest.Type.TripleDamage:
                hero.active_items.Add(luck, 2);
                break;
        }
        hittext.Add(Chest.GetName(luck), Color.green, 0, hero.hero.transform.position);
        button_items[i] = Chest.Type._Last;
        button_icons[i].gameObject.SetActive(false);
        UpdateUI();
    }
    
    /// <summary>
    /// Returns -1 when no chest has those coordinates.
    /// </summary>
    int FindChestAt(int pos_x, int pos_y)
    {
        for (int i = 0; i < current_level.chest_num; i++)
        {
            if (chests[i].tile_x == pos_x && chests[i].tile_y == pos_y)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Opens only when the keys held equal door.keys, and then turns input off for the rest of the
    /// map. A bonus of coin_min_bonus+(level-1), capped at coin_max_bonus, is paid only when every
    /// enemy is dead, revealed or not; for example, level 3 pays 3. The level then advances and 15
    /// XP is added, plus 10% per XPBonus stack, rounded. FINISHED_MAP is fired and the game saved
    /// before the results panel opens.
    /// </summary>
    IEnumerator TryDoor()
    {
        if (hero.keys == door.keys)
        {
            int count = door.door.GetComponentsInChildren<Transform>(true).Length;
            door.door.GetComponentsInChildren<Transform>(true)[count-1].gameObject.SetActive(true);
            Animator anim = door.door.GetComponent<Animator>();
            anim.Play("Open");
            UnsubscribeEvent();
            yield return StartCoroutine(WaitForAnimation(anim, 0.2f, "Open"));
            bool found = false;
            foreach (Enemy e in enemies)
            {
                if (e.life > 0)
                {
                    found = true;
                }
            }
            int coins_bonus = 0;
            if (!found)
            {
                coins_bonus = config["coin_min_bonus"].AsInt + (saves.level - 1);
                if (coins_bonus > config["coin_max_bonus"].AsInt)
                {
                    coins_bonus = config["coin_max_bonus"].AsInt;
                }
                saves.coins += coins_bonus;

                ShowCoinItem(door.door, coins_bonus);
                CameraMoves.MissionParams.last_coins = coins_bonus;
                CompleteMission(Mission.Event.COIN);
            }
            saves.level += 1;
            int xp = 15;
            if (hero.active_items.ContainsKey(Chest.Type.XPBonus))
            {
                // One stack: 15 + round(1.5) = 17; two stacks: 15 + 3 = 18.
                xp += Convert.ToInt32(Math.Round(xp * 0.1f * hero.active_items[Chest.Type.XPBonus]));
            }
            saves.hero_xp += xp;
            CompleteMission(Mission.Event.FINISHED_MAP);
            Save();
            if (can_record)
            {
                yield return StartCoroutine(WaitForAnimation(anim, 0.9f, "Open"));
            }
            OpenNextLevelPanel();
        }
        else
        {
            Notification.ShowText("You need " + (door.keys - hero.keys) + " more key to open the door.");
        }
        yield break;
    }

    void ShareVideo()
    {
        if (can_record)
        {
            GA.API.Design.NewEvent("game:clickShareVideo");
            Debug.Log("//Everyplay: Show modal called");
        }
    }

    /// <summary>
    /// Animates a key icon from the key on the map to the key button.
    /// </summary>
    void ShowKeyItem(int i)
    {
        ObjectPickup.Set(button_icons[0].atlas, "Key", keys[i].key.transform.position, button_icons[0].transform.position, button_icons[0].gameObject);
    }
    
    /// <summary>
    /// Icon by amount: 1 coin, 2 coins, or 3 and over.
    /// </summary>
    void ShowCoinItem(GameObject go, int num)
    {
        string icon_name = "1Coin";
        if (num == 2)
        {
            icon_name = "2Coins";
        }
        else if (num >= 3)
        {
            icon_name = "3Coins";
        }
        ObjectPickup.Set(button_icons[0].atlas, icon_name, go.transform.position, CoinsText.transform.position);
    }
    
    /// <summary>
    /// ShowKeyItem reads the key object's position, so it must run before that object is destroyed.
    /// </summary>
    void PickKey(int pos_x, int pos_y)
    {
        int key_id = FindKeyAt(pos_x, pos_y);
        table[pos_x][pos_y].contentType = GameTile.TileContentType.Free;
        hero.keys++;
        ShowKeyItem(key_id);
        Destroy(keys[key_id].key);
        UpdateUI();
    }

    /// <summary>
    /// Returns -1 when no enemy has those coordinates.
    /// </summary>
    int FindEnemyAt(int pos_x, int pos_y)
    {
        for (int i = 0; i < current_level.enemy_num; i++)
        {
            if (enemies[i].tile_x == pos_x && enemies[i].tile_y == pos_y)
            {
                return i;
            }
        }
        return -1;
    }
    
    /// <summary>
    /// Frees the tile, drops a blood splat just in front (z-1) and adds the enemy's XP plus the
    /// XPBonus share. With coin_chance percent it awards 1 coin, or 2 when DoubleCoin is active or
    /// a separate doublecoin roll succeeds. The Enemy entry stays in the array with life 0, which
    /// TryDoor and the missions use to tell whether every enemy died.
    /// </summary>
    void KillEnemy(int id)
    {
        table[enemies[id].tile_x][enemies[id].tile_y].contentType = GameTile.TileContentType.Free;
        Destroy(enemies[id].lifebar);
        Vector3 pos = enemies[id].enemy.transform.position;
        pos.z--;
        GameObject blood = Instantiate(bloods[UnityEngine.Random.Range(0, bloods.Length)], pos, Quaternion.identity) as GameObject;
        iTween.FadeTo(blood, 0, 0.9f);
        Destroy(blood, 0.9f);
        int xp = enemies[id].xp;
        if (hero.active_items.ContainsKey(Chest.Type.XPBonus))
        {
            xp += Convert.ToInt32(Math.Round(xp * 0.1f * hero.active_items[Chest.Type.XPBonus]));
        }
        saves.hero_xp += xp;
        float rand = UnityEngine.Random.Range(0f, 100f);
        if (rand < enemies[id].coin_chance)
        {
            int coin = 1;
            if (hero.active_items.ContainsKey(Chest.Type.DoubleCoin))
            {
                coin = 2;
            }
            else
            {
                rand = UnityEngine.Random.Range(0f, 100f);
                if (rand < hero.doublecoin)
                {
                    coin = 2;
                }
            }

            ShowCoinItem(enemies[id].enemy, coin);
            
            saves.coins += coin;
            CameraMoves.MissionParams.last_coins = coin;
            CompleteMission(Mission.Event.COIN);
        }
        if (saves.sound)
        {
            Sound.clip = MonsterDies[enemies[id].type];
            Sound.Play();
        }
        CompleteMission(Mission.Event.KILL_MONSTER);

        iTween.FadeTo(enemies[id].enemy, 0, 0.4f);
        Destroy(enemies[id].enemy, 0.4f);
        UpdateUI();
    }
        
    /// <summary>
    /// Every adjacent enemy attacks once. In normal mode their starts are spaced 0.3 seconds apart;
    /// in fast mode they start together. Only the first attacker plays the hero's reaction. force
    /// is true after the hero's own attack and turns off dodging. After all attacks, a low-life
    /// warning fires once per map below 25% when a heal potion is slotted, and the hero dies at 0
    /// or below.
    /// </summary>
    IEnumerator EnemiesAttack(bool force = false)
    {
        bool first = true;
        List<Coroutine> cos = new List<Coroutine>();
        for (int i = -1; i <= 1; i++)
        {
            for (int j = -1; j <= 1; j++)
            {
                if (!walk_path(hero.tile_x, hero.tile_y, i, j))
                {
                    continue;
                }

                int cur_x = hero.tile_x + i;
                int cur_y = hero.tile_y + j;
                if (table[cur_x][cur_y].contentType == GameTile.TileContentType.Enemy)
                {
                    cos.Add(StartCoroutine(EnemyAttack(FindEnemyAt(cur_x, cur_y), force, first)));
                    first = false;
                    if (!saves.fast_game)
                    {
                        yield return new WaitForSeconds(0.3f);
                    }
                }
            }
        }
        foreach (Coroutine c in cos)
        {
            yield return c;
        }
        if (!current_level.warn_hp && 1f * hero.life / hero.life_max < 0.25)
        {
            foreach (Chest.Type luck in button_items)
            {
                if (luck == Chest.Type.Heal)
                {
                    Notification.ShowText("WARNING: LOW HP. Use the Health Potion to heal yourself.");
                    current_level.warn_hp = true;
                    break;
                }
            }
        }
        if (hero.life <= 0)
        {
            hero.life = 0;
            HeroDie();
            yield break;
        }
    }

    /// <summary>
    /// Returns at once in fast mode. Otherwise it waits until layer 0 is in the named state, then
    /// until its normalized time plus one frame reaches ratio; 0.5 waits for about half the clip.
    /// It keeps waiting for as long as the state is not entered.
    /// </summary>
    IEnumerator WaitForAnimation(Animator anim, float ratio, string name)
    {
        if (saves.fast_game)
        {
            yield break;
        }
        while (!anim.GetCurrentAnimatorStateInfo(0).IsName(name))
        {
            yield return new WaitForEndOfFrame();
        }
        while (anim.GetCurrentAnimatorStateInfo(0).normalizedTime + float.Epsilon + Time.deltaTime < ratio)
        {
            yield return new WaitForEndOfFrame();
        }
    }

    /// <summary>
    /// One enemy strike, played to 30% and then resolved in order. First a FirstHit dodge, at 10%
    /// per stack and only on unforced attacks. Then a block, from the hero.block roll or a Block
    /// charge. Otherwise the enemy's full damage is taken. A charge is used only when the gear roll
    /// failed.
    /// </summary>
    IEnumerator EnemyAttack(int id, bool forced, bool anim_hero)
    {
        // The hero animates only for the first attacker, and not for forced attacks in fast mode.
        anim_hero = (anim_hero) && (!saves.fast_game || !forced);

        Animator anim = enemies[id].enemy.GetComponent<Animator>();
        if (anim == null)
        {
            anim = enemies[id].enemy.GetComponentInChildren<Animator>();
        }
        anim.Play("Attack");
        yield return StartCoroutine(WaitForAnimation(anim, 0.3f, "Attack"));
        if (anim_hero)
        {
            anim = hero.hero.GetComponent<Animator>();
            if (anim == null)
            {
                anim = hero.hero.GetComponentInChildren<Animator>();
            }
        }
        if (!forced && hero.active_items.ContainsKey(Chest.Type.FirstHit))
        {
            // For example, two FirstHit stacks give a 20% dodge chance.
            int chance = 10 * hero.active_items[Chest.Type.FirstHit];
            float rand = UnityEngine.Random.Range(0f, 100f);
            if (rand < chance)
            {
                hittext.Add("Dodged", Color.grey, 0, hero.hero.transform.TransformPoint(hero.pivot));
                string block_type = "Hero_defend";
                if (equipment.GetItem(InvBaseItem.Slot.Shield) == null)
                {
                    block_type = "Hero_defend_no";
                }
                if (anim_hero)
                {
                    anim.Play(block_type);
                    if (!saves.fast_game)
                    {
                        yield return StartCoroutine(WaitForAnimation(anim, 0.9f, block_type));
                    }
                }
                yield break;
            }
        }
        bool blocked = hero.block > 0 && UnityEngine.Random.Range(0f, 100f) < hero.block;
        if (blocked || hero.active_items.ContainsKey(Chest.Type.Block))
        {
            if (!blocked)
            {
                hero.active_items[Chest.Type.Block]--;
                if (hero.active_items[Chest.Type.Block] == 0)
                {
                    hero.active_items.Remove(Chest.Type.Block);
                }
            }

            hittext.Add("Blocked", Color.grey, 0, hero.hero.transform.TransformPoint(hero.pivot));
            CompleteMission(Mission.Event.BLOCK);

            string block_type = "Hero_defend";
            if (equipment.GetItem(InvBaseItem.Slot.Shield) == null)
            {
                block_type = "Hero_defend_no";
            }
            if (anim_hero)
            {
                anim.Play(block_type);
                yield return StartCoroutine(WaitForAnimation(anim, 0.9f, block_type));
            }
            yield break;
        }

        if (anim_hero)
        {
            anim.Play("Hurt");
            if (!saves.fast_game)
            {
                yield return StartCoroutine(WaitForAnimation(anim, 0.5f, "Hurt"));
            }
        }
        // Damage is subtracted as is; EnemiesAttack clamps life and handles death after every
        // attacker is done.
        hero.life -= enemies[id].damage;
        hittext.Add("-" + enemies[id].damage, Color.red, 0, hero.hero.transform.TransformPoint(hero.pivot));

        UpdateUI();

        if (anim_hero && !saves.fast_game)
        {
            yield return StartCoroutine(WaitForAnimation(anim, 0.9f, "Hurt"));
        }
    }

    /// <summary>
    /// The weapon's icon_id picks the animation: below 8 cleave, 8 to 11 hammer, 12 to 15 sword,
    /// and knife when unarmed (16). Damage is base plus 15% per Attack stack, then x3 for a
    /// DoubleDamage charge (used first) or x5 for TripleDamage, then crit_multiplier on a crit
    /// roll. For example, 20 with two stacks gives 26, then 78, and a 1.5 crit gives 117.
    /// Afterwards every adjacent enemy strikes back.
    /// </summary>
    IEnumerator HeroAttack(int pos_x, int pos_y)
    {
        int enem = FindEnemyAt(pos_x, pos_y);
        if (enem == -1)
        {
            Debug.LogError("NO such enemy??");
            yield break;
        }
        
        UnsubscribeTap();
        
        Animator anim = hero.hero.GetComponent<Animator>();
        if (anim == null)
        {
            anim = hero.hero.GetComponentInChildren<Animator>();
        }
        string attack_type = "Attack_knife";
        InvGameItem item = equipment.GetItem(InvBaseItem.Slot.Weapon);
        int id = 16;
        if (item != null)
        {
            id = item.icon_id;
        }
        if (id < 8)
        {
            attack_type = "Attack_cleave";
        }
        else if (id < 12)
        {
            attack_type = "Attack_hammer";
        }
        else if (id < 16)
        {
            attack_type = "Attack_sword";
        }
        anim.Play(attack_type);

        if (saves.sound)
        {
            Sound.clip = AttackSounds[UnityEngine.Random.Range(0, AttackSounds.Length)];
            Sound.Play();
        }

        yield return StartCoroutine(WaitForAnimation(anim, 0.3f, attack_type));
        
        int damage = hero.damage;
        if (hero.active_items.ContainsKey(Chest.Type.Attack))
        {
            damage += Convert.ToInt32(Math.Round(damage * hero.active_items[Chest.Type.Attack] * 0.15f));
        }
        if (hero.active_items.ContainsKey(Chest.Type.DoubleDamage))
        {
            hero.active_items[Chest.Type.DoubleDamage]--;
            if (hero.active_items[Chest.Type.DoubleDamage] == 0)
            {
                hero.active_items.Remove(Chest.Type.DoubleDamage);
            }
            damage *= 3;
        }
        else if (hero.active_items.ContainsKey(Chest.Type.TripleDamage))
        {
            hero.active_items[Chest.Type.TripleDamage]--;
            if (hero.active_items[Chest.Type.TripleDamage] == 0)
            {
                hero.active_items.Remove(Chest.Type.TripleDamage);
            }
            damage *= 5;
        }
        float rand = UnityEngine.Random.Range(0f, 100f);
        if (rand < hero.crit)
        {
            damage = Convert.ToInt32(Math.Round(damage * hero.crit_multiplier));
            hittext.Add("Critical", Color.magenta, 0, hero.hero.transform.TransformPoint(hero.pivot));
            CompleteMission(Mission.Event.CRIT);
        }
        
        anim = enemies[enem].enemy.GetComponent<Animator>();
        if (anim == null)
        {
            anim = enemies[enem].enemy.GetComponentInChildren<Animator>();
        }
        anim.Play("Hurt");
        yield return StartCoroutine(WaitForAnimation(anim, 0.5f, "Hurt"));

        // Life drops only once the hurt clip is half played, so the number appears with the hit.
        enemies[enem].life -= damage;
        hittext.Add("-" + damage, Color.magenta, 0, enemies[enem].pivot);
        
        UpdateUI();
        yield return StartCoroutine(WaitForAnimation(anim, 0.9f, "Hurt"));
        // Marks "finish without attacking" missions as failed for this map.
        CompleteMission(Mission.Event.ATTACK);

        if (enemies[enem].life <= 0)
        {
            enemies[enem].life = 0;
            KillEnemy(enem);
        }

        // A forced counterattack, so FirstHit cannot dodge it. Taps stay off until it finishes.
        yield return StartCoroutine(EnemiesAttack(true));
        
        SubscribeTap();
    }

    /// <summary>
    /// Acts on whichever slot last opened the tooltip. An equipped slot is unequipped, and a
    /// backpack item is equipped unless its itemLevel exceeds the hero level. The game is then
    /// saved.
    /// </summary>
    void EquipUnequip()
    {
        GA.API.Design.NewEvent("inventory:click:Equip");
        UIEquipmentSlot slot1 = UITooltip.LastCaller as UIEquipmentSlot;
        if (slot1 != null) {
            equipment.Unequip(slot1.slot);
        }

        UIStorageSlot slot2 = UITooltip.LastCaller as UIStorageSlot;
        if (slot2 != null)
        {
            InvGameItem item = equipment.backpack.GetItem(slot2.slot);
            if (item.itemLevel > GetHeroLevel())
            {
                return;
            }
            equipment.Equip(item);
        }
        UITooltip.ShowText(null);
        Save();
    }

    /// <summary>
    /// Deletes the item under the last tooltip from equipment or the backpack, then saves.
    /// </summary>
    void DeleteItem()
    {
        GA.API.Design.NewEvent("inventory:click:Delete");
        UIEquipmentSlot slot1 = UITooltip.LastCaller as UIEquipmentSlot;
        if (slot1 != null)
        {
            equipment.Delete( slot1.slot);
        }

        UIStorageSlot slot2 = UITooltip.LastCaller as UIStorageSlot;
        if (slot2 != null)
        {
            equipment.backpack.Delete(slot2.slot);
        }
        UITooltip.ShowText(null);
        Save();
    }

    /// <summary>
    /// Pays and replaces finished missions. Both A slots share one counter: ind1 starts at the
    /// highest index in use, and each finished A mission takes the next, so the two slots never
    /// take the same entry. B has one slot with its own index. Past each table's end (35 for A, 45
    /// for B), index mod 7 picks from a fixed set of entries to repeat. For example, A slots at 1
    /// and 2 with slot 0 done gives slot 0 entry 3.
    /// </summary>
    void CheckCompletedMissions()
    {
        int ind1 = 0, ind2 = 0;
        foreach (Mission m in saves.missionsA)
        {
            if (m.index > ind1)
            {
                ind1 = m.index;
            }
        }
        foreach (Mission m in saves.missionsA)
        {
            if (m.completed >= m.max)
            {
                ind1++;

                m.index = ind1;
                saves.coins += m.award;

                if (m.index > 35)
                {
                    int i = m.index % 7;
                    switch (i)
                    {
                        case 0:
                            ind2 = 31;
                            break;
                        case 1:
                            ind2 = 26;
                            break;
                        case 2:
                            ind2 = 30;
                            break;
                        case 3:
                            ind2 = 34;
                            break;
                        case 4:
                            ind2 = 32;
                            break;
                        case 5:
                            ind2 = 29;
                            break;
                        case 6:
                            ind2 = 35;
                            break;
                    }
                }
                else
                {
                    ind2 = m.index;
                }

                m.completed = 0;
                // Tuple fields: Key is the mission type, Value the target count and Value2 the
                // coin award.
                m.award = CameraMoves.Mission.missions_a[ind2].Value2;
                m.typeA = CameraMoves.Mission.missions_a[ind2].Key;
                m.max = CameraMoves.Mission.missions_a[ind2].Value;
                m.modifier = 0;
            }
        }
        foreach (Mission m in saves.missionsB)
        {
            if (m.completed >= m.max)
            {
                m.index++;
                saves.coins += m.award;
                
                if (m.index > 45)
                {
                    int i = m.index % 7;
                    switch (i)
                    {
                        case 0:
                            ind2 = 24;
                            break;
                        case 1:
                            ind2 = 33;
                            break;
                        case 2:
                            ind2 = 42;
                            break;
                        case 3:
                            ind2 = 36;
                            break;
                        case 4:
                            ind2 = 16;
                            break;
                        case 5:
                            ind2 = 30;
                            break;
                        case 6:
                            ind2 = 44;
                            break;
                    }
                }
                else
                {
                    ind2 = m.index;
                }

                m.completed = 0;
                m.typeB = CameraMoves.Mission.missions_b[ind2].Key;
                m.award = CameraMoves.Mission.missions_b[ind2].Value2;
                
                // For this type the table's middle value is a quality tier stored in modifier, and
                // the target is fixed at 10 kills.
                if (m.typeB == CameraMoves.Mission.TypeB.KILL_10_MONSTERS_ITEMS_X)
                {
                    m.max = 10;
                    m.modifier = CameraMoves.Mission.missions_b[ind2].Value;
                }
                else
                {
                    m.max = CameraMoves.Mission.missions_b[ind2].Value;
                    m.modifier = 0;
                }
            }
        }
        Save();
        
        // A fresh save starts with A indices up to 2 and B at 1, so subtracting 3 gives the number
        // of missions completed.
        GA.API.Design.NewEvent("game:totalMissionsCompleted", ind1 + saves.missionsB[0].index - 3);
    }

    /// <summary>
    /// B missions count within a single game, so after paying out, their counters restart. The
    /// chest-free kill mission also drops its "chest opened" mark.
    /// </summary>
    void ResetMissions()
    {
        CheckCompletedMissions();
        foreach (Mission m in saves.missionsB)
        {
            m.completed = 0;
            if (m.typeB == Mission.TypeB.KILL_X_MONSTERS_WO_CHESTS)
            {
                m.modifier = 0;
            }
        }
    }

    /// <summary>
    /// Routes each game event to the counters of matching mission types in both lists. Details for
    /// some events come from MissionParams, which callers set just before calling.
    /// </summary>
    void CompleteMission(Mission.Event e)
    {
        switch (e)
        {
            case Mission.Event.NO_EVENT:
                Debug.LogError("What the!!!");
                break;
            case Mission.Event.START_MAP:
                break;
            case Mission.Event.FINISHED_MAP:
                // FINISHED_MAP fires both at death and at the door; finished separates a cleared
                // map from a death.
                bool finished = hero.life > 0 && hero.energy > 0;
                foreach (Mission m in saves.missionsA)
                {
                    if (m.typeA == Mission.TypeA.PLAY_X_MAPS)
                    {
                        m.completed++;
                    }
                }
                foreach (Mission m in saves.missionsB)
                {
                    // Any surviving enemy at map end resets this count; otherwise the count is
                    // increased by one for the map.
                    if (m.typeB == Mission.TypeB.KILL_X_MONSTERS_WO_CHESTS)
                    {
                        bool found = false;
                        foreach (Enemy e2 in enemies)
                        {
                            if (e2.life > 0)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (found)
                        {
                            m.completed = 0;
                        }
                        else
                        {
                            m.completed++;
                        }
                    }
                    if (m.typeB == Mission.TypeB.FINISH_X_MAPS && finished)
                    {
                        m.completed++;
                    }
                    // modifier works as an "attacked on this map" flag set by the ATTACK event,
                    // and it is cleared at every map end.
                    if (m.typeB == Mission.TypeB.FINISH_X_LEVELS_WO_ATTACK)
                    {
                        if (m.modifier == 0 && finished)
                        {
                            m.completed++;
                        }
                        m.modifier = 0;
                    }
                    // Any equipped item other than a weapon or shield counts as armour.
                    if (m.typeB == Mission.TypeB.FINISH_X_MAPS_WO_ARMOR)
                    {
                        bool found = false;
                        foreach (InvGameItem item in equipment.equippedItems)
                        {
                            if (item == null)
                            {
                                continue;
                            }
                            if (item.baseItem.slot != InvBaseItem.Slot.Weapon && item.baseItem.slot != InvBaseItem.Slot.Shield)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found && finished)
                        {
                            m.completed++;
                        }
                    }
                    if (m.typeB == Mission.TypeB.KILL_ALL_MONSTERS_IN_X_LEVELS)
                    {
                        bool stop = false;
                        foreach (Enemy enemy in enemies)
                        {
                            if (enemy.life > 0)
                            {
                                stop = true;
                                break;
                            }
                        }
                        if (!stop)
                        {
                            m.completed++;
                        }
                        else
                        {
                            m.completed = 0;
                        }
                    }
                }
                break;
            case Mission.Event.BLOCK:
                foreach (Mission m in saves.missionsA)
                {
                    if (m.typeA == Mission.TypeA.BLOCK_X)
                    {
                        m.completed++;
                    }
                }
                foreach (Mission m in saves.missionsB)
                {
                    if (m.typeB == Mission.TypeB.BLOCK_X_ATTACKS)
                    {
                        m.completed++;
                    }
                }
                break;
            case Mission.Event.BUY_PACK:
                foreach (Mission m in saves.missionsB)
                {
                    if (m.typeB == Mission.TypeB.BUY_PACK)
                    {
                        m.completed++;
                    }
                    if (m.typeB == Mission.TypeB.BUY_BRONZE && CameraMoves.MissionParams.last_pack_type == 1)
                    {
                        m.completed++;
                    }
                    if (m.typeB == Mission.TypeB.BUY_SILVER && CameraMoves.MissionParams.last_pack_type == 2)
                    {
                        m.completed++;
                    }
                    if (m.typeB == Mission.TypeB.BUY_GOLD && CameraMoves.MissionParams.last_pack_type == 3)
                    {
                        m.completed++;
                    }
                    if (m.typeB == Mission.TypeB.GET_A_LEGENDARY)
                    {
                        // Checks the two items BuyPack stored just before firing this event.
                        if (CameraMoves.MissionParams.last_item1.quality == InvGameItem.Quality.Legendary || CameraMoves.MissionParams.last_item2.quality == InvGameItem.Quality.Legendary)
                        {
                            m.completed++;
                        }
                    }
                }
                break;
            case Mission.Event.COIN:
                foreach (Mission m in saves.missionsA)
                {
                    if (m.typeA == Mission.TypeA.COLLECT_X_COINS)
                    {
                        m.completed++;
                    }
                }
                foreach (Mission m in saves.missionsB)
                {
                    if (m.typeB == Mission.TypeB.COLLECT_X_COINS)
                    {
                        m.completed++;
                    }
                }
                break;
            case Mission.Event.CRIT:
                foreach (Mission m in saves.missionsA)
                {
                    if (m.typeA == Mission.TypeA.DEAL_X_CRITS)
                    {
                        m.completed++;
                    }
                }
                foreach (Mission m in saves.missionsB)
                {
                    if (m.typeB == Mission.TypeB.DEAL_X_CRITS)
                    {
                        m.completed++;
                    }
                }
                break;
            case Mission.Event.DIED:
                foreach (Mission m in saves.missionsA)
                {
                    if (m.typeA == Mission.TypeA.DIE_X_TIMES)
                    {
                        m.completed++;
                    }
                }
                break;
            case Mission.Event.KILL_MONSTER:
                foreach (Mission m in saves.missionsA)
                {
                    if (m.typeA == Mission.TypeA.KILL_X_MONSTERS)
                    {
                        m.completed++;
                    }
                }
                foreach (Mission m in saves.missionsB)
                {
                    if (m.typeB == Mission.TypeB.KILL_X_MONSTERS)
                    {
                        m.completed++;
                    }
                    if (m.typeB == Mission.TypeB.KILL_X_MONSTERS_WO_CHESTS && m.modifier != 1)
                    {
                        m.completed++;
                    }
                    // Modifier 1 needs common or better, 2 uncommon or better, and otherwise rare
                    // or better. An empty equipment slot disqualifies the kill. The check depends
                    // on the Quality enum's order.
                    if (m.typeB == Mission.TypeB.KILL_10_MONSTERS_ITEMS_X)
                    {
                        InvGameItem.Quality quality = InvGameItem.Quality.Rare;
                        if (m.modifier == 1)
                        {
                            quality = InvGameItem.Quality.Common;
                        }
                        else if (m.modifier == 2)
                        {
                            quality = InvGameItem.Quality.Uncommon;
                        }
                        bool kill = false;
                        foreach (InvGameItem item in equipment.equippedItems)
                        {
                            if (item == null)
                            {
                                kill = true;
                                break;
                            }
                            if (item.quality < quality)
                            {
                                kill = true;
                                break;
                            }
                        }
                        if (!kill)
                        {
                            m.completed++;
                        }
                    }
                }
                break;
            case Mission.Event.OPEN_CHEST:
                foreach (Mission m in saves.missionsA)
                {
                    if (m.typeA == Mission.TypeA.OPEN_X_CHESTS)
                    {
                        m.completed++;
                    }
                    if (m.typeA == Mission.TypeA.GET_HEAL_X_TIMES && CameraMoves.MissionParams.last_chest == Chest.Type.Heal)
                    {
                        m.completed++;
                    }
                    if (m.typeA == Mission.TypeA.GET_STAMINA_X_TIMES)
                    {
                        if (CameraMoves.MissionParams.last_chest == Chest.Type.Stamina1 || CameraMoves.MissionParams.last_chest == Chest.Type.Stamina2)
                        {
                            m.completed++;
                        }
                    }
                }
                foreach (Mission m in saves.missionsB)
                {
                    // Opening a chest resets the chest-free kill count and sets modifier to 1, so
                    // kills stop counting until ResetMissions clears it.
                    if (m.typeB == Mission.TypeB.KILL_X_MONSTERS_WO_CHESTS)
                    {
                        m.completed = 0;
                        m.modifier = 1;
                    }
                    if (m.typeB == Mission.TypeB.OPEN_X_CHESTS)
                    {
                        m.completed++;
                    }
                }
                break;
            case Mission.Event.ATTACK:
                foreach (Mission m in saves.missionsB)
                {
                    if (m.typeB == Mission.TypeB.FINISH_X_LEVELS_WO_ATTACK)
                    {
                        m.modifier = 1;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Copies the equipment arrays into saves and writes the whole SaveInfo with BinaryFormatter,
    /// replacing the file. Any exception ends the attempt silently.
    /// </summary>
    public void Save()
    {
        saves.equiped_items = equipment.equippedItems;
        saves.back_pack = equipment.backpackItems;
        try
        {
            Stream stream = File.Open(_FileLocation + "/" + _FileName, FileMode.Create);
            BinaryFormatter formatter = new BinaryFormatter();
            // The binder resolves each stored type name in the executing assembly, whatever
            // assembly name the file recorded.
            formatter.Binder = new VersionDeserializationBinder();
            Debug.Log("Saving");
            formatter.Serialize(stream, saves);
            stream.Close();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Starts from a fresh save and replaces it with the file contents. When the file is missing or
    /// fails to deserialize, the fresh save is kept and the file is deleted, so a bad file resets
    /// progress. ComputeStartLevel then adjusts the level, and the saved item arrays are handed to
    /// equipment.
    /// </summary>
    public void Load()
    {
        saves = new SaveInfo(equipment.equip_size, equipment.backpack_size);
        Stream stream = null;
        try
        {
            stream = File.Open(_FileLocation + "/" + _FileName, FileMode.Open);
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Binder = new VersionDeserializationBinder();
            Debug.Log("Loading");
            saves = (SaveInfo)formatter.Deserialize(stream);
        }
        catch (Exception e)
        {
            Debug.LogError(e);
            saves = new SaveInfo(equipment.equip_size, equipment.backpack_size);
            try
            {
                File.Delete(_FileLocation + "/" + _FileName);
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            if (stream != null)
            {
                stream.Close();
            }
        }
        ComputeStartLevel();
        equipment.equippedItems = saves.equiped_items;
        equipment.backpackItems = saves.back_pack;
    }

    public void DeleteSave()
    {
        try
        {
            File.Delete(_FileLocation + "/" + _FileName);
            // Puts the backpack capacity at 22 before reloading, which produces a fresh save.
            equipment.backpack.maxItemCount = 22;
            Notification.ShowText("Save deleted");
        }
        catch (Exception)
        {
        }
        Load();
    }

    /// <summary>
    /// Chooses the level a new game starts at. While the start is at or below 4, level_start
    /// follows the level, up to 4. Reaching at least map_min_level_progress (2) levels past it
    /// moves the start forward by half that progress, floored: start 4 reaching level 11 gives 4 +
    /// floor(3.5) = 7. Otherwise play restarts at level_start. Both fields then hold the result.
    /// </summary>
    void ComputeStartLevel()
    {
        // mark progress
        if (saves.level_start <= 4)
        {
            saves.level_start = Mathf.Min(saves.level, 4);
        }
        int start = 0;
        int level = saves.level;
        int levels_start = saves.level_start;
        if (level - levels_start >= config["map_min_level_progress"].AsFloat)
        {
            start = Convert.ToInt32(Math.Floor((level - levels_start) * config["map_k_level_progress"].AsFloat)) + levels_start;
        }
        else
        {
            start = levels_start;
        }
        saves.level = start;
        saves.level_start = start;
    }

    /// <summary>
    /// Rolls a slot, then walks the item database from a random point to the next base item of that
    /// slot. hasWeapon stays true only when no weapon of the hero's level exists, equipped or in
    /// the backpack. In that case the roll is 50% weapon, and the item level is forced to the hero
    /// level. Otherwise the five armour slots get 15% each and weapon the remaining 25%.
    /// </summary>
    InvGameItem GenerateRandomItem(InvGameItem.Quality q, int level)
    {
        List<InvBaseItem> list = InvDatabase.list[0].items;
        InvBaseItem.Slot sl = InvBaseItem.Slot.Weapon;
        if (list.Count == 0) return null;

        bool hasWeapon = true;
        foreach (InvGameItem item in equipment.equippedItems)
        {
            if (item == null)
            {
                continue;
            }
            if (item.baseItem.slot == InvBaseItem.Slot.Weapon && item.itemLevel == GetHeroLevel())
            {
                hasWeapon = false;
                break;
            }
        }
        if (hasWeapon)
        {
            foreach (InvGameItem item in equipment.backpackItems)
            {
                if (item == null)
                {
                    continue;
                }
                if (item.baseItem.slot == InvBaseItem.Slot.Weapon && item.itemLevel == GetHeroLevel())
                {
                    hasWeapon = false;
                    break;
                }
            }
        }
        float rand = UnityEngine.Random.Range(0f, 100f);
        if (hasWeapon)
        {
            if (rand < 10)
            {
                sl = InvBaseItem.Slot.Shield;
            }
            else if (rand < 20)
            {
                sl = InvBaseItem.Slot.Helm;
            }
            else if (rand < 30)
            {
                sl = InvBaseItem.Slot.Chest;
            }
            else if (rand < 40)
            {
                sl = InvBaseItem.Slot.Boots;
            }
            else if (rand < 50)
            {
                sl = InvBaseItem.Slot.Bracers;
            }
        }
        else
        {
            if (rand < 15)
            {
                sl = InvBaseItem.Slot.Shield;
            }
            else if (rand < 30)
            {
                sl = InvBaseItem.Slot.Helm;
            }
            else if (rand < 45)
            {
                sl = InvBaseItem.Slot.Chest;
            }
            else if (rand < 60)
            {
                sl = InvBaseItem.Slot.Boots;
            }
            else if (rand < 75)
            {
                sl = InvBaseItem.Slot.Bracers;
            }
        }

        int start = UnityEngine.Random.Range(0, list.Count);
        InvBaseItem ret = null;
        // The index moves forward before the first check, so the random start is looked at last.
        // The database must hold at least one item of every slot that can be rolled, or this
        // search does not end.
        do
        {
            do
            {
                start++;
                if (start >= list.Count)
                {
                    start = 0;
                }
            } while (list[start] == null);
            ret = list[start];
        } while (ret.slot != sl);

        InvGameItem item2 = new InvGameItem(start, ret, q);
        if (hasWeapon)
        {
            level = GetHeroLevel();
        }
        item2.itemLevel = level;
        return item2;
    }

    public int GetHeroLevel()
    {
        int sum = 0;
        return GetHeroLevel(ref sum);
    }
    
    private int GetHeroLevel(ref int sum)
    {
        return GetHeroLevel(saves.hero_xp, ref sum);
    }
    
    /// <summary>
    /// Each level costs hero_k_lvl more XP than the last. With the shown config, level 2 costs 500,
    /// level 3 another 550 and level 4 another 600, so 1650 XP is level 4. sum returns the XP spent
    /// on completed levels, so callers can show progress within the current one.
    /// </summary>
    private int GetHeroLevel(int xp, ref int sum)
    {
        sum = 0;
        int level = 1;
        for (int i = 0;; i++)
        {
            if (sum + config["hero_xp_lvl2"].AsInt + config["hero_k_lvl"].AsInt * i <= xp)
            {
                level++;
                sum = sum + (config["hero_xp_lvl2"].AsInt + config["hero_k_lvl"].AsInt * i);
            }
            else
            {
                break;
            }
        }
        return level;
    }

    /// <summary>
    /// Needs two free backpack slots before it charges the coins. Each item's quality comes from a
    /// 0-100 roll against cumulative legendary, rare and uncommon percentages, and is common
    /// otherwise. For the silver first item: below 2 legendary, below 18 rare, below 100 uncommon.
    /// Items are generated at the hero's level.
    /// </summary>
    public void BuyPack(int coins, float uncommon_pro, float rare_pro, float legendary_pro, float uncommon_pro2, float rare_pro2, float legendary_pro2)
    {
        float level_up = 8;
        float item_up = 2;

        InvGameItem.Quality quality = InvGameItem.Quality.Common;
        int level = 0;
        if (equipment.backpack.FreeSlotNumber() < 2)
        {
            Notification.ShowText("Not enough space left in your inventory.\nThrow away some old items first.");
            return;
        }

        saves.coins -= coins;

        float rand = UnityEngine.Random.Range(0f, 100f);
        if (rand < legendary_pro)
        {
            quality = InvGameItem.Quality.Legendary;
        }
        else if (rand < legendary_pro + rare_pro)
        {
            quality = InvGameItem.Quality.Rare;
        }
        else if (rand < legendary_pro + rare_pro + uncommon_pro)
        {
            quality = InvGameItem.Quality.Uncommon;
        }
        rand = UnityEngine.Random.Range(0f, 100f);
        if (rand < item_up)
        {
            level = 2;
        }
        else if (rand < level_up + item_up)
        {
            level = 1;
        }
        level = 0;
        InvGameItem item = GenerateRandomItem(quality, GetHeroLevel() + level);
        equipment.backpack.Replace(equipment.backpack.FindFreeSlot(), item);

        quality = InvGameItem.Quality.Common;
        rand = UnityEngine.Random.Range(0f, 100f);
        if (rand < legendary_pro2)
        {
            quality = InvGameItem.Quality.Legendary;
        }
        else if (rand < legendary_pro2 + rare_pro2)
        {
            quality = InvGameItem.Quality.Rare;
        }
        else if (rand < legendary_pro2 + rare_pro2 + uncommon_pro2)
        {
            quality = InvGameItem.Quality.Uncommon;
        }
        if (level == 0)
        {
            rand = UnityEngine.Random.Range(0f, 100f);
            if (rand < item_up)
            {
                level = 2;
            }
            else if (rand < level_up + item_up)
            {
                level = 1;
            }
        }
        else
        {
            level = 0;
        }
        level = 0;

        InvGameItem item2 = null;
        // Draws again until the second item's slot differs from the first, so a pack gives two
        // different slots.
        do
        {
            item2 = GenerateRandomItem(quality, GetHeroLevel() + level);
        } while (item.baseItem.slot == item2.baseItem.slot);
        equipment.backpack.Replace(equipment.backpack.FindFreeSlot(), item2);

        Save();

        // Stored before BUY_PACK fires, because the legendary mission reads them.
        CameraMoves.MissionParams.last_item1 = item;
        CameraMoves.MissionParams.last_item2 = item2;
        CompleteMission(Mission.Event.BUY_PACK);
        
        // Shows both cards and hides the pack buttons until HideCards restores them.
        card1.Show(item, true);
        card2.Show(item2, false);
        
        NGUITools.SetActive(HideCardsButton.gameObject, true);
        NGUITools.SetActive(BackCardsButton.gameObject, false);
        NGUITools.SetActive(NextCardsButton.gameObject, false);
        NGUITools.SetActive(First.gameObject, false);
        NGUITools.SetActive(Second.gameObject, false);
        NGUITools.SetActive(Third.gameObject, false);
        NGUITools.SetActive(CoinsLabel.gameObject, false);
    }
    
    void HideCards()
    {
        NGUITools.SetActive(HideCardsButton.gameObject, false);
        NGUITools.SetActive(BackCardsButton.gameObject, true);
        NGUITools.SetActive(NextCardsButton.gameObject, true);
        NGUITools.SetActive(First.gameObject, true);
        NGUITools.SetActive(Second.gameObject, true);
        NGUITools.SetActive(Third.gameObject, true);
        NGUITools.SetActive(CoinsLabel.gameObject, true);
        CoinsLabel.text = saves.coins + " coins";
        card1.Show(null, true);
        card2.Show(null, false);
    }

    public void BuyPack1()
    {
        GA.API.Design.NewEvent("shop:buyPackage:bronze");
        if (saves.coins < config["pack_price1"].AsInt)
        {
            Notification.ShowText("Not enough gold");
            return;
        }
        CameraMoves.MissionParams.last_pack_type = 1;
        // Bronze odds: 0.4% legendary, 1.6% rare and 8% uncommon for both items.
        BuyPack(config["pack_price1"].AsInt, 8, 1.6f, 0.4f, 8, 1.6f, 0.4f);//uncommon_pro, rare_pro, legendary_pro,
    }

    public void BuyPack2()
    {
        GA.API.Design.NewEvent("shop:buyPackage:silver");
        if (saves.coins < config["pack_price2"].AsInt)
        {
            Notification.ShowText("Not enough gold");
            return;
        }
        CameraMoves.MissionParams.last_pack_type = 2;
        BuyPack(config["pack_price2"].AsInt, 82, 16, 2, 29, 10, 1);//uncommon_pro, rare_pro, legendary_pro,
    }

    public void BuyPack3()
    {
        GA.API.Design.NewEvent("shop:buyPackage:gold");
        if (saves.coins < config["pack_price3"].AsInt)
        {
            Notification.ShowText("Not enough gold");
            return;
        }
        CameraMoves.MissionParams.last_pack_type = 3;
        BuyPack(config["pack_price3"].AsInt, 0, 95, 5, 56, 40, 4);//uncommon_pro, rare_pro, legendary_pro,
    }

    /// <summary>
    /// Recomputes the stats from the current gear so the tooltip matches what is equipped, then
    /// shows level progress and every stat.
    /// </summary>
    public void ShowHeroInfo()
    {
        ComputeHeroMaxs();
        string color = "[303030]";
        int sum = 0;
        int hero_level = GetHeroLevel(ref sum);
        string text = color + "Level " + hero_level;
        text += "\nXP: " + (saves.hero_xp - sum) + " / " + (config["hero_xp_lvl2"].AsInt + config["hero_k_lvl"].AsInt * (hero_level - 1));
        text += "\nHP: " + hero.life_max;
        text += "\nStamina: " + hero.energy_max;
        text += "\nBlock chance: " + hero.block;
        text += "\nCritical hit chance: " + hero.crit;
        text += "\nCritical hit power: " + hero.crit_multiplier + "x";
        text += "\nDouble coin chance: " + hero.doublecoin + "%";
        UITooltip.ShowText(text, false, null, false);
    }

    public void HideHeroInfo()
    {
        UITooltip.ShowText(null, false, null, false);
    }

    /// <summary>
    /// Written and read with BinaryFormatter, so the field names and types define the file format.
    /// A file that no longer matches fails to deserialize, and Load then deletes it.
    /// </summary>
    [System.Serializable]
    class SaveInfo
    {
        [SerializeField]
        public int level;
        [SerializeField]
        public int level_start; //minimum level
        [SerializeField]
        public int coins;
        [SerializeField]
        public int hero_xp;
        [SerializeField]
        public InvGameItem[] equiped_items;
        [SerializeField]
        public InvGameItem[] back_pack;
        [SerializeField]
        public Mission[] missionsA;
        [SerializeField]
        public Mission[] missionsB;
        [SerializeField]
        public bool fast_game;
        [SerializeField]
        public bool sound;

        /// <summary>
        /// Fresh progress: level 1, sound on, empty item arrays, A missions from table entries 1
        /// and 2, and the B mission from entry 1.
        /// </summary>
        public SaveInfo(int equip_size, int backpack_size)
        {        
            level = 1;
            level_start = 1;
            coins = 0;
            hero_xp = 0;
            fast_game = false;
            sound = true;
            equiped_items = new InvGameItem[equip_size];
            back_pack = new InvGameItem[backpack_size];
            
            missionsA = new Mission[2];
            missionsA[0] = new Mission();
            missionsA[0].typeA = Mission.missions_a[1].Key;
            missionsA[0].max = Mission.missions_a[1].Value;
            missionsA[0].award = Mission.missions_a[1].Value2;
            missionsA[0].completed = 0;
            missionsA[0].index = 1;
            
            missionsA[1] = new Mission();
            missionsA[1].typeA = Mission.missions_a[2].Key;
            missionsA[1].max = Mission.missions_a[2].Value;
            missionsA[1].award = Mission.missions_a[2].Value2;
            missionsA[1].completed = 0;
            missionsA[1].index = 2;
            
            missionsB = new Mission[1];
            missionsB[0] = new Mission();
            missionsB[0].typeB = Mission.missions_b[1].Key;
            missionsB[0].max = Mission.missions_b[1].Value;
            missionsB[0].award = Mission.missions_b[1].Value2;
            missionsB[0].completed = 0;
            missionsB[0].index = 1;

            Debug.Log("save file: " + _FileLocation + "/" + _FileName);
        }
        
        /// <summary>
        /// Snapshot for the results panel. It copies XP and each mission's fields into new Mission
        /// objects, so later changes to saves do not affect it. Level, coins, items and flags keep
        /// the fresh defaults.
        /// </summary>
        public SaveInfo(SaveInfo old) : this(old.equiped_items.Length, old.back_pack.Length)
        {
            hero_xp = old.hero_xp;
            missionsA[0].typeA = old.missionsA[0].typeA;
            missionsA[0].max = old.missionsA[0].max;
            missionsA[0].award = old.missionsA[0].award;
            missionsA[0].completed = old.missionsA[0].completed;
            missionsA[0].index = old.missionsA[0].index;
            missionsA[1].typeA = old.missionsA[1].typeA;
            missionsA[1].max = old.missionsA[1].max;
            missionsA[1].award = old.missionsA[1].award;
            missionsA[1].completed = old.missionsA[1].completed;
            missionsA[1].index = old.missionsA[1].index;
            missionsB[0].typeB = old.missionsB[0].typeB;
            missionsB[0].max = old.missionsB[0].max;
            missionsB[0].award = old.missionsB[0].award;
            missionsB[0].completed = old.missionsB[0].completed;
            missionsB[0].index = old.missionsB[0].index;
        }
    }

    /// <summary>
    /// Returning null for an empty name leaves type resolution to the formatter.
    /// </summary>
    public sealed class VersionDeserializationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (!String.IsNullOrEmpty(assemblyName) && !String.IsNullOrEmpty(typeName))
            {
                Type typeToDeserialize = null;

                assemblyName = Assembly.GetExecutingAssembly().FullName;

                // The following line of code returns the type.
                typeToDeserialize = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));

                return typeToDeserialize;
            }

            return null;
        }
    }

    /// <summary>
    /// Per-cell state. walked is scratch space for the flood fill, and in_fog lets RemoveFogForTile
    /// act only once.
    /// </summary>
    private class GameTile
    {
        public GameObject tile;
        public Vector3 position;
        public TileContentType contentType;
        public bool walked;
        public bool in_fog = true;

        public enum TileContentType
        {
            Free,
            Hero,
            Enemy,
            Chest,
            Key,
            Door,
            Blocked,
        };
    }

    /// <summary>
    /// Per-map hero state. The field defaults are replaced by ComputeHeroMaxs and GenerateHero.
    /// active_items maps a chest reward to its stack count or remaining charges. rotated records
    /// whether the model is currently mirrored.
    /// </summary>
    private class Hero
    {
        public Vector3 target;
        public int tile_x = 0;
        public int tile_y = 0;
        public float speed = 3.5f;
        public int life = 100;
        public int life_max = 100;
        public int energy = 1000;
        public int energy_max = 100;
        public int keys = 0;
        public bool moving = false;
        public float crit_multiplier = 1.5f;
        public int damage = 10;
        public float block = 0;
        public float crit = 0;
        public float doublecoin = 0;
        public float stun = 0;
        public int first_hit_chance = 0;
        public Dictionary<Chest.Type, int> active_items;
        public GameObject hero;
        public Vector3 pivot;
        public bool rotated = false;

        public override string ToString()
        {
            return "Hero: life:" + life_max + " energy:" + energy_max + " crit:" + crit + " crit dmg:" + crit_multiplier;
        }
    }

    /// <summary>
    /// Filled by GenerateEnemies. enemy and lifebar stay null until the tile is revealed, and life
    /// 0 marks a dead enemy that is kept in the array.
    /// </summary>
    private class Enemy
    {
        public int tile_x;
        public int tile_y;
        public int life = 100;
        public int life_max = 100;
        public int type = 0;
        public int damage = 10;
        public int xp = 10;
        public float coin_chance = 0;
        public bool rotated = false;
        public GameObject enemy;
        public GameObject lifebar;
        public Vector3 pivot;
        public int level;
    }

    private class Key
    {
        public int tile_x;
        public int tile_y;
        public GameObject key;
    }

    /// <summary>
    /// Chest position and object. The nested enum lists every reward, and _Last both ends
    /// OpenChest's loop and marks an empty item slot.
    /// </summary>
    private class Chest
    {
        public int tile_x;
        public int tile_y;
        public GameObject chest;

        public enum Type
        {
            Attack = 0,
            Stamina1,
            Stamina2,
            Heal,
            RemoveFog,
            DoubleDamage,
            TripleDamage,
            Block,
            FirstHit,
            DoubleCoin,
            Invisibility,
            AllKey,
            XPBonus,

            _Last,
        }

        /// <summary>
        /// The names match the multipliers HeroAttack applies: DoubleDamage x3 and TripleDamage x5.
        /// </summary>
        public static string GetName(Type luck)
        {
            switch (luck)
            {
                case Type.Attack:
                    return "Base attack +10%";
                case Type.Stamina1:
                    return "Stamina +40%";
                case Type.Stamina2:
                    return "Stamina +20%";
                case Type.Heal:
                    return "Heal +20%";
                case Type.RemoveFog:
                    return "Remove Fog";
                case Type.DoubleDamage:
                    return "Triple Damage";
                case Type.TripleDamage:
                    return "Quadruple Damage";
                case Type.Block:
                    return "Block";
                case Type.FirstHit:
                    return "First Hit Chance +10%";
                case Type.DoubleCoin:
                    return "Double coins";
                case Type.Invisibility:
                    return "Invisibility";
                case Type.AllKey:
                    return "All Keys";
                case Type.XPBonus:
                    return "+10% XP";
                case Type._Last:
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only slot items have icons; every other reward returns null.
        /// </summary>
        public static string GetIcon(Type luck)
        {
            switch (luck)
            {
                case Type.Stamina1:
                    return "stamina_big";
                case Type.Stamina2:
                    return "stamina_small";
                case Type.Heal:
                    return "heal_potion";
                case Type.DoubleDamage:
                    return "attack_x3";
                case Type.TripleDamage:
                    return "attack_x5";
                case Type.Block:
                    return "block";
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// keys is set to keys_num by GenerateQuest; TryDoor compares it with the keys the hero holds.
    /// </summary>
    private class Door
    {
        public int tile_x;
        public int tile_y;
        public int keys = 2;
        public GameObject door;
    }

    /// <summary>
    /// Per-map settings and flags. GenerateLevel creates a new instance, so found_attack, no_fog
    /// and the warning flags reset each map.
    /// </summary>
    private class Level
    {
        public int gridX = 3;
        public int gridY = 3;
        public int blocked_num = 0;
        public int enemy_num = 2;
        public int keys_num = 1;
        public int chest_num = 2;
        public bool found_attack = false;
        public bool no_fog = false;
        public bool warn_hp = false;
        public bool warn_stam = false;
    }

    /// <summary>
    /// A mission uses either typeA or typeB, with the other left at NO_MISS. completed counts
    /// progress toward max, index is its position in the table, and modifier holds extra per-type
    /// state.
    /// </summary>
    [System.Serializable]
    public class Mission
    {
        public enum Event
        {
            NO_EVENT,
            ATTACK,
            KILL_MONSTER,
            START_MAP,
            FINISHED_MAP,
            DIED,
            CRIT,
            BLOCK,
            OPEN_CHEST,
            COIN,
            BUY_PACK,
        }

        public enum TypeA
        {
            NO_MISS,
            DIE_X_TIMES,
            KILL_X_MONSTERS,
            PLAY_X_MAPS,
            DEAL_X_CRITS,
            BLOCK_X,
            OPEN_X_CHESTS,
            COLLECT_X_COINS,
            GET_HEAL_X_TIMES,
            GET_STAMINA_X_TIMES,
        }
        
        public enum TypeB
        {
            NO_MISS,
            KILL_ALL_MONSTERS_IN_X_LEVELS,
            KILL_X_MONSTERS_WO_CHESTS,
            KILL_X_MONSTERS,
            DEAL_X_CRITS,
            BLOCK_X_ATTACKS,
            FINISH_X_MAPS,
            FINISH_X_LEVELS_WO_ATTACK,
            FINISH_X_MAPS_WO_ARMOR,
            OPEN_X_CHESTS,
            COLLECT_X_COINS,
            BUY_PACK,
            BUY_BRONZE,
            BUY_SILVER,
            BUY_GOLD,
            GET_A_LEGENDARY,
            KILL_10_MONSTERS_ITEMS_X,
            LEVEL_UP,
            KILL_RECORD,
        }

        public TypeA typeA;
        public TypeB typeB;
        public int completed;
        public int max;
        public int index;
        public int award;
        public int modifier;

        /// <summary>
        /// Each entry is (type, target count, coin award). Entry 0 (NO_MISS) marks no mission;
        /// fresh saves start at entries 1 and 2, and CheckCompletedMissions moves on through the
        /// list.
        /// </summary>
        public static List<Tuple<TypeA, int, int>> missions_a = new List<Tuple<TypeA, int, int>>()
        {
            new Tuple<TypeA, int, int>(TypeA.NO_MISS, 0, 0),

            new Tuple<TypeA, int, int>(TypeA.KILL_X_MONSTERS, 30, 2),
            new Tuple<TypeA, int, int>(TypeA.COLLECT_X_COINS, 10, 0),
            new Tuple<TypeA, int, int>(TypeA.OPEN_X_CHESTS, 10, 2),
            new Tuple<TypeA, int, int>(TypeA.GET_HEAL_X_TIMES, 5, 2),
            new Tuple<TypeA, int, int>(TypeA.PLAY_X_MAPS, 10, 5),

            new Tuple<TypeA, int, int>(TypeA.GET_STAMINA_X_TIMES, 5, 2),
            new Tuple<TypeA, int, int>(TypeA.DIE_X_TIMES, 2, 5),
            new Tuple<TypeA, int, int>(TypeA.DEAL_X_CRITS, 10, 2),
            new Tuple<TypeA, int, int>(TypeA.OPEN_X_CHESTS, 30, 3),
            new Tuple<TypeA, int, int>(TypeA.GET_HEAL_X_TIMES, 10, 3),

            new Tuple<TypeA, int, int>(TypeA.COLLECT_X_COINS, 30, 0),
            new Tuple<TypeA, int, int>(TypeA.BLOCK_X, 10, 2),
            new Tuple<TypeA, int, int>(TypeA.GET_STAMINA_X_TIMES, 10, 3),
            new Tuple<TypeA, int, int>(TypeA.KILL_X_MONSTERS, 150, 3),
            new Tuple<TypeA, int, int>(TypeA.PLAY_X_MAPS, 20, 7),

            new Tuple<TypeA, int, int>(TypeA.DEAL_X_CRITS, 20, 3),
            new Tuple<TypeA, int, int>(TypeA.BLOCK_X, 20, 3),
            new Tuple<TypeA, int, int>(TypeA.COLLECT_X_COINS, 50, 0),
            new Tuple<TypeA, int, int>(TypeA.OPEN_X_CHESTS, 50, 4),
            new Tuple<TypeA, int, int>(TypeA.GET_HEAL_X_TIMES, 30, 4),

            new Tuple<TypeA, int, int>(TypeA.DIE_X_TIMES, 5, 7),
            new Tuple<TypeA, int, int>(TypeA.GET_STAMINA_X_TIMES, 30, 4),
            new Tuple<TypeA, int, int>(TypeA.KILL_X_MONSTERS, 300, 5),
            new Tuple<TypeA, int, int>(TypeA.DEAL_X_CRITS, 30, 5),
            new Tuple<TypeA, int, int>(TypeA.BLOCK_X, 40, 4),

            new Tuple<TypeA, int, int>(TypeA.COLLECT_X_COINS, 100, 0),
            new Tuple<TypeA, int, int>(TypeA.KILL_X_MONSTERS, 500, 7),
            new Tuple<TypeA, int, int>(TypeA.DIE_X_TIMES, 10, 10),
            new Tuple<TypeA, int, int>(TypeA.OPEN_X_CHESTS, 100, 5),
            new Tuple<TypeA, int, int>(TypeA.GET_HEAL_X_TIMES, 50, 5),
            
            new Tuple<TypeA, int, int>(TypeA.GET_STAMINA_X_TIMES, 50, 5),
            new Tuple<TypeA, int, int>(TypeA.BLOCK_X, 80, 5),
            new Tuple<TypeA, int, int>(TypeA.DEAL_X_CRITS, 50, 10),
            new Tuple<TypeA, int, int>(TypeA.KILL_X_MONSTERS, 1000, 10),
            new Tuple<TypeA, int, int>(TypeA.PLAY_X_MAPS, 30, 10),
        };
        
        /// <summary>
        /// Same shape for B missions. For KILL_10_MONSTERS_ITEMS_X the middle value is the item
        /// quality tier, not a count.
        /// </summary>
        public static List<Tuple<TypeB, int, int>> missions_b = new List<Tuple<TypeB, int, int>>()
        {
            new Tuple<TypeB, int, int>(TypeB.NO_MISS, 0, 0),
            
            new Tuple<TypeB, int, int>(TypeB.BUY_PACK, 1, 0),
            new Tuple<TypeB, int, int>(TypeB.KILL_ALL_MONSTERS_IN_X_LEVELS, 1, 2),
            new Tuple<TypeB, int, int>(TypeB.KILL_X_MONSTERS_WO_CHESTS, 20, 5),
            new Tuple<TypeB, int, int>(TypeB.OPEN_X_CHESTS, 5, 2),
            new Tuple<TypeB, int, int>(TypeB.FINISH_X_MAPS, 4, 5),
            
            new Tuple<TypeB, int, int>(TypeB.KILL_X_MONSTERS, 30, 2),
            new Tuple<TypeB, int, int>(TypeB.BUY_BRONZE, 5, 0),
            new Tuple<TypeB, int, int>(TypeB.BLOCK_X_ATTACKS, 3, 2),
            new Tuple<TypeB, int, int>(TypeB.FINISH_X_LEVELS_WO_ATTACK, 2, 5),
            new Tuple<TypeB, int, int>(TypeB.OPEN_X_CHESTS, 10, 3),
            
            new Tuple<TypeB, int, int>(TypeB.BUY_SILVER, 1, 0),
            new Tuple<TypeB, int, int>(TypeB.FINISH_X_MAPS, 7, 10),
            new Tuple<TypeB, int, int>(TypeB.GET_A_LEGENDARY, 1, 0),
            new Tuple<TypeB, int, int>(TypeB.KILL_X_MONSTERS_WO_CHESTS, 30, 10),
            new Tuple<TypeB, int, int>(TypeB.KILL_ALL_MONSTERS_IN_X_LEVELS, 3, 5),
            
            new Tuple<TypeB, int, int>(TypeB.LEVEL_UP, 1, 20),
            new Tuple<TypeB, int, int>(TypeB.COLLECT_X_COINS, 10, 0),
            new Tuple<TypeB, int, int>(TypeB.FINISH_X_LEVELS_WO_ATTACK, 3, 10),
            new Tuple<TypeB, int, int>(TypeB.BLOCK_X_ATTACKS, 5, 3),
            new Tuple<TypeB, int, int>(TypeB.KILL_X_MONSTERS, 50, 3),

            new Tuple<TypeB, int, int>(TypeB.OPEN_X_CHESTS, 15, 4),
            new Tuple<TypeB, int, int>(TypeB.BUY_GOLD, 1, 0),
            new Tuple<TypeB, int, int>(TypeB.KILL_10_MONSTERS_ITEMS_X, 1, 5),
            new Tuple<TypeB, int, int>(TypeB.KILL_ALL_MONSTERS_IN_X_LEVELS, 5, 10),
            new Tuple<TypeB, int, int>(TypeB.KILL_X_MONSTERS, 80, 5),
            
            new Tuple<TypeB, int, int>(TypeB.DEAL_X_CRITS, 3, 2),
            new Tuple<TypeB, int, int>(TypeB.FINISH_X_MAPS_WO_ARMOR, 1, 2),
            new Tuple<TypeB, int, int>(TypeB.COLLECT_X_COINS, 20, 0),
            new Tuple<TypeB, int, int>(TypeB.BUY_BRONZE, 15, 0),
            new Tuple<TypeB, int, int>(TypeB.KILL_RECORD, 1, 25),

            new Tuple<TypeB, int, int>(TypeB.KILL_X_MONSTERS_WO_CHESTS, 50, 15),
            new Tuple<TypeB, int, int>(TypeB.DEAL_X_CRITS, 5, 3),
            new Tuple<TypeB, int, int>(TypeB.FINISH_X_LEVELS_WO_ATTACK, 4, 15),
            new Tuple<TypeB, int, int>(TypeB.OPEN_X_CHESTS, 20, 5),
            new Tuple<TypeB, int, int>(TypeB.FINISH_X_MAPS_WO_ARMOR, 2, 5),
            
            new Tuple<TypeB, int, int>(TypeB.BUY_SILVER, 5, 0),
            new Tuple<TypeB, int, int>(TypeB.KILL_10_MONSTERS_ITEMS_X, 2, 5),
            new Tuple<TypeB, int, int>(TypeB.BLOCK_X_ATTACKS, 10, 5),
            new Tuple<TypeB, int, int>(TypeB.COLLECT_X_COINS, 30, 0),
            new Tuple<TypeB, int, int>(TypeB.FINISH_X_MAPS, 10, 15),

            new Tuple<TypeB, int, int>(TypeB.KILL_X_MONSTERS, 100, 10),
            new Tuple<TypeB, int, int>(TypeB.BUY_GOLD, 3, 0),
            new Tuple<TypeB, int, int>(TypeB.DEAL_X_CRITS, 10, 5),
            new Tuple<TypeB, int, int>(TypeB.FINISH_X_MAPS_WO_ARMOR, 3, 15),
            new Tuple<TypeB, int, int>(TypeB.KILL_10_MONSTERS_ITEMS_X, 3, 5),
        };

        /// <summary>
        /// Builds the display text from typeA, then from typeB when set, and appends the coin award
        /// when non-zero.
        /// </summary>
        internal string GetName()
        {
            string ret = string.Empty;
            if (typeA != TypeA.NO_MISS)
            {
                switch (typeA)
                {
                    case TypeA.NO_MISS:
                        return null;
                    case TypeA.DIE_X_TIMES:
                        ret = "Die " + max + " times";
                        break;
                    case TypeA.KILL_X_MONSTERS:
                        ret = "Kill " + max + " monsters";
                        break;
                    case TypeA.PLAY_X_MAPS:
                        ret = "Play " + max + " maps";
                        break;
                    case TypeA.DEAL_X_CRITS:
                        ret = "Deal " + max + " critical hits";
                        break;
                    case TypeA.BLOCK_X:
                        ret = "Block " + max + " enemy attacks";
                        break;
                    case TypeA.OPEN_X_CHESTS:
                        ret = "Open " + max + " chests";
                        break;
                    case TypeA.COLLECT_X_COINS:
                        ret = "Collect " + max + " coins";
                        break;
                    case TypeA.GET_HEAL_X_TIMES:
                        ret = "Get heal from chests " + max + " times";
                        break;
                    case TypeA.GET_STAMINA_X_TIMES:
                        ret = "Get stamina from chests " + max + " times";
                        break;
                    default:
                        return null;
                }
            }
            if (typeB != TypeB.NO_MISS)
            {
                switch (typeB)
                {
                    case TypeB.NO_MISS:
                        return null;
                    case TypeB.KILL_ALL_MONSTERS_IN_X_LEVELS:
                        // Adds the plural wording only when max is above 1.
                        ret = "Kill all enemies in " + max + " " + (max > 1 ? "concecutive " : string.Empty) + "level" + (max > 1 ? "s" : string.Empty);
                        break;
                    case TypeB.KILL_X_MONSTERS_WO_CHESTS:
                        ret = "Kill " + max + " enemies without opening any chests in a single game";
                        break;
                    case TypeB.KILL_X_MONSTERS:
                        ret = "Kill " + max + " enemies in a single game";
                        break;
                    case TypeB.DEAL_X_CRITS:
                        ret = "Deal " + max + " critical hits in a single game";
                        break;
                    case TypeB.BLOCK_X_ATTACKS:
                        ret = "Block " + max + " enemy attacks in a single game";
                        break;
                    case TypeB.FINISH_X_MAPS:
                        ret = "Finish " + max + " maps in a single game";
                        break;
                    case TypeB.FINISH_X_LEVELS_WO_ATTACK:
                        ret = "Finish " + max + " maps in a single game without attacking";
                        break;
                    case TypeB.FINISH_X_MAPS_WO_ARMOR:
                        ret = "Finish " + max + " maps in a single game without using any armor";
                        break;
                    case TypeB.OPEN_X_CHESTS:
                        ret = "Open " + max + " chests in a single game";
                        break;
                    case TypeB.COLLECT_X_COINS:
                        ret = "Collect " + max + " coins in a single game";
                        break;
                    case TypeB.BUY_PACK:
                        ret = "Buy " + max + " item pack";
                        break;
                    case TypeB.BUY_BRONZE:
                        ret = "Buy " + max + " bronze item pack";
                        break;
                    case TypeB.BUY_SILVER:
                        ret = "Buy " + max + " silver item pack";
                        break;
                    case TypeB.BUY_GOLD:
                        ret = "Buy " + max + " gold item pack";
                        break;
                    case TypeB.GET_A_LEGENDARY:
                        ret = "Get a legendary item";
                        break;
                    case TypeB.KILL_10_MONSTERS_ITEMS_X:
                        switch (modifier)
                        {
                            case 1:
                                ret = "Kill 10 monsters unsing only common items";
                                break;
                            case 2:
                                ret = "Kill 10 monsters unsing only uncommon items or better";
                                break;
                            case 3:
                                ret = "Kill 10 monsters unsing only rare or better";
                                break;
                        }
                        break;
                    case TypeB.LEVEL_UP:
                        ret = "Level up";
                        break;
                    case TypeB.KILL_RECORD:
                        ret = "Kill record";
                        break;
                    default:
                        return null;
                }
            }
            if (award != 0)
            {
                ret += " (" + award + " coins)";
            }
            return ret;
        }
    }

    /// <summary>
    /// Static holder for event details. Callers fill it just before CompleteMission, which reads
    /// it.
    /// </summary>
    static class MissionParams
    {
        public static Chest.Type last_chest;
        public static int last_coins;
        public static InvGameItem last_item1;
        public static InvGameItem last_item2;
        public static int last_pack_type;
    }
}
