namespace MeltaVex
{
    /// <summary>
    /// Available must stay first: it is the default value, which the control's constructor sets
    /// before StateChanged has a handler.
    /// </summary>
    public enum DownloadItemState
    {
        Available,
        Downloading,
        Downloaded,
        Redownloading,
        Installing,
        InstallingExe,
        Installed,
        UpdateDownloading,
        UpdateInstalling,
        UpdateInstallingExe,
        RepairDownloading,
        RepairInstalling,
        Uninstalling
    }

    /// <summary>
    /// The int values travel in the item JSON as the Section field.
    /// </summary>
    public enum Section
    {
        Main,
        Other,
        AddOns,
        ZipFiles,
        VirtualPrinter
    }

    public enum Theme
    {
        LightTheme,
        DarkTheme
    }

    public enum LicenseExtractedFrom
    {
        Zip
    }

    public enum Mode
    {
        None,
        Install,
        Uninstall,
        Offline
    }

    [System.Flags]
    public enum InstallFlags
    {
        None = 0,
        InstallVP = 1,
        InstallMM = 2
    }

    public enum EventType
    {
        StartDownload,
        FinishDownload,
        CancelDownload,
        StartInstall,
        FinishInstall,
        StartUpdate,
        FinishUpdate,
        StartUninstall,
        FinishUninstall,
        LicenseAdded,
        Error,
        Feedback
    }
}
