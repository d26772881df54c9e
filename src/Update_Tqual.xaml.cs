/*
 * Edits a driver's qualifying time, which Driver.Tqual holds in milliseconds. The constructor
 * shows it as text through PrintDatetime, a preview filter blocks some keystrokes, and
 * CheckAndCLose turns the text back into milliseconds with ConvertToMilliseconds when OK is
 * clicked or an SR.F marker is typed.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace NORRELIX
{
    public partial class UpdateTqual : Window
    {
        private DAT_Driver_in_Race Driver { get; set; }

        public UpdateTqual() : this(new DAT_Driver_in_Race()) { }

        public UpdateTqual(DAT_Driver_in_Race drv)
        {
            InitializeComponent();
            Driver = drv;
            DataContext = Driver;

            // The milliseconds are added to tick zero to get a DateTime for formatting: a Tqual of
            // 83456 becomes 1 minute 23.456 seconds past midnight of year 1.
            TB_T.Text = DAT_Global.Log.PrintDatetime(new DateTime(0).AddMilliseconds(Driver.Tqual));

            Loaded += (_, __) =>
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    TB_T.Focus();
                    TB_T.SelectAll();
                }));
            };
        }

        private void CheckAndCLose()
        {
            int? TQ = DAT_Global.Log.ConvertToMilliseconds(TB_T.Text);

            // Text that cannot be parsed gives null and resets the time to 0, not to the old
            // value; the dialog still closes with true.
            if (TQ.HasValue)
                Driver.Tqual = TQ.Value;
            else
                Driver.Tqual = 0;

            DialogResult = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CheckAndCLose();
        }

        private void PreviewTime(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled drops a keystroke whose text matches SR.dR, so the pattern describes
            // what is rejected, not what is allowed.
            Regex regex = new Regex(SR.dR);
            e.Handled = regex.IsMatch((e.Text));
        }

        private void VerifyEnter(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // SR.F works as a confirm marker, as in the car dialog: it is stripped, then the time
            // is parsed and the dialog closes.
            if (TB_T.Text.EndsWith(SR.F))
            {
                TB_T.Text = TB_T.Text.Replace(SR.F, SR.h);
                CheckAndCLose();
            }
        }
    }
}
