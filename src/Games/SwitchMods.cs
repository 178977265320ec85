using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace HubDesktop.Games;

/// <summary>
/// Installs a game's mods from the server into Eden's load folder and keeps them arranged.
/// Switched-on mods go under "load" and switched-off ones under "mods-off". Each folder carries
/// a marker naming the mod id and the archive part it came from.
/// </summary>
internal static class SwitchMods
{
    private const string Marker = ".hubmod";

    public static string LoadDir(string userDir) => Path.Combine(userDir, "load");

    /// <summary>Where a switched-off mod's folders are kept, outside what the game loads.</summary>
    private static string OffDir(string userDir) => Path.Combine(userDir, "mods-off");

    /// <summary>
    /// The marked mod folders for this title, under both "load" and "mods-off". A marker's first
    /// line is the mod id. Its optional second line is the archive folder the content came from.
    /// </summary>
    private static List<Folder> Folders(string userDir, string titleId)
    {
        var found = new List<Folder>();
        foreach (string root in new[] { LoadDir(userDir), OffDir(userDir) })
        {
            string inTitle = Path.Combine(root, titleId);
            if (!Directory.Exists(inTitle)) continue;
            foreach (string folder in Directory.GetDirectories(inTitle))
            {
                string marker = Path.Combine(folder, Marker);
                if (!File.Exists(marker)) continue;
                string[] lines = File.ReadAllLines(marker);
                if (lines.Length == 0) continue;
                string? id = lines[0].Trim();
                if (id == null || id.Length == 0) continue;
                found.Add(new Folder(folder, id, lines.Length > 1 ? lines[1].Trim() : ""));
            }
        }
        return found;
    }

