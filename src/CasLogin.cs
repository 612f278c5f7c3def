/*
 * Logs a user in with a card-held key by challenge and response, and can re-check that user later
 * in the session. CasAuthenticate asks the remote "CasAuthenticate" operation for a random
 * challenge. It then opens the key device, verifies the PIN, signs the challenge into
 * loginInfo.signData and sends that signature back through GetSessionId. On success the LoginInfo
 * strings and the shared ApplicationContext.Instance session, user and PasInfo fields are filled
 * in. ReAuthenticate first checks the password and card ID against the values stored at login,
 * then reruns CasAuthenticate while keeping the earlier manualInfo.
 */
using System;
using System.Text;
using System.Windows;
using System.Text.RegularExpressions;

using Renlera.Common.User;
using Renlera.Common.Net;
using Renlera.Common.IKey;
using Renlera.Common;
using Renlera.Framework;

namespace Renlera.Common
{
    /// <summary>
    /// Holds no state of its own; all results go into the LoginInfo passed in and into
    /// ApplicationContext.Instance.
    /// </summary>
    public class CasLogin
    {
        /// <summary>
        /// CAS验证
        /// </summary>
        public static bool CasAuthenticate(LoginInfo loginInfo, out string errMsg)
        {
            errMsg = "";

            // flag is set only when the service returns a status other than 0 or -2; random is
            // then null as well, so flag is checked first and its message wins.
            string flag = string.Empty;
            string random = GetRandomFromCAS(loginInfo.userCardId, loginInfo.certNo, loginInfo.passWord, out errMsg, out flag);

            if (flag != string.Empty)
            {
                errMsg = flag;

                return false;
            }

            // random is null on status -2 or on an exception; the detail from GetRandomFromCAS is
            // appended under code -010025.
            if (random == null)
            {
                errMsg = "-010025\n预录入系统获取到您企业信息出现异常，拔打当地海关数据分中心热线或中国电子口岸数据中心热线！\n获取随机数失败.\n" + errMsg;

                return false;
            }

            // Each device call returns 0 on success; any other value is passed to the CommFunc
            // formatters for the message text.
            int iResult = 0;

            //读卡
            if ((iResult = IKeyAPI.InitKey()) != 0)
            {
                errMsg = "-010005\n预录入系统读取操作员IC/IKEY卡信息时失败，请稍后再试！请确认已插好卡，且读卡器正常工作。\n" + CommFunc.IKeyInitErrInfo(iResult);

                // The device is closed by hand on each early return here, while the signing step
                // below closes it in finally.
                IKeyAPI.CloseKey();

                return false;
            }

            //"验证PIN码"//
            if ((iResult = IKeyAPI.VerifyPw(loginInfo.passWord)) != 0)
            {
                errMsg = "-010006\n您输入的IC/IKEY卡密码有误或卡被锁定，请确认后重新输入或联系制卡部门解锁。\n" + CommFunc.IKeyRunErrInfo(iResult);

                IKeyAPI.CloseKey();

                return false;
            }

            try
            {
                // signData is filled by reference here and is later sent to the service by
                // GetSessionId.
                if ((iResult = IKeyAPI.SignPemData(random, ref loginInfo.signData)) != 0)
                {
                    errMsg = "-010009\n预录入系统在进行数据签名时失败，请稍后再试，或联系数据分中心。\n" + CommFunc.IKeyRunErrInfo(iResult);

                    return false;
                }
            }
            catch (Exception e)
            {
                errMsg = "-010010\n预录入系统在进行数据签名时失败，请稍后再试，或联系数据分中心。\n" + e.ToString();

                return false;
            }
            finally
            {
                // Runs on success, on a failed status and after an exception, before the return in
                // try or catch takes effect.
                IKeyAPI.CloseKey();
            }

            // GetSessionId can return true with a non-empty errMsg (a trial expiry date), so
            // callers may see a message on success.
            bool bRet = GetSessionId(random, loginInfo, out errMsg);
            if (!bRet)
            {
                // Coded messages such as "-010073\n..." have an integer first line and pass
                // through unchanged; Split always yields at least one element.
                string[] strs = errMsg.Split('\n');
                if (strs.Length > 0)
                {
                    try
                    {
                        // Text with no integer first line (raw server text, an exception message,
                        // or an empty string) throws here, so it is wrapped under -010025 and
                        // every session-related LoginInfo field is cleared.
                        int.Parse(strs[0]);
                    }
                    catch
                    {
                        errMsg = "-010025\n预录入系统获取到您企业信息出现异常，拔打当地海关数据分中心热线或中国电子口岸数据中心热线！\n服务器返回NULL。\n" + errMsg;
                        loginInfo.subSysInfo = string.Empty;
                        loginInfo.cardType = string.Empty;
                        loginInfo.entInfo = string.Empty;
                        loginInfo.userInfo = string.Empty;
                        loginInfo.groupInfo = string.Empty;
                        loginInfo.manualInfo = string.Empty;
                        loginInfo.SessionId = string.Empty;
                    }
                }
            }
            return bRet;
        }


