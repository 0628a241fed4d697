using System.IO;

namespace FreeVideoConverter.Services;

/// <summary>
/// Where the program keeps its own files: settings, logs, caches and assets, all under one folder
/// in the user's application data. Nothing is created here; callers create what they write.
/// </summary>
public static class AppDataPaths
{
    public const string ProductFolder = "FreeVideoConverter";

    public static string UnderProduct(params string[] parts)
        => Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductFolder, .. parts]);
}
