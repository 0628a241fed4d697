namespace FreeVideoConverter.Services;

/// <summary>
/// The translation tables that LocalizationService merges at start-up. A language catalogue holds
/// "English|||Translation" lines, a feature row "language|||English|||Translation", a compact row
/// the English text and the nine translations in LocalizationService's language order, separated
/// by "|||". Empty tables leave every text in English.
/// </summary>
public sealed partial class LocalizationService
{
    private readonly Dictionary<string, Dictionary<string, string>> _translations;
    private readonly HashSet<string> _knownEnglishTexts;

    private const string ZhCn = "";
    private const string ZhTw = "";
    private const string Es = "";
    private const string PtBr = "";
    private const string De = "";
    private const string Fr = "";
    private const string Ja = "";
    private const string Ko = "";
    private const string Ru = "";

    private const string CropRows = "";
    private const string CropAspectRows = "";
    private const string ReliabilityRows = "";
    private const string AttributionRows = "";
    private const string ProjectSafetyRows = "";
    private const string AccessibilityRows = "";

    private const string TrackRows = "";
    private const string ProductivityRows = "";
    private const string SecondRemediationRows = "";
    private const string ThirdRemediationRows = "";
    private const string SubtitleMediaRows = "";
}

/// <summary>
/// Texts shared by the video features; each Merge writes its rows into the catalogues.
/// </summary>
internal static class SharedVideoTranslations
{
    public static void Merge(Dictionary<string, Dictionary<string, string>> translations) { }
}

internal static class EncodingTranslations
{
    public static void Merge(Dictionary<string, Dictionary<string, string>> translations) { }
}

internal static class OnlineFeatureTranslations
{
    public static void Merge(Dictionary<string, Dictionary<string, string>> translations) { }
}

/// <summary>
/// One interface language: its code, its name in that language and the culture used for formats.
/// The language picker lists the records themselves, so each shows its own name.
/// </summary>
public sealed record LanguageOption(string Code, string NativeName, string CultureName)
{
    public override string ToString() => NativeName;
}
