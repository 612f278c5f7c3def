using Renlera.Common.User;

namespace Renlera.Framework
{
    /// <summary>
    /// The client program's state after login: its licence, the CAS session and the operator.
    /// </summary>
    public class ApplicationContext
    {
        public static readonly ApplicationContext Instance = new ApplicationContext();

        public PasInfo PasInfo = new PasInfo();
        public string SessionId = string.Empty;
        public BaseOperatorInfo UserInfo;
    }

    /// <summary>
    /// The client installation and its licence.
    /// </summary>
    public class PasInfo
    {
        public string InstallId = string.Empty;
        public string ClientID = string.Empty;
        public string CustomsCode = string.Empty;
        public string LicenseApplyNo = string.Empty;
        public string LicenseID = string.Empty;
        public bool NeedCheckActivate;
        public bool IsActivated;
        /// <summary>
        /// End of the probation period, yyyyMMdd.
        /// </summary>
        public string ProbationDate = string.Empty;
    }
}
