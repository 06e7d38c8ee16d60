/*
 * Data shapes for licence checks: ServiceHelper posts a LicenseRequest as JSON and reads the
 * service's answer into a LicenseResponse.
 */
namespace MeltaVex.Models
{
    public enum LicenseClientStatus
    {
        Success,
        InvalidLicense,
        /// <summary>
        /// A failed call gets this unless its HTTP status was 503 or 500, which map to the two
        /// values below.
        /// </summary>
        RequestError,
        ServiceUnavailable,
        InternalServerError
    }

    public class LicenseRequest
    {
        public string LicContents { get; set; }
        public string DevKey { get; set; }
    }

    public class LicenseResponse
    {
        public bool IsValid { get; set; }
        public int Version { get; set; }
        public bool IsRelease { get; set; }
        public LicenseClientStatus ServiceStatus { get; set; }
    }
}
