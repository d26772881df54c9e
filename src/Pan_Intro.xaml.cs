/*
 * Start screen that fades in and lets the user enter the slot or RC section, optionally after a
 * login. BTN_Enter_Click handles all three buttons by their Name. When login is enabled, it first
 * swaps the start buttons for the login grid and keeps the requested section in EnterWhat, which
 * the credential check reads back later. Every successful path puts a new Pan_Home into the parent
 * dock, stores it in DAT_Global.P_Home and collapses the caller's close grid.
 */
using NORRELIX.ENG;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per Pan_Intro.xaml
    /// </summary>
    public partial class Pan_Intro : UserControl
    {
        /// <summary>
        /// Parent dock that receives the home panel after entry.
        /// </summary>
        private DockPanel Dock;
        /// <summary>
        /// Grid supplied by the caller, collapsed once the home panel is shown.
        /// </summary>
        private Grid GrdClose;

        public Pan_Intro(ref DockPanel Parent_Dock, Grid gridClose)
        {
            InitializeComponent();
            Dock = Parent_Dock;
            TB_Version.Text = LangResources.Gen_StartupSREvent + DAT.DAT_Global.CurrentSetting.SwRev;

            // The enter buttons stay disabled until Anim_completed runs.
            BTN_Enter.IsEnabled = false;
            BTN_Enter_RC.IsEnabled = false;

            DAT.DAT_Global.Log.LogWrite(LangResources.Gen_StartupSR);


            GrdClose = gridClose;
            grdMain.Background = DAT.DAT_Global.General.ChangeColor(LangResources.Gen_Red, DAT.DAT_Global.CurrentSetting.Gradient);


            // The login grid stays hidden until a button is pressed with login enabled.
            LogInGrid.Visibility = Visibility.Collapsed;
        }

        private void BTN_Enter_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;

            // With login on, any button whose Name differs from Gen_DatabaseOpen only switches to
            // the login grid, and EnterWhat.Content keeps that Name for later.
            if (DAT.DAT_Global.CurrentSetting.LogIn && button.Name != LangResources.Gen_DatabaseOpen)
            {
                LogInGrid.Visibility = Visibility.Visible;
                StartButtons.Visibility = Visibility.Collapsed;
                EnterWhat.Content = button.Name;
                return;
            }

            bool InitStarted = false;

            // Names are compared with LangResources constants; a Name that matches none of them
            // falls to default, which enters the slot section.
            switch (button.Name)
            {
                case LangResources.Gen_MainMenuEnterSlot:
                    DAT.DAT_Global.Race = DAT.DAT_Global.RaceType.Slot;
                    DAT.DAT_Global.Log.LogWrite(LangResources.Gen_RequestSlot);
                    InitStarted = true;
                    break;

                case LangResources.Gen_MainMenuEnterRC:
                    DAT.DAT_Global.Race = DAT.DAT_Global.RaceType.Rc;
                    DAT.DAT_Global.Log.LogWrite(LangResources.Gen_RequestRc);
                    InitStarted = true;
                    break;

                case LangResources.Gen_DatabaseOpen:
                    // Each credentials line must be user:hash, and lines that do not split into
                    // exactly two parts are skipped. The typed password is hashed with
                    // ENG_Cripto.ComputeHash, and both fields must match exactly. If the file is
                    // missing or nothing matches, InitStarted stays false and the login grid stays
                    // visible.
                    string logFile = DAT.DAT_Global.StdFolder + DAT.DAT_Global.norrelixLogPath;

                    if (System.IO.File.Exists(logFile))
                    {
                        string[] lines = System.IO.File.ReadAllLines(logFile);
                        ENG_Cripto Crypto = new();
                        string inputHash = Crypto.ComputeHash(TB_LogPwd.Password);

                        foreach (string line in lines)
                        {
                            string[] parts = line.Split(':');

                            if (parts.Length == 2)
                            {
                                string storedUsername = parts[0];
                                string storedHash = parts[1];

                                if (storedUsername == TB_LogUser.Text && storedHash == inputHash)
                                {
                                    string UserLogFile = DAT.DAT_Global.StdFolder + DAT.DAT_Global.norrelixUserLogPath;
                                    try
                                    {
                                        // 1048576 is 1024 × 1024 bytes. Once the login log exceeds
                                        // it, the file is emptied before the new line is appended,
                                        // so it stays near 1 MB at most.
                                        long MaxSize = 1048576;    //maximum log file size in bytes, 1 MB
                                        System.IO.FileInfo info = new(UserLogFile);

                                        if (info.Exists && info.Length > MaxSize)
                                        {
                                            System.IO.File.WriteAllText(UserLogFile, string.Empty);
                                        }

                                        string log = $"{DateTime.Now} : Login from <{TB_LogUser.Text}";
                                        System.IO.File.AppendAllText(UserLogFile, log + Environment.NewLine);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure to write the login log is only reported, and
                                        // the login still proceeds.
                                        MessageBox.Show(LangResources.Gen_LogDeleted + ex.Message, LangResources.Gen_FailedLogging, MessageBoxButton.OK, MessageBoxImage.Error);
                                    }

                                    // Any EnterWhat value other than the slot button's Name
                                    // selects RC.
                                    if (((string)EnterWhat.Content).ToString() == LangResources.Gen_MainMenuEnterSlot)
                                    {
                                        DAT.DAT_Global.Race = DAT.DAT_Global.RaceType.Slot;
                                        DAT.DAT_Global.Log.LogWrite(LangResources.Gen_RequestSlot);
                                    }
                                    else
                                    {
                                        DAT.DAT_Global.Race = DAT.DAT_Global.RaceType.Rc;
                                        DAT.DAT_Global.Log.LogWrite(LangResources.Gen_RequestRc);
                                    }
                                    InitStarted = true;
                                    // This break leaves only the foreach loop; the switch is left
                                    // by the break that follows it.
                                    break;
                                }
                            }
                        }
                    }
                    break;
                default:
                    DAT.DAT_Global.Race = DAT.DAT_Global.RaceType.Slot;
                    DAT.DAT_Global.Log.LogWrite(LangResources.Gen_ReqInitSlot);
                    InitStarted = true;
                    break;
            }


            if (InitStarted)
            {
                // The dock is cleared only when it holds exactly one child; otherwise the home
                // panel is added beside the existing children.
                if (Dock.Children.Count == 1)
                {
                    Dock.Children.Clear();
                }

                DAT.DAT_Global.NORRELIXTitle.Visibility = Visibility.Visible;
                DAT.DAT_Global.P_Home = new Pan_Home(ref Dock);
                Dock.Children.Add(DAT.DAT_Global.P_Home);
                GrdClose.Visibility = Visibility.Collapsed;
            }
        }

        public void Anim_completed(object sender, EventArgs e)
        {
            BTN_Enter.IsEnabled = true;
            BTN_Enter_RC.IsEnabled = true;
        }

        private void PasswordBoxInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Pressing Enter in the password box acts as a click on BTN_Go; the handler never
                // reads its event args, so null is passed.
                BTN_Enter_Click(BTN_Go, null);
            }
        }
    }
}
