// A mod is a zip (or the raw codes file) from the server; when it's switched
// on we unpack it and put it where Dolphin looks: the textures go under
// Load/Textures, and the codes - Gecko and Action Replay - go into the hub's
// HubCodes folder as a codes.ini, and are switched on in a GameSettings file
// for the run.
//
// Each mod is a little folder named <gameId>/<name>/, holding the files and a
// marker that keeps it our folder and which mod it is (and whether it's
// textures or codes) - that, and not the file list, is how we tell ours from
// anything else. A mod switched off is moved to mods-off, and a mod that's gone
// from the server is removed.
//
// GameSettings/<gameId>.ini is written only when it's ours (or not there), so
// Dolphin's own settings for a game are never touched. It's made again whole
// from scratch on every start, listing every code of every mod that is on, all
// of them enabled; with no codes on it's deleted.

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace HubDesktop.Games
{
    internal static class DolphinMods
    {
        private const string Marker = ".hubmod";
        private const string Ours = "; Written by AC-Server Hub from the mods switched on for this game - it's made again at every start.";

        public sealed record Mod(string Id, string Name);

        private sealed record Folder(string Path, string Id, string Kind);

        private static string OnDir(string userDir, string kind) =>
            kind == "codes" ? Path.Combine(userDir, "HubCodes") : Path.Combine(userDir, "Load", "Textures");

        private static string OffDir(string userDir) => Path.Combine(userDir, "mods-off");

        // Every mod folder of ours for this game, on or off.
        private static List<Folder> Folders(string userDir, string gameId)
        {
            var found = new List<Folder>();
            foreach (var root in new[] { OnDir(userDir, "textures"), OnDir(userDir, "codes"), OffDir(userDir) })
            {
                var dir = Path.Combine(root, gameId);
                if (!Directory.Exists(dir)) continue;
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    var marker = Path.Combine(sub, Marker);
                    if (!File.Exists(marker)) continue;
                    // Line one is the mod id; a second line of "codes" marks a code mod, anything
                    // else is treated as textures.
                    var lines = File.ReadAllLines(marker);
                    if (lines.Length == 0) continue;
                    var id = lines[0].Trim();
                    if (id.Length > 0)
                        found.Add(new Folder(sub, id, lines.Length > 1 && lines[1].Trim() == "codes" ? "codes" : "textures"));
                }
            }
            return found;
        }

        private static string FolderName(Mod mod, IEnumerable<Mod> all)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var name = string.Concat(mod.Name.Select(c => invalid.Contains(c) ? '_' : c)).Trim().TrimEnd('.');
            if (name.Length > 60) name = name.Substring(0, 60).Trim();
            if (name.Length == 0) name = "Mod";
            // A suffix is added only when another mod comes to this folder name too, ignoring case,
            // so two mods named alike get distinct folders, e.g. "Retex (a1b2c3)".
            if (all.Count(m => string.Equals(FolderName(m, []), name, StringComparison.OrdinalIgnoreCase)) <= 1)
                return name;
            return name + " (" + mod.Id.Substring(0, Math.Min(6, mod.Id.Length)) + ")";
        }

        // Moves every folder of ours to where it belongs, removes those whose mod
        // is gone from the server, and returns the mods switched on that still
        // need installing.
        public static List<Mod> Arrange(string userDir, string gameId, IReadOnlyList<Mod> all, ISet<string> on)
        {
            var folders = Folders(userDir, gameId);
            foreach (var folder in folders)
            {
                var mod = all.FirstOrDefault(m => m.Id == folder.Id);
                try
                {
                    if (mod == null)
                    {
                        Directory.Delete(folder.Path, true);
                        Log.Info("games: mod " + folder.Id + " is gone from the server - removed");
                        continue;
                    }
                    // The target folder name is worked out again from the current mod list, so a
                    // mod renamed on the server is moved into its new folder name here.
                    var target = Path.Combine(on.Contains(folder.Id) ? OnDir(userDir, folder.Kind) : OffDir(userDir), gameId, FolderName(mod, all));
                    // A folder already in place is left alone; the comparison ignores case because
                    // Windows paths do.
                    if (string.Equals(Path.GetFullPath(folder.Path), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                        continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Whatever already sits at the target is replaced, since Directory.Move fails
                    // when the destination exists.
                    if (Directory.Exists(target)) Directory.Delete(target, true);
                    Directory.Move(folder.Path, target);
                }
                catch (Exception ex)
                {
                    Log.Error("arranging mod " + folder.Id, ex);
                }
            }

            // Every mod with a marker folder counts as present, even one whose move failed above,
            // so it isn't unpacked again in this pass.
            var here = folders.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
            return all.Where(m => on.Contains(m.Id) && !here.Contains(m.Id)).ToList();
        }

        private static bool Texture(string name) =>
            name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".dds", StringComparison.OrdinalIgnoreCase);

        private static bool HasCodes(string text) =>
            text.Contains("[Gecko]", StringComparison.OrdinalIgnoreCase) || text.Contains("[ActionReplay]", StringComparison.OrdinalIgnoreCase);

        public static void Install(string file, string userDir, string gameId, Mod mod, IReadOnlyList<Mod> all)
        {
            // Unpacking goes to a temporary folder next to the mods, and only the finished folder
            // is moved into place, so a failed unpack never leaves a half mod where Dolphin looks.
            var temp = Path.Combine(userDir, ".unpacking-" + mod.Id);
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            Directory.CreateDirectory(temp);
            try
            {
                string kind;
                if (IsZip(file))
                {
                    using var zip = ZipFile.OpenRead(file);
                    // Directory entries have an empty Name and are dropped here, as are entries
                    // whose path holds "..".
                    var entries = zip.Entries.Where(e => e.Name.Length > 0 && !e.FullName.Contains("..")).ToList();
                    var textures = entries.Where(e => Texture(e.Name)).ToList();
                    // Any texture at all makes this a texture mod; other files in the zip are then
                    // ignored.
                    if (textures.Count > 0)
                    {
                        kind = "textures";
                        // A zip holding one top folder is unpacked without it.
                        var tops = textures.Select(e => e.FullName.Replace('\\', '/'))
                            .Select(n => n.Contains('/') ? n.Substring(0, n.IndexOf('/')) : "")
                            .Distinct()
                            .ToList();
                        // When every texture sits under the same single top folder, that folder
                        // plus its slash is cut from each path; textures at the zip root give an
                        // empty top and nothing is cut.
                        var skip = tops.Count == 1 && tops[0].Length > 0 ? tops[0].Length + 1 : 0;
                        var root = Path.GetFullPath(temp) + Path.DirectorySeparatorChar;
                        foreach (var entry in textures)
                        {
                            // The full path is rebuilt and checked against the unpack folder, so
                            // an entry whose name climbs out of it is skipped rather than written
                            // elsewhere.
                            var target = Path.GetFullPath(Path.Combine(temp, entry.FullName.Replace('\\', '/').Substring(skip)));
                            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                            entry.ExtractToFile(target, true);
                        }
                    }
                    else
                    {
                        kind = "codes";
                        var codes = new StringBuilder();
                        // Only .ini and .txt entries under 1 MiB are read, and only those with a
                        // Gecko or Action Replay section are kept, joined one after another.
                        foreach (var entry in entries.Where(e => e.Length < 1048576L
                                     && (e.Name.EndsWith(".ini", StringComparison.OrdinalIgnoreCase) || e.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))))
                        {
                            using var reader = new StreamReader(entry.Open());
                            var text = reader.ReadToEnd();
                            if (HasCodes(text)) codes.Append(text).Append('\n');
                        }
                        if (codes.Length == 0)
                            throw new InvalidDataException("The mod \"" + mod.Name + "\" has no textures and no Gecko or Action Replay codes.");
                        File.WriteAllText(Path.Combine(temp, "codes.ini"), codes.ToString());
                    }
                }
                else
                {
                    // A file that isn't a zip is taken as a codes file only if it is at most 1 MiB
                    // and holds a codes section.
                    string? text = new FileInfo(file).Length <= 1048576L ? File.ReadAllText(file) : null;
                    if (text == null || !HasCodes(text))
                        throw new InvalidDataException("The mod \"" + mod.Name + "\" isn't a zip or a codes file.");
                    kind = "codes";
                    File.WriteAllText(Path.Combine(temp, "codes.ini"), text);
                }

                // The marker is written last, just before the move, so a folder reached by Folders
                // always holds a finished mod: line one the id, line two the kind.
                File.WriteAllLines(Path.Combine(temp, Marker), new[] { mod.Id, kind });
                var dest = Path.Combine(OnDir(userDir, kind), gameId, FolderName(mod, all));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (Directory.Exists(dest)) Directory.Delete(dest, true);
                Directory.Move(temp, dest);
            }
            finally
            {
                // After a good move the temporary folder no longer exists; this only clears what a
                // failure left behind, and a failed delete is ignored so the first error still
                // comes through.
                if (Directory.Exists(temp))
                {
                    try { Directory.Delete(temp, true); } catch { }
                }
            }
        }

        /// <summary>
        /// Only the zip local-header signature is checked; a shorter file is never a zip.
        /// </summary>
        private static bool IsZip(string path)
        {
            using var stream = File.OpenRead(path);
            Span<byte> head = stackalloc byte[4];
            return stream.Read(head) == 4 && head[0] == 0x50 && head[1] == 0x4B && head[2] == 3 && head[3] == 4;
        }

        // Whether any texture mod and any code mod is switched on for the game.
        public static (bool, bool) On(string userDir, string gameId) =>
            (HasMods(Path.Combine(OnDir(userDir, "textures"), gameId)), HasMods(Path.Combine(OnDir(userDir, "codes"), gameId)));

        public static void WriteGameSettings(string userDir, string gameId)
        {
            var path = Path.Combine(userDir, "GameSettings", gameId + ".ini");
            // An existing file is rewritten only when its first line is the Hub's own header.
            if (File.Exists(path) && File.ReadLines(path).FirstOrDefault() != Ours)
            {
                Log.Info("games: " + gameId + ".ini in GameSettings isn't the Hub's - code mods left out");
                return;
            }

            var sections = new Dictionary<string, List<string>>
            {
                ["Gecko"] = new List<string>(),
                ["ActionReplay"] = new List<string>(),
            };
            var dir = Path.Combine(OnDir(userDir, "codes"), gameId);
            if (Directory.Exists(dir))
            {
                // Mod folders are read in name order so the file comes out the same each time for
                // the same mods.
                foreach (var modDir in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    var codes = Path.Combine(modDir, "codes.ini");
                    if (!File.Exists(codes)) continue;
                    List<string>? section = null;
                    foreach (var raw in File.ReadAllLines(codes))
                    {
                        var line = raw.Trim();
                        if (line.StartsWith('[') && line.EndsWith(']'))
                        {
                            // Only Gecko and ActionReplay sections are copied, matched ignoring
                            // case; lines under any other header are skipped until the next known
                            // one.
                            var key = sections.Keys.FirstOrDefault(k => k.Equals(line.Substring(1, line.Length - 2), StringComparison.OrdinalIgnoreCase));
                            section = key != null ? sections[key] : null;
                        }
                        else if (section != null && line.Length > 0)
                        {
                            section.Add(line);
                        }
                    }
                }
            }

            // With no code lines at all the file is removed, so no empty Hub settings file is left
            // for Dolphin.
            if (sections.Values.All(s => s.Count == 0))
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }

            var text = new StringBuilder(Ours).Append('\n');
            // Each section is written whole, followed by its _Enabled list naming every code that
            // starts with "$", so all codes are switched on.
            foreach (var (name, lines) in sections)
            {
                if (lines.Count == 0) continue;
                text.Append('[').Append(name).Append("]\n");
                foreach (var line in lines) text.Append(line).Append('\n');
                text.Append('[').Append(name).Append("_Enabled]\n");
                foreach (var line in lines.Where(l => l.StartsWith('$')))
                {
                    // "$Name [Author]" is enabled as "$Name".
                    var title = line.Substring(1).Trim();
                    if (title.EndsWith(']'))
                    {
                        var at = title.LastIndexOf(" [", StringComparison.Ordinal);
                        // Only a trailing " [..]" after some name is cut: "$Speed [Bob]" becomes
                        // "$Speed", while "$[x]" keeps its text since the bracket starts at 0.
                        if (at > 0) title = title.Substring(0, at).Trim();
                    }
                    text.Append('$').Append(title).Append('\n');
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text.ToString());
        }

        /// <summary>
        /// Counts only folders with a marker, so folders placed by hand don't count as mods.
        /// </summary>
        internal static bool HasMods(string dir) =>
            Directory.Exists(dir) && Directory.GetDirectories(dir).Any(d => File.Exists(Path.Combine(d, Marker)));
    }
}
