/*
 * Runs the mod's Harmony patches against the stubbed game and checks what they do to game data,
 * silo slots and the save text. The static constructor patches once for the whole class. Each
 * test's constructor then clears what the patches keep between calls: the UserData folder with its
 * set-aside file, Kept's private _entries and KeepBothUniverses.Both. Console output is captured
 * per test, so tests can look for the stub's ApplyUnlocksToData line and the logger's lines. Ids
 * whose data lists both universes depend on RestrictDataToSilo having run first in the same test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using HarmonyLib;
using Il2CppSystem.Collections.Generic;
using Il2CppVampireSurvivors.Data;
using Il2CppVampireSurvivors.Data.Characters;
using Il2CppVampireSurvivors.Data.Enemies;
using Il2CppVampireSurvivors.Data.Items;
using Il2CppVampireSurvivors.Data.Stage;
using Il2CppVampireSurvivors.Data.Weapons;
using Il2CppVampireSurvivors.Framework.Saves;
using Il2CppWilson.Data;
using Il2CppWilson.Framework;
using Xunit;

namespace NoUniverseRestrictions.Tests;

// One class, so the tests run one after another over the mod's static state.
public class ModTests
{
    /// <summary>
    /// Relative to the current folder, like the MelonEnvironment stub's UserData folder, so the
    /// tests read and write the file the mod uses.
    /// </summary>
    static readonly string KeptFile = Path.Combine("UserData", "NoUniverseRestrictions", "local.json");
    /// <summary>
    /// The silos each test id's data lists. WS_AOS_BOTH carries the AOS prefix but also lists
    /// WH_40K, and the tests expect it to stay in a 40K slot.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, SiloType[]> Silos = new()
    {
        ["WS_40K_A"] = new[] { SiloType.WH_40K },
        ["WS_AOS_B"] = new[] { SiloType.WH_AOS },
        ["WS_AOS_BOTH"] = new[] { SiloType.WH_AOS, SiloType.WH_40K },
        ["BASE_C"] = new[] { SiloType.BASE },
    };
    readonly StringWriter _console = new();

    /// <summary>
    /// Runs once, before the first test, so every test sees the game's methods already patched.
    /// </summary>
    static ModTests() => new Harmony("tests").PatchAll(typeof(Mod).Assembly);

    public ModTests()
    {
        // Each test starts as a new session on a fresh install would.
        if (Directory.Exists("UserData"))
            Directory.Delete("UserData", true);
        // Private and static, so it is reached by reflection; nulling it keeps ids held by an
        // earlier test out of this one.
        typeof(Kept).GetField("_entries", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        KeepBothUniverses.Both.Clear();
        Console.SetOut(_console);
    }

    static DataManager Data(params string[] ids)
    {
        var d = new DataManager();
        foreach (var id in ids)
        {
            // A new list per entry, so no two entries share one and a changed list shows up in
            // only one entry.
            List<SiloType> S()
            {
                var silos = new List<SiloType>();
                silos.AddRange(Silos[id]);
                return silos;
            }
            d._characterData[id] = new() { new CharacterData { silos = S() } };
            d._stageData[id] = new() { new StageData { silos = S() } };
            d._weaponData[id] = new() { new WeaponData { silos = S() } };
            d._enemyData[id] = new() { new EnemyData { silos = S() } };
            d.AllItems[id] = new ItemData { silos = S() };
            d.AllMusicData[id] = new MusicData { silos = S() };
        }
        return d;
    }

    /// <summary>
    /// IncludeFields is needed because DataManager's dictionaries and SiloData.silos are public
    /// fields, which System.Text.Json skips by default.
    /// </summary>
    static string Json(object o) => JsonSerializer.Serialize(o, new JsonSerializerOptions { IncludeFields = true });

    // A slot holding the same ids in all six lists.
    static SiloSaveData Slot(params string[] ids)
    {
        var slot = new SiloSaveData();
        foreach (var list in Lists(slot))
            list.AddRange(ids);
        return slot;
    }

    /// <summary>
    /// Always in the same order, so one call fills or checks all six lists of a slot alike.
    /// </summary>
    static List<string>[] Lists(SiloSaveData s) => new[]
        { s.UnlockedCharacters, s.BoughtCharacters, s.UnlockedStages, s.UnlockedHypers, s.UnlockedWeapons, s.UnlockedItems };

    /// <summary>
    /// A null slot leaves that silo's key out of the config, giving a save that lacks that slot.
    /// </summary>
    static MainGameConfig Config(SiloSaveData wh40K, SiloSaveData whAos)
    {
        var config = new MainGameConfig();
        if (wh40K != null)
            config.SilosSaveData[SiloType.WH_40K] = wh40K;
        if (whAos != null)
            config.SilosSaveData[SiloType.WH_AOS] = whAos;
        return config;
    }

    static void SetAside(MainGameConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(KeptFile));
        // Same layout as the file the mod writes: only SilosSaveData, keyed by silo name, as the
        // Serialize test reads it back.
        File.WriteAllText(KeptFile, JsonSerializer.Serialize(config.SilosSaveData));
    }

    static PlayerOptions InitSilo(SiloType silo, MainGameConfig config)
    {
        var options = new PlayerOptions { MainGameConfig = config };
        new SiloManager { _playerOptions = options }.InitSilo(silo);
        return options;
    }

    [Fact]
    public void RestrictDataToSilo_KeepsTheOtherUniverseInEveryList()
    {
        var data = Data(Silos.Keys.ToArray());
        // The stub's Lacks would drop WS_AOS_B, whose list lacks WH_40K; the expected result keeps
        // it and drops only BASE_C.
        data.RestrictDataToSilo(SiloType.WH_40K);
        // The base silo's entries are gone and every silo list is as it was.
        Assert.Equal(Json(Data("WS_40K_A", "WS_AOS_B", "WS_AOS_BOTH")), Json(data));
    }

    [Fact]
    public void InitSilo_GainsTheOtherSlotsUnlocks()
    {
        var options = InitSilo(SiloType.WH_AOS, Config(Slot("WS_40K_A"), Slot("WS_AOS_B")));
        // The AOS slot keeps its own id first, and the 40K slot's WS_40K_A is appended after it.
        Assert.All(Lists(options.CurrentSiloSaveData), l => Assert.Equal(new[] { "WS_AOS_B", "WS_40K_A" }, l));
        Assert.Contains("ApplyUnlocksToData", _console.ToString());
    }

    [Fact]
    public void Serialize_SetsTheOtherUniversesIdsAsideButKeepsIdsOfBoth()
    {
        // Restricting first lets the mod see that WS_AOS_BOTH's data lists both universes.
        Data(Silos.Keys.ToArray()).RestrictDataToSilo(SiloType.WH_40K);
        var text = SaveSerializer.Serialize(Config(Slot("WS_40K_A", "WS_AOS_B", "WS_AOS_BOTH"), Slot("WS_AOS_B", "WS_40K_A")));
        // 40K slot A, B, BOTH is written as A, BOTH; AOS slot B, A is written as B. Each slot
        // loses the other universe's ids.
        Assert.Equal(JsonSerializer.Serialize(Config(Slot("WS_40K_A", "WS_AOS_BOTH"), Slot("WS_AOS_B"))), text);
        // What was removed goes to the file under the slot it came from: 40K holds WS_AOS_B and
        // AOS holds WS_40K_A.
        Assert.Equal(JsonSerializer.Serialize(Config(Slot("WS_AOS_B"), Slot("WS_40K_A")).SilosSaveData), File.ReadAllText(KeptFile));
    }

    [Fact]
    public void ParsePod_PutsTheSetAsideIdsBack()
    {
        SetAside(Config(Slot("WS_AOS_B"), null));
        var config = SaveParser.ParsePod(JsonSerializer.Serialize(Config(Slot("WS_40K_A"), null)));
        // The set-aside id is appended after the save's own one.
        Assert.Equal(Json(Slot("WS_40K_A", "WS_AOS_B")), Json(config.SilosSaveData[SiloType.WH_40K]));
    }

    [Fact]
    public void DeleteSave_ClearsTheSetAsideDataAndItsFile()
    {
        File.WriteAllText("save.json", "{}");
        // Nothing set aside yet: there is no UserData folder at all.
        SaveSystem.DeleteSave("save.json");
        // No UserData folder exists here, and deleting must still succeed.
        Assert.False(File.Exists("save.json"));

        SaveSerializer.Serialize(Config(Slot("WS_40K_A", "WS_AOS_B"), null));
        Assert.True(File.Exists(KeptFile));
        SaveSystem.DeleteSave("save.json");
        Assert.False(File.Exists(KeptFile));
        // The set-aside ids must be gone from memory too, not only from the file, or WS_AOS_B
        // would come back here.
        var config = SaveParser.ParsePod(JsonSerializer.Serialize(Config(Slot("WS_40K_A"), null)));
        Assert.Equal(Json(Slot("WS_40K_A")), Json(config.SilosSaveData[SiloType.WH_40K]));
    }

    [Fact]
    public void ASiloThatIsNeitherUniverse_IsLeftAlone()
    {
        var data = Data(Silos.Keys.ToArray());
        data.RestrictDataToSilo(SiloType.BASE);
        Assert.Equal(Json(Data("BASE_C")), Json(data));
        // BASE belongs to neither universe, so no id is recorded as belonging to both.
        Assert.Empty(KeepBothUniverses.Both);

        // The config has no BASE slot, so the stub creates an empty one. Nothing from the 40K or
        // AOS slot may reach it.
        var options = InitSilo(SiloType.BASE, Config(Slot("WS_40K_A"), Slot("WS_AOS_B")));
        Assert.All(Lists(options.CurrentSiloSaveData), Assert.Empty);
    }

    [Fact]
    public void InitSilo_ReappliesOnlyWhenSomethingIsGained()
    {
        var alone = InitSilo(SiloType.WH_40K, Config(Slot("WS_40K_A"), null));
        Assert.Equal(Json(Slot("WS_40K_A")), Json(alone.CurrentSiloSaveData));
        // The 40K slot already holds WS_AOS_B, the only id in the AOS slot, so nothing is gained
        // and nothing is reapplied.
        InitSilo(SiloType.WH_40K, Config(Slot("WS_40K_A", "WS_AOS_B"), Slot("WS_AOS_B")));
        Assert.DoesNotContain("ApplyUnlocksToData", _console.ToString());
    }

    [Fact]
    public void Serialize_IgnoresCaseInThePrefix()
    {
        // No data was restricted here. Lower-case ws_aos_b is still taken as the AOS universe's id
        // and leaves the 40K slot.
        var text = SaveSerializer.Serialize(Config(Slot("WS_40K_A", "ws_aos_b"), null));
        Assert.Equal(JsonSerializer.Serialize(Config(Slot("WS_40K_A"), null)), text);
    }

    [Fact]
    public void ObjectsAndArrays_MoveOutWholeAndMergeBackOnce()
    {
        const string save = """{"SilosSaveData":{"WH_AOS":{"Kills":{"WS_40K_ORK":{"n":2},"BAT":{"WS_40K_X":1}},"Runs":[{"type":"A","stage":"WS_40K_HIVE"},{"type":"B","stage":"MEADOW"}]}}}""";
        // Inside the AOS slot, a key with the 40K prefix goes out whole with its value, such as
        // WS_40K_ORK with {"n":2}. BAT stays but loses its inner WS_40K_X, which leaves {}. The
        // run whose stage has the prefix leaves the array whole.
        var stripped = SaveFilter.Strip(save, new System.Collections.Generic.HashSet<string>(), out var removed);
        Assert.Equal("""{"SilosSaveData":{"WH_AOS":{"Kills":{"BAT":{}},"Runs":[{"type":"B","stage":"MEADOW"}]}}}""", stripped);
        Assert.Equal("""{"WH_AOS":{"Kills":{"WS_40K_ORK":{"n":2},"BAT":{"WS_40K_X":1}},"Runs":[{"type":"A","stage":"WS_40K_HIVE"}]}}""", SaveFilter.Text(removed));

        var merged = SaveFilter.Merge(stripped, removed);
        // Only Kills is compared. The nested WS_40K_X must go back into BAT rather than replace
        // it.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(save)["SilosSaveData"]["WH_AOS"]["Kills"], JsonNode.Parse(merged)["SilosSaveData"]["WH_AOS"]["Kills"]));
        // An array object goes by its "type": one already in the save is not added again.
        var byType = """{"SilosSaveData":{"WH_AOS":{"Kills":{},"Runs":[{"type":"A","stage":"MEADOW"}]}}}""";
        // Kills is empty here and gets both keys back. The run with type A is not added, because
        // the save already has a type A run, even with another stage.
        Assert.Equal("""{"SilosSaveData":{"WH_AOS":{"Kills":{"WS_40K_ORK":{"n":2},"BAT":{"WS_40K_X":1}},"Runs":[{"type":"A","stage":"MEADOW"}]}}}""", SaveFilter.Merge(byType, removed));
    }

    [Fact]
    public void ParsePod_AddsNothingTheSaveAlreadyHolds()
    {
        SetAside(Config(Slot("WS_AOS_B"), null));
        var config = SaveParser.ParsePod(JsonSerializer.Serialize(Config(Slot("WS_40K_A", "WS_AOS_B"), null)));
        // WS_AOS_B is both set aside and in the save, and it must appear only once.
        Assert.Equal(Json(Slot("WS_40K_A", "WS_AOS_B")), Json(config.SilosSaveData[SiloType.WH_40K]));
    }

    [Fact]
    public void ASetAsideSlotThatTheSaveLacks_StaysAside()
    {
        SetAside(Config(null, Slot("WS_40K_A")));
        var before = File.ReadAllText(KeptFile);
        // The save has no AOS slot, so the set-aside AOS slot has nowhere to go.
        var config = SaveParser.ParsePod(JsonSerializer.Serialize(Config(Slot("WS_40K_C"), null)));
        Assert.False(config.SilosSaveData.ContainsKey(SiloType.WH_AOS));
        SaveSerializer.Serialize(config);
        // Serializing without that slot must leave the file as it was, so the set-aside ids are
        // not lost.
        Assert.Equal(before, File.ReadAllText(KeptFile));
    }

    [Fact]
    public void ACorruptSetAsideFile_IsLoggedAndTheSaveIsReadAsItWas()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(KeptFile));
        File.WriteAllText(KeptFile, "{ not json");
        var text = JsonSerializer.Serialize(Config(Slot("WS_40K_A"), null));
        Assert.Equal(text, JsonSerializer.Serialize(SaveParser.ParsePod(text)));
        // Melon<Mod>.Logger prefixes each line with the mod class's name, so "[Mod]" shows that
        // the error was logged.
        Assert.Contains("[Mod]", _console.ToString());
    }
}
