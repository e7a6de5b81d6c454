using System;
using System.Collections.Generic;
using System.IO;
using MelviRix.Data.Core;

namespace MelviRix.BinaryDataFile
{
    /// <summary>
    /// Byte layout of a .ptf record file, written with BinaryWriter (little-endian numbers,
    /// strings as a length-prefixed UTF-8, DateTime as its Ticks).
    /// Header: "PTF1", StartGuid (16 bytes), ModelCode, Index (int32), OriginNo (int64),
    /// OriginTime, Interval (double, seconds), tag count (int32) and per tag: index (int16),
    /// tagNo, tagComment, decimalPoint (int16), devChNo, devIndex, dataType (int32), a byte 1 when
    /// channel info follows: no, type (int32), unit, decimalPoint (int32), min, max (double);
    /// then a byte 1 when a display setting follows: DisplayDataNum, ScrollPercent, LabelMode
    /// (int32), AutoScale (bool), entry count (int32) and per entry: TagNo, Min, Max.
    /// Blocks follow, appended as they are written:
    /// 'R', first record number (int64), record count (int32), scan size (int32), the records;
    /// 'M', mark count (int32) and per mark: dataNo (int64), dataTime, time, groupMask (int64), label.
    /// </summary>
    public static class PtfFile
    {
        public const byte RecordBlock = (byte)'R';
        public const byte MarkBlock = (byte)'M';

        public static void WriteHeader(BinaryWriter writer, Guid startGuid, string modelCode, int index,
            long originNo, DateTime originTime, double interval, List<TagInfo> tags, DisplaySetting setting)
        {
            writer.Write(new[] { (byte)'P', (byte)'T', (byte)'F', (byte)'1' });
            writer.Write(startGuid.ToByteArray());
            writer.Write(modelCode ?? "");
            writer.Write(index);
            writer.Write(originNo);
            writer.Write(originTime.Ticks);
            writer.Write(interval);
            writer.Write(tags.Count);
            foreach (TagInfo tag in tags)
            {
                writer.Write(tag.index);
                writer.Write(tag.tagNo ?? "");
                writer.Write(tag.tagComment ?? "");
                writer.Write(tag.decimalPoint);
                writer.Write(tag.devChNo);
                writer.Write(tag.devIndex);
                writer.Write(tag.dataType);
                ChannelInfo ch = tag.channelInfo;
                writer.Write(ch != null);
                if (ch != null)
                {
                    writer.Write(ch.no);
                    writer.Write(ch.type);
                    writer.Write(ch.unit ?? "");
                    writer.Write(ch.decimalPoint);
                    writer.Write(ch.min);
                    writer.Write(ch.max);
                }
            }
            writer.Write(setting != null);
            if (setting != null)
            {
                writer.Write(setting.DisplayDataNum);
                writer.Write(setting.ScrollPercent);
                writer.Write((int)setting.LabelMode);
                writer.Write(setting.AutoScale);
                writer.Write(setting.Tags.Count);
                foreach (DisplayTag entry in setting.Tags)
                {
                    writer.Write(entry.TagNo ?? "");
                    writer.Write(entry.Min);
                    writer.Write(entry.Max);
                }
            }
        }

        public static void WriteRecords(BinaryWriter writer, long firstNo, int count, int scanSize, byte[] records)
        {
            writer.Write(RecordBlock);
            writer.Write(firstNo);
            writer.Write(count);
            writer.Write(scanSize);
            writer.Write(records, 0, count * scanSize);
        }

        public static void WriteMarks(BinaryWriter writer, List<DataMark> marks)
        {
            writer.Write(MarkBlock);
            writer.Write(marks.Count);
            foreach (DataMark mark in marks)
            {
                writer.Write(mark.dataNo);
                writer.Write(mark.dataTime.Ticks);
                writer.Write(mark.time.Ticks);
                writer.Write(mark.groupMask);
                writer.Write(mark.label ?? "");
            }
        }
    }
}
