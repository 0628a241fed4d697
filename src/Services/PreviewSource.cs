namespace FreeVideoConverter.Services;

/// <summary>
/// The file the editor's player opens: the source itself, or a proxy made because the player could
/// not play the source. Proxies keep the source's timestamps, so timeline seconds hold for both.
/// </summary>
public sealed record PreviewSource(string FilePath, bool IsProxy, string Description);

/// <summary>
/// A step of preview preparation. Message arrives already translated, because the editor matches it
/// against its translated known messages; Percent runs 0-100 and is ignored when IsIndeterminate.
/// </summary>
public sealed record PreviewPreparationProgress(string Message, double Percent, bool IsIndeterminate);
