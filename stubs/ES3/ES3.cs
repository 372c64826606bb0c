// Stand-in for Easy Save 3 (ES3, shipped inside the game's assembly): a keyed-value save file; values stored as JSON, the file AES-encrypted when the settings ask.
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public partial class ES3
{
    public enum EncryptionType { None, AES }
    /// <summary>
    /// Each value is stored here as bare JSON under its key. Easy Save 3 instead wraps every value
    /// in an object holding a __type entry and a value entry, so the two file layouts differ.
    /// </summary>
    public static void Save<T>(string key, T value, ES3Settings settings) { var d = Read(settings); d[key] = JsonSerializer.SerializeToNode(value); Write(settings, d); }
    public static T Load<T>(string key, string filePath, T defaultValue, ES3Settings settings)
    {
        var d = Read(filePath == null ? settings : new ES3Settings(filePath, settings.encryptionType, settings.encryptionPassword));
        return d.TryGetPropertyValue(key, out var n) && n != null ? JsonSerializer.Deserialize<T>(n) : defaultValue;
    }
    public static bool KeyExists(string key, ES3Settings settings) => Read(settings).ContainsKey(key);
    public static void DeleteKey(string key, ES3Settings settings) { var d = Read(settings); if (d.Remove(key)) Write(settings, d); }
    public static string[] GetKeys(ES3Settings settings) => Read(settings).Select(kv => kv.Key).ToArray();
    public static bool FileExists(ES3Settings settings) => File.Exists(settings.FullPath);
    public static void DeleteFile(ES3Settings settings) { if (File.Exists(settings.FullPath)) File.Delete(settings.FullPath); }

    static JsonObject Read(ES3Settings s)
    {
        if (!File.Exists(s.FullPath)) return new JsonObject();
        byte[] b = File.ReadAllBytes(s.FullPath);
        if (s.encryptionType == EncryptionType.AES)
        {
            using var aes = Aes.Create();
            byte[] iv = b.Take(16).ToArray();
            aes.Key = Key(s.encryptionPassword, iv);
            b = aes.DecryptCbc(b.Skip(16).ToArray(), iv);
        }
        return JsonNode.Parse(b).AsObject();
    }
    static void Write(ES3Settings s, JsonObject d)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(s.FullPath));
        byte[] b = Encoding.UTF8.GetBytes(d.ToJsonString());
        if (s.encryptionType == EncryptionType.AES)
        {
            using var aes = Aes.Create();
            aes.GenerateIV();
            aes.Key = Key(s.encryptionPassword, aes.IV);
            b = aes.IV.Concat(aes.EncryptCbc(b, aes.IV)).ToArray();
        }
        File.WriteAllBytes(s.FullPath, b);
    }
    // The key comes from the password, salted with the file's IV.
    static byte[] Key(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, 100, HashAlgorithmName.SHA1, 16);
}
