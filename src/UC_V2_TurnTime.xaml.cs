/*
 * Shows one lane's count, a status line and a clock, all written through the dispatcher by Update.
 * The rotation flag picks the mode. Normally Update shows the count, sets colors and the Race or
 * Ready status from sessionRunning, and shows the passed time of day. After SetTransferMode it
 * ignores its inputs and shows a count of its own calls instead. Double-clicking the count makes
 * it editable, and the clear button raises ChangeDone with a STATUS button event.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace NORRELIX
{
    public partial class UC_V2_TurnTime : UserControl
    {
        /// <summary>
        /// Set only by SetTransferMode within this class; because it is public, an owner can clear
        /// it to return Update to normal display.
        /// </summary>
        public bool rotation = false;
        /// <summary>
        /// Counts Update calls made in transfer mode; SetTransferMode resets it to zero.
        /// </summary>
        int RotationCount = 0;
        public event EventHandler ChangeDone;

        public UC_V2_TurnTime()
        {
            InitializeComponent();

            TotalTurns.Foreground = new SolidColorBrush(Colors.DarkGray);
            TotalTurns.Text = DAT_Global_Translator_Enums.KeyString.Null;
            BTN_Clear.IsEnabled = true;
        }
        public void Update(DateTime time, int session, bool sessionRunning)
        {


            this.Dispatcher.Invoke(() =>
            {
                if (!rotation)
                {
                    // Once LblEdit_Click has made the box editable, the count and its colors are
                    // left alone, so typed input is not overwritten.
                    if (TotalTurns.IsReadOnly)
                    {
                        TotalTurns.Text = session.ToString();

                        if (sessionRunning)
                        {
                            TotalTurns.Foreground = new SolidColorBrush(Colors.Red);
                            LBL_status.Foreground = new SolidColorBrush(Colors.White);
                            LBL_status.Content = DAT_Global.dict[DAT_Global_Translator_Enums.KeyDict.StatusRace].ToString();
                            BTN_Clear.IsEnabled = false;
                        }
                        else
                        {
                            TotalTurns.Foreground = new SolidColorBrush(Colors.DarkGray);
                            LBL_status.Foreground = new SolidColorBrush(Colors.Red);
                            LBL_status.Content = DAT_Global.dict[DAT_Global_Translator_Enums.KeyDict.StatusReady].ToString();

                            BTN_Clear.IsEnabled = true;

                        }
                    }


                    // The clock keeps updating even while the count is being edited.
                    LBL_Time.Content = time.TimeOfDay.ToString(DAT_Global_Translator_Enums.String_FormatDict.no);
                }
                else
                {
                    RotationCount++;
                    // Example: on the 75th call, FromSeconds(75) formats as 00:01:15, and parsing
                    // that gives a TimeOfDay of 00:01:15, so the label shows one second per call.
                    time = DateTime.Parse(TimeSpan.FromSeconds(RotationCount).ToString());
                    LBL_Time.Content = time.TimeOfDay.ToString(DAT_Global_Translator_Enums.String_FormatDict.no);
                }
            });

        }

        /// <summary>
        /// Writes to controls directly, unlike Update, so it has to be called on the UI thread.
        /// </summary>
        public void SetTransferMode()
        {
            TotalTurns.Foreground = new SolidColorBrush(Colors.DarkGray);
            LBL_status.Foreground = new SolidColorBrush(Colors.Red);
            LBL_status.Content = DAT_Global.dict[DAT_Global_Translator_Enums.KeyDict.StatusTransfer].ToString();
            BTN_Clear.IsEnabled = false;
            rotation = true;
            RotationCount = 0;
        }


        private void BTN_Clear_Click(object sender, RoutedEventArgs e)
        {
            Datatransporter sys1 = new Datatransporter();
            // The event carries a new Datatransporter and the STATUS equivalent, and the button
            // itself is passed as sender.
            ENG_System.SysEventArgs _changeEvent = new ENG_System.SysEventArgs(sys1, ENG_System.ButtonEquivalent.STATUS);
            ChangeDone?.Invoke(sender, _changeEvent);
        }

        private void LblEdit_Click(object sender, MouseButtonEventArgs e)
        {
            if (TotalTurns.IsReadOnly == true)
            {
                // Nothing in this class sets IsReadOnly back, so Update keeps skipping the count
                // from now on.
                TotalTurns.IsReadOnly = false;
                TotalTurns.Foreground = new SolidColorBrush(Colors.Orange);
            }

        }

        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex? regex = new Regex(DAT_Global.Regex_InputAllChar);
            // Setting Handled rejects the typed text, so input that matches
            // DAT_Global.Regex_InputAllChar is blocked and everything else is let through.
            e.Handled = regex.IsMatch(e.Text);

        }
    }
}
