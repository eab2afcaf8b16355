/*
 * Adds a shop that spends the silver stored in the game's progression save on four lasting
 * upgrades, and bends the player's stats by the levels bought. Load binds config entries for the
 * levels, base prices, price growth and per-level gains, finds game types by reflection in
 * Assembly-CSharp, and installs Harmony postfixes. The save-file postfixes cache the progression
 * object whose silver property is read and written. The stats-constructor postfix caches the stats
 * object, and the UpdateStat postfix rewrites the four chosen stats each time the game recomputes
 * one. MyPlayer.Start forces that recompute, with one retry a second later through the F8 window
 * component, which also shows prices, buys levels, refunds everything and switches language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime;

namespace Megabonk.Meta
{
    /// <summary>
    /// The GUID here must equal the key that Instance looks up in the chainloader's plugin table.
    /// </summary>
    [BepInPlugin("mb.meta.menu.silver", "Meta Progression (Menu Silver)", "3.0.1")]
    public sealed class MetaProgressionPlugin : BasePlugin
    {
        /// <summary>
        /// Each upgrade maps, through switch expressions, to its own level entry and base-price
        /// entry.
        /// </summary>
        private enum Upgrade { Speed, Luck, Xp, Magnet }

        #region Const Namespaces
        /// <summary>
        /// Full type names looked up in the game assembly; if a name is not found, its handle stays
        /// null and the matching patch is skipped with a warning.
        /// </summary>
        const string NS_DataManager = "Assets.Scripts.Managers.DataManager";
        const string NS_SaveManager = "Assets.Scripts.Saves___Serialization.Progression.SaveManager";
        const string NS_MyPlayer = "Assets.Scripts.Actors.Player.MyPlayer";
        const string NS_EStat = "Assets.Scripts.Menu.Shop.EStat";
        const string NS_ProgSaveFile = "Assets.Scripts.Saves___Serialization.SaveFiles.ProgressionSaveFile";
        const string NS_PlayerStatsNew = "Assets.Scripts.Inventory__Items__Pickups.Stats.PlayerStatsNew";
        #endregion

        #region Reflection Handles
        /// <summary>
        /// Filled lazily by TryResolveGameAssembly; any of them can stay null, and every user
        /// checks for null before using it.
        /// </summary>
        static Type T_DataManager, T_SaveManager, T_MyPlayer, T_EStat, T_ProgSaveFile, T_PlayerStatsNew;
        static MethodInfo MI_SaveManager_Save, MI_PlayerStatsNew_UpdateStat;
        static PropertyInfo PI_SaveManager_Instance, PI_SaveManager_ProgFile, PI_PlayerStatsNew_Stats;
        /// <summary>
        /// Holds the most recently constructed stats object, set by the constructor postfix;
        /// ForceUpdateAllStats works only on this one.
        /// </summary>
        static object CachedPlayerStatsNew = null;
        /// <summary>
        /// Set by the Init postfix or by GetProgressionSaveFile, and cleared on each
        /// SaveManager.Load so a reloaded save is looked up again.
        /// </summary>
        static object CachedProgressionSaveFile;
        static PropertyInfo PI_ProgFile_Silver;
        static Assembly GameAsm;
        /// <summary>
        /// Lets the property and method lookups match members of any visibility, instance or
        /// static.
        /// </summary>
        const BindingFlags BF_ALL = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        #endregion

        internal static ManualLogSource Log;
        internal Harmony _harmony;

        #region Config
        /// <summary>
        /// Bought levels live in the BepInEx config file, while silver lives in the game's save, so
        /// the two are written separately.
        /// </summary>
        private static ConfigEntry<int> LvlSpeed, LvlLuck, LvlXp, LvlMagnet;
        /// <summary>
        /// Price of level 0 for each upgrade; PriceK multiplies the price once per level already
        /// bought.
        /// </summary>
        private static ConfigEntry<int> P0_Speed, P0_Luck, P0_Xp, P0_Magnet;
        private static ConfigEntry<double> PriceK;
        /// <summary>
        /// Speed and XP gains are fractions used as multipliers, while Luck's fraction and Magnet's
        /// amount are added straight to the stat.
        /// </summary>
        private static ConfigEntry<double> SpeedPct, LuckPct, XpPct, MagnetAbs;
        private static ConfigEntry<string> Language;
        #endregion

        #region EStat cache
        /// <summary>
        /// Boxed values of the game's stat enum, parsed by name and compared with Equals in the
        /// UpdateStat postfix; a name that fails to parse leaves its stat untouched.
        /// </summary>
        static object E_Speed, E_Luck, E_XpMul, E_Magnet;
        const string STAT_Speed = "MoveSpeedMultiplier";
        const string STAT_Luck = "Luck";
        const string STAT_XpMul = "XpIncreaseMultiplier";
        const string STAT_Magnet = "PickupRange";
        #endregion

        #region UI
        internal static bool UiVisible;
        #endregion

        /// <summary>
        /// Order matters: the config entries must exist before any patched method can fire, and the
        /// assembly must be resolved before the direct Patch calls below, which test
        /// T_PlayerStatsNew and MI_PlayerStatsNew_UpdateStat.
        /// </summary>
        public override void Load()
        {
            // Copied into a static so the static patches and the UI component can log.
            Log = base.Log;

            // SAFE CONFIG (only primitives)
            LvlSpeed = Config.Bind("State", "SpeedLevel", 0);
            LvlLuck = Config.Bind("State", "LuckLevel", 0);
            LvlXp = Config.Bind("State", "XpLevel", 0);
            LvlMagnet = Config.Bind("State", "MagnetLevel", 0);

            P0_Speed = Config.Bind("Prices", "P0_Speed", 10);
            P0_Luck = Config.Bind("Prices", "P0_Luck", 10);
            P0_Xp = Config.Bind("Prices", "P0_Xp", 10);
            P0_Magnet = Config.Bind("Prices", "P0_Magnet", 10);
            // For example, growth 1.35 makes level 1 cost 10 × 1.35 = 13.5, which rounds up to 14.
            PriceK = Config.Bind("Prices", "Growth", 1.35);

            SpeedPct = Config.Bind("Gains", "SpeedPctPerLvl", 0.03);
            LuckPct = Config.Bind("Gains", "LuckPctPerLvl", 0.02);
            XpPct = Config.Bind("Gains", "XpPctPerLvl", 0.05);
            MagnetAbs = Config.Bind("Gains", "MagnetAbsPerLvl", 0.5);

            // Any value other than a key in the translation table is shown in English by Loc.Get.
            Language = Config.Bind("UI", "Language", "en", "Language (en/ru)");

            _harmony = new Harmony("mb.meta.menu.silver.runtime");

            // Resolve game assembly
            TryResolveGameAssembly();

            // Patch save system FIRST
            TryPatch(NS_ProgSaveFile, "Init",
                postfix: new Action<object>(ProgressionSaveFile_Init_Postfix));

            // The type array picks the Load overload that takes one bool; Harmony fills the
            // postfix's bool by matching its parameter name to the original's.
            TryPatch(NS_SaveManager, "Load", argTypes: new Type[] { typeof(bool) },
                postfix: new Action<object, bool>(SaveManager_Load_Postfix));

            // Patch PlayerStatsNew constructor
            if (T_PlayerStatsNew != null)
            {
                try
                {
                    // Takes the first constructor that has at least one parameter, so a
                    // parameterless constructor is never patched.
                    var ctor = T_PlayerStatsNew.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                        .FirstOrDefault(c => c.GetParameters().Length >= 1);
                    if (ctor != null)
                    {
                        // The postfix is private static, so the lookup must include NonPublic and
                        // Static or it returns null.
                        var mPostfix = new HarmonyMethod(typeof(MetaProgressionPlugin).GetMethod(nameof(PlayerStatsNew_Ctor_Postfix),
                            BindingFlags.Static | BindingFlags.NonPublic));
                        _harmony.Patch(ctor, null, mPostfix, null, null);
                        Log.LogMessage("[Meta] Patched PlayerStatsNew constructor");
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning($"[Meta] Failed to patch PlayerStatsNew ctor: {ex.Message}");
                }
            }

            // Patch MyPlayer.Start to reapply stats when player spawns
            TryPatch(NS_MyPlayer, "Start",
                postfix: new Action<object>(MyPlayer_Start_Postfix));

            // Patch PlayerStatsNew.UpdateStat for stat modification
            if (MI_PlayerStatsNew_UpdateStat != null)
            {
                try
                {
                    var mPostfix = new HarmonyMethod(typeof(MetaProgressionPlugin).GetMethod(nameof(PlayerStatsNew_UpdateStat_Postfix),
                        BindingFlags.Static | BindingFlags.NonPublic));
                    _harmony.Patch(MI_PlayerStatsNew_UpdateStat, null, mPostfix, null, null);
                    Log.LogMessage("[Meta] Successfully patched PlayerStatsNew.UpdateStat");
                }
                catch (Exception ex)
                {
                    Log.LogError($"[Meta] Failed to patch PlayerStatsNew.UpdateStat: {ex.Message}");
                }
            }
            else
            {
                // Without this patch, levels can still be bought, but no stat ever changes,
                // because both the postfix and ForceUpdateAllStats depend on this method.
                Log.LogWarning("[Meta] Could not find PlayerStatsNew.UpdateStat method!");
            }

            // UI
            try
            {
                // A managed MonoBehaviour must be registered with IL2CPP before AddComponent can
                // create it, and the check keeps it from being registered twice.
                if (!ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(MetaUi))) ClassInjector.RegisterTypeInIl2Cpp<MetaUi>();
                var go = new GameObject("MB_Meta_UI");
                // These flags, together with DontDestroyOnLoad, keep the host object alive and
                // hidden across scene loads.
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<MetaUi>();
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[Meta] UI init failed: {ex.Message}");
            }

            Log.LogMessage("Meta Progression v3.0.1 loaded. F8: open menu.");
        }

        #region HELPERS & PATCHING
        /// <summary>
        /// Safe to call many times: each handle is filled only while it is still null, so later
        /// calls from TryPatch, the save lookups and the Load postfix retry only what was missing.
        /// Returns early with nothing filled if Assembly-CSharp isn't loaded yet.
        /// </summary>
        static void TryResolveGameAssembly()
        {
            if (GameAsm == null)
                GameAsm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
            if (GameAsm == null) return;

            if (T_DataManager == null) T_DataManager = GameAsm.GetType(NS_DataManager);
            if (T_SaveManager == null) T_SaveManager = GameAsm.GetType(NS_SaveManager);
            if (T_MyPlayer == null) T_MyPlayer = GameAsm.GetType(NS_MyPlayer);
            if (T_EStat == null) T_EStat = GameAsm.GetType(NS_EStat);
            if (T_ProgSaveFile == null) T_ProgSaveFile = GameAsm.GetType(NS_ProgSaveFile);
            if (T_PlayerStatsNew == null) T_PlayerStatsNew = GameAsm.GetType(NS_PlayerStatsNew);

            if (PI_SaveManager_Instance == null && T_SaveManager != null)
                PI_SaveManager_Instance = T_SaveManager.GetProperty("Instance", BF_ALL);
            if (PI_SaveManager_ProgFile == null && T_SaveManager != null)
            {
                // Tries three property names in order and keeps the first one found.
                PI_SaveManager_ProgFile = T_SaveManager.GetProperty("progression", BF_ALL)
                                        ?? T_SaveManager.GetProperty("progressionSaveFile", BF_ALL)
                                        ?? T_SaveManager.GetProperty("save", BF_ALL);
            }
            if (MI_SaveManager_Save == null && T_SaveManager != null)
                MI_SaveManager_Save = T_SaveManager.GetMethod("Save", BF_ALL, null, Type.EmptyTypes, null);

            if (PI_ProgFile_Silver == null && T_ProgSaveFile != null)
                PI_ProgFile_Silver = T_ProgSaveFile.GetProperty("silver", BF_ALL);

            if (PI_PlayerStatsNew_Stats == null && T_PlayerStatsNew != null)
                PI_PlayerStatsNew_Stats = T_PlayerStatsNew.GetProperty("stats", BF_ALL);

            if (MI_PlayerStatsNew_UpdateStat == null && T_PlayerStatsNew != null && T_EStat != null)
                MI_PlayerStatsNew_UpdateStat = T_PlayerStatsNew.GetMethod("UpdateStat", BF_ALL, null, new[] { T_EStat }, null);

            // If any of the four is missing, all four are parsed again and logged, so this block
            // runs on each call until all resolve.
            if (T_EStat != null && (E_Speed == null || E_Luck == null || E_XpMul == null || E_Magnet == null))
            {
                E_Speed = EnumValue(T_EStat, STAT_Speed);
                E_Luck = EnumValue(T_EStat, STAT_Luck);
                E_XpMul = EnumValue(T_EStat, STAT_XpMul);
                E_Magnet = EnumValue(T_EStat, STAT_Magnet);

                Log.LogMessage($"[Meta] EStat resolved: Speed={E_Speed}, Luck={E_Luck}, XP={E_XpMul}, Magnet={E_Magnet}");
            }
        }

        /// <summary>
        /// Case-insensitive parse; Enum.Parse throws for an unknown name, so null comes back
        /// instead.
        /// </summary>
        static object EnumValue(Type enumType, string name)
        {
            try { return Enum.Parse(enumType, name, ignoreCase: true); }
            catch { return null; }
        }

        /// <summary>
        /// Never throws for a missing type or method, only logs. A null argTypes lets AccessTools
        /// match by name alone. The delegates serve only to carry a static method for
        /// HarmonyMethod.
        /// </summary>
        void TryPatch(string typeName, string methodName,
                      Delegate prefix = null, Delegate postfix = null, Type[] argTypes = null)
        {
            TryResolveGameAssembly();

            var type = GameAsm?.GetType(typeName);
            if (type == null) { Log.LogWarning($"[Meta] Type not found: {typeName}"); return; }

            var method = AccessTools.Method(type, methodName, argTypes);

            if (method == null)
            {
                Log.LogWarning($"[Meta] Method not found: {typeName}.{methodName}");
                return;
            }

            var mPre = prefix == null ? null : new HarmonyMethod(prefix.Method);
            var mPost = postfix == null ? null : new HarmonyMethod(postfix.Method);
            _harmony.Patch(method, prefix: mPre, postfix: mPost);
            Log.LogMessage($"[Meta] Patched: {typeName}.{methodName}");
        }
        #endregion

        #region SAVE / PROGRESSION FILE
        /// <summary>
        /// Returns the cached object if there is one; otherwise reads the static
        /// SaveManager.Instance (hence GetValue(null)) and then its progression property. Only a
        /// non-null result is cached, so a failed lookup is tried again on the next call.
        /// </summary>
        static object GetProgressionSaveFile()
        {
            if (CachedProgressionSaveFile != null) return CachedProgressionSaveFile;
            TryResolveGameAssembly();

            // Try via SaveManager.Instance
            try
            {
                var sm = PI_SaveManager_Instance?.GetValue(null);
                if (sm != null && PI_SaveManager_ProgFile != null)
                {
                    var pf = PI_SaveManager_ProgFile.GetValue(sm);
                    if (pf != null) { CachedProgressionSaveFile = pf; Log.LogMessage("[Meta] ProgressionSaveFile via SaveManager.Instance"); return pf; }
                }
            }
            catch (Exception ex) { Log.LogWarning($"[Meta] GetProgressionSaveFile via SaveManager failed: {ex.Message}"); }

            return null;
        }

        /// <summary>
        /// Returns 0 when the save file or property is missing, when the value is null, or on any
        /// exception, so the UI shows 0 and buy buttons stay disabled instead of throwing. The
        /// unboxing cast requires the property to hold an int.
        /// </summary>
        static int GetSilver()
        {
            try
            {
                var pf = GetProgressionSaveFile();
                if (pf == null || PI_ProgFile_Silver == null) return 0;
                var v = PI_ProgFile_Silver.GetValue(pf);
                return v != null ? (int)v : 0;
            }
            catch (Exception ex) { Log.LogWarning($"[Meta] GetSilver failed: {ex.Message}"); return 0; }
        }

        /// <summary>
        /// Writes the new total and saves the game right away; does nothing if the save file is
        /// unknown.
        /// </summary>
        static void SetSilver(int value)
        {
            try
            {
                var pf = GetProgressionSaveFile();
                if (pf == null || PI_ProgFile_Silver == null) return;
                PI_ProgFile_Silver.SetValue(pf, value);
                SaveGame();
            }
            catch (Exception ex) { Log.LogWarning($"[Meta] SetSilver failed: {ex.Message}"); }
        }

        /// <summary>
        /// A price of zero or less succeeds without touching the save. Example: with 50 silver and
        /// a price of 14, silver becomes 36 and the game is saved.
        /// </summary>
        static bool TrySpendSilver(int amount)
        {
            if (amount <= 0) return true;
            int cur = GetSilver();
            if (cur < amount)
            {
                Log.LogMessage($"[Meta] Insufficient silver: have {cur}, need {amount}");
                return false;
            }
            SetSilver(cur - amount);
            Log.LogMessage($"[Meta] Spent {amount} silver, remaining: {cur - amount}");
            return true;
        }

        /// <summary>
        /// Adds to the current total and saves; amounts of zero or less are ignored.
        /// </summary>
        static void RefundSilver(int amount)
        {
            if (amount <= 0) return;
            int cur = GetSilver();
            SetSilver(cur + amount);
            Log.LogMessage($"[Meta] Refunded {amount} silver, new total: {cur + amount}");
        }

        /// <summary>
        /// Does nothing if Save wasn't resolved; exceptions from the call are logged, not thrown.
        /// </summary>
        static void SaveGame()
        {
            try
            {
                var sm = PI_SaveManager_Instance?.GetValue(null);
                MI_SaveManager_Save?.Invoke(sm, null);
            }
            catch (Exception ex) { Log.LogWarning($"[Meta] SaveGame failed: {ex.Message}"); }
        }
        #endregion

        #region PRICE / BUY
        /// <summary>
        /// Price is ceil(p0 × k^level), never below 1. Example: p0=10, k=1.35, level 2 gives
        /// 18.225, charged as 19. SumSpent uses the same terms, so refunds match spending while the
        /// config stays unchanged.
        /// </summary>
        static int PriceNext(Upgrade upgrade)
        {
            int L = upgrade switch { Upgrade.Speed => LvlSpeed.Value, Upgrade.Luck => LvlLuck.Value, Upgrade.Xp => LvlXp.Value, Upgrade.Magnet => LvlMagnet.Value, _ => 0 };
            int p0 = upgrade switch { Upgrade.Speed => P0_Speed.Value, Upgrade.Luck => P0_Luck.Value, Upgrade.Xp => P0_Xp.Value, Upgrade.Magnet => P0_Magnet.Value, _ => 0 };
            double price = p0 * Math.Pow(PriceK.Value, L);
            return Math.Max(1, (int)Math.Ceiling(price));
        }

        /// <summary>
        /// Silver is taken first, and the level goes up only if that succeeds; the level is then
        /// written to the config file at once.
        /// </summary>
        static bool Buy(Upgrade upgrade)
        {
            int price = PriceNext(upgrade);
            if (!TrySpendSilver(price)) return false;

            switch (upgrade)
            {
                case Upgrade.Speed: LvlSpeed.Value++; break;
                case Upgrade.Luck: LvlLuck.Value++; break;
                case Upgrade.Xp: LvlXp.Value++; break;
                case Upgrade.Magnet: LvlMagnet.Value++; break;
            }
            Instance.Config.Save();

            // Buying recomputes nothing; the new level takes effect the next time the game calls
            // UpdateStat, for example through MyPlayer.Start.
            Log.LogMessage($"[Meta] Bought {upgrade}, new level: {GetLevel(upgrade)} (will apply on next run)");
            return true;
        }

        static int GetLevel(Upgrade upgrade) => upgrade switch
        {
            Upgrade.Speed => LvlSpeed.Value,
            Upgrade.Luck => LvlLuck.Value,
            Upgrade.Xp => LvlXp.Value,
            Upgrade.Magnet => LvlMagnet.Value,
            _ => 0
        };

        static long SumSpent(int p0, double k, int L)
        {
            if (L <= 0) return 0;
            // With a growth factor of exactly 1 every level costs p0, so the sum is just p0*L.
            if (k == 1d) return (long)p0 * L;
            // Sum of the prices PriceNext charges for levels 0..L-1, each rounded up as it is
            // charged. For example, p0=10, k=1.35, L=3 gives 10 + 14 + 19 = 43.
            long s = 0;
            // Uses the current base price and growth, so the refund equals what was paid only if
            // those settings weren't changed after buying.
            for (int i = 0; i < L; i++) s += Math.Max(1, (int)Math.Ceiling(p0 * Math.Pow(k, i)));
            return s;
        }
        #endregion

        #region FULL RESET
        /// <summary>
        /// Refunds must run before the levels are cleared, because SumSpent reads the current
        /// levels. Example: Speed at level 3 with the defaults refunds 43. Stats already boosted in
        /// the current session keep their values until the game next recomputes them.
        /// </summary>
        static void FullReset()
        {
            int refund =
                (int)SumSpent(P0_Speed.Value, PriceK.Value, LvlSpeed.Value) +
                (int)SumSpent(P0_Luck.Value, PriceK.Value, LvlLuck.Value) +
                (int)SumSpent(P0_Xp.Value, PriceK.Value, LvlXp.Value) +
                (int)SumSpent(P0_Magnet.Value, PriceK.Value, LvlMagnet.Value);
            RefundSilver(refund);
            LvlSpeed.Value = LvlLuck.Value = LvlXp.Value = LvlMagnet.Value = 0;
            Instance.Config.Save();
            Log.LogMessage($"[Meta] Full reset completed, refunded {refund} silver (will apply on next run)");
        }
        #endregion

        #region PATCHES
        /// <summary>
        /// Only the latest instance is kept, so an earlier stats object gets no forced updates.
        /// </summary>
        static void PlayerStatsNew_Ctor_Postfix(object __instance)
        {
            try
            {
                CachedPlayerStatsNew = __instance;
                Log.LogMessage("[Meta] PlayerStatsNew instance cached");
            }
            catch (Exception ex) { Log.LogWarning($"[Meta] PlayerStatsNew_Ctor_Postfix failed: {ex.Message}"); }
        }

        /// <summary>
        /// Runs after the game has recomputed one stat. It reads the stats dictionary through
        /// ContainsKey and the Item indexer, found by reflection on its runtime type, and applies
        /// the bonus once to whatever value UpdateStat left there.
        /// </summary>
        static void PlayerStatsNew_UpdateStat_Postfix(object __instance, object stat)
        {
            try
            {
                if (__instance == null || stat == null) return;
                if (PI_PlayerStatsNew_Stats == null) return;

                var dict = PI_PlayerStatsNew_Stats.GetValue(__instance);
                if (dict == null) return;

                var dictType = dict.GetType();
                // Both members are looked up again on every call, on whatever dictionary type the
                // stats property returns.
                var mContains = dictType.GetMethod("ContainsKey");
                var iItem = dictType.GetProperty("Item");

                if (E_Speed != null && stat.Equals(E_Speed))
                {
                    bool ok = (bool)mContains.Invoke(dict, new object[] { stat });
                    // A stat that is missing from the dictionary is left alone, never added.
                    if (!ok) return;

                    // The unboxing cast requires the stored values to be float.
                    float current = (float)iItem.GetValue(dict, new object[] { stat });
                    // Example: level 5 at 0.03 per level gives ×1.15, so a base of 1.00 becomes
                    // 1.15.
                    float mult = 1f + (float)(LvlSpeed.Value * SpeedPct.Value);
                    float result = current * mult;

                    iItem.SetValue(dict, result, new object[] { stat });
                    Log.LogMessage($"[Meta] Speed: {current:F2} -> {result:F2} (x{mult:F2})");
                }
                else if (E_Luck != null && stat.Equals(E_Luck))
                {
                    bool ok = (bool)mContains.Invoke(dict, new object[] { stat });
                    if (!ok) return;

                    float current = (float)iItem.GetValue(dict, new object[] { stat });
                    // Luck is additive: level 4 at 0.02 adds 0.08 to the current value.
                    float bonus = (float)(LvlLuck.Value * LuckPct.Value);
                    float result = current + bonus;

                    iItem.SetValue(dict, result, new object[] { stat });
                    Log.LogMessage($"[Meta] Luck: {current:F2} -> {result:F2} (+{bonus:F2})");
                }
                else if (E_XpMul != null && stat.Equals(E_XpMul))
                {
                    bool ok = (bool)mContains.Invoke(dict, new object[] { stat });
                    if (!ok) return;

                    float current = (float)iItem.GetValue(dict, new object[] { stat });
                    // Example: level 3 at 0.05 gives ×1.15.
                    float mult = 1f + (float)(LvlXp.Value * XpPct.Value);
                    float result = current * mult;

                    iItem.SetValue(dict, result, new object[] { stat });
                    Log.LogMessage($"[Meta] XP: {current:F2} -> {result:F2} (x{mult:F2})");
                }
                else if (E_Magnet != null && stat.Equals(E_Magnet))
                {
                    bool ok = (bool)mContains.Invoke(dict, new object[] { stat });
                    if (!ok) return;

                    float current = (float)iItem.GetValue(dict, new object[] { stat });
                    // Example: level 3 at 0.5 per level adds 1.5 to the pickup range.
                    float add = (float)(LvlMagnet.Value * MagnetAbs.Value);
                    float result = current + add;

                    iItem.SetValue(dict, result, new object[] { stat });
                    Log.LogMessage($"[Meta] Magnet: {current:F2} -> {result:F2} (+{add:F2})");
                }
            }
            catch (Exception ex) { Log.LogError($"[Meta] PlayerStatsNew_UpdateStat_Postfix failed: {ex.Message}"); }
        }

        /// <summary>
        /// Calls the game's own UpdateStat for each upgraded stat on the cached instance, so the
        /// postfix applies the bonus after the game's recompute. Stats at level 0 are skipped
        /// because their bonus would be ×1 or +0.
        /// </summary>
        static void ForceUpdateAllStats()
        {
            try
            {
                if (CachedPlayerStatsNew == null) return;
                if (MI_PlayerStatsNew_UpdateStat == null) return;

                if (LvlSpeed.Value > 0 && E_Speed != null) MI_PlayerStatsNew_UpdateStat.Invoke(CachedPlayerStatsNew, new[] { E_Speed });
                if (LvlLuck.Value > 0 && E_Luck != null) MI_PlayerStatsNew_UpdateStat.Invoke(CachedPlayerStatsNew, new[] { E_Luck });
                if (LvlXp.Value > 0 && E_XpMul != null) MI_PlayerStatsNew_UpdateStat.Invoke(CachedPlayerStatsNew, new[] { E_XpMul });
                if (LvlMagnet.Value > 0 && E_Magnet != null) MI_PlayerStatsNew_UpdateStat.Invoke(CachedPlayerStatsNew, new[] { E_Magnet });
            }
            catch (Exception ex) { Log.LogError($"[Meta] ForceUpdateAllStats failed: {ex.Message}"); }
        }

        /// <summary>
        /// Takes the freshly initialized save file as the cache, skipping the SaveManager lookup.
        /// </summary>
        static void ProgressionSaveFile_Init_Postfix(object __instance)
        {
            try
            {
                CachedProgressionSaveFile = __instance;
                int silver = GetSilver();
                Log.LogMessage($"[Meta] ProgressionSaveFile.Init captured, silver={silver}");
            }
            catch (Exception ex) { Log.LogWarning($"[Meta] ProgressionSaveFile_Init_Postfix failed: {ex.Message}"); }
        }
        /// <summary>
        /// Drops the cached save file and fetches it again through SaveManager, so silver is read
        /// from the save just loaded, not from an older object.
        /// </summary>
        static void SaveManager_Load_Postfix(object __instance, bool loadBackup)
        {
            try
            {
                TryResolveGameAssembly();
                CachedProgressionSaveFile = null;
                GetProgressionSaveFile();
                int silver = GetSilver();
                Log.LogMessage($"[Meta] SaveManager.Load completed, silver={silver}");
            }
            catch (Exception ex) { Log.LogWarning($"[Meta] SaveManager_Load_Postfix failed: {ex.Message}"); }
        }

        /// <summary>
        /// Applies the bonuses when the player spawns. If no stats object has been captured yet, it
        /// schedules one delayed attempt, which does nothing when the UI component never started.
        /// </summary>
        static void MyPlayer_Start_Postfix(object __instance)
        {
            try
            {
                Log.LogMessage("[Meta] MyPlayer.Start called - applying stats.");
                ForceUpdateAllStats();
                if (CachedPlayerStatsNew == null)
                {
                    Log.LogMessage("[Meta] PlayerStatsNew not ready yet, will retry in 1 second...");
                    MetaUi.ScheduleStatsUpdate(1f);
                }
            }
            catch (Exception ex) { Log.LogWarning($"[Meta] MyPlayer_Start_Postfix failed: {ex.Message}"); }
        }
        #endregion

        #region UI + input
        /// <summary>
        /// Finds this plugin's loaded instance by GUID so static code can reach its Config and save
        /// it.
        /// </summary>
        internal static MetaProgressionPlugin Instance => (MetaProgressionPlugin)IL2CPPChainloader.Instance.Plugins["mb.meta.menu.silver"].Instance;

        private static class Loc
        {
            private static readonly Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>
            {
                ["en"] = new Dictionary<string, string>
                {
                    ["title"] = "Meta Progression (F8 - toggle)",
                    ["silver"] = "Silver",
                    ["speed"] = "Speed",
                    ["luck"] = "Luck",
                    ["xp"] = "Experience",
                    ["magnet"] = "Pickup Range",
                    ["level"] = "lvl",
                    ["buy"] = "Buy",
                    ["per_level"] = "per level to total",
                    ["absolute"] = "range per level",
                    ["reset_refund"] = "Reset all and refund silver",
                    ["close"] = "Close",
                    ["language"] = "Language"
                },
                ["ru"] = new Dictionary<string, string>
                {
                    ["title"] = "Мета-прокачка (F8 — открыть/закрыть)",
                    ["silver"] = "Серебро",
                    ["speed"] = "Скорость",
                    ["luck"] = "Удача",
                    ["xp"] = "Опыт",
                    ["magnet"] = "Подбор",
                    ["level"] = "ур",
                    ["buy"] = "Купить",
                    ["per_level"] = "к итогу/ур",
                    ["absolute"] = "радиуса/ур",
                    ["reset_refund"] = "Сбросить всё и вернуть серебро",
                    ["close"] = "Закрыть",
                    ["language"] = "Язык"
                }
            };

            /// <summary>
            /// A null Language entry or an unknown language falls back to "en", and a missing key
            /// returns the key itself.
            /// </summary>
            public static string Get(string key)
            {
                string lang = Language?.Value ?? "en";
                if (!Translations.ContainsKey(lang)) lang = "en";
                if (!Translations[lang].ContainsKey(key)) return key;
                return Translations[lang][key];
            }
        }

        /// <summary>
        /// Draws the F8 window, handles dragging, and also hosts the delayed stat coroutine for the
        /// static patches.
        /// </summary>
        public sealed class MetaUi : MonoBehaviour
        {
            private bool _drag;
            private Vector2 _dragDelta;
            /// <summary>
            /// Starts at (40, 80), 520 wide and 360 tall; only its position changes, when the title
            /// bar is dragged.
            /// </summary>
            private Rect _area = new Rect(40, 80, 520, 360);
            private const float PAD = 10f;
            private const float LINE = 22f;
            private const float BTN_H = 26f;
            private const float COL_L_LABEL = 330f;
            private const float COL_R_BTN = 160f;

            /// <summary>
            /// Set in Awake, so a static caller can reach the live component to start coroutines.
            /// </summary>
            static MetaUi _instance;
            void Awake() => _instance = this;

            public static void ScheduleStatsUpdate(float delay)
            {
                if (_instance != null) _instance.StartCoroutine(DelayedStatsUpdate(delay));
            }

            private static System.Collections.IEnumerator DelayedStatsUpdate(float delay)
            {
                // WaitForSeconds counts scaled time, so the retry waits longer while the game's
                // time scale is below 1.
                yield return new WaitForSeconds(delay);
                ForceUpdateAllStats();
            }

            /// <summary>
            /// F8 toggles the window. Dragging is done here with raw Input, and the mouse Y is
            /// flipped because Input.mousePosition starts at the bottom-left while GUI rects start
            /// at the top-left.
            /// </summary>
            public void Update()
            {
                if (Input.GetKeyDown(KeyCode.F8))
                {
                    UiVisible = !UiVisible;
                    if (UiVisible)
                        Log.LogMessage($"[Meta] UI opened, silver={GetSilver()}");
                }
                if (!UiVisible) return;

                bool down = Input.GetMouseButtonDown(0);
                bool hold = Input.GetMouseButton(0);
                bool up = Input.GetMouseButtonUp(0);

                var m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                // The 24-pixel strip matches the title box drawn in OnGUI.
                var titleR = new Rect(_area.x, _area.y, _area.width, 24);

                // Dragging starts only on a press inside the title bar, and the offset keeps the
                // grab point under the cursor. Example: window at (40, 80) clicked at (100, 90)
                // stores (60, 10); moving to (200, 300) puts the window at (140, 290).
                if (down && titleR.Contains(m)) { _drag = true; _dragDelta = m - _area.position; }
                if (hold && _drag) { _area.position = m - _dragDelta; }
                // Releasing the button anywhere ends the drag, even outside the window.
                if (up) _drag = false;
            }

            /// <summary>
            /// Redrawn on every GUI event, and silver is read through reflection here and again in
            /// each Row call.
            /// </summary>
            public void OnGUI()
            {
                if (!UiVisible) return;

                GUI.Box(_area, "");
                var titleRect = new Rect(_area.x, _area.y, _area.width, 24);
                GUI.Box(titleRect, Loc.Get("title"));

                float x = _area.x + PAD, y = _area.y + 24 + PAD;
                float labelW = _area.width - 20;

                int silver = GetSilver();
                GUI.Label(new Rect(x, y, labelW, LINE), $"{Loc.Get("silver")}: {silver}"); y += 28f;

                // Fractions are shown as percentages, so 0.03 appears as "+3%".
                Row(ref y, Loc.Get("speed"), Upgrade.Speed, LvlSpeed.Value, $"+{SpeedPct.Value * 100:0.#}% {Loc.Get("per_level")}");
                Row(ref y, Loc.Get("luck"), Upgrade.Luck, LvlLuck.Value, $"+{LuckPct.Value * 100:0.#}% {Loc.Get("per_level")}");
                Row(ref y, Loc.Get("xp"), Upgrade.Xp, LvlXp.Value, $"+{XpPct.Value * 100:0.#}% {Loc.Get("per_level")}");
                Row(ref y, Loc.Get("magnet"), Upgrade.Magnet, LvlMagnet.Value, $"+{MagnetAbs.Value:0.##} {Loc.Get("absolute")}");

                y += PAD;

                var rReset = new Rect(x, y, labelW, BTN_H);
                if (GUI.Button(rReset, Loc.Get("reset_refund"))) FullReset();
                y += 32f;

                var rLang = new Rect(x, y, labelW, BTN_H);
                // Any value other than "ru" is labelled EN.
                string currentLang = Language.Value == "ru" ? "RU" : "EN";
                if (GUI.Button(rLang, Loc.Get("language") + ": " + currentLang))
                {
                    // "en" switches to "ru", and any other value switches to "en".
                    Language.Value = Language.Value == "en" ? "ru" : "en";
                    Instance.Config.Save();
                }
                y += 32f;

                var rClose = new Rect(x, y, labelW, BTN_H);
                if (GUI.Button(rClose, Loc.Get("close"))) UiVisible = false;
            }

            /// <summary>
            /// Draws the level label on the left and a right-aligned buy button. The button is
            /// disabled while silver is below the price, and the previous GUI.enabled is restored
            /// afterwards so later controls are unaffected. Buy still checks the balance again
            /// through TrySpendSilver.
            /// </summary>
            void Row(ref float y, string title, Upgrade upgrade, int level, string note)
            {
                float leftX = _area.x + PAD;
                float rowW = _area.width - 20;

                GUI.Label(new Rect(leftX, y, COL_L_LABEL, LINE), $"{title}: {Loc.Get("level")} {level} ({note})");

                int price = PriceNext(upgrade);
                int silver = GetSilver();
                bool canAfford = silver >= price;

                bool prev = GUI.enabled;
                GUI.enabled = canAfford;

                // With the default window, leftX is 50 and rowW is 500, so the button starts at x
                // = 50 + 500 − 160 = 390.
                var rBuy = new Rect(leftX + rowW - COL_R_BTN, y - 2f, COL_R_BTN, BTN_H);
                if (GUI.Button(rBuy, $"{Loc.Get("buy")} — {price}")) Buy(upgrade);

                GUI.enabled = prev;
                y += BTN_H;
            }
        }
        #endregion
    }
}