    // A name made safe for a folder: invalid characters replaced, trailing dots dropped, cut to
    // max, and "Mod" when nothing is left.
    private static string Safe(string s, int max)
    {
        string kept = new(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        // Trailing dots and spaces are dropped because Windows removes them from folder names,
        // which would make the wanted path differ from the real one.
        string trimmed = kept.Trim().TrimEnd('.'); // Windows quietly drops a trailing dot
        // Trimming again after the cut keeps a space from ending the name.
        if (trimmed.Length > max) trimmed = trimmed[..max].Trim();
        return trimmed.Length == 0 ? "Mod" : trimmed;
    }

    /// <summary>
    /// The folder name for a mod's content. It is the mod's name, followed by the start of its id
    /// when another mod has the same name. When the content came from a folder in the archive,
    /// that folder's name is added too.
    /// </summary>
    private static string FolderName(Mod mod, IEnumerable<Mod> all, string sub)
    {
        string label = Safe(mod.Name, 60);
        // The duplicate test compares the names as folder names and ignores case. "Foo" and "foo."
        // share a name and both get an id suffix, e.g. "Foo (a1b2c3)".
        if (all.Count(m => string.Equals(Safe(m.Name, 60), label, StringComparison.OrdinalIgnoreCase)) > 1)
            label += " (" + mod.Id.Substring(0, Math.Min(6, mod.Id.Length)) + ")";
        return sub.Length == 0 ? label : label + " - " + Safe(sub, 60);
    }

    /// <summary>
    /// Moves each marked folder of this title to where it belongs: "load" when the mod is
    /// switched on, "mods-off" otherwise. Folders of mods no longer on the server are removed.
    /// A failure on one folder doesn't stop the rest. Returns the switched-on mods that have no
    /// folder yet.
    /// </summary>
    public static List<Mod> Arrange(string userDir, string titleId, IReadOnlyList<Mod> all, ISet<string> on)
    {
        List<Folder> found = Folders(userDir, titleId);
        foreach (Folder folder in found)
        {
            // Ids are compared exactly, as in the marker file.
            Mod? mod = all.FirstOrDefault(m => m.Id == folder.Id);
            try
            {
                if (mod == null)
                {
                    Directory.Delete(folder.Path, true);
                    Log.Info($"games: mod {folder.Id} is gone from the server - removed");
                    continue;
                }
                string root = on.Contains(folder.Id) ? LoadDir(userDir) : OffDir(userDir);
                string wanted = Path.Combine(root, titleId, FolderName(mod, all, folder.Sub));
                // A folder already in its place is left alone. The paths are compared ignoring
                // case, as Windows does.
                if (string.Equals(Path.GetFullPath(folder.Path), Path.GetFullPath(wanted), StringComparison.OrdinalIgnoreCase)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(wanted)!);
                // Whatever already holds the wanted name is replaced by the marked folder.
                if (Directory.Exists(wanted)) Directory.Delete(wanted, true);
                Directory.Move(folder.Path, wanted);
            }
            catch (Exception ex) { Log.Error($"arranging mod {folder.Id}", ex); }
        }
        // Every marked id counts as present, including folders just deleted or ones that failed to
        // move. So a mod whose folder fails to move is not offered again for install.
        var here = found.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
        return all.Where(m => on.Contains(m.Id) && !here.Contains(m.Id)).ToList();
    }

    /// <summary>
    /// Unpacks a downloaded mod into the title's folder under "load". When the archive has exefs,
    /// romfs or cheats at its top, the whole archive becomes one folder. Otherwise, each top-level
    /// folder that holds one of those becomes a folder of its own. Each is unpacked under a
    /// working name, marked, and then moved into place.
    /// </summary>
    public static void Install(string zip, string userDir, string titleId, Mod mod, IReadOnlyList<Mod> all)
    {
        string titleDir = Path.Combine(LoadDir(userDir), titleId);
        Directory.CreateDirectory(titleDir);
        using ZipArchive archive = ZipFile.OpenRead(zip);
        List<string> names = archive.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
        // A single top-level exefs, romfs or cheats anywhere makes the whole archive one mod.
        // Subfolder splitting is then skipped.
        bool atTop = names.Any(n => IsPart(n.Split('/')[0]));
        var parts = atTop
            ? new List<(string Prefix, string ModDir)> { ("", "") }
            : names.Select(n => n.Split('/'))
                .Where(p => p.Length > 2 && IsPart(p[1]))
                .Select(p => p[0]).Distinct(StringComparer.Ordinal)
                .Select(d => (Prefix: d + "/", ModDir: d)).ToList();
        if (parts.Count == 0)
            throw new InvalidDataException($"The mod \"{mod.Name}\" has no exefs, romfs or cheats folder.");
        foreach (var (prefix, modDir) in parts)
        {
            string wanted = Path.Combine(titleDir, FolderName(mod, all, modDir));
            // Unpacking goes into a dot-prefixed working folder. A half-written mod never appears
            // under its real name, and leftovers from an earlier try are wiped first.
            string folder = Path.Combine(titleDir, ".unpacking-" + mod.Id);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            string fullFolder = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            foreach (ZipArchiveEntry e in archive.Entries)
            {
                string full = e.FullName.Replace('\\', '/');
                if (!full.StartsWith(prefix, StringComparison.Ordinal)) continue;
                string relative = full[prefix.Length..];
                if (relative.Length == 0) continue;
                string target = Path.GetFullPath(Path.Combine(folder, relative));
                // Entries that would resolve outside the working folder are skipped.
                if (!target.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase)) continue;
                if (full.EndsWith('/')) Directory.CreateDirectory(target);
                else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); e.ExtractToFile(target, true); }
            }
            // The marker is written last, so only a fully unpacked folder is ever recognised by
            // Folders. When the whole archive is one mod, the second line is empty.
            File.WriteAllLines(Path.Combine(folder, Marker), new[] { mod.Id, modDir });
            if (Directory.Exists(wanted)) Directory.Delete(wanted, true);
            // The working folder takes the final name. An older folder of that name is deleted
            // just before.
            Directory.Move(folder, wanted);
        }
    }

    /// <summary>Whether a folder name is one of the parts a mod is made of.</summary>
    internal static bool IsPart(string s) =>
        s.Equals("exefs", StringComparison.OrdinalIgnoreCase)
        || s.Equals("romfs", StringComparison.OrdinalIgnoreCase)
        || s.Equals("cheats", StringComparison.OrdinalIgnoreCase);

    public sealed record Mod(string Id, string Name, long Size);
    private sealed record Folder(string Path, string Id, string Sub);
}
