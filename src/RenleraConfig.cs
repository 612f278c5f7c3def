using System.Configuration;

namespace Renlera.Common
{
    public class RenleraConfig
    {
        /// <summary>
        /// The application server's service URL: appSettings key "Url" of the program's config
        /// file, empty when unset.
        /// </summary>
        public static string Url = ConfigurationManager.AppSettings["Url"] ?? string.Empty;
    }
}
