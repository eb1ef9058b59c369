/*
 * Checks that the program, run through its entry point, copies the clock alarms it finds under
 * HKLM\Software\Microsoft\Clock\N into values under HKCU\Software\AGCClock\N. Each test seeds the
 * HKLM alarm keys with binary flag, time and day values. It then runs the program, waits for the
 * panel window by its title, closes that window and reads the copied values back. The tests share
 * the registry and the current directory with the program, so the order is: seed, run, close, then
 * assert.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace SetStdAlarms.Tests
{
    public class ProgramTests
    {
        [DllImport("coredll.dll", EntryPoint = "FindWindow")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// xUnit builds a new instance for each test, so both registry trees start empty every
        /// time; passing false keeps a tree that is already missing from throwing.
        /// </summary>
        public ProgramTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Clock", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\AGCClock", false);
        }

        /// <summary>
        /// The time is passed as raw bytes so that the caller sets the exact layout; the stub panel
        /// reads byte 0 as the low byte of a minute count.
        /// </summary>
        private static void SetClockAlarm(string strAlarmNumber, byte byFlags, byte[] ByteTime, byte byDays)
        {
            RegistryKey rkAlarm = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Clock\" + strAlarmNumber);
            rkAlarm.SetValue("AlarmFlags", new byte[] { byFlags }, RegistryValueKind.Binary);
            rkAlarm.SetValue("AlarmTime", ByteTime, RegistryValueKind.Binary);
            rkAlarm.SetValue("AlarmDays", new byte[] { byDays }, RegistryValueKind.Binary);
            rkAlarm.Flush();
        }

        private static RegistryKey OpenAGCClock(string strAlarmNumber)
        {
            return Registry.CurrentUser.OpenSubKey(@"Software\AGCClock\" + strAlarmNumber);
        }

        // Starts the program's entry point from the folder that holds the stand-ins, leaves the
        // panel up for about 2 s, closes its window and waits for the program to finish.
        private static void RunProgramAndClosePanel()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            MethodInfo miMain = Assembly.Load("SetStdAlarms").EntryPoint;
            // A background thread keeps a program that is still running after a failed assert from
            // holding the test process open.
            Thread thProgram = new Thread(() => miMain.Invoke(null, new object[] { new string[0] }));
            thProgram.IsBackground = true;
            thProgram.Start();
            Stopwatch swWait = Stopwatch.StartNew();
            // Polls every 100 ms for up to 30 s until a window with the panel's title exists.
            IntPtr hwnd = FindWindow(null, "Часы и сигналы");
            while (hwnd == IntPtr.Zero && swWait.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(100);
                hwnd = FindWindow(null, "Часы и сигналы");
            }
            Assert.NotEqual(IntPtr.Zero, hwnd);
            Thread.Sleep(2000);
            // Closes the panel window from outside through xdotool and fails if that tool has not
            // exited within 10 s.
            Assert.True(Process.Start("xdotool", "windowkill " + hwnd).WaitForExit(10000));
            Assert.True(thProgram.Join(10000), "the program did not finish after the panel was closed");
        }

        [Fact]
        public void CopiesAlarmsAfterThePanelCloses()
        {
            // Time bytes 0x1E, 0x01 give 0x011E = 286 minutes, which is the expected 04:46; day
            // mask 0x1F sets bits 0-4, the first five days.
            SetClockAlarm("0", 1, new byte[] { 0x1E, 0x01 }, 0x1F);
            SetClockAlarm("1", 2, new byte[] { 0x1E, 0x01 }, 0x1F);
            // Alarm 2 has a key but no values, and AGCClock\2 already holds a time that the run
            // must leave in place.
            Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Clock\2").Flush();
            Registry.CurrentUser.CreateSubKey(@"Software\AGCClock\2").SetValue("AGCAlarmTime", "12:00");

            RunProgramAndClosePanel();

            RegistryKey rkAlarm = OpenAGCClock("0");
            Assert.Equal(1, rkAlarm.GetValue("AGCAlarmOn"));
            Assert.Equal("04:46", rkAlarm.GetValue("AGCAlarmTime"));
            Assert.Equal("ПВСЧПсв", rkAlarm.GetValue("AGCAlarmDays"));
            rkAlarm = OpenAGCClock("1");
            Assert.Equal(2, rkAlarm.GetValue("AGCAlarmOn"));
            Assert.Equal("", rkAlarm.GetValue("AGCAlarmTime"));
            Assert.Equal("2", rkAlarm.GetValue("AGCAlarmDays"));
            rkAlarm = OpenAGCClock("2");
            // Only the value that existed before the run may remain, so nothing may be written for
            // alarm 2.
            Assert.Equal(new[] { "AGCAlarmTime" }, rkAlarm.GetValueNames());
            Assert.Equal("12:00", rkAlarm.GetValue("AGCAlarmTime"));
        }

        [Fact]
        public void MissingAlarmKeyIsSkipped()
        {
            SetClockAlarm("0", 1, new byte[] { 0x1E, 0x01 }, 0x1F);
            // Alarm 1 gets no key at all, so no AGCClock\1 key may appear after the run.
            SetClockAlarm("2", 1, new byte[] { 0x1E, 0x01 }, 0x1F);

            RunProgramAndClosePanel();

            Assert.Equal("04:46", OpenAGCClock("0").GetValue("AGCAlarmTime"));
            Assert.Null(OpenAGCClock("1"));
            Assert.Equal("04:46", OpenAGCClock("2").GetValue("AGCAlarmTime"));
        }
    }
}
