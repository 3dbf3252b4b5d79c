/*
 * Tests the uninstall custom action against one entry under the local machine's uninstall registry
 * key. Each test calls Run, which clears that key, optionally writes a single value, then calls
 * PanelUninstall on session handle 1 and returns its result. The cases expect Success when
 * QuietUninstallString names a program that runs, whatever its exit code. They expect Failure when
 * the value is absent, misnamed, not a string, empty, has an unclosed quote, or names no file.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace CAPanelUninstall
{
    public class CustomActionsTests
    {
        const string RegKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{207CA655-D7B5-4F39-9022-886F13F35796}_is1";

        static CustomActionsTests()
        {
            // Keep the tests off the machine's own registry store.
            string store = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Setting this before Run first touches Registry.LocalMachine points the registry at a
            // new GUID-named temp folder, so each run starts empty.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", store);
        }

        static ActionResult Run(string valueName, object value)
        {
            // Deleting first, with no error if absent, stops one test's value leaking into the
            // next; a null valueName leaves the key missing.
            Registry.LocalMachine.DeleteSubKeyTree(RegKeyPath, false);
            if (valueName != null)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegKeyPath))
                {
                    key.SetValue(valueName, value);
                }
            }
            return CustomActions.PanelUninstall(Session.FromHandle((IntPtr)1, false));
        }

        [Fact]
        public void RunsQuotedProgramWithItsArguments()
        {
            string script = Path.GetTempFileName();
            string output = script + ".out";
            // The script writes the arguments it receives, so only what follows the script path
            // lands in the output, here "/VERYSILENT /SUPPRESSMSGBOXES".
            File.WriteAllText(script, "echo \"$@\" > " + output + "\n");

            ActionResult result = Run("QuietUninstallString", "\"/bin/sh\" " + script + " /VERYSILENT /SUPPRESSMSGBOXES");

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES\n", File.ReadAllText(output));
        }

        [Theory]
        [InlineData("\"/bin/false\"")]
        [InlineData("/bin/true")]
        public void IgnoresExitCodeAndTakesUnquotedValueWhole(string uninstallString)
        {
            Assert.Equal(ActionResult.Success, Run("QuietUninstallString", uninstallString));
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData("UninstallString", "\"/bin/true\"")]
        [InlineData("QuietUninstallString", 1)]
        [InlineData("QuietUninstallString", "")]
        [InlineData("QuietUninstallString", "\"/bin/true /VERYSILENT")]
        [InlineData("QuietUninstallString", "\"/nonexistent/unins000\" /VERYSILENT")]
        public void ReportsFailure(string valueName, object value)
        {
            Assert.Equal(ActionResult.Failure, Run(valueName, value));
        }
    }
}
