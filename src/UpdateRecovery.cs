namespace Cage.Windows;

/// <summary>Cleanup and rollback steps of the update helper.</summary>
internal static class UpdateRecovery
{
    /// <summary>The Cage controller inside an installation folder.</summary>
    public static string BackendPath(string root) => Path.Combine(root, "cage-controller.exe");

    /// <summary>Removes a folder and all within it; it never throws, since it runs in finally blocks.</summary>
    public static void CleanupDirectory(string? path)
    {
        try { if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) Directory.Delete(path, true); }
        catch (Exception) { }
    }

    public static void CleanupAfterSuccess(string backup, string? downloadFolder, string launchResult)
    {
        CleanupDirectory(backup);
        CleanupDirectory(downloadFolder);
        try { File.Delete(launchResult); }
        catch (Exception) { }
    }

    /// <summary>
    /// Before the failed upgrade's folder is moved, the backup's own controller, whose signature
    /// the helper has just checked, stops the environment.
    /// </summary>
    public static async Task PrepareRollback(string backupPath)
    {
        var (code, result) = await Backend.Json(["prepare-update", "--json", "--stop"], default, file: BackendPath(backupPath));
        if (code != 0 || Backend.Text(result, "status") != "prepared")
            throw new IOException(Backend.Text(result, "message") is { Length: > 0 } message ? message : "原版本未能停止环境");
    }
}
