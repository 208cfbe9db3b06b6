/*
 * Shows the result of a deployment run in a window with two read-only grids, filled from
 * success.csv and failure.csv in the folder of the running assembly. The constructor only
 * subscribes to Loaded, so the files are read when the window loads, not when it is constructed.
 * Each file is parsed on its own with CsvHelper into a private row class whose Name attributes
 * match CSV headers to properties. An error on one file shows a message box titled with that
 * file's path and leaves the other grid unaffected.
 */
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace deployUI
{
    /// <summary>
    /// Interaction logic for DeployResult.xaml
    /// </summary>
    public partial class DeployResult : Window
    {
        public DeployResult()
        {
            InitializeComponent();

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.Loaded += DeployResult_Loaded;
        }

        private void DeployResult_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateResults();
        }

        private void UpdateResults()
        {
            string dirName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string filePathSuccess = Path.Join(dirName, "success.csv");
            string filePathFailure = Path.Join(dirName, "failure.csv");

            // Clearing both sources first means a grid whose file then fails to load stays empty.
            DataSuccess.ItemsSource = null;
            DataSuccess.IsReadOnly = true;
            DataFailure.ItemsSource = null;
            DataFailure.IsReadOnly = true;

            //
            // success
            //
            try
            {
                using (var reader = new StreamReader(filePathSuccess))
                using (var csv = new CsvReader(reader, System.Globalization.CultureInfo.InvariantCulture, false))
                {
                    List<SuccessInfo> recordsSuccess = csv.GetRecords<SuccessInfo>().ToList();

                    List<SuccessInfo> recordsInstalled = new List<SuccessInfo>();
                    // Rows with all three Installed flags false are dropped, so a host where
                    // nothing was installed does not appear in the success grid.
                    foreach (var s in recordsSuccess)
                    {
                        if (s.InstalledBackup || s.InstalledRMM || s.InstalledConnect)
                        {
                            recordsInstalled.Add(s);
                        }
                    }

                    DataSuccess.ItemsSource = recordsInstalled;

                    // The count is checked before indexing so a grid with fewer columns is left
                    // unchanged. SuccessInfo has six properties, matching this threshold.
                    if (DataSuccess.Columns.Count >= 6)
                    {
                        DataSuccess.Columns[0].Width = 200;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, filePathSuccess);
            }

            //
            // failure
            //
            try
            {
                using (var reader = new StreamReader(filePathFailure))
                using (var csv = new CsvReader(reader, System.Globalization.CultureInfo.InvariantCulture, false))
                {
                    // FailedInfo rows are shown unfiltered, unlike the success rows.
                    DataFailure.ItemsSource = csv.GetRecords<FailedInfo>().ToList();

                    // Nine is the minimum count needed before the first column is widened and the
                    // fourth through sixth are hidden. FailedInfo has ten properties.
                    if (DataFailure.Columns.Count >= 9)
                    {
                        DataFailure.Columns[0].Width = 200;
                        DataFailure.Columns[3].Visibility = Visibility.Hidden;
                        DataFailure.Columns[4].Visibility = Visibility.Hidden;
                        DataFailure.Columns[5].Visibility = Visibility.Hidden;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, filePathFailure);
            }
        }

        /// <summary>
        /// Closes the window without other work.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Row shape for failure.csv. Every field is a string, so values appear as written in the
        /// file and need no conversion.
        /// </summary>
        private class FailedInfo
        {

            public string FQDN { get; set; } = string.Empty;
            public string OS { get; set; } = string.Empty;
            public string OSType { get; set; } = string.Empty;

            [Name("Install Backup")]
            public string InstallBackup { get; set; } = string.Empty;

            [Name("Install RMM")]
            public string InstallRMM { get; set; } = string.Empty;

            [Name("Install Connect")]
            public string InstallConnect { get; set; } = string.Empty;

            [Name("ErrorCode Backup")]
            public string ErrorCodeBackup { get; set; } = string.Empty;

            [Name("ErrorCode RMM")] 
            public string ErrorCodeRMM { get; set; } = string.Empty;

            [Name("ErrorCode Connect")]
            public string ErrorCodeConnect { get; set; } = string.Empty;

            [Name("Error message")]
            public string ErrorMessage { get; set; } = string.Empty;

        }

        /// <summary>
        /// Row shape for success.csv. The Installed fields are parsed as bool, so a value CsvHelper
        /// cannot convert throws. UpdateResults catches the exception and reports it, leaving the
        /// success grid empty.
        /// </summary>
        private class SuccessInfo
        {
            public string FQDN { get; set; } = string.Empty;
            public string OS { get; set; } = string.Empty;
            public string OSType { get; set; } = string.Empty;

            [Name("Installed Backup")]
            public bool InstalledBackup { get; set; }

            [Name("Installed RMM")]
            public bool InstalledRMM { get; set; }

            [Name("Installed Connect")]
            public bool InstalledConnect { get; set; }
        }
    }
}
