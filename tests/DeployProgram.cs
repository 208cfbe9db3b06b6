using System;
using System.Diagnostics;
using System.IO;

namespace deploy.Tests
{
    /// <summary>
    /// Runs the deploy program from its own start, as a user would, and returns what it printed.
    /// </summary>
    static class DeployProgram
    {
        public static string Run(string remoteRoot, params string[] args)
        {
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "deploy.dll"));
            foreach (string arg in args)
                startInfo.ArgumentList.Add(arg);
            // With null, the child inherits the test process's RMM_REMOTE_ROOT.
            if (remoteRoot != null)
                startInfo.Environment["RMM_REMOTE_ROOT"] = remoteRoot;

            using var process = Process.Start(startInfo);
            // Standard error is read alongside standard output so that neither pipe fills and
            // stalls the child.
            var standardError = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + standardError.Result;
            process.WaitForExit();
            return output;
        }

        public static string NewFolder() => Directory.CreateTempSubdirectory("deploy-tests-").FullName;
    }
}
