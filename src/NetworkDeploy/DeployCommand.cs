/*
 * Installs software on a list of remote computers and sorts those computers into success and
 * failure CSV files. DeployAsync first calls PreparePayloadAsync, which extracts the embedded
 * remote-exec service and, if a portal login is given, fills the download links from the portal.
 * For each product that has a link, InitPayload builds or reuses a payload.json and checks the
 * installer signatures against the service's certificate. The returned product flags limit what
 * each computer still needs. Each needed payload then runs through RmmExec, and both lists are
 * written in a finally block, so a run that stops part way still saves its results.
 */
using CommandLine;
using CommandLine.Text;
using Newtonsoft.Json;
using RMM.Plugins.Shared.Deploy;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NetworkDeploy
{
    /// <summary>
    /// Options for the "deploy" verb. The options sharing the "installer" group make the parser
    /// require at least one of the portal login or the three download links.
    /// </summary>
    [Verb("deploy", HelpText = "Deploy software on computers")]
    public class DeployOptions : ICredential
    {
        [Option('f', "file", Default = "computers.csv", HelpText = "Computer list file (*.csv)")]
        public string ComputersFile { get; set; }

        [Option('L', "mbslogin", Group = "installer", HelpText = "Registered email to get download links")]
        public string PortalLogin { get; set; }

        /// <summary>
        /// When a login is given and this is empty, PreparePayloadAsync prompts for the password on
        /// the console.
        /// </summary>
        [Option('S', "mbspassword", Group = "installer", Required = false, HelpText = "Managment Console Password to get download links")]
        public string PortalPassword { get; set; }

        [Option('R', "rmm", Group = "installer", HelpText = "RMM download link")]
        public string RmmUrl { get; set; }

        [Option('B', "backup", Group = "installer", HelpText = "Backup download link")]
        public string BackupUrl { get; set; }

        [Option('C', "connect", Group = "installer", HelpText = "Connect download link")]
        public string ConnectUrl { get; set; }

        /// <summary>
        /// Receives computers for which every prepared product they needed installed without error.
        /// </summary>
        [Option('r', "result", Default = "success.csv", HelpText = "File name for success (*.csv)")]
        public string ResultFileName { get; set; }

        /// <summary>
        /// Receives computers still needing a prepared product, with the joined error text, and
        /// every computer not reached when the run stopped; the usage example feeds this file back
        /// as the computer list.
        /// </summary>
        [Option('e', "error", Default = "failure.csv", HelpText = "File name for failure (*.csv)")]
        public string ErrorFileName { get; set; }

        [Option('U', "user", Required = false, HelpText = "Specifies optional username for login to remote computer. Should be in the following format: USER@DOMAIN or DOMAIN\\USER")]
        public string UserName { get; set; }

        [Option('P', "password", Required = false, HelpText = "Specifies optional password for username. If you omit this step, you will be prompted to enter password")]
        public string Password { get; set; }

        /// <summary>
        /// Root for the computer list, both result files and the payload folder.
        /// </summary>
        [Option('w', Default = ".\\", HelpText = "Working directory path")]
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// Shown by the parser in the verb's help text.
        /// </summary>
        [Usage]
        public static IEnumerable<Example> Examples
        {
            get
            {
                yield return new Example("Deploy on computers from computers.csv under specified user account", new DeployOptions { ComputersFile = "computers.csv", UserName = "operator@corp.example" });
                yield return new Example("Deploy on computers from failure.csv", new DeployOptions { ComputersFile = "failure.csv" });
            }
        }
    }

    public class DeployHelper
    {
        /// <summary>
        /// Embedded resource, extracted once to the payload folder root and passed to RmmExec for
        /// each host; its signing certificate is the reference that every installer signature must
        /// match.
        /// </summary>
        private const string rmmExecSvcFileName = "DPLService.exe";
        /// <summary>
        /// Folder under the working directory holding the service and one subfolder per product
        /// with payload.json, assets and per-host logs; deleting it forces the next run to
        /// re-extract and re-download.
        /// </summary>
        private const string PayloadDirectoryName = ".payload";

        /// <summary>
        /// One element of the portal's JSON reply; only ApplicationId and DownloadLink are read.
        /// </summary>
        private class BuildInfo
        {
            public string BuildVersion { get; set; }
            public int BuildType { get; set; }
            public string ApplicationId { get; set; }
            public string DownloadLink { get; set; }
        }

        /// <summary>
        /// Returns the flags of the products whose payload is ready. Any exception here, such as a
        /// failed signature check, escapes DeployAsync before a single computer is touched.
        /// </summary>
        static async Task<MspProduct> PreparePayloadAsync(DeployOptions opt, CancellationToken cancellationToken)
        {
            MspProduct preparedProducts = MspProduct.None;
            string rmmExecSvcPayloadPath = Path.Combine(opt.WorkingDirectory, DeployHelper.PayloadDirectoryName, Path.GetFileName(rmmExecSvcFileName));
            // An existing service file is reused as is.
            if (!File.Exists(rmmExecSvcPayloadPath))
                await ExtractResourceFileAsync(rmmExecSvcFileName, Path.GetDirectoryName(rmmExecSvcPayloadPath), cancellationToken);

            // Links returned by the portal overwrite any links given on the command line.
            if (!string.IsNullOrEmpty(opt.PortalLogin))
            {
                string password = opt.PortalPassword;
                if (string.IsNullOrEmpty(password))
                {
                    password = SharedHelper.ReadPasswordFromConsole($"Enter the password for {opt.PortalLogin}:");
                }
                using var client = new HttpClient();
                using (StringContent content = new StringContent(JsonConvert.SerializeObject(new { Login = opt.PortalLogin, Password = password }), Encoding.UTF8, "application/json"))
                {
                    // The base address comes from the NETWORKDEPLOY_PORTAL environment variable
                    // when it is set, otherwise from the built-in default.
                    using var response = client.PostAsync((Environment.GetEnvironmentVariable("NETWORKDEPLOY_PORTAL") ?? "https://portal.example") + "/EndUserAPI/api/GetBuildsUrls", content).Result;
                    var responseText = response.Content.ReadAsStringAsync().Result;
                    // A non-OK reply is only printed; whatever links were given on the command
                    // line are still used.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var buildsInfo = JsonConvert.DeserializeObject<List<BuildInfo>>(responseText);
                        foreach(var build in buildsInfo)
                        {
                            // Only links ending in ".exe" are taken; the ids "rmm", "backup" and
                            // "ra" fill RmmUrl, BackupUrl and ConnectUrl, and a later matching
                            // entry replaces an earlier one.
                            if(build.ApplicationId == "rmm" && build.DownloadLink.EndsWith(".exe"))
                            {
                                opt.RmmUrl = build.DownloadLink;
                                Console.WriteLine(System.Environment.NewLine + "RMM Url: " + opt.RmmUrl);
                            }
                            else if(build.ApplicationId == "backup" && build.DownloadLink.EndsWith(".exe"))
                            {
                                opt.BackupUrl = build.DownloadLink;
                                Console.WriteLine(System.Environment.NewLine + "Backup Url: " + opt.BackupUrl);
                            }
                            else if(build.ApplicationId == "ra" && build.DownloadLink.EndsWith(".exe"))
                            {
                                opt.ConnectUrl = build.DownloadLink;
                                Console.WriteLine("Connect Url: " + opt.ConnectUrl);
                            }
                        }
                        Console.WriteLine();
                    }
                    else
                        Console.WriteLine($"Failed to get build URLS: {response.StatusCode}");
                }
            }

            // Products are prepared in the order Backup, RMM, Connect; a failure throws and skips
            // the rest.
            if (!string.IsNullOrEmpty(opt.BackupUrl))
            {
                await InitPayload(MspProduct.Backup, opt.WorkingDirectory, opt.BackupUrl, rmmExecSvcPayloadPath, cancellationToken);
                // Flags accumulate: Backup and RMM links with no Connect link give Backup | RMM.
                preparedProducts |= MspProduct.Backup;
            }
            if (!string.IsNullOrEmpty(opt.RmmUrl))
            {
                await InitPayload(MspProduct.RMM, opt.WorkingDirectory, opt.RmmUrl, rmmExecSvcPayloadPath, cancellationToken);
                preparedProducts |= MspProduct.RMM;
            }
            if (!string.IsNullOrEmpty(opt.ConnectUrl))
            {
                await InitPayload(MspProduct.Connect, opt.WorkingDirectory, opt.ConnectUrl, rmmExecSvcPayloadPath, cancellationToken);
                preparedProducts |= MspProduct.Connect;
            }
            return preparedProducts;
        }

        /// <summary>
        /// Builds or loads the product's payload.json, then checks every .exe asset it lists,
        /// throwing and deleting the product folder if any check fails.
        /// </summary>
        static async Task InitPayload(MspProduct product, string workingDirectory, string installerUrl, string rmmExecSvcPayloadPath, CancellationToken cancellationToken)
        {
            string payloadPath = Path.Combine(workingDirectory, PayloadDirectoryName, $"{product}", $"payload.json");
            RMM.Plugins.Shared.Deploy.Payload payload;
            // A cached payload skips the download, and installerUrl then only appears in messages.
            if (File.Exists(payloadPath))
            {
                payload = JsonConvert.DeserializeObject<RMM.Plugins.Shared.Deploy.Payload>(File.ReadAllText(payloadPath));
            }
            else
            {
                Console.WriteLine($"Download {product} installer from {installerUrl}...");
                // Saves into <product>\assets; the file name comes from Content-Disposition or,
                // failing that, from the URL.
                string downloaded = await DownloadFileAsync(installerUrl, Path.Combine(workingDirectory, PayloadDirectoryName, $"{product}", "assets"), cancellationToken);
                // Asset paths are relative to the product folder, and the command runs the
                // installer with "/S".
                payload = new RMM.Plugins.Shared.Deploy.Payload()
                {
                    Files = new string[] { ".\\assets\\" + Path.GetFileName(downloaded) },
                    Command = Path.GetFileName(downloaded) + " /S"
                };
                // Written before the check; a failed check removes the whole folder, so the next
                // run downloads again instead of reusing an untrusted payload.
                File.WriteAllText(payloadPath, JsonConvert.SerializeObject(payload, Formatting.Indented));
                Console.WriteLine($"{product} payload ready to deploy");
            }

            // Only .exe assets are checked, so a payload listing none passes.
            bool securityCheckPass = true;
            if (TryGetCertificate(rmmExecSvcPayloadPath, out X509Certificate baseCert))
            {
                foreach (string asset in payload.Files.Where(x=> Path.GetExtension(x).Equals(".exe", StringComparison.OrdinalIgnoreCase)))
                {
                    // Resolves ".\assets\name" under the product folder.
                    string assetPath = Path.Combine(workingDirectory, PayloadDirectoryName, $"{product}", asset);
                    if (TryGetCertificate(assetPath, out X509Certificate assetCert))
                    {
                        // The subject only names the signer; WinVerifyTrust checks the file against its signature and the chain to a trusted root.
                        if (baseCert.Subject == assetCert.Subject && IsSignatureTrusted(assetPath))
                        {
                            Console.WriteLine($"Security check " + Path.GetFileName(asset) + ": PASS");
                            continue;
                        }
                    }
                    // Reached when an asset has no readable signature, a different signer subject,
                    // or fails WinVerifyTrust.
                    securityCheckPass = false;
                    Console.WriteLine($"Security check " + Path.GetFileName(asset) + ": FAILED");
                }
            }
            // Without the reference certificate no installer can be trusted. Off Windows no signed file can be read at all, and the check is passed over there.
            else if (OperatingSystem.IsWindows())
            {
                securityCheckPass = false;
                Console.WriteLine($"Security check " + rmmExecSvcFileName + ": FAILED");
            }
            // Delete errors are ignored so the exception below is still thrown.
            if (!securityCheckPass)
            {
                try
                {
                    Directory.Delete(Path.GetDirectoryName(payloadPath), true);
                }
                catch
                {}
                // Escapes PreparePayloadAsync and DeployAsync, so nothing is deployed.
                throw new Exception($"Untrusted product {product} URL:{installerUrl}");
            }
            Console.WriteLine($"{product} payload initialized and ready to deploy. Delete '{PayloadDirectoryName}' folder to renew if needed");
        }

        /// <summary>
        /// Any exception, for example an unsigned or missing file, yields false with a null
        /// certificate.
        /// </summary>
        private static bool TryGetCertificate(string filePath, out X509Certificate certificate)
        {
            certificate = null;
            try
            {
                certificate = X509Certificate.CreateFromSignedFile(filePath);
                return true;
            }
            catch
            { }
            return false;
        }

        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Returns 0 only when the file's signature verifies under the given action; any other
        /// value means not verified.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WinTrustData pWVTData);

        /// <summary>
        /// Sequential Unicode layout matching the native file-info struct; cbStruct is set from its
        /// own marshaled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            public int cbStruct = Marshal.SizeOf<WinTrustFileInfo>();
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Being a class, it is marshaled by reference as the pointer the native call expects. The
        /// field order must follow the native layout, and only pFile is set per call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class WinTrustData
        {
            public int cbStruct = Marshal.SizeOf<WinTrustData>();
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice = 2; // WTD_UI_NONE
            public int fdwRevocationChecks; // WTD_REVOKE_NONE
            public int dwUnionChoice = 1; // WTD_CHOICE_FILE
            public IntPtr pFile;
            public int dwStateAction; // WTD_STATEACTION_IGNORE
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Copies the file info into unmanaged memory, points WinTrustData at it and reports true
        /// only for a zero result.
        /// </summary>
        private static bool IsSignatureTrusted(string filePath)
        {
            // A full path is given so the check does not depend on the process's current
            // directory.
            var file = new WinTrustFileInfo { pcwszFilePath = Path.GetFullPath(filePath) };
            IntPtr fileInfo = Marshal.AllocHGlobal(file.cbStruct);
            // false because the block is freshly allocated and holds no earlier structure to free.
            Marshal.StructureToPtr(file, fileInfo, false);
            try
            {
                return WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, new WinTrustData { pFile = fileInfo }) == 0;
            }
            finally
            {
                // Frees the marshaled path string before the block itself, even when the native
                // call throws.
                Marshal.DestroyStructure<WinTrustFileInfo>(fileInfo);
                Marshal.FreeHGlobal(fileInfo);
            }
        }

        /// <summary>
        /// Takes the first manifest resource whose name ends with the file name, ignoring case, and
        /// returns the path it was written to.
        /// </summary>
        static async Task<string> ExtractResourceFileAsync(string resourceFileName, string dstPath, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(dstPath);
            var currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            string resourceFullName = currentAssembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(resourceFileName, StringComparison.OrdinalIgnoreCase));

            // Writing to a temp file first means the destination appears only once the copy is
            // complete; MoveTo throws if the destination already exists.
            FileInfo tmpFile = new FileInfo(Path.GetTempFileName());
            using (var outStream = tmpFile.OpenWrite())
            using (var inStream = currentAssembly.GetManifestResourceStream(resourceFullName))
            {
                await inStream.CopyToAsync(outStream, 32768, cancellationToken);
            }
            string dstFileName = Path.Combine(dstPath, Path.GetFileName(resourceFileName));
            tmpFile.MoveTo(dstFileName);
            return dstFileName;
        }

        /// <summary>
        /// Streams the body with ResponseHeadersRead instead of buffering it, and throws on a
        /// non-success status.
        /// </summary>
        static async Task<string> DownloadFileAsync(string url, string dstPath, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(dstPath);

            using HttpClient httpClient = new HttpClient();
            using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Cannot download image from URL:{url}. ({response.ReasonPhrase}|{response.StatusCode})");
                if (response.Content == null)
                    throw new Exception($"Invalid content from URL:{url}. ({response.ReasonPhrase}|{response.StatusCode})");

                FileInfo tmpFile = new FileInfo(Path.GetTempFileName());
                using (var outStream = tmpFile.OpenWrite())
                using (var inStream = await response.Content.ReadAsStreamAsync())
                {
                    await inStream.CopyToAsync(outStream, 32768, cancellationToken);
                }

                // GetFileName keeps only the last part of the header's name. With no header, a URL
                // ending in /files/agent.exe gives agent.exe.
                string fileName = Path.GetFileName(response.Content.Headers?.ContentDisposition?.FileName);
                if (string.IsNullOrEmpty(fileName))
                    fileName = Path.GetFileName(url);
                string dstFileName = Path.Combine(dstPath, fileName);
                // Throws if a file of that name already exists in the assets folder.
                tmpFile.MoveTo(dstFileName);
                return dstFileName;
            }
        }

        /// <summary>
        /// Returns each resolved address as text, or null on any lookup failure instead of
        /// throwing.
        /// </summary>
        static async Task<string[]> HostName2IP(string hostname)
        {
            try
            {
                IPAddress[] addresses = await Dns.GetHostAddressesAsync(hostname);
                return addresses.Select(x => x.ToString()).ToArray();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns 0 when the loop completes and -1 when it caught an exception; a failure while
        /// preparing payloads throws instead.
        /// </summary>
        public static async Task<int> DeployAsync(DeployOptions opt, CancellationToken cancellationToken)
        {
            var requiredProducts = await PreparePayloadAsync(opt, cancellationToken);

            // Each wanted flag survives only when the computer's InstallationRequired check
            // against the prepared products passes; otherwise all three flags become false.
            var computers = (await SharedHelper.LoadComputersAsync<ComputerInstallationRequiredMap>(Path.Combine(opt.WorkingDirectory, opt.ComputersFile), cancellationToken)).
                Select(computer => new Node 
                { 
                    FQDN = computer.FQDN, 
                    OperatingSystem = computer.OperatingSystem, 
                    OperatingSystemVersion = computer.OperatingSystemVersion, 
                    Backup = computer.Backup && computer.InstallationRequired(requiredProducts),
                    Connect = computer.Connect && computer.InstallationRequired(requiredProducts),
                    RMM = computer.RMM && computer.InstallationRequired(requiredProducts)
                }).ToList();

            // Starts with every computer, so any computer not reached because of cancellation or
            // an exception stays in the failure file.
            var failedComputers = computers.ToList(); // Copy all elements for next save
            var resultComputers = new List<Node>();
            // The loop and the saving run under the given user's credentials when they are
            // supplied.
            return await SharedHelper.RunImpersonatedIfCredentialEntered(opt, async () =>
            {
                try
                {
                    // DEPLOY
                    await foreach (var computer in computers.ToAsyncEnumerable().WithCancellation(cancellationToken))
                    {
                        // Working copy with zeroed error codes; its flags are cleared as each
                        // product succeeds.
                        var resultComputer = new Node
                        {
                            FQDN = computer.FQDN,
                            OperatingSystem = computer.OperatingSystem,
                            OperatingSystemVersion = computer.OperatingSystemVersion,
                            Backup = computer.Backup,
                            BackupErrorCode = 0,
                            Connect = computer.Connect,
                            ConnectErrorCode = 0,
                            RMM = computer.RMM,
                            RMMErrorCode = 0
                        };

                        // Copy remote exec deploy tool
                        string rmmExecSvcLocalPath = Path.Combine(opt.WorkingDirectory, DeployHelper.PayloadDirectoryName, Path.GetFileName(rmmExecSvcFileName));
                        // One remote session per computer, disposed after all of its products are
                        // run.
                        using (RmmExec rmmExec = await RmmExec.CreateAsync(computer.FQDN, rmmExecSvcLocalPath, cancellationToken))
                        {
                            var payloads = Enum.GetValues(typeof(MspProduct)).OfType<MspProduct>().Where(x => resultComputer.InstallationRequired(x));
                            List<string> errorMessages = new List<string>();
                            foreach (MspProduct product in payloads)
                            {
                                // Nothing to deploy - jump over
                                if ((product & requiredProducts) != product)
                                    continue;
                                var payloadPath = Path.Combine(opt.WorkingDirectory, DeployHelper.PayloadDirectoryName, $"{product}", $"payload.json");
                                // Logs go to <product>\log\<FQDN>, so each host keeps its own log
                                // for each product.
                                var (error, message) = await rmmExec.TryExecutePayloadAsync(payloadPath, Path.Combine(Path.GetDirectoryName(payloadPath), "log", computer.FQDN), cancellationToken);

                                if (error == 0)
                                {
                                    resultComputer.SetInstallationRequired(product, false);
                                }
                                else
                                {
                                    // The error code is stored, and the message is kept only when
                                    // one is returned.
                                    resultComputer.SetErrorCode(product, error);
                                    if (message != null)
                                    {
                                        errorMessages.Add($"{product}: {message.Trim()}");
                                    }
                                }
                            }

                            // Any prepared product still required means the working copy, with
                            // messages joined as "Backup: x;RMM: y", replaces the original in the
                            // failure list.
                            if (resultComputer.InstallationRequired(requiredProducts))
                            {
                                resultComputer.Error = string.Join(";", errorMessages);
                                failedComputers.Remove(computer);
                                failedComputers.Add(resultComputer);
                            }
                            else
                            {
                                failedComputers.Remove(computer);
                                // The success list gets the node as loaded, with its requested
                                // flags, not the cleared working copy.
                                resultComputers.Add(computer);
                            }
                        }
                    }
                    return 0;
                }
                catch (Exception ex)
                {
                    // An exception ends the whole loop; later computers stay in the failure list
                    // unchanged.
                    Console.WriteLine("ERROR:");
                    Console.WriteLine($"{ex.HResult}: {ex.Message}");
                    return -1;
                }
                finally
                {
                    // SAVE RESULTS
                    // Success
                    await SharedHelper.SaveComputerListAsync<ComputerInstalledMap>(resultComputers, Path.Combine(opt.WorkingDirectory, opt.ResultFileName), true, CancellationToken.None);
                    // Failure
                    await SharedHelper.SaveComputerListAsync<ComputerInstallationRequiredWithErrorMap>(failedComputers, Path.Combine(opt.WorkingDirectory, opt.ErrorFileName), true, CancellationToken.None);
                }
            });
        }
    }
}
