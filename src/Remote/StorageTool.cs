namespace HubDesktop.Remote;

/// <summary>Folders under the data directory that files are saved into.</summary>
internal static class StorageTool
{
    /// <summary>Where files sent to this PC through the Hub land.</summary>
    public const string Remote = "Hub Remote";

    /// <summary>Creates the folder before a file is written into it, since a fresh profile has none.</summary>
    public static void Ensure(string dataDir, string folder) => Directory.CreateDirectory(Path.Combine(dataDir, folder));
}
