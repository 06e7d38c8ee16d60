using System.Globalization;

namespace MeltaVex
{
    public class AppLanguage
    {
        public AppLanguage(CultureInfo cultureInfo)
        {
            CultureInfo = cultureInfo;
        }

        public CultureInfo CultureInfo { get; }

        /// <summary>
        /// The IETF language tag, for example "ja".
        /// </summary>
        public string Name => CultureInfo.IetfLanguageTag;
    }
}
