// The rules that the game's play rests on, related cases grouped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Calls private CameraMoves methods through the Harness and checks the numbers that levels,
/// fights, missions, packs and items rest on.
/// </summary>
public class RuleTests
{
    static int[] Level(Harness h, int level)
    {
        // GenerateLevel is called directly, and the helper returns six numbers in a fixed order:
        // gridX, gridY, enemy_num, blocked_num, keys_num and chest_num.
        h.Call("GenerateLevel", level);
        object l = h.Get("current_level");
        return new[] { "gridX", "gridY", "enemy_num", "blocked_num", "keys_num", "chest_num" }.Select(f => (int)Harness.Get(l, f)).ToArray();
    }

    [Fact]
    public void LevelSizesAndCountsGrowWithTheLevelUpToTheirLimits()
    {
        using (Harness h = new Harness())
        {
            // Level 1 is 7 by 5 with no enemies, 7 blocked tiles, one key and no chest. Level 4
            // has fewer blocked tiles (5) but two chests, level 8 grows to 11 by 8, and level 20
            // is 12 by 8 with 15 enemies, 24 blocked tiles, 3 keys and 4 chests.
            Assert.Equal(new[] { 7, 5, 0, 7, 1, 0 }, Level(h, 1));
            Assert.Equal(new[] { 7, 5, 2, 7, 1, 0 }, Level(h, 2));
            Assert.Equal(new[] { 7, 5, 5, 7, 1, 1 }, Level(h, 3));
            Assert.Equal(new[] { 7, 5, 4, 5, 1, 2 }, Level(h, 4));
            Assert.Equal(new[] { 11, 8, 11, 18, 2, 3 }, Level(h, 8));
            Assert.Equal(new[] { 12, 8, 15, 24, 3, 4 }, Level(h, 20));
        }
    }

    [Fact]
    public void TutorialPanelsShowForTheFirstFourLevelsOnly()
    {
        using (Harness h = new Harness())
        {
            // Starting at level 4 shows only tutorial 4, and from level 5 on no tutorial appears.
            Harness.Set(h.Saves, "level", 4);
            h.Run("click StartButtonMainMenu");
            Assert.Contains("Tutorial4 text: tutorial 4", h.Screen);
            Assert.DoesNotContain("tutorial 1", h.Screen);
            h.Play(5);
            Assert.False(h.Visible("CloseTutorial"));
        }
    }

    [Fact]
    public void EveryTileThatIsNotBrokenCanBeReached()
    {
        // Starting from the hero's tile, a breadth-first walk over the level-20 grid must reach
        // every tile that is not Blocked.
        using (Harness h = new Harness(3))
        {
            h.Play(20);
            HashSet<(int, int)> reached = new HashSet<(int, int)> { h.HeroAt };
            Queue<(int x, int y)> open = new Queue<(int x, int y)>(reached);
            while (open.Count > 0)
            {
                (int x, int y) at = open.Dequeue();
                foreach ((int x, int y) n in h.Neighbours(at.x, at.y))
                {
                    // Blocked tiles are never entered, and HashSet.Add returning false skips tiles
                    // that were already reached.
                    if (h.Tile(n.x, n.y) == "Blocked" || !reached.Add(n)) continue;
                    // A door counts as reached but is never walked through, so a tile that can
                    // only be reached through a door would make the counts differ.
                    if (h.Tile(n.x, n.y) != "Door") open.Enqueue(n);
                }
            }
            int open_tiles = 0, blocked = 0;
            for (int x = 0; x < h.Width; x++)
                for (int y = 0; y < h.Height; y++)
                    if (h.Tile(x, y) == "Blocked") blocked++; else open_tiles++;
            // The 24 blocked tiles match the blocked_num of 24 that Level(h, 20) gives.
            Assert.Equal(24, blocked);
            Assert.Equal(open_tiles, reached.Count);
        }
    }