        /// <summary>
        /// 从CAS上取得得随机数
        /// </summary>
        private static string GetRandomFromCAS(string icCode, string certNo, string passWord, out string errMsg, out string oldqp)
        {

            // Stays null unless the service reports status 0.
            string result = null;
            errMsg = string.Empty;
            oldqp = string.Empty;
            //调用WEBSERVICES
            try
            {
                string installId = ApplicationContext.Instance.PasInfo.InstallId;
                // Reply element 0 is an int status and element 1 the challenge or message text;
                // the leading 1 separates this request from the 2 that GetSessionId sends to the
                // same operation. InstallId is read from the shared context, which GetSessionId
                // overwrites with the server's value after a successful login.
                object[] objRetVals = Mapping.DealPub("CasAuthenticate", new object[]{1,
					icCode,certNo,passWord,installId,string.Empty});

                // Status -2 yields errMsg with code -010072 (the caller then adds -010025); any
                // other non-zero status goes to oldqp with code -010031 and is returned by the
                // caller on its own.
                if ((int)objRetVals[0] == 0)
                    result = objRetVals[1].ToString();
                else if ((int)objRetVals[0] == -2)
                    errMsg = "错误编号：-010072，错误信息：" + objRetVals[1].ToString();
                else
                    oldqp = "-010031\n" + objRetVals[1].ToString();
            }
            catch (Exception exc)
            {
                // A network failure or a failed cast of the status ends here with only the
                // message, and null is returned.
                errMsg = exc.Message;
            }
            return result;
        }

