// Does MelonLoader's and the game's part, neither of which can run here:
//   SILO GAMEDATA SAVE  loads the mod, reads the save, restricts the game data to SILO, starts that
//                       silo and writes the save back
//   delete SAVE         loads the mod and deletes the save
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using HarmonyLib;
using MelonLoader;
using Il2CppVampireSurvivors.Data;
using Il2CppVampireSurvivors.Framework.Saves;
using Il2CppWilson.Data;
using Il2CppWilson.Framework;

var mod = Assembly.Load("NoUniverseRestrictions");
var info = mod.GetCustomAttribute<MelonInfoAttribute>();
Activator.CreateInstance(info.SystemType);
new Harmony(info.Name).PatchAll(mod);
Console.WriteLine($"Loaded {info.Name}");

if (args[0] == "delete")
{
    SaveSystem.DeleteSave(args[1]);
    return;
}

var silo = Enum.Parse<SiloType>(args[0]);
var options = new PlayerOptions();
if (File.Exists(args[2]))
    options.MainGameConfig = SaveParser.ParsePod(File.ReadAllText(args[2]));

var data = JsonSerializer.Deserialize<DataManager>(File.ReadAllText(args[1]),
    new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } });
data.RestrictDataToSilo(silo);
Print("characters", data._characterData.Keys);
Print("stages", data._stageData.Keys);
Print("weapons", data._weaponData.Keys);
Print("enemies", data._enemyData.Keys);
Print("items", data.AllItems.Keys);
Print("music", data.AllMusicData.Keys);

new SiloManager { _playerOptions = options }.InitSilo(silo);
var slot = options.CurrentSiloSaveData;
Print($"{silo} unlocked characters", slot.UnlockedCharacters);
Print($"{silo} bought characters", slot.BoughtCharacters);
Print($"{silo} unlocked stages", slot.UnlockedStages);
Print($"{silo} unlocked hypers", slot.UnlockedHypers);
Print($"{silo} unlocked weapons", slot.UnlockedWeapons);
Print($"{silo} unlocked items", slot.UnlockedItems);

File.WriteAllText(args[2], SaveSerializer.Serialize(options.MainGameConfig));

static void Print(string name, IEnumerable<string> ids) => Console.WriteLine($"{name}: {string.Join(", ", ids)}");
