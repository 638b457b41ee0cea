/*
 * Runs a single update pass of the installed product against a web site whose address is stored in
 * the registry. Static fields read once from two HKLM keys supply the install folder, the site and
 * one version number per component. update() handles five components in a fixed order: pushtech,
 * client, master, gui, then custom. For each component with a nonzero stored version, it downloads
 * version.txt; if that number is higher, it fetches the component's file list and every listed
 * file, then stores the new version. Any failure ends the whole pass. The master stage stops and
 * restarts the SPS-Manager service, and the custom stage can replace the updater's own executable.
 */
namespace Client_Updater
{
    using Microsoft.Win32;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Provides the utility functions necessary in order to allow an application to update itself.
    /// </summary>
    internal static class bckupdater
    {
        /// Internal Stuff
        #region Internal Stuff

        private static bool IsInsideFolder(string folderPrefix, string fileName)
        {
            // An empty or null prefix falls back to the current directory as the base.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(folderPrefix) ? "." : folderPrefix);
            // Prefix and name are joined without a separator, then resolved; e.g. prefix
            // "C:\App\provisioning\" and name "..\x.dll" resolve to "C:\App\x.dll", which does not
            // start with the base, so the entry is rejected.
            string fullPath = Path.GetFullPath(folderPrefix + fileName);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private static void KillProcess(string nextfile)
        {
            // Only names containing ".exe" stop processes; the process name is the file name
            // without its extension, e.g. "SPS GUI.exe" gives "SPS GUI". Any exception ends the
            // loop silently, so later processes with that name are left running.
            if (nextfile.Contains(".exe"))
            {
                try
                {
                    Process[] procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(nextfile));
                    foreach (var proc in procs)
                    {
                        proc.Kill();
                        Thread.Sleep(1000);
                    }
                    Thread.Sleep(50);
                }
                catch
                {
                    // do nothing
                }
            }
        }

        /// <summary>
        /// Writes a batch file to %TMP% that renames "Client Updater.exe" to "OldClientUpdater.exe"
        /// in this executable's folder, then starts it hidden with the "runas" verb. Windows does
        /// not allow a running executable to be overwritten, but it can be renamed. The batch is
        /// not awaited, so the caller sleeps 2 seconds before downloading the new copy under the
        /// original name.
        /// </summary>
        private static void RenameSelf()
        {
            string curpath = Application.ExecutablePath;
            string oldname = "Client Updater.exe";
            string newname = "OldClientUpdater.exe";
            string content = "cd /d \"" + Path.GetDirectoryName(curpath) + "\"" + Environment.NewLine + "ren \"" + oldname + "\" " + newname;
            string tempbatchfilename = @"\" + System.IO.Path.GetRandomFileName() + ".bat";
            // Code page 437 is the console OEM encoding that cmd reads batch files in.
            Encoding encoding = Encoding.GetEncoding("437");
            StreamWriter SW = new StreamWriter(Environment.GetEnvironmentVariable("TMP") + tempbatchfilename, false, encoding);
            SW.Write(content);
            SW.Close();
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = Environment.GetEnvironmentVariable("TMP") + tempbatchfilename;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.Verb = "runas";
            proc.Start();
            proc.PriorityClass = ProcessPriorityClass.Normal;
        }
 
        /// <summary>
        /// Writes a batch file to %TMP% that keeps retrying "del" on OldClientUpdater.exe until the
        /// file is gone, then deletes itself through %0. The file stays locked while this process
        /// runs, so the loop finishes only after the updater exits.
        /// </summary>
        private static void DeleteSelf()
        {
            string curpath = Application.ExecutablePath;
            string oldname = "OldClientUpdater.exe";
            curpath = Path.GetDirectoryName(curpath) + "\\" + oldname;
            string content = "@echo off" + Environment.NewLine + ":dele" + Environment.NewLine + "del \"" + curpath + "\"" + Environment.NewLine + "if Exist \"" + curpath + "\" GOTO dele" + Environment.NewLine + "del %0";
            string tempbatchfilename = @"\"+System.IO.Path.GetRandomFileName()+".bat";
            Encoding encoding = Encoding.GetEncoding("437");
            StreamWriter SW = new StreamWriter(Environment.GetEnvironmentVariable("TMP") + tempbatchfilename, false, encoding);
            SW.Write(content);
            SW.Close();
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = Environment.GetEnvironmentVariable("TMP") + tempbatchfilename;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.StartInfo.UseShellExecute = true;
            proc.Start();
            proc.PriorityClass = ProcessPriorityClass.Normal;
        }

