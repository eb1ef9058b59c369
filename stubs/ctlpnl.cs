// Stand-in for the device's Control Panel (ctlpnl.exe) with its Clock & Alarms applet: one form
// that shows alarms 0-2 from HKLM\Software\Microsoft\Clock\N and, when it closes, writes them back
// there in the binary form that SetStdAlarms reads. Its arguments are ignored.
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SetStdAlarms.Stubs
{
    class ClockPanel : Form
    {
        private static readonly string[] astrDays = { "Пн", "Вт", "Ср", "Чт", "Пт", "Сб", "Вс" };
        private CheckBox[] chkAlarmOn = new CheckBox[3];
        private NumericUpDown[] nudHours = new NumericUpDown[3];
        private NumericUpDown[] nudMinutes = new NumericUpDown[3];
        private CheckBox[,] chkDays = new CheckBox[3, 7];

        [STAThread]
        static void Main()
        {
            Application.Run(new ClockPanel());
        }

        ClockPanel()
        {
            Text = "Часы и сигналы";
            ClientSize = new Size(520, 160);
            for (int iAlarm = 0; iAlarm < 3; iAlarm++)
            {
                RegistryKey rkAlarm = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Clock\" + iAlarm);
                byte[] byFlags = ReadBinary(rkAlarm, "AlarmFlags");
                byte[] byTime = ReadBinary(rkAlarm, "AlarmTime");
                byte[] byDays = ReadBinary(rkAlarm, "AlarmDays");
                int iMinutes = (byTime[1] << 8) + byTime[0];
                int iTop = 10 + iAlarm * 35;
                chkAlarmOn[iAlarm] = new CheckBox { Text = "Сигнал " + iAlarm, Checked = byFlags[0] == 1, Bounds = new Rectangle(10, iTop, 90, 25) };
                nudHours[iAlarm] = new NumericUpDown { Maximum = 23, Value = iMinutes / 60, Bounds = new Rectangle(100, iTop, 45, 25) };
                nudMinutes[iAlarm] = new NumericUpDown { Maximum = 59, Value = iMinutes % 60, Bounds = new Rectangle(150, iTop, 45, 25) };
                Controls.AddRange(new Control[] { chkAlarmOn[iAlarm], nudHours[iAlarm], nudMinutes[iAlarm] });
                for (int iDay = 0; iDay < 7; iDay++)
                {
                    chkDays[iAlarm, iDay] = new CheckBox { Text = astrDays[iDay], Checked = (byDays[0] & (1 << iDay)) != 0, Bounds = new Rectangle(205 + iDay * 44, iTop, 44, 25) };
                    Controls.Add(chkDays[iAlarm, iDay]);
                }
            }
            Button btnOk = new Button { Text = "OK", Bounds = new Rectangle(430, 120, 80, 30) };
            btnOk.Click += (sender, e) => Close();
            Controls.Add(btnOk);
        }

        // A missing key or value reads as zeros: the alarm is off at 00:00 on no day.
        private static byte[] ReadBinary(RegistryKey rkAlarm, string strName)
        {
            return (rkAlarm == null ? null : rkAlarm.GetValue(strName) as byte[]) ?? new byte[2];
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            for (int iAlarm = 0; iAlarm < 3; iAlarm++)
            {
                int iMinutes = (int)nudHours[iAlarm].Value * 60 + (int)nudMinutes[iAlarm].Value;
                byte byDaysMask = 0;
                for (int iDay = 0; iDay < 7; iDay++)
                {
                    if (chkDays[iAlarm, iDay].Checked)
                    {
                        byDaysMask |= (byte)(1 << iDay);
                    }
                }
                RegistryKey rkAlarm = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Clock\" + iAlarm);
                rkAlarm.SetValue("AlarmFlags", new byte[] { (byte)(chkAlarmOn[iAlarm].Checked ? 1 : 0) }, RegistryValueKind.Binary);
                rkAlarm.SetValue("AlarmTime", new byte[] { (byte)iMinutes, (byte)(iMinutes >> 8) }, RegistryValueKind.Binary);
                rkAlarm.SetValue("AlarmDays", new byte[] { byDaysMask }, RegistryValueKind.Binary);
                rkAlarm.Flush();
            }
            base.OnFormClosed(e);
        }
    }
}
