/*
 * Installs a sideloaded app package on Windows by writing an App Installer manifest, trusting its
 * publisher certificate and opening the manifest. Main first runs a PowerShell package listing and
 * scans its output lines for "appinstaller". It then fills a manifest template with absolute paths
 * under the working directory's Dependencies folder and writes it there. If the certificate file
 * exists, its subject and issuer must both equal the fixed publisher name before it is added to
 * the local machine's trusted Root store. Any exception is printed, saved to an error log and
 * turns the exit code to 1.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;

namespace DralaZo
{
    class Program
    {
        /// <summary>
        /// Set to true by OutputHandler when a line of the PowerShell listing contains
        /// "appinstaller"; it stays false if PowerShell cannot be started.
        /// </summary>
        private static bool HasSystemAppInstaller;
        static void Main(string[] args)
        {
            Console.WriteLine("Rallafen App is installing ......");
            Console.WriteLine("App installer controlling");
            CheckToHaveAppInstaller();
            Console.WriteLine("Path generating");
            string relativePath = "\\Dependencies\\";
            // The same folder is reached through the relative fileName below, so both resolve
            // against the current directory.
            string dir = Directory.GetCurrentDirectory() + relativePath;
            string certificatePath = dir + "RallafenAppW10Certificate.cer";
            string fileName = "Dependencies\\RallafenApp.appinstaller";
            string errorPath = dir + "errorLog.txt";
            try
            {
                // Placeholders {0} to {5} are filled by string.Format, so any literal brace added
                // to this template must be doubled.
                string app = @"<?xml version=""1.0"" encoding=""utf-8""?>
                <AppInstaller
                	Uri=""{0}""
                	Version=""9.8.1.0"" xmlns=""http://schemas.microsoft.com/appx/appinstaller/2017/2"">
                	<MainBundle
                		Name=""22262Rallafen.Rallafen""
                		Version = ""9.8.1.0""
                		Publisher=""CN=Rallafen Co""
                		Uri =""{1}""
                                       />
                	<Dependencies>
                        <Package
                            Name=""Microsoft.UI.Xaml.2.4""
                            Publisher=""CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US""
                            Version=""2.42005.18002.0""
                            ProcessorArchitecture=""x64""
                            Uri=""{2}"" />

                        <Package
                            Name=""Microsoft.NET.Native.Framework.2.2""
                            Publisher=""CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US""
                            Version=""2.2.27912.0""
                            ProcessorArchitecture=""x64""
                            Uri=""{3}"" />

                        <Package
                            Name=""Microsoft.NET.Native.Runtime.2.2""
                            Publisher=""CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US""
                            Version=""2.2.27328.0""
                            ProcessorArchitecture=""x64""
                            Uri=""{4}"" />

                        <Package
                            Name=""Microsoft.VCLibs.140.00""
                            Publisher=""CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US""
                            Version=""14.0.33519.0""
                            ProcessorArchitecture=""x64""
                            Uri=""{5}"" />
                    </Dependencies>

                </AppInstaller>";
                Console.WriteLine("File installer generating");
                // The array order matches the placeholders: {0} is the manifest's own path, {1}
                // the main bundle and {2} to {5} the four dependency packages.
                var finalApp = string.Format(app, new[] {
                    dir + "RallafenApp.appinstaller",
                    dir + "RallafenApp.msixbundle",
                    dir + "Microsoft.UI.Xaml.2.4.appx",
                    dir + "Microsoft.NET.Native.Framework.2.2.appx",
                    dir + "Microsoft.NET.Native.Runtime.2.2.appx",
                    dir + "Microsoft.VCLibs.x64.14.00.appx"
                });
                if (File.Exists(certificatePath))
                {
                    Console.WriteLine("File installer writing");
                    // The manifest is written before the certificate check, so it stays on disk
                    // even when the check throws.
                    File.WriteAllText(fileName, finalApp);
                    var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadWrite);

                    var certificateX509 = new X509Certificate2(certificatePath);
                    // Requiring subject and issuer to be equal and to match the manifest's
                    // Publisher limits this step to the publisher's own self-issued certificate.
                    if (certificateX509.Subject != "CN=Rallafen Co" || certificateX509.Issuer != "CN=Rallafen Co")
                        throw new CryptographicException("The certificate is not the publisher's (CN=Rallafen Co): " + certificateX509.Subject);

                    Console.WriteLine("The certificate will be added to the Root");
                    store.Add(certificateX509);

                    Console.WriteLine("Verify, that the certificate are added successfully");
                    store.Close();
                    // Runs only after the certificate has been added and the store closed, so the
                    // publisher is already trusted when the manifest is opened.
                    Process.Start(fileName);
                }
                else
                    Console.WriteLine("The certificate is not found: " + certificatePath);
                

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Environment.ExitCode = 1;
                // The log goes to the Dependencies folder and is overwritten on each failure.
                File.WriteAllText(errorPath, ex.Message);
            }


        }

        private static void CheckToHaveAppInstaller()
        {
            // The listing is only read for its output; if starting PowerShell throws, the flag is
            // set to false.
            try { InstallViaPowerShell("get-appxpackage", true); }
            catch { HasSystemAppInstaller = false; }
        }

        /// <summary>
        /// Launches PowerShell through the shell with the "runas" verb and blocks until it exits.
        /// </summary>
        private static void InstallViaPowerShell(string command)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "powershell.exe";
            startInfo.Arguments = command;
            startInfo.Verb = "runas";
            startInfo.UseShellExecute = true;

            Process process = new Process();
            process.StartInfo = startInfo;

            process.Start();
            process.WaitForExit();
        }
        /// <summary>
        /// Runs PowerShell hidden with both streams redirected, so each line reaches OutputHandler
        /// when hasEvent is true; it blocks until the process exits.
        /// </summary>
        private static void InstallViaPowerShell(string command, bool hasEvent)
        {
            var process = new Process();
            process.StartInfo.FileName = "powershell.exe";
            process.StartInfo.Arguments = command;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.Verb = "runas";
            if (hasEvent)
            {
                process.OutputDataReceived += new DataReceivedEventHandler(OutputHandler);
                process.ErrorDataReceived += new DataReceivedEventHandler(OutputHandler);
            }
            process.Start();
            // Asynchronous reading must begin after Start, or no DataReceived events are raised.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
        }
        private static void OutputHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            try
            {
                // Once true the flag is not rechecked. At end of stream Data is null, so ToLower
                // throws and the empty catch ignores it.
                if (!HasSystemAppInstaller)
                    HasSystemAppInstaller = (outLine.Data.ToLower().Contains("appinstaller"));
            }
            catch { }


        }
    }
}
