/*
 * Generates synthetic data in place of a device: WorkBase runs without a device, and each
 * scan-thread tick creates new scans for every monitor group. ConstructDataProvider builds one
 * empty 100-tag provider per group. OnUpdateData then, under lockObject, extends each provider
 * with the scans due since the start and raises AlarmChangedEvent on new alarms. While recording,
 * it also writes the scans to the group's data file and feeds the tick's new scans to the stop
 * condition checker. dataNums, originTimes and originNos are per-group lists kept parallel to
 * MonitorGroupInfos.
 */
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.DAQEngine
{
    public class SimulationWork : WorkBase
    {
        DataProviderGenerator generator;
        List<long> dataNums;
        List<DateTime> originTimes;
        List<long> originNos;

        int updateInterval = 100;

        /// <summary>
        /// Ticks run since the providers were built.
        /// </summary>
        long tickNum;

        public SimulationWork(List<MonitorGroupInfo> infos) : base(null)
        {
            // The checker runs in simulation mode, judging every channel instead of the configured
            // ones.
            conditionChecker = new StopConditionChecker(true);
            
            MonitorGroupInfos = infos;
            if (infos != null && infos.Count > 0)
            {
                dataNums = new List<long>();
                originTimes = new List<DateTime>();
                originNos = new List<long>();
                for (int i = 0; i < infos.Count; i++)
                {
                    // The tick period is the longest monitor interval in milliseconds, at least
                    // 100: intervals of 0.05 s and 0.5 s give 500 ms.
                    if (updateInterval < (int)(infos[i].MonitorInterval * 1000))
                    {
                        updateInterval = (int)(infos[i].MonitorInterval * 1000);
                    }
                }
            }

            scanThread.Interval = TimeSpan.FromMilliseconds(updateInterval);

            generator = new DataProviderGenerator();
            simulationParam = new SimulationParam()
            {
                WaveType = DataProviderGenerator.WaveType.HarfSine,
                Min = -100.0,
                Max = 100.0, 
                Period = 10.0
            };
        }

        protected override void ConstructDataProvider()
        {
            DateTime curTime = DateTime.Now;
            dataNums.Clear();
            originTimes.Clear();
            originNos.Clear();
            // Counters start over at each construction: every group gets origin number 0 and the
            // same origin time, now, and tickNum restarts so scan counts are measured from here.
            tickNum = 0;
            for (int i = 0; i < MonitorGroupInfos.Count; i++)
            {
                dataNums.Add(0);
                originTimes.Add(curTime);
                originNos.Add(0);

                MonitorGroupInfo mgInfo = MonitorGroupInfos[i];

                // i + 1 is passed as the group number for tag naming, so tags follow the list
                // position, not MonitorGroupNo.
                IDataProvider provider = generator.GenerateData(simulationParam.WaveType, GenerateTags(i+1, 100), true, false, originNos[i], originTimes[i], 0, 
                    simulationParam.Min, simulationParam.Max, mgInfo.MonitorInterval, simulationParam.Period);
                dataProviders.Add(provider);
                MonitorGroupInfos[i].DataProvider = provider;
            }
        }

        protected override void OnUpdateData()
        {
            lock(lockObject)
            {
                // Read once per tick, so every group in this tick follows the same recording
                // decision.
                LoggerStatus tmpStatus = GetLoggerStatus();


                //生成新数据并更新
                List<IDataProvider> newProviders = new List<IDataProvider>();
                tickNum++;

                for (int i = 0; i < MonitorGroupInfos.Count; i++)
                {
                    MonitorGroupInfo mgInfo = MonitorGroupInfos[i];

                    // The scans due since the start less those made, so a remainder is carried
                    // over. Example: 300 ms ticks with a 200 ms interval give 1, 2, 1, 2 scans.
                    int allcateDataNum = (int)(Math.Floor(tickNum * updateInterval / (mgInfo.MonitorInterval * 1000)) - dataNums[i]);

                    long allocateOriginNo = originNos[i] + dataNums[i];
                    // Times follow the count of scans made, not the wall clock: scan n of a group
                    // is stamped origin + n × interval.
                    DateTime allocateOriginTime = originTimes[i] + TimeSpan.FromSeconds(dataNums[i] * mgInfo.MonitorInterval);
                    IDataProvider provider = generator.GenerateData(simulationParam.WaveType, GenerateTags(i + 1, 100), true, false, allocateOriginNo, allocateOriginTime, allcateDataNum,
                        simulationParam.Min, simulationParam.Max, mgInfo.MonitorInterval, simulationParam.Period);
                    newProviders.Add(provider);

                    // The new scans go into the group's long-lived provider, while the short
                    // provider is kept in newProviders for the condition checker.
                    dataProviders[i].AppendData(provider);

                    dataNums[i] += allcateDataNum;

                    //新增告警的处理
                    if (AlarmHelper.AddAlarms(ref alarms, ref alarmsOnGoing, dataProviders[i], allocateOriginNo, provider.NextNo) && AlarmChangedEvent != null)
                    {
                        AlarmChangedEvent(null, null);
                    }

                    for (int j = 0; j < provider.DataNum; j++)
                    {
                        // Each new scan is written only while recording and only when a file
                        // exists for that group.
                        if (tmpStatus == LoggerStatus.Record && dataFiles[i] != null)
                        {
                            dataFiles[i].AppendData(allocateOriginNo + j, provider.GetScanData(allocateOriginNo + j));
                        }
                    }

                }

                if (tmpStatus == LoggerStatus.Record && conditionChecker != null && conditionChecker.NeedCheck)
                {
                    // 记录过程中检测结束条件
                    if (!conditionChecker.Ready)
                    {
                        // Setup runs on the first recording tick with an AutoStop condition, so
                        // the checkers' copies begin at this tick's scans; it is retried each tick
                        // until every used group has a provider.
                        conditionChecker.Setup(newProviders, MonitorGroupInfos);
                    }
                    if (conditionChecker.Ready)
                    {
                        conditionChecker.CheckCondition(newProviders);
                    }
                }
            }
        }

        private List<TagInfo> GenerateTags(int monitorGroupNo, int tagNum = 100)
        {
            List<TagInfo> tags = new List<TagInfo>();
            for (int i = 0; i < tagNum; i++)
            {
                TagInfo info = new TagInfo();
                info.index = (short)i;
                // Tag numbers are monitorGroupNo × 100 + i + 1, so group 2 gets tag201 to tag300.
                // The channel range is 1.2 times the simulated range, -120 to 120 by default.
                info.tagNo = String.Format("tag{0}", monitorGroupNo * 100 + i + 1);
                info.tagComment = String.Format("tagcomment{0}", monitorGroupNo * 100 + i + 1);
                info.decimalPoint = 3;
                info.dataType = 4;

                ChannelInfo ci = new ChannelInfo();
                ci.no = monitorGroupNo * 100 + i + 1;
                ci.decimalPoint = 4;
                ci.unit = "V";
                ci.type = 4;
                ci.min = simulationParam.Min * 1.2;
                ci.max = simulationParam.Max * 1.2;
                info.channelInfo = ci;

                tags.Add(info);
            }

            return tags;
        }
    }
}
