/*
 * Stand-in for the input method's settings center, the process that serves the pipe
 * MellaRix\settings-rpc to the settings program. Start it before the program:
 *   SettingsCenter.exe [--state <file.json>] [--pipe <name>]
 * The state file defaults to settings-center.json beside the executable; Ctrl+C stops it.
 */
using System;
using System.IO;
using System.Threading;

namespace MellaRix.Settings.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var pipeName = SettingsCenterServer.DefaultPipeName;
            var statePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings-center.json");
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--pipe" && i + 1 < args.Length)
                {
                    pipeName = args[++i];
                }
                else if (args[i] == "--state" && i + 1 < args.Length)
                {
                    statePath = args[++i];
                }
                else
                {
                    Console.Error.WriteLine("usage: SettingsCenter [--state <file.json>] [--pipe <name>]");
                    return 2;
                }
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using (SettingsCenterServer.Start(pipeName, statePath))
            {
                Console.WriteLine("settings center stand-in: pipe " + pipeName + ", state " + statePath + "; Ctrl+C stops it");
                stop.WaitOne();
            }
            return 0;
        }
    }
}