        /// <summary>
        /// Fills in fixed publisher, path and icon values. It reads masterversion from the registry
        /// at call time, so it picks up the value the master stage just wrote.
        /// </summary>
        private static void RegisterControlPanelProgram() {

            // get master version
            var publisher = "WELTERIA Cloud";
            var appName = "SPS";
            var installLocation = @"C:\Program Files\WELTERIA Cloud\Password Sender";
            var displayicon = @"C:\Program Files\WELTERIA Cloud\Password Sender\images\WELTERIA_CLOUD.ico";
            var uninstallString = @"C:\Program Files\WELTERIA Cloud\Password Sender\SPSuninstaller.exe";
            string displayVersion = Convert.ToString(myKey.GetValue("masterversion"));
            RegisterControlPanelProgram(appName, installLocation, displayicon, uninstallString, publisher, displayVersion);
        }
        
        /// <summary>
        /// Creates or opens HKLM Uninstall\&lt;appName&gt; and writes the values Windows shows in
        /// its installed-programs list. Any exception is swallowed, including missing write access
        /// or a null Uninstall key.
        /// </summary>
        public static void RegisterControlPanelProgram(string appName, string installLocation, string displayicon, string uninstallString, string publisher, string displayVersion)
        {
            try
            {
                //Add new sub-Key to Uninstall in the RegistryKey
                string regPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                RegistryKey rKey = Registry.LocalMachine.OpenSubKey(regPath, true);
                RegistryKey sKey = rKey.CreateSubKey(appName);
                sKey.SetValue("DisplayName", appName, RegistryValueKind.String);
                sKey.SetValue("Publisher", publisher, RegistryValueKind.String);
                sKey.SetValue("InstallLocation", installLocation, RegistryValueKind.ExpandString);
                sKey.SetValue("DisplayIcon", displayicon, RegistryValueKind.String);
                sKey.SetValue("UninstallString", uninstallString, RegistryValueKind.ExpandString);
                sKey.SetValue("DisplayVersion", displayVersion, RegistryValueKind.String);

            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        #endregion

        /// Update
        #region Update
        /// <summary>
        /// Updates the core application files.
        /// </summary>
        public static void update()
        {
            var nextfile = "";
            bool deleteEXE = false;
            // Read fresh from the registry here, while the static installdir holds the same value
            // read at type initialization. Downloads are written to curpath; the version probe
            // file goes to installdir.
            string curpath = myKey.GetValue("installdir").ToString();

            // Creates the logs, images and provisioning subfolders if they are missing, so later
            // downloads into provisioning have a target folder.
            if (!Directory.Exists(curpath + "/logs"))
                Directory.CreateDirectory(curpath + "/logs");
            if (!Directory.Exists(curpath + "/images"))
                Directory.CreateDirectory(curpath + "/images");
            if (!Directory.Exists(curpath + "/provisioning"))
                Directory.CreateDirectory(curpath + "/provisioning");
            // Set as soon as any stage finds a newer version. The registration step at the end is
            // reached only if no stage failed.
            bool updated = false;          

            // A stored version of 0 skips the stage; Convert.ToInt32 also yields 0 when the
            // registry value is missing.
            if (pushversion != 0)
            {
                try
                {
                    Download(installdir + "updttemp", @"pushtech/version.txt");
                    // Text that is not a number throws and ends update(). The stage runs only for
                    // a strictly higher number: stored 5 and remote 5 does nothing, remote 6
                    // updates.
                    int newpushversion = System.Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
                    if (newpushversion > pushversion)
                    {
                        updated = true;
                        StreamReader SR = null;
                        try
                        {
                            Downloadhttp(curpath + @"filelist.txt", @"pushtech/filelist.txt");
                            SR = new StreamReader(curpath + "/filelist.txt");
                            while ((nextfile = SR.ReadLine()) != null)
                            {
                                // Pushtech files are placed under curpath\provisioning\; list
                                // entries that resolve outside that folder are skipped.
                                if (!IsInsideFolder(curpath + @"provisioning\", nextfile))
                                    continue;
                                KillProcess(nextfile);
                                if (nextfile.Contains(".pdb.gz"))
                                {
                                    // The local name drops the last three characters, so
                                    // "sym.pdb.gz" is saved as "sym.pdb" while the remote path
                                    // keeps ".gz".
                                    Downloadhttp(curpath + @"provisioning\" + nextfile.Remove(nextfile.Length - 3, 3), @"pushtech/" + nextfile);
                                }
                                else
                                    Downloadhttp(curpath + @"provisioning\" + nextfile, @"pushtech/" + nextfile);
                            }
                            SR.Close();
                            // The new version is stored only after every listed file has
                            // downloaded. A failure part-way keeps the old number, so the next run
                            // fetches the whole list again.
                            pushversion = newpushversion;
                            myPushtechKey.SetValue("pushversion", pushversion.ToString());
                        }
                        catch
                        {
                            SR?.Close();
                            return;
                        }
                    }
                }
                catch
                {
                    return;
                }
            }

            // Same flow as pushtech, but files are written directly under curpath.
            if (clientversion != 0)
            {
                try
                {
                    Download(installdir + "updttemp", @"client/version.txt");
                    int newclientversion = System.Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
                    if (newclientversion > clientversion)
                    {
                        updated = true;
                        StreamReader SR = null;
                        try
                        {
                            Downloadhttp(curpath + @"filelist.txt", @"client/filelist.txt");
                            SR = new StreamReader(curpath + "/filelist.txt");
                            while ((nextfile = SR.ReadLine()) != null)
                            {
                                if (!IsInsideFolder(curpath, nextfile))
                                    continue;
                                KillProcess(nextfile);
                                Downloadhttp(curpath + nextfile, @"client/" + nextfile);
                            }
                            SR.Close();
                            clientversion = newclientversion;
                            myKey.SetValue("clientversion", clientversion.ToString());
                        }
                        catch
                        {
                            SR?.Close();
                            return;
                        }
                    }
                }
                catch
                {
                    return;
                }
            }

            if (masterversion != 0)
            {
                try
                {
                    Download(installdir + "updttemp", @"master/version.txt");
                    int newmasterversion = System.Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
                    if (newmasterversion > masterversion)
                    {
                        updated = true;
                        // Points the shared controller at the local machine (".") and the
                        // SPS-Manager service before its status is read.
                        controller.MachineName = ".";
                        controller.ServiceName = "SPS-Manager";
                        bool shouldrestart = false;
                        StreamReader SR = null;
                        try
                        {
                            // The service is stopped only if it is running. If stopping fails,
                            // update() returns before any master file is touched; shouldrestart
                            // records that it must be started again.
                            if (controller.Status == ServiceControllerStatus.Running)
                            {
                                if (!stopmanagerservice())
                                {
                                    return;
                                }
                                shouldrestart = true;
                            }
                            Downloadhttp(curpath + @"filelist.txt", @"master/filelist.txt");
                            SR = new StreamReader(curpath + "/filelist.txt");
                            while ((nextfile = SR.ReadLine()) != null)
                            {
                                if (!IsInsideFolder(curpath, nextfile))
                                    continue;
                                KillProcess(nextfile);
                                Downloadhttp(curpath + nextfile, @"master/" + nextfile);
                            }
                            SR.Close();
                            if (shouldrestart)
                                startmanagerservice();
                            masterversion = newmasterversion;
                            myKey.SetValue("masterversion", masterversion.ToString());
                        }
                        catch (System.Exception )
                        {
                            SR?.Close();
                            // The service is restarted on the failure path as well, so a failed
                            // download does not leave it stopped.
                            if (shouldrestart)
                                startmanagerservice();
                            return;
                        }
                    }
                }
                catch
                {
                    return;
                }
            }

            if (guiversion != 0)
            {
                try
                {
                    Download(installdir + "updttemp", @"gui/version.txt");
                    int newguiversion = System.Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
                    if (newguiversion > guiversion)
                    {
                        updated = true;
                        StreamReader SR = null;
                        try
                        {
                            Downloadhttp(curpath + @"filelist.txt", @"gui/filelist.txt");
                            SR = new StreamReader(curpath + "/filelist.txt");
                            while ((nextfile = SR.ReadLine()) != null)
                            {
                                if (!IsInsideFolder(curpath, nextfile))
                                    continue;
                                KillProcess(nextfile);
                                Downloadhttp(curpath + nextfile, @"gui/" + nextfile);
                            }
                            SR.Close();
                            guiversion = newguiversion;
                            myKey.SetValue("guiversion", guiversion.ToString());
                        }
                        catch
                        {
                            SR?.Close();
                            return;
                        }
                    }
                }
                catch
                {
                    return;
                }
            }
            
            if (customversion != 0)
            {
                try
                {
                    Download(installdir + "updttemp", @"custom/version.txt");
                    int newcustomversion = System.Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
                    if (newcustomversion > customversion)
                    {
                        updated = true;
                        StreamReader SR = null;
                        try
                        {
                            Downloadhttp(curpath + @"filelist.txt", @"custom/filelist.txt");
                            SR = new StreamReader(curpath + "/filelist.txt");
                            while ((nextfile = SR.ReadLine()) != null)
                            {
                                if (!IsInsideFolder(curpath, nextfile))
                                    continue;
                                // The updater's own executable is locked while running, so it is
                                // renamed first and the new copy is written under the original
                                // name. deleteEXE then schedules removal of the renamed file.
                                if (nextfile != "Client Updater.exe")
                                {
                                    KillProcess(nextfile);
                                    Downloadhttp(curpath + nextfile, @"custom/" + nextfile);
                                }
                                else
                                {
                                    RenameSelf();
                                    Thread.Sleep(2000);
                                    Downloadhttp(curpath + nextfile, @"custom/" + nextfile);
                                    deleteEXE = true;
                                }
                                // Sets the static custom flag when the list contains
                                // updateaction.exe, so that program runs after all stages finish.
                                if (nextfile == "updateaction.exe")
                                    custom = true;
                            }
                            SR.Close();
                            customversion = newcustomversion;
                            myKey.SetValue("customversion", customversion.ToString());
                        }
                        catch
                        {
                            SR?.Close();
                            return;
                        }
                    }
                }
                catch
                {
                    return;
                }
            }

            // Reached only when no stage returned early, so the uninstall entry is written only
            // after a fully completed pass that found at least one newer version.
            if (updated)
            {
                RegisterControlPanelProgram();
            }

            try {
                if (custom)
                {
                    // Launch failures for updateaction.exe are swallowed and do not stop the
                    // remaining step.
                    Process.Start(installdir + "/updateaction.exe");
                }
            } catch { }

            // Runs last so the delete loop starts just before this process ends and releases
            // OldClientUpdater.exe.
            if (deleteEXE) DeleteSelf();
        }

        /// <summary>
        /// Updates the core application files.
        /// </summary>
        public static void updateOLD()
        {
            if (clientversion != 0)
            {
                try
                {
                    Download(installdir + "updttemp", @"client/version.txt");
                    int newclientversion = System.Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
                    if (newclientversion > clientversion)
                    {
                        try
                        {
                            Download(installdir + "SPS-client.exe", @"client/SPS-client.exe");
                            myKey.SetValue("clientversion", newclientversion.ToString());
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }


            if (masterversion != 0)
            {
                try
                {
                    Download(installdir + "updttemp", @"master/version.txt");
                    int newmasterversion = System.Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
                    if (newmasterversion > masterversion)
                    {
                        controller.MachineName = ".";
                        controller.ServiceName = "SPS-Manager";
                        try
                        {
                            if (controller.Status == ServiceControllerStatus.Running)
                            {
                                // A failed stop returns from the whole method, skipping the gui
                                // and custom stages.
                                if (!stopmanagerservice()) return;
                                Download(installdir + "SPS-ManagerService.exe", @"master/SPS-ManagerService.exe");
                                startmanagerservice();
                            }
                            else
                            {
                                Download(installdir + "SPS-ManagerService.exe", @"master/SPS-ManagerService.exe");
                            }
                            myKey.SetValue("masterversion", newmasterversion.ToString());                       
                        }
                        catch
                        {
                        }
                    }
                }
                catch { }
            }

            if (guiversion != 0)
            {
                try
                {

                    Download(installdir + "updttemp", @"gui/version.txt");
                    int newguiversion = System.Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
                    if (newguiversion > guiversion)
                    {
                        try
                        {
                            Download(installdir + "SPS gui.exe", @"gui/SPS gui.exe");
                            myKey.SetValue("guiversion", newguiversion.ToString());
                        }
                        catch
                        {
                        }
                    }
                }
                catch { }
            }


            if (customversion != 0)
            {
                try
                {
                    Download(installdir + "updttemp", @"custom/version.txt");
                    int newcustomversion = System.Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
                    if (newcustomversion > customversion)
                    {
                        try
                        {
                            Download(installdir + "updateaction.exe", @"custom/updateaction.exe");
                            myKey.SetValue("customversion", newcustomversion.ToString());
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }

        #endregion

        /// Service Controlling
        #region Service Controlling

        /// <summary>
        /// Start the service
        /// </summary>
        private static void startmanagerservice()
        {
            // Starts the service only from the Stopped state. WaitForStatus throws
            // System.ServiceProcess.TimeoutException if the service is not Running within 30
            // seconds.
            if (controller.Status == ServiceControllerStatus.Stopped)
            {
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// Stop the service.
        /// </summary>
        /// <returns>true if the service was stopped</returns>
        private static bool stopmanagerservice()
        {
            // Returns false if Stop or the 30-second wait throws, or if the status is still not
            // Stopped afterwards.
            try
            {
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            catch
            {
                return false;
            }
            if (controller.Status != ServiceControllerStatus.Stopped) return false;
            return true;
        }

        #endregion

        /// Filetransfer
        #region Filetransfer

        /// <summary>
        /// Downloads a file based on a site.
        /// </summary>
        /// <param name="localfileName">The local name for the file being downloaded</param>
        /// <param name="httpfileName">The http file name being downloaded.</param>
        private static void Downloadhttp(string localfileName, string httpfileName)
        {
            // Fetches updatesite + "/" + name and overwrites localfileName; a failed request
            // throws WebException to the caller.
            WebClient wc = new WebClient();
            wc.DownloadFile(updatesite + @"/" + httpfileName, localfileName);
        }

        /// <summary>
        /// Downloads a file from the update site.
        /// </summary>
        /// <param name="localfileName">The local name for the file</param>
        /// <param name="httpfileName">The file that is being downloaded from the network.</param>
        private static void Download(string localfileName, string httpfileName)
        {
                Downloadhttp(localfileName, httpfileName);
        }
        #endregion


        /// State Variables
        #region State Variables

        /// <summary>
        /// Gets the key that allows access to the registry.
        /// </summary>
        private static readonly RegistryKey myKey = Registry.LocalMachine.OpenSubKey("software\\welteria cloud\\Server password transmission", true);
        /// <summary>
        /// OpenSubKey returns null when the key is absent. Only the pushversion read below guards
        /// against that, giving a version of 0 that skips the pushtech stage.
        /// </summary>
        private static readonly RegistryKey myPushtechKey = Registry.LocalMachine.OpenSubKey("software\\welteria cloud\\pushtech", true);
        /// <summary>
        /// These static fields are initialized in textual order, so myKey is open before they are
        /// read; the version fields are refreshed by update() after each successful stage.
        /// </summary>
        private static string installdir = (string)myKey.GetValue("installdir");
        private static string updatesite = (string)myKey.GetValue("updatesite");
        private static int clientversion = System.Convert.ToInt32(myKey.GetValue("clientversion"));
        private static int masterversion = System.Convert.ToInt32(myKey.GetValue("masterversion"));
        private static int guiversion = System.Convert.ToInt32(myKey.GetValue("guiversion"));
        private static int customversion = System.Convert.ToInt32(myKey.GetValue("customversion"));
        private static int pushversion = System.Convert.ToInt32(myPushtechKey?.GetValue("pushversion"));
        /// <summary>
        /// Shared by update, updateOLD and the start and stop helpers; its machine and service
        /// names are set before the master stage uses it.
        /// </summary>
        private static ServiceController controller = new ServiceController();
        /// <summary>
        /// Set during the custom stage and checked at the end of update() to decide whether
        /// updateaction.exe runs.
        /// </summary>
        private static bool custom = false;
        #endregion

    }
}
