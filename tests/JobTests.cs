// One test for each thing that the game does for a player, played through the example's commands.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test drives the game with Harness commands (click, tap, swipe, pinch, select, check) and
/// asserts on the screen text, the saves and private fields read by reflection.
/// </summary>
public class JobTests
{
    [Fact]
    public void StartShowsTheMainMenuWithItsMusic()
    {
        // Every test builds a fresh Harness, and the using block disposes it when the test ends.
        using (Harness h = new Harness())
        {
            // Without any command, the first thing shown is the main menu, with its music already
            // playing.
            Assert.True(h.Visible("StartButtonMainMenu"));
            AudioSource music = (AudioSource)h.Get("audio");
            Assert.Equal("MainMenuMusic", music.clip.name);
            Assert.True(music.isPlaying);
            Assert.Contains("music: MainMenuMusic", h.Screen);
            // A new save starts at level 1.
            Assert.Equal(1, h.Save("level"));
            Assert.Contains(h.Log, l => l.Contains("StartGame"));
        }
    }

    [Fact]
    public void PlayStartsTutorialsAtOnceAndLaterLevelsFromTheEquipmentScreen()
    {
        using (Harness h = new Harness())
        {
            // Starting at level 1 opens the tutorial panel first, and closing it shows the in-game
            // controls.
            h.Run("click StartButtonMainMenu");
            Assert.True(h.Visible("CloseTutorial"));
            Assert.Contains("tutorial 1", h.Screen);
            h.Run("click CloseTutorial");
            Assert.True(h.Visible("OpenResetPanelWHide"));
            // Raising level and level_start to 7 makes the next start from the main menu open the
            // pack screen instead of a level. ResetLevel on the equipment screen then starts a
            // level that is 10 tiles wide.
            Harness.Set(h.Saves, "level", 7);
            Harness.Set(h.Saves, "level_start", 7);
            h.Run("click OpenResetPanelWHide", "click OpenMainMenuButtonFromPause", "click StartButtonMainMenu");
            Assert.True(h.Visible("BuyPack1"));
            h.Run("click OpenEquipPannelButton", "click ResetLevel");
            Assert.True(h.Visible("OpenResetPanelWHide"));
            Assert.Equal(10, h.Width);
        }
    }

    [Fact]
    public void ALevelIsAFoggedGridWithTheHeroInTheCorner()
    {
        using (Harness h = new Harness())
        {
            h.Play(6);
            // Cells is indexed [x, y]. At level 6 the grid is 9 by 7, the hero starts in the
            // corner at (0, 0), the far corner is still hidden as '#', and tile (2, 0) is already
            // uncovered.
            char[,] cells = Player.Cells();
            Assert.Equal(9, cells.GetLength(0));
            Assert.Equal(7, cells.GetLength(1));
            Assert.Equal('H', cells[0, 0]);
            Assert.Equal('#', cells[8, 6]);
            Assert.NotEqual('#', cells[2, 0]);
            Assert.Contains(" H ", h.Screen);
        }
    }

    [Fact]
    public void TappingAFreeNeighbourWalksThereForTenStamina()
    {
        using (Harness h = new Harness())
        {
            h.Play(1);
            var to = h.Step();
            Assert.Equal(to, h.HeroAt);
            // One step costs 10 of the 1000 stamina, and the in-game text then reads 990/1000.
            Assert.Equal(990, h.HeroInt("energy"));
            Assert.Equal('H', Player.Cells()[to.x, to.y]);
            Assert.Contains("UIEnergyText: 990/1000", h.Screen);
        }
    }

    [Fact]
    public void TappingANeighbouringEnemyStrikesItAndItStrikesBack()
    {
        using (Harness h = new Harness())
        {
            h.Play(2);
            (int x, int y) enemy = h.WalkNextTo("Enemy");
            int xp = h.Save("hero_xp");
            int life = h.HeroInt("life");
            // The loop stops after ten taps, so an enemy that never dies fails the "Free" assert
            // instead of looping forever.
            for (int i = 0; i < 10 && h.Tile(enemy.x, enemy.y) == "Enemy"; i++)
            {
                h.Run("tap " + enemy.x + " " + enemy.y);
                // Each strike must show a hit text that starts with "-".
                Assert.Contains(h.Player.Hits, t => t.StartsWith("-"));
            }
            Assert.Equal("Free", h.Tile(enemy.x, enemy.y));
            // Killing the enemy adds exactly 10 XP to the save.
            Assert.Equal(xp + 10, h.Save("hero_xp"));
            Assert.True(h.HeroInt("life") < life);
        }
    }

