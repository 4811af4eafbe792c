using System.Text.Json.Serialization;

namespace LightDownloader.Core.Models;

/// <summary>One byte-range piece of a multipart download.</summary>
public sealed class SegmentState
{
    public long Start;                 // inclusive, absolute offset in the file
    public long End;                   // inclusive; -1 = until end of file (unknown size)
    public long Downloaded;            // bytes already written for this segment

    [JsonIgnore] public long Length => End < 0 ? -1 : End - Start + 1;
    [JsonIgnore] public bool IsComplete => End >= 0 && Downloaded >= Length;

    public SegmentState() { }
    public SegmentState(long start, long end) { Start = start; End = end; }
}