        private static bool GetSessionId(string random, LoginInfo loginInfo, out string errMsg)
        {
            try
            {
                string entInfo = string.Empty;
                // Keeps the entInfo that loginInfo held before this call, because
                // loginInfo.entInfo is overwritten below.
                if (loginInfo.entInfo != string.Empty)
                {
                    //若一线用户有公保的，则考虑公保的企业信息。因为报关行补录时，若企业不属于公保，但其下的员工属于公保，则对该企业的操作必须默认为所隶属报关行的操作
                    entInfo = loginInfo.entInfo;

                }

                errMsg = string.Empty;

                //调用WEBSERVICES
                object[] result = Mapping.DealPub("CasAuthenticate", new object[]{2,
					loginInfo.userCardId, loginInfo.certNo, loginInfo.passWord, random,loginInfo.signData});



                if ((int)result[0] == 0)
                {
                    // result[1] is OperatorInfo or is cast to DepOperatorInfo; any other type
                    // throws InvalidCastException, which the catch turns into errMsg.
                    BaseOperatorInfo baseUserInfo = (BaseOperatorInfo)result[1];

                    if (baseUserInfo is OperatorInfo)
                    {//料件保税用户
                        OperatorInfo userInfo = (OperatorInfo)baseUserInfo;
                        loginInfo.subSysInfo = userInfo.BghAuthInfo.InitString;
                        // Unit type as two digits, "||", then operator type; for example 3 and 1
                        // give "03||1".
                        loginInfo.cardType = ((int)userInfo.CopInfo.UnitType).ToString("00") + "||" + ((int)userInfo.OperatorType).ToString();

                        loginInfo.entInfo = userInfo.CopInfo.InitString;

                        if (entInfo != string.Empty)
                        {
                            // Splits on the literal "||"; if the sixth field contains "$", the
                            // earlier entInfo is restored. Fewer than six fields throws, and the
                            // catch reports it.
                            Regex re = new Regex(@"\|\|");
                            string[] strTmp = re.Split(userInfo.CopInfo.InitString);
                            if (strTmp[5].IndexOf("$") != -1)//且属于公保企业所下共有的员工
                                loginInfo.entInfo = entInfo; //公保企业  
                        }

                        loginInfo.userInfo = userInfo.InitString;

                        loginInfo.groupInfo = userInfo.GroupInfo.InitString;

                        ManualInfo[] manualInfos = userInfo.ManualInfos;

                        StringBuilder builder = new StringBuilder();

                        // Items are joined with "!!" and TrimEnd drops the trailing separator, so
                        // "A" and "B" give "A!!B"; an empty array gives "".
                        for (int i = 0; i < manualInfos.Length; i++)
                            builder.Append(userInfo.ManualInfos[i].InitString + "!!");

                        loginInfo.manualInfo = builder.ToString().TrimEnd('!');
                    }
                    else
                    {//代理保税操作员
                        // This branch leaves subSysInfo, groupInfo and manualInfo as they were.
                        DepOperatorInfo userInfo = (DepOperatorInfo)baseUserInfo;
                        loginInfo.cardType = ((int)userInfo.DepInfo.UnitType).ToString("00") + "||" + ((int)userInfo.OperatorType).ToString();
                        loginInfo.entInfo = userInfo.DepInfo.InitString;

                        loginInfo.userInfo = userInfo.InitString;
                    }

                    // result[2] is the session id and result[3] the ClientInfo; the shared context
                    // is updated so the rest of the program uses the new session.
                    loginInfo.SessionId = result[2].ToString();
                    ApplicationContext.Instance.SessionId = loginInfo.SessionId;
                    ApplicationContext.Instance.UserInfo = baseUserInfo;

                    ClientInfo clientInfo = (ClientInfo)result[3];

                    ApplicationContext.Instance.PasInfo.InstallId = clientInfo.InstallId;
                    ApplicationContext.Instance.PasInfo.ClientID = clientInfo.ClientId;
                    loginInfo.clientId = ApplicationContext.Instance.PasInfo.ClientID;
                    ApplicationContext.Instance.PasInfo.CustomsCode = clientInfo.CustomCode;
                    ApplicationContext.Instance.PasInfo.LicenseApplyNo = clientInfo.ApplyNo;
                    ApplicationContext.Instance.PasInfo.LicenseID = clientInfo.LicId;
                    ApplicationContext.Instance.PasInfo.NeedCheckActivate = clientInfo.NeedActivate;//是否需要校验：0-不校验授权书，1：需要校验授权书
                    // A client counts as activated only when it has a non-empty LicId.
                    ApplicationContext.Instance.PasInfo.IsActivated = clientInfo.LicId == string.Empty ? false : true;
                    ApplicationContext.Instance.PasInfo.ProbationDate = clientInfo.ProbationDays;

                    if(ApplicationContext.Instance.PasInfo.NeedCheckActivate)
                    {
                        string expireTime = ApplicationContext.Instance.PasInfo.ProbationDate;//yyyyMMdd

                        // Dates as yyyyMMdd integers keep calendar order, so process >= 0 means
                        // the trial has not yet ended. Non-numeric text throws and returns false
                        // after the context has already been updated.
                        int intExpireTime = int.Parse(expireTime);
                        DateTime dt = DateTime.Today;//now

                        int endDate = int.Parse(dt.Date.ToString("yyyyMMdd"));
                        int process = intExpireTime - endDate;

                        // An unactivated user inside the trial gets the expiry string in errMsg
                        // while true is still returned; an expired trial sets nothing.
                        if (!ApplicationContext.Instance.PasInfo.IsActivated && process >= 0)
                            errMsg = expireTime;//未授权用户仅提示，不阻断业务操作
                    }
                    return true;
                }
                else if ((int)result[0] == -2)
                    errMsg = "-010073\n" + result[1].ToString();
                else if ((int)result[0] == -3)
                    errMsg = "-010074\n" + result[1].ToString();
                else if ((int)result[0] == -5)
                    errMsg = "-010081\n" + result[1].ToString();
                else if ((int)result[0] == -6)
                    errMsg = "-010082\n" + result[1].ToString();
                else if ((int)result[0] == -7)
                    errMsg = "-010083\n" + result[1].ToString();
                else
                    errMsg = result[1].ToString();

                // Reached for any non-zero status: -2, -3, -5, -6 and -7 get a numbered first
                // line, while any other status passes raw text that CasAuthenticate wraps unless
                // it starts with an integer line.
                return false;
            }
            catch (Exception exc)
            {
                errMsg = exc.Message;

                return false;
            }
        }


