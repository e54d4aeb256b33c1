// Does the host's part and no more: sets up the host stand-in, starts the TELSAVEL ECR stand-in on a
// folder of its own (the registry value that the plug-in reads points at it), then creates the
// plug-in and disposes it, as Brarovo Front does, printing the log to the console.
using System;
using System.Globalization;
using System.IO;
using Brarovo.Front.Api;
using Brarovo.Front.Api.TelsaLin;
using Microsoft.Win32;
using Telsavel.EcrStandIn;

namespace Brarovo.Front.Api.TelsaLin.Example
{
    internal static class Program
    {
        private static void Main()
        {
            var root = Path.Combine(Path.GetTempPath(), "telsavel-example");
            var deviceFolder = Path.Combine(root, "ecr");
            Directory.CreateDirectory(deviceFolder);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\TELSAVEL Engineering\TELSAVELWpos1"))
            {
                key.SetValue("TELSAVELWpos1", deviceFolder);
            }

            PluginContext.Log.Output = Console.Out;
            PluginContext.Operations.TerminalSettings.Culture = new CultureInfo("it-IT");
            PluginContext.Integration.DataStorageDirectoryPath = Path.Combine(root, "data");

            using (var device = new EcrStandIn(deviceFolder, 1))
            {
                device.Start();
                Console.WriteLine($"TELSAVEL ECR stand-in running on {deviceFolder}, port 1");

                var plugin = new TelsavelFiscalPlugin();
                plugin.Dispose();
            }
        }
    }
}
