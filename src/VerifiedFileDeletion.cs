// Verified deletion for the updater's rollback. installation-files.ps1 loads this file with Add-Type
// (it is an embedded resource, not part of the app) when it removes a failed upgrade: a declared file
// is deleted only while it still matches the SHA-256 in Cage.install-files.json, so a file the user
// changed is kept. C# 5 only: Windows PowerShell 5.1 compiles it with the old CodeDom compiler.
using System;
using System.IO;
using System.Security.Cryptography;

public static class CageVerifiedFileDeletion
{
    /// <summary>Deletes the file when its SHA-256 is the declared one; returns whether it did.</summary>
    public static bool Delete(string path, string sha256)
    {
        // A link could lead outside the failed folder; it is neither hashed through nor deleted.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            return false;
        string actual;
        // FileShare.None keeps any other writer out while the content is hashed.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
        using (var algorithm = SHA256.Create())
            actual = BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "");
        if (sha256 == null || sha256.Length != 64
            || !string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
            return false;
        File.Delete(path);
        return true;
    }
}
