namespace Renlera.Common
{
    /// <summary>
    /// 登录信息: what the operator card and the server tell about the operator while logging in.
    /// Fields rather than properties, since several are filled by ref from the card.
    /// </summary>
    public class LoginInfo
    {
        public string userCardId = string.Empty;
        public string certNo = string.Empty;
        public string passWord = string.Empty;
        public string signData = string.Empty;
        public string userName = string.Empty;
        public string entName = string.Empty;
        public string entId = string.Empty;
        public string entMode = string.Empty;
        public string subSysInfo = string.Empty;
        public string cardType = string.Empty;
        public string entInfo = string.Empty;
        public string userInfo = string.Empty;
        public string groupInfo = string.Empty;
        public string manualInfo = string.Empty;
        public string SessionId = string.Empty;
        public string clientId = string.Empty;
    }
}
