using System;
using Microsoft.Deployment.WindowsInstaller;

namespace CAPanelUninstall
{
    public class Program
    {
        public static int Main()
        {
            // Handle 1 is the install session of the msi.dll stand-in.
            Session session = Session.FromHandle((IntPtr)1, false);
            ActionResult result = CustomActions.PanelUninstall(session);
            Console.WriteLine(result);
            return (int)result;
        }
    }
}
