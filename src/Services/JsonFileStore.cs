using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FreeVideoConverter.Services;

/// <summary>
/// The one way settings, custom presets, history and projects reach the disk: reads are bounded in
/// size so a stray huge file is refused before it is parsed, and writes go to a temp file beside
/// the target that is flushed and moved over it, so a crash never leaves a half-written file.
/// </summary>
internal static class JsonFileStore
{
    /// <summary>
    /// Enums are written by name so saved files stay readable and survive reordered members.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Throws InvalidDataException for a file over maxBytes or one that is not the expected JSON.
    /// </summary>
    public static T Read<T>(string path, long maxBytes)
    {
        var file = new FileInfo(path);
        if (file.Length > maxBytes)
            throw new InvalidDataException(LocalizationService.Current.Text("{0} is too large to be read.", file.Name));
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllBytes(file.FullName), Options)
                ?? throw new InvalidDataException(LocalizationService.Current.Text("{0} is empty.", file.Name));
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(LocalizationService.Current.Text("{0} is damaged and cannot be read.", file.Name), ex);
        }
    }

    public static void Write<T>(string path, T value)
    {
        var target = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(directory);
        // CreateNew on a random name in the same folder keeps the move on one volume and never
        // reuses someone else's file.
        var temp = Path.Combine(directory, "." + Path.GetFileName(target) + "-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, value, Options);
                stream.Flush(true);
            }
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
