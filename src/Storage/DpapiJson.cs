using System.Security.Cryptography;
using System.Text.Json;

namespace PhrasePop.Core.Storage;

/// <summary>JSON files protected with DPAPI for the current user.</summary>
public static class DpapiJson
{
    /// <summary>Null when the file does not exist; a damaged file throws.</summary>
    public static T? Load<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        var json = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<T>(json);
    }

    /// <summary>With atomic, a temp file beside the target is written and moved over it, so a crash
    /// never leaves half a file. The folder is created when missing.</summary>
    public static void Save<T>(string path, T value, bool atomic)
    {
        var data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (!atomic)
        {
            File.WriteAllBytes(path, data);
            return;
        }
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, data);
        File.Move(temp, path, overwrite: true);
    }
}
