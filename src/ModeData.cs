/*
 * Defines the data contract types for serialized mode usage: ModeInfo holds ModeArray entries,
 * each a timeStamp with ModeData items that carry a mode, a type, a duration as text and AppInfo
 * entries. CalculateData is the working record used by CalculateModeData, with data1 and data2 as
 * its key and state, duration as its accumulated time and subList as its per-sub totals. Each copy
 * constructor copies values but shares the original's list, and a null original yields the same
 * state as the default constructor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Evritra.Modern.Plugins.BelreNia.Modules.ModeModule
{
    /// <summary>
    /// With no access modifier this class is internal, unlike the other contract types here.
    /// </summary>
    [Serializable]
    [DataContract]
    sealed class ModeInfo
    {
        /// <summary>
        /// DataMember names fix the serialized names, so renaming a property leaves the serialized
        /// form unchanged.
        /// </summary>
        [DataMember(Name = "mode_info")]
        public ModeArray[] modeArrays { get; set; }
    }

    [Serializable]
    [DataContract]
    public sealed class ModeArray
    {
        [DataMember(Name = "timeStamp")]
        public string timeStamp { get; set; }

        [DataMember(Name = "mode_list")]
        public List<ModeData> modeList { get; set; }

        public ModeArray()
        {
            this.timeStamp = string.Empty;
            this.modeList = new List<ModeData>();
        }

        public ModeArray(ModeArray orig)
        {
            if (orig == null)
            {
                this.timeStamp = string.Empty;
                this.modeList = new List<ModeData>();
            }
            else
            {
                this.timeStamp = orig.timeStamp;
                // The copy shares modeList with orig, so adding to either list changes both.
                this.modeList = orig.modeList;
            }
        }
    }

    [Serializable]
    [DataContract]
    public sealed class ModeData
    {
        [DataMember(Name = "mode")]
        public string mode { get; set; }

        [DataMember(Name = "type")]
        public string type { get; set; }

        /// <summary>
        /// Held as a string here, while CalculateData keeps its duration as a TimeSpan.
        /// </summary>
        [DataMember(Name = "duration")]
        public string duration { get; set; }

        [DataMember(Name = "app_list")]
        public List<AppInfo> appList { get; set; }

        public ModeData()
        {
            this.mode = string.Empty;
            this.type = string.Empty;
            this.duration = string.Empty;
            this.appList = new List<AppInfo>();
        }

        public ModeData(ModeData orig)
        {
            if (orig == null)
            {
                this.mode = string.Empty;
                this.type = string.Empty;
                this.duration = string.Empty;
                this.appList = new List<AppInfo>();
            }
            else
            {
                this.mode = orig.mode;
                this.type = orig.type;
                this.duration = orig.duration;
                // The copy shares appList with orig.
                this.appList = orig.appList;
            }
        }
    }

    public sealed class CalculateData
    {
        /// <summary>
        /// Must keep one fixed-width layout, because CalculateModeData both parses it and sorts by
        /// string comparison.
        /// </summary>
        public string timeStamp { set; get; }

        public string type { get; set; }
        public string data1 { get; set; }
        /// <summary>
        /// CalculateModeData opens an interval only on "1" and ends one for the same data1 only on
        /// "0".
        /// </summary>
        public string data2 { get; set; }

        public TimeSpan duration { set; get; }

        public List<CalculateData> subList { set; get; }

        public CalculateData()
        {
            this.type = string.Empty;
            this.data1 = string.Empty;
            this.data2 = string.Empty;
            this.timeStamp = string.Empty;
            this.duration = new TimeSpan(0);
            this.subList = new List<CalculateData>();
        }

        public CalculateData(CalculateData orig)
        {
            if (orig == null)
            {
                this.type = string.Empty;
                this.data1 = string.Empty;
                this.data2 = string.Empty;
                this.timeStamp = string.Empty;

                this.duration = new TimeSpan(0);
                this.subList = new List<CalculateData>();
            }
            else
            {
                this.type = orig.type;
                this.data1 = orig.data1;
                this.data2 = orig.data2;
                this.timeStamp = orig.timeStamp;

                // subList is shared with orig, so merging sub time into either record changes both
                // lists.
                this.subList = orig.subList;
                this.duration = orig.duration;
            }
        }
    }

    [Serializable]
    [DataContract]
    public sealed class AppInfo
    {
        [DataMember(Name = "app_name")]
        public string appName { get; set; }

        [DataMember(Name = "process_name")]
        public string processName { get; set; }

        [DataMember(Name = "duration")]
        public string duration { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so it is not part of the data contract.
        /// </summary>
        public string timeStamp { get; set; }

        public AppInfo()
        {
            this.appName = string.Empty;
            this.duration = string.Empty;
            this.processName = string.Empty;
            this.timeStamp = string.Empty;
        }

        public AppInfo(AppInfo orig)
        {
            if (orig == null)
            {
                this.appName = string.Empty;
                this.duration = string.Empty;
                this.processName = string.Empty;
                this.timeStamp = string.Empty;
            }
            else
            {
                this.appName = orig.appName;
                this.duration = orig.duration;
                this.processName = orig.processName;
                this.timeStamp = orig.timeStamp;
            }
        }
    }
}
