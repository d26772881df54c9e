using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Threading;
using DAT_Global;
using LapTimerLANVOTOR;
using System.Windows.Input;

namespace NORRELIX
{
    /// <summary>
    /// UserControl class to display a practice lane in NORRELIX
    /// </summary>
    public partial class UC_V2_Pract : UserControl
    {
        #region Variable_Declaration

        /// <summary>
        /// This is the Header of the lane
        /// </summary>
        public string Tag = "";

        /// <summary>
        /// This is a List of strings used to display the lap time
        /// </summary>
        public List<LbxItem> StringLaps;

        /// <summary>
        /// Used to reference the best lap and minute of the series
        /// </summary>
        public DateTime Best, AveBest;

        /// <summary>
        /// This is the total time
        /// </summary>
        public DateTime ProgrTime;

        /// <summary>
        /// This is a List of form Datetime to store the individual laps of the series
        /// </summary>
        public List<DateTime> TLaps;

        /// <summary>
        /// Floating Window to display the results
        /// </summary>
        FloatingWindow FlWindow;

        public System.DateTime EzLapLastLapTime;
        #endregion

        #region Instantiation

        /// <summary>
        /// Constructor of the User control
        /// </summary>
        public UC_V2_Pract()
        {
            InitializeComponent();

            //Set Components
            this.StringLaps = new List<LbxItem>();
            this.TLaps = new List<DateTime>();
            this.Best = new DateTime();
            this.AveBest = new DateTime();
            this.EzLapLastLapTime = new DateTime(0);

            //Load List
            this.LBX_Data.ItemsSource = null;
            this.LBX_Data.ItemsSource = this.StringLaps;

            //initialize headers values 
            TotalLaps.Content = CurrentSetting.TurnsTotal;
            this.LBL_lapOfBest.Content = CurrentSetting.IniLapData;
            this.LBL_BesttLap.Content = CurrentSetting.IniLapData;
            this.LBL_Last.Content = CurrentSetting.IniLapData;
        }

        #endregion

        #region functions

        /// <summary>
        /// Gets the time of the best lap
        /// </summary>
        /// <returns>Time of the lap, return maximum value of Datetime if empty</returns>
        public DateTime getTime()
        {
            // Best at its default value means no best lap has been recorded yet.
            DateTime temp = Best;
            if (temp.TimeOfDay.TotalMilliseconds == 0)
            {
                // MaxValue lets callers ranking lanes by shortest time put an empty lane last.
                temp = DateTime.MaxValue;
            }
            return temp;
        }

        /// <summary>
        /// This function changes the background color of the clear button and displays the lane number in a contrasting color.
        /// </summary>
        /// <param name="Lane">Lane of the UC</param>
        /// <param name="ID_Color">Identifier color</param>
        public void ChangeBG(int Lane, string ID_Color)
        {
            this.Dispatcher.Invoke(() =>
            {
                Color color;
                this.BTN_Clear.Background = General.ChangeColor(ID_Color, CurrentSetting.Gradient);
                this.LaneNum.Content = Lane.ToString();
                try
                {
                    // ID_Color may be a name or a hex string; text it cannot parse falls back to
                    // black, so the lane number still gets a contrasting colour.
                    color =
                        (Color)ColorConverter.ConvertFromString(ID_Color);
                }
                catch
                {
                    color = Colors.Black;
                }

                this.LaneNum.Foreground = General.ContrastColor(color);

            });

        }

        /// <summary>
        /// This function acts displaying the time on the grid
        /// </summary>
        /// <param name="last">lap time in datetime format</param>
        /// <param name="best">In true if it is the best lap</param>
        public void Update(DateTime last, bool best)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Stored on the UI thread before the row is built so TLaps.Count already includes
                // this lap and gives its 1-based number.
                this.TLaps.Add(last);
                LbxItem temp = new LbxItem();
                // The lap number is zero-padded to two digits, so lap 7 shows as "07" followed by
                // the separators.
                temp.Column1 = TLaps.Count.ToString("D2") + StrSepCol + StrSep;
                temp.Column2 = Log.PrintDatetime(last);
                //Refresh Headers
                if (best == true)
                {
                    this.Best = last;
                    this.LBL_BesttLap.Content = Log.PrintDatetime(last);
                    this.LBL_lapOfBest.Content = TLaps.Count.ToString();
                    this.LBL_Last.Background = new SolidColorBrush(Colors.Yellow);
                    this.LBL_Last.Foreground = new SolidColorBrush(Colors.Black);
                }
                else
                {
                    this.LBL_Last.Background = new SolidColorBrush(Colors.Black);
                    this.LBL_Last.Foreground = new SolidColorBrush(Colors.Yellow);
                }
                this.LBL_Last.Content = Log.PrintDatetime(last);
                //calculate the average based on the setting in the file
                double temps = 0;
                // An average is taken only when there are strictly more laps than AveLaps; with
                // AveLaps 3 the first average comes on lap 4, from laps 2 to 4.
                if (TLaps.Count > CurrentSetting.AveLaps)
                {
                    for (int i = 1; i <= CurrentSetting.AveLaps; i++)
                    {
                        // TLaps[Count - i] walks back from the newest lap, adding the last AveLaps
                        // lap times.
                        temps += TLaps[TLaps.Count - i].TimeOfDay.TotalMilliseconds;
                    }

                    temps = temps / CurrentSetting.AveLaps;
                    // A zero AveBest means no average yet; MaxValue makes the first average always
                    // count as an improvement.
                    if (AveBest.TimeOfDay.TotalMilliseconds == 0)
                    {
                        AveBest = DateTime.MaxValue;
                    }
                    //gets the average lap in datetime format
                    DateTime aveTime = DateTime.Parse(TimeSpan.FromMilliseconds(temps).ToString());
                    //mark the lap if the average is better than previous
                    if (aveTime.TimeOfDay < this.AveBest.TimeOfDay)
                    {
                        AveBest = aveTime;
                        // The marker is added to this lap's row whenever the rolling average beats
                        // the best one so far.
                        temp.Column1 += " ▼";
                    }
                }

