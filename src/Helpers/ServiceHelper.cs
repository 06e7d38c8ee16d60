using MeltaVex.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace MeltaVex.Helpers
{
    /// <summary>
    /// Talks to the MeltaVex online service whose base address is App.config's ServiceUrl.
    /// </summary>
    public class ServiceHelper
    {
        private readonly MainWindow main;
        private readonly Uri baseUri;

        public ServiceHelper(MainWindow main)
        {
            this.main = main;
            // The address ends with "/", so relative paths combine below it.
            baseUri = new Uri(ConfigurationManager.AppSettings["ServiceUrl"]);
        }

        /// <summary>
        /// Get the newest installer version the service offers.
        /// </summary>
        public string GetVersion()
        {
            return Get("version").Trim();
        }

        /// <summary>
        /// Get the JSON list of the packages of the current version, as the service sends it.
        /// </summary>
        public string GetDownloaderItemRequests()
        {
            return Get("items?version=" + StringHelper.CurrentVersion);
        }

        /// <summary>
        /// Get the news items shown in the news column.
        /// </summary>
        public List<NewsItem> GetNewsItems()
        {
            return JsonConvert.DeserializeObject<List<NewsItem>>(Get("news"));
        }

        /// <summary>
        /// Verify a licence and key with the service. A failed call throws its WebException.
        /// </summary>
        /// <param name="request">The licence contents and the developer key</param>
        public LicenseResponse VerifyLicense(LicenseRequest request)
        {
            return JsonConvert.DeserializeObject<LicenseResponse>(Post("license", request));
        }

        /// <summary>
        /// Verify the licence and key stored in the registry. Returns null when none is stored;
        /// a failed call gives an invalid response whose ServiceStatus tells why.
        /// </summary>
        /// <param name="forceUpdate">Adds force=true to the request</param>
        public LicenseResponse VerifyLicense(bool forceUpdate)
        {
            string license;
            string developerKey;
            MainInstallHelper.ReadStoredLicense(out license, out developerKey);
            var request = new LicenseRequest { LicContents = license, DevKey = developerKey };

            if (string.IsNullOrEmpty(request.LicContents) || string.IsNullOrEmpty(request.DevKey))
            {
                return null;
            }

            LicenseResponse response;
            try
            {
                response = JsonConvert.DeserializeObject<LicenseResponse>(Post(forceUpdate ? "license?force=true" : "license", request));
            }
            catch (WebException ex)
            {
                var status = (ex.Response as HttpWebResponse)?.StatusCode;
                ex.Response?.Close();
                return new LicenseResponse
                {
                    IsValid = false,
                    ServiceStatus = status == HttpStatusCode.ServiceUnavailable ? LicenseClientStatus.ServiceUnavailable
                        : status == HttpStatusCode.InternalServerError ? LicenseClientStatus.InternalServerError
                        : LicenseClientStatus.RequestError
                };
            }
            catch (Exception)
            {
                return new LicenseResponse { IsValid = false, ServiceStatus = LicenseClientStatus.RequestError };
            }

            if (response != null && response.IsValid)
            {
                main.IsReleaseLicense = response.IsRelease;
            }

            return response;
        }

        /// <summary>
        /// Report an event to the service in the background. Never throws.
        /// </summary>
        /// <param name="data">The event's text, such as an item's url or an error message</param>
        /// <param name="type">The kind of event</param>
        public void SendUpdate(string data, EventType type)
        {
            Task.Run(() =>
            {
                try
                {
                    Post("events", new { Type = type.ToString(), Data = data, Version = StringHelper.Version });
                }
                catch { }
            });
        }

        /// <summary>
        /// Download the newest installer into a file.
        /// </summary>
        /// <param name="path">The file to write</param>
        public void DownloadInstaller(string path)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.DownloadFile(new Uri(baseUri, "installer"), path);
            }
        }

        /// <summary>
        /// GET a path below the base address and return the answer's text.
        /// </summary>
        private string Get(string relativeUri)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return client.DownloadString(new Uri(baseUri, relativeUri));
            }
        }

        /// <summary>
        /// POST an object as JSON to a path below the base address and return the answer's text.
        /// </summary>
        private string Post(string relativeUri, object body)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(new Uri(baseUri, relativeUri), JsonConvert.SerializeObject(body));
            }
        }
    }
}
