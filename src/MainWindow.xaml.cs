/*
 * Main window of a package installer. It handles three start-up paths: a console install or
 * uninstall driven by command-line arguments, an offline mode that lists local package archives,
 * and an online mode that checks the version and licence and then loads items and news from a
 * service. The constructor reads the arguments, prepares registry keys, the language, the theme
 * and the save and install folders from the LocalMachine registry, and sets up the tray icon.
 * MainWindow_Loaded does the slower work. Server calls run on a background task, and their results
 * are passed back to the dispatcher before any control is touched.
 */
using MeltaVex.Helpers;
using MeltaVex.Models;
using MeltaVex.Properties;
using MeltaVex.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using ProgressBar = MeltaVex.Helpers.ProgressBar;

namespace MeltaVex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// JSON text of the item list that ItemTab.LoadItems consumes. The offline path fills it by
        /// serializing DownloadModel objects, and the online path fills it from ServiceHelper.
        /// </summary>
        public string Items { get; set; }
        /// <summary>
        /// Starts as an empty list, so InitializeArrays and AddNewsItems still run with nothing to
        /// show if the news fetch throws before assigning it.
        /// </summary>
        public List<NewsItem> News { get; set; } = new List<NewsItem>();
        /// <summary>
        /// Created in the constructor. Its Visible flag also records whether the window is
        /// currently parked in the tray: ShowNotification reads it, and WndProc and the click
        /// handlers clear it.
        /// </summary>
        public NotifyIcon TrayIcon { get; set; }
        public CloseWarning Warning { get; set; }
        public EvalForm Eval { get; set; }
        public Settings SettingsWindow { get; set; }
        public FeedbackWindow FeedbackWindow { get; set; }
        public UpdateLicenseWindow UpdateLicenseWindow { get; set; }
        public ErrorWindow ErrorWindow { get; set; }
        public CustomMessageBox CustomMessageBox { get; set; }
        public int CurrentDownloads { get; set; }
        public int CurrentInstalls { get; set; }
        /// <summary>
        /// Created in MainWindow_Loaded only when the mode is not Offline. Members that call it,
        /// such as GetServerItems, CheckLicense and StoreToRegistry, depend on the online path
        /// having created it first.
        /// </summary>
        public ServiceHelper ServiceHelper { get; set; }
        /// <summary>
        /// Restored by CheckLicense from the installer key's "LicenseExtractedFrom" value, and
        /// written by StoreToRegistry.
        /// </summary>
        public LicenseExtractedFrom LicenseExtractedFrom { get; set; }
        public bool IsReleaseLicense { get; set; }
        public Theme AppTheme { get; set; }
        /// <summary>
        /// Static, so one value is shared by every instance. SetLanguage assigns it from the
        /// registry and falls back to a UI-culture default when the lookup leaves it null.
        /// </summary>
        public static AppLanguage AppLanguage { get; set; }

        public string AppCulture { get; set; }

        public bool UpdatesAvailable { get; set; }

        public CommandLineArgs CommandLineArgs { get; set; }

        /// <summary>
        /// The order of steps matters: the arguments decide whether console mode runs, and the
        /// language is set before any console text or window resource is produced. In the windowed
        /// start, the theme is applied before InitializeComponent, and the folders and tray are
        /// ready before Loaded fires.
        /// </summary>
        public MainWindow()
        {
            //Get Command line arguments
            string[] args = Environment.GetCommandLineArgs();
            // Valid is compared with both true and false below. Any third value skips both
            // branches and leads straight to the normal windowed start.
            CommandLineArgs = new CommandLineArgs(args);

            string ExePath = CommandLineArgs.ExePath;
            // A file with the ".bak" suffix next to the executable path is deleted on every start.
            string ExeBakPath = ExePath + ".bak";
            if (File.Exists(ExeBakPath))
                File.Delete(ExeBakPath);

            VerifyRegistryKey();
            SetLanguage();

            if (CommandLineArgs.Valid == true)
            {
                // The console is attached only for these two modes. If the licence archive fails
                // OfflineHelper.CheckLicense, or RunSilent returns false, the constructor falls
                // through and opens the window instead of exiting.
                if ((CommandLineArgs.Mode == Mode.Install || CommandLineArgs.Mode == Mode.Uninstall))
                {
                    //Console mode
                    ConsoleManager.Show();
                    Console.Title = $"LEADTOOLS Installer Silent {CommandLineArgs.Mode} Mode";

                    if (OfflineHelper.CheckLicense(CommandLineArgs.LicenseZip))
                    {
                        if (RunSilent())
                        {
                            // The console is detached before the process exits with code 0.
                            ConsoleManager.Detach();
                            Environment.Exit(0);
                        }
                    }
                }
            }
            else if (CommandLineArgs.Valid == false)
            {
                // Invalid parameters print one line and end the process with exit code 1, before
                // any window is created.
                ConsoleManager.Show();
                Console.WriteLine("Invalid command line parameters. Please contact support.");
                ConsoleManager.Detach();
                Environment.Exit(1);
            }

            // Runs before InitializeComponent, so the window's controls are built after the chosen
            // theme dictionary is in place.
            SetTheme();
            // Allows up to four concurrent connections per endpoint for the downloads and service
            // calls made through ServicePointManager.
            ServicePointManager.DefaultConnectionLimit = 4;
            try
            {
                // Assigning Tls12 can throw on systems that do not support it. The catch then
                // shows a message, opens a help page and exits with code 1.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch
            {
                MessageBox.Show("You need to update Windows to use the LEADTOOLS Installer.");
                Process.Start("https://support.example/forum/posts/t14939-");
                Environment.Exit(1);
            }

            InitializeComponent();
            // Root of the system drive, for example "C:\" when the system directory is
            // "C:\Windows\system32".
            string sysRoot = Path.GetPathRoot(Environment.SystemDirectory);
            // Both values come from the installer key. A missing key or value yields null through
            // the ?. chain, which selects the defaults below.
            string savedSaveLocation = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringHelper.InstallerRegistryKey, false)?.GetValue("SaveLocation")?.ToString();
            string savedInstallLocation = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringHelper.InstallerRegistryKey, false)?.GetValue("InstallLocation")?.ToString();
            if (savedSaveLocation != null)
            {
                // A saved folder is kept only if its drive root still exists. For example, a saved
                // "E:\pkgs" with no E: drive falls back to the temp path. GetTempPath ends with a
                // separator, so plain concatenation gives a valid folder path.
                var root = Path.GetPathRoot(savedSaveLocation);
                if (Directory.Exists(root))
                    StringHelper.SaveLocation = savedSaveLocation;
                else
                    StringHelper.SaveLocation = Path.GetTempPath() + "LEADTOOLS";
            }
            else
            {
                StringHelper.SaveLocation = Path.GetTempPath() + "LEADTOOLS";
            }

            if (savedInstallLocation != null)
            {
                var root = Path.GetPathRoot(savedInstallLocation);
                // The default install folder is the system drive root plus a fixed name followed
                // by StringHelper.CurrentVersion. SilentUninstall treats a folder with this same
                // name as the default installation.
                if (Directory.Exists(root))
                    StringHelper.InstallLocation = savedInstallLocation;
                else
                    StringHelper.InstallLocation = Path.Combine(sysRoot, "LEADTOOLS" + StringHelper.CurrentVersion);
            }
            else
            {
                StringHelper.InstallLocation = Path.Combine(sysRoot, "LEADTOOLS" + StringHelper.CurrentVersion);
            }
            // Appends to the text the XAML already placed in the block, and adds an offline marker
            // when running in Offline mode.
            VersionTextblock.Text += StringHelper.Version;
            if (CommandLineArgs.Mode == Mode.Offline)
                VersionTextblock.Text += " - Offline";
            InitializeSystemTray();
            // Version, licence and server work is deferred to Loaded, so the window exists and has
            // a handle before dialogs are shown and the message hook is attached.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Returns true only when an install or uninstall mode ran without throwing. Every
        /// exception is written to the console and reported as false, so the caller then
        /// continues into the windowed start.
        /// </summary>
        bool RunSilent()
        {
            try
            {
                if (CommandLineArgs.Verbose)
                    Console.WriteLine("LEADTOOLS Installer Silent Mode Enabled");

                Console.WriteLine($"{CommandLineArgs.Mode} Started...");

                // Any mode other than Install or Uninstall returns false without printing the
                // "Done" line.
                if (CommandLineArgs.Mode == Mode.Install)
                        SilentInstall();
                else if (CommandLineArgs.Mode == Mode.Uninstall)
                        SilentUninstall();
                else
                        return false;
                
                Console.WriteLine($"{CommandLineArgs.Mode} Done.");

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes one installation in three stages. First, for the default-named folder, it
        /// unregisters components and deletes the shortcut. Next, it deletes the files bottom-up
        /// while reporting progress. Last, it removes the registry subkey, but only if the
        /// installation was found in the registry. An unregistered name still has its given folder
        /// deleted.
        /// </summary>
        private void SilentUninstall()
        {
            bool exists = true;
            // The installation name is the last segment of the directory, for example "Foo" for
            // "D:\Apps\Foo". This name is used both for the registry lookup and for the subkey
            // deleted at the end.
            string installationName = Path.GetFileName(CommandLineArgs.Directory);
            string installationLocation;
            if (!OfflineHelper.ExistsInRegistry(installationName, out installationLocation))
            {
                exists = false;
                if (CommandLineArgs.Verbose)
                    Console.WriteLine("No installation detected at this location.");

                installationLocation = CommandLineArgs.Directory;
            }

            // True only when the folder name equals the default name built in the constructor from
            // CurrentVersion.
            bool isDefault = installationName == "LEADTOOLS" + StringHelper.CurrentVersion;

            if (CommandLineArgs.Verbose)
                Console.WriteLine($"Uninstalling {installationName}...");

            // The progress reporter lives until all files are processed and is disposed before the
            // registry step.
            using (ProgressBar progress = new ProgressBar(this))
            {
                if (isDefault)
                {
                    if (CommandLineArgs.Verbose)
                        Console.WriteLine("Cleaning up components...");

                    // These helpers receive the installation folder and run while its files are
                    // still present, before deletion starts.
                    MainInstallHelper.Cleanup(installationLocation);
                    MainInstallHelper.UninstallPrinter(installationLocation);
                    MainInstallHelper.UnregisterMM(installationLocation);
                    MainInstallHelper.UnregisterThunk(installationLocation);
                    MainInstallHelper.Unregister3D(installationLocation);
                    MainInstallHelper.UnregisterPacs(installationLocation);
                    MainInstallHelper.RemoveImagesRegistryPath();
                    ShortcutsHelper.DeleteMainShortcut("LEADTOOLS " + StringHelper.CurrentVersion);
                }

                DirectoryInfo di = new DirectoryInfo(installationLocation);

                // Counts every file in all subfolders to use as the progress denominator. A folder
                // with no files never calls UpdateProgress, so the zero count is never divided. A
                // missing folder makes GetFiles throw here, and RunSilent prints the message.
                int size = di.GetFiles("*.*", SearchOption.AllDirectories).Count();
                int processed = 0;

                void UpdateProgress(int value)
                {
                    // Reports a fraction of the total. For example, 25 of 100 files reports 0.25.
                    progress.Report((double)value / size);
                }

                // Depth-first: subfolders are emptied before the folder's own files, and the
                // folder is deleted last. Every failure is swallowed, so an unremovable file or
                // folder is left behind without stopping the rest.
                void deleteEmpty(DirectoryInfo dir)
                {
                    try
                    {
                        foreach (var subDir in dir.GetDirectories())
                            deleteEmpty(subDir);

                        foreach (var file in dir.GetFiles())
                        {
                            try
                            {
                                // The counter is advanced before the delete is attempted, so files
                                // that fail to delete still move the progress forward.
                                UpdateProgress(++processed);
                                // Clearing attributes such as ReadOnly lets Delete succeed on
                                // files that would otherwise refuse removal.
                                file.Attributes = FileAttributes.Normal;
                                file.Delete();
                            }
                            catch { }
                        }

                        // Only files are checked here. A non-recursive Delete throws if a
                        // subfolder could not be removed, and the outer catch leaves this folder
                        // in place.
                        if (dir.GetFiles().Length == 0)
                            dir.Delete();
                    }
                    catch { }
                }

                if (CommandLineArgs.Verbose)
                    Console.WriteLine("Removing files...");

                deleteEmpty(di);

            }
            
            // Deletes the subkey named after the installation under the current-version key,
            // together with everything beneath it.
            if (exists)
            {
                using (RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringHelper.LEADTOOLSRegistryKeyCurrentVersion, true))
                {
                    if (registryKey != null)
                        registryKey.DeleteSubKeyTree(installationName);
                }
            }
        }

        /// <summary>
        /// Installs one package archive in console mode. The archive must be recognised by
        /// OfflineHelper.GetInstallZip, otherwise an InvalidDataException is thrown, which
        /// RunSilent prints before returning false. An already registered copy is uninstalled
        /// first, and then the package is installed through a DownloadItemControl built from the
        /// archive's metadata.
        /// </summary>
        private void SilentInstall()
        {
            // The target folder comes from the arguments. Setting it here, before the uninstall
            // below, means a previous copy's path does not change where the new copy goes.
            StringHelper.InstallLocation = CommandLineArgs.Directory;

            IOfflineModel model = OfflineHelper.GetInstallZip(CommandLineArgs.InstallZip);

            if (model != null)
            {
                FileInfo fi = new FileInfo(CommandLineArgs.InstallZip);

                DownloadItemControl dm = new DownloadItemControl
                {
                    Url = new Uri(CommandLineArgs.InstallZip).AbsoluteUri,
                    ItemName = model.ItemName,
                    Description = model.Description,
                    Abbreviation = model.Abbreviation,
                    Section = model.Section,
                    IconName = model.IconName,
                    RegistryDisplayName = model.RegistryDisplayName,
                    DateModified = fi.LastWriteTimeUtc,
                    FileSize = fi.Length.ToString(),
                    IsAvailable = true,
                    RequiresMain = false,
                    Main = this,
                };

                string existingPath;
                if (OfflineHelper.ExistsInRegistry(dm.RegistryDisplayName, out existingPath))
                {
                    if (CommandLineArgs.Verbose)
                        Console.WriteLine("Previous installation detected. Performing uninstall first.");

                    // SilentUninstall reads CommandLineArgs.Directory, so the registered location
                    // is written into it to make the uninstall target the existing copy.
                    CommandLineArgs.Directory = existingPath;
                    SilentUninstall();

                    if (CommandLineArgs.Verbose)
                        Console.WriteLine("Uninstall done");
                }

                if (CommandLineArgs.Verbose)
                    Console.WriteLine("Installing " + dm.RegistryDisplayName + "...");

                dm.Install();
            }
            else
            {
                throw new InvalidDataException(CommandLineArgs.InstallZip + " is not a package archive that this installer knows.");
            }
        }

        //Shows the window when another instance signals it.
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Another instance sends this message to bring the running window back. Handled is
            // left false and zero is returned, so default processing still takes place.
            if (msg == SingleInstance.WM_SHOWFIRSTINSTANCE)
            {
                TrayIcon.Visible = false;
                Show();
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Creates registry key for software if it doesn't already exist
        /// </summary>
        private void VerifyRegistryKey()
        {
            // OpenSubKey returns null when the key is absent, and only in that case is it created.
            // Writing under LocalMachine requires administrative rights.
            RegistryKey registry = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringHelper.LEADTOOLSRegistryKey);
            if (registry == null)
            {
                Microsoft.Win32.Registry.LocalMachine.CreateSubKey(StringHelper.LEADTOOLSRegistryKey);
            }
        }

        /// <summary>
        /// Chooses the UI language and applies it to the current thread's cultures and to the
        /// default Language of all framework elements.
        /// </summary>
        public void SetLanguage()
        {
            try
            {
                string languageString = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringHelper.InstallerRegistryKey, false)?.GetValue("AppLanguage")?.ToString();

                if (!string.IsNullOrEmpty(languageString))
                {
                    // Compares the stored code with each culture's two-letter ISO name and takes
                    // the first match. An unknown code leaves the value null, and an exception is
                    // swallowed, so both cases reach the fallback below.
                    AppLanguage language = CultureInfo.GetCultures(CultureTypes.AllCultures)
                        .Where(c => languageString == c.TwoLetterISOLanguageName)
                        .Select(a => new AppLanguage(a))
                        .FirstOrDefault();
                    AppLanguage = language;
                }
            }
            catch{}
            if (AppLanguage == null)
            {
                // The fallback uses Japanese when the current UI culture name contains "ja", and
                // English otherwise.
                if (Thread.CurrentThread.CurrentUICulture.Name.ToLower().Contains("ja"))
                {
                    AppLanguage = new AppLanguage(CultureInfo.GetCultureInfo("ja"));
                }
                else
                {
                    AppLanguage = new AppLanguage(CultureInfo.GetCultureInfo("en"));
                }
            }
            Thread.CurrentThread.CurrentUICulture = AppLanguage.CultureInfo;
            Thread.CurrentThread.CurrentCulture = AppLanguage.CultureInfo;
            // WPF allows this metadata override only once per type in a process, so SetLanguage
            // can run successfully only once.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(AppLanguage.Name)));
        }


        public void SetTheme()
        {
            // The theme name is stored as text in the installer key. When it is absent or empty,
            // the dark theme is used.
            string themeString = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringHelper.InstallerRegistryKey, false)?.GetValue("AppTheme")?.ToString();

            if (!string.IsNullOrEmpty(themeString))
            {
                var theme = Enum.Parse(typeof(Theme), themeString);
                if (theme is Theme themeInstance)
                {
                    AppTheme = themeInstance;
                }
            }
            else
            {
                AppTheme = Theme.DarkTheme;
            }
            UpdateTheme(AppTheme);
        }

        public void UpdateTheme(Theme theme)
        {
            if (theme == Theme.LightTheme)
            {
                // Replaces the source of the first merged dictionary of the application resources,
                // which this code treats as the theme slot. Controls that use dynamic resources
                // pick up the change.
                Application.Current.Resources.MergedDictionaries[0].Source = new Uri("/Themes/Light.xaml", UriKind.Relative);
            }
            else
            {
                Application.Current.Resources.MergedDictionaries[0].Source = new Uri("/Themes/Dark.xaml", UriKind.Relative);
            }
        }

        /// <summary>
        /// Called on a background task from MainWindow_Loaded. Both calls go to the service. If the
        /// first call throws, News keeps its previous value.
        /// </summary>
        public void GetServerItems()
        {
            Items = ServiceHelper.GetDownloaderItemRequests();
            News = ServiceHelper.GetNewsItems();
        }

        /// <summary>
        /// News controls are initialised on the calling thread, while LoadItems is sent through the
        /// dispatcher, so the items load on the UI thread whichever thread calls this.
        /// </summary>
        private void InitializeArrays()
        {
            News.ForEach(ni => ni.Init(this));
            Application.Current.Dispatcher.Invoke(() =>
            {
                ItemTab.LoadItems(Items, this);
            });
        }

        /// <summary>
        /// Restart the app.
        /// </summary>

        public void RestartApp()
        {
            // The cmd command uses choice with a one-second timeout that defaults to Y, which acts
            // as a delay. START then launches the entry assembly from its path, with an empty
            // window title before the quoted path.
            ProcessStartInfo Info = new ProcessStartInfo
            {
                Arguments = "/C choice /C Y /N /D Y /T 1 & START \"\" \"" + Assembly.GetEntryAssembly().Location + "\"",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                FileName = "cmd.exe"
            };
            Process.Start(Info);
            // Kill ends this process immediately, so the Closing handler and other shutdown code
            // do not run before the new instance starts.
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Add items to the news container.
        /// </summary>

        public void AddNewsItems()
        {
            // One converter parses the fixed hex colour for every link.
            BrushConverter converter = new BrushConverter();
            for (int i = 0; i < News.Count; i++)
            {
                NewsItem item = News[i];

                // Each news item gets a hyperlink with its title, added to its own control, and
                // the control is then placed in the NewsItems panel. A malformed Url throws
                // UriFormatException and stops the loop.
                Run newsRun = new Run(item.Title);
                Hyperlink link = new Hyperlink(newsRun)
                {
                    NavigateUri = new Uri(item.Url),
                    Foreground = (Brush)converter.ConvertFrom("#0090e7"),
                    TextDecorations = null
                };
                // Clicking the link is handled by Hyperlink_RequestNavigate, which opens the URI
                // with the system's default handler.
                link.RequestNavigate += Hyperlink_RequestNavigate;
                item.Control.Title.Inlines.Add(link);
                NewsItems.Children.Add(item.Control);
            }
        }

        /// <summary>
        /// Initializes system tray icon and notification bubbles.
        /// </summary>

        public void InitializeSystemTray()
        {
            // The icon starts hidden. MinimizeToTray shows it, and each handler below hides it
            // again after restoring the window.
            TrayIcon = new NotifyIcon
            {
                Icon = Properties.Resources.Main,
                Visible = false,
                Text = "LEADTOOLS Installer",
            };
            // Click, double-click and balloon-tip click all do the same thing: show the window,
            // restore it from Minimized, and remove the tray icon.
            TrayIcon.Click += (sender, args) =>
            {
                Show();
                WindowState = WindowState.Normal;

                TrayIcon.Visible = false;
            };
            TrayIcon.DoubleClick += (sender, args) =>
            {
                Show();
                WindowState = WindowState.Normal;

                TrayIcon.Visible = false;
            };
            TrayIcon.BalloonTipClicked += (sender, args) =>
            {
                Show();
                WindowState = WindowState.Normal;

                TrayIcon.Visible = false;
            };
        }

        /// Check to see if registry key exists for the product.
        /// If they don't have a key, open the evaluation form for them to create one.

        public void CheckLicense(bool forceUpdate = false)
        {
             // Licence lookup happens in two stages. First, the product's registry subkeys are
             // searched for one whose ProductName contains StringHelper.ProductName. Then that
             // licence is verified with the service. Service errors show a message and skip the
             // evaluation form, other invalid results open the update-licence dialog, and a
             // missing key, missing match or null response opens the evaluation form.
             var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringHelper.LEADTOOLSRegistryKey);
            
             bool validLicExists = false;
             bool serverIssue = false;

            if (key != null)
            {
                // Each subkey name is opened lazily as the loop reaches it. The first subkey whose
                // ProductName matches ends the loop.
                var keyNames = key.GetSubKeyNames().Select(keyName => key.OpenSubKey(keyName));
                foreach (var subKey in keyNames)
                {
                    var productName = subKey.GetValue("ProductName") as string;

                    if (productName != null && productName.Contains(StringHelper.ProductName))
                    {
                        string savedExtractedFrom = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringHelper.InstallerRegistryKey, false)?.GetValue("LicenseExtractedFrom")?.ToString();
                        string savedIsRelease = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringHelper.InstallerRegistryKey, false)?.GetValue("LicenseIsRelease")?.ToString();
                        if (!string.IsNullOrEmpty(savedIsRelease))
                        {
                            // The values are read back from strings that StoreToRegistry wrote
                            // through SetValue, so "True" parses to true and an enum name parses
                            // to its member.
                            IsReleaseLicense = bool.Parse(savedIsRelease);
                        }
                        if (!string.IsNullOrEmpty(savedExtractedFrom))
                        {
                            LicenseExtractedFrom = (LicenseExtractedFrom)Enum.Parse(typeof(LicenseExtractedFrom), savedExtractedFrom);
                        }
                        var response = ServiceHelper.VerifyLicense(forceUpdate);
                        
                        // A null response leaves validLicExists false, which leads to the
                        // evaluation form below.
                        if (response == null )
                        {
                            validLicExists = false;
                            break;
                        }

                        if (!response.IsValid)
                        {
                            switch (response.ServiceStatus)
                            {
                                // The three connection-type statuses share one branch. It shows an
                                // error and sets serverIssue, which stops the evaluation form from
                                // opening.
                                case LicenseClientStatus.RequestError:
                                case LicenseClientStatus.ServiceUnavailable:
                                case LicenseClientStatus.InternalServerError:
                                {
                                    ShowMessage("There was an error connecting to the LEADTOOLS License Service, please try again later.", "License Service Error", "OK", null);
                                    serverIssue = true;
                                    break;
                                }
                                default:
                                {
                                    UpdateLicenseWindow = new UpdateLicenseWindow(this)
                                    {
                                        Owner = this
                                    };
                                    // The loading overlay is hidden while the modal update dialog
                                    // is open and shown again after it closes.
                                    LoadingGrid.Visibility = Visibility.Hidden;
                                    UpdateLicenseWindow.ShowDialog();
                                    LoadingGrid.Visibility = Visibility.Visible;
                                    
                                    break;
                                }
                            }
                        }
                        // Any non-null response, valid or not, counts as an existing licence once
                        // its message or dialog has finished.
                        validLicExists = true;
                        break;
                    }
                }
                key.Close();
            }

             // The window is disabled while the evaluation form is shown. A false dialog result
             // shows an explanation and ends the process with code 0. Any other result continues
             // loading.
             if (!validLicExists && !serverIssue)
             {
                IsEnabled = false;
                Eval = new EvalForm(this)
                {
                    Owner = this
                };
                
                progressBar.Visibility = Visibility.Hidden;
                bool? reCheckLicense = Eval.ShowDialog();
                if (reCheckLicense == false)
                {
                    ShowMessage(Properties.Resources.EvalExplanation1, Properties.Resources.LicenseErrorText, "OK", null);
                    Environment.Exit(0);

                }
                progressBar.Visibility = Visibility.Visible;
              }
        }

        public bool StoreToRegistry(string licContents, string devKey, LicenseExtractedFrom licenseExtractedFrom, LicenseResponse response = null)
        {
            // The service checks the licence text and developer key before anything is written. An
            // invalid result or a version mismatch shows a message and returns false with the
            // registry unchanged.
            response = ServiceHelper.VerifyLicense(new LicenseRequest(){ LicContents = licContents, DevKey = devKey});
            
            if (!response.IsValid)
            {
                ShowMessage(Properties.Resources.InvalidLicenseMessage, Properties.Resources.LicenseErrorText);
                return false;
            }

            // The licence version must equal CurrentVersion read as an integer. For example, a
            // response version of 21 against "22" is reported as outdated.
            if (response.Version != int.Parse(StringHelper.CurrentVersion))
            {
                ShowMessage(Properties.Resources.OutdatedLicenseMessage, Properties.Resources.LicenseErrorText);
                return false;
            }

            RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringHelper.LEADTOOLSRegistryKey, true);
            // Creates a subkey named after the product under the product key. CheckLicense
            // enumerates subkeys of this same key.
            key.CreateSubKey(StringHelper.ProductName);
            RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringHelper.InstallerRegistryKey, true);
            registryKey.SetValue("ProductName", StringHelper.ProductName);
            registryKey.SetValue("DeveloperKey", devKey);
            registryKey.SetValue("LicenseFileContents", licContents);
            // The enum and the bool are stored as their string forms, such as "True", which
            // CheckLicense parses back.
            registryKey.SetValue("LicenseExtractedFrom", licenseExtractedFrom);
            registryKey.SetValue("LicenseIsRelease", response.IsRelease);
            IsReleaseLicense = response.IsRelease;
            // Records the setup version in a "Build Info" subkey under the installer key.
            registryKey.CreateSubKey("Build Info");
            RegistryKey subKey = registryKey.OpenSubKey("Build Info", true);
            subKey.SetValue("Setup Version", StringHelper.Version);
            registryKey.Close();
            subKey.Close();

            return true;
        }

        public void WriteConsole(String message)
        {
            if (CommandLineArgs.Verbose)
                Console.WriteLine(message);
        }

        /// <summary>
        /// When called from a thread other than the window's, the dialog is built and shown through
        /// the application dispatcher, and the call waits for its result. Each call replaces the
        /// CustomMessageBox property with a new box.
        /// </summary>
        public bool? ShowMessage(String message, String title, string leftButtonText = "OK", string rightButtonText = "Cancel")
        {
            if (!Dispatcher.CheckAccess())
            {
                    return Application.Current.Dispatcher.Invoke(() =>
                    {
                        CustomMessageBox = new CustomMessageBox(this);
                        CustomMessageBox.SetMessage(message, title, leftButtonText, rightButtonText);
                        return CustomMessageBox.ShowDialog();
                    });
               
            }
            else
            {
                CustomMessageBox = new CustomMessageBox(this);
                CustomMessageBox.SetMessage(message, title, leftButtonText, rightButtonText);
                return CustomMessageBox.ShowDialog();
            }
        }

        public bool ShowEvalWarning()
        {
            EvalUncheckedWindow evalUncheckedWindow = new EvalUncheckedWindow(this);
            // Shows the dialog modally and returns its result converted to bool.
            return (bool)evalUncheckedWindow.ShowDialog();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            bool offline = CommandLineArgs.Mode == Mode.Offline;

            // The hook is added first, so the show-first-instance message is handled even while
            // the later modal dialogs are open.
            IntPtr windowHandle = new WindowInteropHelper(this).Handle;
            HwndSource source = HwndSource.FromHwnd(windowHandle);
            source.AddHook(new HwndSourceHook(WndProc));

            ErrorWindow = new ErrorWindow(this);

            if (!offline)
            {
                ServiceHelper = new ServiceHelper(this);
            }

            // Offline mode needs valid arguments and a licence archive that passes the check. If
            // the check fails, control falls through to the online path below.
            if (CommandLineArgs.Valid == true && offline)
            {
                try
                {
                    if (OfflineHelper.CheckLicense(CommandLineArgs.LicenseZip))
                    {
                        FileInfo[] dirs = null;
                        // A Directory argument becomes the save location and is searched first.
                        // Without it, the search uses the save location restored in the
                        // constructor.
                        if (!String.IsNullOrEmpty(CommandLineArgs.Directory))
                        {
                            StringHelper.SaveLocation = CommandLineArgs.Directory;
                            DirectoryInfo di = new DirectoryInfo(CommandLineArgs.Directory);
                            // Only the top level of the folder is searched, and the suffix test
                            // ignores case. For example, "Pkg.TAR.GZ" matches.
                            dirs = di.GetFiles("*.*")
                                .Where(file => file.Name.ToLower().EndsWith(".zip")
                                               || file.Name.ToLower().EndsWith(".tar.gz"))
                                .ToArray();
                        }
                        if (dirs == null || dirs.Length == 0)
                        {
                            DirectoryInfo di = new DirectoryInfo(StringHelper.SaveLocation);
                            dirs = di.GetFiles("*.*")
                                .Where(file => file.Name.ToLower().EndsWith(".zip")
                                               || file.Name.ToLower().EndsWith(".tar.gz"))
                                .ToArray();
                        }

                        // An empty folder shows an error, but loading continues, so the window
                        // opens with no items.
                        if (dirs.Length == 0)
                        {
                            ShowMessage("No offline .zip packages detected in " + StringHelper.SaveLocation + ".\r\nEnsure the correct ZIP files are present in this directory and restart the application for recognition.", "Package Installation Error");
                        }

                        List<DownloadModel> models = new List<DownloadModel>();
                        foreach (FileInfo file in dirs)
                        {
                            // Archives that OfflineHelper does not recognise return null and are
                            // left out of the list.
                            IOfflineModel model = OfflineHelper.GetInstallZip(file.FullName);
                            if (model != null)
                            {
                                models.Add(new DownloadModel
                                {
                                    Url = new Uri(file.FullName).AbsoluteUri,
                                    ItemName = model.ItemName,
                                    Description = model.Description,
                                    Abbreviation = model.Abbreviation,
                                    Section = model.Section,
                                    IconName = model.IconName,
                                    RegistryDisplayName = model.RegistryDisplayName,
                                    DateModified = file.LastWriteTimeUtc,
                                    FileSize = file.Length.ToString(),
                                    IsAvailable = true,
                                    RequiresMain = false,
                                });
                            }
                        }

                        // Serializing to JSON lets the offline list go through the same
                        // LoadItems(string) entry as the server data.
                        Items = JsonConvert.SerializeObject(models);
                        ItemTab.LoadItems(Items, this);

                        LoadingGrid.Visibility = Visibility.Hidden;
                        LowerGrid.Visibility = Visibility.Visible;
                        // A successful offline load stops here and skips the version check,
                        // licence check and server fetch. An invalid licence falls through to the
                        // online path.
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // An unreadable or missing package folder is reported here, since offline
                    // mode has no service to fall back on.
                    LogHelper.LogError(ex, this);
                    ErrorWindow.ShowError(ex.Message);
                    return;
                }
            }

            try
            {
                string ver = "";
                try
                {
                    // A failed or empty version response is logged and reported, and execution
                    // then continues into the comparison below.
                    ver = ServiceHelper.GetVersion();
                    if (string.IsNullOrEmpty(ver))
                    {
                        throw new Exception();
                    }
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        LogHelper.LogError(ex, this);
                        ErrorWindow.ShowError(Properties.Resources.CouldNotConnectMessage);
                    });
                }
                // Version compares component by component, so "1.10" counts as newer than "1.9". A
                // newer live version hides this window and shows the update dialog modally, and
                // the flow then continues to the licence check.
                Version currentVersion = new Version(StringHelper.Version);
                Version liveVersion = new Version(ver);

                if (currentVersion < liveVersion)
                {
                    Hide();
                    UpdateRequiredWindow updateRequiredWindow = new UpdateRequiredWindow(this);
                    updateRequiredWindow.ShowDialog();

                }

                // The licence check runs on the UI thread, and its dialogs finish before the
                // background fetch starts.
                CheckLicense();
                // The fetch runs off the UI thread. Whether it succeeds or fails, the final
                // dispatcher block fills the tabs and news from whatever Items and News hold,
                // hides the loading overlay and brings the window to the front.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        GetServerItems();
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            LogHelper.LogError(ex, this);
                            ErrorWindow.ShowError(Properties.Resources.UnableToConnectMessage);
                        });
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        InitializeArrays();
                        AddNewsItems();
                        LoadingGrid.Visibility = Visibility.Hidden;
                        LowerGrid.Visibility = Visibility.Visible;
                        WinApi.ShowToFront(windowHandle);
                    });
                });
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, this);
                ErrorWindow.ShowError("There was an error retrieving the available items from the server.");
            }
        }

        public void MinimizeToTray()
        {
            // Does nothing unless the window is minimized. When it is, the tray icon replaces the
            // hidden window.
            if (WindowState == WindowState.Minimized)
            {
                TrayIcon.Visible = true;
                Hide();
            }
        }

        private void DownloadManager_Closed(object sender, EventArgs e)
        {
            // The tray icon is cleared and disposed when the window closes. DoEvents then
            // processes pending Windows Forms messages.
            TrayIcon.Icon = null;
            TrayIcon.Dispose();
            System.Windows.Forms.Application.DoEvents();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.ToString());
        }

        //Warning about closing if downloads are occuring
        private void DownloadManager_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // While items are active, closing is cancelled and the warning dialog is shown
            // instead. Otherwise Environment.Exit ends the whole process, including any background
            // tasks.
            if (ItemTab != null && ItemTab.ItemsActive == true)
            {
                e.Cancel = true;
                Warning = new CloseWarning(this)
                {
                    Owner = this
                };
                Warning.ShowDialog();
            }
            else
            {
                Environment.Exit(0);
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            SettingsWindow = new Settings(this)
            {
                Owner = this,
            };
            SettingsWindow.ShowDialog();
        }
        /// <summary>
        /// Each call tags the popup with a new id, so a delayed close closes only its own popup.
        /// For example, call A at 0 ms and call B at 2000 ms, each lasting 3000 ms: at 3000 ms A's
        /// timer sees B's id and leaves the popup open, and B's timer closes it at 5000 ms.
        /// </summary>
        public void ShowNotification(string text, int duration = 3000)
        {
            Guid id = Guid.NewGuid();
           
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The tray balloon is used when the window is in the tray, and the in-window popup
                // when the window is visible and active. In any other state nothing is shown,
                // though the close timer still runs.
                if (TrayIcon.Visible)
                {
                    TrayIcon.BalloonTipText = text;
                    TrayIcon.ShowBalloonTip(duration);
                }
                else if (IsVisible && IsActive)
                {
                    NotifPopup.Tag = id;
                    // Closing an open popup before setting the new text makes it reopen with the
                    // new message.
                    if (NotifPopup.IsOpen)
                        NotifPopup.IsOpen = false;
                    popupText.Text = text;
                    NotifPopup.IsOpen = true;
                }
            });


            Task.Factory.StartNew(() =>
            {
                // The wait runs on a pool thread, so the UI stays responsive.
                Thread.Sleep(duration);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (NotifPopup.IsOpen && (Guid)NotifPopup.Tag == id)
                        NotifPopup.IsOpen = false;
                });
            });
        }

        private void OnMinimizeButtonClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DownloadManager_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                var position = e.GetPosition(this);
                // Only a left press within the top 35 pixels starts a drag. An open popup is
                // closed first, because a WPF Popup stays at its screen position while the window
                // moves.
                if (position.Y <= 35)
                {
                    if (NotifPopup != null && NotifPopup.IsOpen)
                        NotifPopup.IsOpen = false;
                    DragMove();
                }
            }
        }

        private void FeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            FeedbackWindow = new FeedbackWindow(this)
            {
                Owner = this,
            };
            FeedbackWindow.ShowDialog();
        }
    }
}