    [Fact]
    public void TheHerosLevelFollowsExperience()
    {
        using (Harness h = new Harness())
        {
            Func<int, int> level = xp => (int)h.Call("GetHeroLevel", xp, 0);
            Assert.Equal(1, level(0));
            Assert.Equal(1, level(499));
            // Level 2 begins at 500 XP and level 3 at 1050, so level 2 spans 550 XP.
            Assert.Equal(2, level(500));
            Assert.Equal(2, level(1049));
            Assert.Equal(3, level(1050));
            Harness.Set(h.Saves, "hero_xp", 520);
            h.Play(1);
            // With 520 XP the hero is level 2 and 20 XP into the 550 needed for the next level,
            // which the text shows as "20/550".
            Assert.Contains("XPText: 20/550", h.Screen);
            Assert.Contains("LevelText: Level 2", h.Screen);
        }
    }

    [Fact]
    public void ARunStartsPartWayBetweenTheLastStartAndTheLevelReached()
    {
        using (Harness h = new Harness())
        {
            // Sets level and level_start, computes the start level, and checks that level_start is
            // moved to the new level.
            Func<int, int, int> start = (level, from) =>
            {
                Harness.Set(h.Saves, "level", level);
                Harness.Set(h.Saves, "level_start", from);
                h.Call("ComputeStartLevel");
                Assert.Equal(h.Save("level"), h.Save("level_start"));
                return h.Save("level");
            };
            // Expected starts: from 1 reaching 3 starts at 3, from 1 reaching 5 at 4, from 4
            // reaching 6 at 5, from 4 reaching 10 at 7, and from 9 reaching 10 at 9.
            Assert.Equal(3, start(3, 1));
            Assert.Equal(4, start(5, 1));
            Assert.Equal(5, start(6, 4));
            Assert.Equal(7, start(10, 4));
            Assert.Equal(9, start(10, 9));
        }
    }

    [Fact]
    public void AChestNeverGivesWhatTheHeroHoldsOrNoLongerNeeds()
    {
        using (Harness h = new Harness())
        {
            h.Play(5);
            Array buttons = (Array)h.Get("button_items");
            // Item buttons 1 and 2 already hold Block and DoubleDamage, the hero already holds a
            // key, and the level has no fog.
            buttons.SetValue(Reflect.Luck("Block"), 1);
            buttons.SetValue(Reflect.Luck("DoubleDamage"), 2);
            Harness.Set(h.Hero, "keys", 1);
            Harness.Set(h.Get("current_level"), "no_fog", true);
            object chest = ((Array)h.Get("chests")).GetValue(0);
            int x = (int)Harness.Get(chest, "tile_x"), y = (int)Harness.Get(chest, "tile_y");
            HashSet<string> got = new HashSet<string>();
            for (int i = 0; i < 40; i++)
            {
                // A fresh copy of the chest prefab is used each round, so the same chest tile can
                // be opened forty times.
                Harness.Set(chest, "chest", UnityEngine.Object.Instantiate(h.Game.chest_prefab));
                h.RunRoutine("OpenChest", x, y);
                // The static last_chest field of the nested MissionParams type records each
                // chest's reward.
                got.Add(typeof(CameraMoves).GetNestedType("MissionParams", System.Reflection.BindingFlags.NonPublic).GetField("last_chest").GetValue(null).ToString());
            }
            Assert.Contains("Heal", got);
            // Over forty openings, Heal must show up, while none of the listed rewards may ever be
            // given.
            Assert.Empty(got.Intersect(new[] { "Block", "DoubleDamage", "TripleDamage", "AllKey", "RemoveFog", "_Last" }));
        }
    }

