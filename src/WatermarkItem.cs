using System.ComponentModel;

namespace uMark_Video
{
    /// <summary>
    /// A row of a watermark list. Icon is an image pack URI. DisplayText raises PropertyChanged,
    /// because it is renamed while the item is already in a list. SavedWatermarks leaves Watermark
    /// empty.
    /// </summary>
    public class WatermarkItem : INotifyPropertyChanged
    {
        private string displayText;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Icon { get; set; }

        public string DisplayText
        {
            get { return displayText; }
            set
            {
                displayText = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DisplayText"));
            }
        }

        public Watermark Watermark;
    }
}
