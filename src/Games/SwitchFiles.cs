using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace HubDesktop.Games;

/// <summary>
/// Helpers for dumped Switch files and Eden's saves. They recognise title ids, park DLC that is
/// switched off and check the emulator's setup. They also find a game's save folder and pack and
/// unpack saves.
/// </summary>
internal static class SwitchFiles
{
    /// <summary>
    /// Saves sit under this all-zero profile folder. Each user's saves are in a 32-hex-digit folder
    /// beneath it.
    /// </summary>
    private static readonly string Profiles = Path.Combine("user", "save", "0000000000000000");

    // A title id in brackets or parentheses in a file name.
    private static readonly Regex IdTag = new(@"[\[\(](0[14][0-9A-Fa-f]{14})[\]\)]",
        RegexOptions.Compiled);

    private static readonly string[] Extensions = { ".nsp", ".xci", ".nsz", ".xcz" };

    /// <summary>
    /// Only folders named by exactly 32 hex digits count as user profiles. Anything else beside
    /// them is ignored.
    /// </summary>
    private static readonly Regex ProfileDir =
        new("^[0-9A-Fa-f]{32}$", RegexOptions.Compiled);

    /// <summary>The title id a file is tagged with in its name, or null when it isn't tagged.</summary>
    public static string? TitleId(string name)
    {
        Match? m = IdTag.Match(name);
        // The id comes back in upper case, so later lookups match however the file name was
        // written.
        return m?.Success == true ? m.Groups[1].Value.ToUpperInvariant() : null;
    }

    /// <summary>"base", "dlc" or "update", by how Switch title ids work: the low bits say which.</summary>
    public static string KindOf(string id) =>
        id.EndsWith("000", StringComparison.Ordinal) ? "base" : id.EndsWith("800", StringComparison.Ordinal) ? "update" : "dlc";

    /// <summary>
    /// What identifies a DLC file for switching it on and off: its title id, or its name without
    /// the extension when it isn't tagged.
    /// </summary>
    public static string DlcKey(string path) =>
        TitleId(Path.GetFileName(path)) ?? Path.GetFileNameWithoutExtension(path);

