// Stands in for Visual Studio starting the extension: sets up the stand-in's services, loads
// CopilotPackage as Visual Studio does and prints each step, and where Mono stops it, the type that did.
// Argument: the folder for the stored credentials (default: a folder under the temp folder).
using System;
using System.IO;

namespace Stubs.VisualStudio
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var dataFolder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "welrifen-visual-studio");
            var instance = Instance.Start(dataFolder);
            try
            {
                instance.LoadPackage();
                Console.WriteLine("[host] package loaded");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[host] the package stopped: {(ex is InvalidOperationException ? ex.Message : ex.GetBaseException().GetType().Name + ": " + ex.GetBaseException().Message)}");
                return 1;
            }
        }
    }
}
