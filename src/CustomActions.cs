/*
 * Runs as an installer custom action that reads another uninstaller's quiet uninstall command from
 * the 32-bit HKLM registry view, splits it into program path and arguments, and runs it to
 * completion. Each failed check throws, and the single catch turns that into a logged Failure
 * result. The finally block closes the key and logs the end on every path.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using System.Diagnostics;
using Microsoft.Win32;

namespace CAPanelUninstall
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult PanelUninstall(Session session)
        {
            // Declared outside the try so the finally block can close it even when a later step
            // throws.
            RegistryKey regKey = null;
            try
            {
                session.Log("Begin PanelUninstall custom action");

#warning "This code uses a hardcoded AppId GUID. Whenever you change the AppId in Inno Setup, you must also change this code here."
                // Read from the 32-bit view, which is Wow6432Node on a 64-bit OS and the only view
                // on a 32-bit one.
                const string RegKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{207CA655-D7B5-4F39-9022-886F13F35796}_is1";
                const string RegValueName = "QuietUninstallString";

                session.Log(@"Looking for the ""HKLM\{0}"" key", RegKeyPath);

                // A missing key comes back as null rather than an exception, so it is turned into
                // one here.
                regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(RegKeyPath);
                if (regKey == null)
                {
                    throw new Exception(string.Format(@"Failed to open registry key ""{0}""", RegKeyPath));
                }

                string[] valueNames = regKey.GetValueNames();
                // The name lookup is an exact, case-sensitive match against the returned array.
                int index = Array.IndexOf(valueNames, RegValueName);
                if (index == -1)
                {
                    throw new Exception(string.Format(@"""{0}"" value was not found.", RegValueName));
                }

                // Only a plain string kind is accepted, so an expandable or multi-string value
                // fails here.
                RegistryValueKind valueKind = regKey.GetValueKind(RegValueName);
                if (valueKind != RegistryValueKind.String)
                {
                    throw new Exception(string.Format(@"""{0}"" value is not a string.", RegValueName));
                }

                string regValueContents = (string)regKey.GetValue(RegValueName);
                session.Log("Control Panel uninstall string: {0}", regValueContents);

                string programPath = "";
                string programArgs = "";
                // An empty value throws an index exception here, which also ends in Failure.
                if (regValueContents[0] == '"')
                {
                    // The search starts at 1 to skip the opening quote itself.
                    int endQuote = regValueContents.IndexOf('"', 1);
                    if (endQuote == -1)
                    {
                        throw new Exception(@"Failed to find matching quote in uninstall string");
                    }
                    programPath = regValueContents.Substring(1, endQuote - 1);
                    // The arguments keep their leading space, here " /SILENT".
                    programArgs = regValueContents.Substring(endQuote + 1);
                }
                else
                {
                    programPath = regValueContents;
                }

                session.Log(@"Control Panel uninstaller program: ""{0}""", programPath);
                session.Log(@"Control Panel uninstaller arguments: ""{0}""", programArgs);

                session.Log("Starting Control Panel uninstaller");

                // https://bitbucket.org/jrsoftware/issrc/issues/201/option-to-ignore-return-value-in
                Process process = new Process();
                // Shell execute is off, so FileName must name an executable file directly.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = false;
                process.StartInfo.FileName = programPath;
                process.StartInfo.Arguments = programArgs;
                process.Start();
                // Blocks the custom action until the uninstaller exits, and the exit code is never
                // read.
                process.WaitForExit();
                // Ignore all errors

                session.Log("Control Panel uninstaller execution finished");

                return ActionResult.Success;
            }
            catch (Exception exc)
            {
                // The whole exception, including its stack trace, goes to the installer log.
                session.Log("ERROR in custom action PanelUninstall: {0}", exc);
                return ActionResult.Failure;
            }
            finally
            {
                if (regKey != null)
                {
                    regKey.Close();
                }
                session.Log("End PanelUninstall custom action");
            }
        }
    }
}