    [Fact]
    public void PowerUpsAndCriticalHitsMultiplyTheHerosDamage()
    {
        using (Harness h = new Harness())
        {
            h.Play(5);
            h.Call("RemoveFog", true);
            object enemy = ((Array)h.Get("enemies")).GetValue(0);
            int x = (int)Harness.Get(enemy, "tile_x"), y = (int)Harness.Get(enemy, "tile_y");
            Harness.Set(h.Hero, "life", 100000);
            // A crit chance of 0 keeps the damage numbers fixed until crit is raised to 100.
            Harness.Set(h.Hero, "crit", 0f);
            var items = (System.Collections.IDictionary)Harness.Get(h.Hero, "active_items");
            Func<int> hit = () =>
            {
                // The enemy is reset to 10000 life before each blow, so the life it loses is the
                // hero's damage.
                Harness.Set(enemy, "life", 10000);
                h.RunRoutine("HeroAttack", x, y);
                return 10000 - (int)Harness.Get(enemy, "life");
            };
            items[Reflect.Luck("Attack")] = 2;
            // An Attack item level of 2 gives 13 damage. DoubleDamage gives 39, three times that,
            // for one blow only, since the next blow is back to 13. TripleDamage gives 65, five
            // times 13.
            Assert.Equal(13, hit());
            items[Reflect.Luck("DoubleDamage")] = 1;
            Assert.Equal(39, hit());
            Assert.Equal(13, hit());
            items[Reflect.Luck("TripleDamage")] = 1;
            Assert.Equal(65, hit());
            Harness.Set(h.Hero, "crit", 100f);
            // With crit at 100 every blow is a critical hit: it deals 20 and shows "Critical".
            Assert.Equal(20, hit());
            Assert.Contains("Critical", h.Player.Hits);
        }
    }

    [Fact]
    public void DodgesAndBlocksStopEnemyBlowsAndInvisibilityKeepsThemAway()
    {
        using (Harness h = new Harness())
        {
            h.Play(5);
            h.Call("RemoveFog", true);
            object enemy = ((Array)h.Get("enemies")).GetValue(0);
            int damage = (int)Harness.Get(enemy, "damage");
            var items = (System.Collections.IDictionary)Harness.Get(h.Hero, "active_items");
            Harness.Set(h.Hero, "life", 1000);
            h.RunRoutine("EnemyAttack", 0, false, false);
            // A plain enemy blow takes exactly the enemy's damage value from the hero's life.
            Assert.Equal(1000 - damage, h.HeroInt("life"));
            items[Reflect.Luck("Block")] = 1;
            h.RunRoutine("EnemyAttack", 0, false, false);
            Assert.Equal(1000 - damage, h.HeroInt("life"));
            Assert.Contains("Blocked", h.Player.Hits);
            // A Block stops one blow and is then removed, which leaves no active items.
            Assert.Empty(items);
            // A FirstHit value of 10 makes the next blow a dodge.
            items[Reflect.Luck("FirstHit")] = 10;
            h.RunRoutine("EnemyAttack", 0, false, false);
            Assert.Equal(1000 - damage, h.HeroInt("life"));
            Assert.Contains("Dodged", h.Player.Hits);
            items.Clear();
            items[Reflect.Luck("Invisibility")] = 1;
            // While invisible, the hero can walk up to an enemy without losing life.
            h.WalkNextTo("Enemy");
            Assert.Equal(1000 - damage, h.HeroInt("life"));
        }
    }

    [Fact]
    public void LowStaminaWarnsOnceWhenAStaminaPotionIsAtHand()
    {
        using (Harness h = new Harness())
        {
            h.Play(1);
            ((Array)h.Get("button_items")).SetValue(Reflect.Luck("Stamina1"), 1);
            Harness.Set(h.Hero, "energy", 250);
            var to = h.Step();
            Assert.Contains("notice: WARNING: LOW Stamina. Use the Potion to replentish your energy.", h.Screen);
            h.Run("tap 0 0");
            // The second step does not warn again.
            Assert.DoesNotContain("notice:", h.Screen);
            h.SetTile(to.x, to.y, "Blocked");
            // Tapping a tile made Blocked only shows the broken-tile notice.
            h.Run("tap " + to.x + " " + to.y);
            Assert.Contains("notice: This is a broken tile, you cannot walk on it.", h.Screen);
        }
    }

    static object Mission(Harness h, string list, int index = 0)
    {
        return ((Array)Harness.Get(h.Saves, list)).GetValue(index);
    }

    static void Event(Harness h, string name)
    {
        // The enum type is named with '+' for each nesting level: CameraMoves, then Mission, then
        // Event.
        h.Call("CompleteMission", Reflect.Enum("CameraMoves+Mission+Event", name));
    }

