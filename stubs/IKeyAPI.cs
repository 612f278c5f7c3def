// Stand-in for the operator's IC/IKEY card in its reader, which can't be had here. The card is a
// key=value text file (CardId, UName, EntName, EntId, EntMode, CertNo, Pin) named by the
// environment variable IKEY_CARD; no variable or no file means no card. Its signature of data is
// an HMAC-SHA1 keyed by the card's certificate number, which the server stand-in (Mapping.cs)
// recomputes from the certificate number it holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Renlera.Common.IKey
{
    public class IKeyAPI
    {
        private const int NoCard = 1;
        private const int WrongPin = 2;
        private const int NotOpen = 3;

        private static Dictionary<string, string> card;

        public static int InitKey()
        {
            card = null;
            string path = Environment.GetEnvironmentVariable("IKEY_CARD");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return NoCard;

            card = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path))
            {
                int index = line.IndexOf('=');
                if (index > 0)
                    card[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
            }
            return 0;
        }

        public static void CloseKey()
        {
            card = null;
        }

        public static int VerifyPw(string passWord)
        {
            string pin = string.Empty;
            int ret = Read("Pin", ref pin);
            if (ret == 0 && pin != passWord)
                return WrongPin;
            return ret;
        }

        public static int GetUName(ref string userName)
        {
            return Read("UName", ref userName);
        }

        public static int GetCardID(ref string cardId)
        {
            return Read("CardId", ref cardId);
        }

        public static int GetEntName(ref string entName)
        {
            return Read("EntName", ref entName);
        }

        public static int GetEntID(ref string entId)
        {
            return Read("EntId", ref entId);
        }

        public static int GetEntMode(ref string entMode)
        {
            return Read("EntMode", ref entMode);
        }

        public static int GetCertNo(ref string certNo)
        {
            return Read("CertNo", ref certNo);
        }

        public static int SignData(string data, ref string signData)
        {
            string certNo = string.Empty;
            int ret = Read("CertNo", ref certNo);
            if (ret == 0)
                signData = Sign(certNo, data);
            return ret;
        }

        public static int SignPemData(string data, ref string signData)
        {
            int ret = SignData(data, ref signData);
            if (ret == 0)
                signData = "-----BEGIN SIGNATURE-----\n" + signData + "\n-----END SIGNATURE-----";
            return ret;
        }

        public static void GetErrMsg(int errCode, ref string errMsg)
        {
            errMsg = GetErrMSg(errCode);
        }

        public static string GetErrMSg(int errCode)
        {
            switch (errCode)
            {
                case NoCard:
                    return "读卡器中没有IC/IKEY卡";
                case WrongPin:
                    return "PIN码错误";
                case NotOpen:
                    return "IC/IKEY卡未打开";
            }
            return "未知错误" + errCode;
        }

        /// <summary>
        /// The signature of data by the card holding certificate certNo.
        /// </summary>
        internal static string Sign(string certNo, string data)
        {
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(certNo)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        private static int Read(string key, ref string value)
        {
            if (card == null)
                return NotOpen;
            value = card.ContainsKey(key) ? card[key] : string.Empty;
            return 0;
        }
    }
}
