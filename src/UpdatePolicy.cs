namespace Cage.Windows;

/// <summary>
/// The rules that keep the page on this machine and an update inside the files it owns.
/// </summary>
internal static class UpdatePolicy
{
    /// <summary>The workbench address: http on localhost with its own port, nothing else.</summary>
    public static Uri Entry(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttp && uri.Host == "localhost" && !uri.IsDefaultPort
            ? uri
            : throw new InvalidDataException("本机工作台地址无效");

    public static bool IsWorkbench(string? uri, int port)
    {
        try { return port != 0 && Entry(uri ?? "").Port == port; }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>
    /// Refuses a path that is, or lies below, a link; parts that do not exist yet are fine, since
    /// CopyTree checks its target before creating it.
    /// </summary>
    public static void PlainPath(string path)
    {
        for (var item = Path.GetFullPath(path); !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("更新路径包含链接，已拒绝：" + item);
    }

    /// <summary>
    /// A downloaded installer must lie in a folder of its own below root, because a failed update
    /// deletes that whole folder.
    /// </summary>
    public static string DownloadPath(string path, string root)
    {
        var full = Path.IsPathFullyQualified(path) ? Path.GetFullPath(path) : "";
        if (full.Length == 0 || !(Path.GetDirectoryName(full) ?? "").StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("安装包不在更新目录内");
        PlainPath(full);
        return full;
    }

    /// <summary>
    /// Compares dotted numeric versions, ignoring build metadata after '+'. An invalid candidate is
    /// never newer; a missing or unreadable current version is older than any valid one.
    /// </summary>
    public static bool IsNewer(string version, string current)
    {
        var candidate = Numbers(version);
        if (candidate is null) return false;
        if (Numbers(current) is not { } installed) return true;
        for (var i = 0; i < Math.Max(candidate.Length, installed.Length); i++)
        {
            var (left, right) = (i < candidate.Length ? candidate[i] : 0, i < installed.Length ? installed[i] : 0);
            if (left != right) return left > right;
        }
        return false;
    }

    private static long[]? Numbers(string version)
    {
        var parts = version.Split('+')[0].Split('.');
        return parts.All(part => part.Length is > 0 and <= 9 && part.All(char.IsAsciiDigit)) ? [.. parts.Select(long.Parse)] : null;
    }
}
