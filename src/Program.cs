/*
 * Keeps a Windows service named USBSecure running. After making sure no other copy of itself is
 * running and that the OS is not NT 5.2 or 6.0, it loops forever and checks the service's registry
 * start mode and its process every ten seconds. It quits if the start mode is not automatic. If no
 * USBSecure process exists, it runs "net start USBSecure" and records this through logg in a log
 * file in the folder Main stores in owndir before the loop.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Linq;
using Microsoft.Win32;

namespace USBSecureControl {
    class Program {
        static string owndir = "";

        static void Main(string[] args)
        {
            // check for another running instance:

            try
            {
                Process[] instances = Process.GetProcessesByName("USBSecureControl");
                // The list includes this process itself, so a count above one means another copy
                // is already running.
                if (instances.Count() > 1)
                {
                    Environment.Exit(0);
                }
                Console.WriteLine(instances.Count().ToString());
            }
            catch (Exception ex1)
            {
            }


            // check OS
            string os = Environment.OSVersion.ToString();
            if (os.Contains("NT 5.2"))
            {
                Environment.Exit(0);
            }
            if (os.Contains("NT 6.0"))
            {
                Environment.Exit(0);
            }

            // Sleep two Sec
            Thread.Sleep(2000);

            // Set own dir
            string fileLocation = Assembly.GetExecutingAssembly().Location;
            // If the path has no backslash, owndir stays empty and logg writes to
            // "\USBSecureControl.log" at the root of the current drive.
            int lastIndex = fileLocation.LastIndexOf(@"\");
            if (lastIndex > -1)
            {
                owndir = fileLocation.Substring(0, lastIndex);
            }

            // endless loop
            for (int j = 0; j < 1; )
            {
                // check service-state:
                try
                {

                    RegistryKey Keyvalue;
                    Keyvalue = Registry.LocalMachine;
                    // If the key is missing, OpenSubKey returns null and the next call throws; the
                    // catch then lets the loop go on without this check.
                    Keyvalue = Keyvalue.OpenSubKey(@"SYSTEM\CurrentControlSet\services\USBSecure");
                    Object USBSecureServiceStart = Keyvalue.GetValue("Start");
                    Keyvalue.Close();

                    // A service Start value of 2 means automatic start, so any other mode, such as
                    // 3 for manual or 4 for disabled, ends the watchdog.
                    if (USBSecureServiceStart.ToString() != "2")
                    {
                        Environment.Exit(0);
                    }

                }
                catch (Exception ex3)
                {
                }

                // Search for running USBSecure-process and start it
                try
                {
                    Process[] allprocesses = Process.GetProcessesByName("USBSecure");
                    if (allprocesses.Count() == 0)
                    {
                        // j never changes, so the loop never ends and this prefix is always 0.
                        logg(j.ToString() + "   USBSecure isn't running and will be started...");
                        Process startnetstart = new Process();
                        ProcessStartInfo startnetstartcall = new ProcessStartInfo();
                        startnetstart.StartInfo = startnetstartcall;
                        startnetstartcall.CreateNoWindow = true;
                        startnetstartcall.UseShellExecute = false;
                        startnetstartcall.FileName = "net.exe";
                        startnetstartcall.WindowStyle = ProcessWindowStyle.Normal;
                        startnetstartcall.Arguments = "start USBSecure";
                        // net.exe is not waited for; Close only releases this handle, and the next
                        // check comes after the ten-second sleep.
                        startnetstart.Start();
                        startnetstart.Close();

                    }
                }

                catch (Exception ex)
                {
                }

                // Sleep
                Thread.Sleep(10000);
            }
        }

        // Log
        private static void logg(string logtext)
        {
            DateTime now = DateTime.Now;
            try
            {
                // Opens in append mode with the system default code page, and any failure is
                // swallowed so that logging cannot stop the loop.
                StreamWriter logfile = new StreamWriter(owndir + @"\USBSecureControl.log", true, System.Text.Encoding.Default);
                logfile.WriteLine(now.ToShortDateString() + " " + now.ToLongTimeString() + "   " + logtext);
                logfile.Close();
            }
            catch (Exception ex)
            {
            }
        }
    }
}
