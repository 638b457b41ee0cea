/*
 * Updates locally installed components from an HTTP update site, showing progress in a small WPF
 * window. The update button starts a BackgroundWorker whose DoWork runs update(). update() goes
 * through five components in a fixed order. For each one it compares a registry version with the
 * server's version.txt, downloads every entry of that component's filelist.txt into the install
 * folder, and then stores the new version. Numeric codes sent through ReportProgress are turned
 * into status text on the UI thread, and RunWorkerCompleted offers close or a retry depending on
 * Completed. Registry values are read once into static fields at type initialization and shared by
 * all methods. The manager service is stopped around its file replacement, and replacing the
 * updater's own exe is done through rename and delete batch files.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Threading;
using System.Text;
using System.Windows.Input;
using System.ServiceProcess;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Media.Animation;
using System.Security.Principal;
using Microsoft.Win32;
using System.Security.Permissions;

namespace Client_Updater
{
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Created anew on each click. update() and stopmanagerservice call ReportProgress on it, so
    /// they may only run inside its DoWork.
    /// </summary>
    private BackgroundWorker _bw;
    /// <summary>
    /// Set true only as the last step of update(). Every early return leaves it false, so
    /// RunWorkerCompleted shows the update button again for a retry.
    /// </summary>
    private bool Completed = false;
    /// <summary>
    /// Set when a custom file list contains updateaction.exe; Window_Closed then launches that
    /// program.
    /// </summary>
    private bool custom = false;
    /// <summary>
    /// Set after the custom list has replaced the updater's own exe. RunWorkerCompleted then starts
    /// the batch file that removes the renamed old copy.
    /// </summary>
    private bool deleteEXE = false;
    /// <summary>
    /// True between a mouse-down and the following mouse-up or mouse-leave on the close or minimize
    /// button, so motherGrid_MouseDown does not begin a window drag for that press.
    /// </summary>
    public static bool downFromOther = false;

    #region State Variables
    /// <summary>
    /// Opened for writing under LocalMachine when the type is initialized. It is null if the key is
    /// absent, which the ?. reads below tolerate, but update() and RegisterControlPanelProgram
    /// dereference it directly, so they require the key.
    /// </summary>
    private static Microsoft.Win32.RegistryKey myKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"software\welteria cloud\Server password transmission", true);
    /// <summary>
    /// A separate key for the push component; whether this key exists decides whether that
    /// component is checked at all (see pushversion).
    /// </summary>
    private static Microsoft.Win32.RegistryKey myPushtechKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"software\welteria cloud\pushtech", true);
    /// <summary>
    /// Paths are built by plain concatenation, such as installdir + "updttemp", so the stored value
    /// is expected to end with a path separator.
    /// </summary>
    public static string installdir = (string)myKey?.GetValue("installdir");
    private static string updatesite = (string)myKey?.GetValue("updatesite");
    /// <summary>
    /// A missing value gives -1, which is nonzero, so the component is still checked and any server
    /// version of 0 or more counts as newer. A stored 0 switches the component off. Values are
    /// stored as strings and parsed here by Convert.ToInt32.
    /// </summary>
    private static int clientversion = Convert.ToInt32(myKey?.GetValue("clientversion") ?? -1);
    private static int masterversion = Convert.ToInt32(myKey?.GetValue("masterversion") ?? -1);
    private static int guiversion = Convert.ToInt32(myKey?.GetValue("guiversion") ?? -1);
    private static int customversion = Convert.ToInt32(myKey?.GetValue("customversion") ?? -1);
    /// <summary>
    /// If the push key is missing this is 0 and the push section is skipped. If the key exists but
    /// the value is missing, it is -1, as for the others.
    /// </summary>
    private static int pushversion = myPushtechKey == null ? 0 : Convert.ToInt32(myPushtechKey.GetValue("pushversion") ?? -1);
    /// <summary>
    /// Shared and unconfigured until the master section sets the machine and service name.
    /// startmanagerservice and stopmanagerservice rely on that having happened first.
    /// </summary>
    private static ServiceController controller = new ServiceController();

    #endregion

    #region Essentials

    public MainWindow()
    {
      InitializeComponent();
      Versionlabel.Content = System.Windows.Forms.Application.ProductVersion;
      // Grows motherGrid's height from 0 to 320 over half a second when the window opens.
      DoubleAnimation fadeforwards = new DoubleAnimation(0, 320, new Duration(TimeSpan.FromSeconds(.5)));
      motherGrid.BeginAnimation(Window.HeightProperty, fadeforwards);

    }

    /// <summary>
    /// True if at least one process has this name. GetProcessesByName expects the name without its
    /// .exe extension.
    /// </summary>
    private bool ProcessIsRunning(string fileName)
    {
      var myprocess = Process.GetProcessesByName(fileName);
      if (myprocess.Length > 0) return true;

      return false;
    }
    private void updateButton_Click(object sender, RoutedEventArgs e)
    {
      // While the provisioning installer runs, the update is refused and only the close button is
      // offered.
      if (ProcessIsRunning("SPSInstaller"))
      {
        textInfo.Text = "Provisioning mechanism is running, can't update untill it is finished.";
        updateButton.Visibility = Visibility.Hidden;
        closeButton.Visibility = Visibility.Visible;
        return;
      }
      #region update stuff
      {
        pb.Visibility = Visibility.Visible;
        updateButton.IsEnabled = false;
        updateButton.Visibility = Visibility.Hidden;
        // WorkerReportsProgress must be true, or every ReportProgress call in update() would throw
        // InvalidOperationException.
        _bw = new BackgroundWorker
        {
          WorkerReportsProgress = true,
          WorkerSupportsCancellation = true
        };
        _bw.DoWork += _bw_DoWork;
        _bw.ProgressChanged += _bw_ProgressChanged;
        _bw.RunWorkerCompleted += _bw_RunWorkerCompleted;
        // update() runs on a thread-pool thread. ProgressChanged and RunWorkerCompleted come back
        // on the UI thread, so only those handlers touch controls.
        _bw.RunWorkerAsync();
      }
      #endregion
    }
    private void closeButton_Click(object sender, RoutedEventArgs e)
    {
      System.Windows.Application.Current.Shutdown();
    }




    /// <summary>
    /// Also runs when an exception escapes update(), for example from the registry read before the
    /// first try. In that case Completed is still false and the update button returns.
    /// </summary>
    private void _bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      pb.Visibility = Visibility.Hidden;

      if (Completed)
      {
                closeButton.Visibility = Visibility.Visible;
                updateButton.Visibility = Visibility.Hidden;
            }
      else
      {
        updateButton.Visibility = Visibility.Visible;
        updateButton.IsEnabled = true;
      }
      // DeleteSelf targets OldClientUpdater.exe, which exists only if RenameSelf ran earlier in
      // the same update.
      if (deleteEXE) DeleteSelf();
    }

    /// <summary>
    /// Frees the name "Client Updater.exe" so a new copy can be downloaded under it. It writes a
    /// two-line batch file that switches to the exe's folder with cd /d (which also changes drive)
    /// and renames the file.
    /// </summary>
    private void RenameSelf()
    {
      string me = System.Windows.Forms.Application.ExecutablePath;
      string arg = "cd /d \"" + Path.GetDirectoryName(me) + "\"" + Environment.NewLine + "ren \"Client Updater.exe\" OldClientUpdater.exe";

      // The random name with ".bat" appended is joined to the TMP directory by concatenation,
      // which is why it starts with a backslash.
      string batchFile = @"\" + Path.GetRandomFileName() + ".bat";
      Encoding encoding = System.Text.Encoding.GetEncoding("437");
      StreamWriter sw = new StreamWriter(Environment.GetEnvironmentVariable("TMP") + batchFile, false, encoding);
      sw.Write(arg);
      sw.Close();
      // Launch the batch file.
      Process process = new Process();
      process.StartInfo.FileName = Environment.GetEnvironmentVariable("TMP") + batchFile;
      process.StartInfo.CreateNoWindow = true;
      process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
      process.StartInfo.UseShellExecute = true;
      // The batch runs detached and is not awaited; update() sleeps two seconds after calling this
      // to give the rename time to finish.
      process.Start();
      process.PriorityClass = ProcessPriorityClass.Normal;
    }
    /// <summary>
    /// Writes a batch file that keeps retrying the delete of OldClientUpdater.exe until the file is
    /// gone, so it waits out any lock from a still-running process, then deletes itself through %0.
    /// </summary>
    private void DeleteSelf()
    {
      string me = System.Windows.Forms.Application.ExecutablePath;
      me = Path.GetDirectoryName(me) + @"\OldClientUpdater.exe";

      // With the exe in C:\App the script reads: @echo off, :dele, del
      // "C:\App\OldClientUpdater.exe", if Exist "C:\App\OldClientUpdater.exe" GOTO dele, del %0.
      string arg = "@echo off" + Environment.NewLine + ":dele" + Environment.NewLine + "del \"" + me + "\"" + Environment.NewLine + "if Exist \"" + me + "\" GOTO dele" + Environment.NewLine + "del %0";
      string batchFile = @"\" + Path.GetRandomFileName() + ".bat";
      Encoding encoding = System.Text.Encoding.GetEncoding("437");
      StreamWriter sw = new StreamWriter(Environment.GetEnvironmentVariable("TMP") + batchFile, false, encoding);
      sw.Write(arg);
      sw.Close();
      // Launch the batch file.
      Process process = new Process();
      process.StartInfo.FileName = Environment.GetEnvironmentVariable("TMP") + batchFile;
      process.StartInfo.CreateNoWindow = true;
      process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
      process.StartInfo.UseShellExecute = true;
      process.Start();
      process.PriorityClass = ProcessPriorityClass.Normal;

    }

    /// <summary>
    /// Codes 0–6 are progress and outcomes, 10–15 are failures per component, and 20–22 are
    /// service-stop steps. A code not listed leaves the text unchanged.
    /// </summary>
    private void _bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      switch (e.ProgressPercentage)
      {
        case 0:
          textInfo.Text = "Checking versions.";
          break;
        case 1:
          textInfo.Text = "Downloading Client app.";
          break;
        case 2:
          textInfo.Text = "Downloading Client Manager app.";
          break;
        case 3:
          textInfo.Text = "Downloading GUI app.";
          break;
        case 4:
          textInfo.Text = "Downloading Custom app.";
          break;

        // 5 and 6 are the final outcomes of update(), each reported just before Completed is set.
        case 5:
          textInfo.Text = "You already have the latest version";
          break;
        case 6:
          textInfo.Text = "Updated successfully";
          break;
        case 10:
          textInfo.Text = "Unable to connect to update server";
          break;
        case 11:
          textInfo.Text = "Can't install Client app, maybe it is in use";
          break;
        case 12:
          textInfo.Text = "Can't install Client Manager service, can't access service.";
          break;
        case 13:
          textInfo.Text = "Can't install Client GUI. Please close all instances first.";
          break;
        case 14:
          textInfo.Text = "Can't download custom action.";
          break;
        case 15:
          textInfo.Text = "Can't install Pushtech app, maybe it is in use";
          break;
        case 20:
          textInfo.Text = "Please wait, stopping the service.";
          break;
        case 21:
          textInfo.Text = "Can't stop the service.";
          break;
        case 22:
          textInfo.Text = "Service is stopped.";
          break;
      }
    }
    #endregion
    /// <summary>
    /// An exception that escapes update() ends the worker and reaches RunWorkerCompleted through
    /// its event args.
    /// </summary>
    private void _bw_DoWork(object sender, DoWorkEventArgs e)
    {
      update();
    }
    #region UpdateNew
    /// <summary>
    /// Sections run in order: push, client, master, GUI, custom. A section is skipped when its
    /// stored version is 0. The first failure returns with its code, so earlier components stay
    /// updated with their versions saved and later ones are untouched.
    /// </summary>
    public void update()
    {
      // This local shadows the static field and rereads the registry. A missing value throws here,
      // outside every try.
      var installdir = myKey.GetValue("installdir").ToString();
      // The provisioning folder is the download target for the push component.
      if (!Directory.Exists(installdir + @"/logs")) Directory.CreateDirectory(installdir + @"/logs");
      if (!Directory.Exists(installdir + @"/images")) Directory.CreateDirectory(installdir + @"/images");
      if (!Directory.Exists(installdir + @"/provisioning")) Directory.CreateDirectory(installdir + @"/provisioning");
      string nextfile;
      // Decides at the end between code 6 (something was newer) and code 5 (nothing was).
      bool updated = false;
      ////////////////////////////////////////PushTech-Update///////////////////////
      if (pushversion != 0)
      {
        try
        {
          _bw.ReportProgress(0);
          // The outer catch turns any failure of this version check into code 10, whether from the
          // download or a non-numeric file. Convert.ToInt32 accepts surrounding whitespace, so
          // "7\r\n" parses as 7.
          Download(installdir + "updttemp", "pushtech/version.txt");
          int serpushversion = Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
          // Strictly greater: with stored 5, server 6 updates, while server 5 or lower leaves the
          // component alone.
          if (serpushversion > pushversion)
          {
            updated = true;
            _bw.ReportProgress(1);
            StreamReader sr = null;
            try
            {

              // One entry per line, relative both to the server folder pushtech/ and to the local
              // provisioning folder.
              Downloadhttp(installdir + "filelist.txt", "pushtech/filelist.txt");
              sr = new StreamReader(installdir + @"/filelist.txt");
              while ((nextfile = sr.ReadLine()) != null)
              {
                // Stops running copies of any .exe entry so its file can be overwritten.
                KillProcess(nextfile);
                // The last three characters are dropped locally: "app.pdb.gz" is fetched from
                // "pushtech/app.pdb.gz" but saved as "app.pdb".
                if (nextfile.EndsWith(".pdb.gz"))
                {
                  // ResolveLocalPath throws IOException for entries leaving the folder; the inner
                  // catch reports that as code 15.
                  Downloadhttp(ResolveLocalPath(installdir + @"provisioning\", nextfile.Remove(nextfile.Length - 3, 3)), "pushtech/" + nextfile);
                }
                else
                  Downloadhttp(ResolveLocalPath(installdir + @"provisioning\", nextfile), "pushtech/" + nextfile);
              }

              // The version is stored only after every entry has downloaded, so a partial failure
              // leaves the old number and the next run fetches the whole list again.
              sr.Close();
              pushversion = serpushversion;
              myPushtechKey.SetValue("pushversion", pushversion.ToString());
            }
            catch (Exception)
            {
              // sr is still null when the file list itself failed to download.
              sr?.Close();
              _bw.ReportProgress(15);
              return;
            }
          }
        }
        catch (Exception)
        {
          _bw.ReportProgress(10);
          return;
        }
      } ////////////////////////////////////End-Of-PushTech-Update///////////////////////

      ////////////////////////////////////Client-Update///////////////////////
      if (clientversion != 0)
      {
        try
        {
          _bw.ReportProgress(0);
          Download(installdir + "updttemp", "client/version.txt");
          int serclientversion = Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
          if (serclientversion > clientversion)
          {
            updated = true;
            _bw.ReportProgress(1);
            StreamReader sr = null;
            try
            {

              Downloadhttp(installdir + "filelist.txt", "client/filelist.txt");
              // The extra slash in installdir + "/filelist.txt" is collapsed by Windows path
              // handling, so this opens the file just downloaded.
              sr = new StreamReader(installdir + @"/filelist.txt");
              while ((nextfile = sr.ReadLine()) != null)
              {
                KillProcess(nextfile);
                if (nextfile.EndsWith(".pdb.gz"))
                {
                  // Unlike the push section, client files land directly in the install folder.
                  Downloadhttp(ResolveLocalPath(installdir, nextfile.Remove(nextfile.Length - 3, 3)), "client/" + nextfile);
                }
                else
                  Downloadhttp(ResolveLocalPath(installdir, nextfile), "client/" + nextfile);
              }

              sr.Close();
              clientversion = serclientversion;
              myKey.SetValue("clientversion", clientversion.ToString());
            }
            catch
            {
              sr?.Close();
              _bw.ReportProgress(11);
              return;
            }

          }
        }
        catch
        {
          _bw.ReportProgress(10);
          return;
        }
      }////////////////////////////////////End-Of-Client-Update///////////////////////

      ////////////////////////////////////Master-Update///////////////////////
      if (masterversion != 0)
      {
        try
        {
          _bw.ReportProgress(0);
          Download(installdir + "updttemp", "master/version.txt");
          int sermasterversion = Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
          if (sermasterversion > masterversion)
          {
            updated = true;
            // "." is the local machine. Both settings must be in place before Status is read
            // below.
            controller.MachineName = ".";
            controller.ServiceName = "SPS-Manager";
            _bw.ReportProgress(2);

            try
            {
              bool shouldrestart = false;
              // Only a running service is stopped and later restarted; a stopped service stays
              // stopped. Reading Status for a service that does not exist throws, which the middle
              // catch reports as 12.
              if (controller.Status == ServiceControllerStatus.Running)
              {
                // On failure stopmanagerservice has already reported 21, and the section returns
                // without touching any files.
                if (!stopmanagerservice()) { _bw.ReportProgress(23); return; }
                shouldrestart = true;
              }
              StreamReader sr = null;
              try
              {
                Downloadhttp(installdir + "filelist.txt", "master/filelist.txt");
                sr = new StreamReader(installdir + @"/filelist.txt");
                while ((nextfile = sr.ReadLine()) != null)
                {
                  KillProcess(nextfile);
                  if (nextfile.EndsWith(".pdb.gz"))
                  {
                    Downloadhttp(ResolveLocalPath(installdir, nextfile.Remove(nextfile.Length - 3, 3)), "master/" + nextfile);
                  }
                  else
                    Downloadhttp(ResolveLocalPath(installdir, nextfile), "master/" + nextfile);
                }

                sr.Close();
                // An exception from this restart is also caught by the inner catch below, which
                // tries the restart once more and reports 12.
                if (shouldrestart)
                  startmanagerservice();
              }
              catch (Exception)
              {
                sr?.Close();
                // Restarting on failure keeps the service from being left stopped because of a
                // failed download.
                if (shouldrestart)
                  startmanagerservice();
                _bw.ReportProgress(12);
                return;
              }
              // Stored only when the inner try finished, including the restart.
              masterversion = sermasterversion;
              myKey.SetValue("masterversion", masterversion.ToString());
            }

            catch (Exception)
            {
              _bw.ReportProgress(12);
              return;
            }

          }
        }
        catch
        {
          _bw.ReportProgress(10);
          return;
        }
      }///////////////////////////////////End-Of-Master-Update///////////////////////

      ///////////////////////////Gui-Update/////////////////////////
      if (guiversion != 0)
      {
        try
        {
          _bw.ReportProgress(0);
          Download(installdir + "updttemp", "gui/version.txt");
          int serguiversion = Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
          if (serguiversion > guiversion)
          {
            updated = true;
            _bw.ReportProgress(3);
            StreamReader sr = null;
            try
            {

              Downloadhttp(installdir + "filelist.txt", "gui/filelist.txt");
              sr = new StreamReader(installdir + @"/filelist.txt");
              while ((nextfile = sr.ReadLine()) != null)
              {
                KillProcess(nextfile);
                if (nextfile.EndsWith(".pdb.gz"))
                {
                  Downloadhttp(ResolveLocalPath(installdir, nextfile.Remove(nextfile.Length - 3, 3)), "gui/" + nextfile);
                }
                else
                  Downloadhttp(ResolveLocalPath(installdir, nextfile), "gui/" + nextfile);
              }

              sr.Close();
              guiversion = serguiversion;
              myKey.SetValue("guiversion", guiversion.ToString());
            }
            catch
            {
              sr?.Close();
              _bw.ReportProgress(13);
              return;
            }

          }
        }
        catch
        {
          _bw.ReportProgress(10);
          return;
        }
      }///////////////////////////////End-Of-Gui-Update/////////////////////

      //////////////////Custom-Update//////////////////////////////////
      if (customversion != 0)
      {
        try
        {
          _bw.ReportProgress(0);
          Download(installdir + "updttemp", "custom/version.txt");
          int sercustomversion = Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
          if (sercustomversion > customversion)
          {
            updated = true;
            _bw.ReportProgress(4);
            StreamReader sr = null;
            try
            {

              Downloadhttp(installdir + "filelist.txt", "custom/filelist.txt");
              sr = new StreamReader(installdir + @"/filelist.txt");
              while ((nextfile = sr.ReadLine()) != null)
              {
                // The updater's own exe is never passed to KillProcess, which would end this very
                // process.
                if (nextfile != "Client Updater.exe")
                {
                  KillProcess(nextfile);
                  if (nextfile.EndsWith(".pdb.gz"))
                  {
                    Downloadhttp(ResolveLocalPath(installdir, nextfile.Remove(nextfile.Length - 3, 3)), "custom/" + nextfile);
                  }
                  else
                    Downloadhttp(ResolveLocalPath(installdir, nextfile), "custom/" + nextfile);
                }
                else
                {
                  RenameSelf();
                  // The rename batch is not awaited, so this pause gives it time to free the name
                  // before the download writes to it.
                  Thread.Sleep(2000);
                  Downloadhttp(installdir + nextfile, "custom/" + nextfile);
                  deleteEXE = true;
                }
                // Checked for every line, so updateaction.exe anywhere in the custom list marks it
                // to run when the window closes.
                if (nextfile == "updateaction.exe") custom = true;
              }
              sr.Close();
              customversion = sercustomversion;
              myKey.SetValue("customversion", customversion.ToString());
            }
            catch
            {
              sr?.Close();
              _bw.ReportProgress(14);
              return;
            }

          }
        }
        catch
        {
          _bw.ReportProgress(10);
          return;
        }
      }///////////////////////////////End-Of-Custom-Update////////////////////////
      // The uninstall entry is rewritten only when at least one component was updated.
      if (updated)
      {
        _bw.ReportProgress(6);
        RegisterControlPanelProgram();
      }
      else
        _bw.ReportProgress(5);
      // Reached only when all five sections returned normally.
      Completed = true;

    }

    #endregion


    /// <summary>
    /// Entries containing ".exe" are reduced to their name without extension, so "bin\tool.exe"
    /// kills processes named "tool". Each kill waits one second. Errors are swallowed, so a file
    /// that is still locked makes the download fail later, in the caller's try.
    /// </summary>
    private static void KillProcess(string nextfile)
    {
      if (nextfile.Contains(".exe"))
      {
        try
        {
          foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(nextfile)))
          {
            process.Kill();
            Thread.Sleep(1000);
          }
          Thread.Sleep(50);
        }
        catch { }
      }
    }

    /// <summary>
    /// Builds the uninstall entry from the install folder. The shown version is reread from the
    /// registry, so it reflects the masterversion just stored by update().
    /// </summary>
    private void RegisterControlPanelProgram()
    {
      string installdir = myKey.GetValue("installdir").ToString();
      string publisher = "WELTERIA Cloud";
      string appName = "SPS";
      string installLocation = installdir;
      string displayicon = installdir + "\\images\\WELTERIA_CLOUD.ico";
      string uninstallString = installdir + "SPSuninstaller.exe";
      string displayVersion = myKey.GetValue("masterversion").ToString();
      RegisterControlPanelProgram(appName, installLocation, displayicon, uninstallString, publisher, displayVersion);
    }

    /// <summary>
    /// CreateSubKey opens the subkey named appName or creates it, then overwrites all six values.
    /// Every exception, such as missing rights to LocalMachine, is swallowed, leaving the entry as
    /// it was.
    /// </summary>
    public static void RegisterControlPanelProgram(string appName, string installLocation, string displayicon, string uninstallString, string publisher, string displayVersion)
    {
      try
      {
        string uninstallRegKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        RegistryKey parent = Registry.LocalMachine.OpenSubKey(uninstallRegKeyPath, true);
        RegistryKey key = parent.CreateSubKey(appName);
        {
          key.SetValue("DisplayName", appName, RegistryValueKind.String);
          key.SetValue("Publisher", publisher, RegistryValueKind.String);
          // ExpandString lets readers expand environment variables such as %ProgramFiles% inside
          // these paths.
          key.SetValue("InstallLocation", installLocation, RegistryValueKind.ExpandString);
          key.SetValue("DisplayIcon", displayicon, RegistryValueKind.String);
          key.SetValue("UninstallString", uninstallString, RegistryValueKind.ExpandString);
          key.SetValue("DisplayVersion", displayVersion, RegistryValueKind.String);
        }
      }
      catch (Exception)
      {
      }
    }

    #region updateOld

    /// <summary>
    /// Same codes and section layout as update(), but each component fetches one fixed exe instead
    /// of a file list. It kills no processes, never sets Completed, and does not register the
    /// uninstall entry.
    /// </summary>
    public void update_OLD()
    {
      bool updated = false;
      if (clientversion != 0)
      {
        try
        {
          _bw.ReportProgress(0);
          Download(installdir + "updttemp", "client/version.txt");
          int serclientversion = Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
          if (serclientversion > clientversion)
          {
            updated = true;
            _bw.ReportProgress(1);
            try
            {
              Download(installdir + "SPS-client.exe", "client/SPS-client.exe");
              myKey.SetValue("clientversion", serclientversion.ToString());
            }
            catch
            {
              _bw.ReportProgress(11);
              return;
            }

          }
        }
        catch
        {
          _bw.ReportProgress(10);
          return;
        }
      }
      if (masterversion != 0)
      {
        try
        {
          _bw.ReportProgress(0);
          Download(installdir + "updttemp", "master/version.txt");
          int sermasterversion = Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
          if (sermasterversion > masterversion)
          {
            updated = true;
            controller.MachineName = ".";
            controller.ServiceName = "SPS-Manager";
            _bw.ReportProgress(2);

            try
            {
              // Here the exe is downloaded either way; the restart happens only on the branch that
              // stopped the service.
              if (controller.Status == ServiceControllerStatus.Running)
              {
                if (!stopmanagerservice()) { _bw.ReportProgress(23); return; }
                Download(installdir + "SPS-ManagerService.exe", "master/SPS-ManagerService.exe");
                startmanagerservice();
              }
              else
              {
                Download(installdir + "SPS-ManagerService.exe", "master/SPS-ManagerService.exe");
              }
              myKey.SetValue("masterversion", sermasterversion.ToString());
            }
            catch (Exception)
            {
              _bw.ReportProgress(12);
              return;
            }

          }
        }
        catch
        {
          _bw.ReportProgress(10);
          return;
        }
      }
      if (guiversion != 0)
      {
        try
        {
          _bw.ReportProgress(0);
          Download(installdir + "updttemp", "gui/version.txt");
          int serguiversion = Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
          if (serguiversion > guiversion)
          {
            updated = true;
            _bw.ReportProgress(3);
            try
            {
              Download(installdir + "SPS gui.exe", "gui/SPS gui.exe");
              myKey.SetValue("guiversion", serguiversion.ToString());
            }
            catch
            {
              _bw.ReportProgress(13);
              return;
            }

          }
        }
        catch
        {
          _bw.ReportProgress(10);
          return;
        }
      }
      if (customversion != 0)
      {
        try
        {
          _bw.ReportProgress(0);
          Download(installdir + "updttemp", "custom/version.txt");
          int sercustomversion = Convert.ToInt32(File.ReadAllText(installdir + "updttemp"));
          if (sercustomversion > customversion)
          {
            updated = true;
            _bw.ReportProgress(4);
            try
            {
              Download(installdir + "updateaction.exe", "custom/updateaction.exe");
              myKey.SetValue("customversion", sercustomversion.ToString());
              custom = true;
            }
            catch
            {
              _bw.ReportProgress(14);
              return;
            }

          }
        }
        catch
        {
          _bw.ReportProgress(10);
          return;
        }
      }
      if (updated)
      {
        _bw.ReportProgress(6);
      }
      else
      {
        _bw.ReportProgress(5);
      }
    }
    #endregion
    /// <summary>
    /// Acts only on a Stopped service, then waits up to 30 seconds. WaitForStatus throws a timeout
    /// exception if the service is not running by then, and the caller's catch handles it.
    /// </summary>
    private void startmanagerservice()
    {
      if (controller.Status == ServiceControllerStatus.Stopped)
      {
        controller.Start();
        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

      }
    }
    /// <summary>
    /// Reports 20, asks the service to stop and waits up to 30 seconds. Any exception, the timeout
    /// included, reports 21 and returns false. Otherwise the final status decides between 22 (true)
    /// and 21 (false).
    /// </summary>
    private bool stopmanagerservice()
    {
      _bw.ReportProgress(20);
      try
      {
        controller.Stop();
        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
      }
      catch
      {
        _bw.ReportProgress(21);
        return false;
      }
      if (controller.Status != ServiceControllerStatus.Stopped)
      {
        _bw.ReportProgress(21);
        return false;
      }
      else
      {
        _bw.ReportProgress(22);
        return true;
      }
    }

    /// <summary>
    /// Joins by concatenation, lets GetFullPath collapse ".." segments, then rejects results
    /// outside baseDir or equal to it. With base "C:\App\", "sub\a.dll" gives "C:\App\sub\a.dll",
    /// while "..\x.dll" gives "C:\x.dll" and an empty entry gives the root itself; both throw.
    /// Nothing here creates missing subfolders.
    /// </summary>
    private static string ResolveLocalPath(string baseDir, string relativeName)
    {
      string root = Path.GetFullPath(baseDir);
      string full = Path.GetFullPath(baseDir + relativeName);
      if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.Length == root.Length)
        throw new IOException("File list entry points outside the target folder: " + relativeName);
      return full;
    }

    /// <summary>
    /// Sets TLS 1.2 process-wide before each request. Slashes are trimmed from both ends of the
    /// site value and one is added, so a site ending in ".../upd/" plus "gui/version.txt" becomes
    /// ".../upd/gui/version.txt". DownloadFile blocks and overwrites any existing local file.
    /// </summary>
    public void Downloadhttp(string localfileName, string httpfileName)
    {
      WebClient client = new WebClient();
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      client.DownloadFile(updatesite.Trim('/') + "/" + httpfileName, localfileName);
    }

    /// <summary>
    /// A plain pass-through, so version checks and file downloads share the same request code.
    /// </summary>
    private void Download(string localfileName, string httpfileName)
    {
      Downloadhttp(localfileName, httpfileName);
    }
    #region Others
    /// <summary>
    /// Launches updateaction.exe from the install folder read at startup, only if the custom list
    /// contained it. Start failures are ignored.
    /// </summary>
    private void Window_Closed(object sender, EventArgs e)
    {
      try
      {
        if (custom)
        {
          Process.Start(installdir + @"/updateaction.exe");
        }
      }
      catch { }
    }


    /// <summary>
    /// Lets the user drag the window by its grid. DragMove throws when the left button is not down,
    /// which the catch absorbs.
    /// </summary>
    private void motherGrid_MouseDown(object sender, MouseButtonEventArgs e)
    {
      try
      {
        if (!downFromOther) DragMove();
      }
      catch { }
    }

    private void closeBtn_MouseEnter(object sender, MouseEventArgs e)
    {
      closeBtn.Opacity = 100;
    }

    private void closeBtn_MouseLeave(object sender, MouseEventArgs e)
    {
      // Clearing the flag on leave keeps a press that ends outside the button from blocking later
      // drags.
      closeBtn.Opacity = 0.1;
      downFromOther = false;
    }

    private void closeBtn_MouseUp(object sender, MouseButtonEventArgs e)
    {
      downFromOther = false;
      System.Windows.Application.Current.Shutdown();
    }

    private void closeBtn_MouseDown(object sender, MouseButtonEventArgs e)
    {
      downFromOther = true;
    }

    private void minimizeBtn_MouseEnter(object sender, MouseEventArgs e)
    {
      minimizeBtn.Opacity = 100;
    }

    private void minimizeBtn_MouseLeave(object sender, MouseEventArgs e)
    {
      minimizeBtn.Opacity = 0.1;
      downFromOther = false;
    }

    private void minimizeBtn_MouseUp(object sender, MouseButtonEventArgs e)
    {
      downFromOther = false;
      // Acts on mouse-up, so the matching mouse-down had already set downFromOther and no drag
      // started.
      WindowState = WindowState.Minimized;
    }

    private void minimizeBtn_MouseDown(object sender, MouseButtonEventArgs e)
    {
      downFromOther = true;
    }
    #endregion
  }

}
