/*
 * A WPF window that flashes an ESP32 by running etc\esptool.exe against the selected COM port and
 * one subfolder of BelneZa. Choosing a folder stores its path in program and shows it in
 * textBoxOpenFile. The update handler checks its inputs, builds a single write_flash command line
 * and starts esptool with stdout and stderr redirected. Output lines come back on a worker thread
 * and are marshalled to the UI thread, where they are appended to outputLog and searched for text
 * markers that end a run and switch the Update and Abort buttons back. lng swaps every visible
 * label and message string between Polish and English.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Windows;

namespace MellaTo
{
    /// <summary>
    /// Logika interakcji dla klasy MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Lines are joined here with no separator and are cleared only when a marker is matched,
        /// so every marker test sees all output since the last match.
        /// </summary>
        private string outputLog = "";

        /// <summary>
        /// Filled by lng; the constructor calls lng("EN"), so these hold English text before any
        /// handler can show them.
        /// </summary>
        private string msgCheckFilename = "", msgCheckPortCom = "";
        private string msgNoFiles = "";
        private string msgUpdateOk = "";
        private string msgUpdateError = "";
        private string msgUpdateInterrupted;

        /// <summary>
        /// Full path of the chosen BelneZa subfolder; it is the base for all five image paths
        /// passed to esptool.
        /// </summary>
        private string program;

        public MainWindow()
        {
            InitializeComponent();

            getAvailablePorts();

            lng("EN");

            // GetDirectories returns full paths, so each combo item and later program is an
            // absolute folder path.
            string[] dirs = System.IO.Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory + "BelneZa");

            comboBoxProgram.SelectedIndex = 0;
            foreach (string dir in dirs)
            {
                comboBoxProgram.Items.Add(dir);
            }
        }

        private void getAvailablePorts()
        {
            string[] ports = SerialPort.GetPortNames();
            comboBoxCom.Items.Clear();
            foreach (string comportdata in ports)
                comboBoxCom.Items.Add(comportdata);
            // Selects the last port listed, e.g. COM1 and COM3 selects COM3; with no ports the
            // index is -1, nothing is selected and the update handler stops with msgCheckPortCom.
            comboBoxCom.SelectedIndex = ports.Length - 1;
        }

        public void lng(string lngShortcut)
        {
            // Any code other than "PL" or "EN" leaves every text unchanged.
            if (lngShortcut == "PL")
            {
                bUpdate.Content = "Aktualizuj!";
                lSelectPortCom.Content = "Wybierz port COM:";
                lSelectHexFile.Content = "Wybierz katalog aktualizacji";
                tbOutput.Text = "Konsola logowania";
                bAbort.Content = "Przerwij";
                // The menu header is written in the other language, so a user can find the
                // language menu either way.
                miLanguage.Header = "Language";
                miFile.Header = "Plik";
                PL.IsChecked = true;
                EN.IsChecked = false;

                msgCheckFilename = "Sprawdź nazwę i lokalizację folderu!";
                msgCheckPortCom = "Ustaw prawidłowy port COM.\n\rSprawdź kabel połączeniowy i zainstalowane sterowniki.";
                msgNoFiles = " Brakuje plików potrzebnych do uruchomienia programu.\n\r Rozpakowałeś archiwum?";
                msgUpdateOk = "Oprogramowanie sterownika zostało zaktualizowane!";
                msgUpdateError = " Aktualizacja zakończona niepowodzeniem! \n\r Sprawdż połaczenie i czy są zainstalowane sterowniki.";
                msgUpdateInterrupted = "Aktualizacja przerwana.";
            }

            if (lngShortcut == "EN")
            {
                bUpdate.Content = "Update!";
                lSelectPortCom.Content = "Select COM:";
                lSelectHexFile.Content = "Select update directory";
                tbOutput.Text = "Log Console";
                bAbort.Content = "Abort";
                miLanguage.Header = "Język";
                miFile.Header = "File";
                PL.IsChecked = false;
                EN.IsChecked = true;

                msgCheckFilename = "Check HEX filename!";
                msgCheckPortCom = "Set the correct value of the com port.\n\rCheck connection cable or drivers.";
                msgNoFiles = "The system can't detect the files necessary to run the program.\n\r Did you unpack the archive?";
                msgUpdateOk = "Update completed successfully!";
                msgUpdateError = "Update error! Check connection cable or drivers.";
                msgUpdateInterrupted = "Update interrupted.";
            }
        }

        private void comboBoxCom_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void comboBoxCom_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
        }

        private void comboBoxCom_ContextMenuOpening_1(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
        }

        /// <summary>
        /// Refreshes the port list each time the list opens, but only when it differs from the
        /// system list. Same count with COM1,COM3 shown and COM1,COM4 present still resets, because
        /// COM4 is not contained; a reset clears the items and the current selection.
        /// </summary>
        private void comboBoxCom_DropDownOpened(object sender, System.EventArgs e)
        {
            String[] portnames = SerialPort.GetPortNames();
            bool reset = false;

            if (portnames != null)
            {
                if (comboBoxCom.Items.Count != portnames.Length)
                    reset = true;
                else
                {
                    foreach (String comportdata in portnames)
                        if (!(comboBoxCom.Items.Contains(comportdata)))
                        {
                            reset = true;
                            break;
                        }
                }
                if (reset)
                {
                    comboBoxCom.Items.Clear();
                    foreach (String comportdata in portnames)
                        comboBoxCom.Items.Add(comportdata);
                }
            }
        }

        private void comboBoxCom_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();

            openFileDialog.Filter = "BelneZa|\n";

            openFileDialog.ValidateNames = false;
            openFileDialog.CheckFileExists = false;
            openFileDialog.CheckPathExists = true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            string esppath = AppDomain.CurrentDomain.BaseDirectory + "\\etc\\esptool.exe";
            if (System.IO.File.Exists(esppath) == false)
            {
                MessageBox.Show(msgNoFiles, "Error! ", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // textBoxOpenFile is filled from program, so this rejects an empty or very short
            // folder path before any port work.
            if (textBoxOpenFile.Text.Length < 3)
            {
                MessageBox.Show(msgCheckFilename, "Information! ", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            string baud = "921600";
            string port = "COM1";

            if (comboBoxCom.SelectedItem == null)
            { MessageBox.Show(msgCheckPortCom, "Error! ", MessageBoxButton.OK, MessageBoxImage.Hand); return; }

            port = comboBoxCom.SelectedItem.ToString();

            // The button states swapped here are restored only by the output handler's markers or
            // by the abort handler.
            tbOutput.Text = string.Empty;
            bAbort.IsEnabled = true;
            bUpdate.IsEnabled = false;

            Process proc = new Process();

            // Each path is wrapped in quotes so a folder name with spaces reaches esptool as one
            // argument.
            String bootloader = "\"" + program + "\\BelneZaLED.bootloader.bin\"";
            String partitions = "\"" + program + "\\BelneZaLED.partitions.bin\"";
            String boot = "\"" + program + "\\boot_app0.bin\"";
            String firmwarepath = "\"" + program + "\\BelneZaLED.bin\"";
            String spiffs = "\"" + program + "\\BelneZaLED.spiffs.bin\"";

            // After write_flash each hex address is followed by the image written there; -z sends
            // the data compressed and the reset flags make esptool reset the chip before and after
            // flashing.
            proc.StartInfo.Arguments = "--chip esp32 --port " + port + " --baud " + baud + " --before default_reset --after hard_reset write_flash -z --flash_mode dio --flash_freq 80m --flash_size 4MB 0x1000 " + bootloader + " 0x8000 " + partitions + " 0xe000 " + boot + " 0x10000 " + firmwarepath + " 0x00290000 " + spiffs;

            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardError = true;
            // Both streams go to one handler, because esptool may write its messages to either.
            proc.OutputDataReceived += proc_OutputDataReceived;
            proc.ErrorDataReceived += proc_OutputDataReceived;

            proc.StartInfo.FileName = esppath;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.StartInfo.CreateNoWindow = true;
            // Redirection must be set before Start, otherwise BeginOutputReadLine and
            // BeginErrorReadLine throw.
            proc.StartInfo.RedirectStandardOutput = true;
            proc.Start();

            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            proc.Close();
        }

        /// <summary>
        /// Called once per output line, with Data null at end of stream; it runs off the UI thread,
        /// so all control access is posted through the Dispatcher.
        /// </summary>
        private void proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                this.Dispatcher.BeginInvoke((Action)delegate ()
                {
                    // Lines of two characters or fewer and lines containing "Thank" go neither to
                    // the console nor to outputLog, so they never affect the marker checks.
                    if (e.Data.Length > 2)
                    {
                        if (!e.Data.Contains("Thank"))
                        {
                            tbOutput.Text += e.Data + "\r\n";
                            outputLog += e.Data;
                        }
                    }

                    // Input file errors end the run: every process named esptool is closed and
                    // killed, the log is reset and Update is enabled again.
                    if (outputLog.Contains("can't open input file"))
                    {
                        outputLog = "";
                        foreach (Process currentProc in Process.GetProcessesByName("esptool"))
                        {
                            currentProc.CloseMainWindow();
                            currentProc.Kill();
                        }
                        tbOutput.Text += "Check filename and path!\r\n";
                        bAbort.IsEnabled = false;
                        bUpdate.IsEnabled = true;
                        MessageBox.Show(msgUpdateInterrupted, " Update error! ", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }

                    // Success needs the final reset message and no "No such file or directory"
                    // anywhere in the log since the last reset. The single & evaluates both tests,
                    // with the same result as && here.
                    if (outputLog.Contains("Hard resetting via RTS pin") & !outputLog.Contains("No such file or directory"))
                    {
                        tbOutput.Text += "\r\n 👌 BelneZa LED WiFi - Update OK\r\n";
                        outputLog = "";
                        // MessageBox.Show blocks until dismissed, so Abort stays enabled while the
                        // box is open and both buttons are reset afterwards.
                        bAbort.IsEnabled = true;
                        MessageBox.Show(msgUpdateOk, "Update OK", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        bAbort.IsEnabled = false;
                        bUpdate.IsEnabled = true;
                    }
                    // Any "error:" in the joined log ends the run as a failure; it is checked
                    // after the success test, so one line can match both.
                    if (outputLog.Contains("error:"))
                    {
                        tbOutput.Text += " Update error!\r\n";
                        outputLog = "";
                        bAbort.IsEnabled = false;
                        bUpdate.IsEnabled = true;
                        MessageBox.Show(msgUpdateError, "Update error!", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }

                    // Moving the caret to the end and scrolling keeps the newest output visible.
                    tbOutput.SelectionStart = tbOutput.Text.Length;
                    tbOutput.ScrollToEnd();
                });
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            // Matches by process name, so it closes and kills every running esptool, including
            // ones this window did not start.
            foreach (Process currentProc in Process.GetProcessesByName("esptool"))
            {
                currentProc.CloseMainWindow();
                currentProc.Kill();
            }
            // No line break is added, so later output continues on the same console line.
            tbOutput.Text += "Update interrupted by the user";
            bAbort.IsEnabled = false;
            bUpdate.IsEnabled = true;
            MessageBox.Show(msgUpdateInterrupted, " Update error! ", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void PL_Click(object sender, RoutedEventArgs e)
        {
            lng("PL");
        }

        private void EN_Click(object sender, RoutedEventArgs e)
        {
            lng("EN");
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void comboBoxSpeed_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }

        private void comboBoxProgram_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Keeps program and the text box in step; the update handler reads the path from
            // program but checks its length through the text box.
            program = comboBoxProgram.SelectedItem.ToString();
            textBoxOpenFile.Text = program;
        }
    }
}
