/*
 * Declares fixed byte layouts for the parts of a name query answer (header, name entries and
 * footer) and a plain value type holding the result of probing one host. The NB structs use
 * sequential layout with Pack = 1, so fields sit back to back with no padding between them,
 * matching a packed byte buffer.
 */
using System;
using System.Dynamic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using CsvHelper;
using CsvHelper.Configuration;
using CommandLine;
using System.ServiceProcess;
using RMM.Plugins.Shared.Deploy;
using CsvHelper.TypeConversion;
using static CsvHelper.Configuration.ClassMap;
using System.DirectoryServices.ActiveDirectory;
using System.Data.Common;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

using System.Diagnostics.CodeAnalysis;

using static System.Console;


namespace NetworkDeploy
{
    /// <summary>
    /// Holds one parsed answer: its header, the list of name entries and the footer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct NBHostInfo
    {
        public NBNameResponseHeader header;
        public NBName[] names;
        public NBNameResponseFooter footer;
        public Int32 is_broken;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct NBName
    {
        /// <summary>
        /// With no CharSet given, char fields marshal as single ANSI bytes, so this array takes 16
        /// bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public char[] ascii_name;
        public UInt16 rr_flags;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct NBNameResponseHeader
    {
        public UInt16 transaction_id;
        public UInt16 flags;
        public UInt16 question_count;
        public UInt16 answer_count;
        public UInt16 name_service_count;
        public UInt16 additional_record_count;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 34)]
        public char[] question_name;

        public UInt16 question_type;
        public UInt16 question_class;

        //resource record
        public UInt32 ttl;
        public UInt16 rdata_length;

        public byte number_of_names;
    }

    /// <summary>
    /// The statistics that follow the names in a node status answer (RFC 1002, 4.2.18); only their
    /// first field, the adapter's unit ID, is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct NBNameResponseFooter
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] unit_id;
    }

    /// <summary>
    /// Outcome of checking one host: whether it was offline, an access error text, and one found
    /// flag for each of three services.
    /// </summary>
    public struct NetworkServiceResult
    {
        public bool offline;
        public string accessError;
        public bool existsRMM;
        public bool existsConnect;
        public bool existsBackupRM;
    }
}
