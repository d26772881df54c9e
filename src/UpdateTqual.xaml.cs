/*
 * Lets the user edit one driver's qualifying time in a small dialog. The constructor shows Tqual
 * in the text box through the logger's time printer. Once the window has loaded, it focuses the
 * box and selects its text. Close_Click, or an Enter that arrives as typed text, runs
 * CheckAndCLose, which parses the text back into Tqual and closes the dialog.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace NORRELIX
{
    public partial class UpdateTqual : Window
    {
        private DAT_Driver_in_Race Driver { get; set; }
        public UpdateTqual()
            : this(new DAT_Driver_in_Race())
        {
        }
        public UpdateTqual(DAT_Driver_in_Race drv)
        {
            InitializeComponent();

            Driver = drv;
            this.DataContext = Driver;
            // DateTime(0) is tick zero, so a Tqual of 83500 ms becomes the time of day
            // 00:01:23.500 for PrintDatetime to format.
            TB_T.Text = DAT_Global.Log.PrintDatetime(new DateTime(0) + TimeSpan.FromMilliseconds(Driver.Tqual));

            Loaded += (_, __) =>
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    TB_T.Focus();
                    TB_T.SelectAll();
                }));
        }

        private void CheckAndCLose()
        {
            int? val = DAT_Global.Log.ConvertToMilliseconds(TB_T.Text);
            
            // Text the logger cannot convert stores 0, not the previous time.
            if (val.HasValue) { Driver.Tqual = val.Value; }
            else { Driver.Tqual = 0; }

            this.DialogResult = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => CheckAndCLose();
        private void PreviewTime(object sender, TextCompositionEventArgs e)
        {
            // Input is marked handled, and so dropped, when it holds only characters other than
            // digits, colon, apostrophe and double quote.
            Regex regex = new Regex("^[^0-9:'\"]+$");
            e.Handled = regex.IsMatch(e.Text);
        }
        private void VerifyEnter(object sender, TextChangedEventArgs e)
        {
            // nameof(Key.Enter) is the text "Enter". When the box ends with that word, the word is
            // stripped and the dialog closes.
            if (TB_T.Text.EndsWith(nameof(Key.Enter)))
            {
                TB_T.Text = TB_T.Text.Replace(nameof(Key.Enter), "");
                CheckAndCLose();
            }
        }
    }
}
