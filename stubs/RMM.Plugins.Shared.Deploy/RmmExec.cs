// Stand-in for the maker's remote-execution library RMM.Plugins.Shared.Deploy, which no registry
// serves: only the members that NetworkDeploy calls. A remote computer is a folder named after it
// in the folder that the environment variable RMM_REMOTE_ROOT names, and a payload's command runs
// there through /bin/sh. There is no Windows logon: code "run as" another user runs as the current one.
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RMM.Plugins.Shared.Deploy
{
    public class Payload
    {
        public string[] Files { get; set; }
        public string Command { get; set; }
    }

    public static class WindowsLogonHelper
    {
        public enum LogonType
        {
            NewCredentials = 9
        }
    }

    public static class WindowsIdentityHelper
    {
        public static Task<T> RunAsLoggedonUserAsync<T>(string user, string password, string domain, Func<Task<T>> func, WindowsLogonHelper.LogonType logonType)
        {
            return func();
        }
    }

    public sealed class RmmExec : IDisposable
    {
        private readonly string computerDirectory;

        private RmmExec(string computerDirectory)
        {
            this.computerDirectory = computerDirectory;
        }

        public static async Task<RmmExec> CreateAsync(string computer, string serviceFilePath, CancellationToken cancellationToken)
        {
            string root = Environment.GetEnvironmentVariable("RMM_REMOTE_ROOT") ?? throw new InvalidOperationException("RMM_REMOTE_ROOT is not set");
            string computerDirectory = Path.Combine(root, computer);
            if (!Directory.Exists(computerDirectory))
                throw new IOException($"The network path was not found: {computer}");

            using (var source = File.OpenRead(serviceFilePath))
            using (var target = File.Create(Path.Combine(computerDirectory, Path.GetFileName(serviceFilePath))))
            {
                await source.CopyToAsync(target, cancellationToken);
            }
            return new RmmExec(computerDirectory);
        }

        public async Task<(int error, string message)> TryExecutePayloadAsync(string payloadPath, string logDirectory, CancellationToken cancellationToken)
        {
            try
            {
                var payload = JsonConvert.DeserializeObject<Payload>(await File.ReadAllTextAsync(payloadPath, cancellationToken));
                foreach (string file in payload.Files)
                {
                    string relativePath = file.Replace('\\', '/');
                    string target = Path.Combine(computerDirectory, Path.GetFileName(relativePath));
                    File.Copy(Path.Combine(Path.GetDirectoryName(payloadPath), relativePath), target, true);
                    File.SetUnixFileMode(target, File.GetUnixFileMode(target) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                }

                var startInfo = new ProcessStartInfo("/bin/sh")
                {
                    WorkingDirectory = computerDirectory,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                startInfo.ArgumentList.Add("-c");
                startInfo.ArgumentList.Add(payload.Command);
                startInfo.Environment["PATH"] = computerDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");

                using var process = Process.Start(startInfo);
                var standardOutput = process.StandardOutput.ReadToEndAsync(cancellationToken);
                var standardError = process.StandardError.ReadToEndAsync(cancellationToken);
                await process.WaitForExitAsync(cancellationToken);
                string printed = await standardOutput + await standardError;

                Directory.CreateDirectory(logDirectory);
                await File.WriteAllTextAsync(Path.Combine(logDirectory, "output.log"), printed, cancellationToken);
                return (process.ExitCode, process.ExitCode == 0 ? null : printed);
            }
            catch (Exception ex)
            {
                return (ex.HResult, ex.Message);
            }
        }

        public void Dispose()
        {
        }
    }
}
