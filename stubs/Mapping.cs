// Stand-in for the application server's web-service layers (pub: DealPub, servlet: DealRef),
// which can't be had here. It answers in process from its data in server.xml beside it: the
// registered cards, the QPS config entries and the channel registrations. Signatures are checked
// against the certificate number a card is registered with (see IKeyAPI.cs).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Renlera.Common.IKey;
using Renlera.Common.Net;
using Renlera.Common.User;

namespace Renlera.Common
{
    public class Mapping
    {
        /// <summary>
        /// Whether the SCAX server is reachable (CheckDCAS).
        /// </summary>
        public static bool ScaxReachable = true;

        /// <summary>
        /// Whether the server runs in DCAS verify mode (GetDCASVerify).
        /// </summary>
        public static bool DcasVerifyMode = false;

        /// <summary>
        /// The access records kept by DealAccessRecord.
        /// </summary>
        public static List<string[]> AccessRecords = new List<string[]>();

        private static DataSet data;

        // Each random issued and not yet used, with the card it was issued for ("" for any card).
        private static Dictionary<string, string> randoms = new Dictionary<string, string>();

        // The client of each card's latest CAS step 1.
        private static Dictionary<string, ClientInfo> clients = new Dictionary<string, ClientInfo>();

        public static object[] DealPub(string method, object[] args)
        {
            switch (method)
            {
                case "CheckServer":
                    return new object[0];
                case "GetQPSInfo":
                    DataRowCollection entries = Data.Tables["QPS"].Rows;
                    object[] config = new object[entries.Count];
                    for (int i = 0; i < entries.Count; i++)
                        config[i] = entries[i]["Value"];
                    return config;
                case "QueryChannelRegister":
                    DataTable channels = Data.Tables["Channel"];
                    DataTable found = channels.Clone();
                    foreach (DataRow row in channels.Rows)
                        if (row["SysId"].Equals(args[0]) && row["HostId"].Equals(args[1]))
                            found.ImportRow(row);
                    return new object[] { found };
                case "CasAuthenticate":
                    return CasAuthenticate(args);
                case "Authenticate":
                    if ((int)args[0] == 1)
                        return new object[] { 0, Issue(string.Empty) };
                    DataRow card = Card((string)args[1]);
                    if (Redeem((string)args[3], string.Empty) && card != null && card["CertNo"].Equals(args[2]) && Verify(card, (string)args[3], (string)args[4]))
                        return new object[] { 0 };
                    return new object[] { 1, "身份认证失败" };
                case "GetDCARandom":
                    return new object[] { Issue((string)args[0]) };
                case "VerifyDataWithDCA":
                    return new object[] { Redeem((string)args[1], (string)args[0]) && Verify(Card((string)args[0]), (string)args[1], (string)args[2]) };
                case "GetEntInfo":
                    return new object[] { EntInfo((string)args[0], null, (string)args[1], (string)args[2]) };
                case "GetEnterpriseInfoWithIC":
                    return new object[] { EntInfo((string)args[0], null, null, null) };
                case "DealAccessRecord":
                    AccessRecords.Add((string[])args[0]);
                    return new object[] { 0 };
                case "GetKeyInfomation":
                    DataRow keyCard = Card(Regex.Split((string)args[0], "#~")[1]);
                    if (keyCard == null)
                        return new object[] { -1, "IC/IKEY卡未注册，不允许登录" };
                    string notice = keyCard["Notice"].ToString();
                    return new object[] { notice == string.Empty ? 0 : 1, notice };
                case "CheckDCAS":
                    return new object[] { ScaxReachable };
                case "GetDCASVerify":
                    return new object[] { DcasVerifyMode };
            }
            throw new NotSupportedException(method);
        }

        public static object[] DealRef(string method, object[] args)
        {
            if (method != "DealServlet")
                throw new NotSupportedException(method);

            Dictionary<string, string> query = new Dictionary<string, string>();
            foreach (string pair in ((string)args[2]).Split('&'))
                query[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
            if (query["OperType"] != "04")
                return new object[] { "1\n不支持的操作类型" + query["OperType"] };

            // Cond1 is card||cert||signature of Cond2, each signature byte written as %XX.
            string[] cond1 = Regex.Split(query["Cond1"], @"\|\|");
            List<byte> bytes = new List<byte>();
            foreach (string hex in cond1[2].Split(new char[] { '%' }, StringSplitOptions.RemoveEmptyEntries))
                bytes.Add(Convert.ToByte(hex, 16));
            string sign = Encoding.GetEncoding("gb2312").GetString(bytes.ToArray());
            return new object[] { EntInfo(cond1[0], cond1[1], query["Cond2"], sign) };
        }

