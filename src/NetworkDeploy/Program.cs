/*
 * Parses the command line into either a discover or a deploy verb and awaits the matching helper,
 * or prints auto-built help when parsing fails. A single cancellation source, triggered by Ctrl+C,
 * supplies the token passed to both verbs. Any exception that reaches Main is reduced to its
 * message on standard error.
 */
using CommandLine;
using System;
using System.Security;
using System.Security.Principal;
using System.Threading.Tasks;

using static System.Console;

namespace NetworkDeploy
{
    internal class Program
    {
        private static async System.Threading.Tasks.Task Main(string[] args)
        {
            try
            {
                using var cts = new System.Threading.CancellationTokenSource();
                Console.CancelKeyPress += (object sender, ConsoleCancelEventArgs e) =>
                {
                    cts.Cancel();
                    // Setting e.Cancel keeps the process alive after Ctrl+C, so work watching
                    // cts.Token can stop by itself.
                    e.Cancel = true;
                    Console.WriteLine("Canceling...");
                };

                using var parser = new CommandLine.Parser(with => with.CaseInsensitiveEnumValues = true);
                var parsedArguments = parser.ParseArguments<DiscoverOptions, DeployOptions>(args);
                // Parsing yields only one result type, so at most one of these two callbacks runs.
                await parsedArguments.WithParsedAsync(async (DiscoverOptions opt) => await DiscoverHelper.DiscoverAsync(opt, cts.Token));
                await parsedArguments.WithParsedAsync(async (DeployOptions opt) => await DeployHelper.DeployAsync(opt, cts.Token));
                await parsedArguments.WithNotParsedAsync(async (x) =>
                {
                    var helpText = CommandLine.Text.HelpText.AutoBuild(parsedArguments, h =>
                        {
                            h.Copyright = string.Empty;
                            h.AdditionalNewLineAfterOption = false;
                            h.Heading = "Discover and Deploy";
                            h.AddNewLineBetweenHelpSections = true;
                            // Turning these off leaves the help and version entries out of the
                            // printed text.
                            h.AutoHelp = false;
                            h.AutoVersion = false;
                            return CommandLine.Text.HelpText.DefaultParsingErrorsHandler(parsedArguments, h);
                        },
                        e => e);
                    Console.WriteLine(helpText);
                    await System.Threading.Tasks.Task.CompletedTask;
                });
            }
            catch (Exception ex)
            {
                // Any failure, including one raised inside a verb, ends here with only its message
                // printed.
                Console.Error.WriteLine(ex.Message);
            }
        }
    }
}
