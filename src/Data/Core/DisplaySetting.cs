using System.Collections.Generic;
using MelviRix.Monitor;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// How the tags of a view are shown; the record file's header carries it.
    /// </summary>
    public class DisplaySetting
    {
        public DisplaySetting()
        {
            Tags = new List<DisplayTag>();
        }

        /// <summary>
        /// Scans shown at once.
        /// </summary>
        public int DisplayDataNum { get; set; }

        /// <summary>
        /// Share of the view, in percent, that a scroll moves.
        /// </summary>
        public int ScrollPercent { get; set; }
        public LabelMode LabelMode { get; set; }
        public bool AutoScale { get; set; }

        /// <summary>
        /// One entry per tag, in tag order.
        /// </summary>
        public List<DisplayTag> Tags { get; set; }
    }

    /// <summary>
    /// The range a tag is shown in.
    /// </summary>
    public class DisplayTag
    {
        public string TagNo { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
    }
}
