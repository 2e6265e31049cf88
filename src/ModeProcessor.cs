/*
 * Records changes to mode values in one current-user registry key and one of two local-machine
 * keys, and reports how long each mode was in use. Each change, the startup read, each report and
 * shutdown append a "timestamp,mode,active" line to a record file. At report time,
 * ReportActivityData renames each record file onto its processing file, reads and deletes the
 * lines, maps the numbers to enum names and passes them with app records to CalculateModeData. The
 * results are converted to ModeArray, ModeData and AppInfo objects, serialized to JSON and added
 * as a metrics event. The support flags set in InitializeMonitorMode control every later step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.DMCore.Serializers;
using BelreNia.DMCore;
using BelreNia.DMCore.Utilities;
using BelreNia.DMCore.Win32Events;
using Evritra.Modern.Utilities.Services.Logging;
using static BelreNia.DMCore.Utilities.RegistryEx;

namespace Evritra.Modern.Plugins.BelreNia.Modules.ModeModule
{
    public sealed class ModeProcessor : ModuleBase
    {
        #region Field
        /// <summary>
        /// Record files collect new lines as changes happen, while the matching processing files
        /// receive those lines when a record file is renamed onto them at report time. This keeps
        /// reading separate from ongoing writes.
        /// </summary>
        private SyncLockFile mMSModeRecordFile = null;
        private SyncLockFile mMSModeProcessingFile = null;
        private SyncLockFile mEvritraModeRecordFile = null;
        private SyncLockFile mEvritraModeProcessingFile = null;
        private SyncLockFile mAppInfoProcessingFile = null;

        /// <summary>
        /// Both current modes start as "-1" and are then replaced by the raw registry strings. The
        /// change handlers compare them by string equality to skip repeated notifications.
        /// </summary>
        private string mCurrentMSMode = "-1";
        private string mCurrentEvritraMode = "-1";
        /// <summary>
        /// 0 means neither local-machine key was found, 1 the first key and 2 the second, and -1
        /// that the value read was empty. Only 1 and 2 enable monitoring, shutdown records and
        /// reporting for this source.
        /// </summary>
        private int mEvritraSupportMode = 0;
        private bool bMSModeSupport = false;

        private RegistryMonitor mMSRegistryMonitor = null;
        private RegistryMonitor mEvritraRegistryMonitor = null;
        #endregion

        #region Constructor
        public ModeProcessor(string moduleName) : base(moduleName, false)
        {
            // Files are created before monitoring starts because InitializeMonitorMode writes the
            // first record lines into them.
            InitializeLocalFiles(userDataFolder);
            InitializeMonitorMode();
        }

        /// <summary>
        /// The finalizer stops whichever registry monitors were created; the Evritra monitor is
        /// null unless a supported key was found.
        /// </summary>
        ~ModeProcessor()
        {
            if (null != this.mMSRegistryMonitor)
            {
                this.mMSRegistryMonitor.Stop();
            }

            if (null != this.mEvritraRegistryMonitor)
            {
                this.mEvritraRegistryMonitor.Stop();
            }
        }
        #endregion

        #region Public Methods
        public override void SetEventsCallback(InvisibleForm form)
        {
            // Registers OnShutdown so a closing record with active flag "0" is written when the
            // host shuts down.
            form.AddShutdownAction(this.OnShutdown);
        }
        #endregion

        #region Private Methods
        private void InitializeMonitorMode()
        {
            try
            {
                this.bMSModeSupport = HCUR.X64.IsExist(ModeConstants.RegistryConfig.MSModeRegistrySubKey);
                // The first key is checked first, so if both keys exist the support mode is 1.
                if (HKLM.X64.IsExist(ModeConstants.RegistryConfig.EvritraThinkModeRegistrySubKey))
                {
                    this.mEvritraSupportMode = 1;
                }
                else if (HKLM.X64.IsExist(ModeConstants.RegistryConfig.YMCModeRegistrySubKey))
                {
                    this.mEvritraSupportMode = 2;
                }
                // This read depends on mEvritraSupportMode being set already. When it is 0,
                // GetEvritraRegValue returns "", so the mode becomes -1 and no Evritra monitor is
                // created.
                this.mCurrentEvritraMode = GetEvritraRegValue();
                if (string.IsNullOrEmpty(this.mCurrentEvritraMode))
                {
                    this.mEvritraSupportMode = -1;
                }

                if (this.bMSModeSupport)
                {
                    // The starting value is recorded before the monitor starts, so every period
                    // begins with a known mode line.
                    this.mCurrentMSMode = GetMSRegValue();
                    AddNewModeData(mMSModeRecordFile, this.mCurrentMSMode);
                    mMSRegistryMonitor = new RegistryMonitor(RegistryHive.CurrentUser, ModeConstants.RegistryConfig.MSModeRegistrySubKey);
                    mMSRegistryMonitor.RegChanged += this.OnMSModeRegChanged;
                    this.mMSRegistryMonitor.Start();
                }

                if (this.mEvritraSupportMode == 1)
                {
                    this.mEvritraRegistryMonitor = new RegistryMonitor(RegistryHive.LocalMachine, ModeConstants.RegistryConfig.EvritraThinkModeRegistrySubKey);
                }
                else if (this.mEvritraSupportMode == 2)
                {
                    this.mEvritraRegistryMonitor = new RegistryMonitor(RegistryHive.LocalMachine, ModeConstants.RegistryConfig.YMCModeRegistrySubKey);
                }

                // A monitor exists only for support modes 1 and 2, so the baseline line and the
                // change handler are tied to it.
                if (null != this.mEvritraRegistryMonitor)
                {
                    AddNewModeData(mEvritraModeRecordFile, this.mCurrentEvritraMode);
                    this.mEvritraRegistryMonitor.RegChanged += this.OnEvritraModeRegChanged;
                    this.mEvritraRegistryMonitor.Start();
                }
            }
            catch (InvalidEnumArgumentException exe)
            {
                // Only these two exception types are caught here; any other exception propagates
                // out of the constructor.
                Logger.Log(Logger.LogSeverity.Error, "Initialize Local Files throws an Exception in InitializeMonitorMode, " + exe.Message);
            }
            catch (ObjectDisposedException exo)
            {
                Logger.Log(Logger.LogSeverity.Error, "Initialize Local Files throws an Exception in InitializeMonitorMode, " + exo.Message);
            }
        }

        private void InitializeLocalFiles(string folder)
        {
            try
            {
                this.mMSModeRecordFile = new SyncLockFile(Path.Combine(folder, ModeConstants.MSRecordDataFile));
                this.mMSModeProcessingFile = new SyncLockFile(Path.Combine(folder, ModeConstants.MSProcessingDataFile));

                this.mEvritraModeRecordFile = new SyncLockFile(Path.Combine(folder, ModeConstants.EvritraRecordDataFile));
                this.mEvritraModeProcessingFile = new SyncLockFile(Path.Combine(folder, ModeConstants.EvritraProcessingDataFile));
                this.mAppInfoProcessingFile = new SyncLockFile(Path.Combine(folder, ModeConstants.AppInfoProcessingDataFile));
            }
            catch (ArgumentException exe)
            {
                // If a path is rejected, the file fields after the failing one stay null.
                Logger.Log(Logger.LogSeverity.Error, "Initialize Local Files throws an Exception in ModeModuleProcessor, error is " + exe.Message);
            }
        }

        /// <summary>
        /// Writes the current modes again with active "0", marking the end of the running period
        /// for each supported source.
        /// </summary>
        public void OnShutdown(int signal)
        {
            if (this.bMSModeSupport)
            {
                AddNewModeData(mMSModeRecordFile, this.mCurrentMSMode,"0");
            }
            if (this.mEvritraSupportMode == 1 || this.mEvritraSupportMode == 2)
            {
                AddNewModeData(mEvritraModeRecordFile, this.mCurrentEvritraMode, "0");
            }
        }

        /// <summary>
        /// Reads and deletes every line of the given file, so records are consumed once. Only lines
        /// with exactly three comma-separated fields become entries; a line with a fourth field is
        /// dropped. A line is also skipped when its mode cannot be mapped (GetEnumType returns "")
        /// or when ParseDate returns DateTime.MinValue, which is treated as a parse failure.
        /// </summary>
        public List<CalculateData> LoadModeData(SyncLockFile lockFile, bool bMSMode = true)
        {
            List<string> listRecords = lockFile.ReadAllAndDelete();
            List<CalculateData> allRecords = new List<CalculateData>();
            if(null != listRecords && listRecords.Count > 0)
            {
                foreach(string record in listRecords)
                {
                    if(!string.IsNullOrEmpty(record))
                    {
                        string[] dataItems = record.Split(',');
                        if(dataItems.Length == 3)
                        {
                            // For the Evritra source, the mapping uses the current
                            // mEvritraSupportMode, so the enum depends on which key was found at
                            // startup.
                            string modeType = GetEnumType(dataItems[1],bMSMode);
                            if (string.IsNullOrEmpty(modeType))
                            {
                                continue;
                            }
                            DateTime rcdTimeStamp = SystemUtilities.ParseDate(dataItems[0]);
                            if(rcdTimeStamp != DateTime.MinValue)
                            {
                                CalculateData cd = new CalculateData();
                                // Timestamps are re-emitted in one fixed format no matter how the
                                // line spelled them.
                                cd.timeStamp = rcdTimeStamp.ToString("yyyy-MM-ddTHH:mm:ss");
                                cd.type = bMSMode ? "Microsoft" : "Evritra";
                                cd.data1 = modeType;
                                cd.data2 = dataItems[2];
                                allRecords.Add(cd);
                            }
                        }
                    }
                }
            }
            return allRecords;
        }

        /// <summary>
        /// Consumes the processing app-info file the same way as LoadModeData, but accepts three or
        /// more fields and ignores any beyond the third. Field 1 becomes data1 and field 2 becomes
        /// data2.
        /// </summary>
        public List<CalculateData> LoadAppData()
        {
            List<string> listRecords = mAppInfoProcessingFile.ReadAllAndDelete();
            List<CalculateData> allAppData = new List<CalculateData>();
            if(null != listRecords && listRecords.Count > 0)
            {
                foreach(string record in listRecords)
                {
                    if(!string.IsNullOrEmpty(record))
                    {
                        string[] dataItems = record.Split(',');
                        if(dataItems.Length >= 3)
                        {
                            DateTime rcdTimeStamp = SystemUtilities.ParseDate(dataItems[0]);
                            if (rcdTimeStamp != DateTime.MinValue)
                            {
                                CalculateData cd = new CalculateData();
                                cd.timeStamp = rcdTimeStamp.ToString("yyyy-MM-ddTHH:mm:ss");
                                cd.type = CalculateModeData.SUB_FLAG;
                                cd.data1 = dataItems[1];
                                cd.data2 = dataItems[2];
                                allAppData.Add(cd);
                            }
                        }
                    }
                }
            }
            return allAppData;
        }
        #endregion

        #region Override Methods
        protected override bool ReportActivityData(ref DeviceMetricsData metricsData, 
            DeviceMetricsConfiguration.CustomSetting customSetting = null)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            SystemUtilities.LogMethodEntry(debugLoggingAgent, methodName, false);
            bool bFlag = false;
            try
            {
                // First rename app info file to make AppInfo available
                List<CalculateData> listAppInfo = null;
                // App data is loaded first because both mode calculations below take it. It stays
                // null when the rename fails.
                if(RenameAppInfoFile())
                {
                    listAppInfo = LoadAppData();
                }

                // One calculator instance serves both sources.
                CalculateModeData calculateMode = new CalculateModeData();
                // Second start rename MS file if is exist
                if (RenameMSFile())
                {
                    List<CalculateData> listMSModeData = LoadModeData(mMSModeProcessingFile);
                    Dictionary<string, List<CalculateData>> data = calculateMode.CalculateModeDurationTime(listMSModeData, listAppInfo);
                    List<ModeArray> supportedMSModeInfo = ConvertCalculateDataToModeArray(data);

                    var metricsEvent = GetMetricsEventByModeInfo(supportedMSModeInfo);
                    if (null != metricsEvent)
                    {
                        metricsData.Events.Add(metricsEvent);
                        metricsData.ReturnCode = (int)ModeConstants.ReturnCodes.OkToTransmitMetrics;
                        bFlag = true;
                    }
                    // After the record file has been consumed, the current mode is written again
                    // so the next period starts with a baseline line.
                    AddNewModeData(mMSModeRecordFile, this.mCurrentMSMode);
                }

                // Third start rename Evritra file if is exist
                if (RenameEvritraFile())
                {
                    List<CalculateData> listEvritraModeData = LoadModeData(mEvritraModeProcessingFile, false);
                    Dictionary<string, List<CalculateData>> data = calculateMode.CalculateModeDurationTime(listEvritraModeData, listAppInfo);
                    List<ModeArray> supportedEvritraModeInfo = ConvertCalculateDataToModeArray(data);

                    var metricsEvent = GetMetricsEventByModeInfo(supportedEvritraModeInfo);
                    if (null != metricsEvent)
                    {
                        metricsData.Events.Add(metricsEvent);
                        metricsData.ReturnCode = (int)ModeConstants.ReturnCodes.OkToTransmitMetrics;
                        bFlag = true;
                    }
                    AddNewModeData(mEvritraModeRecordFile, this.mCurrentEvritraMode);
                }
            }
            catch (Exception exc)
            {
                // Any exception is logged here. bFlag keeps whatever value it had, so an event
                // added before the failure is still reported as true.
                Logger.Log(Logger.LogSeverity.Error, "Exception Occurred in " + methodName + ", error: " + exc.Message);
                this.errorReportingAgent.LogError((int)ModeConstants.ErrorCodes.ExceptionThrownInGetDeviceMetricsData);
            }
            return bFlag;
        }

        /// <summary>
        /// Returns null for a null or empty list, which is what ConvertCalculateDataToModeArray
        /// yields when no group has entries. In that case no event is added.
        /// </summary>
        private DeviceMetricsEvent GetMetricsEventByModeInfo(List<ModeArray> list)
        {
            if(null != list && list.Count > 0)
            {
                ModeInfo modeInfo = new ModeInfo() { modeArrays=list.ToArray()};
                string json = JsonSerializer.Serialize(modeInfo);
                Dictionary<string, string> properties = new Dictionary<string, string> { { ModeConstants.ModeUsageBlob, json } };
                return new DeviceMetricsEvent(ModeConstants.Category, ModeConstants.Subcategory, ModeConstants.ModeUsageEventName, properties);
            }
            return null;
        }
        #endregion

        #region Convert Method
        /// <summary>
        /// Each dictionary key becomes a ModeArray timestamp, and groups with no entries are
        /// skipped. The method returns null for a null or empty dictionary, but returns an empty
        /// list when every group is empty.
        /// </summary>
        public List<ModeArray> ConvertCalculateDataToModeArray(Dictionary<string, List<CalculateData>> data)
        {
            if(null != data && data.Count > 0)
            {
                List<ModeArray> modeArrays = new List<ModeArray>();
                foreach(KeyValuePair<string, List<CalculateData>> kvp in data)
                {
                    if(kvp.Value.Count > 0)
                    {
                        ModeArray modeArray = new ModeArray();
                        modeArray.timeStamp = kvp.Key;
                        modeArray.modeList = ConvertCalculateDataToModeData(kvp.Value);
                        modeArrays.Add(modeArray);
                    }
                }
                return modeArrays;
            }
            return null;
        }

        /// <summary>
        /// Copies each calculated entry into a ModeData, taking the mode name from data1. It
        /// attaches an app list only when the entry has sub-entries.
        /// </summary>
        public List<ModeData> ConvertCalculateDataToModeData(List<CalculateData> data)
        {
            List<ModeData> modeDatas = new List<ModeData>();
            foreach(CalculateData d in data)
            {
                ModeData modeData = new ModeData();
                // Prints the total hours, so whole days are kept. For example, 1.02:03:04 becomes
                // "26:03:04".
                modeData.duration = ((int)d.duration.TotalHours).ToString("00") + d.duration.ToString("\\:mm\\:ss");
                modeData.type = d.type;
                modeData.mode = d.data1;
                if(d.subList != null && d.subList.Count > 0)
                {
                    modeData.appList = ConvertCalculateDataToAppInfo(d.subList);
                }
                modeDatas.Add(modeData);
            }
            return modeDatas;
        }

        /// <summary>
        /// Entries whose duration is zero or negative are skipped. Note that appName is set before
        /// this check, so the object is simply discarded.
        /// </summary>
        public List<AppInfo> ConvertCalculateDataToAppInfo(List<CalculateData> data)
        {
            List<AppInfo> appInfos = new List<AppInfo>();
            foreach(CalculateData d in data)
            {
                AppInfo appInfo = new AppInfo();
                appInfo.appName = d.data1;
                if(d.duration.TotalSeconds <= 0)
                {
                    continue;
                }
                // Uses the same hours format as ModeData; for example, 0.00:45:10 becomes
                // "00:45:10".
                appInfo.duration = ((int)d.duration.TotalHours).ToString("00") + d.duration.ToString("\\:mm\\:ss");
                appInfo.processName = d.data2;
                appInfos.Add(appInfo);
            }
            return appInfos;
        }
        #endregion

        #region File Methods
        /// <summary>
        /// Short-circuit evaluation means no rename is attempted when the current-user key was not
        /// found at startup.
        /// </summary>
        public bool RenameMSFile()
        {
            return this.bMSModeSupport && mMSModeRecordFile.RenamelFile(mMSModeProcessingFile.GetStoreFile());
        }

        /// <summary>
        /// Only support modes 1 and 2 allow the rename; 0 and -1 return false.
        /// </summary>
        public bool RenameEvritraFile()
        {
            return (this.mEvritraSupportMode == 1 || this.mEvritraSupportMode == 2)
                 && mEvritraModeRecordFile.RenamelFile(mEvritraModeProcessingFile.GetStoreFile());
        }

        /// <summary>
        /// The source file is the shared instance from SyncLockFile.GetSharedInstance, not a file
        /// this class created. It is renamed onto mAppInfoProcessingFile's store path only when at
        /// least one mode source is supported.
        /// </summary>
        public bool RenameAppInfoFile()
        {
            if (this.bMSModeSupport || this.mEvritraSupportMode == 1 || this.mEvritraSupportMode == 2)
            {
                SyncLockFile appInfoFile = SyncLockFile.GetSharedInstance();
                if (null != appInfoFile)
                {
                    return appInfoFile.RenamelFile(mAppInfoProcessingFile.GetStoreFile());
                }
            }
            return false;
        }
        #endregion

        #region Common Methods
        /// <summary>
        /// Converts the stored number to an enum name. Enum.ToObject accepts values the enum does
        /// not define, in which case ToString gives the number itself, so only text that does not
        /// parse yields "". The result is also "" for the Evritra source when the support mode is
        /// neither 1 nor 2.
        /// </summary>
        public string GetEnumType(string mode,bool bMSMode)
        {
            try
            {
                // Convert.ToInt32 throws FormatException for non-numeric text such as "" and
                // OverflowException for values outside Int32; both are caught below and yield "".
                int tempMode = Convert.ToInt32(mode);
                if (bMSMode)
                {
                    object msMode = Enum.ToObject(typeof(ModeConstants.MSModes), tempMode);
                    if (null != msMode)
                    {
                        return msMode.ToString();
                    }
                }
                else
                {
                    if (this.mEvritraSupportMode == 1)
                    {
                        object ibmMode = Enum.ToObject(typeof(ModeConstants.ThinkModes), tempMode);
                        if (null != ibmMode)
                        {
                            return ibmMode.ToString();
                        }
                    }
                    else if (this.mEvritraSupportMode == 2)
                    {
                        object ymcMode = Enum.ToObject(typeof(ModeConstants.YMCModes), tempMode);
                        if (null != ymcMode)
                        {
                            return ymcMode.ToString();
                        }
                    }
                }
            }
            catch (FormatException exp)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in GetEnumType, error is " + exp.Message);
            }
            catch (OverflowException exo)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in GetEnumType, error is " + exo.Message);
            }
            catch (ArgumentException exa)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in GetEnumType, error is " + exa.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes one line in the "timestamp,mode,active" format that LoadModeData expects. The
        /// active flag defaults to "1", and OnShutdown passes "0".
        /// </summary>
        private void AddNewModeData(SyncLockFile recordFile, string mode, string active = "1")
        {
            try
            {
                // The timestamp uses local time, so LoadModeData reparses it with
                // SystemUtilities.ParseDate.
                string newRecord = string.Format("{0},{1},{2}", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),mode,active);
                recordFile.WriteLine(newRecord);
            }
            catch (Exception exp)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception Occurred in AddNewModeData, error is " + exp.Message);
                // Write failures are logged and reported but not rethrown, so a failed write never
                // stops a report or a change handler.
                this.errorReportingAgent.LogError((int)ModeConstants.ErrorCodes.ExceptionThrownInWriteNewRecord);
            }
        }

        /// <summary>
        /// Registry notifications can arrive without a value change. A line is written only when
        /// the new string differs from the cached one, so duplicates are not recorded.
        /// </summary>
        private void OnMSModeRegChanged(object sender,EventArgs e)
        {
            string newMode = GetMSRegValue();
            if(newMode != this.mCurrentMSMode)
            {
                this.mCurrentMSMode = newMode;
                AddNewModeData(mMSModeRecordFile, newMode);
            }            
        }

        private void OnEvritraModeRegChanged(object sender, EventArgs e)
        {
            string newMode = GetEvritraRegValue();
            if (newMode != this.mCurrentEvritraMode)
            {
                this.mCurrentEvritraMode = newMode;
                AddNewModeData(mEvritraModeRecordFile, newMode);
            }
        }

        /// <summary>
        /// Reads from the current-user hive when buser is true and from the local-machine hive
        /// otherwise, through the 64-bit view. A missing value gives "".
        /// </summary>
        private string GetRegValue(string keyPath, string keyName, bool buser = false)
        {
            object readVal = buser ? HCUR.X64.Get(keyPath,keyName) : HKLM.X64.Get(keyPath,keyName);
            if (null != readVal)
            {
                return readVal.ToString();
            }
            return "";
        }

        private string GetMSRegValue()
        {
            return GetRegValue(ModeConstants.RegistryConfig.MSModeRegistrySubKey, ModeConstants.RegistryConfig.MSModeKeyName, true);
        }

        /// <summary>
        /// Which key and value name are read depends on mEvritraSupportMode, and any mode other
        /// than 1 or 2 returns "".
        /// </summary>
        private string GetEvritraRegValue()
        {
            if (this.mEvritraSupportMode == 1)
            {
                return GetRegValue(ModeConstants.RegistryConfig.EvritraThinkModeRegistrySubKey, ModeConstants.RegistryConfig.EvritraThinkModeKeyName);
            }
            else if(this.mEvritraSupportMode == 2)
            {
                return GetRegValue(ModeConstants.RegistryConfig.YMCModeRegistrySubKey, ModeConstants.RegistryConfig.YMCModeKeyName);
            }
            return "";
        }
        #endregion
    }
}
