using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Elvivia.Craft;

/// <summary>
/// Mod texts learned from the game's advanced copy, kept by mod id in a tab-separated file so a
/// later run can match rules without copying again.
/// </summary>
internal sealed class ModTextCache
{
    private readonly string path;
    private readonly Dictionary<string, string> texts = new(StringComparer.Ordinal);

    internal ModTextCache(string path)
    {
        this.path = path;
        try
        {
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                var parts = line.Split('\t');
                if (parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0) texts[parts[0]] = parts[1];
            }
        }
        catch (IOException) { }
    }

    internal string? Get(string id) => id.Length > 0 && texts.TryGetValue(id, out var text) ? text : null;

    /// <summary>
    /// Records a text and rewrites the file; a cache that cannot be written only costs a copy later.
    /// </summary>
    internal void Put(string id, string text)
    {
        text = text.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        if (id.Length == 0 || text.Length == 0 || Get(id) == text) return;
        texts[id] = text;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var lines = new List<string>();
            foreach (var pair in texts) lines.Add(pair.Key + "\t" + pair.Value);
            File.WriteAllLines(path, lines, new UTF8Encoding(false));
        }
        catch (IOException) { }
    }
}