        /// <summary>
        /// 认证用户身份
        /// </summary>
        public static bool ReAuthenticate(string passWord, LoginInfo loginInfo, out string message)
        {
            message = string.Empty;

            int iResult = 0;

            //从IC/IKEY卡获取登录信息
            string cardID = string.Empty;

            string savedManualInfo = string.Empty;


            // The password is compared with the one stored at login before the device is touched.
            if (passWord != loginInfo.passWord)
            {
                message = "-010011\n您输入的密码错误或您现使用的操作员IC/IKEY卡与登录时不一致，请确认或重新登录！\n";

                return false;
            }

            try
            {
                if ((iResult = IKeyAPI.InitKey()) != 0)
                {
                    message = "-010005\n预录入系统读取操作员IC/IKEY卡信息时失败，请稍后再试！请确认已插好卡，且读卡器正常工作。\n" + IKeyAPI.GetErrMSg(iResult);

                    return false;
                }

                if ((iResult = IKeyAPI.GetCardID(ref cardID)) != 0)
                {
                    message = "-010007\n预录入系统读取操作员IC/IKEY卡信息时失败，请确认已插好卡，且读卡器正常工作。\n" + IKeyAPI.GetErrMSg(iResult);

                    return false;
                }

                // The card now inserted must be the one used at login.
                if (cardID != loginInfo.userCardId)
                {
                    message = "-010012\n预录入系统检测到您现在使用的IC/IKEY卡与登录时使用的IC/IKEY卡不一致，请确认或重新登录！\n";

                    return false;
                }
            }
            catch (Exception ex)
            {
                message = "读卡失败，请确认读卡设备没有异常后进行登录！" + ex.Message;

                return false;
            }
            finally
            {
                // Closes the device on every path, including success, before CasAuthenticate opens
                // it again.
                IKeyAPI.CloseKey();
            }

            // CasAuthenticate rewrites manualInfo, or clears it on some failures; the saved value
            // is put back only on success.
            savedManualInfo = loginInfo.manualInfo;

            // CasAuthenticate uses loginInfo.passWord, which the earlier check proved equal to
            // passWord.
            if (CasAuthenticate(loginInfo, out message))
            {
                loginInfo.manualInfo = savedManualInfo;//恢复原料备案

                return true;
            }

            return false;

        }



    }
}
