/*
 * Keeps one JSON object per name in its own file under Constants.UserRoot. On Windows the bytes are
 * protected with DPAPI for the current user; DPAPI exists only there, so on other systems (the
 * Linux tests) the file holds the plain JSON.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Age.Shared;

public sealed class ProtectedStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AGE.Windows.ProtectedStore");

    private static string FilePath(string name) => Path.Combine(Constants.UserRoot, name + ".bin");

    /// <summary>
    /// A missing, unreadable or non-object file gives null.
    /// </summary>
    public JsonObject? Read(string name)
    {
        try
        {
            var data = File.ReadAllBytes(FilePath(name));
            if (OperatingSystem.IsWindows()) data = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
            return JsonExtensions.Parse(Encoding.UTF8.GetString(data));
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes to a temporary file first and then replaces the old one, so a failed write never
    /// leaves a half-written store.
    /// </summary>
    public void Save(string name, JsonObject value)
    {
        Directory.CreateDirectory(Constants.UserRoot);
        var data = Encoding.UTF8.GetBytes(value.ToJsonString());
        if (OperatingSystem.IsWindows()) data = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        var temp = FilePath(name) + ".tmp";
        File.WriteAllBytes(temp, data);
        File.Move(temp, FilePath(name), true);
    }

    public void Delete(string name) => File.Delete(FilePath(name));
}
