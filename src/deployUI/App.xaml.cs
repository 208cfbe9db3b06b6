/*
 * Checks at startup whether the app runs without administrator rights and, if so, relaunches its
 * own executable elevated and shuts this instance down.
 */
using System;
using System.Diagnostics;
using System.Media;
using System.Reflection;
using System.Security.Principal;
using System.Windows;

namespace deployUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

        protected override void OnStartup(StartupEventArgs e)
        {
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

            if (!principal.IsInRole(WindowsBuiltInRole.Administrator) && principal.IsInRole(WindowsBuiltInRole.User))
            {
                // User is running as a normal user. Restart as admin.
                ProcessStartInfo startInfo = new ProcessStartInfo();

                // Swaps the assembly path's .dll for .exe, e.g. deployUI.dll becomes deployUI.exe,
                // so the shell launches the executable.
                startInfo.FileName = Assembly.GetExecutingAssembly().Location.Replace(".dll", ".exe");

                startInfo.UseShellExecute = true;
                // The runas verb needs UseShellExecute and makes Windows ask for elevation.
                startInfo.Verb = "runas";

                try
                {
                    Process.Start(startInfo);

                    // Reached only if Start returns; if it throws, this unelevated instance keeps
                    // running.
                    Current.Shutdown();
                }catch
                {
                }
            }
            

        }
    }
}