    [Fact]
    public void MissionsCountTheirOwnEvents()
    {
        using (Harness h = new Harness())
        {
            h.Play(2);
            object a = Mission(h, "missionsA"), b = Mission(h, "missionsB");
            Harness.Set(b, "typeB", Reflect.Enum("CameraMoves+Mission+TypeB", "KILL_X_MONSTERS_WO_CHESTS"));
            Event(h, "KILL_MONSTER");
            Event(h, "KILL_MONSTER");
            Event(h, "COIN");
            // KILL_MONSTER counts toward the first A mission and COIN toward the second. B counts
            // kills too while its type is KILL_X_MONSTERS_WO_CHESTS.
            Assert.Equal(2, Harness.Get(a, "completed"));
            Assert.Equal(1, Harness.Get(Mission(h, "missionsA", 1), "completed"));
            Assert.Equal(2, Harness.Get(b, "completed"));
            Event(h, "OPEN_CHEST");
            Event(h, "KILL_MONSTER");
            // Opening a chest resets a B mission that forbids chests.
            Assert.Equal(0, Harness.Get(b, "completed"));
            Harness.Set(b, "typeB", Reflect.Enum("CameraMoves+Mission+TypeB", "FINISH_X_LEVELS_WO_ATTACK"));
            Harness.Set(b, "modifier", 0);
            Event(h, "FINISHED_MAP");
            Event(h, "ATTACK");
            Event(h, "FINISHED_MAP");
            // For FINISH_X_LEVELS_WO_ATTACK, an attack cancels the count so far, so only the
            // finish after the attack counts.
            Assert.Equal(1, Harness.Get(b, "completed"));
        }
    }