    /// <summary>
    /// Moves the game's DLC files whose key is in <paramref name="off"/> into an "off" folder
    /// beside them, and brings back any parked there that are no longer switched off.
    /// </summary>
    public static void ApplyDlc(string gameDir, ISet<string> off)
    {
        string parked = Path.Combine(gameDir, "off");
        foreach (string file in Directory.GetFiles(gameDir)
            .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())))
        {
            string? id = TitleId(Path.GetFileName(file));
            // Untagged files and tagged base games or updates are never parked. Only tagged DLC
            // that is in the off set moves.
            if (id == null || KindOf(id) != "dlc" || !off.Contains(DlcKey(file))) continue;
            Directory.CreateDirectory(parked);
            // Overwrites a file of the same name already parked, so switching off twice doesn't
            // fail.
            File.Move(file, Path.Combine(parked, Path.GetFileName(file)), true);
        }
        // With nothing ever parked there is nothing to bring back. The folder is not created just
        // to be scanned.
        if (!Directory.Exists(parked)) return;
        // Parked files are matched by the same key as above, so a file goes back as soon as its
        // key leaves the set.
        foreach (string file in Directory.GetFiles(parked).Where(f => !off.Contains(DlcKey(f))))
            File.Move(file, Path.Combine(gameDir, Path.GetFileName(file)), true);
    }

    /// <summary>
    /// What is still missing before Eden can run a game - keys and firmware - or null when
    /// nothing is.
    /// </summary>
    public static string? Missing()
    {
        bool keys = File.Exists(Path.Combine(EdenDir, "keys", "prod.keys"));
        string registered = Path.Combine(EdenDir, "nand", "system", "Contents", "registered");
        // An empty registered folder counts as no firmware, the same as a missing one.
        bool firmware = Directory.Exists(registered) && Directory.EnumerateFileSystemEntries(registered).Any();
        return keys switch
        {
            true when firmware => null,
            true => "your Switch's firmware",
            false when firmware => "your Switch's keys",
            false => "your Switch's keys and firmware",
        };
    }

    /// <summary>
    /// Whether the x64 Visual C++ runtime is installed, which Lichii needs in order to start.
    /// </summary>
    public static bool HasVcRuntime()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
            // The value has to be a DWORD equal to 1. A missing key, another type or any exception
            // reads as not installed.
            return key?.GetValue("Installed") is int installed && installed == 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Eden's save folder for a title. When profiles already hold the game's folder, the most
    /// recently written one is used. Otherwise it falls back, in order, to:
    /// - the profile holding the most saves;
    /// - the profile with the most saves under Eden's own nand folder;
    /// - the user read from Eden's profile list.
    /// </summary>
    public static string? SaveDir(string saveRoot, string titleId)
    {
        string profiles = Path.Combine(saveRoot, Profiles);
        var dirs = Directory.Exists(profiles)
            ? Directory.GetDirectories(profiles).Where(d => ProfileDir.IsMatch(Path.GetFileName(d))).ToList()
            : new List<string>();
        // Of the profiles that already hold this title, the one written most recently wins.
        string? mine = dirs.Select(d => Path.Combine(d, titleId))
            .Where(Directory.Exists).OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault();
        if (mine != null) return mine;
        // A profile with no title folder for this game gets a path that may not exist yet. The
        // caller creates it.
        string? largest = dirs.OrderByDescending(d => Directory.GetDirectories(d).Length).FirstOrDefault();
        if (largest != null) return Path.Combine(largest, titleId);
        string nand = Path.Combine(EdenDir, "nand", Profiles);
        if (Directory.Exists(nand))
        {
            string? userLargest = Directory.GetDirectories(nand)
                .Where(d => ProfileDir.IsMatch(Path.GetFileName(d)))
                .OrderByDescending(d => Directory.GetDirectories(d).Length)
                .FirstOrDefault();
            // The profile is chosen under Eden's nand, but the path is built under saveRoot using
            // that profile's folder name.
            if (userLargest != null) return Path.Combine(profiles, Path.GetFileName(userLargest), titleId);
        }
        string? who = ProfileFromList();
        // Null only when no profile could be found anywhere.
        return who == null ? null : Path.Combine(profiles, who, titleId);
    }

    /// <summary>Eden's data folder under the user's application data.</summary>
    public static string EdenDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "eden");

    /// <summary>
    /// The user recorded in Eden's profiles.dat, written as a profile folder's name. The name is
    /// 32 hex digits, built from the two 64-bit halves at offsets 16 and 24, with the second
    /// written first. Returns null when the file is missing, too short or holds no user.
    /// </summary>
    private static string? ProfileFromList()
    {
        try
        {
            var b = File.ReadAllBytes(Path.Combine(EdenDir, "nand", "system", "save", "8000000000000010", "su", "avators", "profiles.dat"));
            if (b.Length < 32) return null;
            // The two halves are read in the machine's byte order, which is little-endian on
            // Windows.
            ulong hi = BitConverter.ToUInt64(b, 16), lo = BitConverter.ToUInt64(b, 24);
            // Both halves zero means no user was recorded.
            return (hi == 0 && lo == 0) ? null : $"{lo:X16}{hi:X16}";
        }
        catch { return null; }
    }

    /// <summary>Every file under a directory, or none when it doesn't exist.</summary>
    public static List<string> Files(string? dir) =>
        dir != null && Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).ToList() : new();

    /// <summary>
    /// Entries are sorted case-insensitively and stored with forward slashes. The same files give
    /// the same entry order whatever the disk listing order.
    /// </summary>
    public static byte[] Zip(string dir, List<string> files)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (string file in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                zip.CreateEntryFromFile(file, Path.GetRelativePath(dir, file).Replace('\\', '/'), CompressionLevel.Optimal);
        // ToArray is read only after the archive is disposed, because the central directory is
        // written when it closes. leaveOpen keeps the stream readable.
        return ms.ToArray();
    }

    /// <summary>
    /// Replaces a directory's contents with what's in an archive, and stamps each file with the
    /// given time. Returns how many entries were taken.
    ///
    /// Some entries are skipped:
    /// - entries with "..", 64 MB or larger, or past the 4096th;
    /// - anything that would land outside the directory.
    ///
    /// When the archive has entries but none of them is taken, it returns -1 and deletes nothing.
    /// </summary>
    public static int Unzip(string dir, byte[] zipBytes, DateTime stamp)
    {
        string root = Path.GetFullPath(dir);
        using var zip = new ZipArchive(new MemoryStream(zipBytes));
        // Directory entries have an empty Name and are skipped. Folders are made from the file
        // paths instead.
        var entries = zip.Entries.Where(e => e.Name.Length > 0 && !e.FullName.Contains("..") && e.Length < 64 * 1024 * 1024)
            .Take(4096).ToList();
        // The check runs before anything is deleted, so an archive made only of rejected entries
        // leaves the existing save untouched. An empty archive still clears the folder and returns
        // 0.
        if (entries.Count == 0 && zip.Entries.Count > 0) return -1;
        foreach (string old in Files(dir)) File.Delete(old);
        foreach (ZipArchiveEntry entry in entries)
        {
            string target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            // The separator is added so a sibling such as "save2" can't pass as being inside
            // "save".
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, true);
            File.SetLastWriteTimeUtc(target, stamp);
        }
        return entries.Count;
    }

}
