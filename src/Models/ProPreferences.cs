using System;

namespace FreeVideoConverter.Models
{
    /// <summary>
    /// Pro-mode–only settings.
    /// </summary>
    public sealed record ProPreferences
    {
        /// <summary>
        /// Gets a value indicating whether low volume should be detected.
        /// </summary>
        public bool DetectLowVolume { get; init; } = true;

        /// <summary>
        /// Gets a value indicating whether the application can detect connected devices.
        /// </summary>
        /// <remarks>Set this property to configure device detection behavior. This property is typically
        /// used to toggle device discovery features on or off.</remarks>
        public bool DetectConnectedDevices { get; init; } = true;
        /// <summary>
        /// Gets a value indicating whether application updates are checked on startup.
        /// </summary>
        public bool CheckApplicationUpdatesOnStartup { get; init; } = true;
        /// <summary>
        /// Gets or sets a value indicating whether the output folder should be opened
        /// when the operation completes successfully.
        /// </summary>
        public bool OpenOutputFolderWhenFinished { get; init; } = false;
        
        /// <summary>
        /// Plays a completion sound effect for conversion success.
        /// </summary>
        public bool PlayCompletionSound { get; init; } = false;

        /// <summary>
        /// Get when pro preferences are handling conflicting file output names.
        /// </summary>
        public ProOutputConflictPolicy ConflictPolicy { get; init; } =
            ProOutputConflictPolicy.Rename;

        /// <summary>
        /// Get when fast conversion is enabled for Pro mode global setting.
        /// </summary>
        public bool FastConversionEnabled { get; init; } = true;

        /// <summary>
        /// Get when nvidia chipset GPU accleration is enabled.
        /// </summary>
        public bool UseNvidia { get; init; } = true;
        /// <summary>
        /// Get when Intel GPU accleration is enabled.
        /// </summary>
        public bool UseIntel { get; init; } = true;

        /// <summary>
        /// Get when AMD GPU acceleration is enabled.
        /// </summary>
        public bool UseAmd { get; init; } = true;

        /// <summary>
        /// Returns a copy with an undefined conflict policy reset to <see cref="ProOutputConflictPolicy.Rename"/>.
        /// </summary>
        public ProPreferences Validate()
        {
            // An enum field can hold any integer of its underlying type, for example one cast in
            // from a stored settings value, so a value with no named member is possible here even
            // though the initializer sets Rename. Such a value falls back to Rename, the same as
            // the property default.
            if (!Enum.IsDefined(ConflictPolicy))
                return this with { ConflictPolicy = ProOutputConflictPolicy.Rename };
            // A defined policy returns this same instance rather than a copy; because the record
            // is immutable through init-only setters, sharing it cannot let a caller change the
            // original.
            return this;
        }
    }
}
