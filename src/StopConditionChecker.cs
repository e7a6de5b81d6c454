/*
 * Decides when a recording may stop on its own: the setting must be AutoStop, every used monitor
 * group must meet it, and once met the result sticks. Setup builds one
 * MonitorGroupConditionChecker per used group, each keeping its own in-memory copy of that group's
 * scans. Each CheckCondition call hands every checker the newest scans. A checker looks at scans
 * whose time is a whole number of SampleDataInterval minutes after its aligned start and at least
 * RunTime after it, takes SampleDataNum samples spaced that far back, and applies the enabled
 * checks. ConditionSetting must be assigned before Setup, since the checkers read it.
 */
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.DAQEngine
{
    /// <summary>
    /// 处理自动停止记录的处理
    /// </summary>
    public class StopConditionChecker
    {
        StopConditionSetting scSetting;
        List<MonitorGroupConditionChecker> monitorGroupsCheckers;
        

        /// <summary>
        /// Turns false once ConditionMeet is set, so SimulationWork stops calling the checks after
        /// the first match.
        /// </summary>
        public bool NeedCheck
        {
            get
            {
                bool needCheck = false;
                if (scSetting != null)
                {
                    needCheck = scSetting.Type == ConditionType.AutoStop && !ConditionMeet;
                }
                return needCheck;
            }
        }

        public StopConditionSetting ConditionSetting
        {
            get
            {
                return scSetting;
            }
            set
            {
                scSetting = value;
            }
        }

        public bool ConditionMeet
        {
            get;
            private set;
        }

        public DateTime MeetTime
        {
            get;
            private set;
        }

        public bool ConditionMeetEventHandled
        {
            get;
            set;
        }

        public bool Ready
        {
            get;
            private set;
        }

        bool simuMode = false;

        public StopConditionChecker(bool simu = false)
        {
            simuMode = simu;
            monitorGroupsCheckers = null;
            ConditionMeet = false;
            ConditionMeetEventHandled = false;
            Ready = false;
            scSetting = null;
        }

        /// <summary>
        /// Unlike Setup, Reset also drops the setting, so ConditionSetting has to be assigned again
        /// before the next check; simuMode is kept.
        /// </summary>
        public void Reset()
        {
            monitorGroupsCheckers = null;
            ConditionMeet = false;
            ConditionMeetEventHandled = false;
            Ready = false;
            scSetting = null;
        }

        public void Setup(List<IDataProvider> providers, List<MonitorGroupInfo> monitorGroupInfos)
        {
            ConditionMeet = false;
            ConditionMeetEventHandled = false;
            // If any used group lacks a provider, Ready stays false and the previous checkers stay
            // in place; SimulationWork calls Setup again on the next tick.
            if (CheckProviders(providers, monitorGroupInfos))
            {
                monitorGroupsCheckers = new List<MonitorGroupConditionChecker>();
                for (int i = 0; i < providers.Count && i < monitorGroupInfos.Count; i++)
                {
                    if (monitorGroupInfos[i].Used)
                    {
                        MonitorGroupConditionChecker monRecordCondChecker = new MonitorGroupConditionChecker()
                        {
                            MonitorGroupNo = monitorGroupInfos[i].MonitorGroupNo,
                            ProviderIndex = i,
                            LastDataNo = -1
                        };
                        // Each copy takes the tags, origin and interval of the scans passed in
                        // here, so checking starts at this call's first scan.
                        monRecordCondChecker.DataProvider = new MemDataProvider(providers[i].Tags, providers[i].OriginNo, providers[i].OriginTime, providers[i].Interval, 200000, true, false);
                        monRecordCondChecker.Setup(scSetting, simuMode);
                        monitorGroupsCheckers.Add(monRecordCondChecker);
                    }
                }
                Ready = true;
            }
            else
            {
                Ready = false;
            }
        }

        public void CheckCondition(List<IDataProvider> providers)
        {
            // meet starts true and is AND-ed with each group's result, so a setting other than
            // AutoStop, or a list with no used groups, counts as met at once.
            bool meet = true;
            DateTime meetTime = DateTime.MinValue;
            if (scSetting.Type == ConditionType.AutoStop)
            {
                for (int i = 0; i < monitorGroupsCheckers.Count; i++)
                {
                    // Each checker reads the provider of its own group; unused groups have none.
                    meet &= monitorGroupsCheckers[i].MeetCondition(providers[monitorGroupsCheckers[i].ProviderIndex], out meetTime);
                }
            }
            // &= does not short-circuit, so every checker still receives the new scans after an
            // earlier group has failed. MeetTime keeps the time given by the last checker in the
            // list.
            ConditionMeet = meet;
            MeetTime = meetTime;

            if (meet)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Success, String.Format("StopConditionChecker Condition Matched: {0}", MeetTime));
            }
        }

        /// <summary>
        /// 检查监视组和数据提供者的初期状态
        /// 例如：启动监视时，某个监视组是端子无效状态
        /// </summary>
        /// <param name="providers"></param>
        /// <param name="monitorGroupInfos"></param>
        /// <returns></returns>
        bool CheckProviders(List<IDataProvider> providers, List<MonitorGroupInfo> monitorGroupInfos)
        {
            bool ret = true;
            int i = 0;
            // Stops at the first used group whose provider is null; unused groups may have none.
            // Only indexes present in both lists are checked.
            while (i < providers.Count && i < monitorGroupInfos.Count && ret)
            {
                if (monitorGroupInfos[i].Used)
                {
                    ret = (providers[i] != null);
                }
                i++;
            }

            return ret;
        }
    }

    /// <summary>
    /// 记录停止状态检查器
    /// </summary>
    class MonitorGroupConditionChecker
    {
        StopConditionSetting scSetting;

        bool simuMode = false;

        public int MonitorGroupNo;
        public int ProviderIndex;
        /// <summary>
        /// Number of the last scan already examined; MeetCondition resumes at the one after it.
        /// </summary>
        public long LastDataNo;
        public IDataProvider DataProvider;

        /// <summary>
        /// 一个监视组中要进行比较常温判断的通道只下标
        /// </summary>
        public List<int> JudgeChannelIndexs;

        /// <summary>
        /// 循环采集的数据结构
        /// </summary>
        public List<List<DataValue>> ListChannelDatas;

        /// <summary>
        /// 开始执行判断的时间
        /// </summary>
        DateTime startTime;

        /// <summary>
        /// Once true, MeetCondition returns it with conditionMeetTime without looking at new scans.
        /// </summary>
        bool conditionMeet;

        /// <summary>
        /// The time of the scan that met the condition, handed out again on later calls.
        /// </summary>
        DateTime conditionMeetTime;

        public MonitorGroupConditionChecker()
        {
            MonitorGroupNo = -1;
            LastDataNo = -1;
            DataProvider = null;
            JudgeChannelIndexs = new List<int>();
            ListChannelDatas = new List<List<DataValue>>();

            startTime = DateTime.MinValue;
            conditionMeet = false;
        }

        /// <summary>
        /// 基于记录条件设置，构建判断结构
        /// </summary>
        /// <param name="scSetting"></param>
        public void Setup(StopConditionSetting scSetting, bool simu = false)
        {
            simuMode = simu;
            this.scSetting = scSetting;
            // DataProvider has to be assigned before this call. In simulation mode every tag is
            // judged; otherwise only tags whose channel number appears in JudgeChannels.
            for (int i = 0; i < DataProvider.TagNum; i++)
            {
                if (simuMode || scSetting.JudgeChannels.Contains(DataProvider.Tags[i].channelInfo.no))
                {
                    JudgeChannelIndexs.Add(i);
                }
            }

            ListChannelDatas = new List<List<DataValue>>();
            for (int i = 0; i < JudgeChannelIndexs.Count; i++)
            {
                ListChannelDatas.Add(new List<DataValue>());
            }
            // Checking starts at the first scan of the copy.
            LastDataNo = DataProvider.OriginNo - 1;
            startTime = GetFirstCheckDataTime();
            conditionMeet = false;

            LogWriter.Instance.WriteToLog(EventLogEntryType.Success, 
                String.Format("StopConditionChecker Start, MonitorGroupNo:{0}, Start Time{1}", MonitorGroupNo, startTime));
        }

        /// <summary>
        /// 检查指定数据是否满足记录条件
        /// 仅对新增加的数据进行检查
        /// </summary>
        /// <param name="provider">新增数据</param>
        /// <param name="meetTime">满足条件的数据时间</param>
        /// <returns></returns>
        public bool MeetCondition(IDataProvider provider, out DateTime meetTime)
        {
            bool ret = false;
            meetTime = DateTime.MinValue;
            if (!conditionMeet)
            {
                if (provider != null)
                {
                    DataProvider.AppendData(provider);
                    // Scans are walked from the one after LastDataNo to the newest, stopping at
                    // the first match. A scan qualifies when its offset from startTime is at least
                    // RunTime and falls exactly on a minute that is a multiple of
                    // SampleDataInterval. Example: start 10:05, interval 5, RunTime 4 h:
                    // 14:05:00.000 qualifies, while 14:05:00.500 and 14:07:00 do not.
                    for (long no = LastDataNo + 1; no < provider.NextNo && !ret; no++)
                    {
                        //取指定编号的数据时间
                        provider.GetTime(no, out meetTime);
                        TimeSpan timeDiff = meetTime - startTime;
                        int timeDiffMin = (int)timeDiff.TotalMinutes;
                        if (timeDiff >= scSetting.RunTime && (timeDiffMin % scSetting.SampleDataInterval) == 0 && timeDiff.Seconds == 0 && timeDiff.Milliseconds == 0)
                        {
                            if (JudgeChannelIndexs.Count > 0)
                            {
                                GenerateSampleData(no);
                                ret = CheckSampleData(no, meetTime);
                            }
                            else
                            {
                                // With no judged channels, reaching a qualifying time alone meets
                                // the condition.
                                ret = true;
                            }
                        }
                    }
                    // On return, meetTime holds the time of the last scan looked at, met or not;
                    // LastDataNo moves past every scan passed in, also when the loop stopped at a
                    // match.
                    LastDataNo = provider.NextNo - 1;
                }
                conditionMeet = ret;
                conditionMeetTime = meetTime;
            }
            else
            {
                ret = conditionMeet;
                meetTime = conditionMeetTime;
            }

            return ret;
        }

        /// <summary>
        /// 生成采样数据以备检查
        /// </summary>
        /// <param name="dataNo">采样最后数据编号</param>
        public void GenerateSampleData(long dataNo)
        {
            ResetSampleData();

            int i;
            for (i = 0; i < scSetting.SampleDataNum; i++)
            {
                // The step is SampleDataInterval minutes expressed in scans: 5 minutes at a 1 s
                // interval is 300, so with SampleDataNum 3 the samples for scan 10000 are 10000,
                // 9700 and 9400. Inserting at the front leaves each list oldest first.
                long sampleDataNo = dataNo - i * (int)(scSetting.SampleDataInterval * 60 / DataProvider.Interval);
                // Samples before the copy's origin cannot be read; the lists are left short, and
                // CheckSampleData then rejects them.
                if (sampleDataNo < DataProvider.OriginNo)
                {
                    //超出开始数据编号则停止采样
                    break;
                }
                DateTime sampleDataTime;
                DataProvider.GetTime(sampleDataNo, out sampleDataTime);
                for (int j = 0; j < JudgeChannelIndexs.Count; j++)
                {
                    double data;
                    ushort status;
                    DataProvider.GetData(JudgeChannelIndexs[j],sampleDataNo, out data, out status);
                    DataValue dv = new DataValue()
                    {
                        Data = data,
                        Status = status,
                        Time = sampleDataTime
                    };
                    ListChannelDatas[j].Insert(0, dv);
                }
            }
        }

        /// <summary>
        /// 检查采样数据是否满足条件
        /// </summary>
        /// <param name="no">检查数据编号</param>
        /// <param name="time">检查数据时间</param>
        /// <returns></returns>
        public bool CheckSampleData(long no, DateTime time)
        {
            // All lists are filled together, so the length of the first list is the length of
            // every list.
            bool ret = GetSampleDataNum() >= scSetting.SampleDataNum && (time - startTime) >= scSetting.RunTime;
            if (ret)
            {
                ret = IsConditionMatched();
            }
            return ret;
        }

        void ResetSampleData()
        {
            foreach (List<DataValue> dvList in ListChannelDatas)
            {
                dvList.Clear();
            }
        }

        void DumpSampleData()
        {
        }

        int GetSampleDataNum()
        {
            int num = 0;
            if (ListChannelDatas.Count > 0)
            {
                num = ListChannelDatas[0].Count;
            }
            return num;
        }

        DateTime GetFirstCheckDataTime()
        {
            DateTime time = DataProvider.OriginTime;

            //时间矫正：以采样间隔（分钟）为单位
            DateTime day = new DateTime(time.Year, time.Month, time.Day, 0, 0, 0);
            // Rounds the origin up to the next multiple of SampleDataInterval minutes since
            // midnight: 10:02:30 with 5 minutes becomes 10:05, while 10:05:00 stays.
            time = day.AddMinutes(Math.Ceiling(((time - day).TotalMinutes / scSetting.SampleDataInterval)) * scSetting.SampleDataInterval);

            return time;
        }

        bool IsConditionMatched()
        {
            bool matched = true;

            // Every judged channel must pass every enabled check, and disabled checks pass; the
            // loop stops at the first failing channel.
            for (int i = 0; i < JudgeChannelIndexs.Count && matched; i++)
            {
                if (matched)
                {
                    if (scSetting.WithoutTempUp)
                    {
                        matched = IsTempNotUp(ListChannelDatas[i]);
                    }
                    else
                    {
                        matched = true;
                    }
                }

                if (matched)
                {
                    if (scSetting.WithoutObviousChange)
                    {
                        matched = IsObviousChange(ListChannelDatas[i]);
                    }
                    else
                    {
                        matched = true;
                    }
                }

                if (matched)
                {
                    if (scSetting.HasValueDiff)
                    {
                        matched = IsValueDiff(ListChannelDatas[i]);
                    }
                    else
                    {
                        matched = true;
                    }
                }
            }

            return matched;
        }

        bool IsTempNotUp(List<DataValue> list)
        {
            // Pairs run oldest to newest. A pair fails if either status has a non-zero high byte
            // or the newer value is above the older one: 25.0, 24.8, 24.8 passes, while 25.0, 25.1
            // fails. The negated comparison also fails a NaN value, and fewer than two samples
            // pass.
            for (int i = 0; i < list.Count - 1; i++)
            {
                //数据状态不正常
                if (list[i + 1].Status >> 8 != 0 || list[i].Status >> 8 != 0)
                {
                    return false;
                }

                if (!(list[i + 1].Data <= list[i].Data))
                {
                    return false;
                }
            }

            return true;
        }

        bool IsObviousChange(List<DataValue> list)
        {
            for (int i = 0; i < list.Count - 1; i++)
            {
                //数据状态不正常
                if (list[i + 1].Status >> 8 != 0 || list[i].Status >> 8 != 0)
                {
                    return false;
                }

                // Each step between neighbouring samples must stay below the fixed limit 1.0: 20.0
                // to 20.9 passes, while 20.0 to 21.0 fails.
                if (!(Math.Abs(list[i + 1].Data - list[i].Data) < 1.0))
                {
                    return false;
                }
            }

            return true;
        }

        bool IsValueDiff(List<DataValue> list)
        {
            for (int i = 0; i < list.Count - 1; i++)
            {
                //数据状态不正常
                if (list[i + 1].Status >> 8 != 0 || list[i].Status >> 8 != 0)
                {
                    return false;
                }

                // Same test as IsObviousChange, with ValueLimit as the bound; it compares
                // neighbouring samples of one channel.
                if (!(Math.Abs(list[i + 1].Data - list[i].Data) < scSetting.ValueLimit))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
