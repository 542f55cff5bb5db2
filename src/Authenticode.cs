/*
 * Asks Windows through WinVerifyTrust whether a file's Authenticode signature is valid, and only
 * when the answer is 0 reads the publisher as the signing certificate's simple name. A missing
 * file, an absent wintrust.dll, a rejected signature and an empty name each end in an IOException.
 * SamePublisher builds on Publisher to require an exact, case-sensitive match with an expected
 * name.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Cage.Windows;

/// <summary>
/// The publisher of a file whose Authenticode signature Windows verifies. It fails closed: where
/// the signature cannot be verified, no publisher comes back.
/// </summary>
internal static class Authenticode
{
    /// <summary>
    /// The field order mirrors WINTRUST_FILE_INFO, and Size must hold the marshalled size so the
    /// API accepts the layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo { public int Size; public string Path; public nint Handle; public nint Subject; }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size; public nint PolicyCallbackData, SipClientData;
        public int UiChoice, RevocationChecks, UnionChoice; public nint File;
        public int StateAction; public nint StateData, UrlReference;
        public int ProviderFlags, UiContext; public nint SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static Guid verify = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public static string Publisher(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new IOException("找不到需要验证签名的文件");
        var file = new FileInfo { Size = Marshal.SizeOf<FileInfo>(), Path = path! };
        var pointer = Marshal.AllocHGlobal(file.Size);
        try
        {
            // The buffer is freshly allocated, so there is no old structure to destroy first.
            Marshal.StructureToPtr(file, pointer, false);
            // No UI, no revocation lookup, a file subject; the state is opened to verify and
            // closed again right after.
            var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = 2, UnionChoice = 1, File = pointer, StateAction = 1 };
            int result;
            try
            {
                result = WinVerifyTrust(-1, ref verify, ref data);
                // StateAction 2 closes the state the first call opened. Its return value is
                // ignored because only the verify result counts.
                data.StateAction = 2;
                WinVerifyTrust(-1, ref verify, ref data);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                throw new IOException("此系统无法验证 Windows 签名：" + System.IO.Path.GetFileName(path));
            }
            if (result != 0) throw new IOException("Windows 签名无效或缺失：" + System.IO.Path.GetFileName(path));
            // The certificate read here is the signer's. Passing false to GetNameInfo names the
            // subject, not the issuer.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return certificate.GetNameInfo(X509NameType.SimpleName, false) is { Length: > 0 } name ? name : throw new IOException("签名证书没有发布者名称");
        }
        finally
        {
            // This frees the unmanaged copy of the Path string that StructureToPtr made. Only then
            // is the block itself released.
            Marshal.DestroyStructure<FileInfo>(pointer);
            Marshal.FreeHGlobal(pointer);
        }
    }

    public static void SamePublisher(string path, string publisher)
    {
        if (Publisher(path) != publisher) throw new IOException("文件发布者不匹配：" + System.IO.Path.GetFileName(path));
    }
}
