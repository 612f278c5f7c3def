using System;
using System.IO;
using Renlera.Common.User;
using Renlera.Framework;
using Xunit;
using Forms = System.Windows.Forms;

// The library keeps static state (the card, the server config, the application context).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renlera.Common.Tests
{
    public class LoginTests
    {
        private const string EntPin = "12345678";
        private const string AgentPin = "87654321";

        /// <summary>
        /// xUnit creates a new instance for each test, so this undoes the flags, URL and licence
        /// that earlier tests change. CheckServer has to succeed here because it loads the QPS
        /// config that other tests read and change.
        /// </summary>
        public LoginTests()
        {
            Mapping.ScaxReachable = true;
            Mapping.DcasVerifyMode = false;
            RenleraConfig.Url = string.Empty;
            ApplicationContext.Instance.PasInfo = new PasInfo();
            Insert("ent-card.txt");
            string err;
            Assert.True(CommFunc.CheckServer(out err), err);
        }

        /// <summary>
        /// Only sets the path; the card stub reads the file when the card is next initialised, so
        /// the steps that follow see the new card.
        /// </summary>
        private static void Insert(string cardFile)
        {
            Environment.SetEnvironmentVariable("IKEY_CARD", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", cardFile));
        }

        // The card read and the enterprise info fetched, as a login form does first.
        private static LoginInfo ReadCard(string pin)
        {
            LoginInfo loginInfo = new LoginInfo();
            loginInfo.passWord = pin;
            string err;
            Assert.True(CommFunc.IKeyVerify(pin, loginInfo, out err), err);
            Assert.True(CommFunc.DealRAInfo(loginInfo, out err), err);
            Assert.True(CommFunc.DealLoginInfo(loginInfo, out err), err);
            return loginInfo;
        }

        /// <summary>
        /// A full enterprise login up to a CAS session, for the ReAuthenticate tests, which need
        /// one.
        /// </summary>
        private static LoginInfo LogIn()
        {
            LoginInfo loginInfo = ReadCard(EntPin);
            string err;
            Assert.True(CasLogin.CasAuthenticate(loginInfo, out err), err);
            return loginInfo;
        }

        private static string UserInfo(DateTime certDate, DateTime powerDate)
        {
            // Split on "||", the 50 bars give 25 empty fields, so certDate is field 25 and, after
            // one empty field, powerDate is field 27. The "a||b" case below is too short to hold
            // either date.
            return new string('|', 50) + certDate.ToString("yyyyMMdd") + "||||" + powerDate.ToString("yyyyMMdd");
        }

        [Fact]
        public void CheckServer_LoadsTheServerConfig()
        {
            // The five values are the server's QPS entries in order. Entry 3, "2200,2201", lists
            // the accepted customs codes, and GetMainCustomsCode returns its first code here.
            Assert.Equal(new string[] { "1", "30", "5", "2200,2201", "0" }, CommFunc.GetQPSInfo());
            Assert.Equal("2200", CommFunc.GetMainCustomsCode());
        }

        [Fact]
        public void IKeyVerify_ReadsTheCard()
        {
            LoginInfo loginInfo = new LoginInfo();
            string err;
            Assert.True(CommFunc.IKeyVerify(EntPin, loginInfo, out err), err);
            Assert.Equal("张三", loginInfo.userName);
            Assert.Equal("8930000012345", loginInfo.userCardId);
            Assert.Equal("示例进出口有限公司", loginInfo.entName);
            Assert.Equal("3122480001", loginInfo.entId);
            Assert.Equal("00", loginInfo.entMode);
            Assert.Equal("0101000012345678", loginInfo.certNo);
            Assert.NotEqual(string.Empty, loginInfo.signData);
        }

        [Fact]
        public void IKeyVerify_RefusesNoCardWrongPinAndOtherUnitTypes()
        {
            string err;
            // With the enterprise card in, PIN "0" fails verification: -010006, followed by the
            // card's error text for code 2.
            Assert.False(CommFunc.IKeyVerify("0", new LoginInfo(), out err));
            Assert.StartsWith("-010006\n", err);
            Assert.EndsWith(CommFunc.IKeyRunErrInfo(2), err);

            // A card of unit type 01 is neither the enterprise type 00 nor the customs type 03. It
            // is refused with a message that has no code.
            string card = Path.GetTempFileName();
            File.WriteAllText(card, "CardId=1\nEntMode=01\nPin=1\n");
            Environment.SetEnvironmentVariable("IKEY_CARD", card);
            Assert.False(CommFunc.IKeyVerify("1", new LoginInfo(), out err));
            Assert.Equal("非法单位类别(IC卡类别)IC卡", err);

            // With the file gone the card stub reports no card, so the failure comes from opening
            // the card (-010005, init error 1) and not from the PIN.
            File.Delete(card);
            Assert.False(CommFunc.IKeyVerify(EntPin, new LoginInfo(), out err));
            Assert.StartsWith("-010005\n", err);
            Assert.EndsWith(CommFunc.IKeyInitErrInfo(1), err);
        }

        [Fact]
        public void DealRAInfo_FillsTheEnterpriseInfo()
        {
            LoginInfo loginInfo = ReadCard(EntPin);
            // These values come from the stub server's record of the card. DealRAInfo also adds an
            // access record whose first field is the card id.
            Assert.Equal("QP01,QP02", loginInfo.subSysInfo);
            Assert.Equal("00||5", loginInfo.cardType);
            Assert.StartsWith("3122480001||3122480001||示例进出口有限公司", loginInfo.entInfo);
            Assert.Equal("G01||默认组", loginInfo.groupInfo);
            Assert.Equal("B22001000001!!B22001000002", loginInfo.manualInfo);
            Assert.Equal(loginInfo.userCardId, Mapping.AccessRecords[Mapping.AccessRecords.Count - 1][0]);

            // GetEnterpriseInfoWithIC gets only the card id and is expected to return the same
            // entInfo as DealRAInfo.
            LoginInfo withIC = new LoginInfo();
            withIC.userCardId = loginInfo.userCardId;
            string err;
            Assert.True(CommFunc.GetEnterpriseInfoWithIC(withIC, out err), err);
            Assert.Equal(loginInfo.entInfo, withIC.entInfo);
        }

        [Fact]
        public void DealRAInfo_TakesTheDcasPathAndReportsARefusedCard()
        {
            // In DCAS verify mode DealRAInfo takes another route, which still yields the same card
            // type.
            Mapping.DcasVerifyMode = true;
            Assert.Equal("00||5", ReadCard(EntPin).cardType);

            // Replacing the card id with one the server does not know gives -010025 and leaves
            // entInfo empty.
            LoginInfo loginInfo = ReadCard(EntPin);
            loginInfo.userCardId = "0000";
            string err;
            Assert.False(CommFunc.DealRAInfo(loginInfo, out err));
            Assert.StartsWith("-010025\n", err);
            Assert.Equal(string.Empty, loginInfo.entInfo);
        }

        [Fact]
        public void DealLoginInfo_DerivesEntModeAndEntId()
        {
            // Worked example: card type "03||1" gives entMode "03", the part before "||", and
            // entInfo "a||E1||c" gives entId "E1", its second field.
            LoginInfo loginInfo = new LoginInfo();
            loginInfo.cardType = "03||1";
            loginInfo.entInfo = "a||E1||c";
            string err;
            Assert.True(CommFunc.DealLoginInfo(loginInfo, out err), err);
            Assert.Equal("03", loginInfo.entMode);
            Assert.Equal("E1", loginInfo.entId);
        }

        [Fact]
        public void CheckCustomsCode_AcceptsAListedCode()
        {
            string err;
            Assert.True(CommFunc.CheckCustomsCode(ReadCard(EntPin), out err), err);
        }

        [Fact]
        public void CheckCustomsCode_AcceptsAllFor0000AndRefusesACodeNotListed()
        {
            LoginInfo loginInfo = ReadCard(EntPin);
            string err;
            // QPSConfig is shared state, and entry 3 is the list of accepted customs codes. The
            // card's code 2200 is not in "2201,0000" but is accepted because 0000 admits every
            // code. With "2201" alone the same card is refused with -010032.
            CommFunc.QPSConfig[3] = "2201,0000";
            Assert.True(CommFunc.CheckCustomsCode(loginInfo, out err), err);
            CommFunc.QPSConfig[3] = "2201";
            Assert.False(CommFunc.CheckCustomsCode(loginInfo, out err));
            Assert.StartsWith("-010032\n", err);
        }

        [Fact]
        public void GetCustomsCode_ReadsTheFieldOfTheCardType()
        {
            // The IC type decides which entInfo field holds the customs code. For the customs type
            // it is the third field of "C||D||2201".
            Assert.Equal("2200", CommFunc.GetCustomsCode(ReadCard(EntPin).entInfo, CommFunc.IcTypeCoporation));
            Assert.Equal("2201", CommFunc.GetCustomsCode("C||D||2201", CommFunc.IcTypeCustoms));
        }

        [Fact]
        public void CheckCertDate_AcceptsDatesFarAhead()
        {
            string err;
            Assert.True(CommFunc.CheckCertDate(ReadCard(EntPin), out err), err);
            // ConvertStr2Date reads yyyyMMdd and returns DateTime.MinValue for an impossible date
            // such as month 13, instead of throwing.
            Assert.Equal(new DateTime(2024, 1, 31), CommFunc.ConvertStr2Date("20240131"));
            Assert.Equal(DateTime.MinValue, CommFunc.ConvertStr2Date("20241301"));
        }

        [Fact]
        public void CheckCertDate_RefusesExpiringDatesAndShortUserInfo()
        {
            LoginInfo loginInfo = new LoginInfo();
            loginInfo.cardType = "00||5";
            DateTime far = DateTime.Today.AddYears(5);
            DateTime soon = DateTime.Today.AddDays(10);
            string err;

            // The cases, with dates relative to today, are: a power date two days past gives
            // -010071. A certificate ending in 10 days gives -010028, with that date in the
            // message. A power date 10 days ahead gives -010070. A user info too short to hold the
            // dates gives -010027.
            loginInfo.userInfo = UserInfo(far, DateTime.Today.AddDays(-2));
            Assert.False(CommFunc.CheckCertDate(loginInfo, out err));
            Assert.StartsWith("-010071\n", err);

            loginInfo.userInfo = UserInfo(soon, far);
            Assert.False(CommFunc.CheckCertDate(loginInfo, out err));
            Assert.StartsWith("-010028\n", err);
            Assert.EndsWith(soon.ToString("yyyy年MM月dd日"), err);

            loginInfo.userInfo = UserInfo(far, soon);
            Assert.False(CommFunc.CheckCertDate(loginInfo, out err));
            Assert.StartsWith("-010070\n", err);

            loginInfo.userInfo = "a||b";
            Assert.False(CommFunc.CheckCertDate(loginInfo, out err));
            Assert.StartsWith("-010027\n", err);
        }

        [Fact]
        public void VerifyRAWithDCA_PassesTheScaxChallenge()
        {
            string err;
            // The stub server accepts a DCA random only once and only for the card it was issued
            // to.
            Assert.True(CommFunc.VerifyRAWithDCA(ReadCard(EntPin), out err), err);
        }

        [Fact]
        public void CheckKeyInfomation_AcceptsAKnownCard()
        {
            string message;
            // A registered card with no notice passes with an empty message.
            Assert.True(CommFunc.CheckKeyInfomation(ReadCard(EntPin), out message), message);
            Assert.Equal(string.Empty, message);
        }

        [Fact]
        public void CheckKeyInfomation_RefusesAnUnknownCardAndShowsANotice()
        {
            LoginInfo loginInfo = ReadCard(EntPin);
            loginInfo.userCardId = "0000";
            string message;
            Assert.False(CommFunc.CheckKeyInfomation(loginInfo, out message));

            Insert("agent-card.txt");
            loginInfo = ReadCard(AgentPin);
            // The timer closes every open form each half second, so a notice shown in a form
            // cannot block the test. The notice text still comes back as the message.
            Forms.Timer timer = new Forms.Timer();
            timer.Interval = 500;
            timer.Tick += delegate
            {
                foreach (Forms.Form form in new System.Collections.ArrayList(Forms.Application.OpenForms))
                    form.Close();
            };
            timer.Start();
            Assert.True(CommFunc.CheckKeyInfomation(loginInfo, out message), message);
            timer.Stop();
            Assert.Equal("您的IC/IKEY卡将于下月更换，请联系制卡部门。", message);
        }

        [Fact]
        public void Authenticate_FirstAndLaterCalls()
        {
            LoginInfo loginInfo = ReadCard(EntPin);
            string message;
            // Both the first call (true) and a later call (false) must pass, and the later one
            // returns the success text.
            Assert.True(CommFunc.Authenticate(EntPin, loginInfo, true, out message), message);
            Assert.True(CommFunc.Authenticate(EntPin, loginInfo, false, out message), message);
            Assert.Equal("身份认证成功！", message);
        }

        [Fact]
        public void Authenticate_RefusesWrongPasswordAndOtherCardAndSkipsForSoap()
        {
            LoginInfo loginInfo = ReadCard(EntPin);
            string message;
            Assert.False(CommFunc.Authenticate("0", loginInfo, true, out message));
            Assert.StartsWith("-010011\n", message);

            // The agency card inserted after the enterprise card was read gives -010012, because
            // the card no longer matches loginInfo.
            Insert("agent-card.txt");
            Assert.False(CommFunc.Authenticate(EntPin, loginInfo, false, out message));
            Assert.StartsWith("-010012\n", message);

            // With no card at all and a SOAP URL configured, Authenticate succeeds without
            // touching the card.
            Environment.SetEnvironmentVariable("IKEY_CARD", null);
            RenleraConfig.Url = "http://localhost/QuickPass/SOAP";
            Assert.True(CommFunc.Authenticate(EntPin, loginInfo, false, out message), message);
        }

        [Fact]
        public void CasAuthenticate_LogsTheEnterpriseOperatorIn()
        {
            LoginInfo loginInfo = ReadCard(EntPin);
            string err;
            Assert.True(CasLogin.CasAuthenticate(loginInfo, out err), err);
            // On success err holds the licence's probation end date, not an error. The session id,
            // client id and customs code are set in both loginInfo and ApplicationContext, and the
            // new licence is not yet activated.
            Assert.Equal("29991231", err);
            Assert.NotEqual(string.Empty, loginInfo.SessionId);
            Assert.Equal(loginInfo.SessionId, ApplicationContext.Instance.SessionId);
            Assert.IsType<OperatorInfo>(ApplicationContext.Instance.UserInfo);
            Assert.Equal("00||5", loginInfo.cardType);
            Assert.Equal("B22001000001!!B22001000002", loginInfo.manualInfo);
            Assert.NotEqual(string.Empty, loginInfo.clientId);
            Assert.Equal(loginInfo.clientId, ApplicationContext.Instance.PasInfo.ClientID);
            Assert.Equal("2200", ApplicationContext.Instance.PasInfo.CustomsCode);
            Assert.False(ApplicationContext.Instance.PasInfo.IsActivated);
        }

        [Fact]
        public void CasAuthenticate_LogsTheAgencyOperatorIn()
        {
            Insert("agent-card.txt");
            LoginInfo loginInfo = ReadCard(AgentPin);
            string err;
            Assert.True(CasLogin.CasAuthenticate(loginInfo, out err), err);
            // The agency card's operator is stored as a DepOperatorInfo, and its card type ends in
            // 3 instead of 5.
            Assert.IsType<DepOperatorInfo>(ApplicationContext.Instance.UserInfo);
            Assert.Equal("00||3", loginInfo.cardType);
            Assert.StartsWith("3122980002||3122980002||示例报关行有限公司", loginInfo.entInfo);
        }

        [Fact]
        public void CasAuthenticate_RefusesUnknownCardOtherCertificateAndWrongPin()
        {
            LoginInfo loginInfo = ReadCard(EntPin);
            string err;
            // An unregistered id gives -010025 at the start, with -010072 also in the text. A
            // certificate number the server does not hold gives -010031. A wrong password gives
            // -010006, the code IKeyVerify gives for a wrong PIN.
            loginInfo.userCardId = "0000";
            Assert.False(CasLogin.CasAuthenticate(loginInfo, out err));
            Assert.StartsWith("-010025\n", err);
            Assert.Contains("-010072", err);

            loginInfo = ReadCard(EntPin);
            loginInfo.certNo = "0";
            Assert.False(CasLogin.CasAuthenticate(loginInfo, out err));
            Assert.StartsWith("-010031\n", err);

            loginInfo = ReadCard(EntPin);
            loginInfo.passWord = "0";
            Assert.False(CasLogin.CasAuthenticate(loginInfo, out err));
            Assert.StartsWith("-010006\n", err);
        }

        [Fact]
        public void ReAuthenticate_LogsInAgainAndKeepsTheManuals()
        {
            LoginInfo loginInfo = LogIn();
            string sessionId = loginInfo.SessionId;
            // Narrowing manualInfo before re-authenticating checks that ReAuthenticate keeps the
            // caller's manuals instead of refilling them, while it still opens a new session.
            loginInfo.manualInfo = "B22001000001";
            string message;
            Assert.True(CasLogin.ReAuthenticate(EntPin, loginInfo, out message), message);
            Assert.NotEqual(sessionId, loginInfo.SessionId);
            Assert.Equal("B22001000001", loginInfo.manualInfo);
        }

        [Fact]
        public void ReAuthenticate_RefusesAnotherCard()
        {
            LoginInfo loginInfo = LogIn();
            Insert("agent-card.txt");
            string message;
            // A different card after login is refused with -010012, the same code Authenticate
            // gives for a swapped card.
            Assert.False(CasLogin.ReAuthenticate(EntPin, loginInfo, out message));
            Assert.StartsWith("-010012\n", message);
        }

        [Fact]
        public void SignData_SignsWithTheCard()
        {
            string sign, pem;
            // The PEM form wraps the plain signature, so the plain signature appears inside it.
            Assert.True(CommFunc.SignData("data", out sign), sign);
            Assert.True(CommFunc.SignPemData("data", out pem), pem);
            Assert.NotEqual(string.Empty, sign);
            Assert.StartsWith("-----BEGIN", pem);
            Assert.Contains(sign, pem);
        }

        [Fact]
        public void QueryChannelRegister_FindsTheHostsRegistration()
        {
            string err;
            // System id "qp " finds host HOST01's channel 01. An unknown host gives null and the
            // message 查询到的记录为空.
            Assert.Equal("01", CommFunc.QueryChannelRegister("qp ", "HOST01", out err).Rows[0]["ChannelNo"]);
            Assert.Null(CommFunc.QueryChannelRegister("QP", "HOST09", out err));
            Assert.Equal("查询到的记录为空", err);
        }

        [Fact]
        public void GetDecCustomsInfo_ReadsTheCustomsParameters()
        {
            Assert.Equal("2201", CommFunc.GetDecCustomsInfo("2201").Rows[0]["CUSTOMS_CODE"]);
            // These values are read from the DecCustoms.xml parameters. IsSingleInstance is
            // expected to be true once the licence's customs code is 2200.
            Assert.Equal(31, CommFunc.GetCustomsFlagStatus("2200").Length);
            ApplicationContext.Instance.PasInfo.CustomsCode = "2200";
            Assert.True(CommFunc.IsSingleInstance());
        }
    }
}