    [Fact]
    public void TheKeyOpensTheDoorToTheNextLevel()
    {
        using (Harness h = new Harness())
        {
            h.Play(1);
            // Tapping the door before the key is picked up only shows a notice, and the door stays
            // shut.
            h.TapNextTo("Door");
            Assert.Contains("notice: You need 1 more key to open the door.", h.Screen);
            h.TapNextTo("Key");
            Assert.Contains("KeysText: 1/1", h.Screen);
            h.TapNextTo("Door");
            Assert.Contains("Title: level completed", h.Screen);
            // Finishing level 1 advances the save to level 2 with 15 XP and 1 coin, and the save
            // file is written.
            Assert.Equal(2, h.Save("level"));
            Assert.Equal(15, h.Save("hero_xp"));
            Assert.Equal(1, h.Save("coins"));
            Assert.True(File.Exists(h.SaveFile));
            h.Run("click StartButton");
            // StartButton on the result panel begins the next level, which shows tutorial 2.
            Assert.Contains("tutorial 2", h.Screen);
        }
    }

    [Fact]
    public void AChestGivesARewardAndAPotionGoesIntoAnItemButton()
    {
        using (Harness h = new Harness())
        {
            h.Play(3);
            (int x, int y) chest = h.WalkNextTo("Chest");
            h.Run("tap " + chest.x + " " + chest.y);
            Assert.Equal("Free", h.Tile(chest.x, chest.y));
            // The screen prints a button's sprite name in brackets, as "ToggleSound[sound off]"
            // shows. So "ChestItemActivate2[" means the reward filled the second item button, and
            // using it empties the button again.
            Assert.Contains("ChestItemActivate2[", h.Screen);
            h.Run("click ChestItemActivate2");
            Assert.DoesNotContain("ChestItemActivate2[", h.Screen);
            Assert.NotEmpty(h.Player.Hits);
        }
    }

    [Fact]
    public void WithNoStaminaTheHeroDiesAndGoesOnToTheShop()
    {
        using (Harness h = new Harness())
        {
            h.Play(1);
            // Dying opens the result panel, which shows the hero's level and the first A mission
            // with its reward.
            h.Die();
            Assert.Contains("Title: you died", h.Screen);
            Assert.Contains("HeroLevel text: hero level 1", h.Screen);
            Assert.Contains("MissionA1 text: Kill 30 monsters (2 coins)", h.Screen);
            h.Run("click OpenBuyPannelButton");
            Assert.True(h.Visible("BuyPack1"));
        }
    }

    [Fact]
    public void AFinishedMissionPaysAndIsReplacedByTheNext()
    {
        using (Harness h = new Harness())
        {
            h.Play(1);
            object mission = ((Array)Harness.Get(h.Saves, "missionsA")).GetValue(0);
            // The first A mission's progress is set to its target of 30, so the next death should
            // pay it out.
            Harness.Set(mission, "completed", 30);
            h.Die();
            // After the death, the finished mission pays 2 coins and moves to index 3, which reads
            // "Open 10 chests".
            Assert.Equal(3, (int)Harness.Get(mission, "index"));
            Assert.Equal(2, h.Save("coins"));
            Assert.Contains("MissionA1 text: Open 10 chests (2 coins)", h.Screen);
        }
    }

