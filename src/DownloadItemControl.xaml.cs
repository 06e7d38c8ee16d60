/*
 * A WPF user control that represents one downloadable package and moves it through download,
 * install, update, repair and uninstall, with DownloadItemState as the one phase value that change
 * notifications, tab placement and the StateChanged event follow. SetInitialState works out the
 * starting phase from the Windows registry and from the saved file in StringHelper.SaveLocation.
 * CreateRegistryKey writes the Build Info values that CheckForUpdate and ExistsInRegistry later
 * read back. Button handlers start work on thread-pool tasks: DownloadTask fetches the file and
 * may chain into an install, InstallTask checks the archive, extracts it or runs the executable
 * and records the result, and UninstallTask undoes that work. Long steps report through Progress,
 * InstallSize and InstallStatus, and dialogs go through MainWindow or the application Dispatcher.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using MeltaVex.Helpers;
using System.Windows.Input;
using System.Windows.Threading;
using Ionic.Zip;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using Ionic.Zlib;
using System.Runtime.InteropServices;
using MeltaVex.Windows;

namespace MeltaVex
{
    /// <summary>
    /// Interaction logic for DownloadItemControl.xaml
    /// </summary>
    public partial class DownloadItemControl : UserControl, INotifyPropertyChanged
    {
        #region Variables
        /// <summary>
        /// Set on the first Loaded event; the handler returns early once it is true, so buttons are
        /// wired and InitializeComponent runs only once per control.
        /// </summary>
        bool isLoaded;
        /// <summary>
        /// Re-entry guard for InstallTask: a second call while an install is running returns at
        /// once, and InstallTask's outer finally clears the flag even when the install fails.
        /// </summary>
        bool isInstalling;
        #endregion

        #region Properties
        /// <summary>
        /// Owning window, used without null checks for dialogs, notifications, command-line
        /// arguments, the service helper and the item list, so it has to be assigned before any
        /// operation runs.
        /// </summary>
        public MainWindow Main { get; set; }
        /// <summary>
        /// Build timestamp of the offered package; GetVersionFromDate turns it into a version
        /// string, and CheckForUpdate compares it with the timestamp stored at install time.
        /// </summary>
        public DateTime DateModified { get; set; }
        public string IconName { get; set; }
        public bool RequiresMain { get; set; }
        /// <summary>
        /// Install directory, filled by ExistsInRegistry from the registry RootDir value and used
        /// by OpenDirectory, the shortcut folder step after install and every uninstall step.
        /// </summary>
        public string RootDir { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Download size in bytes, held as text; TotalSize parses it with long.Parse, so it must
        /// hold a plain integer or TotalSize throws.
        /// </summary>
        public string FileSize { get; set; }
        public int Section { get; set; }
        public string ItemName { get; set; }
        public string Description { get; set; }
        public string Abbreviation { get; set; }
        /// <summary>
        /// Names the product's subkey under the common registry key and is matched with Contains
        /// against ProductName values in ExistsInRegistry and DisplayName values in UninstallTask;
        /// the values Apple and Linux select the copy-only install path.
        /// </summary>
        public string RegistryDisplayName { get; set; }

        /// <summary>
        /// Lower-cases the name first, so a .ZIP or .TAR.GZ name counts as well; archives go
        /// through extraction, and everything else is run as an executable installer.
        /// </summary>
        public bool IsZip => Abbreviation.ToLower().EndsWith(".zip") || Abbreviation.ToLower().EndsWith(".tar.gz");
        public bool IsMain => StringHelper.MainEvaluationAbbreviation.Contains(Abbreviation);
        /// <summary>
        /// A prefix match, so any Abbreviation that starts with the VP client abbreviation counts,
        /// whatever follows it.
        /// </summary>
        public bool IsVP => Abbreviation.StartsWith(StringHelper.VPClientAbbreviation);
        public bool IsApple => RegistryDisplayName == "Apple";
        public bool IsLinux => RegistryDisplayName == "Linux";
        /// <summary>
        /// Returns the add-on hint only for a downloaded item that needs the main package while
        /// that package is not installed; every other combination yields null.
        /// </summary>
        public string TooltipText
        {
            get
            {
                if (DownloadItemState == DownloadItemState.Downloaded && RequiresMain && !IsMainInstalled)
                {
                    return Properties.Resources.AddonText;
                }
                return null;
            }
        }

        bool isMainInstalled { get; set; }

        /// <summary>
        /// TooltipText reads this flag, so the setter announces both properties; assigning the
        /// current value raises nothing.
        /// </summary>
        public bool IsMainInstalled
        {
            get
            {
                return isMainInstalled;
            }
            set
            {
                if (isMainInstalled != value)
                {
                    isMainInstalled = value;
                    NotifyPropertyChanged(nameof(IsMainInstalled));
                    NotifyPropertyChanged(nameof(TooltipText));
                }
            }
        }

        bool isChecked { get; set; }
        public bool IsChecked
        {
            get
            {
                //this keeps items from always showing a checkbox
                return isChecked && DownloadItemState == DownloadItemState.Available;
            }
            set
            {
                if (isChecked != value)
                {
                    // The eval prompt is consulted only when the stored flag is set, the item is
                    // Available and it is a main item; if Main.ShowEvalWarning returns false, the
                    // return skips the assignment, so no notification or StateChanged is raised.
                    if (isChecked && DownloadItemState == DownloadItemState.Available)
                    {
                        //ignore the eval show warning if it's not main
                        if (IsMain)
                        {
                            //show evalation warning
                            if (!Main.ShowEvalWarning())
                            {
                                //don't do anything
                                return;
                            }
                        }
                    }
                    isChecked = value;
                    NotifyPropertyChanged(nameof(IsChecked));
                    // Selection changes go out through the same StateChanged event used for phase
                    // changes, with null event arguments.
                    if (StateChanged != null) StateChanged(this, null);
                }
            }
        }

        /// <summary>
        /// Items not yet installed, Available or Downloaded, report AvailableTab; every other
        /// state, including all in-progress install and uninstall states, reports DownloadedTab.
        /// </summary>
        public string TabName
        {
            get
            {
                if (DownloadItemState == DownloadItemState.Downloaded || DownloadItemState == DownloadItemState.Available)
                {
                    return Properties.Resources.AvailableTab;
                }
                return Properties.Resources.DownloadedTab;
            }
        }


        bool updateAvailable { get; set; }

        public bool UpdateAvailable
        {
            get
            {
                return updateAvailable;
            }
            set
            {
                if (updateAvailable != value)
                {
                    updateAvailable = value;
                    // RepairAvailable is computed from this flag, so its change is announced too.
                    NotifyPropertyChanged(nameof(UpdateAvailable));
                    NotifyPropertyChanged(nameof(RepairAvailable));
                }
            }
        }

        string installStatus { get; set; }

        public string InstallStatus
        {
            get
            {
                return installStatus;
            }
            set
            {
                if (installStatus != value)
                {
                    installStatus = value;
                    NotifyPropertyChanged(nameof(InstallStatus));
                }
            }
        }

        /// <summary>
        /// Offered only for an installed item with no pending update, so update and repair never
        /// apply at the same time; both UpdateAvailable and DownloadItemState announce it when they
        /// change.
        /// </summary>
        public bool RepairAvailable => !UpdateAvailable && DownloadItemState == DownloadItemState.Installed;

        string version { get; set; }

        /// <summary>
        /// Filled from the registry Setup Version value or, failing that, from GetVersionFromDate;
        /// CreateRegistryKey writes the current value back as Setup Version.
        /// </summary>
        public string Version
        {
            get
            {
                return version;
            }
            set
            {
                if (version != value)
                {
                    version = value;
                    NotifyPropertyChanged(nameof(Version));
                }
            }
        }

        public bool IsAvailable { get; set; }

        int installSize { get; set; }
        /// <summary>
        /// Unit count for progress: the archive's byte length during installs and the number of
        /// files during uninstall deletion. The setter announces TotalSize, which is derived from
        /// it, not InstallSize itself.
        /// </summary>
        public int InstallSize
        {
            get
            {
                return installSize;
            }
            set
            {
                if (installSize != value)
                {
                    installSize = value;
                    NotifyPropertyChanged(nameof(TotalSize));
                }
            }
        }

        /// <summary>
        /// Denominator for progress and the size checked against free disk space and the saved
        /// file. Example: with FileSize "5000" and InstallSize 4800, an Installing item reports
        /// 4800, while the same item when Downloading or Installed reports 5000; with InstallSize 0
        /// it falls back to FileSize in every state.
        /// </summary>
        public long TotalSize
        {
            get
            {
                if (InstallSize > 0)
                {
                    if (DownloadItemState == DownloadItemState.Uninstalling ||
                        DownloadItemState == DownloadItemState.Installing ||
                        DownloadItemState == DownloadItemState.UpdateInstalling ||
                        DownloadItemState == DownloadItemState.RepairInstalling)
                    {
                        return InstallSize;
                    }
                }
                return long.Parse(FileSize);
            }
        }

        public string ProductName { get; set; }

        long progress { get; set; }
        /// <summary>
        /// Counter measured against TotalSize; DownloadTask, InstallTask and UninstallTask all set
        /// it back to 0 when they finish, and the uninstall deletion pass adds one per file.
        /// </summary>
        public long Progress
        {
            get
            {
                return progress;
            }
            set
            {
                if (value != progress)
                {
                    progress = value;
                    NotifyPropertyChanged(nameof(Progress));
                }
            }
        }

        bool isPaused { get; set; }
        /// <summary>
        /// The Pause and Resume buttons only flip this flag, and DownloadTask clears it at the
        /// start of each download; this class itself never reads it.
        /// </summary>
        public bool IsPaused
        {
            get
            {
                return isPaused;
            }
            set
            {
                if (value != isPaused)
                {
                    isPaused = value;
                    NotifyPropertyChanged(nameof(IsPaused));
                }
            }
        }

        /// <summary>
        /// Created in the Loaded handler, so Cancel and DownloadTask expect the control to have
        /// been loaded. Once cancelled it stays cancelled until DownloadTask swaps in a fresh
        /// source.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; set; }
        #endregion

        #region Events
        /// <summary>
        /// Raised with null arguments whenever DownloadItemState changes and whenever IsChecked
        /// changes.
        /// </summary>
        public event EventHandler StateChanged;
        #endregion

        #region DownloadItemState
        DownloadItemState CurrentState { get; set; }

        /// <summary>
        /// The item's phase. A change also announces TooltipText and RepairAvailable, since both
        /// are computed from it, then raises StateChanged; assigning the current value does
        /// nothing.
        /// </summary>
        public DownloadItemState DownloadItemState
        {
            get
            {
                return CurrentState;
            }
            set
            {
                if (value != CurrentState)
                {
                    CurrentState = value;
                    NotifyPropertyChanged(nameof(DownloadItemState));
                    NotifyPropertyChanged(nameof(TooltipText));
                    NotifyPropertyChanged(nameof(RepairAvailable));
                    this.StateChanged(this, null);
                }
            }
        }
        #endregion

        /// <summary>
        /// Builds a new BitmapImage from a relative resource path on every read, so each refresh of
        /// the binding gets its own image.
        /// </summary>
        public ImageSource IconImage => new BitmapImage(new Uri(string.Format(@"..\Resources\ImagesIcons\{0}", IconName), UriKind.Relative));

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Constructor
        /// <summary>
        /// Sets the default phase and makes the control its own DataContext, so its XAML binds
        /// directly to these properties. Button wiring and the rest of setup wait for the Loaded
        /// event.
        /// </summary>
        public DownloadItemControl()
        {
            this.DownloadItemState = DownloadItemState.Available;
            this.DataContext = this;            
            this.Loaded += DownloadItemControl_Loaded;

        }

        #endregion

        void DownloadItemControl_Loaded(object sender, RoutedEventArgs rea)
        {
            // Sets the resource culture so every resource string read afterwards, including those
            // in SetInitialState and CheckForUpdate, comes in the chosen language.
            Properties.Resources.Culture = MainWindow.AppLanguage.CultureInfo;
            if (isLoaded) return;
            isLoaded = true;

            // InitializeComponent runs here instead of in the constructor; the named buttons wired
            // below exist only after it.
            InitializeComponent();

            this.CancellationTokenSource = new CancellationTokenSource();

            // Runs after InitializeComponent and after the token source exists, so the registry
            // checks and any update notification happen with the control's elements in place.
            SetInitialState();

            // TooltipText is computed on read, so it is announced again once the phase has been
            // recomputed, refreshing anything already bound to it.
            NotifyPropertyChanged(nameof(TooltipText));

            //change download item states
            this.InstallButton.Click += (object s, RoutedEventArgs e) =>
            {
                Install();
            };

            this.OpenFileLocationButton.Click += (object s, RoutedEventArgs e) =>
            {
                OpenDirectory();
            };

            this.UninstallButton.Click += (object s, RoutedEventArgs e) =>
            {
                Uninstall();
            };

            this.PauseButton.Click += (object s, RoutedEventArgs e) =>
            {
                this.IsPaused = true;
            };

            this.ResumeButton.Click += (object s, RoutedEventArgs e) =>
            {
                this.IsPaused = false;
            };

            this.CancelButton.Click += (object s, RoutedEventArgs e) =>
            {
                Cancel();
            };

            this.UpdateButton.Click += (object s, RoutedEventArgs e) =>
            {
                Update();
            };

            this.RepairButton.Click += (object s, RoutedEventArgs e) =>
            {
                Repair();
            };

            // Removing the handler means later Loaded events, which WPF raises each time the
            // control re-enters the visual tree, skip this setup entirely.
            this.Loaded -= DownloadItemControl_Loaded;
        }

        #region SetInitialState
        /// <summary>
        /// Recomputes the item from the machine: first the installed version from Build Info, then
        /// the phase, where a registry entry beats a finished download file and both beat
        /// Available, then a date-based version if none was recorded, and last the update check,
        /// which can still overwrite Version. The update, repair and uninstall flows call it again
        /// afterwards to resync.
        /// </summary>
        public void SetInitialState()
        {
            //Get subkeys
            string subKeyName = StringHelper.LEADTOOLSRegistryKeyCurrentVersion + @"\" + RegistryDisplayName + @"\Build Info";
            using (RegistryKey buildInfoKey = Registry.LocalMachine.OpenSubKey(subKeyName))
            {
                // The value is read only when present, so a missing Build Info key or value leaves
                // Version as it was.
                if (buildInfoKey != null && buildInfoKey.GetValueNames().Contains("Setup Version"))
                {
                    string value = buildInfoKey.GetValue("Setup Version") as string;
                    this.Version = value;
                }
            }

            // ExistsInRegistry has side effects: it fills RootDir and ProductName, and deletes the
            // product's registry tree when the recorded install directory is missing or empty.
            if (ExistsInRegistry())
            {
                DownloadItemState = DownloadItemState.Installed;
            }
            else if (CheckIfDownloaded())
            {
                DownloadItemState = DownloadItemState.Downloaded;
            }
            else
            {
                DownloadItemState = DownloadItemState.Available;
            }

            if (string.IsNullOrEmpty(Version))
            {
                Version = GetVersionFromDate();
            }

            // Check if update available
            CheckForUpdate();
        }

        /// <summary>
        /// Builds CurrentVersion.months.hours from DateModified relative to a fixed base date.
        /// Example: a DateModified exactly ten days after the base date, at the same time of day,
        /// gives months 0 and hours 240, so the result is CurrentVersion.0.240. A DateModified
        /// before the base date gives negative parts.
        /// </summary>
        public string GetVersionFromDate()
        {
            var baseDate = new DateTime(2021,01,01);
            var thisDate = DateModified;
            // Counts calendar month boundaries only and ignores the day, so the last day of one
            // month and the first day of the next differ by one month.
            int months = (thisDate.Year - baseDate.Year) * 12 + (thisDate.Month - baseDate.Month);
            // Whole hours since the base date, truncated toward zero by the int cast.
            int hours = (int)(thisDate - baseDate).TotalHours; 

            return $"{StringHelper.CurrentVersion}.{months}.{hours}";
        }
        #endregion

        #region Cancel
        /// <summary>
        /// Only signals the shared token source. DownloadTask reacts when the cancellation surfaces
        /// as an exception, deleting the partial file and returning the item to Available; a source
        /// already cancelled is not cancelled again.
        /// </summary>
        public void Cancel()
        {
            if (!CancellationTokenSource.IsCancellationRequested)
            {
                CancellationTokenSource.Cancel();
            }
        }

        #endregion

        #region CheckForUpdate

        /// <summary>
        /// Decides UpdateAvailable by comparing the offered build with what the machine records.
        /// When a Setup Modified Date value exists, any difference from DateModified means an
        /// update; otherwise the date-derived version string is compared with Setup Version. A
        /// missing Build Info key means nothing is installed, so no update is reported.
        /// </summary>
        public void CheckForUpdate()
        {
            string installedVersion;
            string subKeyName = StringHelper.LEADTOOLSRegistryKeyCurrentVersion + @"\" + RegistryDisplayName + @"\Build Info";
            // Opened writable because a matching date rewrites Setup Version and an unreadable
            // date value is deleted.
            RegistryKey buildInfoKey = Registry.LocalMachine.OpenSubKey(subKeyName, true);

            if (buildInfoKey != null)
            {
                installedVersion = buildInfoKey.GetValue("Setup Version") as string;

                // Compare the dates
                string dateModifiedRegistryKey = "Setup Modified Date";
                if (buildInfoKey.GetValueNames().Contains(dateModifiedRegistryKey))
                {
                    // Any failure reading or converting the date, such as a value that is not
                    // stored as a 64-bit number, lands in the catch, which deletes the value; the
                    // next check then falls back to the version-string comparison.
                    try
                    {
                        // CreateRegistryKey stores the date with ToBinary as a QWord, so
                        // FromBinary restores the same DateTime and the comparison is exact.
                        DateTime installModifiedDate = DateTime.FromBinary((long)buildInfoKey.GetValue(dateModifiedRegistryKey));
                        this.UpdateAvailable = installModifiedDate != this.DateModified;
                        if (!this.UpdateAvailable)
                        {
                            // Make sure version isn't obsolete
                            this.Version = GetVersionFromDate();
                            // When the build matches, Setup Version is rewritten in the current
                            // date-based format, so a version recorded in any other form is
                            // replaced.
                            buildInfoKey.SetValue("Setup Version", this.Version);
                        }
                    }
                    catch
                    {
                        // Delete the old one because it's wonky. 
                        buildInfoKey.DeleteValue(dateModifiedRegistryKey);
                    }
                }
                else
                {
                    string ver = GetVersionFromDate();

                    // Without a stored date an exact string match is required; a missing Setup
                    // Version reads as null, which never equals the computed string, so an update
                    // is reported.
                    this.UpdateAvailable = !ver.Equals(installedVersion);
                }

                // Main.UpdatesAvailable is shared by all items, so only the first item to find an
                // update shows the notification.
                if (this.UpdateAvailable && !Main.UpdatesAvailable)
                {
                    Main.UpdatesAvailable = true;
                    Main.ShowNotification(Properties.Resources.UpdatesAvailableText, 5000);
                }
                buildInfoKey.Close();
            }
            else
            {
                UpdateAvailable = false;
            }
        }

        #endregion

        #region CheckIfDownloaded
        /// <summary>
        /// Counts the file as downloaded only when it exists in the save folder and its length
        /// equals TotalSize; a partial or oversized file reads as not downloaded.
        /// </summary>
        public bool CheckIfDownloaded()
        {
            string fullFile = Path.Combine(StringHelper.SaveLocation, Abbreviation);

            if (File.Exists(fullFile))
            {
                FileInfo fileInfo = new FileInfo(fullFile);
                // TotalSize depends on the phase: in install states with a nonzero InstallSize the
                // comparison is against InstallSize, which InstallTask sets to this same file's
                // length.
                if (TotalSize == fileInfo.Length)
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region CreateRegistryKey
        /// <summary>
        /// Records an install: makes sure both vendor keys exist, creates the product subkey with
        /// ProductName and RootDir, and writes Build Info with the current Version and
        /// DateModified. ExistsInRegistry and CheckForUpdate read exactly these values, so after
        /// this call the item counts as installed with no pending update for the same build.
        /// </summary>
        public void CreateRegistryKey(string rootDir)
        {
            RegistryKey commonKey = Registry.LocalMachine.OpenSubKey(StringHelper.LEADTOOLSRegistryKeyCurrentVersion, true);
            RegistryKey otherKey = Registry.LocalMachine.OpenSubKey(StringHelper.LEADTOOLSOtherRegistryKeyCurrentVersion, true);

            if (otherKey == null)
            {
                otherKey = Registry.LocalMachine.CreateSubKey(StringHelper.LEADTOOLSOtherRegistryKeyCurrentVersion);
            }
            if (commonKey == null)
            {
                commonKey = Registry.LocalMachine.CreateSubKey(StringHelper.LEADTOOLSRegistryKeyCurrentVersion);
            }
            // CreateSubKey opens the subkey when it already exists, so installing over an existing
            // entry just overwrites its values.
            commonKey.CreateSubKey(RegistryDisplayName).Close();

            RegistryKey mainRegistryKey = Registry.LocalMachine.OpenSubKey(
                StringHelper.LEADTOOLSRegistryKeyCurrentVersion + @"\" +
                RegistryDisplayName, true);

            mainRegistryKey.SetValue("ProductName", RegistryDisplayName);
            mainRegistryKey.SetValue("RootDir", rootDir);
            mainRegistryKey.CreateSubKey("Build Info").Close();

            RegistryKey buildInfoKey = mainRegistryKey.OpenSubKey("Build Info", true);

            buildInfoKey.SetValue("Setup Version", this.Version);
            // Written as a QWord from ToBinary so CheckForUpdate can cast it back to long and
            // restore the DateTime.
            buildInfoKey.SetValue("Setup Modified Date", DateModified.ToBinary(), RegistryValueKind.QWord);

            //Close all the registry keys
            mainRegistryKey.Close();
            buildInfoKey.Close();
            commonKey.Close();
            otherKey.Close();
        }

        #endregion

        #region ExistsInRegistry

        /// <summary>
        /// Scans every product subkey for a ProductName containing RegistryDisplayName and treats
        /// the first hit as this item. A recorded directory that is missing or has no files marks
        /// the entry as stale: its tree is deleted and the method returns false. On an accepted hit
        /// it also sets RootDir and ProductName.
        /// </summary>
        public bool ExistsInRegistry()
        {
            RegistryKey commonKey = Registry.LocalMachine.OpenSubKey(StringHelper.LEADTOOLSRegistryKeyCurrentVersion, true);

            if (commonKey != null)
            {
                // Select is lazy, so each subkey is opened writable only when the loop reaches it.
                var subKeys = commonKey.GetSubKeyNames().Select(keyName => commonKey.OpenSubKey(keyName, true));
                string productName;
                foreach (RegistryKey subKey in subKeys)
                {
                    productName = subKey.GetValue("ProductName") as string;
                    if (productName == null) continue;
                    // Contains, not equality, so a product name that merely includes this display
                    // name also matches.
                    if (productName.Contains(RegistryDisplayName))
                    {
                        string installDir = subKey.GetValue("RootDir") as string;
                        // No RootDir value, or the literal N\A, skips the directory check and the
                        // entry is accepted as installed.
                        if (installDir != null && installDir != @"N\A")
                        {
                            //Verifiy installed directory exists
                            if (Directory.Exists(installDir))
                            {
                                // Lists every file recursively only to learn whether any exist; a
                                // single file anywhere under the directory keeps the entry.
                                var files = Directory.GetFiles(installDir, "*.*", SearchOption.AllDirectories);
                                if (files.Length > 0)
                                    RootDir = installDir;
                                else
                                {
                                    // The tree is named by the ProductName value;
                                    // CreateRegistryKey sets that value to RegistryDisplayName,
                                    // which is also the subkey's name.
                                    commonKey.DeleteSubKeyTree(productName);
                                    return false;
                                }
                            }
                            else
                            {
                                commonKey.DeleteSubKeyTree(productName);
                                return false;
                            }
                        }

                        string myProductName = subKey.GetValue("ProductName") as string;
                        if (myProductName != null && myProductName != @"N\A")
                        {
                            ProductName = myProductName;
                        }

                        return true;
                    }
                }
                commonKey.Close();
            }

            return false;
        }

        #endregion

        #region Download
        /// <summary>
        /// Returns at once; the work runs in DownloadTask on a thread-pool task, and DownloadTask's
        /// retry path calls back here to start each retry as a new task.
        /// </summary>
        public void Download(bool shouldReport, int downloadCount = 0)
        {
            Task.Factory.StartNew(() =>
            {
                DownloadTask(shouldReport, downloadCount);
            }
            );

        }

        /// <summary>
        /// Runs one download attempt and its follow-up. A fresh download moves to Downloading and
        /// then Downloaded; re-download, update and repair downloads keep their own state, so the
        /// Downloaded transition, its notification and the automatic install of a main package
        /// apply only to fresh downloads. Failures are sorted by exception type into retry, cancel,
        /// missing-file and general error paths.
        /// </summary>
        private void DownloadTask(bool shouldReport, int downloadCount)
        {
            //Setting values to normal
            Progress = 0;
            IsPaused = false;


            // Keeping these three states is what lets InstallTask and Update call this method
            // without it starting another install at the end.
            if ((DownloadItemState != DownloadItemState.Redownloading) &&
                (DownloadItemState != DownloadItemState.UpdateDownloading) &&
                (DownloadItemState != DownloadItemState.RepairDownloading)
                )
            {
                DownloadItemState = DownloadItemState.Downloading;
            }

            // The phase was changed first, so this setter skips the eval prompt, which applies
            // only to Available items.
            IsChecked = false;


            // A source cancelled during an earlier download would stop this one at once, so it is
            // disposed and replaced before starting.
            if (CancellationTokenSource.IsCancellationRequested)
            {
                CancellationTokenSource.Dispose();
                CancellationTokenSource = new CancellationTokenSource();
            }

            string fileName = Path.Combine(StringHelper.SaveLocation, Abbreviation);

            try
            {
                if (shouldReport)
                {
                    if (Main.ServiceHelper != null)
                    {
                        Main.ServiceHelper.SendUpdate(Url, EventType.StartDownload);
                    }
                }

                // The state check below runs once this call returns; if the phase is no longer
                // Downloading by then, no completion is recorded here.
                Downloader.DownloadFileAsync(this, fileName);
                if (DownloadItemState == DownloadItemState.Downloading)
                {
                    DownloadItemState = DownloadItemState.Downloaded;
                    Main.ShowNotification(ItemName + " " + Properties.Resources.DownloadedTab, 3000);

                    if (Main.ServiceHelper != null)
                    {
                        Main.ServiceHelper.SendUpdate(Url, EventType.FinishDownload);
                    }
                }
                // A main package installs right after a fresh download, without a separate click.
                if (IsMain && DownloadItemState == DownloadItemState.Downloaded)
                {
                    Install();
                }

            }
            catch (Exception ex)
            {
                if (shouldReport)
                {
                    if (Main.ServiceHelper != null)
                    {
                        Main.ServiceHelper.SendUpdate(Url, EventType.CancelDownload);
                    }
                }

                // An AggregateException counts as a cancel when the token was cancelled, and
                // otherwise as a network failure that is retried.
                if (ex is AggregateException)
                {
                    if (CancellationTokenSource.IsCancellationRequested)
                    {
                        if (File.Exists(fileName))
                        {
                            File.Delete(fileName);
                        }
                        DownloadItemState = DownloadItemState.Available;
                    }
                    else
                    {
                        // Each retry passes shouldReport false and a count one higher. The first
                        // call has count 0, so calls run with counts 0 through 21, and the error
                        // appears when the call with count 21 fails: 22 attempts in all.
                        if (downloadCount > 20)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() => { Main.ErrorWindow.ShowError(Properties.Resources.NetworkConnectionError); }));
                            DownloadItemState = DownloadItemState.Available;
                        }
                        else
                        {
                            downloadCount += 1;

                            this.Download(false, downloadCount);
                        }
                    }
                }
                else if (ex is OperationCanceledException)
                {
                    // A cancel, in either exception form, removes any partial file so
                    // CheckIfDownloaded cannot take it for a finished one.
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                    DownloadItemState = DownloadItemState.Available;
                }
                else if (ex is FileNotFoundException)
                {
                    // For FileNotFoundException the partial file is removed, the item goes back to
                    // Available, and it is then taken off the item tab and the user is told.
                    if (shouldReport)
                    {
                        if (Main.ServiceHelper != null)
                        {
                            Main.ServiceHelper.SendUpdate(Url, EventType.CancelDownload);
                        }
                    }

                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                    DownloadItemState = DownloadItemState.Available;
                    // List changes and the message box go through the Dispatcher because this
                    // method runs on a worker thread.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        Main.ItemTab.Items.Remove(this);
                        Main.ItemTab.RefreshItems();
                        Main.ShowMessage(Properties.Resources.FailedToDownloadMessage, Properties.Resources.ErrorDownloadingText, "OK", "Cancel");
                    }));
                }
                else
                {
                    // Other failures are logged and shown on the UI thread but leave the phase as
                    // it was.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        LogHelper.LogError(ex, Main);
                        Main.ErrorWindow.ShowError(Properties.Resources.NetworkConnectionError);
                    }));
                }
            }
            finally
            {
                // Runs on every exit, including right after a retry has been started, so the
                // progress bar goes back to zero.
                Progress = 0;
            }
        }

        #endregion

        #region Install

        /// <summary>
        /// Entry point for the install button and the automatic install after a download. In
        /// command-line Install or Uninstall mode it checks disk space and installs on the calling
        /// thread, throwing IOException when space is short; otherwise it runs the prerequisite
        /// prompts, shows a message on low space and starts InstallTask on a thread-pool task.
        /// </summary>
        public void Install()
        {
            if ((Main.CommandLineArgs.Mode == Mode.Install) || (Main.CommandLineArgs.Mode == Mode.Uninstall))
            {
                // Uses the first character of the install location as the drive name, so
                // InstallLocation is expected to start with a drive letter.
                DriveInfo driveInfo = new DriveInfo(StringHelper.InstallLocation.ToCharArray()[0].ToString());

                // Compares free bytes with TotalSize, which outside install states is the download
                // size from FileSize.
                if (driveInfo.AvailableFreeSpace < this.TotalSize)
                {
                    if (Main.CommandLineArgs.Verbose)
                    {
                        Main.WriteConsole($"Not enough space available to install");
                    }
                    throw new IOException(Properties.Resources.NotEnoughSpaceMessage);
                }

                InstallTask();
                return;
            }

            // Stops only when the user cancels a prerequisite prompt; the reboot offer on its own
            // never stops the install.
            if (!CheckInstallStatus())
            {
                return;
            }

            DriveInfo testDriveInfo = new DriveInfo(StringHelper.InstallLocation.ToCharArray()[0].ToString());

            if (testDriveInfo.AvailableFreeSpace < this.TotalSize)
            {
                Main.ShowMessage(Properties.Resources.NotEnoughSpaceMessage, Properties.Resources.InstallationErrorText, "OK", "Cancel");
                return;
            }

            Task.Factory.StartNew(() =>
                InstallTask());
        }

        /// <summary>
        /// Runs the pre-install prompts and returns false only when the user cancels at the
        /// media-server prompt or the .NET prompt. Errors while checking either of those two
        /// conditions are swallowed and count as passing.
        /// </summary>
        public bool CheckInstallStatus()
        {

            string subkey = @"SYSTEM\CurrentControlSet\Control\Session Manager";

            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(subkey))
            {
                // Windows keeps PendingFileRenameOperations under Session Manager while file
                // operations wait for a reboot, so its presence brings up the restart offer.
                if (k.GetValue("PendingFileRenameOperations") != null)
                {
                    var result = Main.ShowMessage(Properties.Resources.RestartMessage, "Restart Detected", "Reboot Now", Properties.Resources.ContinueButton);
                    if (result == true)
                    {
                        // The -r -t 0 arguments ask shutdown.exe for an immediate restart; the
                        // other button continues with the checks.
                        Process.Start("shutdown.exe", "-r -t 0");
                    }
                }
            }

            // Media Server WMV reqirement 
            try
            {
                // Only the main package is checked for the media-server requirement.
                if (IsMain && MainInstallHelper.IsServerMissingWMV())
                {
                    var result = Main.ShowMessage(Properties.Resources.MissingMMMessage, Properties.Resources.WarningText, Properties.Resources.ContinueButton, Properties.Resources.CancelInstallText);
                    if (result == false)
                    {
                        return false;
                    }
                }
            }
            catch
            {
            }

            // Check .Net Requirement
            try
            {
                // Both the main package and the VP client need .NET 4; declining the warning opens
                // the framework download page and cancels the install.
                if (IsMain || IsVP)
                {
                    if (!MainInstallHelper.IsDotnet4Installed())
                    {
                        var result = Main.ShowMessage(Properties.Resources.MissingNETMessage, Properties.Resources.WarningText, Properties.Resources.IgnoreWarningText, Properties.Resources.CancelInstallText);
                        if (result == false)
                        {
                            Process.Start("https://dotnet.microsoft.com/download/dotnet-framework");
                            return false;
                        }
                    }
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Does the install on the calling thread. In command-line Install mode it extracts the
        /// archive named on the command line with a console progress bar, registers components and
        /// returns. Otherwise it makes sure the saved file is present and valid, extracts it or
        /// runs it, registers components, records the install, and then decides the phase from the
        /// registry.
        /// </summary>
        private void InstallTask()
        {
            if (isInstalling) return;
            isInstalling = true;

            try
            {
                // Only Install mode takes this branch; every other mode continues to the
                // saved-file path below.
                if (Main.CommandLineArgs.Mode == Mode.Install)
                {
                    using (MeltaVex.Helpers.ProgressBar progress = new MeltaVex.Helpers.ProgressBar(Main))
                    {
                        // Progress in this mode is measured against the byte length of the archive
                        // named on the command line.
                        InstallSize = (int)new FileInfo(Main.CommandLineArgs.InstallZip).Length;
                        Version = GetVersionFromDate();

                        // The main package installs straight into InstallLocation; other packages
                        // get a subfolder named after RegistryDisplayName.
                        string rootDir = Path.Combine(StringHelper.InstallLocation, RegistryDisplayName);
                        if (IsMain)
                        {
                            rootDir = StringHelper.InstallLocation;
                        }

                        if (Main.CommandLineArgs.Verbose)
                        {
                            Console.WriteLine($"Extracting components");
                        }
                        // The callback reports a fraction to the progress bar, using max when the
                        // extractor supplies it and InstallSize otherwise. Example: value 50000000
                        // with max null and InstallSize 200000000 reports 0.25.
                        InstallHelper.ExtractObject(this, Main.CommandLineArgs.InstallZip, rootDir, (value, max) => {
                            int total = max ?? InstallSize;
                            progress.Report(((double)value)/ total);
                        });

                        // The install is recorded after extraction, with the date-derived Version
                        // set above.
                        CreateRegistryKey(rootDir);
                        MainInstallHelper.MoveLicenses(rootDir);

                        if (IsMain)
                        {
                            MainInstallHelper.AddRegistryOtherKeys(rootDir);
                            // windows shortcuts creation can be done in paralel
                            Task shortcutTask = ShortcutsHelper.CreateShortcuts(rootDir);
                            if (Main.CommandLineArgs.Verbose)
                            {
                                Console.WriteLine("Registering TWAIN...");
                            }
                            MainInstallHelper.RegisterThunk(rootDir);
                            MainInstallHelper.Register3D(rootDir);
                            MainInstallHelper.RegisterCannon(rootDir);

                            // install pinter
                            if ((MainInstallHelper.IsDotnet4Installed())
                                && (Main.CommandLineArgs.InstallFlags & InstallFlags.InstallVP) != 0)
                            {
                                if (Main.CommandLineArgs.Verbose)
                                {
                                    Console.WriteLine("Installing Virtual Printer Driver...");
                                }
                                using (RegistryKey commonKey = Registry.LocalMachine.OpenSubKey(StringHelper.InstallerRegistryKey, true))
                                {
                                    commonKey.SetValue("VirtualPrinter", true);
                                }
                                MainInstallHelper.InstallPrinter(rootDir);
                            }

                            // install multimedia
                            if ((Main.CommandLineArgs.InstallFlags & InstallFlags.InstallMM) != 0)
                            {
                                if (Main.CommandLineArgs.Verbose)
                                {
                                    Console.WriteLine("Installing Multimedia Components...");
                                }
                                using (RegistryKey commonKey = Registry.LocalMachine.OpenSubKey(StringHelper.InstallerRegistryKey, true))
                                {
                                    commonKey.SetValue("Multimedia", true);
                                }
                                MainInstallHelper.RegisterMM(rootDir);
                            }
                            
                            // The shortcut task is joined before the installer and main shortcuts
                            // are added.
                            if (!shortcutTask.IsCompleted)
                            {
                                if (Main.CommandLineArgs.Verbose)
                                {
                                    Console.WriteLine("Adding Shortcuts...");
                                }
                                shortcutTask.Wait();
                            }

                            if (Main.CommandLineArgs.Verbose)
                            {
                                Console.WriteLine("Adding Shortcuts...");
                            }
                            ShortcutsHelper.AddInstallerShortcut(rootDir);
                            ShortcutsHelper.AddMainShortcut(rootDir, "LEADTOOLS " + StringHelper.CurrentVersion);
                        }
                    }
                    // Command-line installs end here, and the outer finally still clears
                    // isInstalling; the phase and notification handling below belongs to the
                    // interactive path.
                    return;
                }

                //Setting values to normal
                Progress = 0;

                // A missing or wrong-sized file is fetched again on this thread. The Redownloading
                // state keeps DownloadTask from starting another install when it finishes.
                if (!CheckIfDownloaded())
                {
                    this.DownloadItemState = DownloadItemState.Redownloading;
                    this.DownloadTask(false, 0);
                }

                try
                {
                    InstallPrinterDriverWindow printerDriverWindow = null;
                    InstallMultimediaWindow multimediaWindow = null;

                    // Must be window before any install actions to prevent cross-thread gui error
                    bool shouldInstallVP = false;
                    bool shouldInstallMM = false;
                    // Invoke blocks until the UI thread has built both windows, so both references
                    // are set before anything below uses them.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        printerDriverWindow = new InstallPrinterDriverWindow() { Owner = Main };
                        multimediaWindow = new InstallMultimediaWindow() { Owner = Main };
                    }));

                    string fileName = Path.Combine(StringHelper.SaveLocation, Abbreviation);
                    // Install progress counts bytes of this archive, which is also what TotalSize
                    // reports during the install states.
                    InstallSize = (int)new FileInfo(fileName).Length;

                    //Ionic.Zip will fail silently if the .zip is truncated (the result would be an empty .zip)
                    if (fileName.ToLower().EndsWith(".zip"))
                    {
                        // On a bad archive, OK starts a background re-download and the install
                        // stops either way; the finally blocks still reset Progress and
                        // isInstalling.
                        if (!Ionic.Zip.ZipFile.IsZipFile(fileName))
                        {
                            var result = Main.ShowMessage(Properties.Resources.CorruptedZipText, Properties.Resources.ErrorMessageText, Properties.Resources.OKButtonText, Properties.Resources.CancelButtonText);
                            if (result == true)
                            {
                                this.DownloadItemState = DownloadItemState.Redownloading;
                                this.Download(false, 0);
                            }
                            return;
                        }
                    }
                    else if (fileName.ToLower().EndsWith(".tar.gz"))
                    {
                        // There doesn't seem to be a really good way to validate .tar.gz files in .NET
                        // Attempt to read the gzip header and if not succssful assume it's corrupt
                        try
                        {
                            var readBuffer = File.ReadAllBytes(fileName);
                            // Reads the first two bytes as one little-endian value, so the check
                            // passes when the file starts with the gzip signature bytes 1F 8B. The
                            // whole file is read into memory for this, but only the header is
                            // checked.
                            var isValid = readBuffer != null && readBuffer.Length >= 2 && BitConverter.ToUInt16(readBuffer, 0) == 0x8b1f;
                            if (!isValid)
                            {
                                var result = Main.ShowMessage(Properties.Resources.CorruptedTarText, Properties.Resources.ErrorMessageText, Properties.Resources.OKButtonText, Properties.Resources.CancelButtonText);
                                if (result == true)
                                {
                                    this.DownloadItemState = DownloadItemState.Redownloading;
                                    this.Download(false, 0);
                                }
                                return;
                            }
                        }
                        catch
                        {
                            var result = Main.ShowMessage(Properties.Resources.CorruptedTarText, Properties.Resources.ErrorMessageText, Properties.Resources.OKButtonText, Properties.Resources.CancelButtonText);
                            if (result == true)
                            {
                                this.DownloadItemState = DownloadItemState.Redownloading;
                                this.Download(false, 0);
                            }
                            return;
                        }
                    }

                    if (Main.ServiceHelper != null)
                    {
                        Main.ServiceHelper.SendUpdate(Url, EventType.StartInstall);
                    }


                    if (IsZip)
                    {
                        // If upgrading uninstall first
                        if (DownloadItemState == DownloadItemState.UpdateInstalling || DownloadItemState == DownloadItemState.RepairInstalling)
                        {
                            // Do it but don't block if there is an error
                            try
                            {
                                // An update or repair first removes the current install, deleting
                                // files and undoing multimedia and printer registration, with
                                // dialogs turned off; any exception is ignored and extraction goes
                                // ahead.
                                UninstallTask(true, true, true, false);
                            }
                            catch { }
                        }
                        else
                        {
                            // A fresh install moves to Installing; updates and repairs keep their
                            // state so the messages at the end can tell them apart.
                            DownloadItemState = DownloadItemState.Installing;
                        }

                        // Default target, kept by the Apple and Linux copies and by the other
                        // packages; the main package and the VP client set their own below.
                        string installDir = Path.Combine(StringHelper.InstallLocation, RegistryDisplayName);
                        int cancelCode = 0;

                        FileInfo info = new FileInfo(fileName);
                        InstallSize = (int)info.Length;

                        // Task for delayed window display
                        Task openWindow = null;

                        // Pre-extraction installation prep-work

                        // Project could be a clean install
                        if (Main.CommandLineArgs.Mode == Mode.None)
                        {
                            // The runtime install is tried without asking first; the user is
                            // prompted only if the runtime is still missing, and a cancel or a
                            // second failure returns the item to Downloaded.
                            if (IsMain || IsVP)
                            {
                                // Attempt to install VC++ 2019 runtimes (see https://learn.microsoft.com/en-US/cpp/windows/redistributing-visual-cpp-files?view=msvc-170)
                                try
                                {
                                    MainInstallHelper.InstallRuntimes();
                                }
                                catch { }

                                // Check that VC++ 2019 Runtime is installed after we try to install it
                                if (!MainInstallHelper.IsVC2019Installed())
                                {
                                    var result = Main.ShowMessage(Properties.Resources.MissingVCMessage, Properties.Resources.WarningText, Properties.Resources.OKButtonText, Properties.Resources.CancelButtonText);
                                    if (result == false)
                                    {
                                        this.DownloadItemState = DownloadItemState.Downloaded;
                                        return;
                                    }
                                    else
                                    {
                                        InstallStatus = Properties.Resources.InstallingRuntimesMessage;
                                        try
                                        {
                                            MainInstallHelper.InstallRuntimes();
                                        }
                                        catch { }

                                        if (!MainInstallHelper.IsVC2019Installed())
                                        {
                                            Main.ShowMessage(Properties.Resources.ErrorVCMessage, Properties.Resources.WarningText, Properties.Resources.OKButtonText, "Cancel");
                                            this.DownloadItemState = DownloadItemState.Downloaded;
                                            return;
                                        }
                                    }
                                }
                            }
                        }

                        if (IsMain)
                        {
                            // The option dialogs are shown from a separate task so extraction can
                            // run while the user answers; the flags it sets are read only after
                            // openWindow has been waited on below.
                            openWindow = Task.Factory.StartNew(() =>
                            {
                                if ((printerDriverWindow != null) && (multimediaWindow != null))
                                {
                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        shouldInstallVP = printerDriverWindow.ShowDialog() == true;
                                        shouldInstallMM = multimediaWindow.ShowDialog() == true;
                                    }));
                                }
                            });

                            installDir = StringHelper.InstallLocation;

                            InstallStatus = Properties.Resources.ExtractingComponentsMessage;
                            // A positive cancelCode from the extractor brings up the restart
                            // message below, but finalizing still continues.
                            cancelCode = InstallHelper.ExtractObject(this, fileName, installDir);
                        }
                        else if (IsVP)
                        {
                            // The VP client goes beside the install location: the folder that
                            // contains InstallLocation (when that path has no trailing separator)
                            // plus RegistryDisplayName.
                            installDir = Path.Combine(
                                Path.GetDirectoryName(StringHelper.InstallLocation),
                                RegistryDisplayName);

                            InstallStatus = Properties.Resources.ExtractingComponentsMessage;
                            cancelCode = InstallHelper.ExtractObject(this, fileName, installDir);
                        }
                        else if (IsApple || IsLinux)
                        {
                            // Apple and Linux packages are not extracted; the archive is copied
                            // into the install folder, replacing any older copy, and the user is
                            // shown its path.
                            InstallStatus = Properties.Resources.InstallingMessage;
                            if (!Directory.Exists(installDir))
                            {
                                Directory.CreateDirectory(installDir);
                            }

                            string newFileName = Path.Combine(installDir, Abbreviation);
                            if (File.Exists(newFileName))
                            {
                                File.Delete(newFileName);
                            }
                            File.Copy(fileName, newFileName);

                            string os = IsApple ? Properties.Resources.AppleWarningText : Properties.Resources.LinuxWarningText;
                            Main.ShowMessage(os + ": " + newFileName, Properties.Resources.InfoText, "OK", null);
                        }
                        else
                        {
                            InstallStatus = Properties.Resources.ExtractingComponentsMessage;
                            cancelCode = InstallHelper.ExtractObject(this, fileName, installDir);
                        }

                        if (cancelCode > 0)
                        {
                            Main.ShowMessage(Properties.Resources.PleaseRestartMessage, Properties.Resources.InstallationErrorText, Properties.Resources.OKButtonText, "Cancel");
                        }

                        InstallStatus = Properties.Resources.FinalizingMessage;

                        // Written for every archive package, including the Apple and Linux copies,
                        // so they also count as installed afterwards.
                        CreateRegistryKey(installDir);
                        // License moving is skipped for the Apple, Linux and VP packages.
                        if (!IsApple && !IsLinux && !IsVP)
                        {
                            MainInstallHelper.MoveLicenses(installDir);
                        }

                        if (IsMain)
                        {
                            MainInstallHelper.AddRegistryOtherKeys(installDir);
                            // Properly thread windows shortcuts
                            Task shortcutTask = ShortcutsHelper.CreateShortcuts(installDir);


                            InstallStatus = Properties.Resources.RegisteringTwainText;
                            MainInstallHelper.RegisterThunk(installDir);

                            // Install Cannon (or any other additional application)

                            InstallStatus = Properties.Resources.RegisteringMMText;
                            MainInstallHelper.RegisterCannon(installDir);

                            // Install Virtual Printer
                            if (MainInstallHelper.IsDotnet4Installed())
                            {
                                string[] selectedPrinters = null;

                                // openWindow is assigned only in the IsMain branch above, which is
                                // also the only case that reaches this code. Waiting here makes
                                // shouldInstallVP and the printer list final before they are read.
                                if (!openWindow.IsCompleted)
                                {
                                    // Wait for the window to close
                                    InstallStatus = Properties.Resources.WaitingUserMessage;
                                    openWindow.Wait();
                                }

                                InstallStatus = Properties.Resources.InstallingVPMessage;
                                if (shouldInstallVP)
                                {
                                    selectedPrinters = printerDriverWindow.Printers.ToArray();
                                }

                                // The printer driver is installed only when the user chose it and
                                // selected at least one printer. The VirtualPrinter flag lets
                                // UninstallTask know to remove it; SetValue stores the bool as the
                                // text True, which is what UninstallTask compares.
                                if (selectedPrinters != null && selectedPrinters.Length > 0)
                                {
                                    using (RegistryKey commonKey = Registry.LocalMachine.OpenSubKey(StringHelper.InstallerRegistryKey, true))
                                    {
                                        commonKey.SetValue("VirtualPrinter", true);
                                    }
                                    MainInstallHelper.InstallPrinter(installDir);
                                    MainInstallHelper.InstallPrinters(installDir, selectedPrinters);
                                }
                            }

                            // Register 3D
                            MainInstallHelper.Register3D(installDir);

                            // install multimedia
                            InstallStatus = Properties.Resources.InstallingMMMessage;
                            // Multimedia is registered only when the user accepted its dialog, and
                            // the Multimedia flag records it for uninstall the same way.
                            if (shouldInstallMM)
                            {
                                InstallStatus = Properties.Resources.InstallingMMMessage;
                                using (RegistryKey commonKey = Registry.LocalMachine.OpenSubKey(StringHelper.InstallerRegistryKey, true))
                                {
                                    commonKey.SetValue("Multimedia", true);
                                }
                                MainInstallHelper.RegisterMM(installDir);
                            }

                            if (!shortcutTask.IsCompleted)
                            {
                                InstallStatus = Properties.Resources.AddingShortcutsMessage;
                                shortcutTask.Wait();
                            }


                            InstallStatus = Properties.Resources.AddingShortcutsMessage;
                            ShortcutsHelper.AddInstallerShortcut(installDir);
                            ShortcutsHelper.AddMainShortcut(installDir, "LEADTOOLS " + StringHelper.CurrentVersion);
                        }

                        // Clears the status line once the archive install steps are done.
                        InstallStatus = "";
                    }
                    else
                    {
                        // Non-archive packages run the downloaded executable and wait for it to
                        // exit; an update keeps UpdateInstallingExe so the finish message can say
                        // updated.
                        if (DownloadItemState != DownloadItemState.UpdateInstallingExe)
                        {
                            DownloadItemState = DownloadItemState.InstallingExe;
                        }

                        Process process = Process.Start(Path.Combine(StringHelper.SaveLocation, Abbreviation));
                        process.WaitForExit();
                    }

                    // Success is judged from the registry, not from the steps above:
                    // CheckForUpdate compares the recorded build, and ExistsInRegistry must find
                    // the entry. For an executable, the entry has to be present by the time it
                    // exits.
                    CheckForUpdate();

                    if (ExistsInRegistry() && !UpdateAvailable)
                    {
                        // The phase still holds the in-progress value here, which selects the
                        // message and the reports sent; it becomes Installed only afterwards.
                        if (DownloadItemState == DownloadItemState.UpdateInstalling || DownloadItemState == DownloadItemState.UpdateInstallingExe)
                        {
                            Main.ShowNotification(ItemName + " " + Properties.Resources.UpdatedText, 3000);
                            if (Main.ServiceHelper != null)
                            {
                                Main.ServiceHelper.SendUpdate(Url, EventType.FinishUpdate);
                                Main.ServiceHelper.SendUpdate(Url, EventType.FinishInstall);
                            }
                        }
                        else if (DownloadItemState == DownloadItemState.RepairInstalling)
                        {
                            Main.ShowNotification(ItemName + " " + Properties.Resources.RepairedText, 3000);
                            if (Main.ServiceHelper != null)
                            {
                                Main.ServiceHelper.SendUpdate(Url, EventType.FinishInstall);
                            }
                        }
                        else
                        {
                            Main.ShowNotification(ItemName + " " + Properties.Resources.InstalledText, 3000);
                            if (Main.ServiceHelper != null)
                            {
                                Main.ServiceHelper.SendUpdate(Url, EventType.FinishInstall);
                            }
                        }
                        DownloadItemState = DownloadItemState.Installed;

                        // Open Shortcut Folder
                        if (IsMain)
                        {
                            try
                            {
                                // RootDir was just set by ExistsInRegistry; a failure opening the
                                // folder is ignored.
                                string shortcutDir = Path.Combine(RootDir, "Shortcuts");
                                if (Directory.Exists(shortcutDir))
                                {
                                    Process.Start("explorer.exe", shortcutDir);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        // An entry that is missing or still out of date leaves the item
                        // Downloaded, so it can be installed again.
                        DownloadItemState = DownloadItemState.Downloaded;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure during the interactive install falls back to Downloaded and is
                    // logged and shown on the UI thread.
                    DownloadItemState = DownloadItemState.Downloaded;
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        LogHelper.LogError(ex, Main);
                        Main.ErrorWindow.ShowError(ex.Message);
                    }));
                }
                finally
                {
                    Progress = 0;
                }
            }
            finally
            {
                isInstalling = false;
            }
        }
        #endregion

        #region Update

        /// <summary>
        /// Only an installed item can update. The phase moves to UpdateDownloading before the
        /// download, so DownloadTask keeps it and skips its own completion handling; InstallUpdate
        /// then runs once the download task has ended, whatever its outcome.
        /// </summary>
        public void Update()
        {
            if (CurrentState != DownloadItemState.Installed) return;


            if (Main.ServiceHelper != null)
            {
                Main.ServiceHelper.SendUpdate(Url, EventType.StartUpdate);
            }


            DownloadItemState = DownloadItemState.UpdateDownloading;

            Task.Factory.StartNew(() =>
            {
                DownloadTask(true, 0);
            }
            ).ContinueWith((Task _) =>
            {
                InstallUpdate();
            });


        }

        public void InstallUpdate()
        {
            // A cancelled or failed download, or a cancel in a prerequisite prompt, keeps the
            // installed version.
            if (!CheckIfDownloaded() || !CheckInstallStatus())
            {
                SetInitialState();
                return;
            }
            // Set before InstallTask so it skips the Installing transition, removes the old
            // install first and reports an update at the end.
            DownloadItemState = IsZip ? DownloadItemState.UpdateInstalling : DownloadItemState.UpdateInstallingExe;
            InstallTask();
            // Resyncs from the registry after the install, whatever happened, which also
            // recomputes Version and UpdateAvailable.
            SetInitialState();
        }

        #endregion Update

        #region Repair

        /// <summary>
        /// Asks for confirmation on the calling thread, then runs the repair on a thread-pool task.
        /// </summary>
        public void Repair()
        {
            if (CurrentState != DownloadItemState.Installed) return;

            var result = Main.ShowMessage(Properties.Resources.ContinueQuestion, Properties.Resources.WarningText, Properties.Resources.YesButtonText, Properties.Resources.NoButtonText);
            if (result == true)
            {
                Task.Factory.StartNew(() =>
                {
                    InstallRepair();
                });
            }
        }

        /// <summary>
        /// Follows the update flow without a download: the saved file is reused, and InstallTask
        /// fetches it again only when CheckIfDownloaded fails.
        /// </summary>
        public void InstallRepair()
        {
            if (!CheckInstallStatus()) return;
            DownloadItemState = DownloadItemState.RepairInstalling;
            InstallTask();
            SetInitialState();
        }


        #endregion Repair

        #region OpenDirectory
        /// <summary>
        /// Directory.Exists returns false for a null or missing RootDir, so nothing is opened for
        /// an item never found in the registry.
        /// </summary>
        public void OpenDirectory()
        {
            if (Directory.Exists(RootDir))
            {
                Process.Start(RootDir);
            }
        }
        #endregion

        #region Uninstall
        /// <summary>
        /// Only an installed item can be uninstalled. The dialog's checkboxes are read before its
        /// result is checked, and the multimedia and printer choices apply only to the main
        /// package.
        /// </summary>
        public void Uninstall()
        {
            if (CurrentState != DownloadItemState.Installed) return;
            UninstallOptionsWindow win = new UninstallOptionsWindow(ProductName, this.IsMain) { Owner = Main };
            var result = win.ShowDialog();

            bool? deleteFiles = win.cbDeleteFiles.IsChecked;
            bool unregistermm = win.cbUnregisterMM.IsChecked.Value && this.IsMain;
            bool uninstallPrinter = win.cbUninstallPrinter.IsChecked.Value && this.IsMain;

            if (result == true)
            {
                if (Main.ServiceHelper != null)
                {
                    Main.ServiceHelper.SendUpdate(Url, EventType.StartUninstall);
                }

                // Set before the worker starts, so TotalSize switches to InstallSize, the file
                // count, once deletion begins.
                DownloadItemState = DownloadItemState.Uninstalling;
                try
                {
                    Task.Factory.StartNew(() =>
                    {
                        UninstallTask(deleteFiles, unregistermm, uninstallPrinter);
                    }
                    ).ContinueWith((Task _) =>
                    {
                        // The final phase again comes from the registry: Downloaded when the entry
                        // is gone, Installed when it remains.
                        if (!ExistsInRegistry())
                        {
                            DownloadItemState = DownloadItemState.Downloaded;
                            if (Main.ServiceHelper != null)
                            {
                                Main.ServiceHelper.SendUpdate(Url, EventType.FinishUninstall);
                            }
                        }
                        else
                        {
                            DownloadItemState = DownloadItemState.Installed;
                        }

                        // Update Dependency
                        foreach (DownloadItemControl control in Main.ItemTab.Items)
                        {
                            // Every item in the list recomputes its state, not only this one.
                            control.SetInitialState();
                        }
                    });
                }
                catch (Exception)
                {
                    DownloadItemState = DownloadItemState.Installed;
                }
                finally
                {
                    Progress = 0;
                }
            }
        }

        /// <summary>
        /// Removes an install. Executable packages run the uninstaller registered under the Windows
        /// Uninstall key or, when none is found, drop their registry tree; archive packages run the
        /// main-package cleanup and undo the printer and multimedia registrations recorded at
        /// install. Files are deleted only when deleteFiles is true, while the registry tree and
        /// main shortcut are removed in every case. showErrors false, as update and repair pass,
        /// suppresses all dialogs.
        /// </summary>
        private void UninstallTask(bool? deleteFiles, bool unregistermm, bool uninstallPrinter, bool showErrors = true)
        {
            if (!IsZip)
            {
                string uninstallString = "null";
                string uninstallKeyName = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(uninstallKeyName);
                if (uninstallKey != null)
                {
                    // Every uninstall entry is scanned; when several DisplayName values contain
                    // RegistryDisplayName, the last match's UninstallString wins.
                    var subKeys = uninstallKey.GetSubKeyNames().Select(keyName => uninstallKey.OpenSubKey(keyName));
                    string productName;
                    foreach (RegistryKey subKey in subKeys)
                    {
                        productName = subKey.GetValue("DisplayName") as string;
                        if (productName != null && productName.Contains(RegistryDisplayName))
                        {
                            uninstallString = subKey.GetValue("UninstallString") as string;
                        }
                        subKey.Close();
                    }
                    uninstallKey.Close();
                }

                if (uninstallString != null && uninstallString.Length >= 37)
                {
                    // Drops the first character and the last 36 characters before the path check.
                    // Example: a 50-character string keeps its characters 1 through 13. Strings
                    // shorter than 37 characters are used as they are.
                    uninstallString = uninstallString.Substring(1, uninstallString.Length - 37);
                }
                // When the result is not an existing file, the product's registry tree is removed
                // directly instead.
                if (File.Exists(uninstallString))
                {
                    Process process = Process.Start(uninstallString);
                    process.WaitForExit();
                }
                else
                {
                    using (RegistryKey commonKey = Registry.LocalMachine.OpenSubKey(StringHelper.LEADTOOLSRegistryKeyCurrentVersion, true))
                    {
                        if (commonKey != null)
                        {
                            commonKey.DeleteSubKeyTree(RegistryDisplayName);
                        }
                    }
                }

            }
            else
            {
                // Add an additional cleanup step if this is Main
                if (IsMain)
                {
                    // The main package's batch cleanup runs before any registration is undone.
                    InstallStatus = Properties.Resources.PreparingText;
                    MainInstallHelper.EnsureBatch(RootDir);
                    MainInstallHelper.Cleanup(RootDir);
                }

                // Uninstall printer   
                if (uninstallPrinter && MainInstallHelper.IsDotnet4Installed())
                {
                    // The VirtualPrinter flag, stored as the text True at install, decides whether
                    // there is a printer driver to remove; the flag is deleted once it has been
                    // removed.
                    using (RegistryKey commonKey = Registry.LocalMachine.OpenSubKey(StringHelper.InstallerRegistryKey, true))
                    {
                        object value = commonKey.GetValue("VirtualPrinter");
                        if ((value != null) && (value.ToString() == "True"))
                        {
                            InstallStatus = Properties.Resources.UninstallingVPText;
                            MainInstallHelper.UninstallPrinter(RootDir);
                            commonKey.DeleteValue("VirtualPrinter");
                        }
                    }
                }

                // Unregister multimedia
                if (unregistermm)
                {
                    // Same pattern as the printer: multimedia is unregistered only when its flag
                    // says it was registered, and the flag is then deleted.
                    using (RegistryKey commonKey = Registry.LocalMachine.OpenSubKey(StringHelper.InstallerRegistryKey, true))
                    {
                        object value = commonKey.GetValue("Multimedia");
                        if ((value != null) && (value.ToString() == "True"))
                        {
                            InstallStatus = Properties.Resources.UnregisteringMMText;
                            MainInstallHelper.UnregisterMM(RootDir);
                            commonKey.DeleteValue("Multimedia");
                        }
                    }
                }
            }

            // Deletion needs both an existing RootDir and an explicit true; a null checkbox value
            // counts as no.
            if (Directory.Exists(RootDir) && deleteFiles == true)
            {
                if (IsMain)
                {
                    try
                    {
                        InstallStatus = Properties.Resources.UnregisteringTWAINMessage;
                        MainInstallHelper.UnregisterThunk(RootDir);

                        // The 3D and PACS unregistration needs .NET 4; a failure in any of these
                        // steps is ignored so that file deletion still runs.
                        if (MainInstallHelper.IsDotnet4Installed())
                        {
                            InstallStatus = Properties.Resources.UnregisteringMedicalMessage;
                            MainInstallHelper.Unregister3D(RootDir);
                            MainInstallHelper.UnregisterPacs(RootDir);
                        }

                    }
                    catch (Exception)
                    {
                    }
                }

                DirectoryInfo dirInfo = new DirectoryInfo(RootDir);

                InstallStatus = Properties.Resources.DeletingFilesMessage;
                // Progress now counts files. Example: 400 files give TotalSize 400, and each
                // attempted deletion moves the bar by one four-hundredth.
                InstallSize = dirInfo.GetFiles("*.*", SearchOption.AllDirectories).Count();
                Progress = 0;

                List<FileInfo> filesInUse = new List<FileInfo>();
                int count = 0;
                List<Process> processes = new List<Process>();

                Action<DirectoryInfo> deleteEmpty = null;
                // Recursive delete, deepest folders first. Each file is tried once, and a failure
                // where the file still exists records it along with the processes holding it. A
                // folder is removed only when no files remain directly in it, and any failure
                // there, such as subfolders that survived, is swallowed.
                deleteEmpty = (DirectoryInfo dir) =>
                {
                    try
                    {
                        foreach (var subDir in dir.GetDirectories())
                        {
                            deleteEmpty(subDir);
                        }

                        foreach (var file in dir.GetFiles())
                        {
                            try
                            {
                                // Counted before the delete attempt, so locked files also move the
                                // bar and it can reach TotalSize.
                                Progress++;
                                // Resetting the attributes lets read-only files be deleted.
                                file.Attributes = FileAttributes.Normal;
                                file.Delete();
                            }
                            catch
                            {
                                string fullName = file.FullName;
                                if (File.Exists(fullName))
                                {
                                    filesInUse.Add(file);
                                    processes.AddRange(FileHandler.GetProcessesLockingFile(fullName));
                                }
                            }
                        }

                        if (dir.GetFiles().Length == 0)
                        {
                            dir.Delete();
                        }
                    }
                    catch
                    {
                    }
                };


                // First run ensures that we don't get the expensive locked file check in the common case
                deleteEmpty(dirInfo);
                // Files still in use after the first pass; this number is reported unless a retry
                // replaces it.
                count = filesInUse.Count;

                // The retry prompt appears only when locking processes were found; in-use files
                // with no known process go straight to the count message.
                if (processes.Count > 0)
                {
                    string[] distinctProcesses = processes.Select(a => a.ProcessName).Distinct().ToArray();

                    string str = "";
                    // A single process is named in one sentence; several are listed one per line.
                    if (distinctProcesses.Length == 1)
                    {
                        string name = distinctProcesses.First();
                        str = $"{name} {Properties.Resources.PreventingDeletionErrorText1}";
                    }
                    else
                    {
                        var processNames = String.Join(Environment.NewLine, distinctProcesses);
                        str = $"{Properties.Resources.PreventingDeletionErrorText2}:{Environment.NewLine}{processNames}";
                    }

                    if (showErrors)
                    {
                        // Retry runs the main-package cleanup again, removes its batch folder and
                        // tries each recorded file once more, and count becomes the number that
                        // still fail. Skip keeps the first-pass count.
                        var result = Main.ShowMessage(str, Properties.Resources.UninstallButtonText, Properties.Resources.RetryButtonText, Properties.Resources.SkipButtonText);
                        if (result == true)
                        {
                            // Add an additional cleanup step if this is Main
                            if (IsMain)
                            {
                                try
                                {
                                    MainInstallHelper.EnsureBatch(RootDir);
                                    string binDir = Path.Combine(RootDir, "Bin\\Common\\Batch");

                                    MainInstallHelper.Cleanup(RootDir);

                                    foreach (var file in Directory.GetFiles(binDir))
                                    {
                                        File.Delete(file);
                                    }
                                    Directory.Delete(binDir, true);
                                }
                                catch
                                {
                                }

                            }

                            // Try to clean up after unloading any files that might not have been released yet
                            count = 0;
                            foreach (var file in filesInUse)
                            {
                                try
                                {
                                    file.Delete();
                                }
                                catch
                                {
                                    count++;
                                }
                            }
                        }
                    }
                }

                
                if (showErrors && (count > 0))
                {
                    // One remaining file uses the singular message; two or more use the plural.
                    string message = count == 1 ? $"{count} {Properties.Resources.InuseErrorMessage1}" : $"{count} {Properties.Resources.InuseErrorMessage2}";

                    Main.ShowMessage(message, Properties.Resources.UninstallButtonText, "OK", null);
                }
            }

            // The steps from here on run whether or not files were deleted.
            if (IsMain)
            {
                try
                {
                    MainInstallHelper.RemoveImagesRegistryPath();
                }
                catch { }
            }

            // Cleanup registry no matter what
            try
            {
                // ExistsInRegistry looks for this tree, so once it is gone the item no longer
                // counts as installed.
                using (RegistryKey commonKey = Registry.LocalMachine.OpenSubKey(StringHelper.LEADTOOLSRegistryKeyCurrentVersion, true))
                {
                    if (commonKey != null)
                    {
                        commonKey.DeleteSubKeyTree(RegistryDisplayName);
                    }
                }
            }
            catch
            {
            }

            // Cleanup shortcuts no matter what
            if (IsMain)
            {
                try
                {
                    ShortcutsHelper.DeleteMainShortcut("LEADTOOLS " + StringHelper.CurrentVersion);
                }
                catch { }
            }

            // Clears progress and status so the row stops showing uninstall work.
            Progress = 0;
            InstallStatus = "";
        }

        #endregion
        /// <summary>
        /// Toggles selection only for Available items; going through IsChecked keeps the eval
        /// prompt and the StateChanged event.
        /// </summary>
        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DownloadItemState == DownloadItemState.Available)
            {
                IsChecked = !IsChecked;
            }
        }
    }
}
