// Stand-in for the game (its Assembly-CSharp): the progression save in the game folder, the stats
// that a run builds for the character, and the player it spawns. The engine is the UnityEngine
// stand-in.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Assets.Scripts.Inventory__Items__Pickups.Stats;
using Assets.Scripts.Menu.Shop;
using Assets.Scripts.Saves___Serialization.SaveFiles;
using UnityEngine;

namespace Assets.Scripts.Menu.Shop
{
    public enum EStat { MoveSpeedMultiplier, Luck, XpIncreaseMultiplier, PickupRange }
}

namespace Assets.Scripts.Saves___Serialization.SaveFiles
{
    public class ProgressionSaveFile
    {
        public int silver { get; set; }

        // The stand-in's save holds nothing but silver, so there is nothing more to set up.
        public void Init() { }
    }
}

namespace Assets.Scripts.Saves___Serialization.Progression
{
    /// <summary>The progression save, kept as progression.json in the game folder.</summary>
    public class SaveManager
    {
        public static SaveManager Instance { get; private set; }
        public ProgressionSaveFile progression { get; private set; }
        readonly string path;

        public SaveManager(string gameFolder)
        {
            path = Path.Combine(gameFolder, "progression.json");
            Instance = this;
        }

        // The stand-in keeps no backup, so loadBackup changes nothing.
        public void Load(bool loadBackup)
        {
            var file = File.Exists(path) ? JsonSerializer.Deserialize<ProgressionSaveFile>(File.ReadAllText(path)) : new ProgressionSaveFile();
            file.Init();
            progression = file;
        }

        public void Save() => File.WriteAllText(path, JsonSerializer.Serialize(progression));
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Stats
{
    public class PlayerStatsNew
    {
        readonly Dictionary<EStat, float> baseStats;
        public Dictionary<EStat, float> stats { get; }

        public PlayerStatsNew(Dictionary<EStat, float> baseStats)
        {
            this.baseStats = new Dictionary<EStat, float>(baseStats);
            stats = new Dictionary<EStat, float>(baseStats);
        }

        public void UpdateStat(EStat stat) => stats[stat] = baseStats[stat];
    }
}

namespace Assets.Scripts.Actors.Player
{
    public class MyPlayer : MonoBehaviour
    {
        public static readonly Dictionary<EStat, float> Character = new()
        {
            [EStat.MoveSpeedMultiplier] = 1f, [EStat.Luck] = 0.1f, [EStat.XpIncreaseMultiplier] = 1f, [EStat.PickupRange] = 2f,
        };

        public static MyPlayer Instance { get; private set; }
        public PlayerStatsNew stats { get; private set; }

        // A run builds the character's stats, then spawns the player, whose Start runs on the next frame.
        public static void StartRun()
        {
            var stats = new PlayerStatsNew(Character);
            Instance = new GameObject("Player").AddComponent<MyPlayer>();
            Instance.stats = stats;
        }

        void Start() { }
    }
}
