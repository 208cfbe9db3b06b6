/*
 * Models network hosts and which of three products each one needs or already has, and moves lists
 * of hosts to and from CSV files. It also reads a password at the console and runs work under a
 * supplied credential. MspProduct is a flags set, and Node's per-product methods test or set each
 * bool and error code whose flag is in the given set. One of three class maps, passed as TMap to
 * SaveComputerListAsync or LoadComputersAsync, picks the CSV columns, and BoolConverter handles
 * the yes/no columns. RunImpersonatedIfCredentialEntered calls CheckUserAndEnterPasswordIfNeeded
 * first, then splits the user name before handing func on.
 */
using CommandLine;
using CsvHelper;
using CsvHelper.Configuration;
using RMM.Plugins.Shared.Deploy;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;

namespace NetworkDeploy
{
    /// <summary>
    /// Values are distinct bits, so products combine with |, e.g. Backup | Connect = 0x5, and each
    /// is tested with HasFlag.
    /// </summary>
    [Flags]
    public enum MspProduct
    {
        None = 0,
        Backup = 0x1, 
        RMM =    0x2, 
        Connect= 0x4 
    }

    public interface ICredential
    {
        string UserName { get; set; }
        string Password { get; set; }
    }

    /// <summary>
    /// One row of a host list; whether Backup, RMM and Connect mean "install wanted" or "already
    /// installed" depends on which class map reads or writes them, and each has a matching error
    /// code.
    /// </summary>
    public class Node
    {
        public string FQDN { get; set; }
        public string OperatingSystem { get; set; }
        public string OperatingSystemVersion { get; set; }

        public bool Backup { get; set; }
        public int BackupErrorCode { get; set; }

        public bool RMM { get; set; }
        public int RMMErrorCode { get; set; }

        public bool Connect { get; set; }
        public int ConnectErrorCode { get; set; }

        public string Error { get; set; }
        public DateTime LastLogon { get; set; }

        /// <summary>
        /// True when any product in the set has its bool set; e.g. Backup | RMM with Backup false
        /// and RMM true gives true, while None matches no branch and gives false.
        /// </summary>
        public bool InstallationRequired(MspProduct product)
        {
            return (product.HasFlag(MspProduct.Backup) && Backup) ||
                   (product.HasFlag(MspProduct.RMM) && RMM) ||
                   (product.HasFlag(MspProduct.Connect) && Connect);
        }

        /// <summary>
        /// Writes isRequired to the bool of every product in the set and leaves the others as they
        /// are, so None changes nothing.
        /// </summary>
        public void SetInstallationRequired(MspProduct product, bool isRequired)
        {
            if (product.HasFlag(MspProduct.Backup)) Backup = isRequired;
            if (product.HasFlag(MspProduct.RMM)) RMM = isRequired;
            if (product.HasFlag(MspProduct.Connect)) Connect = isRequired;
        }

        /// <summary>
        /// Same per-flag pattern, so one code can be stamped on several products in a single call.
        /// </summary>
        public void SetErrorCode(MspProduct product, int errorCode)
        {
            if (product.HasFlag(MspProduct.Backup)) BackupErrorCode = errorCode;
            if (product.HasFlag(MspProduct.RMM)) RMMErrorCode = errorCode;
            if (product.HasFlag(MspProduct.Connect)) ConnectErrorCode = errorCode;
        }
    }

    /// <summary>
    /// Reads yes/no columns leniently and writes them as 1 or 0, which this converter reads back
    /// unchanged.
    /// </summary>
    public class BoolConverter : CsvHelper.TypeConversion.DefaultTypeConverter
    {
        public override object ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
        {
            // A missing field reads as false, but an empty string is not null and fails both
            // parses below, ending in FormatException.
            if (text == null)
                return false;

            // bool.TryParse accepts true/false in any letter case; otherwise an integer maps by a
            // zero test, e.g. "2" gives true and "0" gives false.
            if (bool.TryParse(text, out bool result))
                return result;

            if (int.TryParse(text, out int intResult))
                return intResult != 0;

            throw new FormatException();
        }

        public override string ConvertToString(object value, IWriterRow row, MemberMapData memberMapData)
        {
            return (bool)value ? "1" : "0";
        }
    }

