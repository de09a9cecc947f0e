// Stand-in for the game, which can't be run here: only the classes and members that the mod, the
// example and the tests use, with plain behaviour so that each patch's effect can be seen. Ids are
// plain strings.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2CppSystem.Collections.Generic;
using Il2CppVampireSurvivors.Data;
using Il2CppVampireSurvivors.Data.Characters;
using Il2CppVampireSurvivors.Data.Enemies;
using Il2CppVampireSurvivors.Data.Items;
using Il2CppVampireSurvivors.Data.Stage;
using Il2CppVampireSurvivors.Data.Weapons;
using Il2CppWilson.Data;

namespace Il2CppWilson.Data
{
    public enum SiloType { BASE, WH_40K, WH_AOS }

    // A piece of game data belongs to the silos it lists, or to every silo when it lists none.
    public abstract class SiloData
    {
        public List<SiloType> silos;
    }
}

namespace Il2CppWilson.Framework
{
    public class SiloManager
    {
        public PlayerOptions _playerOptions;

        public void InitSilo(SiloType siloType)
        {
            var slots = _playerOptions.MainGameConfig.SilosSaveData;
            if (!slots.TryGetValue(siloType, out var slot))
                slots[siloType] = slot = new SiloSaveData();
            _playerOptions.CurrentSiloSaveData = slot;
        }
    }
}

namespace Il2CppVampireSurvivors.Data
{
    public class DataManager
    {
        public Dictionary<string, List<CharacterData>> _characterData = new();
        public Dictionary<string, List<StageData>> _stageData = new();
        public Dictionary<string, List<WeaponData>> _weaponData = new();
        public Dictionary<string, List<EnemyData>> _enemyData = new();
        public Dictionary<string, ItemData> AllItems = new();
        public Dictionary<string, MusicData> AllMusicData = new();

        public void RestrictDataToSilo(SiloType siloType)
        {
            bool Lacks(SiloData d) => d?.silos != null && !d.silos.Contains(siloType);
            Drop(_characterData, l => l.Any(Lacks));
            Drop(_stageData, l => l.Any(Lacks));
            Drop(_weaponData, l => l.Any(Lacks));
            Drop(_enemyData, l => l.Any(Lacks));
            Drop(AllItems, Lacks);
            Drop(AllMusicData, Lacks);
        }

        static void Drop<T>(Dictionary<string, T> data, Func<T, bool> lacks)
        {
            foreach (var id in data.Keys.Where(id => lacks(data[id])).ToList())
                data.Remove(id);
        }
    }

    public class MusicData : SiloData { }

    public class PlayerOptions
    {
        public MainGameConfig MainGameConfig = new();
        public SiloSaveData CurrentSiloSaveData;

        public void ApplyUnlocksToData() => Console.WriteLine("ApplyUnlocksToData: the unlocks are applied to the data.");
    }

    public class MainGameConfig
    {
        public Dictionary<SiloType, SiloSaveData> SilosSaveData { get; set; } = new();
    }

    // One silo's slot of the save.
    public class SiloSaveData
    {
        public List<string> UnlockedCharacters { get; set; } = new();
        public List<string> BoughtCharacters { get; set; } = new();
        public List<string> UnlockedStages { get; set; } = new();
        public List<string> UnlockedHypers { get; set; } = new();
        public List<string> UnlockedWeapons { get; set; } = new();
        public List<string> UnlockedItems { get; set; } = new();
    }
}

namespace Il2CppVampireSurvivors.Data.Characters
{
    public class CharacterData : SiloData { }
}

namespace Il2CppVampireSurvivors.Data.Enemies
{
    public class EnemyData : SiloData { }
}

namespace Il2CppVampireSurvivors.Data.Items
{
    public class ItemData : SiloData { }
}

namespace Il2CppVampireSurvivors.Data.Stage
{
    public class StageData : SiloData { }
}

namespace Il2CppVampireSurvivors.Data.Weapons
{
    public class WeaponData : SiloData { }
}

namespace Il2CppVampireSurvivors.Framework.Saves
{
    // The save is the game's config as JSON text, with SilosSaveData keyed by silo name.
    public static class SaveSerializer
    {
        public static string Serialize(MainGameConfig config) => JsonSerializer.Serialize(config);
    }

    public static class SaveParser
    {
        public static MainGameConfig ParsePod(string data) => JsonSerializer.Deserialize<MainGameConfig>(data);
    }

    public static class SaveSystem
    {
        public static void DeleteSave(string path) => File.Delete(path);
    }
}
