/*
 * Holds names shared by the mode module: category labels, the registry locations and value names
 * for three mode sources, record and processing file names, event and blob names, and enums for
 * return codes, error codes and each source's mode values.
 */
namespace Evritra.Modern.Plugins.BelreNia.Modules.ModeModule
{
    internal class ModeConstants
    {
        // Category
        public static readonly string Category = "Hardware";

        // Subcategory
        public static readonly string Subcategory = "ModeUsage";

        /// <summary>
        /// Each source appears twice, once as a subkey path without a hive and once as a full path
        /// starting with its hive name, with the value name kept separately; both paths of a source
        /// must change together.
        /// </summary>
        internal sealed class RegistryConfig
        {
            // keys
            public const string MSModeRegistrySubKey = "Software\\Microsoft\\Windows\\CurrentVersion\\ImmersiveShell";
            public const string EvritraThinkModeRegistrySubKey = "SYSTEM\\CurrentControlSet\\Services\\IBMPMSVC\\Transform\\CurrentStatus";
            public const string YMCModeRegistrySubKey = "SOFTWARE\\Evritra\\MoccaMode";
            public const string MSModeRegistryKey = "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\ImmersiveShell";
            public const string EvritraThinkModeRegistryKey = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\IBMPMSVC\\Transform\\CurrentStatus";
            public const string YMCModeRegistryKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Evritra\\MoccaMode";

            public const string MSModeKeyName = "TabletMode";
            public const string EvritraThinkModeKeyName = "MM";            
            public const string YMCModeKeyName = "Mode";            
        }

        /// <summary>
        /// Name of the custom item and of the parameter that holds its activity blob.
        /// </summary>
        internal sealed class ConfigFile
        {
            // Custom Items
            public static readonly string CustomItemName = "ModeActivity";

            // Parameters
            public static readonly string CustomParamSessionActivityBlob = "ModeActivityBlob";
        }

        /// <summary>
        /// Members take implicit values 0 to 3, as the trailing notes show, so inserting a member
        /// shifts every later value.
        /// </summary>
        public enum ReturnCodes
        {
            OkToTransmitMetrics,                    //  0
            NotTimeToTransmitMetrics,               //  1
            NoMetricsToReport,                      //  2
            ExceptionThrown                         //  3
        }

        /// <summary>
        /// Each of the two sources has a .csv record file and a .txt processing file, while app
        /// information uses a single processing file.
        /// </summary>
        public const string MSRecordDataFile = "MSModeActivity.csv";
        public const string EvritraRecordDataFile = "EvritraModeActivity.csv";
        public const string MSProcessingDataFile = "MSModeActivity.txt";
        public const string EvritraProcessingDataFile = "EvritraModeActivity.txt";
        public const string AppInfoProcessingDataFile = "AppInfoInMode.txt";

        /// <summary>
        /// Same string as the DataMember name of ModeInfo.modeArrays.
        /// </summary>
        public const string ModeUsageEventName = "mode_info";
        public const string ModeUsageBlob = "mode_blob";
        public enum MSModes
        {
            desktop = 0,
            tablet = 1
        }

        /// <summary>
        /// The same names carry different numbers across these enums, for example tablet is 1 in
        /// MSModes, 2 in YMCModes and 3 in ThinkModes, so a raw value must be read with the enum of
        /// its own source.
        /// </summary>
        public enum YMCModes
        {
            unknown = 0,
            laptop = 1,
            tablet = 2,
            stand = 3,
            tend = 4
        }

        public enum ThinkModes
        {
            unknown = 0,
            laptop = 1,
            flat = 2,
            tablet = 3,
            stand = 4,
            tent = 5
        }

        // Error Codes
        internal enum ErrorCodes
        {
            /// <summary>
            /// Numbering starts explicitly at 1, so no error code has the value 0.
            /// </summary>
            NotFoundInConfigFile = 1,
            ExceptionThrownInProcessSysInfo = 2,
            ExceptionThrownInGetDeviceMetricsData = 3,
            ExceptionThrownInWriteNewRecord = 4,
            ExceptionThrownInDeleteModeProcessingFile = 5,
            ExceptionCaughtInLogModeActivityEvent = 6,
            ExceptionThrownInRenameModeDataFile = 7,
            ExceptionCaughtInLoadRawData = 8
        }
    }
}
