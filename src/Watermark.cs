using System.Windows.Media;

namespace uMark_Video
{
    /// <summary>
    /// One watermark's settings. The add methods in MainWindow set every default, and a loaded
    /// watermark keeps a new Watermark's values for whatever its saved file leaves out. The enum
    /// names are written to the saved files and the scroll combo's Tags.
    /// </summary>
    public class Watermark
    {
        public enum WatermarkType { Text, Image }
        public enum WatermarkPosition { Predefined, Custom, Random }
        public enum PredefinedPosition { TopLeft, TopCenter, TopRight, CenterLeft, Center, CenterRight, BottomLeft, BottomCenter, BottomRight }
        public enum ScrollDirection { None, LeftToRight, RightToLeft, TopToBottom, BottomToTop }

        public WatermarkType Type;

        //Text watermark
        public string WatermarkText;
        public string FontName;
        public int FontSize;
        public bool Bold;
        public bool Italic;
        public bool Underline;
        public Color TextColor;
        public bool Shadow;
        public Color ShadowColor;

        //Image watermark
        public string WatermarkImage;

        //Position, in preview pixels for Custom and in seconds for RandomInterval
        public WatermarkPosition Position;
        public PredefinedPosition Placement;
        public int CustomTop;
        public int CustomLeft;
        public int RandomInterval;

        //Effects: Transparency in percent, ScrollSpeed in pixels per frame
        public int Transparency;
        public ScrollDirection Scroll;
        public int ScrollSpeed;
    }
}