    /// <summary>
    /// Column layout for the install-required list; Index fixes the column order when writing.
    /// </summary>
    public class ComputerInstallationRequiredMap : ClassMap<Node>
    {
        public ComputerInstallationRequiredMap()
        {
            Map(record => record.FQDN).Index(0).Name("FQDN");
            Map(record => record.OperatingSystem).Index(1).Name("OS");
            Map(record => record.OperatingSystemVersion).Index(2).Name("OSType");

            Map(record => record.Backup).Index(3).Name("Install Backup").TypeConverter<BoolConverter>();
            Map(record => record.RMM).Index(4).Name("Install RMM").TypeConverter<BoolConverter>();
            Map(record => record.Connect).Index(5).Name("Install Connect").TypeConverter<BoolConverter>();

            // Both header names are accepted on reading, so a file written with the error map,
            // whose column is "Error message", also loads; writing uses the first name, "Error".
            Map(record => record.Error).Index(6).Name("Error", "Error message");
        }
    }

    /// <summary>
    /// Same first six columns as the install-required map, plus one error code column per product
    /// before the message.
    /// </summary>
    public class ComputerInstallationRequiredWithErrorMap : ClassMap<Node>
    {
        public ComputerInstallationRequiredWithErrorMap()
        {
            Map(record => record.FQDN).Index(0).Name("FQDN");
            Map(record => record.OperatingSystem).Index(1).Name("OS");
            Map(record => record.OperatingSystemVersion).Index(2).Name("OSType");

            Map(record => record.Backup).Index(3).Name("Install Backup").TypeConverter<BoolConverter>();
            Map(record => record.RMM).Index(4).Name("Install RMM").TypeConverter<BoolConverter>();
            Map(record => record.Connect).Index(5).Name("Install Connect").TypeConverter<BoolConverter>();

            // When writing, each code becomes 0x plus eight uppercase hex digits, e.g. 5 gives
            // "0x00000005" and 255 gives "0x000000FF"; a negative int prints as its 32-bit two's
            // complement.
            Map(record => record.BackupErrorCode).Index(6).Name("ErrorCode Backup").Convert(x => $"0x{x.Value.BackupErrorCode:X8}");
            Map(record => record.RMMErrorCode).Index(7).Name("ErrorCode RMM").Convert(x =>$"0x{x.Value.RMMErrorCode:X8}");
            Map(record => record.ConnectErrorCode).Index(8).Name("ErrorCode Connect").Convert(x => $"0x{x.Value.ConnectErrorCode:X8}");
            Map(record => record.Error).Index(9).Name("Error message");
        }
    }

    /// <summary>
    /// Headers say Installed, so here the same bools report what is present rather than what to
    /// install, with no error columns.
    /// </summary>
    public class ComputerInstalledMap : ClassMap<Node>
    {
        public ComputerInstalledMap()
        {
            Map(record => record.FQDN).Index(0).Name("FQDN");
            Map(record => record.OperatingSystem).Index(1).Name("OS");
            Map(record => record.OperatingSystemVersion).Index(2).Name("OSType");

            Map(record => record.Backup).Index(3).Name("Installed Backup").TypeConverter<BoolConverter>();
            Map(record => record.RMM).Index(4).Name("Installed RMM").TypeConverter<BoolConverter>();
            Map(record => record.Connect).Index(5).Name("Installed Connect").TypeConverter<BoolConverter>();
        }
    }

    public class SharedHelper
    {
        /// <summary>
        /// Builds the password from keys read without echo, showing one star per printable
        /// character, until Enter is pressed.
        /// </summary>
        public static string ReadPasswordFromConsole(string caption)
        {
            string pwd = string.Empty;
            Console.Write(caption);

            ConsoleKeyInfo key;
            do
            {
                key = Console.ReadKey(true);
                if (key.Key == ConsoleKey.Backspace)
                {
                    // Backspace on an empty password is ignored so the caption is not erased;
                    // otherwise "\b \b" steps back, blanks the last star and steps back again.
                    if (pwd.Length > 0)
                    {
                        // rewrite password minus the last char
                        Console.Write("\b \b");
                        pwd = pwd.Substring(0, pwd.Length - 1);
                    }
                }
                else if (!char.IsControl(key.KeyChar))
                {
                    // write a star instead of showing the password
                    Console.Write("*");
                    // Only non-control characters reach this point, so Tab, Escape and Enter
                    // itself are never appended.
                    pwd += key.KeyChar.ToString();
                }
            }
            while (key.Key != ConsoleKey.Enter);
            // Ends the masked line, because the Enter key was read without echo.
            Console.WriteLine();
            return pwd;
        }

