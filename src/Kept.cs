using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelonLoader.Utils;

namespace NoUniverseRestrictions;

/// Other-universe save data that is stripped (SaveSerializer.Serialize), set aside per
/// save account, and put back (SaveParser.ParsePod) before a save is read.
internal static class Kept
{
    static JsonObject _entries;
    static string _path;

    /// <summary>
    /// Cached on first use, so the account is read once per session; a later change of Steam user
    /// keeps the first file.
    /// </summary>
    static string FilePath => _path ??= Path.Combine(MelonEnvironment.UserDataDirectory,
        "NoUniverseRestrictions", $"{Account()}.json");

    // The Steam account id; anything unexpected falls back to a single shared file.
    static string Account()
    {
        // Any failure, such as Steam not being ready yet, falls back to the single file
        // "local.json".
        try { return Il2CppSteamworks.SteamUser.GetSteamID().m_SteamID.ToString(); }
        catch { return "local"; }
    }

    internal static JsonObject Entries => _entries ??= Load();

    static JsonObject Load()
    {
        // A missing file or folder means nothing has been set aside yet; a corrupt file throws to
        // the caller.
        try { return (JsonObject)JsonNode.Parse(File.ReadAllText(FilePath)); }
        catch (FileNotFoundException) { return new(); }
        catch (DirectoryNotFoundException) { return new(); }
    }

    // Runs on every save; the file is only rewritten when what was stripped changed.
    internal static string Strip(string json)
    {
        var stripped = SaveFilter.Strip(json, KeepBothUniverses.Both, out var removed);
        // A save that strips nothing leaves the file and the cached entries as they were, so
        // earlier set-aside data is not wiped.
        if (removed != null && removed.Count > 0 && SaveFilter.Text(removed) != SaveFilter.Text(Entries))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Written to a temporary file and then moved over the old one, so an interrupted write
            // never leaves a half-written file.
            File.WriteAllText(FilePath + ".tmp", SaveFilter.Text(removed));
            File.Move(FilePath + ".tmp", FilePath, true);
            // Updated only after the write succeeds, so the cache always matches the file on disk.
            _entries = removed;
        }
        return stripped;
    }

    // Called when the save file itself is deleted, so nothing to put back survives.
    internal static void Clear()
    {
        _entries = new();
        // File.Delete throws when the folder is absent, as it is when nothing was ever set aside.
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }
}

/// Stripping and merging only relocate data, never change it.
internal static class SaveFilter
{
    static readonly JsonSerializerOptions Options
        = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    internal static string Text(JsonNode n) => n?.ToJsonString(Options) ?? "null";

    // Within each universe's slot, everything named with the other universe's prefix
    // is moved out, except ids that belong to both universes.
    internal static string Strip(string json, ISet<string> both, out JsonObject removed)
    {
        removed = null;
        var slots = Slots(json, out var root);
        if (slots == null || slots.Count == 0)
            return json;

        removed = new();
        foreach (var (slot, data) in slots.ToList())
        {
            // The prefixes are crossed: the 40K slot loses AOS ids and the AOS slot loses 40K ids.
            // Other slots are skipped.
            var prefix = slot == "WH_40K" ? "WS_AOS_" : slot == "WH_AOS" ? "WS_40K_" : null;
            if (prefix is not null && data is JsonObject containers)
            {
                var slotRemoved = new JsonObject();
                foreach (var (key, value) in containers.ToList())
                {
                    // The prefix test ignores case, but the "both" lookup uses the exact id
                    // string.
                    var moved = Take(value, id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                                               && !both.Contains(id));
                    if (moved != null)
                        slotRemoved[key] = moved;
                }
                if (slotRemoved.Count > 0)
                    removed[slot] = slotRemoved;
            }
        }
        // When nothing was taken the input text comes back untouched rather than being
        // re-serialized.
        return removed.Count == 0 ? json : Text(root);
    }

    internal static string Merge(string json, JsonObject removed)
    {
        if (removed == null || removed.Count == 0)
            return json;
        var slots = Slots(json, out var root);
        if (slots == null)
            return json;

        bool changed = false;
        foreach (var (slot, data) in removed)
        {
            // A slot missing from the save being read is skipped, so its set-aside data stays set
            // aside and is not added.
            if (slots[slot] is not JsonObject containers || data is not JsonObject setAside)
                continue;
            changed |= Add(containers, setAside);
        }
        return changed ? Text(root) : json;
    }

    static JsonObject Slots(string json, out JsonObject root)
    {
        // A cheap text check first, so saves with no silo section are never parsed.
        root = json != null && json.Contains("\"SilosSaveData\"")
            ? JsonNode.Parse(json) as JsonObject : null;
        return root?["SilosSaveData"] as JsonObject;
    }

    // Returns what to put aside, removed from the tree; whatever stays is kept.
    static JsonNode Take(JsonNode node, Func<string, bool> foreign)
    {
        // Inside an array each element is judged on its own; inside an object
        // a foreign key takes its whole value, otherwise the value is searched.
        if (node is JsonArray arr)
        {
            var taken = new JsonArray();
            // Walks backwards so RemoveAt does not shift indexes that are still to be checked;
            // Insert(0) keeps the taken items in their original order.
            for (int i = arr.Count - 1; i >= 0; i--)
            {
                var element = arr[i];
                if (Names(element, foreign))
                {
                    arr.RemoveAt(i);
                    taken.Insert(0, element);
                }
            }
            return taken.Count > 0 ? taken : null;
        }
        if (node is JsonObject obj)
        {
            var taken = new JsonObject();
            foreach (var (key, value) in obj.ToList())
            {
                if (foreign(key))
                {
                    obj.Remove(key);
                    // Moving the node is allowed because it was removed from obj first; a JsonNode
                    // can have only one parent.
                    taken[key] = value;
                }
                else if (Take(value, foreign) is JsonNode inner)
                    taken[key] = inner;
            }
            return taken.Count > 0 ? taken : null;
        }
        return null;
    }

    // An element is foreign if it is a foreign string, or an object with any
    // foreign string value.
    static bool Names(JsonNode e, Func<string, bool> foreign)
        => e is JsonValue v && v.TryGetValue<string>(out var id) && foreign(id)
        || e is JsonObject o && o.Any(kv => kv.Value is JsonValue value && value.TryGetValue<string>(out var text) && foreign(text));

    static bool Add(JsonObject into, JsonObject from)
    {
        bool changed = false;
        foreach (var (key, value) in from)
        {
            var existing = into[key];
            if (existing is null)
            {
                // A copy is made through its text, because "value" still belongs to the Entries
                // tree.
                into[key] = JsonNode.Parse(Text(value));
                changed = true;
                continue;
            }
            if (existing is JsonObject objTo && value is JsonObject objFrom)
                changed |= Add(objTo, objFrom);
            else if (existing is JsonArray arrTo && value is JsonArray arrFrom)
            {
                // Add-if-absent: objects by their "type", anything else by its content.
                var keys = arrTo.Select(Key).ToHashSet();
                foreach (var e in arrFrom)
                {
                    // Array items already in the save are left as they are, so merging the same
                    // data twice adds nothing.
                    if (keys.Add(Key(e)))
                    {
                        arrTo.Add(JsonNode.Parse(Text(e)));
                        changed = true;
                    }
                }
            }
        }
        return changed;
    }

    static string Key(JsonNode e)
        => e is JsonObject obj && obj["type"] is JsonValue k && k.TryGetValue<string>(out var id)
         ? id : Text(e);
}