    [Fact]
    public void ThePauseMenuTogglesSoundKeepsTheFastGameChoiceAndLeaves()
    {
        using (Harness h = new Harness())
        {
            h.Play(1, false);
            h.Run("click OpenResetPanelWHide");
            Assert.Contains("Title: missions", h.Screen);
            // Fast game is off by default.
            Assert.Contains("checkbox FastGame: [ ]", h.Screen);
            h.Run("click ToggleSound");
            // Turning sound off is saved at once, stops the music and shows the "sound off"
            // sprite.
            Assert.False((bool)Harness.Get(h.Saves, "sound"));
            Assert.False(((AudioSource)h.Get("audio")).isPlaying);
            Assert.Contains(h.Player.Scene.UI.GetComponentsInChildren<UISprite>(), s => s.spriteName == "sound off");
            Assert.Contains("ToggleSound[sound off]", h.Screen);
            Assert.Contains("music: off", h.Screen);
            // "check" ticks the FastGame checkbox, and the choice is stored in the fast_game save
            // field.
            h.Run("check", "click HideResetPanel");
            Assert.True((bool)Harness.Get(h.Saves, "fast_game"));
            Assert.True(h.Visible("OpenResetPanelWHide"));
            h.Run("click OpenResetPanelWHide", "click OpenMainMenuButtonFromPause");
            Assert.True(h.Visible("StartButtonMainMenu"));
        }
    }

    [Fact]
    public void APackPutsTwoItemsOfDifferentSlotsIntoTheBackpack()
    {
        using (Harness h = new Harness())
        {
            h.Run("click StartButtonMainMenu");
            Harness.Set(h.Saves, "level", 5);
            h.Run("click CloseTutorial", "click OpenResetPanelWHide", "click OpenMainMenuButtonFromPause", "click StartButtonMainMenu");
            // Pack 1 costs 5, so buying it with no coins is refused with a notice.
            Assert.Contains("Price1: 5", h.Screen);
            h.Run("click BuyPack1");
            Assert.Contains("notice: Not enough gold", h.Screen);
            Harness.Set(h.Saves, "coins", 6);
            h.Run("click BuyPack1");
            // Starting with 6 coins, the pack costs 5 and leaves 1.
            Assert.Equal(1, h.Save("coins"));
            InvGameItem[] bought = h.Equipment.backpackItems.Where(i => i != null).ToArray();
            Assert.Equal(2, bought.Length);
            // The two items a pack gives are always for different slots.
            Assert.NotEqual(bought[0].baseItem.slot, bought[1].baseItem.slot);
            Assert.Contains("Card1 text: " + bought[0].name, h.Screen);
            Assert.True(h.Visible("HideCards"));
            h.Run("click HideCards");
            Assert.True(h.Visible("BuyPack3"));
            Assert.Contains("Coins: 1 coins", h.Screen);
        }
    }

    [Fact]
    public void EquippingAnItemChangesTheHerosStatsAndLook()
    {
        using (Harness h = new Harness())
        {
            h.Play(1);
            // Items[9] is the helm named "Iron Helm" on the tooltip. It is placed directly in
            // backpack slot 0.
            InvGameItem helm = new InvGameItem(9, h.Player.Scene.Items[9], InvGameItem.Quality.Common);
            h.Equipment.backpack.Replace(0, helm);
            h.Run("click OpenResetPanelWHide", "click OpenMainMenuButtonFromPause");
            Harness.Set(h.Saves, "level", 5);
            // At level 5 the main menu start leads to the pack screen; from there the equipment
            // screen opens, and "select 0" shows the tooltip for backpack slot 0.
            h.Run("click StartButtonMainMenu", "click OpenEquipPannelButton", "select 0");
            Assert.Contains("Tooltip text: Common Iron Helm", h.Screen);
            h.Run("click EquipUnequip");
            Assert.Same(helm, h.Equipment.GetItem(InvBaseItem.Slot.Helm));
            Assert.Contains("Helm: Common Iron Helm", h.Screen);
            h.Run("click ShowHeroInfo");
            // With the helm worn, the hero info panel shows 220 HP.
            Assert.Contains("HP: 220", h.Screen);
            h.Run("click HideHeroInfo", "click ResetLevel");
            // Once ResetLevel has spawned the hero, the helmet part and its child 1, the "Helm 1"
            // look, are shown.
            HeroParts parts = ((GameObject)Harness.Get(h.Hero, "hero")).GetComponent<HeroParts>();
            Assert.True(parts.C_Helmet.activeSelf);
            Assert.True(parts.C_Helmet.transform.GetChild(1).gameObject.activeSelf);
            Assert.Matches("hero: .*Helm 1", h.Screen);
        }
    }

