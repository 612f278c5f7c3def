/*
 * Static helpers for two jobs: moving values between form text boxes and the current row of a
 * DataTable, and running an operator card login against a remote server. BuildList produces a
 * Hashtable of text boxes keyed by field name, which ClearList, View2Entity and Entity2View then
 * walk; the row they use is located through the shared CommBindingContext, which must be assigned
 * first. CheckServer fills the shared QPSConfig array, and CheckCustomsCode and GetMainCustomsCode
 * read it afterwards. The login routines pass one LoginInfo along: IKeyVerify fills card fields,
 * DealRAInfo or GetEnterpriseInfoWithIC fill server fields, DealLoginInfo derives entMode and
 * entId from them, and the check methods read the result. Most methods report failure as false
 * plus a coded message string through an out parameter.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Renlera.Common.IKey;
using System.Data; 
using System.Collections;
using System.Text.RegularExpressions;


namespace Renlera.Common
{
	/// <summary>
	/// All members are static, so the QPSConfig array and CommBindingContext are shared by every
	/// caller in the process, and readers see whatever the last writer stored.
	/// </summary>
	public class CommFunc
	{


		/// <summary>
		/// Looks up a box by the key that BuildList produced: the control name without its first
		/// seven characters, upper-cased. A missing key returns null from the Hashtable indexer,
		/// and the cast passes the null through, so callers get null rather than an exception.
		/// </summary>
		public static Renlera.Common.SmartControl.scTextBox FindControl(Hashtable ControlList,string FieldName)
		{
			return (Renlera.Common.SmartControl.scTextBox)ControlList[FieldName];			
		}
		/// <summary>
		/// Blanks every control in a list built by BuildList. The three derived types hold their
		/// own Code or Value property, so that property is cleared first, and then Text is cleared
		/// on every control. The tests use exact GetType equality, so a further subclass of one of
		/// those types only has its Text cleared.
		/// </summary>
		public static void ClearList(Hashtable ControlList)
		{
			IDictionaryEnumerator myEnumerator = ControlList.GetEnumerator();
			Renlera.Common.SmartControl.scTextBox Ctrl;
			while (myEnumerator.MoveNext())
			{
				Ctrl = (Renlera.Common.SmartControl.scTextBox)myEnumerator.Value;
				if(Ctrl.GetType() == typeof(Renlera.Common.SmartControl.scCodeTextBox))
				{
					((Renlera.Common.SmartControl.scCodeTextBox)Ctrl).Code = string.Empty;
				}
				if(Ctrl.GetType() == typeof(Renlera.Common.SmartControl.scDateTextBox))
				{
					((Renlera.Common.SmartControl.scDateTextBox)Ctrl).Value = string.Empty;
				}
				if(Ctrl.GetType() == typeof(Renlera.Common.SmartControl.scScaleTextBox))
				{
					((Renlera.Common.SmartControl.scScaleTextBox)Ctrl).Value = string.Empty;
				}
				Ctrl.Text = string.Empty;
			}

		}
		/// <summary>
		/// true makes the box writable, reachable by Tab and painted with the window background;
		/// false makes it read-only, skipped by Tab and painted with the system control colour.
		/// </summary>
		public static void SwitchControl(Renlera.Common.SmartControl.scTextBox ctrl,bool flag)
		{
			ctrl.ReadOnly = !flag;
			ctrl.TabStop = flag;
			ctrl.BackColor = flag ? SystemColors.Window : SystemColors.Control;
		}


		/// <summary>
		/// Builds the field-to-control map that the other list methods walk. Only the control's
		/// direct children are examined, so boxes nested inside panels or group boxes are not
		/// found. Only scTextBox or its subclasses that are enabled at the time of the call are
		/// added.
		/// </summary>
		public static Hashtable BuildList(Control control)
		{
			Hashtable  myList=new Hashtable(); 

			foreach( Control childControl in control.Controls)
			{
				if ((childControl.GetType() == typeof(Renlera.Common.SmartControl.scTextBox)) || ((childControl.GetType()).IsSubclassOf(typeof(Renlera.Common.SmartControl.scTextBox))))
				{
					if (childControl.Enabled)
					{
						// The key drops the first seven characters of the name and upper-cases the
						// rest, so a box named abcdefgPrice is stored as PRICE and must match a
						// column name used later. A name shorter than seven characters makes
						// Substring throw. Two boxes that yield the same key make Hashtable.Add
						// throw ArgumentException.
						myList.Add(childControl.Name.Substring(7).ToUpper(),childControl);
					}
					
				}				
			}
			return myList;
		}
		/// <summary>
		/// Must be assigned before View2Entity or Entity2View runs; while it is null, indexing it
		/// throws NullReferenceException.
		/// </summary>
		public static BindingContext CommBindingContext=null;

		/// <summary>
		/// Writes control values into the current row of Entity, converting each one by the
		/// column's DataType. Every key in ControlList must name a column of Entity: an unknown
		/// name makes Columns[FieldName] return null, and reading DataType then throws outside the
		/// try blocks.
		/// </summary>
		public static void View2Entity(Hashtable ControlList,DataTable Entity)
		{
			// Position is -1 when the binding has no current item, for example when the table is
			// empty, and nothing is written in that case.
			if(CommBindingContext[Entity].Position < 0)
				return;

			// The binding position counts rows in the view's order, so the row is fetched through
			// DefaultView; this matches the visible row when the view is sorted or filtered.
			DataRow myDr=Entity.DefaultView[CommBindingContext[Entity].Position].Row;
			Renlera.Common.SmartControl.scTextBox Ctrl;
			string FieldName;
			IDictionaryEnumerator myEnumerator = ControlList.GetEnumerator();
			while (myEnumerator.MoveNext())
			{

				FieldName = myEnumerator.Key.ToString();
				Ctrl = (Renlera.Common.SmartControl.scTextBox)myEnumerator.Value;

				// Decimal columns: the text is parsed with the current culture, and anything that
				// fails to parse stores DBNull and replaces the old value. With a dot as decimal
				// separator, "12.5" stores 12.5, while "" or "abc" stores DBNull.
				if (Entity.Columns[FieldName].DataType == typeof(System.Decimal))
				{
					decimal temp = 0;
					try
					{
						// Derived boxes keep their value in Code or Value rather than Text, so the
						// source string is taken from the property that matches the exact runtime
						// type.
						if(Ctrl.GetType() == typeof(Renlera.Common.SmartControl.scCodeTextBox))
						{
							temp = decimal.Parse(((Renlera.Common.SmartControl.scCodeTextBox)Ctrl).Code);
						}
						else if(Ctrl.GetType() == typeof(Renlera.Common.SmartControl.scScaleTextBox))
						{
							temp = decimal.Parse(((Renlera.Common.SmartControl.scScaleTextBox)Ctrl).Value);
						}
						else if(Ctrl.GetType() == typeof(Renlera.Common.SmartControl.scDateTextBox))
						{
							temp = decimal.Parse(((Renlera.Common.SmartControl.scDateTextBox)Ctrl).Value);
						}
						else
						{
							temp = decimal.Parse(Ctrl.Text);
						}
						myDr[FieldName] = temp;
					}
					catch
					{
						myDr[FieldName] = System.DBNull.Value;
					}

				}
				else if(Entity.Columns[FieldName].DataType == typeof(System.DateTime))
				{
					// The DateTime.Now starting value is never stored: either a successful parse
					// overwrites it or the catch writes DBNull.
					System.DateTime temp = System.DateTime.Now;
					try
					{
						if(Ctrl.GetType() == typeof(Renlera.Common.SmartControl.scCodeTextBox))
						{
							temp = System.DateTime.Parse(((Renlera.Common.SmartControl.scCodeTextBox)Ctrl).Code);
						}
						else if(Ctrl.GetType() == typeof(Renlera.Common.SmartControl.scScaleTextBox))
						{
							temp = System.DateTime.Parse(((Renlera.Common.SmartControl.scScaleTextBox)Ctrl).Value);
						}
						else if(Ctrl.GetType() == typeof(Renlera.Common.SmartControl.scDateTextBox))
						{
							temp = System.DateTime.Parse(((Renlera.Common.SmartControl.scDateTextBox)Ctrl).Value);
						}
						else
						{
							temp = System.DateTime.Parse(Ctrl.Text);
						}
						myDr[FieldName] = temp;
					}
					catch
					{
						myDr[FieldName] = System.DBNull.Value;
					}
				}
				else
				{
					// All other column types receive the raw string. Date boxes are the exception:
					// their Value is parsed again and written as fourteen year-to-second digits
					// followed by three literal zeros. '0' is not a DateTime format specifier, so
					// it is copied as is. An unparsable date becomes DBNull here too.
					try
					{
						if(Ctrl.GetType() == typeof(Renlera.Common.SmartControl.scCodeTextBox))
						{
							myDr[FieldName] = ((Renlera.Common.SmartControl.scCodeTextBox)Ctrl).Code;
						}
						else if(Ctrl.GetType() == typeof(Renlera.Common.SmartControl.scScaleTextBox))
						{
							myDr[FieldName] = ((Renlera.Common.SmartControl.scScaleTextBox)Ctrl).Value;
						}
						else if(Ctrl.GetType() == typeof(Renlera.Common.SmartControl.scDateTextBox))
						{
							myDr[FieldName] = System.DateTime
								.Parse(((Renlera.Common.SmartControl.scDateTextBox)Ctrl).Value)
								.ToString("yyyyMMddHHmmss000");
						}
						else
						{
							myDr[FieldName] = Ctrl.Text;
						}
					}
					catch
					{
						myDr[FieldName] = System.DBNull.Value;
					}
				}
			}
		}

		/// <summary>
		/// Reverse of View2Entity: copies the current row into the controls as strings. A column
		/// that is missing is caught and shown as empty. DBNull also converts to an empty string,
		/// so null fields clear the box. Numbers and dates appear in their default current-culture
		/// ToString form, which View2Entity must be able to parse again.
		/// </summary>
		public static void Entity2View(Hashtable ControlList,DataTable Entity)
		{
			if(CommBindingContext[Entity].Position < 0)
				return;

			DataRow myDr=Entity.DefaultView[CommBindingContext[Entity].Position].Row;

			Renlera.Common.SmartControl.scTextBox Ctrl;
			string ColName;
			string ColValue;
			IDictionaryEnumerator myEnumerator = ControlList.GetEnumerator();
			while (myEnumerator.MoveNext())
			{
				ColName = myEnumerator.Key.ToString();
				Ctrl = (Renlera.Common.SmartControl.scTextBox)myEnumerator.Value;
				try
				{
					ColValue=myDr[ColName].ToString();
				}
				catch
				{
					ColValue=string.Empty;
				}

				// As in ClearList, the derived types receive the string through their own Code or
				// Value property, and only the plain box is set through Text.
				if(Ctrl.GetType() == typeof(Renlera.Common.SmartControl.scCodeTextBox))
				{
					((Renlera.Common.SmartControl.scCodeTextBox)Ctrl).Code = ColValue;
				}
				else if(Ctrl.GetType() == typeof(Renlera.Common.SmartControl.scScaleTextBox))
				{
					((Renlera.Common.SmartControl.scScaleTextBox)Ctrl).Value = ColValue;
				}
				else if(Ctrl.GetType() == typeof(Renlera.Common.SmartControl.scDateTextBox))
				{
					((Renlera.Common.SmartControl.scDateTextBox)Ctrl).Value =ColValue;
				}
				else
				{
					Ctrl.Text = ColValue;
				}
			}
		}





		/// <summary>
		/// Has IKeyAPI.GetErrMsg fill in the text for a card return code and returns that text.
		/// IKeyRunErrInfo has the same body, so both give the same text for a given code.
		/// </summary>
		public static string IKeyInitErrInfo(int errCode)
		{
			string errInfo=string.Empty;
			IKeyAPI.GetErrMsg(errCode,ref errInfo);
			return errInfo;
		}

		public static string IKeyRunErrInfo(int errCode)
		{
			string errInfo=string.Empty;
			IKeyAPI.GetErrMsg(errCode,ref errInfo);
			return errInfo;
		}

		/// <summary>
		/// The system id is trimmed and upper-cased before it is sent; the host id is sent as
		/// given. A null table, an empty table and any exception, including one from a null sysId,
		/// all return null with the same errMsg.
		/// </summary>
		public static DataTable QueryChannelRegister(string sysId, string hostId, out string errMsg)
		{
			errMsg = string.Empty;
			try
			{
				object[] objRetVals = Mapping.DealPub("QueryChannelRegister", new object[2] { sysId.Trim().ToUpper(), hostId });
				DataTable retDataTable = (DataTable)objRetVals[0];
				if (retDataTable == null || retDataTable.Rows.Count <= 0)
				{
					errMsg = "查询到的记录为空";
					return null;
				}
				return retDataTable;
			}
			catch (Exception)
			{
				errMsg = "查询到的记录为空";
				return null;
			}
		}

		/// <summary>
		/// Probes the server, loads its configuration into QPSConfig and validates it with
		/// CheckQPSInfo. QPSConfig is replaced before validation, so it holds the new values even
		/// when this returns false.
		/// </summary>
		public static bool CheckServer(out string err)
		{
			err = string.Empty;
			try
			{
				Mapping.DealPub("CheckServer", new object[0]);
				object[] objRetVals = Mapping.DealPub("GetQPSInfo", new object[0]);
				// Each returned object is stringified. A null element throws inside this loop, and
				// the catch reports it as -010020.
				QPSConfig = new string[objRetVals.Length];
				for (int i = 0; i < objRetVals.Length; i++)
					QPSConfig[i] = objRetVals[i].ToString();
				return CheckQPSInfo(out err);
			}
			catch (Exception ex)
			{
				err = "-010020\n预录入系统服务器异常，请拔打当地海关数据分中心热线或示例服务中心热线！\n" + ex.ToString();
				return false;
			}
		}


		/// <summary>
		/// Shared configuration array. CheckQPSInfo requires at least five entries: entries 0, 1, 2
		/// and 4 must be integers, and entry 3 is a comma-separated list of customs codes, which
		/// CheckCustomsCode treats as the allowed codes.
		/// </summary>
		public static string[] QPSConfig
		{
			get
			{
				return m_QPSInfo;
			}
			set
			{
				m_QPSInfo=value;
			}

		}

        #region 平台相关函数
        /// <summary>
        /// Reads the card into loginInfo in a fixed order: open the reader, verify the password,
        /// then read the user name, card id, enterprise name, enterprise id and enterprise mode.
        /// Each step runs only if the previous one returned 0, and the first non-zero code closes
        /// the reader and returns false with a coded errMsg. After the reads, a fixed string is
        /// signed into signData and the certificate number is read. DealRAInfo sends both values to
        /// the server, and Authenticate sends certNo.
        /// </summary>
        public static bool IKeyVerify(string password, LoginInfo loginInfo, out string errMsg)
        {
            errMsg = string.Empty;
            //操作员IC/IKEY卡
            #region IKey
            int intJudge = 0;
            //1.初始化IC操作员卡
            #region 初始化IKET
            if ((intJudge = IKeyAPI.InitKey()) != 0)
            {
                errMsg = "-010005\n预录入系统读取操作员IC/IKEY卡信息时失败，请稍后再试！请确认已插好卡，且读卡器正常工作。\n"
                    + CommFunc.IKeyInitErrInfo(intJudge);
                //关闭读卡器
                IKeyAPI.CloseKey();
                return false;
            }
            else if ((intJudge = IKeyAPI.VerifyPw(password)) != 0)
            {
                errMsg = "-010006\n您输入的IC/IKEY卡密码有误或卡被锁定，请确认后重新输入或联系制卡部门解锁。\n"
                    + CommFunc.IKeyRunErrInfo(intJudge);
                //关闭读卡器
                IKeyAPI.CloseKey();
                return false;
            }
            else if ((intJudge = IKeyAPI.GetUName(ref loginInfo.userName)) != 0)
            {
                errMsg = "-010007\n预录入系统读取操作员IC/IKEY卡信息时失败，请确认已插好卡，且读卡器正常工作。\n"
                    + CommFunc.IKeyRunErrInfo(intJudge);
                //关闭读卡器
                IKeyAPI.CloseKey();
                return false;
            }
            else if ((intJudge = IKeyAPI.GetCardID(ref loginInfo.userCardId)) != 0)
            {
                errMsg = "-010007\n预录入系统读取操作员IC/IKEY卡信息时失败，请确认已插好卡，且读卡器正常工作。\n"
                    + CommFunc.IKeyRunErrInfo(intJudge);
                //关闭读卡器
                IKeyAPI.CloseKey();
                return false;
            }
            else if ((intJudge = IKeyAPI.GetEntName(ref loginInfo.entName)) != 0)
            {
                errMsg = "-010007\n预录入系统读取操作员IC/IKEY卡信息时失败，请确认已插好卡，且读卡器正常工作。\n"
                    + CommFunc.IKeyRunErrInfo(intJudge);
                //关闭读卡器
                IKeyAPI.CloseKey();
                return false;
            }
            else if ((intJudge = IKeyAPI.GetEntID(ref loginInfo.entId)) != 0)
            {
                errMsg = "-010007\n预录入系统读取操作员IC/IKEY卡信息时失败，请确认已插好卡，且读卡器正常工作。\n"
                    + CommFunc.IKeyRunErrInfo(intJudge);
                //关闭读卡器
                IKeyAPI.CloseKey();
                return false;
            }
            else if ((intJudge = IKeyAPI.GetEntMode(ref loginInfo.entMode)) != 0)
            {
                errMsg = "-010007\n预录入系统读取操作员IC/IKEY卡信息时失败，请确认已插好卡，且读卡器正常工作。\n"
                    + CommFunc.IKeyRunErrInfo(intJudge);
                //关闭读卡器
                IKeyAPI.CloseKey();
                return false;
            }
			else if (loginInfo.entMode != IcTypeCustoms && loginInfo.entMode!=IcTypeCoporation)
            {
                errMsg = "非法单位类别(IC卡类别)IC卡"; 
                //关闭读卡器
                IKeyAPI.CloseKey();
                return false;
            }
            #endregion

            //2.生成签名串给nss(登陆前只能做oneway签名)
            try
            {
                // A non-zero return from the signing call gives -010009, and an exception from it
                // gives -010010; both close the reader before returning.
                if ((intJudge = IKeyAPI.SignData("portnet", ref loginInfo.signData)) != 0)
                {
                    errMsg = "-010009\n预录入系统在进行数据签名时失败，请稍后再试，或联系数据分中心。\n"
                        + CommFunc.IKeyRunErrInfo(intJudge);
                    //关闭读卡器
                    IKeyAPI.CloseKey();
                    return false;
                }

            }
            catch (Exception ex)
            {
                errMsg = "-010010\n预录入系统在进行数据签名时失败，请稍后再试，或联系数据分中心。\n"
                    + ex.ToString();
                //关闭读卡器
                IKeyAPI.CloseKey();
                return false;
            }

            //3.记录下证书号(登录后其他函数可能需要用到)
            try
            {
                // Only an exception from GetCertNo fails the login at this step; its return code
                // is not examined.
                IKeyAPI.GetCertNo(ref loginInfo.certNo);
            }
            catch (Exception ex)
            {
                errMsg = "-010007\n预录入系统读取操作员IC/IKEY卡信息时失败，请确认已插好卡，且读卡器正常工作。\n" + ex.ToString();
                //关闭读卡器
                IKeyAPI.CloseKey();
                return false;
            }

            //关闭读卡器
            IKeyAPI.CloseKey();
            #endregion
            return true;
        }

        /// <summary>
        /// 验证认议
        /// </summary>
        /// <param name="loginInfo">登陆信息</param>
        /// <param name="errMsg">错误信息</param>
        /// <returns>成功true，失败false</returns>
        public static bool DealRAInfo(LoginInfo loginInfo, out string errMsg)
        {
            // Fetches the enterprise record for the card and copies it into loginInfo.
            // GetDCASVerify chooses between two server paths, and both must produce a
            // newline-separated reply whose first line is a status. When a reply is null, a status
            // is not "0" or an exception occurs, the six info fields are reset to empty, so a
            // failed call leaves no partial values.
            bool flag=true;
            errMsg = string.Empty;

            try
            {
                    //1.发送用户数据(UserCardID,CertNo,SignData)给服务器，并拿服务器返回的信息
                    //给LoginInfo对象赋值（subSysInfo,cardType,entInfo,userInfo,groupInfo,manualInfo）
                    string retCnt;
                    bool isDCAuthMode = false;
                    try
                    {
                        // If GetDCASVerify throws or returns nothing usable, the exception is
                        // swallowed and the flag stays false, which selects the servlet path.
                        isDCAuthMode = (bool)Mapping.DealPub("GetDCASVerify", new object[0])[0];
                    }
                    catch
                    {
                    }
                    
                    if (!isDCAuthMode)
                    {
                        string opType = "Cop_B_Auth_Download";
                        //将二进制的SignData转为可通过http传输的格式
                        string data = String.Empty;
                        // signData is encoded to bytes with GB2312, and each byte becomes %
                        // followed by its upper-case hex digits so the signature can travel inside
                        // the query string. A byte of value 65 becomes %41.
                        byte[] bytes = System.Text.Encoding.GetEncoding("gb2312").GetBytes(loginInfo.signData);
                        for (int i = 0; i < bytes.Length; ++i)
                        {
                            data += "%" + bytes[i].ToString("X"); //转为无符号十六进制
                        }
                        // The condition string joins card id, certificate number and encoded
                        // signature with ||. A null first reply element is kept as null so the
                        // check below can report it.
                        object[] ret = Mapping.DealRef("DealServlet", new object[3] { "Cop", opType, "OperType=04&Cond1=" + loginInfo.userCardId + "||" + loginInfo.certNo + "||" + data + "&Cond2=portnet" });
                        if (ret[0] == null)
                            retCnt = null;
                        else
                            retCnt = ret[0].ToString();
                    }
                    else
                    {
                        // The other path sends the card id, a fixed tag and the unencoded
                        // signature through GetEntInfo instead of the servlet.
                        object[] ret = Mapping.DealPub("GetEntInfo", new object[3] 
                                {loginInfo.userCardId,"portnet",loginInfo.signData});
                        if (ret[0] == null)
                            retCnt = null;
                        else
                            retCnt = ret[0].ToString();
                    }

                    if (retCnt == null)
                    {
                        errMsg = "-010025\n预录入系统获取到您企业信息出现异常，拔打当地海关数据分中心热线或示例服务中心热线！\n服务器返回NULL。";
                        loginInfo.subSysInfo = string.Empty;
                        loginInfo.cardType = string.Empty;
                        loginInfo.entInfo = string.Empty;
                        loginInfo.userInfo = string.Empty;
                        loginInfo.groupInfo = string.Empty;
                        loginInfo.manualInfo = string.Empty;
                        return false;
                    }

                    Regex regex_newline = new Regex("\n");
                    // Splitting on "\n" leaves a trailing \r on each line of a reply with \r\n
                    // line ends; the Trim calls below remove it.
                    string[] entInfos = regex_newline.Split(retCnt);

                    if (entInfos[0].Trim() == "0")
                    {
                        loginInfo.subSysInfo = entInfos[1].Trim();
                        loginInfo.cardType = entInfos[2].Trim();
                        loginInfo.entInfo = entInfos[3].Trim();
                        loginInfo.userInfo = entInfos[4].Trim();
                        loginInfo.groupInfo = entInfos[5].Trim();
                        loginInfo.manualInfo = entInfos[6].Trim();

                        //调pub层的DealAccessRecord函数，添加接入记录
                        Mapping.DealPub("DealAccessRecord", new object[] { 
                            new string[]{loginInfo.userCardId,loginInfo.entId,loginInfo.subSysInfo,loginInfo.groupInfo,loginInfo.entInfo,loginInfo.userInfo}});

                    }
                    else
                    {
                        loginInfo.subSysInfo = string.Empty;
                        loginInfo.cardType = string.Empty;
                        loginInfo.entInfo = string.Empty;
                        loginInfo.userInfo = string.Empty;
                        loginInfo.groupInfo = string.Empty;
                        loginInfo.manualInfo = string.Empty;
                        // On a non-zero status, the second line carries the server's error text. A
                        // one-line failure reply leaves errMsg empty and also returns false.
                        if (entInfos.Length > 1)
                        {
                            errMsg = "-010025\n预录入系统获取到您企业信息出现异常，拔打当地海关数据分中心热线或示例服务中心热线！\n" + entInfos[1].Trim();
                        }
                        flag = false;
                    }
            }
            catch (Exception ex)
            {
                loginInfo.subSysInfo = string.Empty;
                loginInfo.cardType = string.Empty;
                loginInfo.entInfo = string.Empty;
                loginInfo.userInfo = string.Empty;
                loginInfo.groupInfo = string.Empty;
                loginInfo.manualInfo = string.Empty;
                errMsg = "-010026\n预录入系统获取到您企业信息出现异常，拔打当地海关数据分中心热线或示例服务中心热线！\n" + ex.ToString();
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// Looks up the enterprise by card id alone, with no signature, and only when CheckDCAS
        /// reports true. It parses the same seven-line reply as DealRAInfo and returns true only
        /// for status "0". When the status is not "0" or an exception occurs, the six fields are
        /// emptied and errMsg holds the server's second line or the exception message. When
        /// CheckDCAS is false, the fields are left unchanged.
        /// </summary>
        public static bool GetEnterpriseInfoWithIC(LoginInfo loginInfo, out string errMsg)
        {
            errMsg = string.Empty;
            try
            {
                if (!(bool)Mapping.DealPub("CheckDCAS", new object[0])[0])
                {
                    errMsg = "无法连接SCAX服务器";
                    return false;
                }

                // A null reply element throws on ToString, and the catch reports it with the
                // exception message.
                string retCnt = Mapping.DealPub("GetEnterpriseInfoWithIC", new object[1] { loginInfo.userCardId })[0].ToString();
                Regex regex_newline = new Regex("\n");
                string[] entInfos = regex_newline.Split(retCnt);

                if (entInfos[0].Trim() == "0")
                {
                    loginInfo.subSysInfo = entInfos[1].Trim();
                    loginInfo.cardType = entInfos[2].Trim();
                    loginInfo.entInfo = entInfos[3].Trim();
                    loginInfo.userInfo = entInfos[4].Trim();
                    loginInfo.groupInfo = entInfos[5].Trim();
                    loginInfo.manualInfo = entInfos[6].Trim();
                    return true;
                }

                loginInfo.subSysInfo = string.Empty;
                loginInfo.cardType = string.Empty;
                loginInfo.entInfo = string.Empty;
                loginInfo.userInfo = string.Empty;
                loginInfo.groupInfo = string.Empty;
                loginInfo.manualInfo = string.Empty;
                if (entInfos.Length > 1)
                    errMsg = entInfos[1].Trim();
            }
            catch (Exception ex)
            {
                loginInfo.subSysInfo = string.Empty;
                loginInfo.cardType = string.Empty;
                loginInfo.entInfo = string.Empty;
                loginInfo.userInfo = string.Empty;
                loginInfo.groupInfo = string.Empty;
                loginInfo.manualInfo = string.Empty;
                errMsg = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Returns the shared array itself, not a copy, so a caller that changes it also changes
        /// what CheckCustomsCode reads. It stays null until QPSConfig is assigned.
        /// </summary>
        public static string[] GetQPSInfo()
        {
            return QPSConfig;
        }

        /// <summary>
        /// Parses the first eight characters as year, month and day, with the time at midnight; any
        /// characters after the eighth are ignored. A null or too-short string, non-numeric parts
        /// or an impossible date are swallowed and give default(DateTime), which equals
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime ConvertStr2Date(string strDate)
        {
            DateTime date = new DateTime();
            try
            {
                int year = Int32.Parse(strDate.Substring(0, 4));
                int month = Int32.Parse(strDate.Substring(4, 2));
                int day = Int32.Parse(strDate.Substring(6, 2));
                date = new DateTime(year, month, day);
            }
            catch
            {
            }
            return date;
        }

        /// <summary>
        /// 授权验证
        /// </summary>
        /// <param name="loginInfo">登陆信息</param>
        /// <param name="errMsg">错误返回</param>
        /// <returns>成功true，失败false</returns>
        public static bool DealLoginInfo(LoginInfo loginInfo, out string errMsg)
        {
            // Derives two fields from strings that DealRAInfo fills. entMode becomes the text
            // before the first || in cardType, so "00||5" gives "00". entId becomes the second
            // ||-separated field of entInfo, so "a||b||c" gives "b". A cardType without ||, or an
            // entInfo with fewer than three fields, leaves the previous value in place.
            errMsg = string.Empty;

            try
            {    

                //根据loginInfo.cardType，给loginInfo.entMode赋值，

                #region 根据loginInfo.cardType，给loginInfo.entMode赋值，
                if (loginInfo.cardType != null)
                {
                    if(loginInfo.cardType.IndexOf("||")!=-1)
                         loginInfo.entMode = loginInfo.cardType.Substring(0, loginInfo.cardType.IndexOf("||"));
                }
                #endregion

                #region 给企业ID赋值
                if (loginInfo.entInfo != null)
                {
                    Regex regex_split = new Regex("[|][|]");
                    string[] infos = regex_split.Split(loginInfo.entInfo);
                    if( infos!=null && infos.Length>2 )
                        loginInfo.entId = infos[1];
                }
                #endregion

            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// 判断客户端程序是否是单实例的，仅检查是否与DEC合用客户端程序
        /// </summary>
        /// <returns></returns>
        public static bool IsSingleInstance()
        {
            // A customs code shorter than four characters counts as single-instance without any
            // lookup. For longer codes the flag string is fetched; if the lookup throws, for
            // example because no row has that code, the string stays empty and the answer is
            // false.
            string customsCode = Renlera.Framework.ApplicationContext.Instance.PasInfo.CustomsCode.ToString();
            if (customsCode == null || customsCode.Length < 4)
            {
                return true;
            }
            else
            {
                string customsFlagStatus = string.Empty;
                try
                {
                    customsFlagStatus = CommFunc.GetCustomsFlagStatus(customsCode);
                }
                catch
                {
                }
                if(customsFlagStatus.Length >= 31)
                    return customsFlagStatus[30] == '1'; //0：共用  1：独立
                else
                    return false; //默认0
            }
        }

        /// <summary>
        /// 验证海关代码
        /// </summary>
        /// <param name="loginInfo">登录信息</param>
        /// <param name="errMsg">错误返回</param>
        /// <returns></returns>
        public static bool CheckCustomsCode(LoginInfo loginInfo, out string errMsg)
        {
            // Accepts the card only if its customs code, taken at the position set by entMode,
            // appears in QPSConfig[3], or if that list contains "0000". With "2200,0000" every
            // code passes, and with "2200,2201" only those two codes do. The comparison is exact
            // string equality. QPSConfig must already be filled, because indexing a null array
            // throws here and is not caught.
            errMsg = string.Empty;
            string customsCode = CommFunc.GetCustomsCode(loginInfo.entInfo, loginInfo.entMode);
            if (customsCode==string.Empty)
            {
                errMsg = "-010030\n预录入系统无法获取到海关代码，请您确认IC/IKEY后重新登录，或联系数据分中心！\n当前IC卡海关代码为空,不允许接入QuickPass应用服务器。";
                return false;
            }


            #region QuickPass配置海关验证海关代码
            Regex regex_split = new Regex("[,]");
            string[] customscodes = regex_split.Split(QPSConfig[3]);
            for (int i = 0; i < customscodes.Length; i++)
            {
                if (customscodes[i] == "0000")
                    return true;
                if (customscodes[i] == customsCode)
                    return true;
            }
            
            errMsg = "-010032\n预录入系统检测您没有权限登录当前服务器，请拔打当地海关数据分中心热线或示例服务中心热线！\n";
            return false;
            #endregion
        }

        /// <summary>
        /// 获取海关代码
        /// </summary>
        /// <param name="copInfo"></param>
        /// <param name="icType"></param>
        /// <returns></returns>
        public static string GetCustomsCode(string copInfo, string icType)
        {
            // Splits the enterprise string on || and takes field 20 for IcTypeCoporation or field
            // 2 for IcTypeCustoms. Any other type, a null copInfo or too few fields gives an empty
            // string, which CheckCustomsCode rejects.
            string customsCode = string.Empty;
            try
            {
                Regex regex_split = new Regex("[|][|]");
                string[] copNodes = regex_split.Split(copInfo);
                if (icType == CommFunc.IcTypeCoporation)
                {
                    customsCode = copNodes[COPORATION_CUSTOMS_CODE_INDEX];
                }
                if (icType == CommFunc.IcTypeCustoms)
                {
                    customsCode = copNodes[CUSTOMS_CUSTOMS_CODE_INDEX];
                }
            }
            catch
            { }
            return customsCode;
        }
        /// <summary>
        /// Returns the first code in QPSConfig[3]: "2200,2201" gives "2200", and a single code is
        /// returned whole. A missing configuration is caught and gives an empty string.
        /// </summary>
        public static string GetMainCustomsCode()
        {
            try
            {
                int index = QPSConfig[3].IndexOf(",");
                if (index != -1)
                {
                    return QPSConfig[3].Substring(0, index);
                }
                else
                {
                    return QPSConfig[3];
                }
            }
            catch
            { }
            return string.Empty;
        }
        /// <summary>
        /// 调用SCAX验证协议有效性
        /// </summary>
        /// <param name="loginInfo">登录信息</param>
        /// <param name="errMsg">错误返回</param>
        /// <returns>成功true，失败false</returns>
        public static bool VerifyRAWithDCA(LoginInfo loginInfo, out string errMsg)
        {
            // Challenge-response check that returns true at once when CheckDCAS reports false.
            // Otherwise the server issues a random string for the card, SignPemData signs it on
            // the card, and VerifyDataWithDCA must return true for the same card id, random string
            // and signature.
            errMsg = string.Empty;
            try
            {
                if (!(bool)Mapping.DealPub("CheckDCAS", new object[0])[0])
                {
                    return true;
                }

                #region 获取随机字符串
                object[] objRetVals;
                objRetVals = Mapping.DealPub("GetDCARandom", new object[] { loginInfo.userCardId });
                if (objRetVals == null || objRetVals.Length == 0 || objRetVals[0] == null)
                {
                    errMsg = "-010017\n预录入系统进行身份认证时失败，请稍后再试或拔打当地海关数据分中心热线或示例服务中心热线！\n" +
                        "获取SCAX服务器随机数失败,pub,GetDCARandom";
                    return false;
                }
                string random = objRetVals[0].ToString();
                #endregion

                #region 发送CA验签模式下的校验结果
                string signResult = string.Empty;
                if (!SignPemData(random, out signResult))
                {
                    // On failure SignPemData puts its coded error text in its out parameter, so
                    // that text becomes errMsg directly.
                    errMsg = signResult;
                    return false;
                }
                #endregion

                #region 校验数据
                objRetVals = Mapping.DealPub("VerifyDataWithDCA", new object[] { loginInfo.userCardId, random, signResult });
                // A null first element makes the bool unboxing throw, and the catch reports it as
                // -010019.
                if (objRetVals == null || objRetVals.Length == 0 || (bool)objRetVals[0] == false)
                {
                    errMsg = "-010018\n预录入系统进行身份认证时失败，请稍后再试或拔打当地海关数据分中心热线或示例服务中心热线！\n" +
                        "SCAX验签失败,无法通过SCAX身份认证,pub,VerifyDataWithDCA";
                    return false;
                }
                #endregion

                return true;
            }
            catch (Exception exp)
            {
                errMsg = "-010019\n预录入系统进行身份认证时失败，请稍后再试或拔打当地海关数据分中心热线或示例服务中心热线！\n" +
                    exp.ToString();
            }
            return false;
        }

        /// <summary>
        /// Opens the reader, signs data and returns the signature through signData. The out
        /// parameter is also the error channel: on false it holds a message instead of a signature,
        /// so callers must check the result before using it. The finally block closes the reader on
        /// every exit, including the early returns.
        /// </summary>
        public static bool SignData(string data, out string signData)
        {
            signData = string.Empty;
            try
            {
                int intJudge = 0;
                #region 初始化IKET
                if ((intJudge = IKeyAPI.InitKey()) != 0)
                {
                    signData = "初始化IKey失败，" + CommFunc.IKeyInitErrInfo(intJudge);
                    return false;
                }
                #endregion

                if ((intJudge = IKeyAPI.SignData(data, ref signData)) != 0)
                {
                    signData = "数据加签失败,错误信息:" + CommFunc.IKeyInitErrInfo(intJudge);
                    return false;
                }
                return true;
            }
            catch (Exception exp)
            {
                signData = "数据加签异常,信息:" + exp.Message;
            }
            finally
            {
                //关闭读卡器
                IKeyAPI.CloseKey();
            }
            return false;
        }

        /// <summary>
        /// Same flow as SignData, but calls the card's PEM signing function and produces the coded
        /// messages (-010005, -010013) that VerifyRAWithDCA passes straight into its errMsg.
        /// </summary>
        public static bool SignPemData(string data, out string signData)
        {
            signData = string.Empty;
            try
            {
                int intJudge = 0;
                #region 初始化IKET
                if ((intJudge = IKeyAPI.InitKey()) != 0)
                {
                    signData = "-010005\n预录入系统读取操作员IC/IKEY卡信息时失败，请稍后再试！请确认已插好卡，且读卡器正常工作。\n"
                        + CommFunc.IKeyRunErrInfo(intJudge);
                    return false;
                }
                #endregion

                if ((intJudge = IKeyAPI.SignPemData(data, ref signData)) != 0)
                {
                    signData = "-010013\n预录入系统生成签名信息时出错，请稍后再试或拔打当地海关数据分中心热线或示例服务中心热线！\n"
                        + CommFunc.IKeyRunErrInfo(intJudge);
                    return false;
                }
                return true;
            }
            catch (Exception exp)
            {
                signData = "-010013\n预录入系统生成签名信息时出错，请稍后再试或拔打当地海关数据分中心热线或示例服务中心热线！\n"
                    + exp.ToString();
            }
            finally
            {
                //关闭读卡器
                IKeyAPI.CloseKey();
            }
            return false;
        }

        /// <summary>
        /// 检查IC卡授权证书有效期
        /// </summary>
        /// <param name="loginInfo">登录信息</param>
        /// <param name="errMsg">错误返回</param>
        /// <returns>成功true，失败false</returns>
        public static bool CheckCertDate(LoginInfo loginInfo, out string errMsg)
        {
            // Checks the certificate and permission expiry dates stored in userInfo. The marker in
            // cardType selects the layout. ||5 or ||6 read the certificate date from field 25 and
            // the permission date from field 27. ||3 or ||4 use fields 16 and 18. ||0, ||1 or ||2
            // read only field 16. When several markers occur, later blocks overwrite earlier
            // results. A missing date keeps its far-future default and so never triggers a
            // failure.
            bool flag=true;
            errMsg = string.Empty;
            try
            {
                DateTime certDate = new DateTime(9999, 12, 31);
                DateTime powerDate = DateTime.MaxValue;
                string[] userSub = null;
                // IndexOf tests for a substring, so a cardType such as "00||5" matches this block.
                // A null cardType throws, and the catch reports -010027.
                if (loginInfo.cardType.IndexOf("||5") != -1 || loginInfo.cardType.IndexOf("||6") != -1)
                {
                    Regex regex_split = new Regex("[|][|]");
                    userSub = regex_split.Split(loginInfo.userInfo);
                    if (userSub == null || userSub.Length < 26)
                    {
                        errMsg = "-010027\n预录入系统获取到您企业信息出现异常，拔打当地海关数据分中心热线或示例服务中心热线！\n" +
                            "获取到的企业信息字段数不符合预定义。";
                        return false;
                    }
                    // A field that is not eight characters long after trimming keeps the default
                    // date.
                    if (userSub[25].Trim().Length == 8)
                        certDate = DateTime.ParseExact(userSub[25], "yyyyMMdd", null);

                    if (userSub.Length >= 28 && userSub[27].Trim().Length == 8)
                    {
                        powerDate = DateTime.ParseExact(userSub[27], "yyyyMMdd", null);
                    }
                }
                if (loginInfo.cardType.IndexOf("||3") != -1 || loginInfo.cardType.IndexOf("||4") != -1)
                {
                    Regex regex_split = new Regex("[|][|]");
                    userSub = regex_split.Split(loginInfo.userInfo);
                    if (userSub == null || userSub.Length < 17)
                    {
                        errMsg = "-010027\n预录入系统获取到您企业信息出现异常，拔打当地海关数据分中心热线或示例服务中心热线！\n" +
                            "获取到的企业信息字段数不符合预定义。";
                        return false;
                    }
                    if (userSub[16].Trim().Length == 8)
                        certDate = DateTime.ParseExact(userSub[16], "yyyyMMdd", null);

                    if (userSub.Length >= 19 && userSub[18].Trim().Length == 8)
                    {
                        powerDate = DateTime.ParseExact(userSub[18], "yyyyMMdd", null);
                    }
                }
                if (loginInfo.cardType.IndexOf("||0") != -1 || loginInfo.cardType.IndexOf("||1") != -1 || loginInfo.cardType.IndexOf("||2") != -1)
                {
                    Regex regex_split = new Regex("[|][|]");
                    userSub = regex_split.Split(loginInfo.userInfo);
                    if (userSub == null || userSub.Length < 17)
                    {
                        errMsg = "-010027\n预录入系统获取到您企业信息出现异常，拔打当地海关数据分中心热线或示例服务中心热线！\n" +
                            "获取到的企业信息字段数不符合预定义。";
                        return false;
                    }
                    if (userSub[16].Trim().Length == 8)
                        certDate = DateTime.ParseExact(userSub[16], "yyyyMMdd", null);

                }

                // Moving the certificate date back a month makes the check below fail during the
                // last month before expiry, not only once the date has passed.
                certDate = certDate.AddMonths(-1);//将证书时间减去1个月
                // Hard check first: a permission date at or before this time yesterday means the
                // permission has lapsed, and subSysInfo is also cleared. A permission date three
                // days ago fails here with -010071.
                if (powerDate <= DateTime.Now.AddDays(-1))
                {
                    errMsg = "-010071\n预录入系统获取到您使用的IC/IKEY卡权限有效期已经到期，请您及时联系制卡部门重新授权！\n权限到期时间：" + powerDate.ToString("yyyy年MM月dd日");
                    loginInfo.subSysInfo = "";
                    return false;
                }

                // Both dates are now one month early, which creates a warning window. A
                // certificate date twenty days ahead becomes about ten days past after the shift,
                // so -010028 is returned, and the message adds the month back to show the real
                // date. The certificate is checked before the permission.
                powerDate = powerDate.AddMonths(-1);
                if (certDate <= DateTime.Now)
                {
                    errMsg = "-010028\n预录入系统获取到您使用的IC/IKEY卡证书有效期即将到期，请您及时联系制卡部门更新IC/IKEY卡证书！\n证书到期时间：" + certDate.AddMonths(1).ToString("yyyy年MM月dd日");
                    return false;
                }
                if (powerDate <= DateTime.Now)
                {
                    errMsg = "-010070\n预录入系统获取到您使用的IC/IKEY卡权限有效期即将到期，请您及时联系制卡部门重新授权！\n权限到期时间：" + powerDate.AddMonths(1).ToString("yyyy年MM月dd日");
                    return false;
                }
            }
            catch (Exception ex)
            {
                errMsg = "-010027\n预录入系统获取到您企业信息出现异常，拔打当地海关数据分中心热线或示例服务中心热线！\n" +
                    "检查证书及权限日期时发生异常，异常信息：" + ex.ToString();
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// 检查Key的读卡信息
        /// </summary>
        /// <param name="info"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool CheckKeyInfomation(LoginInfo info, out string message)
        { 
            // Sends a #~-separated record built from card and enterprise data to GetKeyInfomation,
            // and the server's status decides the login. entInfo needs at least 21 ||-separated
            // fields and cardType must be set, because the parsing before the try throws straight
            // to the caller otherwise.
            Regex regex_split = new Regex("[|][|]");
            string[] ents = regex_split.Split(info.entInfo);
            //取海关代码
            string customsCode = ents[COPORATION_CUSTOMS_CODE_INDEX];
            // cards[0] is the text before the first ||, the same value DealLoginInfo stores in
            // entMode.
            string[] cards = regex_split.Split(info.cardType);//提取证书前导数据
            //构建写日志的字符串 ChargeStandard95199Standard95199#~userCardID#~enterpriseInfo#~cardType#~customsCode#~errorMessage#~0#~appInfo#~00002#~QuickPass
            string appInfo = "ChargeStandard95199Standard95199#~" + info.userCardId + "#~" + info.entId + "#~"
                + cards[0] + "#~" + customsCode + "#~#~#~" + CommFunc.SYS_NO + "#~" + CommFunc.SYS_NAME;
            message = string.Empty;
            try
            {
                object[] objRetVals=Mapping.DealPub("GetKeyInfomation", new object[] 
                {appInfo});//添加验证权限信息
                message = (string)objRetVals[1];
                // Element 0 is an int status and element 1 is a message. -1 denies, 0 allows
                // silently, and any other value shows the message in a box and still allows. A
                // reply of another shape throws on the casts and is returned as a denial.
                int errNo = (int)objRetVals[0];
                if (errNo == -1)
                {
                    //校验失败返回false，不允许登录
                    return false;
                }
                else if (errNo == 0)
                {
                    return true;
                }
                else
                {
                    MessageBox.Show(message, "提示信息", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                    return true;
                }
            }
            catch (Exception exp)
            {
                message = exp.Message;
                return false;
            }
        }

        /// <summary>
        /// 身份认证
        /// </summary>
        /// <param name="passWord"></param>
        /// <param name="loginInfo"></param>
        /// <param name="isFirst"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool Authenticate(string passWord, LoginInfo loginInfo, bool isFirst, out string message)
        {
            // Checks an operator who is already logged in. The typed password must equal the one
            // saved in loginInfo. A configured Url ending in SOAP (case-insensitive, after
            // trimming) returns true at once. On a call that is not the first, the inserted card
            // must be the login card. A two-step exchange then runs: step 1 gets random data from
            // the server, the card signs it, and step 2 sends the card id, certificate number,
            // random data and signature; both steps must return status 0.
            message = string.Empty;

            int intJudge = 0;

            string userCardId = string.Empty;

            if (passWord != loginInfo.passWord)
            {
                message = "-010011\n您输入的密码错误或您现使用的操作员IC/IKEY卡与登录时不一致，请确认或重新登录！\n";
                return false;
            }

            #region backoffice 挂客户端环境的IC卡校验
            // RenleraConfig.Url is read without a null check, so it must be set; an empty Url
            // skips this shortcut.
            if (RenleraConfig.Url.Length > 0 && RenleraConfig.Url.ToUpper().Trim().EndsWith("SOAP"))
                return true;
            #endregion

            #region 非首次登陆才验证用户的卡号（首次登陆的已校验过，不需重复）
            if (!isFirst)
            {
                try
                {
                    #region 读卡验证是否和登录时读取的卡号相符
                    if ((intJudge = IKeyAPI.InitKey()) != 0)
                    {
                        message = "-010005\n预录入系统读取操作员IC/IKEY卡信息时失败，请稍后再试！请确认已插好卡，且读卡器正常工作。\n"
                            + IKeyAPI.GetErrMSg(intJudge);
                        return false;
                    }
                    else if ((intJudge = IKeyAPI.GetCardID(ref userCardId)) != 0)
                    {
                        message = "-010007\n预录入系统读取操作员IC/IKEY卡信息时失败，请确认已插好卡，且读卡器正常工作。\n"
                            + IKeyAPI.GetErrMSg(intJudge);
                        return false;
                    }
                    // The card id read now must match the one stored at login, so swapping cards
                    // between calls fails with -010012.
                    if (userCardId != loginInfo.userCardId)
                    {
                        message = "-010012\n预录入系统检测到您现在使用的IC/IKEY卡与登录时使用的IC/IKEY卡不一致，请确认或重新登录！\n";
                        return false;
                    }
                    #endregion

                }
                catch (Exception exp)
                {
                    message = "读卡失败，请确认读卡设备没有异常后进行登录！"
                        + exp.Message;
                }
                finally
                {
                    //关闭读卡器
                    IKeyAPI.CloseKey();
                }
            }
            #endregion


            #region 调应用层的身份验证函数
            {
            
                try
                {
                    object[] objRetVals;
                    // Step 1 sends only the step number and four empty strings. objRetVals[1]
                    // holds the random data on success, or the server's error text otherwise.
                    objRetVals=Mapping.DealPub("Authenticate",new object[5]{1,String.Empty,String.Empty,String.Empty,String.Empty});
                    if ((int)objRetVals[0] == 0)
                    {
                        string randomData = (string)objRetVals[1];

                        #region 签名随机数
                        string signResult = string.Empty;
                        try
                        {
                            #region 签名随机数
                            IKeyAPI.InitKey();
                            if ((intJudge = IKeyAPI.SignData(randomData, ref signResult)) != 0)
                            {
                                message = "-010009\n预录入系统在进行数据签名时失败，请稍后再试！或联系数据分中心！\n" +
                                    "对随机数签名失败，"
                                    + IKeyAPI.GetErrMSg(intJudge);
                                return false;
                            }
                            #endregion
                        }
                        catch (Exception exp)
                        {
                            message = "-010010\n预录入系统在进行数据签名时失败，请稍后再试！或联系数据分中心！\n" + exp.ToString();
                            return false;
                        }
                        finally
                        {
                            //关闭读卡器
                            IKeyAPI.CloseKey();
                        }
                        #endregion

                        #region 调应用层的身份验证函数传回签名结果
                        // Step 2 sends the same randomData together with its signature and the
                        // card identity taken from loginInfo.
                        objRetVals = Mapping.DealPub("Authenticate", new object[5] { 2, loginInfo.userCardId, loginInfo.certNo, randomData, signResult });
                        #endregion 
                        
                        if ((int)objRetVals[0] == 0)
                        {
                            message = "身份认证成功！";
                            return true;
                        }
                        else
                        {
                            message = "-010015\n预录入系统在进行身份验证时出错，请稍后再试或拔打当地海关数据分中心热线或示例服务中心热线！\n" + objRetVals[1];
                            return false;
                        }
                    }
                    else
                    {
                        message = "-010014\n预录入系统在进行身份验证时出错，请稍后再试或拔打当地海关数据分中心热线或示例服务中心热线！\n" + objRetVals[1];
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    message = "-010016\n预录入系统进行身份认证时失败，请稍后再试或拔打当地海关数据分中心热线或示例服务中心热线！\n" + ex.ToString();
                    return false;
                }
            }
            #endregion

        }

        /// <summary>
        /// 查询申报地关区信息
        /// </summary>
        /// <param name="customsCode">申报地关区代码</param>
        /// <returns>申报地关区信息</returns>
        public static DataTable GetDecCustomsInfo(string customsCode)
        {
            // Returns a one-row copy of the record whose CUSTOMS_CODE matches. The code goes into
            // the Select filter without quotes, so the filter reads it as a numeric literal. If no
            // row matches, [0] throws IndexOutOfRangeException, which IsSingleInstance catches.
            DataTable retDataTable = Para.DumpManager.Instance.GetDecCustomsInfo(customsCode);

            DataRow row = retDataTable.Select("CUSTOMS_CODE =" + customsCode)[0];
            // Clone copies only the schema and ImportRow copies the matched row into it, so edits
            // to the result do not reach the source table.
            DataTable ret = retDataTable.Clone();
            ret.ImportRow(row);

            return ret;
        }

        /// <summary>  
        /// 获取指定名称的内部标记参数的值
        /// </summary>
        /// <param name="customsCode">申报地关区代码</param>
        /// <returns>内部标记</returns>
        public static string GetCustomsFlagStatus(string customsCode)
        {
            // Reads CUSTOMS_FLAG_STATUS from the single returned row; a DBNull becomes an empty
            // string.
            DataTable dt = GetDecCustomsInfo(customsCode);

            string customsFlag = dt.Rows[0]["CUSTOMS_FLAG_STATUS"].ToString();

            return customsFlag;
        }
       #endregion

        #region 内部函数，供本类内部使用
        /// <summary>
        /// 检地QuickPass服务器配置是否正确
        /// </summary>
        /// <param name="errMsg">错误返回</param>
        /// <returns></returns>
        private static bool CheckQPSInfo(out string errMsg)
        {
            // Validates the array that CheckServer has just stored. Entries 0, 1, 2 and 4 must
            // parse as Int32, and so must every comma-separated item of entry 3: "2200,2201"
            // passes, while "2200,,2201" fails because the empty item throws. Entries after the
            // fifth are not checked. The codes separate too few entries (-010021), a value that
            // does not parse (-010022) and no array at all (-010023).
            errMsg = string.Empty;
            if (QPSConfig != null)
            {
                //检测系统配置
                try
                {
                    if (QPSConfig.Length < 5)
                    {
                        errMsg = "-010021\n无法正确读取到预录入系统服务器配置信息，请拔打当地海关数据分中心热线或示例服务中心热线！\nQuickPass应用服务器配置信息[QPSConfig]缺少配置信息";
                        return false;
                    }
                    Int32.Parse(QPSConfig[0]);
                    Int32.Parse(QPSConfig[1]);
                    Int32.Parse(QPSConfig[2]);

                    Regex regex_split = new Regex("[,]");
                    string[] customscodes = regex_split.Split(QPSConfig[3]);
                    foreach (string code in customscodes)
                        Int32.Parse(code);

                    Int32.Parse(QPSConfig[4]);
                }
                catch (Exception)
                {
                    errMsg = "-010022\n无法正确读取到预录入系统服务器配置信息，请拔打当地海关数据分中心热线或示例服务中心热线！\nQuickPass应用服务器配置信息[QPSConfig]错误";
                    return false;
                }
            }
            else
            {
                errMsg = "-010023\n无法正确读取到预录入系统服务器配置信息，请拔打当地海关数据分中心热线或示例服务中心热线！\nQuickPass应用服务器配置信息[QPSConfig]为空";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Exposes the card-type constants that IKeyVerify and GetCustomsCode compare entMode
        /// against.
        /// </summary>
        public static string IcTypeCoporation
        {
            get
            {
                return IC_TYPE_COPORATION;
            }
        }
        public static string IcTypeCustoms
        {
            get
            {
                return IC_TYPE_CUSTOMS;
            }
        }

        /// <summary>
        /// Positions of the customs code in the ||-split enterprise string for each card type.
        /// CheckKeyInfomation uses the corporation position whatever the card type.
        /// </summary>
        private const int COPORATION_CUSTOMS_CODE_INDEX = 20;
        private const int CUSTOMS_CUSTOMS_CODE_INDEX = 2;
        public const string IC_TYPE_COPORATION = "00";
        public const string IC_TYPE_CUSTOMS = "03";
        public const string IC_TYPE_COPORATION_PERSON = "5";
        public const string AUTH_CODE = "ChargeStandard95199Standard95199";
        /// <summary>
        /// Backing store of QPSConfig; while it is null, CheckQPSInfo reports -010023.
        /// </summary>
        private static string[] m_QPSInfo = null;
        /// <summary>
        /// SYS_NO and SYS_NAME form the last two fields of the record that CheckKeyInfomation
        /// sends.
        /// </summary>
        private static string SYS_NO = "00002";
        private static string SYS_NAME = "QuickPass";
        #endregion
    }
}
