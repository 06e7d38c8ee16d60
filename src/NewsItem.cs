using Newtonsoft.Json;

namespace MeltaVex
{
    /// <summary>
    /// A news entry from the service's JSON list.
    /// </summary>
    public class NewsItem
    {
        public string Title { get; set; }
        public string Url { get; set; }

        [JsonIgnore]
        public NewsItemControl Control { get; set; }

        public void Init(MainWindow main)
        {
            Control = new NewsItemControl();
        }
    }
}