    [Fact]
    public void SwipingPansAndPinchingZooms()
    {
        using (Harness h = new Harness())
        {
            h.Play(10);
            float x = h.Player.Scene.Camera.transform.position.x;
            // Swiping 200 to the left moves the camera more than one unit to the right.
            h.Run("swipe -200 0");
            Assert.True(h.Player.Scene.Camera.transform.position.x > x + 1);
            Camera camera = h.Player.Scene.Camera.GetComponent<Camera>();
            h.Run("pinch -1000");
            // A large pinch clamps the zoom at orthographic size 7 or 1. The life bars scale to
            // 0.6 or 1.6 from the Lifebar_scale curve.
            Assert.Equal(7f, camera.orthographicSize);
            Assert.Equal(0.6f, ((GameObject)h.Get("Lifebars")).transform.localScale.x, 3);
            h.Run("pinch 1000");
            Assert.Equal(1f, camera.orthographicSize);
            Assert.Equal(1.6f, ((GameObject)h.Get("Lifebars")).transform.localScale.x, 3);
        }
    }

    [Fact]
    public void AfterThreeDeathsTheShopButtonOffersAVideoAd()
    {
        using (Harness h = new Harness())
        {
            h.Play(1);
            // With two deaths already counted, this death is the third one.
            Harness.Set(h.Game, "death_count", 2);
            h.Die();
            h.Run("click OpenBuyPannelButton");
            Assert.Contains("Message: please support the developers", h.Screen);
            h.Run("click WatchVideoAd");
            Assert.Contains("Message: Thank you so much for watching the ad.", h.Screen);
            // After the ad has been watched, its button is hidden and the thank-you message stays.
            Assert.False(h.Visible("WatchVideoAd"));
            h.Run("click OpenBuyPannelButtonFromAd");
            Assert.True(h.Visible("BuyPack1"));
            h.Run("pause", "resume");
            // Pausing and resuming the app is passed on to the ad plugin, which logs both steps.
            Assert.Contains("Vungle: paused", h.Log);
            Assert.Contains("Vungle: resumed", h.Log);
        }
    }

    [Fact]
    public void ProgressIsSavedAndLoadedAtTheNextStartAndDeleteSaveStartsOver()
    {
        using (Harness h = new Harness())
        {
            h.Play(1);
            Harness.Set(h.Saves, "coins", 42);
            h.Equipment.backpack.Replace(3, new InvGameItem(0, h.Player.Scene.Items[0], InvGameItem.Quality.Rare));
            // Before the explicit Save, the fast game box is ticked, sound is turned off and the
            // game returns to the main menu.
            h.Run("check", "click OpenResetPanelWHide", "click ToggleSound", "click OpenMainMenuButtonFromPause");
            h.Game.Save();
            // Start builds a new game from the save file, so coins, sound and the rare axe in slot
            // 3 come back.
            h.Start();
            Assert.Equal(42, h.Save("coins"));
            Assert.False((bool)Harness.Get(h.Saves, "sound"));
            Assert.Equal("Rare Rusty Axe", h.Equipment.backpack.GetItem(3).name);
            // DeleteSave resets coins to 0 and empties the backpack.
            h.Run("click DeleteSave");
            Assert.Contains("notice: Save deleted", h.Screen);
            Assert.Equal(0, h.Save("coins"));
            Assert.Null(h.Equipment.backpack.GetItem(3));
        }
    }

    [Fact]
    public void MenusMoveBetweenScreensAndQuitEnds()
    {
        using (Harness h = new Harness())
        {
            Harness.Set(h.Saves, "level", 5);
            h.Run("click StartButtonMainMenu", "click OpenEquipPannelButton");
            Assert.True(h.Visible("ResetLevel"));
            h.Run("click OpenBuyPannelButtonFromEquip");
            Assert.True(h.Visible("BuyPack2"));
            h.Run("click OpenMainMenuButton", "click ShowCredits");
            Assert.True(h.Visible("ShowCredits"));
            // Opening the credits is logged as an analytics event.
            Assert.Contains("GA event: mainMenu:click:Credits", h.Log);
            h.Run("click QuitButton");
            // QuitButton is expected to set Host.QuitRequested.
            Assert.True(Host.QuitRequested);
        }
    }
}
