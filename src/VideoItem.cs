namespace uMark_Video
{
    /// <summary>
    /// A row of the video list. FileSize is the SizeSuffix text, Thumbnail is "" until
    /// ExtractThumbnails has saved a frame, and Duration is in seconds, from ffprobe.
    /// </summary>
    public class VideoItem
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string FileSize { get; set; }
        public string Thumbnail { get; set; }
        public double Duration { get; set; }
        public string OutPath { get; set; }
    }
}
