using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Stats;
using Assets.Scripts.Menu.Shop;
using Assets.Scripts.Saves___Serialization.Progression;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace MetaProgression.Tests
{
    // The plugin is loaded once, as the start loads it, and its state is process-wide: the tests
    // run in the order of their names, so those that need no save and no built stats come first.
    public sealed class ByName : ITestCaseOrderer
    {
        /// <summary>
        /// Ordinal order matches numeric order only because the numbers are two digits, so T10
        /// still comes after T09.
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
            testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
    }

    [TestCaseOrderer("MetaProgression.Tests.ByName", "Tests")]
    public class PluginTests
    {
        /// <summary>
        /// A fresh temporary folder stands in for the game folder, so the save and the config file
        /// start absent.
        /// </summary>
        static readonly string Folder = Directory.CreateTempSubdirectory("meta-game").FullName;
        static readonly string SaveFile = Path.Combine(Folder, "progression.json");
        /// <summary>
        /// Path where the chainloader puts the config for the GUID that Plugin looks up.
        /// </summary>
        static readonly string CfgFile = Path.Combine(Folder, "BepInEx", "config", "mb.meta.menu.silver.cfg");
        /// <summary>
        /// A buy click hits the row's button: Luck is row 1, so y = 153 + 26 = 179, inside the
        /// button spanning y 166 to 192.
        /// </summary>
        const float BuyX = 470, BuyY = 153, RowH = 26;
        const int Speed = 0, Luck = 1, Xp = 2, Magnet = 3;

        static PluginTests()
        {
            Assembly.Load("Assembly-CSharp");
            // Assembly-CSharp is loaded before the plugin, in the same order the start uses.
            IL2CPPChainloader.Instance.Execute(Folder, Assembly.Load("MetaProgressionPlugin"));
        }

        static BasePlugin Plugin => (BasePlugin)IL2CPPChainloader.Instance.Plugins["mb.meta.menu.silver"].Instance;

        static IReadOnlyList<string> Menu()
        {
            Engine.Frame();
            // Drawn keeps the last frame that drew something, so an empty list means the menu is
            // closed and F8 opens it.
            if (Engine.Drawn.Count == 0) Engine.Key(KeyCode.F8);
            return Engine.Drawn;
        }

        static void LoadSave(int silver)
        {
            File.WriteAllText(SaveFile, $"{{\"silver\":{silver}}}");
            // A new SaveManager replaces SaveManager.Instance and reads the file just written.
            new SaveManager(Folder).Load(false);
        }

        // Levels back to 0 through the menu's reset, then a save with this much silver.
        static void Fresh(int silver)
        {
            Menu();
            Engine.Click(300, 269);
            LoadSave(silver);
        }

        static void Buy(int row) => Engine.Click(BuyX, BuyY + row * RowH);
        static string Saved => File.ReadAllText(SaveFile);
        static string Cfg => File.ReadAllText(CfgFile);

        [Fact]
        public void T01_Load_RegistersThePluginAndPatchesTheGame()
        {
            Assert.IsType<Megabonk.Meta.MetaProgressionPlugin>(Plugin);
            // Sorting makes the comparison independent of the order Harmony reports patches in.
            var patched = Harmony.GetAllPatchedMethods().Select(m => $"{m.DeclaringType.Name}.{m.Name}").Order();
            Assert.Equal(new[] { "MyPlayer.Start", "PlayerStatsNew..ctor", "PlayerStatsNew.UpdateStat", "ProgressionSaveFile.Init", "SaveManager.Load" }, patched);
        }

        [Fact]
        public void T02_NoSaveLoaded_SilverReadsZeroAndNothingCanBeBought()
        {
            // Runs before any LoadSave, so no save has been loaded yet.
            var menu = Menu();
            Assert.Contains("Label (50, 114, 500, 22) Silver: 0", menu);
            Assert.Equal(4, menu.Count(l => l.EndsWith("Buy — 10 [disabled]")));
        }

        [Fact]
        public void T03_Silver_MenuShowsTheSilverOfTheLoadedSave()
        {
            LoadSave(100);
            Assert.Contains("Label (50, 114, 500, 22) Silver: 100", Menu());
        }

        [Fact]
        public void T04_Buy_TakesThePriceFromTheSaveAndRaisesTheLevel()
        {
            // Four buys are made from 100 silver, so 60 is left.
            Fresh(100);
            Buy(Speed);
            Assert.Equal("{\"silver\":90}", Saved);
            Assert.Contains("SpeedLevel = 1", Cfg);
            Assert.Contains("Button (390, 140, 160, 26) Buy — 14", Engine.Drawn);
        }

        [Fact]
        public void T05_ReapplyOnSpawn_RetriesOnceASecondLaterWhenNoStatsExistYet()
        {
            Fresh(100);
            Buy(Speed);
            // A player with no stats is spawned, and this frame runs its Start.
            new GameObject("Player").AddComponent<MyPlayer>();
            Engine.Frame();
            // The stats are built only after Start has run, so only a later retry can raise them:
            // still 1 after half a second, 1.03 after a full second.
            var stats = new PlayerStatsNew(MyPlayer.Character).stats;
            Engine.Wait(0.5f);
            Assert.Equal(1f, stats[EStat.MoveSpeedMultiplier]);
            Engine.Wait(0.5f);
            Assert.Equal(1.03, stats[EStat.MoveSpeedMultiplier], 4);
        }

        [Fact]
        public void T06_StatBonuses_ARunCarriesEachBonus()
        {
            Fresh(100);
            foreach (var row in new[] { Speed, Luck, Xp, Magnet }) Buy(row);
            MyPlayer.StartRun();
            // This frame runs the new player's Start.
            Engine.Frame();
            var stats = MyPlayer.Instance.stats.stats;
            Assert.Equal(1.03, stats[EStat.MoveSpeedMultiplier], 4);
            Assert.Equal(0.12, stats[EStat.Luck], 4);
            Assert.Equal(1.05, stats[EStat.XpIncreaseMultiplier], 4);
            Assert.Equal(2.5, stats[EStat.PickupRange], 4);
        }

        [Fact]
        public void T07_FullReset_RefundsWhatTheLevelsCostAndZeroesThem()
        {
            Fresh(100);
            Buy(Speed);
            Buy(Speed);
            Buy(Speed);
            // After three Speed buys, the reset refunds them all, taking silver back to 100.
            Engine.Click(300, 269);
            Assert.Equal("{\"silver\":100}", Saved);
            Assert.Contains("SpeedLevel = 0", Cfg);
            Assert.Contains("Label (50, 142, 330, 22) Speed: lvl 0 (+3% per level to total)", Engine.Drawn);
        }

        [Fact]
        public void T08_Language_SwitchesTheMenuAndIsSaved()
        {
            Menu();
            Engine.Click(300, 301);
            // Expects 100 silver, the amount left by T07's reset.
            Assert.Contains(Engine.Drawn, l => l.EndsWith("Серебро: 100"));
            Assert.Contains("Language = ru", Cfg);
            Engine.Click(300, 301);
            Assert.Contains("Language = en", Cfg);
        }

        [Fact]
        public void T09_Menu_F8TogglesItTheTitleBarDragsItAndCloseHidesIt()
        {
            Menu();
            Engine.Key(KeyCode.F8);
            Assert.Empty(Engine.Drawn);
            Engine.Key(KeyCode.F8);
            // Dragging the title bar by (200, 100) moves the box to (240, 180), so it began at
            // (40, 80). The second drag moves it back.
            Engine.Drag(100, 90, 300, 190);
            Assert.Contains("Box (240, 180, 520, 360) ", Engine.Drawn);
            Engine.Drag(300, 190, 100, 90);
            Engine.Click(300, 333);
            Assert.Empty(Engine.Drawn);
        }

        [Fact]
        public void T10_ShortSilver_BuyIsDisabledAndAClickChangesNothing()
        {
            Fresh(5);
            Buy(Speed);
            Assert.Contains("Button (390, 140, 160, 26) Buy — 10 [disabled]", Engine.Drawn);
            Assert.Equal("{\"silver\":5}", Saved);
            Assert.Contains("SpeedLevel = 0", Cfg);
        }

        [Fact]
        public void T11_Prices_AZeroBasePriceCostsOneAndAGrowthOfOneRefundsTheBasePricePerLevel()
        {
            // Bind hands back the entries the plugin already bound, so setting these values
            // changes the prices the plugin uses.
            var p0 = Plugin.Config.Bind("Prices", "P0_Luck", 10);
            var growth = Plugin.Config.Bind("Prices", "Growth", 1.35);
            p0.Value = 0;
            growth.Value = 1;
            Fresh(30);
            // Row 1 is Luck, whose base price is now 0.
            Assert.Contains("Button (390, 166, 160, 26) Buy — 1", Engine.Drawn);
            Buy(Speed);
            Buy(Speed);
            // With Growth at 1, each Speed level costs 10, so two buys take 30 down to 10, and the
            // reset refunds the 20.
            Assert.Equal("{\"silver\":10}", Saved);
            Engine.Click(300, 269);
            Assert.Equal("{\"silver\":30}", Saved);
            // Defaults are restored so that any later test sees the normal prices.
            p0.Value = 10;
            growth.Value = 1.35;
        }

        [Fact]
        public void T12_UnknownLanguage_ShowsEnglish()
        {
            var language = Plugin.Config.Bind("UI", "Language", "en");
            language.Value = "de";
            Assert.Contains("Button (50, 288, 500, 26) Language: EN", Menu());
            Assert.Contains(Engine.Drawn, l => l.StartsWith("Label (50, 114, 500, 22) Silver: "));
            language.Value = "en";
        }
    }
}
