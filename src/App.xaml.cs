/*
 * Starts either a silent update run or a window, chosen by the command-line arguments. The
 * argument "background" runs bckupdater.update() and exits; any other argument exits without
 * updating; no arguments shows MainWindow. When a run that is not "background" exits, a temporary
 * batch file in the install folder launches the GUI program and is then deleted.
 */
namespace Client_Updater
{
    using System;
    using System.IO;
    using System.Windows;
    
    public partial class App : Application
    {
        /// <summary>
        /// Set at startup and read in OnExit; it stays false for any argument other than
        /// "background", so those runs also launch the GUI on exit.
        /// </summary>
        private bool isBackground = false;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // Process command line args
                if (e.Args.Length > 0)
                {
                    if (e.Args[0] == "background")
                    {
                        isBackground = true;
                        bckupdater.update();
                    }
                    // Reached for every argument list that is not empty, so OnExit follows right
                    // after the update pass.
                    Application.Current.Shutdown();
                }
                else
                {
                    isBackground = false;
                    var window = new MainWindow();
                    window.Show();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), ex.Message);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (!isBackground)
            {
                try
                {
                    // Failures while writing or starting the batch file are swallowed so they
                    // cannot block the exit.
                    RunGUI();
                }
                catch
                {
                    // Do nothing
                }
            }
        }

        private static void RunGUI()
        {
            WriteRunGUIcmd();

            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            startInfo.FileName = Path.Combine(Client_Updater.MainWindow.installdir, "runGUI.cmd");
            proc.StartInfo = startInfo;
            proc.Start();
            // Gives the batch one second, then kills its cmd process if it is still running before
            // the batch file is removed.
            System.Threading.Thread.Sleep(1000);
            if (!proc.HasExited) proc.Kill();

            if (File.Exists(Path.Combine(Client_Updater.MainWindow.installdir, "runGUI.cmd")))
                File.Delete(Path.Combine(Client_Updater.MainWindow.installdir, "runGUI.cmd"));
        }

        private static void WriteRunGUIcmd()
        {
            // DirectoryName is the parent of this path: "C:\App\" gives "C:\App", but "C:\App"
            // gives "C:\".
            FileInfo installdirInfo = new FileInfo(Client_Updater.MainWindow.installdir);
            if (File.Exists(Path.Combine(Client_Updater.MainWindow.installdir, "runGUI.cmd")))
                File.Delete(Path.Combine(Client_Updater.MainWindow.installdir, "runGUI.cmd"));
            FileInfo cmdFile = new FileInfo(Path.Combine(Client_Updater.MainWindow.installdir, "runGUI.cmd"));
            StreamWriter SW = cmdFile.CreateText();
            // The batch changes into that folder and starts "SPS GUI.exe" from there.
            SW.Write("cd \"" + installdirInfo.DirectoryName + "\"" + Environment.NewLine + "\"SPS GUI.exe\" " + Environment.NewLine);
            SW.Flush();
            SW.Close();
        }
    }
}