    [Fact]
    public void FinishedMissionsPayAndRotatePastTheEndOfTheirTables()
    {
        using (Harness h = new Harness())
        {
            object a = Mission(h, "missionsA"), b = Mission(h, "missionsB");
            // Both missions are set near the end of their tables and marked as done: A at index 35
            // with 30 completed, B at index 45 with 1.
            Harness.Set(a, "index", 35);
            Harness.Set(a, "completed", 30);
            Harness.Set(b, "index", 45);
            Harness.Set(b, "completed", 1);
            h.Call("CheckCompletedMissions");
            // Paying out the two finished missions gives 2 coins in total.
            Assert.Equal(2, h.Save("coins"));
            Assert.Equal(36, Harness.Get(a, "index"));
            // GetName is private, so it is called by reflection to read the text of A's next
            // mission.
            Assert.Equal("Collect 100 coins", a.GetType().GetMethod("GetName", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(a, null));
            Assert.Equal(46, Harness.Get(b, "index"));
            // B moves to index 46 of type LEVEL_UP, and its progress is reset to 0.
            Assert.Equal("LEVEL_UP", Harness.Get(b, "typeB").ToString());
            Assert.Equal(0, Harness.Get(b, "completed"));
        }
    }

    [Fact]
    public void PacksCostTheirPriceAndNeedTwoFreeBackpackSlots()
    {
        using (Harness h = new Harness())
        {
            Harness.Set(h.Saves, "level", 5);
            Harness.Set(h.Saves, "coins", 89);
            h.Run("click StartButtonMainMenu");
            // Packs 2 and 3 cost 20 and 70, so with 89 coins pack 3 leaves 19, too few for pack 2.
            Assert.Contains("Price2: 20", h.Screen);
            Assert.Contains("Price3: 70", h.Screen);
            h.Run("click BuyPack3", "click HideCards");
            Assert.Equal(19, h.Save("coins"));
            h.Run("click BuyPack2");
            Assert.Contains("notice: Not enough gold", h.Screen);
            Harness.Set(h.Saves, "coins", 20);
            // Nineteen copies of the slot-0 item fill the backpack until exactly one slot is free,
            // as the later asserts show.
            for (int i = 0; i < 19; i++) h.Equipment.backpack.Replace(h.Equipment.backpack.FindFreeSlot(), h.Equipment.backpack.GetItem(0));
            h.Run("click BuyPack2");
            Assert.Contains("notice: Not enough space left in your inventory. | Throw away some old items first.", h.Screen);
            // With only one free slot the purchase is refused, and the coins are not spent.
            Assert.Equal(20, h.Save("coins"));
            h.Equipment.backpack.Delete(5);
            // Deleting slot 5 leaves two free slots, and the pack fills both of them.
            h.Run("click BuyPack2");
            Assert.Equal(0, h.Save("coins"));
            Assert.Equal(0, h.Equipment.backpack.FreeSlotNumber());
        }
    }

    [Fact]
    public void ItemsAboveTheHerosLevelCannotBeWornAndWornOnesComeOffOrGo()
    {
        using (Harness h = new Harness())
        {
            InvGameItem boots = new InvGameItem(12, h.Player.Scene.Items[12], InvGameItem.Quality.Common);
            // Item level 2 is above the level of a new hero, so equipping the boots is refused.
            boots.itemLevel = 2;
            h.Equipment.backpack.Replace(0, boots);
            Harness.Set(h.Saves, "level", 5);
            h.Run("click StartButtonMainMenu", "click OpenEquipPannelButton", "select 0", "click EquipUnequip");
            Assert.Null(h.Equipment.GetItem(InvBaseItem.Slot.Boots));
            // 500 XP makes the hero level 2, so equipping the same boots now works.
            Harness.Set(h.Saves, "hero_xp", 500);
            h.Run("click EquipUnequip");
            Assert.Same(boots, h.Equipment.GetItem(InvBaseItem.Slot.Boots));
            // "select Boots" picks the equipment slot by name, and EquipUnequip returns the boots
            // to backpack slot 0.
            h.Run("select Boots", "click EquipUnequip");
            Assert.Same(boots, h.Equipment.backpack.GetItem(0));
            h.Run("select 0", "click DeleteItem");
            Assert.Null(h.Equipment.backpack.GetItem(0));
            // After a reload the deleted item is still gone, so the deletion was saved.
            h.Start();
            Assert.Null(h.Equipment.backpack.GetItem(0));
        }
    }

    [Fact]
    public void ItemStatsGrowWithLevelAndQuality()
    {
        using (Harness h = new Harness())
        {
            h.Play(1);
            InvGameItem mail = new InvGameItem(11, h.Player.Scene.Items[11], InvGameItem.Quality.Common);
            // equippedItems is indexed by the slot's value minus one.
            h.Equipment.equippedItems[(int)InvBaseItem.Slot.Chest - 1] = mail;
            h.Call("ComputeHeroMaxs");
            // A common level-1 chest item gives 245 life and 1020 stamina. At level 3 and rare
            // quality it gives 418 life and 1060 stamina.
            Assert.Equal(245, h.HeroInt("life_max"));
            Assert.Equal(1020, h.HeroInt("energy_max"));
            mail.itemLevel = 3;
            mail.quality = InvGameItem.Quality.Rare;
            h.Call("ComputeHeroMaxs");
            Assert.Equal(418, h.HeroInt("life_max"));
            Assert.Equal(1060, h.HeroInt("energy_max"));
        }
    }

    [Fact]
    public void ABrokenSaveFileStartsANewGame()
    {
        using (Harness h = new Harness())
        {
            Harness.Set(h.Saves, "level", 9);
            h.Game.Save();
            // A save file that cannot be read makes Start begin a new game at level 1, delete the
            // file and show the main menu.
            File.WriteAllText(h.SaveFile, "not a save");
            h.Start();
            Assert.Equal(1, h.Save("level"));
            Assert.False(File.Exists(h.SaveFile));
            Assert.True(h.Visible("StartButtonMainMenu"));
        }
    }

    [Fact]
    public void ZoomedInLifeBarsShowNumbers()
    {
        using (Harness h = new Harness())
        {
            h.Play(5);
            h.Call("RemoveFog", true);
            h.Run("pinch 150");
            // One pinch of 150 does not zoom in far enough to show numbers; a second pinch of 150
            // does, and each bar then reads current/max life.
            Assert.DoesNotContain("lifebar text:", h.Screen);
            h.Run("pinch 150");
            Assert.Matches(@"lifebar text: \d+/\d+", h.Screen);
            object enemy = ((Array)h.Get("enemies")).GetValue(0);
            GameObject bar = (GameObject)Harness.Get(enemy, "lifebar");
            // Each life bar sits at its enemy's Pivot.
            Assert.Equal(((GameObject)Harness.Get(enemy, "enemy")).GetComponentInChildren<Pivot>().transform.position, bar.transform.position);
        }
    }
}
