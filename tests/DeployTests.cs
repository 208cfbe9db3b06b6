using System;
using System.IO;
using Xunit;

namespace deploy.Tests
{
    public class DeployTests
    {
        const string ComputersHeader = "FQDN,OS,OSType,Install Backup,Install RMM,Install Connect,Error";
        static readonly string Installer = Path.Combine(AppContext.BaseDirectory, "installers", "rmm-1.0.exe");

        [Fact]
        public void DeployWritesSuccessAndFailureAndRetriesFromFailureCsv()
        {
            string folder = DeployProgram.NewFolder();
            // Each folder under remoteRoot is one reachable computer. HOST3 has none, so it is not
            // found.
            string remoteRoot = DeployProgram.NewFolder();
            Directory.CreateDirectory(Path.Combine(remoteRoot, "HOST1"));
            Directory.CreateDirectory(Path.Combine(remoteRoot, "HOST2"));
            // The refuse file makes the install on HOST2 fail; the test expects code 5 and this
            // text as the message.
            File.WriteAllText(Path.Combine(remoteRoot, "HOST2", "refuse"), "disk full\n");
            // A prepared payload: nothing is downloaded from the URL.
            string assets = Directory.CreateDirectory(Path.Combine(folder, ".payload", "RMM", "assets")).FullName;
            File.Copy(Installer, Path.Combine(assets, "rmm-1.0.exe"));
            File.WriteAllText(Path.Combine(folder, ".payload", "RMM", "payload.json"), @"{ ""Files"": [ "".\\assets\\rmm-1.0.exe"" ], ""Command"": ""rmm-1.0.exe /S"" }");
            File.WriteAllLines(Path.Combine(folder, "computers.csv"), new[] { ComputersHeader, "HOST1,,,0,1,0,", "HOST2,,,0,1,0,", "HOST3,,,0,1,0," });
            // -R is still required, because a product with no link is not prepared even when its
            // payload.json exists. Port 9 is never contacted.
            string[] deploy = { "deploy", "-R", "http://127.0.0.1:9/rmm-1.0.exe", "-w", folder };

            string output = DeployProgram.Run(remoteRoot, deploy);

            Assert.Contains("The network path was not found: HOST3", output);
            Assert.Equal("/S\n", File.ReadAllText(Path.Combine(remoteRoot, "HOST1", "installed")));
            Assert.Equal(new[] { "FQDN,OS,OSType,Installed Backup,Installed RMM,Installed Connect", "HOST1,,,0,1,0" }, File.ReadAllLines(Path.Combine(folder, "success.csv")));
            // HOST3 threw and kept its place with zero codes, while HOST2 failed and was moved
            // behind it.
            Assert.Equal(new[]
            {
                "FQDN,OS,OSType,Install Backup,Install RMM,Install Connect,ErrorCode Backup,ErrorCode RMM,ErrorCode Connect,Error message",
                "HOST3,,,0,1,0,0x00000000,0x00000000,0x00000000,",
                "HOST2,,,0,1,0,0x00000000,0x00000005,0x00000000,RMM: disk full"
            }, File.ReadAllLines(Path.Combine(folder, "failure.csv")));

            File.Delete(Path.Combine(remoteRoot, "HOST2", "refuse"));
            Directory.CreateDirectory(Path.Combine(remoteRoot, "HOST3"));
            // The retry reads failure.csv and both computers now succeed. success.csv is rewritten
            // with them, and failure.csv keeps only its header.
            DeployProgram.Run(remoteRoot, [.. deploy, "-f", "failure.csv"]);

            Assert.Equal(new[] { "FQDN,OS,OSType,Installed Backup,Installed RMM,Installed Connect", "HOST3,,,0,1,0", "HOST2,,,0,1,0" }, File.ReadAllLines(Path.Combine(folder, "success.csv")));
            Assert.Single(File.ReadAllLines(Path.Combine(folder, "failure.csv")));
        }

        /// <summary>
        /// Runs inside stubs/lan.sh: its portal stand-in takes this login and serves tests/installers.
        /// </summary>
        [Fact]
        public void PortalLoginDownloadsTheInstallerAndAWrongPasswordPreparesNothing()
        {
            string folder = DeployProgram.NewFolder();
            File.WriteAllLines(Path.Combine(folder, "computers.csv"), new[] { ComputersHeader, "HOSTA,,,0,1,0," });
            // RMM_REMOTE_ROOT comes from the environment the test runs in.
            string installed = Path.Combine(Environment.GetEnvironmentVariable("RMM_REMOTE_ROOT"), "HOSTA", "installed");
            // File.Delete does nothing when the file is absent.
            File.Delete(installed);

            string output = DeployProgram.Run(null, "deploy", "-L", "operator@corp.example", "-S", "wrong", "-w", folder);

            Assert.Contains("Failed to get build URLS: Unauthorized", output);
            // A refused login prepares no product and installs nothing.
            Assert.False(Directory.Exists(Path.Combine(folder, ".payload", "RMM")));
            Assert.False(File.Exists(installed));

            output = DeployProgram.Run(null, "deploy", "-L", "operator@corp.example", "-S", "portal-password", "-w", folder);

            Assert.Contains("RMM Url: http://127.0.0.1:", output);
            // The downloaded asset must equal the installer under tests/installers.
            Assert.Equal(File.ReadAllText(Installer), File.ReadAllText(Path.Combine(folder, ".payload", "RMM", "assets", "rmm-1.0.exe")));
            Assert.Contains(@""".\\assets\\rmm-1.0.exe""", File.ReadAllText(Path.Combine(folder, ".payload", "RMM", "payload.json")));
            Assert.True(File.Exists(installed));
            Assert.Equal(new[] { "FQDN,OS,OSType,Installed Backup,Installed RMM,Installed Connect", "HOSTA,,,0,1,0" }, File.ReadAllLines(Path.Combine(folder, "success.csv")));
        }
    }
}
