/*
 * Harmony patches let both universe silos use each other's content without it being lost from
 * saves. Before RestrictDataToSilo, entries tagged only for the other universe are also tagged for
 * the chosen one, and the Postfix removes those tags using the lists passed through __state. Ids
 * already tagged for both are recorded in Both, which Kept.Strip uses to leave them in each slot.
 * After InitSilo, the other slot's unlocks are copied into the current one. Save text passes
 * through Kept.Strip when written and SaveFilter.Merge when read, and deleting the save clears
 * what was set aside.
 */
using System;
using MelonLoader;
using HarmonyLib;
using System.Collections.Generic;
using Il2CppWilson.Data;
using Il2CppWilson.Framework;
using Il2CppVampireSurvivors.Data;
using Il2CppVampireSurvivors.Data.Characters;
using Il2CppVampireSurvivors.Data.Enemies;
using Il2CppVampireSurvivors.Data.Items;
using Il2CppVampireSurvivors.Data.Stage;
using Il2CppVampireSurvivors.Data.Weapons;
using Il2CppVampireSurvivors.Framework.Saves;

[assembly: MelonInfo(typeof(NoUniverseRestrictions.Mod), "NoUniverseRestrictions", "1.0.0", null)]

namespace NoUniverseRestrictions;

public class Mod : MelonMod
{
    /// <summary>
    /// Only these two silos are handled; for any other silo every patch here returns without
    /// changing anything.
    /// </summary>
    internal static bool IsUniverse(SiloType s) => s == SiloType.WH_40K || s == SiloType.WH_AOS;
    internal static SiloType Other(SiloType s) => s == SiloType.WH_40K ? SiloType.WH_AOS : SiloType.WH_40K;

    internal static void Error(Exception e) => Melon<Mod>.Logger.Error(e);
}

/// DataManager.RestrictDataToSilo strips the other universe's options out of the
/// in-RAM data. Prefix lets anything that belongs to the other universe past;
/// Postfix puts the silo lists back afterwards.
[HarmonyPatch(typeof(DataManager), nameof(DataManager.RestrictDataToSilo))]
internal static class KeepBothUniverses
{
    internal static readonly HashSet<string> Both = new();

    static void Prefix(DataManager __instance, SiloType siloType,
        out List<Il2CppSystem.Collections.Generic.List<SiloType>> __state)
    {
        // __state is assigned before any early return, so Postfix always gets a list to loop over,
        // empty when nothing was tagged.
        var tagged = __state = new();
        if (!Mod.IsUniverse(siloType))
            return;

        var other = Mod.Other(siloType);
        try
        {
            // If any enumeration throws, the error is logged and the lists tagged so far stay in
            // tagged, so Postfix still untags them.
            foreach (var kv in __instance._characterData)
                foreach (var d in kv.Value)
                    Tag(kv.Key, d?.silos);
            foreach (var kv in __instance._stageData)
                foreach (var d in kv.Value)
                    Tag(kv.Key, d?.silos);
            foreach (var kv in __instance._weaponData)
                foreach (var d in kv.Value)
                    Tag(kv.Key, d?.silos);
            foreach (var kv in __instance._enemyData)
                foreach (var d in kv.Value)
                    Tag(kv.Key, d?.silos);
            foreach (var kv in __instance.AllItems)
                Tag(kv.Key, kv.Value?.silos);
            foreach (var kv in __instance.AllMusicData)
                Tag(kv.Key, kv.Value?.silos);
        }
        catch (Exception e) { Mod.Error(e); }

        // Example with siloType WH_40K: a list holding only WH_AOS gets WH_40K added and is
        // remembered; a list holding both leaves the list as is and adds the key to Both; a list
        // without WH_AOS is not touched.
        void Tag<TKey>(TKey key, Il2CppSystem.Collections.Generic.List<SiloType> silos)
        {
            if (silos == null || !silos.Contains(other))
                return;
            if (silos.Contains(siloType))
                Both.Add(key.ToString());
            else
            {
                // Undone in Postfix.
                silos.Add(siloType);
                tagged.Add(silos);
            }
        }
    }

    static void Postfix(SiloType siloType, List<Il2CppSystem.Collections.Generic.List<SiloType>> __state)
    {
        // Removes the one siloType entry Prefix added to each remembered list, which brings the
        // list back to what it was.
        foreach (var silos in __state)
            silos.Remove(siloType);
    }
}

/// SiloManager.InitSilo sets up the live options for the chosen universe. Postfix
/// adds everything unlocked in the other universe's slot to the current one.
[HarmonyPatch(typeof(SiloManager), nameof(SiloManager.InitSilo))]
internal static class ShareUnlocks
{
    static void Postfix(SiloManager __instance, SiloType siloType)
    {
        try
        {
            var p = __instance._playerOptions;
            var slots = p?.MainGameConfig?.SilosSaveData;
            var mine = p?.CurrentSiloSaveData;
            if (!Mod.IsUniverse(siloType) || mine == null || slots == null
                || !slots.TryGetValue(Mod.Other(siloType), out var theirs)
                || theirs == null)
                return;

            // Counts the entries newly added across the six lists; for example, two new characters
            // and one new stage give 3.
            var gained = Union(mine.UnlockedCharacters, theirs.UnlockedCharacters)
                       + Union(mine.BoughtCharacters, theirs.BoughtCharacters)
                       + Union(mine.UnlockedStages, theirs.UnlockedStages)
                       + Union(mine.UnlockedHypers, theirs.UnlockedHypers)
                       + Union(mine.UnlockedWeapons, theirs.UnlockedWeapons)
                       + Union(mine.UnlockedItems, theirs.UnlockedItems);
            // Only reapply when something was actually added.
            if (gained > 0)
                p.ApplyUnlocksToData();
        }
        catch (Exception e) { Mod.Error(e); }
    }

    /// <summary>
    /// Each element of from that is missing in into is appended in order. Because Contains sees
    /// earlier additions, a value repeated in from is added and counted once. A null list on either
    /// side adds nothing.
    /// </summary>
    static int Union<T>(Il2CppSystem.Collections.Generic.List<T> into, Il2CppSystem.Collections.Generic.List<T> from)
    {
        int added = 0;
        if (into == null || from == null)
            return 0;
        foreach (var v in from)
        {
            if (!into.Contains(v))
            {
                into.Add(v);
                added++;
            }
        }
        return added;
    }
}

/// The save text goes out through SaveSerializer.Serialize and comes back through
/// SaveParser.ParsePod: the other universe's data is stripped on the way out and
/// merged back on the way in.
[HarmonyPatch(typeof(SaveSerializer), nameof(SaveSerializer.Serialize))]
internal static class StripSave
{
    static void Postfix(ref string __result)
    {
        // __result is only replaced on success, so after an exception the unstripped text is
        // saved.
        try { __result = Kept.Strip(__result); }
        catch (Exception e) { Mod.Error(e); }
    }
}

[HarmonyPatch(typeof(SaveParser), nameof(SaveParser.ParsePod))]
internal static class RestoreSave
{
    static void Prefix(ref string data)
    {
        // Runs before parsing so the set-aside entries are back in the text the game reads; after
        // an exception data is left as it was read.
        try { data = SaveFilter.Merge(data, Kept.Entries); }
        catch (Exception e) { Mod.Error(e); }
    }
}

[HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.DeleteSave))]
internal static class DeleteSave
{
    /// <summary>
    /// Clearing here keeps entries set aside for the deleted save from being merged into a new one.
    /// </summary>
    static void Postfix() => Kept.Clear();
}
