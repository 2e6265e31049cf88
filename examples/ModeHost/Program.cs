// Example host: does the host's part for the mode module and no more.
using System;
using BelreNia.DMCore.Win32Events;
using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.Modules.ModeModule;

namespace ModeHost
{
    internal static class Program
    {
        private static void Main()
        {
            InvisibleForm form = new InvisibleForm();
            // Constructing the module writes an opening line for each mode source whose registry
            // value is set, as the start test checks.
            ModeProcessor module = new ModeProcessor("ModeModule");
            // Hands the module's shutdown action to the form; the RunShutdownActions call at the
            // end fires it, writing a closing line for each source.
            module.SetEventsCallback(form);
            Console.WriteLine("Recording mode changes; press Enter to report.");
            Console.ReadLine();

            DeviceMetricsData data = new DeviceMetricsData();
            // False, with no event, when nothing was recorded; otherwise each event's mode_blob
            // property holds the report as JSON.
            bool reported = module.GetDeviceMetricsData(ref data);
            Console.WriteLine("Reported: {0}, ReturnCode: {1}", reported, data.ReturnCode);
            foreach (DeviceMetricsEvent metricsEvent in data.Events)
            {
                Console.WriteLine("{0}/{1}/{2}: {3}", metricsEvent.Category, metricsEvent.Subcategory,
                    metricsEvent.Name, metricsEvent.Properties["mode_blob"]);
            }
            form.RunShutdownActions(0);
        }
    }
}
