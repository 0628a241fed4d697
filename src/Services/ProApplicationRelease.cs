/*
 * Immutable result of an update check, used for both configured and visit-website outcomes.
 */
namespace FreeVideoConverter.Services;
public sealed record ProApplicationRelease(bool IsConfigured,bool IsUpdateAvailable,string CurrentVersion,string? LatestVersion,Uri ReleasePage,Uri? DownloadUrl,string Message,string? ReleaseNotes=null);