        private static object[] CasAuthenticate(object[] args)
        {
            string cardId = (string)args[1];
            DataRow card = Card(cardId);
            if (card == null)
                return new object[] { -2, "IC/IKEY卡" + cardId + "未在CAS注册" };
            if (!card["CertNo"].Equals(args[2]))
                return new object[] { -1, "IC/IKEY卡证书与CAS登记的证书不符" };

            if ((int)args[0] == 1)
            {
                ClientInfo client = new ClientInfo();
                client.InstallId = (string)args[4] == string.Empty ? Guid.NewGuid().ToString("N") : (string)args[4];
                client.ClientId = Guid.NewGuid().ToString("N");
                client.CustomCode = CommFunc.GetCustomsCode(card["EntInfo"].ToString(), CommFunc.IcTypeCoporation);
                client.NeedActivate = true;
                client.ProbationDays = card["ProbationDate"].ToString();
                clients[cardId] = client;
                return new object[] { 0, Issue(cardId) };
            }

            if (!Redeem((string)args[4], cardId))
                return new object[] { -3, "随机数无效或已使用" };
            if (!Verify(card, (string)args[4], (string)args[5]))
                return new object[] { -5, "签名验证失败" };

            string[] cardType = Regex.Split(card["CardType"].ToString(), @"\|\|");
            BaseCopInfo copInfo = new BaseCopInfo();
            copInfo.UnitType = (UnitType)int.Parse(cardType[0]);
            copInfo.InitString = card["EntInfo"].ToString();
            BaseOperatorInfo operatorInfo;
            if (bool.Parse(card["Agency"].ToString()))
            {
                DepOperatorInfo depOperator = new DepOperatorInfo();
                depOperator.DepInfo = copInfo;
                operatorInfo = depOperator;
            }
            else
            {
                OperatorInfo copOperator = new OperatorInfo();
                copOperator.CopInfo = copInfo;
                copOperator.GroupInfo.InitString = card["GroupInfo"].ToString();
                string[] manuals = card["ManualInfo"].ToString().Split(new string[] { "!!" }, StringSplitOptions.RemoveEmptyEntries);
                copOperator.ManualInfos = new ManualInfo[manuals.Length];
                for (int i = 0; i < manuals.Length; i++)
                {
                    copOperator.ManualInfos[i] = new ManualInfo();
                    copOperator.ManualInfos[i].InitString = manuals[i];
                }
                operatorInfo = copOperator;
            }
            operatorInfo.InitString = card["UserInfo"].ToString();
            operatorInfo.OperatorType = (OperatorType)int.Parse(cardType[1]);
            operatorInfo.BghAuthInfo.InitString = card["SubSysInfo"].ToString();
            return new object[] { 0, operatorInfo, Guid.NewGuid().ToString("N"), clients[cardId] };
        }

        /// <summary>
        /// The enterprise info reply of a card: "0" and its six login fields, one a line, or "1"
        /// and the reason. A null certNo or signed text is not checked.
        /// </summary>
        private static string EntInfo(string cardId, string certNo, string text, string sign)
        {
            DataRow card = Card(cardId);
            if (card == null)
                return "1\nIC/IKEY卡" + cardId + "未注册";
            if (certNo != null && !card["CertNo"].Equals(certNo))
                return "1\nIC/IKEY卡证书与登记的证书不符";
            if (text != null && !Verify(card, text, sign))
                return "1\n签名验证失败";
            return "0\n" + card["SubSysInfo"] + "\n" + card["CardType"] + "\n" + card["EntInfo"] + "\n"
                + card["UserInfo"] + "\n" + card["GroupInfo"] + "\n" + card["ManualInfo"];
        }

        private static DataSet Data
        {
            get
            {
                if (data == null)
                {
                    data = new DataSet();
                    data.ReadXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "server.xml"));
                }
                return data;
            }
        }

        private static DataRow Card(string cardId)
        {
            foreach (DataRow row in Data.Tables["Card"].Rows)
                if (row["CardId"].Equals(cardId))
                    return row;
            return null;
        }

        private static string Issue(string cardId)
        {
            string random = Guid.NewGuid().ToString("N");
            randoms[random] = cardId;
            return random;
        }

        private static bool Redeem(string random, string cardId)
        {
            string issuedFor;
            return random != null && randoms.TryGetValue(random, out issuedFor) && randoms.Remove(random) && issuedFor == cardId;
        }

        private static bool Verify(DataRow card, string text, string sign)
        {
            return card != null && Regex.Replace(sign, "-----[^-]*-----|\\s", string.Empty) == IKeyAPI.Sign(card["CertNo"].ToString(), text);
        }
    }
}
