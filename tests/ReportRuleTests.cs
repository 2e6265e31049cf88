/*
 * Checks the day-splitting rules of CalculateModeData and the loading and decoding members of
 * ModeProcessor directly, without the registry monitor. CalculateModeDurationTime takes mode
 * records, whose data1 is the mode and data2 the active flag, and app records, whose data1 is the
 * app and data2 its process, and returns lists keyed by "yyyy-MM-dd" day, each mode carrying a
 * duration and a subList of app totals. Totals and Records flatten results into one string for
 * comparison, and days are set relative to today so they stay in the past.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelreNia.DMCore.Utilities;
using Evritra.Modern.Plugins.BelreNia.Modules.ModeModule;
using Microsoft.Win32;
using Xunit;

namespace ModeModule.Tests
{
    public class ReportRuleTests : RegistryFixture
    {
        /// <summary>
        /// Day and NextDay are consecutive past days, so a span crossing their midnight is split
        /// between the two keys.
        /// </summary>
        private static readonly string Day = DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd");
        private static readonly string NextDay = DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd");

        private static CalculateData Mode(string time, string mode, string active)
        {
            // These records already name the mode, so the calculation is checked apart from
            // decoding numbers.
            return new CalculateData { timeStamp = time, type = "Microsoft", data1 = mode, data2 = active };
        }

        private static CalculateData App(string time, string name)
        {
            return new CalculateData { timeStamp = time, type = CalculateModeData.SUB_FLAG, data1 = name, data2 = name + ".exe" };
        }

        private static string Totals(List<CalculateData> day)
        {
            // Gives for example "desktop 02:00:00 [Word 01:00:00]", with modes and their apps in
            // list order.
            return string.Join("; ", day.Select(m => m.data1 + " " + m.duration + " ["
                + string.Join(", ", m.subList.Select(a => a.data1 + " " + a.duration)) + "]"));
        }

        private static string Records(List<CalculateData> records)
        {
            return string.Join("; ", records.Select(r => string.Join(" ", r.timeStamp, r.type, r.data1, r.data2)));
        }

        [Fact]
        public void ModeCarriedIntoNextDayKeepsOnlyThatDaysApps()
        {
            Dictionary<string, List<CalculateData>> output = new CalculateModeData().CalculateModeDurationTime(
                new List<CalculateData> { Mode(Day + "T22:00:00", "desktop", "1"), Mode(NextDay + "T03:00:00", "desktop", "0") },
                new List<CalculateData> { App(Day + "T23:00:00", "Word"), App(NextDay + "T01:00:00", "Excel") });

            // Desktop from 22:00 to 03:00 splits into two hours before midnight and three after;
            // Word's 23:00 to midnight stays on Day, and NextDay gets only Excel's 01:00–03:00, so
            // midnight to 01:00 counts for no app.
            Assert.Equal("desktop 02:00:00 [Word 01:00:00]", Totals(output[Day]));
            Assert.Equal("desktop 03:00:00 [Excel 02:00:00]", Totals(output[NextDay]));
        }

        [Fact]
        public void WholeDayPrintsAsTwentyFourHours()
        {
            ModeProcessor module = NewModule("RulesWholeDay");
            string lastDay = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
            Dictionary<string, List<CalculateData>> output = new CalculateModeData().CalculateModeDurationTime(
                new List<CalculateData>
                {
                    Mode(Day + "T10:00:00", "tablet", "1"), Mode(NextDay + "T12:00:00", "tablet", "1"),
                    Mode(lastDay + "T08:00:00", "tablet", "0")
                },
                new List<CalculateData> { App(NextDay + "T00:00:00", "Word") });

            // NextDay lies wholly between the 10:00 opening on Day and yesterday's 08:00 close,
            // the 12:00 line on NextDay only banking; Word, starting at NextDay's midnight with no
            // later app, fills that day too.
            ModeData wholeDay = module.ConvertCalculateDataToModeArray(output).Single(a => a.timeStamp == NextDay).modeList.Single();
            // A full day prints as 24:00:00; the hours do not roll over into a day count.
            Assert.Equal("24:00:00", wholeDay.duration);
            Assert.Equal("24:00:00", wholeDay.appList.Single().duration);
        }

        [Fact]
        public void ModeLinesOpenBankAndClose()
        {
            Dictionary<string, List<CalculateData>> output = new CalculateModeData().CalculateModeDurationTime(
                new List<CalculateData>
                {
                    Mode(Day + "T08:00:00", "desktop", "1"),
                    Mode(Day + "T09:00:00", "tablet", "1"),   // closes desktop, opens tablet
                    Mode(Day + "T10:00:00", "tablet", "1"),   // banks tablet and goes on
                    Mode(Day + "T11:00:00", "tablet", "0"),   // closes tablet
                    Mode(Day + "T12:00:00", "desktop", "0"),  // nothing open: skipped
                    Mode(Day + "T13:00:00", "desktop", "1"),
                    Mode(Day + "T13:30:00", "tablet", "0"),   // closes desktop and opens nothing
                    Mode(Day + "T14:00:00", "tablet", "0")
                },
                new List<CalculateData>());

            // Desktop sums 08:00–09:00 and 13:00–13:30; tablet sums 09:00–11:00 across the banking
            // line. A line with active 0 closes whatever mode is open, whichever mode it names.
            Assert.Equal("desktop 01:30:00 []; tablet 02:00:00 []", Totals(output[Day]));
        }

        [Fact]
        public void AppsAreChargedToTheOpenModeUntilTheNextLine()
        {
            // Desktop covers 09:00–10:30 plus 12:00–12:30, two hours; A gets 09:00 until B starts
            // at 10:00, B gets 10:00–10:30 in desktop and 10:30–11:00 in tablet, and C, starting
            // at 11:30 while no mode is open, gets desktop's 12:00–12:30.
            Dictionary<string, List<CalculateData>> output = new CalculateModeData().CalculateModeDurationTime(
                new List<CalculateData>
                {
                    Mode(Day + "T09:00:00", "desktop", "1"), Mode(Day + "T10:30:00", "tablet", "1"),
                    Mode(Day + "T11:00:00", "tablet", "0"), Mode(Day + "T12:00:00", "desktop", "1"),
                    Mode(Day + "T12:30:00", "desktop", "0")
                },
                new List<CalculateData> { App(Day + "T08:30:00", "A"), App(Day + "T10:00:00", "B"), App(Day + "T11:30:00", "C") });

            // A counts from the mode's start; B runs on into tablet; nothing counts from 11:00 to 12:00.
            Assert.Equal("desktop 02:00:00 [A 01:00:00, B 00:30:00, C 00:30:00]; tablet 00:30:00 [B 00:30:00]",
                Totals(output[Day]));
        }

        [Fact]
        public void FutureAndAppOnlyDaysAreLeftOut()
        {
            CalculateModeData calculate = new CalculateModeData();
            string tomorrow = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
            Dictionary<string, List<CalculateData>> output = calculate.CalculateModeDurationTime(
                new List<CalculateData>
                {
                    Mode(Day + "T08:00:00", "desktop", "1"), Mode(Day + "T09:00:00", "desktop", "0"),
                    Mode(tomorrow + "T08:00:00", "desktop", "1")
                },
                new List<CalculateData> { App(NextDay + "T10:00:00", "Word") });

            // Day keeps its hour; tomorrow's line lies in the future and NextDay has an app record
            // but no mode line, so neither gets a key.
            Assert.Equal(new[] { Day }, output.Keys.ToArray());
            // With no records at all the result is null, not an empty dictionary.
            Assert.Null(calculate.CalculateModeDurationTime(new List<CalculateData>(), new List<CalculateData>()));
        }

        [Fact]
        public void LoadDropsMalformedLines()
        {
            ModeProcessor module = NewModule("RulesLoad");
            string modeFile = Path.Combine(Folder("RulesLoad"), "modes.txt");
            File.WriteAllLines(modeFile, new[]
            {
                "2026-12-10T08:00:00,1,1", "2026-12-10T08:00:00,1", "2026-12-10T08:00:00,1,1,1",
                "2026-12-10T08:00:00,,1", "2026-12-10T08:00:00,x,1", "yesterday,1,1", "2026-12-10 07:05:09,0,0"
            });
            File.WriteAllLines(Path.Combine(Folder("RulesLoad"), "AppInfoInMode.txt"), new[]
            {
                "2026-12-10T09:00:00,Word,winword.exe,extra", "2026-12-10T09:00:00,Word", "bad,Word,winword.exe",
                "2026-12-10 10:00:00,Excel,excel.exe"
            });

            // Only lines with three fields, a numeric mode and a parsable time survive, in file
            // order; times are rewritten with the T separator and Microsoft modes decode 1 to
            // tablet and 0 to desktop.
            Assert.Equal("2026-12-10T08:00:00 Microsoft tablet 1; 2026-12-10T07:05:09 Microsoft desktop 0",
                Records(module.LoadModeData(new SyncLockFile(modeFile))));
            // LoadAppData takes no file and reads AppInfoInMode.txt from the module folder; only
            // three-field lines with a parsable time are kept, each typed sub.
            Assert.Equal("2026-12-10T09:00:00 sub Word winword.exe; 2026-12-10T10:00:00 sub Excel excel.exe",
                Records(module.LoadAppData()));
        }

        [Fact]
        public void VendorModesDecodeWithTheDetectedTable()
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + ThinkKey, "MM", 3);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + MoccaKey, "Mode", 3);
            // With the Think value set, 3 decodes by its table even though the Mocca value is set
            // as well.
            Assert.Equal("tablet", NewModule("RulesThink").GetEnumType("3", false));

            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\IBMPMSVC");
            // With only the Mocca key left, 3 decodes by the Mocca table; each check builds a
            // fresh module after changing the registry.
            Assert.Equal("stand", NewModule("RulesMocca").GetEnumType("3", false));

            Registry.LocalMachine.DeleteSubKeyTree(MoccaKey);
            // With neither vendor key, a vendor code decodes to an empty string.
            Assert.Equal("", NewModule("RulesNone").GetEnumType("3", false));
        }
    }
}
