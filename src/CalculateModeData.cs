/*
 * Turns timestamped records into per-day totals. CalculateModeDurationTime groups both input lists
 * by date and drops days that fail CheckDataValid. For each remaining day it adds a midnight
 * record for a mode still open from the previous processed day, plus a closing record at the day's
 * end. After sorting a day by timestamp, CalculateModeWithApp walks it once: MergeCalculateTime
 * charges the time between main records to their data1, and MergeSubCalculateTime with AddSubData
 * charges the time between sub records to the open entry's subList. Timestamps stay strings,
 * parsed with Convert.ToDateTime for arithmetic and compared as strings for ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evritra.Modern.Plugins.BelreNia.Modules.ModeModule
{
    public sealed class CalculateModeData
    {
        /// <summary>
        /// Records whose type equals this value are sub records; every other type is handled as a
        /// main record.
        /// </summary>
        public static readonly string SUB_FLAG = "sub";

        /// <summary>
        /// Adds end minus start to the total for start.data1. The first interval for a key stores
        /// the start record itself, not a copy, so anyone holding that object sees its duration
        /// grow with later merges. Example: start 10:00 and end 10:45 add 45 minutes.
        /// </summary>
        private void MergeCalculateTime(Dictionary<string, CalculateData> dic, CalculateData start, CalculateData end)
        {
            TimeSpan time = Convert.ToDateTime(end.timeStamp) - Convert.ToDateTime(start.timeStamp);
            if (dic.ContainsKey(start.data1))
            {
                dic[start.data1].duration += time;
            }
            else
            {
                start.duration = time;
                dic.Add(start.data1, start);
            }
        }

        /// <summary>
        /// Adds time to the entry in main.subList whose data1 matches sub.data1, or appends a copy
        /// of sub holding that time when none matches, so each data1 appears at most once per list.
        /// </summary>
        private void AddSubData(CalculateData main, CalculateData sub, TimeSpan time)
        {
            bool found = false;
            if (main.subList.Count > 0)
            {
                foreach (CalculateData one in main.subList)
                {
                    if (one.data1 == sub.data1)
                    {
                        one.duration += time;
                        found = true;
                        break;
                    }
                }
            }
            if (!found)
            {
                sub.duration = time;
                main.subList.Add(new CalculateData(sub));
                // Only the stored copy keeps the time; the sub record the caller still holds as
                // pre_app goes back to zero.
                sub.duration = TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Charges the sub record's share of the main interval from start to end to the entry for
        /// start.data1. A sub that begins after end counts nothing, and one that began before start
        /// is clipped to start. Example: start 10:00, sub 10:05 and end 10:20 give 15 minutes; a
        /// sub at 09:50 with the same start and end gives 20.
        /// </summary>
        private void MergeSubCalculateTime(Dictionary<string, CalculateData> dic, CalculateData start, CalculateData end, CalculateData sub)
        {
            if (sub == null)
            {
                return;
            }

            if (string.Compare(sub.timeStamp, end.timeStamp) > 0)
            {
                return;
            }

            TimeSpan time;
            if (string.Compare(sub.timeStamp, start.timeStamp) > 0)
            {
                time = Convert.ToDateTime(end.timeStamp) - Convert.ToDateTime(sub.timeStamp);
            }
            else
            {
                time = Convert.ToDateTime(end.timeStamp) - Convert.ToDateTime(start.timeStamp);
            }

            if (dic.ContainsKey(start.data1))
            {
                AddSubData(dic[start.data1], sub, time);
            }
            else
            {
                AddSubData(start, sub, time);
                // Reached when start.data1 has no total yet, as when a sub record arrives before
                // the mode's first closing record; the stored copy shares subList with start, so
                // the time just added is seen through both.
                dic.Add(start.data1, new CalculateData(start));
            }
        }

        /// <summary>
        /// Single pass over one day's records sorted ascending; pre is the open main record and
        /// pre_app the latest sub record. A main record with a different data1 closes pre and opens
        /// itself only when its data2 is "1", while one with the same data1 counts the span and
        /// ends the interval only on data2 "0". Example: A "1" at 08:00, B "1" at 09:00 and B "0"
        /// at 09:30 give A 60 minutes and B 30.
        /// </summary>
        private Dictionary<string, CalculateData> CalculateModeWithApp(List<CalculateData> list)
        {
            Dictionary<string, CalculateData> totals = new Dictionary<string, CalculateData>();
            CalculateData pre = null;
            CalculateData pre_app = null;
            foreach (CalculateData curr in list)
            {
                if (curr.type == SUB_FLAG)
                {
                    // A sub record ends the previous sub's span only while a main record is open;
                    // otherwise that span is counted nowhere.
                    if (pre_app != null && pre != null)
                    {
                        MergeSubCalculateTime(totals, pre, curr, pre_app);
                    }
                    pre_app = curr;
                }
                else
                {
                    if (pre == null)
                    {
                        // While nothing is open, a main record whose data2 is not "1" is skipped
                        // and opens no interval.
                        if (curr.data2 == "1")
                        {
                            pre = curr;
                        }
                    }
                    else
                    {
                        if (pre.data1 != curr.data1)
                        {
                            MergeCalculateTime(totals, pre, curr);
                            // Runs after MergeCalculateTime, so the key already exists and the sub
                            // time lands on the same entry as the mode time.
                            MergeSubCalculateTime(totals, pre, curr, pre_app);
                            pre = null;
                            if (curr.data2 == "1")
                            {
                                pre = curr;
                            }
                        }
                        else
                        {
                            MergeCalculateTime(totals, pre, curr);
                            MergeSubCalculateTime(totals, pre, curr, pre_app);
                            // Moving pre to curr makes the next span start here, so repeated
                            // records of one mode split the time without counting any span twice.
                            pre = curr;
                            if (curr.data2 == "0")
                            {
                                pre = null;
                            }
                        }
                    }
                }
            }

            return totals;
        }

        /// <summary>
        /// Returns null when both lists are null or empty; otherwise maps each day key to that
        /// day's per-mode entries and leaves out days that fail validation or produce no totals.
        /// Input records can be stored in the result directly, with their duration and subList
        /// changed.
        /// </summary>
        public Dictionary<string, List<CalculateData>> CalculateModeDurationTime(List<CalculateData> modeList, List<CalculateData> appList)
        {
            Dictionary<string, List<CalculateData>> rawDataDictionary = new Dictionary<string, List<CalculateData>>();

            MergeDataToSameDay(rawDataDictionary, modeList);
            MergeDataToSameDay(rawDataDictionary, appList);

            if (rawDataDictionary == null || rawDataDictionary.Count <= 0)
            {
                return null;
            }

            // Copy of the latest main record of the last day that passed validation; a skipped day
            // leaves it unchanged, so the carry-over reaches the next valid day.
            CalculateData pre_direction = null;
            Dictionary<string, List<CalculateData>> output = new Dictionary<string, List<CalculateData>>();
            foreach (KeyValuePair<string, List<CalculateData>> dictValue in rawDataDictionary)
            {
                List<CalculateData> list = dictValue.Value;
                if (!CheckDataValid(list))
                {
                    continue;
                }

                // A mode whose last record did not have data2 "0" is still open. Example: opened
                // at 22:00 the previous day and never closed, it counts two hours there and
                // continues from 00:00 here.
                if (pre_direction != null && pre_direction.data2 != "0")
                {
                    pre_direction.timeStamp = dictValue.Key + "T00:00:00";
                    // The copy may carry the previous day's total and app list, and resetting them
                    // stops either seeding this day's entry.
                    pre_direction.duration = new TimeSpan(0);
                    pre_direction.subList = new List<CalculateData>();
                    list.Add(pre_direction);
                }

                // Runs after the carry-over is added, so a day whose only main record is that
                // carry-over still gets a closing record. This call also sorts list newest first,
                // which the sort below reverses.
                CalculateData end = GetLastMainCalculateData(list);
                CalculateData endTime = GetEndTimeCalculateData(dictValue.Key, end);
                if (endTime != null)
                {
                    list.Add(new CalculateData(endTime));
                }

                // Ordering by string comparison relies on every timestamp sharing the fixed-width
                // layout written by GetEndTimeCalculateData.
                list.Sort((x, y) =>  string.Compare(x.timeStamp, y.timeStamp));

                Dictionary<string, CalculateData> dictionary = CalculateModeWithApp(list);
                if (dictionary != null && dictionary.Count > 0)
                {
                    output.Add(dictValue.Key, dictionary.Values.ToList());
                }

                // A copy, because end may be the same object stored as a total for its data1.
                pre_direction = (end != null) ? new CalculateData(end) : null;
            }

            return output;
        }

        /// <summary>
        /// A day is usable only when it has at least one main record and every timestamp parses and
        /// is not later than DateTime.Now; one unparsable or future timestamp discards the whole
        /// day.
        /// </summary>
        private bool CheckDataValid(List<CalculateData> list)
        {
            if (list == null || list.Count <= 0)
            {
                return false;
            }

            try
            {
                bool hasMainData = false;
                foreach (CalculateData cd in list)
                {
                    if (cd.type != SUB_FLAG)
                    {
                        hasMainData = true;
                    }
                    if (DateTime.Compare(DateTime.Now, Convert.ToDateTime(cd.timeStamp)) < 0)
                    {
                        return false;    // invalid date
                    }
                }

                return hasMainData;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sorts list in place newest first and returns the first main record, or null when the
        /// list holds only sub records.
        /// </summary>
        private CalculateData GetLastMainCalculateData(List<CalculateData> list)
        {
            list.Sort((x, y) =>  string.Compare(y.timeStamp, x.timeStamp));
            foreach (CalculateData cd in list)
            {
                if (cd.type != SUB_FLAG)
                {
                    return cd;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the closing record when the last main record is still open: a copy of end stamped
        /// with the current time when strDate is today, otherwise with midnight of the following
        /// day. Returns null when nothing is open or strDate cannot be parsed.
        /// </summary>
        private CalculateData GetEndTimeCalculateData(string strDate, CalculateData end)
        {
            if (end == null || end.data2 == "0" || end.type == SUB_FLAG)
            {
                return null;
            }

            try
            {
                CalculateData endTime = new CalculateData(end);
                if (strDate == DateTime.Now.ToString("yyyy-MM-dd"))
                {
                    endTime.timeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                }
                else
                {
                    DateTime d = Convert.ToDateTime(strDate).AddDays(1);
                    endTime.timeStamp = d.ToString("yyyy-MM-dd") + "T00:00:00";
                }

                return endTime;
            }
            catch (FormatException)
            {
            }

            return null;
        }

        /// <summary>
        /// Groups records by the first ten characters of timeStamp, the yyyy-MM-dd part of that
        /// layout, so main and sub records of one day share a list. A timeStamp shorter than ten
        /// characters makes Substring throw.
        /// </summary>
        private void MergeDataToSameDay(Dictionary<string, List<CalculateData>> data, List<CalculateData> list)
        {
            if (list != null && list.Count > 0)
            {
                foreach (CalculateData one in list)
                {
                    string day = one.timeStamp.Substring(0, 10);
                    if (data.ContainsKey(day))
                    {
                        data[day].Add(one);
                    }
                    else
                    {
                        List<CalculateData> calculateData = new List<CalculateData>();
                        calculateData.Add(one);
                        data.Add(day, calculateData);
                    }
                }
            }
        }
    }
}
