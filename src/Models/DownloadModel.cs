using System;

namespace MeltaVex.Models
{
    /// <summary>
    /// The fields of a catalogue entry that the silent install reads.
    /// </summary>
    public interface IOfflineModel
    {
        string ItemName { get; set; }
        string Description { get; set; }
        string Abbreviation { get; set; }
        int Section { get; set; }
        string IconName { get; set; }
        string RegistryDisplayName { get; set; }
    }

    /// <summary>
    /// One item of the JSON list that DownloadItemTab.LoadItems reads into DownloadItemControl.
    /// </summary>
    public class DownloadModel : IOfflineModel
    {
        public string Url { get; set; }
        public string ItemName { get; set; }
        public string Description { get; set; }
        public string Abbreviation { get; set; }
        public int Section { get; set; }
        public string IconName { get; set; }
        public string RegistryDisplayName { get; set; }
        public DateTime DateModified { get; set; }
        public string FileSize { get; set; }
        public bool IsAvailable { get; set; }
        public bool RequiresMain { get; set; }
    }
}
