using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Turns an edited chapter list into a gap-free timeline: in order, inside the media, each chapter
/// running to the start of the next one.
/// </summary>
public static class ChapterTimelineService
{
    /// <summary>
    /// Returns new chapter objects, because the editor clears the collection it passed in before it
    /// reads the result. Chapters left empty are dropped.
    /// </summary>
    public static IReadOnlyList<MediaChapter> MakeLinear(IEnumerable<MediaChapter> chapters, TimeSpan duration)
    {
        TimeSpan Clamp(TimeSpan time) => time < TimeSpan.Zero ? TimeSpan.Zero : duration > TimeSpan.Zero && time > duration ? duration : time;
        var ordered = chapters.OrderBy(chapter => chapter.Start).ThenBy(chapter => chapter.End).Select(chapter => chapter.Clone()).ToList();
        for (int index = 0; index < ordered.Count; index++)
        {
            ordered[index].Start = Clamp(ordered[index].Start);
            ordered[index].End = index + 1 < ordered.Count ? Clamp(ordered[index + 1].Start)
                : duration > TimeSpan.Zero ? duration : ordered[index].End;
        }
        return ordered.Where(chapter => chapter.End > chapter.Start).ToList();
    }
}