        /// <summary>
        /// Writes the list with the TMap columns to a temp file first and only then moves it onto
        /// filePath, so a failed write does not leave a half-written file at filePath.
        /// </summary>
        public static async Task SaveComputerListAsync<TMap>(List<Node> computers, string filePath, bool overwrite, CancellationToken cancellationToken) where TMap : ClassMap
        {
            FileInfo tmpFile = null;
            try
            {
                tmpFile = new FileInfo(Path.GetTempFileName());
                // The streams are disposed before MoveTo, because the temp file cannot be moved
                // while it is open; UTF8Encoding(true) writes a byte order mark.
                using (var stream = tmpFile.OpenWrite())
                using (var streamWriter = new StreamWriter(stream, new UTF8Encoding(true), 32 * 1024, true))
                using (var csvWriter = new CsvWriter(streamWriter, CultureInfo.InvariantCulture, false))
                {
                    csvWriter.Context.RegisterClassMap<TMap>();
                    await csvWriter.WriteRecordsAsync(computers, cancellationToken);
                }
                // An existing file is deleted only when overwrite is set; otherwise MoveTo throws
                // because the target exists, and the catch below reports it.
                if (File.Exists(filePath) & overwrite)
                    File.Delete(filePath);

                tmpFile.MoveTo(filePath);
            }
            catch (Exception ex)
            {
                // Save errors are printed, not rethrown, so the caller is not told the save
                // failed. The temp file is removed.
                tmpFile?.Delete();
                Console.WriteLine($"{filePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// ToList has to run inside the using blocks, because GetRecords reads lazily and the
        /// reader is disposed on return; all rows are read synchronously and a completed task is
        /// returned.
        /// </summary>
        public static Task<List<Node>> LoadComputersAsync<TMap>(string filePath, CancellationToken cancellationToken) where TMap : ClassMap
        {
            using (var streamReader = new StreamReader(filePath))
            using (var csv = new CsvReader(streamReader, CultureInfo.InvariantCulture, false))
            {
                csv.Context.RegisterClassMap<TMap>();
                return Task.FromResult(csv.GetRecords<Node>().ToList());
            }
        }

        public static void CheckUserAndEnterPasswordIfNeeded(ICredential credential)
        {
            // An empty user name means no credential is used, so nothing is checked and no
            // password is asked for.
            if (string.IsNullOrEmpty(credential.UserName)) return;

            //make some consistency checks
            if (credential.UserName.Contains('\\'))
            {
                // A DOMAIN\USER name must contain exactly one backslash, e.g. A\B\C splits into
                // three parts and throws; names using @ are not checked here.
                if (credential.UserName.Split('\\').Length != 2) throw new Exception("Invalid user name: " + credential.UserName + ". Should be in form USER@DOMAIN or DOMAIN\\USER");
            }

            // The user is prompted only when no password was supplied, and the entered value is
            // stored back on the credential.
            if (string.IsNullOrEmpty(credential.Password))
            {
                credential.Password = ReadPasswordFromConsole($"Enter the password for {credential.UserName}:");
            }
        }

        /// <summary>
        /// Runs func directly when no user name is given; otherwise it checks the name, gets a
        /// password if needed, splits user and domain, and passes them with func to
        /// RunAsLoggedonUserAsync using the NewCredentials logon type.
        /// </summary>
        public static async Task<T> RunImpersonatedIfCredentialEntered<T>(ICredential credential, Func<Task<T>> func)
        {
            if (string.IsNullOrEmpty(credential.UserName)) return await func.Invoke();
            CheckUserAndEnterPasswordIfNeeded(credential);

            var user = credential.UserName;
            string? domain = null;
            // DOMAIN\USER and USER@DOMAIN both give user USER and domain DOMAIN, while a name with
            // two @ signs is kept whole.
            if (user.Contains('\\'))
            {
                var parts = user.Split('\\');
                if (parts.Length == 2)
                {
                    user = parts[1];
                    domain = parts[0];
                }
            }
            else
            {
                var parts = user.Split('@');
                if (parts.Length == 2)
                {
                    user = parts[0];
                    domain = parts[1];
                }
            }
            // A plain name, or one like \USER whose domain part is empty, gets "." as its domain.
            if (string.IsNullOrEmpty(domain)) domain = ".";

            return await RMM.Plugins.Shared.Deploy.WindowsIdentityHelper.RunAsLoggedonUserAsync<T>(user, credential.Password, domain, func, WindowsLogonHelper.LogonType.NewCredentials);
        }
    }
}
