/*
 * Shows the race's elapsed and remaining time plus a status text. Update_Time derives the
 * remaining time as Duration seconds minus the time of day of DAT_Global.raceduration, may start a
 * spoken alert on a background thread, and then writes both labels. Every label write goes through
 * the synchronous Dispatcher.Invoke, so callers wait for the UI thread.
 */
using System;
using System.Threading;
using System.Windows;
using UserControl = System.Windows.Controls.UserControl;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per UC_V2_Status.xaml
    /// </summary>
    public partial class UC_V2_Status : UserControl
    {
        public UC_V2_Status()
        {
            InitializeComponent();
            ViewRaceTime.Visibility = Visibility.Visible;
        }

        public void Update_Time(TimeSpan time, int Duration, int Alert)
        {
            TimeSpan totTime = TimeSpan.FromSeconds(Duration);
            if (Alert != 0)
            {
                // The alert fires only when the remaining seconds lie within 0.4 of Alert. For
                // Duration 600 and raceduration 00:05:00, the remaining 300 s matches Alert 300.
                // Speech runs on its own background thread, so the label update does not wait for
                // it.
                if (Math.Abs(totTime.Subtract(DAT_Global.raceduration.TimeOfDay).TotalSeconds - Alert) < 0.4)
                {                    
                    Thread th = new Thread(() =>
                   {
                       Thread.CurrentThread.IsBackground = true;

                       DAT_Global.General.Syntet(Alert.ToString(), DAT_Global.dict[(object)"txtMIN"].ToString());
                   });
                   th.Start();
                }
            }
            this.Dispatcher.Invoke(new Action(() =>
            {
                ViewRaceTime.Visibility = Visibility.Visible;
                // The setting swaps the labels: the remaining time goes to LBL_Time_value and the
                // passed time to LBL_Resid_value.
                if (DAT_Global.CurrentSetting.InvertElapsedRemaining)
                {
                    LBL_Time_value.Content = totTime.Subtract(DAT_Global.raceduration.TimeOfDay).ToString("hh':'mm':'ss");
                    LBL_Resid_value.Content = time.ToString("hh':'mm':'ss");
                }
                else
                {
                    LBL_Time_value.Content = time.ToString("hh':'mm':'ss");
                    LBL_Resid_value.Content = totTime.Subtract(DAT_Global.raceduration.TimeOfDay).ToString("hh':'mm':'ss");
                }
            }));
        }

        public void Update_Lamps(int status, string statusStr)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                LBL_Status_value.Content = statusStr;

            }));
        }
        public void Reset_Timer()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                LBL_Time_value.Content = DAT_Global.dict[(object)"msgNODATA"].ToString();
                LBL_Resid_value.Content = DAT_Global.dict[(object)"msgNODATA"].ToString();
            }));
        }
    }
}
