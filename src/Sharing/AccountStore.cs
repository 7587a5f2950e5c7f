/*
 * Keeps the sharing server's sign-in token in a file under the app's data folder. ShareLoginWindow
 * saves it, the share flow and the Settings window read and clear it.
 */
using System.IO;
using BravaNo.Storage;

namespace BravaNo.Sharing;

public static class AccountStore
{
    public static bool IsLoggedIn => LoadToken() is not null;

    public static void SaveToken(string token) => SafeFile.WriteAllTextAtomic(AppPaths.AccountTokenFile, token);

    /// <summary>The stored token, or null when none is stored or the file can't be read.</summary>
    public static string? LoadToken()
    {
        try
        {
            var token = File.Exists(AppPaths.AccountTokenFile) ? File.ReadAllText(AppPaths.AccountTokenFile).Trim() : "";
            return token.Length > 0 ? token : null;
        }
        catch { return null; }
    }

    public static void Clear()
    {
        try { File.Delete(AppPaths.AccountTokenFile); } catch { }
    }
}
