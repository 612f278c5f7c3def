namespace Renlera.Common.Net
{
    /// <summary>
    /// The client installation and its licence, as the server returns them with a CAS session.
    /// </summary>
    public class ClientInfo
    {
        public string InstallId = string.Empty;
        public string ClientId = string.Empty;
        public string CustomCode = string.Empty;
        public string ApplyNo = string.Empty;
        public string LicId = string.Empty;
        public bool NeedActivate;
        /// <summary>
        /// End of the probation period, yyyyMMdd.
        /// </summary>
        public string ProbationDays = string.Empty;
    }
}
