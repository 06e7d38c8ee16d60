/*
 * Lets the user pick a license file, reads the license text and its key from a .zip, .lic or
 * .lic.key file, and passes both to the main window to store in the registry. The finish handler
 * picks one of three readers by file extension. Each reader reports problems through the main
 * window's message box and returns false, which keeps the dialog open. On success the main window
 * is re-enabled and the dialog closes. Closing runs a handler that ends the whole process unless
 * the registry already lists a product whose name matches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using MeltaVex.Helpers;
using MeltaVex.Properties;

namespace MeltaVex
{
    /// <summary>
    /// Interaction logic for EvalFormWindow.xaml
    /// </summary>
    public partial class EvalForm : Window
    {
        /// <summary>
        /// Owning main window, which handles message display, registry storage and the service
        /// connection for every reader and handler here.
        /// </summary>
        private MainWindow Main { get; set; }

        public EvalForm(MainWindow main)
        {
            InitializeComponent();
            Main = main;
        }

        #region Events

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            using (var oDialog = new System.Windows.Forms.OpenFileDialog())
            {
                // Starts browsing in a Downloads subfolder of the Personal (Documents) special
                // folder.
                oDialog.InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Downloads");
                oDialog.Filter = "License Files|*.zip;*.lic;*.lic.key";
                if (oDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Only the chosen path is kept here; nothing is read until Finish is pressed.
                    LicenseTextBox.Text = oDialog.FileName;
                }
            }
        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(LicenseTextBox.Text))
            {
                Main.ShowMessage(Properties.Resources.InvalidLicensePrompt, Properties.Resources.LicenseErrorText, "OK", "Cancel");
                return;
            }

            string fileFullPath = LicenseTextBox.Text;
            // Path.GetExtension returns only the last extension, so "name.lic.key" goes to the
            // ".key" case and "name.lic" goes to the ".lic" case.
            string extension = Path.GetExtension(LicenseTextBox.Text).ToLower();
            switch (extension)
            {
                case ".zip":
                {
                    if (!ExtractZip(fileFullPath))
                    {
                        return;
                    }
                    break;
                }
                case ".lic":
                {
                    if (!ExtractLicense(fileFullPath))
                    {
                        return;
                    }
                    break;
                }
                case ".key":
                {
                    if (!ExtractKey(fileFullPath))
                    {
                        return;
                    }
                    break;
                }
                default:
                {
                    Main.ShowMessage(Properties.Resources.InvalidLicensePrompt, Properties.Resources.LicenseErrorText, "OK", "Cancel");
                    return;
                }
            }

            // Reached only after a reader returned true; the service update is skipped when the
            // main window has no service helper.
            Main.ServiceHelper?.SendUpdate("", EventType.LicenseAdded);
            DialogResult = true;
            Main.IsEnabled = true;
            Close();
        }

        /// <summary>
        /// Derives the companion license path by cutting everything from the last ".key", so
        /// "C:\d\a.lic.key" becomes "C:\d\a.lic". Both texts are read only when that license file
        /// exists; otherwise the license-missing message is shown.
        /// </summary>
        private bool ExtractKey(string keyPath)
        {
            string licensePath = keyPath.Remove(keyPath.LastIndexOf(".key"));
            if (File.Exists(licensePath))
            {
                string licenseText = File.ReadAllText(licensePath);
                string keyText = File.ReadAllText(keyPath);
    
                return Main.StoreToRegistry(licenseText, keyText, LicenseExtractedFrom.Zip);
            }
            else
            {
                Main.ShowMessage(Properties.Resources.LicenseMissingMessage, Properties.Resources.LicenseErrorText, "OK", "Cancel");
                return false;
            }
        }

        /// <summary>
        /// Mirrors ExtractKey by appending ".key" to the license path, so "a.lic" looks for
        /// "a.lic.key". The key-missing message is shown when that file is absent.
        /// </summary>
        private bool ExtractLicense(string licenseFile)
        {
            string keyPath = licenseFile + ".key";
            if (File.Exists(keyPath))
            {
                string licenseText = File.ReadAllText(licenseFile);
                string keyText = File.ReadAllText(keyPath);

                return Main.StoreToRegistry(licenseText, keyText, LicenseExtractedFrom.Zip);
            }
            else
            {
                Main.ShowMessage(Properties.Resources.KeyMissingMessage, Properties.Resources.LicenseErrorText, "OK", "Cancel");
                return false;
            }
        }

        /// <summary>
        /// Reads both texts from the archive's entries in one pass and stores them together. Any
        /// failure other than a WebException ends in the generic extraction-error message and a
        /// false result.
        /// </summary>
        private bool ExtractZip(string zipFileFullPath)
        {
            try
            {
                if (string.IsNullOrEmpty(zipFileFullPath) || !File.Exists(zipFileFullPath))
                {
                    Main.Close();
                }

                string keyText = "";
                string licenseText = "";
                var zipFile = new ZipFile(zipFileFullPath);
                foreach (ZipEntry zipEntry in zipFile)
                {
                    // Name matching ignores case. An entry ending in ".lic.key" does not also end
                    // in ".lic", so one entry never sets both texts. When several entries match,
                    // the last one read wins.
                    if (zipEntry.Name.ToLower().EndsWith(".lic.key"))
                    {
                        using (var sr = new StreamReader(zipFile.GetInputStream(zipEntry)))
                        {
                            keyText = sr.ReadToEnd();
                        }
                    }
                    if (zipEntry.Name.ToLower().EndsWith(".lic"))
                    {
                        using (var sr = new StreamReader(zipFile.GetInputStream(zipEntry)))
                        {
                            licenseText = sr.ReadToEnd();
                        }
                    }
                }

                // An archive that lacks either file, or holds an empty one, is turned into an
                // exception so it falls into the generic catch below.
                if (string.IsNullOrEmpty(keyText) || string.IsNullOrEmpty(licenseText))
                {
                    throw new NullReferenceException();
                }

                return Main.StoreToRegistry(licenseText, keyText, LicenseExtractedFrom.Zip);
            }
            catch(System.Net.WebException e)
            {
                Main.ShowMessage(e.Message, "License Service Error", "OK", "Cancel");
                return false;
            }
            catch (Exception)
            {
                Main.ShowMessage(Properties.Resources.ExtractionError, Properties.Resources.LicenseErrorText, "OK", "Cancel");
                return false;
            }
        }
       
        /// <summary>
        /// Runs on every close, including after a successful Finish. It opens the product list
        /// under the local-machine registry key and checks each subkey's ProductName for the
        /// expected product name. If none matches, the process exits with code 0, so closing the
        /// dialog without a registered product ends the application.
        /// </summary>
        private void EvalFormWindow_Closing(object sender, CancelEventArgs e)
        {
            bool showEvalWindow = false;

            string root = StringHelper.LEADTOOLSRegistryKey;
            RegistryKey key = Registry.LocalMachine.OpenSubKey(root);
            if (key != null)
            {
                // Subkeys are opened lazily as the loop enumerates them; a subkey without a string
                // ProductName value is passed over.
                var subKeyValues = key.GetSubKeyNames().Select(keyName => key.OpenSubKey(keyName));
                foreach (var product in subKeyValues)
                {
                    string productName = product.GetValue("ProductName") as string;
                    if (productName != null && productName.Contains(StringHelper.ProductName))
                    {
                        showEvalWindow = true;
                    }
                }
                key.Close();
            }

            if (!showEvalWindow)
            {
                Environment.Exit(0);
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Hands the link's URI to Process.Start so the shell opens it.
            Process.Start(e.Uri.ToString());
        }
        #region Window Events
        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Pressing the left button within the top 35 units of the window lets the user drag it, so
        /// that strip acts as a title bar.
        /// </summary>
        private void EvalFormWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (e.GetPosition(this).Y <= 35)
                {
                    DragMove();
                }
            }
        }
        #endregion
        #endregion
    }
}
