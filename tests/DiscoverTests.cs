using NetworkDeploy;
using System;
using System.IO;
using Xunit;

namespace deploy.Tests
{
    /// <summary>
    /// The discover job runs inside stubs/lan.sh, whose nmbd answers as HOSTA and HOSTB.
    /// </summary>
    public class DiscoverTests
    {
        [Fact]
        public void NetworkScanListsTheHostsThatAnswerAndKeepsTheFileWithoutOverwrite()
        {
            // A fresh folder ensures the first run creates computers.csv itself.
            string folder = DeployProgram.NewFolder();
            string computersFile = Path.Combine(folder, "computers.csv");

            string output = DeployProgram.Run(null, "discover", "-N", "198.51.100.8/29", "-c", "false", "-w", folder);

            Assert.Contains("2 computers found", output);
            Assert.Equal(new[] { "FQDN,OS,OSType,Install Backup,Install RMM,Install Connect,Error", "HOSTA,,,1,1,1,", "HOSTB,,,1,1,1," }, File.ReadAllLines(computersFile));

            File.WriteAllText(computersFile, "edited by hand");
            // With -y false the second run must leave the hand-edited file alone and only report
            // its path as already existing.
            output = DeployProgram.Run(null, "discover", "-N", "198.51.100.8/29", "-c", "false", "-y", "false", "-w", folder);

            Assert.Contains(computersFile + ": ", output);
            Assert.Contains("already exists", output);
            Assert.Equal("edited by hand", File.ReadAllText(computersFile));
        }

        // A node status answer of nmbd for HOSTB: five names, then 46 bytes of statistics.
        const string NodeStatusAnswer = "00018400000000010000000020434b414141414141414141414141414141414141414141414141414141414141000021000100000000008905484f53544220202020202020202020000400484f53544220202020202020202020030400484f53544220202020202020202020200400574f524b47524f5550202020202020008400574f524b47524f55502020202020201e840000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000";

        [Fact]
        public void NodeStatusAnswerIsBrokenWhenShorterThanItSays()
        {
            byte[] answer = Convert.FromHexString(NodeStatusAnswer);

            var host = NetworkProbe.ReadNodeStatus(answer);
            Assert.Equal(0, host.is_broken);
            Assert.Equal(5, host.names.Length);
            // NetBIOS names are 15 characters padded with spaces, followed by a one-byte suffix,
            // here 0.
            Assert.Equal("HOSTB          \0", new string(host.names[0].ascii_name));
            Assert.Equal(new byte[6], host.footer.unit_id);

            // Cutting the answer to 100 bytes leaves room for only two of the five names it
            // announces, so reading stops after those two and flags the answer as broken.
            host = NetworkProbe.ReadNodeStatus(answer[..100]);
            Assert.Equal(1, host.is_broken);
            Assert.Equal(2, host.names.Length);
        }
    }
}
