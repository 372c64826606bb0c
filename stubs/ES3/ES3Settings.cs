// Stand-in for Easy Save 3's ES3Settings: which file, and whether and with which password it is encrypted.
using System.IO;

public partial class ES3Settings
{
    public string path = "SaveFile.es3";
    public ES3.EncryptionType encryptionType;
    public string encryptionPassword = "";
    public ES3Settings(string path, ES3.EncryptionType encryptionType, string encryptionPassword, ES3Settings baseSettings = null)
    {
        this.path = path ?? baseSettings?.path ?? this.path;
        this.encryptionType = encryptionType;
        this.encryptionPassword = encryptionPassword;
    }
    // Relative paths are under Application.persistentDataPath, as in the game.
    internal string FullPath => Path.IsPathRooted(path) ? path : Path.Combine(UnityEngine.Application.persistentDataPath, path);
}
