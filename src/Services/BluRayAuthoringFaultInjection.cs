/*
 * Lets tests make chosen Blu-ray authoring steps fail. Hit throws an IOException when its point is
 * in the configured set. The None instance has no points and all flags off, so its Hit calls do
 * nothing. The three flags only report what the test asked for, so code outside this class must
 * read them.
 */
using System.IO;

namespace FreeVideoConverter.Services;

/// <summary>Test hooks for publication, rollback, stale-recovery and cleanup failures.</summary>
internal sealed class BluRayAuthoringFaultInjection
{
    private readonly IReadOnlySet<BluRayFaultPoint>? _throwAt;
    public static BluRayAuthoringFaultInjection None { get; } = new();

    public BluRayAuthoringFaultInjection(
        IReadOnlySet<BluRayFaultPoint>? throwAt = null,
        bool failFolderRollback = false,
        bool failIsoRollback = false,
        bool failTransactionCleanup = false)
    {
        _throwAt = throwAt;
        FailFolderRollback = failFolderRollback;
        FailIsoRollback = failIsoRollback;
        FailTransactionCleanup = failTransactionCleanup;
    }

    public bool FailFolderRollback { get; }
    public bool FailIsoRollback { get; }
    public bool FailTransactionCleanup { get; }
    public void Hit(BluRayFaultPoint point)
    {
        // A null set never matches, so no point throws.
        if (_throwAt?.Contains(point) == true)
            throw new IOException($"Injected Blu-ray reliability failure at {point}.");
    }
}

/// <summary>
/// The steps of Blu-ray authoring where a test can make the publication fail.
/// </summary>
internal enum BluRayFaultPoint
{
    BeforeFolderPublish,
    AfterFolderPublish,
    BeforeIsoPublish,
    AfterIsoPublish,
    StaleRecovery,
    TransactionCleanup
}
