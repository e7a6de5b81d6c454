/*
 * Serializable settings for stopping a recording automatically, read by StopConditionChecker: the
 * condition type, how long to run first, how many samples to take and how many minutes apart,
 * which checks to apply, the difference limit and the channels to judge.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MelviRix.DAQEngine
{
    [DataContract]
    public class StopConditionSetting
    {
        /// <summary>
        /// Only AutoStop enables checking; any other type leaves StopConditionChecker.NeedCheck
        /// false.
        /// </summary>
        [DataMember]
        public ConditionType Type
        {
            get;
            set;
        }

        [DataMember]
        public String Parameter
        {
            get;
            set;
        }

        /// <summary>
        /// 记录持续时间
        /// </summary>
        [DataMember]
        public TimeSpan RunTime
        {
            // Counted from the checker's aligned start time, which is its first scan's time
            // rounded up to a whole SampleDataInterval.
            get;
            set;
        }

        /// <summary>
        /// 采样数据数目
        /// </summary>
        [DataMember]
        public int SampleDataNum
        {
            get;
            set;
        }

        /// <summary>
        /// 采样数据之间的时间间隔（分钟）
        /// </summary>
        [DataMember]
        public int SampleDataInterval
        {
            // Also sets the grid of qualifying times, counted in minutes from midnight. It must
            // not be zero, since MeetCondition takes the elapsed minutes modulo it.
            get;
            set;
        }

        /// <summary>
        /// 是否不存在温度正在上升
        /// </summary>
        [DataMember]
        public bool WithoutTempUp
        {
            get;
            set;
        }

        /// <summary>
        /// 是否不存在温度急剧变化
        /// </summary>
        [DataMember]
        public bool WithoutObviousChange
        {
            get;
            set;
        }

        /// <summary>
        /// 是否存在多个温度具有较小差值
        /// </summary>
        [DataMember]
        public bool HasValueDiff
        {
            get;
            set;
        }

        /// <summary>
        /// 差值大小限制
        /// </summary>
        [DataMember]
        public double ValueLimit
        {
            get;
            set;
        }

        /// <summary>
        /// 各个监视组标识符
        /// </summary>
        [DataMember]
        public List<int> AmbientChannels
        {
            get;
            set;
        }

        /// <summary>
        /// 进行常温稳定性判断的监视组中的各通道的标识符(例如："温度通道1,通道3,通道4" ) 
        /// </summary>
        [DataMember]
        public List<int> JudgeChannels
        {
            // Matched against channelInfo.no of each tag; ignored in simulation mode, where every
            // channel is judged.
            get;
            set;
        }

        public StopConditionSetting()
        {
            // Defaults: manual stop, 4 hours of running, 3 samples 5 minutes apart, only the
            // no-rise check on, and a limit of 1.0.
            Type = ConditionType.ManualStop;
            RunTime = new TimeSpan(0, 4, 0, 0);
            SampleDataNum = 3;
            SampleDataInterval = 5;
            WithoutTempUp = true;
            WithoutObviousChange = false;
            HasValueDiff = false;
            ValueLimit = 1.0;

            AmbientChannels = new List<int>();
            JudgeChannels = new List<int>();
        }

        public StopConditionSetting Clone()
        {
            // The channel lists are copied into new lists, so editing them on the clone leaves
            // this setting unchanged.
            StopConditionSetting newSettingEntity = new StopConditionSetting();
            newSettingEntity.Type = Type;
            newSettingEntity.RunTime = RunTime;
            newSettingEntity.SampleDataNum = SampleDataNum;
            newSettingEntity.SampleDataInterval = SampleDataInterval;
            newSettingEntity.WithoutTempUp = WithoutTempUp;
            newSettingEntity.WithoutObviousChange = WithoutObviousChange;
            newSettingEntity.HasValueDiff = HasValueDiff;
            newSettingEntity.ValueLimit = ValueLimit;
            newSettingEntity.AmbientChannels = new List<int>(AmbientChannels);
            newSettingEntity.JudgeChannels = new List<int>(JudgeChannels);

            return newSettingEntity;
        }
    }
}
