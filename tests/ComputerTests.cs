using NetworkDeploy;
using System;
using Xunit;

namespace deploy.Tests
{
    public class ComputerTests
    {
        /// <summary>
        /// Null reads as false; true and false are read in any case; any integer reads as true
        /// unless it is zero.
        /// </summary>
        [Theory]
        [InlineData(null, false)]
        [InlineData("True", true)]
        [InlineData("false", false)]
        [InlineData("2", true)]
        [InlineData("-1", true)]
        [InlineData("0", false)]
        public void BoolConverterReadsNullBoolTextAndAnyInteger(string text, bool expected)
        {
            Assert.Equal(expected, new BoolConverter().ConvertFromString(text, null, null));
        }

        /// <summary>
        /// Empty text is refused, although null is accepted.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("yes")]
        public void BoolConverterRefusesOtherText(string text)
        {
            Assert.Throws<FormatException>(() => new BoolConverter().ConvertFromString(text, null, null));
        }

        /// <summary>
        /// A mask is required when any product it names is required, and the setters change only
        /// the named products.
        /// </summary>
        [Fact]
        public void ProductMasksTouchOnlyTheProductsThatTheyName()
        {
            var node = new Node { Backup = true, RMM = true, Connect = true };
            Assert.False(node.InstallationRequired(MspProduct.None));

            node.SetInstallationRequired(MspProduct.Backup | MspProduct.Connect, false);
            Assert.Equal((false, true, false), (node.Backup, node.RMM, node.Connect));
            Assert.True(node.InstallationRequired(MspProduct.Backup | MspProduct.RMM));
            Assert.False(node.InstallationRequired(MspProduct.Backup | MspProduct.Connect));

            node.SetErrorCode(MspProduct.RMM | MspProduct.Connect, 5);
            Assert.Equal((0, 5, 5), (node.BackupErrorCode, node.RMMErrorCode, node.ConnectErrorCode));
        }

        /// <summary>
        /// DOMAIN\USER allows one backslash. The password is given so that no prompt can interfere.
        /// </summary>
        [Fact]
        public void UserNameWithTwoBackslashesIsRefused()
        {
            var options = new DeployOptions { UserName = @"CORP\ops\admin", Password = "secret" };
            var error = Assert.Throws<Exception>(() => SharedHelper.CheckUserAndEnterPasswordIfNeeded(options));
            Assert.StartsWith(@"Invalid user name: CORP\ops\admin.", error.Message);
        }
    }
}