                // Newest lap goes to the top of the list.
                StringLaps.Insert(0, temp);
                this.TotalLaps.Content = TLaps.Count.ToString();
                LBX_Data.ItemsSource = StringLaps;
                // The list is a plain List and does not report changes, so the ListBox must be
                // refreshed by hand.
                LBX_Data.Items.Refresh();
                Rect_Background.Stroke = new SolidColorBrush(Colors.Red);
                // The red border is put back to grey after 3 seconds on a background thread, so
                // the UI thread is not blocked and the thread does not keep the application
                // running.
                new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    Thread.Sleep(3000);
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
                    }));
                }).Start();
            });
        }

        /// <summary>
        /// Resets fields in user control (except name holder)
        /// </summary>
        public void Reset()
        {
            this.Dispatcher.Invoke(() =>
            {
                // The ItemsSource is detached before clearing so the ListBox is not showing a list
                // whose contents change under it.
                this.LBX_Data.ItemsSource = null;
                this.StringLaps.Clear();
                this.TLaps.Clear();
                // Zero values mark "no best lap" and "no average yet" for getTime and Update.
                this.Best = new DateTime(0);
                this.AveBest = new DateTime(0);
                this.ProgrTime = new DateTime(0);
                this.LBL_lapOfBest.Content = CurrentSetting.IniLapData;
                this.LBL_BesttLap.Content = CurrentSetting.IniLapData;
                this.LBL_Last.Content = CurrentSetting.IniLapData;
                this.TotalLaps.Content = CurrentSetting.TurnsTotal;
                this.LBL_Last.Background = new SolidColorBrush(Colors.Black);
                this.LBL_Last.Foreground = new SolidColorBrush(Colors.Yellow);
                this.Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
                this.LBL_Name.Content = CurrentSetting.IniLapData;
                this.LBL_Family.Content = CurrentSetting.IniLapData;
            });
        }
        /// <summary>
        /// Function to display name of the driver on top
        /// </summary>
        /// <param name="Name">String of the name</param>
        /// <param name="Family">String of the family (lastname)</param>
        public void LoadName(string Name, string Family)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.LBL_Name.Content = Name;
                this.LBL_Family.Content = Family;
            });
        }

        /// <summary>
        /// function to get the name of the Driver on the lane
        /// </summary>
        /// <param name="Lane"></param>
        /// <returns>Returns String with the driver name</returns>
        public string GetName(int Lane)
        {
            // Default name is the driver label plus the lane number; a family name is used only
            // when it has more than one character.
            string retName = dict[nameof(language.Driver)].ToString() + StrSepCol + Lane.ToString();
            this.Dispatcher.Invoke(() =>
            {
                // Label content is read on the UI thread, and Invoke waits, so retName is set
                // before it is returned.
                if (LBL_Family.Content.ToString().Length > 1)
                {
                    retName = LBL_Family.Content.ToString();
                }
            });
            return retName;
        }

        #endregion Functions

        #region Event Handlers
        /// <summary>
        /// Event fires when the Clear button is clicked
        /// </summary>
        private void BTN_Clear_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Button tempbtn = (Button)sender;
            // Opens the confirmation popup in the lane colour; a click while it is already open
            // does nothing.
            if (BtnPopup.IsOpen == false)
            {
                this.PopupGrid.Background = tempbtn.Background;
                this.BtnPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// Closes the popup
        /// </summary>
        private void BTN_N_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.BtnPopup.IsOpen = false;
        }

        /// <summary>
        /// Event to save file
        /// </summary>
        private void BTN_save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            //save only if the client is registered
            if (RegData.Registered)
            {
                Log.Save_Pract_Lane(this);
            }
        }

        /// <summary>
        /// Button Y click event - Closes Popup and resets lane
        /// </summary>
        private void BTN_Y_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only resets if the popup is open, so a stray click after it closes does nothing.
            if (this.BtnPopup.IsOpen)
            {
                Reset();
                BtnPopup.IsOpen = false;
                // Raised after Reset so listeners see the cleared lane.
                this.CallRefresh?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Function to fire double click listbox event to open a floating window to show the results
        /// </summary>
        private void ResultsView(object sender, MouseButtonEventArgs e)
        {
            // Only one results window per lane; the Closed handler clears the field so a new one
            // can be opened.
            if (RegData.Registered && FlWindow == null)
            {
                FlWindow = new FloatingWindow(this)
                {
                    Owner = System.Windows.Window.GetWindow(this)
                };
                System.Windows.Window parentWindow = System.Windows.Window.GetWindow(this);
                // The window is offset 300 pixels right and down from the parent's top left
                // corner.
                FlWindow.Left = parentWindow.Left + 300;
                FlWindow.Top = parentWindow.Top + 300;
                FlWindow.Closed += (object obj, EventArgs ev) =>
                {
                    FlWindow = null;
                };
                FlWindow.Show();
            }
        }
        /// <summary>
        /// Disable potential results view listener
        /// </summary>
        public void DisableClick()
        { 
            // Removes the handler wired in the markup, so double-clicking the list no longer opens
            // the results window.
            this.LBX_Data.MouseDoubleClick -= (ResultsView);
        }
        #endregion

        #region actions
        /// <summary>
        /// Declare Event
        /// </summary>
        public event EventHandler CallRefresh;

        #endregion
    }

}
