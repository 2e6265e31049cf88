/*
 * Runs ModeProcessor against Mono's registry and its module folder: the fixture clears the three
 * mode-source keys around each test, and each test sets values, builds a module, then checks the
 * csv files it writes or the event it reports. Recorded lines read "timestamp,mode,active", and in
 * the cases shown a source writes active 1 when it opens or changes and 0 at shutdown. The polling
 * and sleeps are there because the registry monitor reports changes from its own thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BelreNia.DMCore.Utilities;
using BelreNia.DMCore.Win32Events;
using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.Modules.ModeModule;
using Microsoft.Win32;
using Xunit;

// The registry and the shared app-info file are global, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModeModule.Tests
{
    /// <summary>
    /// Sets the mode sources in Mono's registry and gives each test a fresh module folder.
    /// </summary>
    public abstract class RegistryFixture : IDisposable
    {
        protected const string MSKey = @"Software\Microsoft\Windows\CurrentVersion\ImmersiveShell";
        protected const string ThinkKey = @"SYSTEM\CurrentControlSet\Services\IBMPMSVC\Transform\CurrentStatus";
        protected const string MoccaKey = @"SOFTWARE\Evritra\MoccaMode";

        protected RegistryFixture()
        {
            // xUnit builds a new fixture for each test and disposes it afterwards, so clearing
            // here as well removes keys left by a run that stopped before its Dispose.
            this.Dispose();
        }

        public void Dispose()
        {
            // Passing false makes a missing key no error; the IBMPMSVC parent is removed rather
            // than ThinkKey, so none of the keys that Registry.SetValue created along that path
            // remain.
            Registry.CurrentUser.DeleteSubKeyTree(MSKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\IBMPMSVC", false);
            Registry.LocalMachine.DeleteSubKeyTree(MoccaKey, false);
        }

        protected static void SetTabletMode(int value)
        {
            // Registry.SetValue stores the int as a DWORD and creates the key path when it is
            // missing.
            Registry.SetValue(@"HKEY_CURRENT_USER\" + MSKey, "TabletMode", value);
        }

        protected static string Folder(string moduleName)
        {
            // Same path that ModuleBase's constructor builds and creates: the BelreNia data root
            // under local application data, then the module name.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelreNia", moduleName);
        }

        protected static ModeProcessor NewModule(string moduleName)
        {
            // Removing the folder first keeps files from earlier runs from adding lines; the
            // module's constructor creates it again.
            if (Directory.Exists(Folder(moduleName)))
            {
                Directory.Delete(Folder(moduleName), true);
            }
            return new ModeProcessor(moduleName);
        }

        protected static string[] Lines(string moduleName, string file)
        {
            // File.ReadAllLines throws when the module has not written the file.
            return File.ReadAllLines(Path.Combine(Folder(moduleName), file));
        }

        /// <summary>
        /// Asserts a "timestamp,mode,active" line stamped now.
        /// </summary>
        protected static void AssertNowLine(string line, string modeAndActive)
        {
            string[] items = line.Split(',');
            Assert.Equal(modeAndActive, items[1] + "," + items[2]);
            // A stamp from the last 30 seconds passes (one from 5 s ago gives 00:00:05); a future
            // stamp gives a negative span and fails.
            Assert.InRange(DateTime.Now - DateTime.Parse(items[0]), TimeSpan.Zero, TimeSpan.FromSeconds(30));
        }
    }

    public class ModeProcessorTests : RegistryFixture
    {
        [Fact]
        public void StartWritesOpeningLineForEachSource()
        {
            SetTabletMode(1);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + MoccaKey, "Mode", 3);

            NewModule("ProcessorStart");

            AssertNowLine(Lines("ProcessorStart", "MSModeActivity.csv").Single(), "1,1");
            // The file keeps the raw registry value 3, not a mode name.
            AssertNowLine(Lines("ProcessorStart", "EvritraModeActivity.csv").Single(), "3,1");
        }

        [Fact]
        public void ChangedValueWritesLineAndUnchangedWritesNothing()
        {
            SetTabletMode(1);
            NewModule("ProcessorChange");

            SetTabletMode(0);
            // The monitor polls about every half second, so this waits up to ten seconds (100 ×
            // 100 ms) for the second line.
            for (int i = 0; i < 100 && Lines("ProcessorChange", "MSModeActivity.csv").Length < 2; i++)
            {
                Thread.Sleep(100);
            }
            AssertNowLine(Lines("ProcessorChange", "MSModeActivity.csv").Last(), "0,1");

            // The same value again, and a change of another value under the watched key.
            SetTabletMode(0);
            // Adding this value changes the key's values, so the monitor does raise RegChanged;
            // the count staying at 2 shows the module compares TabletMode itself and ignores other
            // changes under the key.
            Registry.SetValue(@"HKEY_CURRENT_USER\" + MSKey, "Other", 1);
            Thread.Sleep(2000);
            Assert.Equal(2, Lines("ProcessorChange", "MSModeActivity.csv").Length);
        }

        [Fact]
        public void ShutdownWritesClosingLineForEachSource()
        {
            SetTabletMode(1);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + MoccaKey, "Mode", 3);
            InvisibleForm form = new InvisibleForm();
            // SetEventsCallback gives the form the module's shutdown action, which
            // RunShutdownActions then runs with signal 0.
            NewModule("ProcessorShutdown").SetEventsCallback(form);

            form.RunShutdownActions(0);

            // The closing line repeats the source's current mode with active 0.
            AssertNowLine(Lines("ProcessorShutdown", "MSModeActivity.csv").Last(), "1,0");
            AssertNowLine(Lines("ProcessorShutdown", "EvritraModeActivity.csv").Last(), "3,0");
        }

        [Fact]
        public void ReportTurnsRecordsIntoEventAndOpensNextPeriod()
        {
            SetTabletMode(1);
            // A past day, in the same format the report uses for its timeStamp.
            string day = DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd");
            Directory.CreateDirectory(Folder("ProcessorReport"));
            File.WriteAllLines(Path.Combine(Folder("ProcessorReport"), "MSModeActivity.csv"), new[]
            {
                day + "T09:00:00,0,1", day + "T10:00:00,1,1", day + "T12:00:00,1,0"
            });
            // Built directly rather than through NewModule, so the prewritten file survives.
            ModeProcessor module = new ModeProcessor("ProcessorReport");
            SyncLockFile appInfo = SyncLockFile.GetSharedInstance();
            // The shared app-info file lies under the data root rather than in the module folder
            // and persists between tests, so it is emptied first.
            File.Delete(appInfo.GetStoreFile());
            appInfo.WriteLine(day + "T09:30:00,Word,winword.exe");
            appInfo.WriteLine(day + "T11:00:00,Excel,excel.exe");

            DeviceMetricsData data = new DeviceMetricsData();
            Assert.True(module.GetDeviceMetricsData(ref data));

            Assert.Equal(0, data.ReturnCode);
            DeviceMetricsEvent metricsEvent = data.Events.Single();
            // Mode lines give desktop 09:00–10:00 and tablet 10:00–12:00, and Excel runs from
            // 11:00 until tablet closes at 12:00; the blob keys appear in alphabetical order, as
            // DataContractJsonSerializer writes them, and Contains lets the blob hold more than
            // this day's entry.
            Assert.Equal(new[] { "Hardware", "ModeUsage", "mode_info" },
                new[] { metricsEvent.Category, metricsEvent.Subcategory, metricsEvent.Name });
            // Word runs from 09:30 until Excel starts at 11:00: 30 minutes in desktop, then an hour in tablet.
            Assert.Contains("{\"mode_list\":[" +
                "{\"app_list\":[{\"app_name\":\"Word\",\"duration\":\"00:30:00\",\"process_name\":\"winword.exe\"}]," +
                "\"duration\":\"01:00:00\",\"mode\":\"desktop\",\"type\":\"Microsoft\"}," +
                "{\"app_list\":[{\"app_name\":\"Word\",\"duration\":\"01:00:00\",\"process_name\":\"winword.exe\"}," +
                "{\"app_name\":\"Excel\",\"duration\":\"01:00:00\",\"process_name\":\"excel.exe\"}]," +
                "\"duration\":\"02:00:00\",\"mode\":\"tablet\",\"type\":\"Microsoft\"}]," +
                "\"timeStamp\":\"" + day + "\"}", metricsEvent.Properties["mode_blob"]);
            // Reporting took the records out of the file and opened the next period: it now holds
            // only a fresh opening line with the current TabletMode.
            AssertNowLine(Lines("ProcessorReport", "MSModeActivity.csv").Single(), "1,1");
        }

        [Fact]
        public void ReportWithNothingRecordedAddsNoEvent()
        {
            ModeProcessor module = NewModule("ProcessorReportEmpty");

            DeviceMetricsData data = new DeviceMetricsData();
            // With every source key cleared, no source opens, so there is nothing to report: the
            // call returns false and adds no event.
            Assert.False(module.GetDeviceMetricsData(ref data));
            Assert.Empty(data.Events);
        }
    }
}
