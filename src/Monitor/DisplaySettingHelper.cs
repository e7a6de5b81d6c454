using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Monitor
{
    /// <summary>
    /// Builds the display settings of data providers that have none.
    /// </summary>
    public static class DisplaySettingHelper
    {
        /// <summary>
        /// True when the list is null, has another count than the providers, or holds a null.
        /// </summary>
        public static bool LackDisplaySetting(List<IDataProvider> providers, List<DisplaySetting> settings)
        {
            return settings == null || settings.Count != providers.Count || settings.Contains(null);
        }

        /// <summary>
        /// One setting for all providers' tags, each shown over its channel's range.
        /// </summary>
        public static DisplaySetting ConstructDisplaySetting(List<IDataProvider> providers, int displayDataNum,
            int scrollPercent, LabelMode labelMode, bool autoScale)
        {
            DisplaySetting setting = new DisplaySetting()
            {
                DisplayDataNum = displayDataNum,
                ScrollPercent = scrollPercent,
                LabelMode = labelMode,
                AutoScale = autoScale
            };
            foreach (IDataProvider provider in providers)
            {
                foreach (TagInfo tag in provider.Tags)
                {
                    DisplayTag entry = new DisplayTag() { TagNo = tag.tagNo };
                    if (tag.channelInfo != null)
                    {
                        entry.Min = tag.channelInfo.min;
                        entry.Max = tag.channelInfo.max;
                    }
                    setting.Tags.Add(entry);
                }
            }
            return setting;
        }

        /// <summary>
        /// The part of a setting that holds the provider's tags.
        /// </summary>
        public static DisplaySetting ExtractDisplaySetting(IDataProvider provider, DisplaySetting setting)
        {
            DisplaySetting part = new DisplaySetting()
            {
                DisplayDataNum = setting.DisplayDataNum,
                ScrollPercent = setting.ScrollPercent,
                LabelMode = setting.LabelMode,
                AutoScale = setting.AutoScale
            };
            foreach (TagInfo tag in provider.Tags)
            {
                DisplayTag entry = setting.Tags.Find(t => t.TagNo == tag.tagNo);
                if (entry != null)
                {
                    part.Tags.Add(entry);
                }
            }
            return part;
        }
    }
}
