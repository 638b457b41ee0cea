/*
 * Runs the updater against a local HTTP site built in a temp folder, then checks the installed
 * files, the registry values and the SPS-Manager service status. Publish lays out each component's
 * version.txt, filelist.txt and files under the site folder. Serve answers requests from that
 * folder on a background thread, logs each requested path into requests, and records the manager's
 * status at the moment manager.dll is fetched. Later runs reuse the same site and registry,
 * changing one thing at a time.
 */
namespace Client_Updater.Tests
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.ServiceProcess;
    using System.Threading;
    using Xunit;

    public class BackgroundUpdateTests
    {
        /// <summary>
        /// Keys under HKEY_LOCAL_MACHINE that the test fills before the first update and reads back
        /// through Value afterwards.
        /// </summary>
        private const string KeyPath = @"software\welteria cloud\Server password transmission";
        private const string PushtechKeyPath = @"software\welteria cloud\pushtech";
        private const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Written by the listener thread and read by the test thread, so every access locks the
        /// list itself.
        /// </summary>
        private readonly List<string> requests = new List<string>();
        private string site;
        /// <summary>
        /// Stays null until the server sees a request for /master/manager.dll.
        /// </summary>
        private ServiceControllerStatus? managerWhileMasterDownloads;

        [Fact]
        public void BackgroundStartUpdatesEachComponentFromTheSite()
        {
            // A random folder under the temp path, so runs don't share files; the finally block
            // deletes it.
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string install = Path.Combine(root, "install") + Path.DirectorySeparatorChar;
            site = Path.Combine(root, "site");
            Directory.CreateDirectory(install);
            Publish("pushtech", 3, "push.dll", "push.pdb.gz");
            // "../x" is listed but never written by Publish; the site's own x is written instead,
            // and the test expects nothing to appear at root/x outside the install folder.
            Publish("client", 2, "client.dll", "../x");
            Publish("master", 4, "manager.dll");
            Publish("gui", 5, "gui.dll");
            Publish("custom", 7, "custom.cfg");
            File.WriteAllText(Path.Combine(site, "x"), "outside");

            HttpListener listener = Serve(out string updatesite);
            try
            {
                // Ensures the Uninstall key exists; the test later expects an SPS subkey beneath
                // it with DisplayVersion.
                Registry.LocalMachine.CreateSubKey(UninstallPath).Close();
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
                {
                    key.SetValue("installdir", install);
                    key.SetValue("updatesite", updatesite);
                    key.SetValue("clientversion", "1");
                    key.SetValue("masterversion", "1");
                    key.SetValue("guiversion", "1");
                    key.SetValue("customversion", "1");
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PushtechKeyPath))
                    key.SetValue("pushversion", "1");

                var manager = new ServiceController { ServiceName = "SPS-Manager" };
                // Running beforehand, so the test can see that the master update stops the service
                // while downloading and starts it again afterwards.
                manager.Start();

                bckupdater.update();

                Assert.Equal("push.dll", File.ReadAllText(Path.Combine(install, "provisioning", "push.dll")));
                Assert.Equal("push.pdb.gz", File.ReadAllText(Path.Combine(install, "provisioning", "push.pdb")));
                Assert.Equal("client.dll", File.ReadAllText(Path.Combine(install, "client.dll")));
                Assert.Equal("manager.dll", File.ReadAllText(Path.Combine(install, "manager.dll")));
                Assert.Equal(ServiceControllerStatus.Stopped, managerWhileMasterDownloads);
                Assert.Equal(ServiceControllerStatus.Running, manager.Status);
                Assert.Equal("gui.dll", File.ReadAllText(Path.Combine(install, "gui.dll")));
                Assert.Equal("custom.cfg", File.ReadAllText(Path.Combine(install, "custom.cfg")));
                Assert.False(File.Exists(Path.Combine(root, "x")));
                Assert.Equal("3", Value(PushtechKeyPath, "pushversion"));
                Assert.Equal("2", Value(KeyPath, "clientversion"));
                Assert.Equal("5", Value(KeyPath, "guiversion"));
                Assert.Equal("7", Value(KeyPath, "customversion"));
                Assert.Equal("4", Value(KeyPath, "masterversion"));
                Assert.Equal("4", Value(UninstallPath + @"\SPS", "DisplayVersion"));

                // Nothing new is published, so the second run should fetch only version.txt files.
                lock (requests) requests.Clear();
                bckupdater.update();
                lock (requests) Assert.All(requests, path => Assert.EndsWith("/version.txt", path));

                // Left open: on Mono, closing a second writable handle empties the key the updater holds.
                Registry.LocalMachine.OpenSubKey(KeyPath, true).DeleteValue("masterversion");
                // With masterversion gone, this custom-only update is expected to leave
                // DisplayVersion empty.
                Publish("custom", 8, "custom.cfg");
                bckupdater.update();
                Assert.Equal("", Value(UninstallPath + @"\SPS", "DisplayVersion"));

                // The listed file is removed from the site, so its download gets a 404 and
                // guiversion must stay at 5.
                Publish("gui", 6, "missing.dll");
                File.Delete(Path.Combine(site, "gui", "missing.dll"));
                bckupdater.update();
                Assert.Equal("5", Value(KeyPath, "guiversion"));

                // Same failing download for master; the service must still end up Running.
                Publish("master", 5, "missing.dll");
                File.Delete(Path.Combine(site, "master", "missing.dll"));
                bckupdater.update();
                Assert.Equal(ServiceControllerStatus.Running, manager.Status);

                // The pushtech key is removed, yet the fresh run must still install the new client
                // file.
                Registry.LocalMachine.DeleteSubKey(PushtechKeyPath);
                Publish("client", 3, "client3.dll");
                // A fresh start, so that the updater reads its keys again.
                AppDomain fresh = AppDomain.CreateDomain("without pushtech", null, AppDomain.CurrentDomain.SetupInformation);
                fresh.DoCallBack(bckupdater.update);
                AppDomain.Unload(fresh);
                Assert.True(File.Exists(Path.Combine(install, "client3.dll")));
            }
            finally
            {
                listener.Close();
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Publish("client", 2, "client.dll", "../x") writes version.txt as "2", both names into
        /// filelist.txt, and only client.dll, whose content is its own name, which is what the
        /// assertions compare.
        /// </summary>
        private void Publish(string component, int version, params string[] files)
        {
            string folder = Path.Combine(site, component);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "version.txt"), version.ToString());
            File.WriteAllLines(Path.Combine(folder, "filelist.txt"), files);
            foreach (string file in files.Where(f => !f.StartsWith("..")))
                File.WriteAllText(Path.Combine(folder, file), file);
        }

        /// <summary>
        /// Returns null when either the key or the value is absent.
        /// </summary>
        private static string Value(string path, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                return key?.GetValue(name)?.ToString();
        }

        private HttpListener Serve(out string address)
        {
            // Port 0 lets the system pick a free port; the probe is stopped so HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            address = "http://127.0.0.1:" + port;
            var listener = new HttpListener();
            listener.Prefixes.Add(address + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener is closed, which ends the thread.
                    try { context = listener.GetContext(); }
                    catch { return; }
                    string path = context.Request.Url.AbsolutePath;
                    lock (requests) requests.Add(path);
                    // The status is read when the request arrives, before the body is sent.
                    if (path == "/master/manager.dll")
                        managerWhileMasterDownloads = new ServiceController { ServiceName = "SPS-Manager" }.Status;
                    // The URL path maps straight onto the site folder; anything absent there gets
                    // a 404.
                    string file = Path.Combine(site, path.TrimStart('/'));
                    if (File.Exists(file))
                    {
                        byte[] body = File.ReadAllBytes(file);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                        context.Response.StatusCode = 404;
                    // Closing the response sends it to the updater.
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}
