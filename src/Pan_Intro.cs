/*
 * Start panel that selects the race type and, when logins are enabled, checks a user name and
 * password before opening the home panel. The enter buttons stay disabled until Anim_completed
 * runs. A start click either reveals the login grid, recording in EnterWhat which button was
 * pressed, or sets DAT_Global.Race and puts a new Pan_Home into the parent dock. The login path
 * hashes the typed password with ENG_Cripto, looks for a matching user:hash line in a file under
 * StdFolder, and appends to a size-capped access log. A test button posts a local file's text over
 * HTTP.
 */
#region using directives

using System;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Hardware.Info;
using MaterialDesignThemes.Wpf;
using Ookii.Dialogs.Wpf;
using static NORRELIX.DAT_Global;

#endregion

namespace NORRELIX
{
    /// <summary>
    ///     Interaction logic for Pan_Intro.xaml
    /// </summary>
    public partial class Pan_Intro : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Parent dock that receives Pan_Home after a successful entry.
        /// </summary>
        private DockPanel Dock;
        private Grid GrdClose;

        public Pan_Intro(ref DockPanel Parent_Dock, Grid gridClose)
        {
            InitializeComponent();
            Dock = Parent_Dock;
            TB_Version.Text = ia.qr.dN() + CurrentSetting.SwRev;
            // Both enter buttons stay disabled until Anim_completed enables them.
            BTN_Enter.IsEnabled = false;
            BTN_Enter_RC.IsEnabled = false;
            Log.LogWrite(ia.qr.dn());
            GrdClose = gridClose;
            grdMain.Background = General.ChangeColor(ia.qr.dO(), CurrentSetting.Gradient);
            LogInGrid.Visibility = Visibility.Collapsed;
        }

        private void BTN_Enter_Click(object sender, RoutedEventArgs e)
        {
            Button ClickedButton = (Button)sender;
            // With logins on, any button other than the login-confirm one only switches to the
            // login grid. Its Name is kept in EnterWhat, so the race type can be chosen once the
            // password has been checked.
            if (CurrentSetting.LogIn && ClickedButton.Name != ia.qr.@do())
            {
                LogInGrid.Visibility = Visibility.Visible;
                StartButtons.Visibility = Visibility.Collapsed;
                EnterWhat.Content = ClickedButton.Name;
            }
            else
            {
                bool IsValidLogin = false;
                if (ClickedButton.Name == ia.qr.dP())
                {
                    Race = RaceType.Slot;
                    Log.LogWrite(ia.qr.dQ());
                    IsValidLogin = true;
                }
                else if (ClickedButton.Name == ia.qr.dp())
                {
                    Race = RaceType.Rc;
                    Log.LogWrite(ia.qr.dq());
                    IsValidLogin = true;
                }
                else if (ClickedButton.Name == ia.qr.@do())
                {
                    // The path is joined by plain concatenation, so any separator must already be
                    // part of StdFolder or of the appended text.
                    string basePath = StdFolder + ia.qr.dR();
                    if (File.Exists(basePath))
                    {
                        var lines = File.ReadAllLines(basePath);
                        ENG_Cripto Encrypt = new ENG_Cripto();
                        var hashpwd = Encrypt.ComputeHash(TB_LogPwd.Password);

                        foreach (string line in lines)
                        {
                            var parts = line.Split(':');
                            // Only lines that split into exactly two fields can match. For
                            // example, "bob:abc" matches user "bob" when the hash is "abc", while
                            // "bob:abc:x" gives three parts and is skipped. Both comparisons are
                            // exact and case-sensitive.
                            if (parts.Length == 2 && parts[0] == TB_LogUser.Text && parts[1] == hashpwd)
                            {
                                // LOGGING
                                string logFile = StdFolder + ia.qr.dr();

                                try
                                {
                                    // The limit is 1024 * 1024 = 1,048,576 bytes. A log larger
                                    // than that is emptied before the new line is appended.
                                    long limit = 1024 * 1024;
                                    FileInfo fi = new FileInfo(logFile);
                                    if (fi.Exists && fi.Length > limit)
                                        File.WriteAllText(logFile, string.Empty);

                                    string logLine = string.Format(ia.qr.dS(), DateTime.Now, TB_LogUser.Text);

                                    File.AppendAllText(logFile, logLine + Environment.NewLine);
                                }
                                catch (Exception ex)
                                {
                                    // A logging failure only shows this message; the login still
                                    // succeeds below.
                                    System.Windows.MessageBox.Show(ia.qr.ds() + ex.Message,
                            ia.qr.dT(),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                                }

                                // Any remembered button other than the slot one selects RC.
                                if (EnterWhat.Content.ToString() == ia.qr.dP())
                                {
                                    Race = RaceType.Slot;
                                    Log.LogWrite(ia.qr.dQ());
                                }
                                else
                                {
                                    Race = RaceType.Rc;
                                    Log.LogWrite(ia.qr.dq());
                                }

                                IsValidLogin = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // A button matching none of the known names defaults to slot racing.
                    Race = RaceType.Slot;
                    Log.LogWrite(ia.qr.dt());
                    IsValidLogin = true;
                }

                if (IsValidLogin)
                {
                    // Only a lone child is cleared. With any other count, Pan_Home is added next
                    // to the existing children.
                    if (Dock.Children.Count == 1)
                    {
                        Dock.Children.Clear();
                    }
                    NORRELIXTitle.Visibility = Visibility.Visible;
                    P_Home = new Pan_Home(ref Dock);
                    Dock.Children.Add(P_Home);
                    GrdClose.Visibility = Visibility.Collapsed;
                }
            }
        }

        public void Anim_completed(object sender, EventArgs e)
        {
            BTN_Enter.IsEnabled = true;
            BTN_Enter_RC.IsEnabled = true;
        }

        private void BTN_Test_Click(object sender, RoutedEventArgs e)
        {
            string filePath = ia.qr.dU();

            string url = ia.qr.du();

            if (!File.Exists(filePath))
            {
                Console.WriteLine(ia.qr.dV() + filePath + ia.qr.dv());
                return;
            }

            try
            {
                ENG_Serialization Serial = new ENG_Serialization();
                string jsonData = string.Empty;
                // A failure to read the file lands in the catch below, as does any HTTP failure.
                StreamReader sr = new StreamReader(filePath);
                jsonData = sr.ReadToEnd();
                sr.Close();
                using (HttpClient httpClient = new HttpClient())
                {
                    StringContent httpContent = new StringContent(jsonData, System.Text.Encoding.UTF8, ia.qr.dW());
                    // Result blocks the UI thread until the request finishes. Failures arrive
                    // wrapped in AggregateException, which GetBaseException below unwraps to the
                    // inner cause.
                    string rs = httpClient.PostAsync(url, httpContent).Result.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception er)
            {
                System.Windows.MessageBox.Show(er.GetBaseException().Message,
                    ia.qr.dT(),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        private void PasswordBoxInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                // BTN_Go is passed as sender so that the handler branches on that button's Name.
                // The null event arguments are never read there.
                BTN_Enter_Click(BTN_Go, null);
            }
        }

    }
}
