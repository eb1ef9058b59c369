/*
 * Opens a control panel applet, waits until the user has opened and then closed the window with
 * the given title, and then copies the three alarms it stores under the local-machine Clock keys
 * into per-user keys. Main waits by polling FindWindow, then passes each opened key to
 * GetAlarmsRegValues with its index as a string. That method reads the binary flag, day and time
 * values, turns them into an on flag, an HH:MM string and a seven-letter day string, and writes
 * them under the matching AGCClock subkey. Because the registry is read only after the window is
 * gone, changes made in the applet are picked up.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace SetStdAlarms
{
    class Program
    {
        /// <summary>
        /// Imported from coredll, the Windows CE core library; a null class name matches a window
        /// of any class, so only the title is compared.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "FindWindow")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        
        static void Main(string[] args)
        {         
            Process.Start("ctlpnl.exe", "cplmain.cpl,16,2");
            IntPtr hwnd = FindWindow(null, "Часы и сигналы");
            // Polls every half second, with no limit, until the applet's window exists, since
            // starting the process does not mean its window is already up.
            while (hwnd == IntPtr.Zero)
            {
                Thread.Sleep(500);
                hwnd = FindWindow(null, "Часы и сигналы"); 
            }
            // Then waits for that same window to close, so the values read below include whatever
            // the user saved in the applet.
            while (hwnd != IntPtr.Zero)
            {
                Thread.Sleep(500);
                hwnd = FindWindow(null, "Часы и сигналы");
            }
            // A missing Clock key is skipped; any other failure stops the remaining alarms and is
            // swallowed without a message.
            try
            {
                RegistryKey rkAlarm = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Clock\0");
                GetAlarmsRegValues(rkAlarm, "0");
                rkAlarm?.Close();
                rkAlarm = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Clock\1");
                GetAlarmsRegValues(rkAlarm, "1");
                rkAlarm?.Close();
                rkAlarm = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Clock\2");
                GetAlarmsRegValues(rkAlarm, "2");
                rkAlarm?.Close();
            }
            catch{}
        }
        
        private static void GetAlarmsRegValues(RegistryKey rkCurReg, string strAlarmNumber)
        {
            // A missing key or one with no values writes nothing, so the companion keeps its
            // previous settings for that alarm.
            if (rkCurReg != null && rkCurReg.ValueCount > 0)
            {
                byte byAlarmOn = 0;
                ulong ulAlarmTime = 0;
                byte byDaysMask = 0;
                string strAlarmTime = "";
                // Default day string when the alarm is off: the index plus one, so alarm "0"
                // writes "1"; the time string then stays empty.
                string strDaysMask = (Convert.ToInt32(strAlarmNumber) + 1).ToString();
                foreach (string strValue in rkCurReg.GetValueNames())
                {
                    object oValue = rkCurReg.GetValue(strValue);
                    // Only binary values are used; the check is on the runtime type name, so
                    // values of any other kind are skipped.
                    if (oValue.GetType().Name == "Byte[]")
                    {
                        byte[] ByteValue = (byte[])oValue;
                        // Value names normally contain no backslash, so LastIndexOf gives -1, the
                        // substring starts at 0 and the whole name is compared.
                        if (strValue.Substring(strValue.LastIndexOf("\\") + 1) == "AlarmFlags")
                        {
                            byAlarmOn = ByteValue[0];
                        }
                        else if (strValue.Substring(strValue.LastIndexOf("\\") + 1) == "AlarmDays")
                        {
                            byDaysMask = ByteValue[0];
                        }
                        else if (strValue.Substring(strValue.LastIndexOf("\\") + 1) == "AlarmTime")
                        {
                            // Little-endian 16-bit count of minutes past midnight, so bytes 1E 02
                            // give 542. The value needs at least two bytes, or indexing throws and
                            // Main's catch ends the run.
                            ulAlarmTime = ((ulong)(ByteValue[1]) << 8) + ((ulong)(ByteValue[0]));
                        }
                    }
                }
                // Only a flag of exactly 1 counts as on; any other flag keeps the defaults above
                // but is still written out as AGCAlarmOn.
                if (byAlarmOn == 1)
                {
                    string strHours = "";
                    string strMinutes = "";
                    // Splits the minutes into hours and remainder: 542 gives 9 and 2, each padded
                    // to two digits, so the result is "09:02".
                    ulong ulHours = ulAlarmTime / 60;
                    strHours = ulHours.ToString();
                    if (strHours.Length < 2)
                    {
                        strHours = "0" + strHours;
                    }
                    strMinutes = (ulAlarmTime - ulHours * 60).ToString();
                    if (strMinutes.Length < 2)
                    {
                        strMinutes = "0" + strMinutes;
                    }
                    // Bits 0 to 6 each add one letter in bit order, uppercase when the bit is set
                    // and lowercase when clear; a mask of 31 gives five uppercase letters then two
                    // lowercase. Bit 7 is ignored.
                    if ((byDaysMask & (1 << 0)) == 1 << 0)
                    {
                        strDaysMask = "П";
                    }
                    else 
                    {
                        strDaysMask = "п";
                    }
                    if ((byDaysMask & (1 << 1)) == 1 << 1)
                    {
                        strDaysMask += "В";
                    }
                    else
                    {
                        strDaysMask += "в";
                    }
                    if ((byDaysMask & (1 << 2)) == 1 << 2)
                    {
                        strDaysMask += "С";
                    }
                    else
                    {
                        strDaysMask += "с";
                    }
                    if ((byDaysMask & (1 << 3)) == 1 << 3)
                    {
                        strDaysMask += "Ч";
                    }
                    else
                    {
                        strDaysMask += "ч";
                    }
                    if ((byDaysMask & (1 << 4)) == 1 << 4)
                    {
                        strDaysMask += "П";
                    }
                    else
                    {
                        strDaysMask += "п";
                    }
                    if ((byDaysMask & (1 << 5)) == 1 << 5)
                    {
                        strDaysMask += "С";
                    }
                    else
                    {
                        strDaysMask += "с";
                    }
                    if ((byDaysMask & (1 << 6)) == 1 << 6)
                    {
                        strDaysMask += "В";
                    }
                    else
                    {
                        strDaysMask += "в";
                    }
                    strAlarmTime = strHours + ":" + strMinutes;
                }
                {
                    // CreateSubKey opens the key or creates it if absent; Flush pushes the values
                    // to storage before the key is closed.
                    RegistryKey rkAGCClock = Registry.CurrentUser.CreateSubKey(@"Software\AGCClock\" + strAlarmNumber);
                    rkAGCClock.SetValue("AGCAlarmOn", byAlarmOn, RegistryValueKind.DWord);
                    rkAGCClock.SetValue("AGCAlarmTime", strAlarmTime);
                    rkAGCClock.SetValue("AGCAlarmDays", strDaysMask);
                    rkAGCClock.Flush();
                    rkAGCClock.Close();
                }
            }
        }
    }
}
