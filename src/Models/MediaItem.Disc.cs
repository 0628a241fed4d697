using FreeVideoConverter.Services;

namespace FreeVideoConverter.Models;

public sealed partial class MediaItem
{
    /// <summary>
    /// The disc title the item was imported from. It stays when the prepared file is released, so
    /// the title can be prepared again.
    /// </summary>
    public DiscSourceTitle? DiscSource { get; set; }
    public bool IsDisc => DiscSource is not null;
    /// <summary>
    /// The titles the prepared file holds: one while it exists, none once it is released.
    /// </summary>
    public IReadOnlyList<DiscSourceTitle> DiscTitles { get; set; } = [];
}
