// Stand-in (host part) for the host framework's module base and the metrics types it hands to modules.
using System.Collections.Generic;
using System.IO;
using BelreNia.DMCore;
using BelreNia.DMCore.Utilities;
using BelreNia.DMCore.Win32Events;

namespace Evritra.Modern.Plugins.BelreNia.DMCore
{
    public abstract class ModuleBase
    {
        protected readonly string userDataFolder;
        protected readonly DebugLoggingAgent debugLoggingAgent;
        protected readonly ErrorReportingAgent errorReportingAgent;

        // The host's flag gets no behaviour here.
        protected ModuleBase(string moduleName, bool hostFlag)
        {
            this.userDataFolder = Path.Combine(SystemUtilities.DataRoot, moduleName);
            Directory.CreateDirectory(this.userDataFolder);
            this.debugLoggingAgent = new DebugLoggingAgent();
            this.errorReportingAgent = new ErrorReportingAgent();
        }

        public virtual void SetEventsCallback(InvisibleForm form)
        {
        }

        /// <summary>
        /// How the host asks a module for its activity data.
        /// </summary>
        public bool GetDeviceMetricsData(ref DeviceMetricsData metricsData, DeviceMetricsConfiguration.CustomSetting customSetting = null)
        {
            return this.ReportActivityData(ref metricsData, customSetting);
        }

        protected abstract bool ReportActivityData(ref DeviceMetricsData metricsData,
            DeviceMetricsConfiguration.CustomSetting customSetting = null);
    }

    public sealed class DeviceMetricsData
    {
        public List<DeviceMetricsEvent> Events { get; } = new List<DeviceMetricsEvent>();

        // 0 is ok.
        public int ReturnCode { get; set; }
    }

    public sealed class DeviceMetricsEvent
    {
        public DeviceMetricsEvent(string category, string subcategory, string name, Dictionary<string, string> properties)
        {
            this.Category = category;
            this.Subcategory = subcategory;
            this.Name = name;
            this.Properties = properties;
        }

        public string Category { get; }
        public string Subcategory { get; }
        public string Name { get; }
        public Dictionary<string, string> Properties { get; }
    }

    public sealed class DeviceMetricsConfiguration
    {
        public sealed class CustomSetting
        {
        }
    }
}
