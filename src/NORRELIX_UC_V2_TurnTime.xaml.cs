using LapTimerLANVOTOR;
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using DAT_Global;
using ENG_System;

namespace NORRELIX
{
    /// <summary>
    /// UserControl to display the Turns lane
    /// </summary>
    public partial class UC_V2_TurnTime : System.Windows.Controls.UserControl
    {
        #region Variable_Declaration

        /// <summary>
        /// True while the control counts the transfer time instead of the session time
        /// </summary>
        public bool rotation;

        /// <summary>
        /// Seconds counted in transfer mode
        /// </summary>
        private int RotationCount;

        /// <summary>
        /// Fires when the clear button is clicked
        /// </summary>
        public event EventHandler ChangeDone;
        #endregion

        #region Constructor

        /// <summary>
        /// Initialize the user control, display the current total to definition
        /// </summary>
        public UC_V2_TurnTime()
        {
            InitializeComponent();
            TotalTurns.Foreground = new SolidColorBrush(System.Windows.Media.Colors.DarkGray);
            TotalTurns.Text = CurrentSetting.TurnsTotal;
            BTN_Clear.IsEnabled = true;
        }
        #endregion

        #region Updaters

        /// <summary>
        /// Update the time display, total turns completed, current status and current laps
        /// </summary>
        /// <param name="time">Current time of the session</param>
        /// <param name="session">Total member of turns counted in the session</param>
        /// <param name="sessionRunning">Parameter to specify weather a session is currently active</param>
        public void Update(DateTime time, int session, bool sessionRunning)
        {
            // Runs on the UI thread so callers on a timer or worker thread can update the
            // controls; Invoke blocks the caller until the body finishes.
            this.Dispatcher.Invoke(() =>
            {
                // In transfer mode the session arguments are ignored and the label shows only the
                // seconds counted since SetTransferMode.
                if (rotation == false)
                {
                    // While the user is editing the total, the count, colours, status and clear
                    // button are left untouched so typed input is not overwritten.
                    if (TotalTurns.IsReadOnly == true)
                    {
                        TotalTurns.Text = session.ToString();
                        if (sessionRunning)
                        {
                            this.TotalTurns.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            this.LBL_status.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                            this.LBL_status.Content = dict[nameof(language.Running)].ToString();
                            // Clearing is blocked while a session runs and is enabled again once
                            // the session ends.
                            this.BTN_Clear.IsEnabled = false;
                        }
                        else
                        {
                            this.TotalTurns.Foreground = new SolidColorBrush(System.Windows.Media.Colors.DarkGray);
                            this.LBL_status.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            this.LBL_status.Content = dict[nameof(language.End)].ToString();
                            this.BTN_Clear.IsEnabled = true;
                        }
                    }

                    // Time of day only, so the date part of the value never shows; for example
                    // 14:05:09.250.
                    this.LBL_Time.Content = time.TimeOfDay.ToString(@"hh\:mm\:ss\.fff");
                    return;
                }
                else
                {
                    // Each call adds one second, so the displayed transfer time assumes Update is
                    // called once per second.
                    RotationCount++;
                    // TimeSpan text such as "00:00:05" parsed as a DateTime gives today's date at
                    // that time; a count of 86400 or more gives text with a day part.
                    time = DateTime.Parse(TimeSpan.FromSeconds(RotationCount).ToString());
                    this.LBL_Time.Content = time.TimeOfDay.ToString(@"hh\:mm\:ss\.fff");
                }
            });
        }

        /// <summary>
        /// Sets the GUI to Transfer Mode, with status label
        /// </summary>
        public void SetTransferMode()
        {
            this.TotalTurns.Foreground = new SolidColorBrush(System.Windows.Media.Colors.DarkGray);
            this.LBL_status.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
            this.LBL_status.Content = dict[nameof(language.Sending)].ToString();
            this.BTN_Clear.IsEnabled = false;
            // Set after the labels, so the next Update call begins counting from zero.
            rotation = true;
            RotationCount = 0;
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Button to clear the current turn session
        /// </summary>
        private void BTN_Clear_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ChangeDone?.Invoke(sender, new SysEventArgs(new Datatransporter(), ButtonEquivalent.STATUS));
        }

        /// <summary>
        /// Editor for totals count. Totals count can be modified by double click on the lbl
        /// </summary>
        private void LblEdit_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double click unlocks the total for editing; orange marks edit mode, and Update
            // leaves the total alone until it is read-only again.
            if (TotalTurns.IsReadOnly == true)
            {
                TotalTurns.IsReadOnly = false;
                TotalTurns.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Orange);
            }
        }

        /// <summary>
        /// Input only Numeric
        /// </summary>
        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed text that contains a non-digit, so only 0 to 9 reach the box;
            // pasted text does not pass through this check.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }


        #endregion
    }
}
