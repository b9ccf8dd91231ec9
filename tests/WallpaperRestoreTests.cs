/*
 * Checks restoring the backed-up Windows wallpaper with a valid backup, with no backup, and with a
 * backup naming a missing file.
 */
using System.Text.Json.Nodes;

namespace Folines.Tests;

public sealed class WallpaperRestoreTests : FolinesTest
{
    /// <summary>
    /// Resolved against the state folder that the base class empties before each test.
    /// </summary>
    private static readonly string BackupPath = Path.Combine(AppLog.StateDirectory, "previous-windows-wallpaper.json");

    [Fact]
    public void RestoreAppliesTheBackedUpWallpaper()
    {
        var own = Path.GetTempFileName();
        WriteBackup(own);

        // A successful restore returns the wallpaper path taken from the backup.
        Assert.Equal(own, StaticWallpaperRenderer.RestorePreviousWallpaper());
        Assert.Contains($"Restored previous Windows wallpaper: {own}", Log);
    }

    [Fact]
    public void RestoreWithoutBackupReturnsNull()
    {
        Assert.Null(StaticWallpaperRenderer.RestorePreviousWallpaper());
    }

    [Fact]
    public void RestoreOfAMissingWallpaperFileThrows()
    {
        WriteBackup(Path.Combine(Path.GetTempPath(), "folines-missing-wallpaper.png"));

        // A backup naming a file that does not exist makes the restore throw instead of returning.
        Assert.Throws<FileNotFoundException>(() => StaticWallpaperRenderer.RestorePreviousWallpaper());
    }

    private static void WriteBackup(string wallpaper)
    {
        Directory.CreateDirectory(AppLog.StateDirectory);
        // Writes the same "wallpaper" key that the start test reads from a real backup.
        File.WriteAllText(BackupPath, new JsonObject { ["wallpaper"] = wallpaper }.ToJsonString());
    }
}
