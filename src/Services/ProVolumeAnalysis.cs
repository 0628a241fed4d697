using System.Text.Json;

namespace FreeVideoConverter.Services;

/// <summary>
/// The gain is clamped to [-60, 30]. A peak of -7 dB gives +6, a peak of +5 gives -6, and -100
/// gives 99, which is limited to 30.
/// </summary>
public sealed record ProVolumeAnalysis(double MaxVolumeDb, double MeanVolumeDb, bool IsLowVolume, bool IsSilent)
{
    public string SourceKey { get; init; } = "";

    // Gain in dB that brings the peak to -1 dB; zero for silent input.
    public double SuggestedPeakGainDb =>
        IsSilent ? 0 : Math.Clamp((-1.0) - MaxVolumeDb, -60, 30);
}
