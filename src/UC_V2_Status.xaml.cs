/*
 * Fills a grid with two time readings and a status text, and sends every label write through the
 * control's dispatcher so callers on any thread can drive it. Update_Time derives the second
 * reading as Duration seconds minus the time-of-day part of DAT_Global.raceduration, and a setting
 * decides which label gets which reading. When that difference comes within 0.4 s of Alert, a
 * background thread passes Alert and a translated notification text to DAT_Global.General.Syntet.
 */
using ENG_System;
using NORRELIX;
using System;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace NORRELIX
{
    public partial class UC_V2_Status : UserControl
    {
        public UC_V2_Status()
        {
            InitializeComponent();

            ViewRaceTime.Visibility = System.Windows.Visibility.Visible;
        }

        public void Update_Time(TimeSpan time, int Duration, int Alert)
        {
            TimeSpan totTime = TimeSpan.FromSeconds(Duration);

            if (Alert != 0)
            {
                // Example: Duration 600, raceduration time 00:09:00, Alert 60 gives 600 − 540 − 60
                // = 0, which is under 0.4, so the alert fires. Calls less than 0.8 s apart could
                // both land inside the window.
                if (Math.Abs(totTime.Subtract(DAT_Global.raceduration.TimeOfDay).TotalSeconds - Alert) < 0.4)
                {
                    // Runs on its own thread so the call does not hold up the label update below,
                    // and IsBackground keeps it from holding the process open.
                    new Thread(() =>
                    {
                        Thread.CurrentThread.IsBackground = true;
                        DAT_Global.General.Syntet(Alert.ToString(), DAT_Global.dict[DAT_Global_Translator_Enums.KeyDict.Notification1].ToString());
                    }).Start();
                }
            }

            this.Dispatcher.Invoke(() =>
            {
                ViewRaceTime.Visibility = System.Windows.Visibility.Visible;
                // When set, the derived remaining time goes to the top row and the passed time to
                // the second row; otherwise the two swap.
                if (DAT_Global.CurrentSetting.InvertElapsedRemaining)
                {
                    LBL_Time_value.Content = totTime.Subtract(DAT_Global.raceduration.TimeOfDay).ToString(DAT_Global_Translator_Enums.String_FormatDict.no);
                    LBL_Resid_value.Content = time.ToString(DAT_Global_Translator_Enums.String_FormatDict.no);
                }
                else
                {
                    LBL_Time_value.Content = time.ToString(DAT_Global_Translator_Enums.String_FormatDict.no);
                    LBL_Resid_value.Content = totTime.Subtract(DAT_Global.raceduration.TimeOfDay).ToString(DAT_Global_Translator_Enums.String_FormatDict.no);
                }
            });
        }

        public void Update_Lamps(int status, String statusStr)
        {
            this.Dispatcher.Invoke(() =>
            {
                LBL_Status_value.Content = statusStr;
            });
        }

        /// <summary>
        /// Leaves the status label as it was.
        /// </summary>
        public void Reset_Timer()
        {
            this.Dispatcher.Invoke(() =>
            {
                LBL_Time_value.Content = DAT_Global_Translator_Enums.KeyString.Clear;
                LBL_Resid_value.Content = DAT_Global_Translator_Enums.KeyString.Clear;
            });
        }
    }
}
