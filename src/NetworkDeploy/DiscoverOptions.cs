/*
 * Builds the computer list that deploy reads. Computers are found in the directory or by a NetBIOS
 * scan of a given range. Each product is marked as needed when its agent is not found on the
 * computer, and the list is written to CSV under the given credentials.
 */
using CommandLine;
using CommandLine.Text;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace NetworkDeploy
{
    [Verb("discover", HelpText = "Create computer list to deploy")]
    public class DiscoverOptions : ICredential
    {
        [Option('f', "file", Default = "computers.csv", HelpText = "Computer list file (*.csv)")]
        public string ComputersFile { get; set; }

        [Option('U', "user", SetName = "nodes", Required = false, HelpText = "Specifies optional user account to perform network discovery. Should be in the following format: USER@DOMAIN or DOMAIN\\USER")]
        public string UserName { get; set; }

        [Option('P', "password", SetName = "nodes", Required = false, HelpText = "Specifies optional password for user account. If you omit this step, you will be prompted to enter password")]
        public string Password { get; set; }

        [Option('N', "networkscan", HelpText = "Network scan in WorkGroup examle: 192.168.1.1/24")]
        public string NetworkScan { get; set; }

        [Option('w', Default = ".\\", HelpText = "Working directory path")]
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// Overwrite and CheckExists are strings parsed with bool.Parse, so any value other than
        /// true or false, in any case, throws before discovery starts.
        /// </summary>
        [Option('y', "overwrite", Default = "true", HelpText = "Overwrite existing files")]
        public string Overwrite { get; set; }

        [Option('c', "checkexists", Default = "true", HelpText = "Check if Backup/RMM/Connect instances exist")]
        public string CheckExists { get; set; }

        [Usage]
        public static IEnumerable<Example> Examples
        {
            get
            {
                yield return new Example("Discover computers under user account", new DiscoverOptions() { UserName = "operator@corp.example" });
            }
        }
    }

    public class DiscoverHelper
    {
        public static async Task<int> DiscoverAsync(DiscoverOptions opt, CancellationToken cancellationToken)
        {
            bool overwrite = bool.Parse(opt.Overwrite);
            bool checkExists = bool.Parse(opt.CheckExists);
            return await SharedHelper.RunImpersonatedIfCredentialEntered(opt, async () =>
            {
                // An empty NetworkScan queries the domain; otherwise the given range is scanned.
                var computers = string.IsNullOrEmpty(opt.NetworkScan)
                    ? NetworkProbe.FindDomainComputers()
                    : await NetworkProbe.ScanNetBiosAsync(opt.NetworkScan, cancellationToken);

                foreach (var computer in computers)
                {
                    // Without the check every agent counts as missing.
                    var result = checkExists ? NetworkProbe.CheckServices(computer.FQDN) : new NetworkServiceResult();
                    // A product flag means "install needed", so it is the inverse of finding that
                    // agent.
                    computer.Backup = !result.existsBackupRM;
                    computer.RMM = !result.existsRMM;
                    computer.Connect = !result.existsConnect;
                    // "offline" takes precedence over any access error text.
                    computer.Error = result.offline ? "offline" : result.accessError;
                    Console.WriteLine($"{computer.FQDN}: install Backup {computer.Backup}, RMM {computer.RMM}, Connect {computer.Connect} {computer.Error}");
                }

                await SharedHelper.SaveComputerListAsync<ComputerInstallationRequiredMap>(computers, Path.Combine(opt.WorkingDirectory, opt.ComputersFile), overwrite, cancellationToken);
                Console.WriteLine($"{computers.Count} computers found");
                return 0;
            });
        }
    }
}
