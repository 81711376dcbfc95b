/*
 * Runs the license service's control loop: it starts an HTTP receiver thread that fills a shared
 * queue, makes sure the license and account XML files exist, and starts one query thread per
 * stored account. The loop then polls the queue; each item holds XML text and a TcpClient.
 * Requests go through JudgeRequest, which changes the files and picks a result code, and then
 * through MakeResponseData, whose reply is sent on a new sender thread; responses go to
 * JudgeResponse. License keys are checked by a function obtained from a native DLL, and both files
 * are reloaded from disk for each operation and saved after each change. The file paths must be
 * read from the registry before any file method runs.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Xml;

using Microsoft.Win32;

namespace LAService
{
	/// <summary>
	/// 制御スレッドクラス
	/// ライセンス鍵に対応したXML生成・ライセンス認証・
	/// アカウントXML生成などを行う。
	/// </summary>
	class LAControlThread
	{
		#region 定数
		//無通信時の送受信共通組
		private const string cDS_REQUEST_TAG = "/dss_service/request/@name";
		/// <summary>
		/// XPath queries into the dss_service message: the request or response name is an
		/// attribute, and account fields sit under data/acc.
		/// </summary>
		private const string cDS_RESPONSE_TAG = "/dss_service/response/@name";
		private const string cDS_DATA_TAG = "/dss_service/data";
		private const string cDS_ACCOUNT_TAG = "/dss_service/data/acc";

		//送受信要求組
		private const string cDS_GET_ALL_LICENSE = "get_all_licenses";
		/// <summary>
		/// Request names handled by JudgeRequest and MakeResponseData; any other request name
		/// yields UnknownXML.
		/// </summary>
		private const string cDS_SET_ALL_LICENSE = "set_all_licenses";
		private const string cDS_GET_ALL_ACCOUNT = "get_all_accounts";
		private const string cDS_DEL_REG_ACCOUNT = "del_reg_account";
		private const string cDS_SEND_REG_ACCOUNT = "send_reg_account";
		
		//送受信応答組
		private const string cDS_QUERY_REG_ACCOUNT = "query_reg_account";

		//送受信共通組
		private const string cDS_GET_LM_STATE = "get_lm_state";

		//LicenseXML用
		private const string cFILE_LICENSE_TAG = "/license_data";
		/// <summary>
		/// License file layout: each lid element under the license_data root holds a license key
		/// child followed by a regtime child, and readers rely on that order by using FirstChild
		/// and LastChild.
		/// </summary>
		private const string cFILE_LICENSE_ELEM_TAG = "/license_data/lid";
		private const string cXML_LICENSE_LID = "lid";
		private const string cXML_LICENSE_NAME = "license";
		private const string cXML_LICENSE_REG = "regtime";

		//AccountXML用
		private const string cFILE_ACCOUNT_ELEM_TAG = "/account_data/acc";
		/// <summary>
		/// Account file layout: each acc under account_data carries these children; a missing child
		/// makes the reading methods throw NullReferenceException, which they catch and report as
		/// failure.
		/// </summary>
		private const string cXML_ACCOUNT_ACC = "acc";
		private const string cXML_ACCOUNT_NAME = "name";
		private const string cXML_ACCOUNT_PC = "pc";
		private const string cXML_ACCOUNT_IP = "ip_address";
		private const string cXML_ACCOUNT_PORT = "port";
		private const string cXML_ACCOUNT_MODULE = "module";
		private const string cXML_ACCOUNT_STATUS = "status";
		private const string cXML_ACCOUNT_DATE = "datetime";

		//モジュール種類
		private const string cModuleName_D = "Dictation Module";
		private const string cModuleName_T = "Transcription Module";
		
		//IntToString変換用
		private const string cIntDigit4 = "0000";
		private const string cIntDigit2 = "00";

		//ライセンスWS情報位置
		private const int cLICENSE_MODULE_POS = 0;	//モジュールタイプのポジション（開始）
		/// <summary>
		/// A key's first four characters name its module and the next four give its license count
		/// in hexadecimal; for a key beginning RD5A000A, GetLicenseCount adds 10 to the DM total.
		/// </summary>
		private const int cLICENSE_MODULE_LENG = 4;	//モジュールタイプの文字数
		private const int cLICENSE_COUNT_POS = 4;	//ライセンス数のポジション（開始）
		private const int cLICENSE_COUNT_LENG = 4;	//ライセンス数の文字数

		#endregion

		#region DLL
		/// <summary>
		/// Native loader entry points used by AnalyzeLicense; the module handle is kept as an int,
		/// and GetProcAddress is given an int, so the lookup is by export ordinal rather than by
		/// name.
		/// </summary>
		[DllImport("kernel32")]
		public static extern int LoadLibrary(string lpLibFileName);

		[DllImport("kernel32")]
		public static extern bool FreeLibrary(int hLibModule);

		[DllImport("kernel32", CharSet = CharSet.Ansi)]
		public static extern IntPtr GetProcAddress(int hModule, int lpProcName);

		#endregion	
		#region 変数定義

		/// <summary>
		/// Poll interval of the control loop while the queue is empty.
		/// </summary>
		private const int cSleepTime = 100;			//(ms)
		/// <summary>
		/// Kept so that Abort and the end of ControlThread can stop the receiver.
		/// </summary>
		private Thread	clsRecvTh;					//ReceiverThreadオブジェクト
		/// <summary>
		/// Queue shared by the receiver thread, every query thread and this loop; it is static, so
		/// all instances of this class use the same queue.
		/// </summary>
		private static LAQueue _clsLAQueue = new LAQueue();

		/// <summary>
		/// Results of SearchAccountXML: a match was found, no match, or the account file could not
		/// be read or parsed.
		/// </summary>
		private const int cSearchOK = 1;
		private const int cSearchNG = 0;
		private const int cSearchError = -1;

		/// <summary>
		/// Result codes placed, four digits wide, in the result element of every reply.
		/// </summary>
		private enum enResultCode
		{
			Success					= 0,
			LicenseOver				= 1201,
			LicenseStackOverflow	= 1202,
			CannotGetLicense		= 1203,
			CannotSetLicense		= 1204,
			DMLicenseFailed			= 1210,
			TMLicenseFailed			= 1211,
			AllLicenseFailed		= 1212,
			CannotDelAccount		= 1220,
			CannotGetAccount		= 1221,
			CannotSetAccount		= 1222,
			UnknownXML				= 1230,
		}

		//ライセンス認証用
		private const string cDllFileName	= "dssliw.dll";
		/// <summary>
		/// Export ordinal looked up in the DLL; the function found there hands back a pointer to
		/// the key check function.
		/// </summary>
		private const int cGetFunctionNumber = 35;
		private const int cLicenseOK	= 1;
		private const int cLicenseNG	= 0;
		private const int cLicenseErr	= -1;
		/// <summary>
		/// The first native function writes a function pointer into its argument; the second takes
		/// the key bytes and returns whether the key is valid.
		/// </summary>
		private delegate int  dlgGetFunction (ref IntPtr strChkDat);
		private delegate bool dlgCheckLicense(byte[] buf);
		private dlgGetFunction GetFunction;
		private dlgCheckLicense CheckLicense;

		/// <summary>
		/// Set from the registry at the start of ControlThread; every file method depends on them.
		/// </summary>
		private string strLicenseFilePath = "";
		private string strAccountFilePath = "";
		
		//アカウント情報移動用クラス
		private class AccData
		{
			/// <summary>
			/// Carries one account's fields between the XML and the account methods; the
			/// constructor fills every field with an empty string, so comparisons with fields the
			/// caller did not set never meet null.
			/// </summary>
			public string strName;
			public string strPc;
			public string strIp;
			public string strPort;
			public string strModule;
			public string strStatus;
			public AccData()
			{
				strName = "";
				strPc = "";
				strIp = "";
				strPort = "";
				strModule = "";
				strStatus = "";
			}
		};
		#endregion

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public LAControlThread()
		{
		}

		/// <summary>
		/// スレッド強制終了メソッド
		/// </summary>
		public void Abort()
		{
			// Stops only the receiver thread; the control loop itself ends when its own thread is
			// aborted and ThreadAbortException reaches its catch.
			if(clsRecvTh != null)
			{
				clsRecvTh.Abort();
			}
		}

		/// <summary>
		/// 別スレッド起動用
		/// </summary>
		public void ControlThread()
		{
			string strDataRecvXml = "";
			string strDataSndXml = "";

			TcpClient tcpClient = null;

			//サーバ接続要求承諾用Http受信応答用
			XmlDocument xmlDoc;
			XmlNodeList elemList;

			int intResult = 0;

			try
			{
				//受信処理スレッドオブジェクト作成
				LAHttpReceiverThread clsLAHttpReceiver =
					new LAHttpReceiverThread(_clsLAQueue);
				// The receiver starts before the files are prepared, so requests can queue up
				// during setup; they are processed only once the loop below begins.
				clsRecvTh = new Thread(new ThreadStart(clsLAHttpReceiver.ReceiverThread));
				clsRecvTh.Name = "LAControlThread - clsLARec.ReceiverThread";
				clsRecvTh.Start();

				//XML設定
				strLicenseFilePath = GetPathInfo("LICENSE");
				// The paths must be set before the Check methods, which create the folder and a
				// minimal file when either is missing; creating the license file also seeds it
				// from keys stored in the registry.
				strAccountFilePath = GetPathInfo("ACCOUNT");
				CheckLicenseFile();
				CheckAccountFile();

				//アカウンチェック処理
				int intCount = ReadAccountXML(out xmlDoc);
				// One query thread per stored account, each given the shared queue and its acc
				// node; an empty or unreadable file (0 or -1) starts none.
				if(intCount > 0)
				{
					elemList = xmlDoc.SelectNodes(cFILE_ACCOUNT_ELEM_TAG);
					foreach (XmlNode elemAcc in elemList)
					{
						LAQueryThread clsLAQuery = new LAQueryThread(_clsLAQueue, elemAcc);
						Thread clsQueryTh = new Thread(new ThreadStart(clsLAQuery.QueryThread));
						clsQueryTh.Name = "LAControlThread - clsLAQuery.QueryThread";
						clsQueryTh.Start();
					}
				}
			}
			catch(System.Xml.XPath.XPathException)
			{
				// Any setup failure is logged and ends the method before AppStart is logged and
				// before the loop runs.
				ApplicationLog.Error("LAControlThread", "Thread Start Error");
				return;
			}
			catch (OutOfMemoryException)
			{
				ApplicationLog.Error("LAControlThread", "Memory Allocate Error");
				return;
			}
			catch (ThreadStartException)
			{
				ApplicationLog.Error("LAControlThread", "Thread Start Error");
				return;
			}
			catch (Exception)
			{
				ApplicationLog.Error("LAControlThread", "Thread Start Error");
				return;
			}

			ApplicationLog.AppStart();

			// Runs until the thread is aborted or memory runs out; other errors are logged and the
			// loop moves on to the next item.
			while(true)
			{
				try
				{
					//キュー内データ有無を調査する
					if (_clsLAQueue.Count == 0)
					{
						//キュー内データがなければ、一定時間待つ
						Thread.Sleep(cSleepTime);
						continue;
					}

					//キューから1つ取り出す。
					//受信データを抽出する。
					CmdData stCmdData = _clsLAQueue.Dequeue();
					// Each queued item carries the raw XML, the connection to answer on, and
					// blnRequest, which tells a request from a response.
					strDataRecvXml = stCmdData.strData;
					tcpClient = stCmdData.clsTC;

					//受信データを元に要求コマンド要素を取得する。
					xmlDoc = new XmlDocument();
					xmlDoc.LoadXml(strDataRecvXml);
					

					// Requests are answered on the same connection; JudgeRequest must run first
					// because MakeResponseData reads its result code and, for set_all_licenses,
					// the file it changed.
					if(stCmdData.blnRequest)
					{
						//返し用のHttp受信応答データ生成
						intResult = JudgeRequest(ref xmlDoc);

						//Http受信応答生成
						strDataSndXml = MakeResponseData(ref xmlDoc, intResult);

						//送信オブジェクト作成し、開始する
						LAHttpSenderThread clsLAHttpSender = 
							new LAHttpSenderThread(tcpClient, ref strDataSndXml);
						// Sending runs on its own thread so the loop can take the next item at
						// once.
						Thread clsSenderTh = new Thread(new ThreadStart(clsLAHttpSender.SenderThread));
						clsSenderTh.Name = "LAControlThread - clsLASnd.SenderThread";
						clsSenderTh.Start();
					}
					else
					{
						//応答結果処理
						JudgeResponse(ref xmlDoc);
					}
				}
				catch(ThreadAbortException)
				{
					// An abort from outside ends the loop; the receiver is stopped after it.
					break;
				}
				catch(XmlException)
				{
					// Input that cannot be parsed cannot be answered, so the connection is closed
					// rather than left open.
					ApplicationLog.Error("LAControlThread", "Receive Data Format Error");
					//応答できない要求の接続を閉じる
					if (tcpClient != null)
					{
						tcpClient.Close();
					}
				}
				catch (OutOfMemoryException)
				{
					ApplicationLog.Error("LAControlThread", "Memory Allocate Error");
					// Out of memory ends the loop rather than trying the next item.
					break;
				}
				catch (ThreadStartException)
				{
					ApplicationLog.Error("LAControlThread", "Thread Start Error");
				}
				catch(Exception)
				{
					ApplicationLog.Error("LAControlThread", "Thread Start Error");
					//応答できない要求の接続を閉じる
					if (tcpClient != null)
					{
						tcpClient.Close();
					}
				}
			}

			//ReceiverThreadを終了（メイン時は無か）
			if(clsRecvTh != null)
			{
				// Stops the receiver once the loop has ended.
				clsRecvTh.Abort();
			}
			return;
		}
		#region private method

		/// <summary>
		/// Http要求データ解析し、要求結果を返す
		/// </summary>
		/// <param name="clsXDoc"></param>
		/// <returns></returns>
		private int JudgeRequest(ref XmlDocument clsXDoc)
		{
			XmlNode elem;
			AccData stDat;
			string strLicense;
			int intResult;
			enResultCode enResult = enResultCode.Success;
			// The request name selects the branch; a message without one leaves elem null, and the
			// NullReferenceException reaches the loop's general catch, which closes the
			// connection.
			elem = clsXDoc.SelectSingleNode(cDS_REQUEST_TAG);
			switch(elem.InnerText)
			{
				//ライセンス一覧設定
				case cDS_SET_ALL_LICENSE:
					bool blnDM = true;
					bool blnTM = true;
					// set_all_licenses: the data element's first child is taken as the DM entry
					// and its last child as the TM entry, so with a single child both reads see
					// the same node.
					elem = clsXDoc.SelectSingleNode(cDS_DATA_TAG);
					try
					{
						XmlNode elemDM = elem.FirstChild;	//DMライセンス
						// An empty DM entry counts as success and leaves the file unchanged.
						// Otherwise the key must begin RD5A, pass AnalyzeLicense and be written by
						// UpdateLicenseXML; a key shorter than four characters throws in Substring
						// and counts as a DM failure.
						if (elemDM.InnerText != "")
						{
							XmlNode elemNameDM = elemDM.SelectSingleNode(cXML_LICENSE_NAME);
							if (elemNameDM == null)
							{
								ApplicationLog.Error("LAControlThread", "Not Update LicenseXML");
								enResult = enResultCode.CannotSetLicense;
								// A break here or in the catches below leaves the whole switch, so
								// the TM entry is skipped and the result code stays as set.
								break;
							}
							strLicense = elemDM.SelectSingleNode(cXML_LICENSE_NAME).InnerText;
							if (strLicense.Substring(0, 4) == "RD5A")
							{
								blnDM = AnalyzeLicense(ref strLicense);
								if (blnDM)
								{
									//DMライセンスXML生成
									blnDM = UpdateLicenseXML(ref strLicense);
								}
							}
							else
							{
								blnDM = false;
							}
						}
						else
						{
							//全消し
							blnDM = true;
						}
					}
					catch (ArgumentOutOfRangeException)
					{
						ApplicationLog.Error("LAControlThread", "Receive Data Format Error");
						blnDM = false;
					}
					catch (Exception)
					{
						ApplicationLog.Error("LAControlThread", "Not Update LicenseXML");
						enResult = enResultCode.AllLicenseFailed;
						break;
					}
					//TMのライセンスXML生成
					try
					{
						// The TM entry goes through the same steps with the RT5A prefix.
						XmlNode elemTM = elem.LastChild;	//TMライセンス
						if (elemTM.InnerText != "")
						{
							XmlNode elemNameTM = elemTM.SelectSingleNode(cXML_LICENSE_NAME);
							if (elemNameTM == null)
							{
								ApplicationLog.Error("LAControlThread", "Not Update LicenseXML");
								enResult = enResultCode.CannotSetLicense;
								break;
							}
							strLicense = elemTM.SelectSingleNode(cXML_LICENSE_NAME).InnerText;
							if (strLicense.Substring(0, 4) == "RT5A")
							{
								blnTM = AnalyzeLicense(ref strLicense);
								if (blnTM)
								{
									//TMライセンスXML生成
									blnTM = UpdateLicenseXML(ref strLicense);
								}
							}
							else
							{
								blnTM = false;
							}
						}
						else
						{
							//全消し
							blnTM = true;
						}
					}
					catch (ArgumentOutOfRangeException)
					{
						ApplicationLog.Error("LAControlThread", "Receive Data Format Error");
						blnTM = false;
					}
					catch (Exception)
					{
						ApplicationLog.Error("LAControlThread", "Not Update LicenseXML");
						enResult = enResultCode.CannotSetLicense;
						break;
					}
					if((blnDM && blnTM) == false)
					{
						ApplicationLog.Error("LAControlThread", "License Key Error");
					}
					// Combines both outcomes: DM accepted and TM rejected gives TMLicenseFailed
					// (1211), DM rejected and TM accepted gives DMLicenseFailed (1210), and both
					// rejected gives AllLicenseFailed (1212).
					if((!blnDM) && (!blnTM))
					{
						enResult = enResultCode.AllLicenseFailed;
					}
					else if(!blnDM)
					{
						enResult = enResultCode.DMLicenseFailed;
					}
					else if(!blnTM)
					{
						enResult = enResultCode.TMLicenseFailed;
					}
					else
					{
						enResult = enResultCode.Success;
					}
                    break;

				//ライセンスサーバ情報取得
				case cDS_GET_LM_STATE:
					// The read-only requests need no work here; MakeResponseData fills their data,
					// and they keep Success unless reading fails there.
					enResult = enResultCode.Success;
					break;

				//ライセンス一覧取得
				case cDS_GET_ALL_LICENSE:
					break;

				//アカウント情報取得
				case cDS_GET_ALL_ACCOUNT:
					break;

				//アカウント登録削除
				case cDS_DEL_REG_ACCOUNT:
					// del_reg_account: name, pc and module identify the account, and a missing
					// field is a format error.
					stDat = new AccData();
					elem = clsXDoc.SelectSingleNode(cDS_ACCOUNT_TAG);
					try
					{
						stDat.strName = elem.SelectSingleNode(cXML_ACCOUNT_NAME).InnerText;
						stDat.strPc = elem.SelectSingleNode(cXML_ACCOUNT_PC).InnerText;
						stDat.strModule = elem.SelectSingleNode(cXML_ACCOUNT_MODULE).InnerText;
					}
					catch(NullReferenceException)
					{
						ApplicationLog.Error("LAControlThread", "Receive Data Format Error");
						enResult = enResultCode.CannotDelAccount;
						break;
					}
					// DeleteAccountXML also reports success when no account matches, and refuses
					// when the stored account is active (status 01).
					if (DeleteAccountXML(ref stDat))
					{
						enResult = enResultCode.Success;
					}
					else
					{
						enResult = enResultCode.CannotDelAccount;
					}
					break;

				//アカウント登録
				case cDS_SEND_REG_ACCOUNT:
					// send_reg_account: registers or updates an account, but only while seats
					// remain for its module.
					bool blnSearch = false;

					stDat = new AccData();
					elem = clsXDoc.SelectSingleNode(cDS_ACCOUNT_TAG);
					try
					{
						stDat.strName = elem.SelectSingleNode(cXML_ACCOUNT_NAME).InnerText;
						stDat.strPc = elem.SelectSingleNode(cXML_ACCOUNT_PC).InnerText;
						stDat.strIp = elem.SelectSingleNode(cXML_ACCOUNT_IP).InnerText;
						stDat.strPort = elem.SelectSingleNode(cXML_ACCOUNT_PORT).InnerText;
						stDat.strModule = elem.SelectSingleNode(cXML_ACCOUNT_MODULE).InnerText;
						stDat.strStatus = elem.SelectSingleNode(cXML_ACCOUNT_STATUS).InnerText;
					}
					catch(NullReferenceException)
					{
						ApplicationLog.Error("LAControlThread", "Receive Data Format Error");
						enResult = enResultCode.CannotSetAccount;
						break;
					}

					//ライセンス残数確認
					XmlDocument xmlDocLicense = new XmlDocument();
					// Reading with analysis checks every stored key through the DLL again, so one
					// rejected key makes the request fail with CannotSetAccount.
					if (ReadLicenseXML(out xmlDocLicense, true) < 0)
					{
						enResult = enResultCode.CannotSetAccount;
						break;
					}
					int intDMLicCnt;
					int intTMLicCnt;
					GetLicenseCount(xmlDocLicense, out intDMLicCnt, out intTMLicCnt);
					//アカウント情報取得
					XmlDocument xmlDocAccount = new XmlDocument();
					if (ReadAccountXML(out xmlDocAccount) < 0)
					{
						enResult = enResultCode.CannotSetAccount;
						break;
					}
					int intDMAccCnt;
					int intTMAccCnt;
					GetAccountCount(xmlDocAccount, out intDMAccCnt, out intTMAccCnt);

					// Seats left are licensed units minus active accounts of the same module; with
					// 10 DM licenses and 7 active DM accounts, 3 remain. A module name that
					// matches neither constant leaves 0.
					int intLicCntLeft = 0;
					if (stDat.strModule == cModuleName_D)
					{
						intLicCntLeft = intDMLicCnt - intDMAccCnt;
					}
					else if (stDat.strModule == cModuleName_T)
					{
						intLicCntLeft = intTMLicCnt - intTMAccCnt;
					}

					//AccountXMLを調査し、
					string strStatus;
					// For a found account, a change is allowed when the new status is not 01, when
					// the stored status is already 01, or when a seat is free, so only making an
					// inactive account active needs a seat. On LicenseOver, blnSearch is set true
					// so the check below does not replace that code with CannotSetAccount.
					intResult = SearchAccountXML(ref stDat, out strStatus);
					if (intResult == cSearchOK)
					{
						//ステータスが入+あり
						if  ((stDat.strStatus != "01") ||
								(stDat.strStatus == "01") && ((strStatus == "01") || (intLicCntLeft > 0)))
						{
							//Account情報の更新
							blnSearch = UpdateAccountXML(ref stDat);
						}
						else
						{
                            //LicenseOver
                            blnSearch = true;
                            enResult = enResultCode.LicenseOver;
						}
					}
					else if (intResult == cSearchNG)
					{
						// A new account needs a free seat, whatever its status.
						if (intLicCntLeft > 0)
						{
							//Account情報の新規登録
							blnSearch = AddAccountXML(ref stDat);
						}
						else
						{
                            //LicenseOver
                            blnSearch = true;
                            enResult = enResultCode.LicenseOver;
						}
					}
					else
					{
						blnSearch = false;
					}

					if (!blnSearch)
					{
						enResult = enResultCode.CannotSetAccount;
					}
					break;

				// Unknown request names are logged and get UnknownXML (1230).
				default:
					enResult = enResultCode.UnknownXML;
					ApplicationLog.Error("LAControlThread", "Receive Data Format Error");
					break;
			}
			return (int)enResult;
		}

		/// <summary>
		/// クライアントからのレスポンス応答を処理する
		/// </summary>
		/// <param name="clsXDoc"></param>
		private void JudgeResponse(ref XmlDocument clsXDoc)
		{
			// Handles replies sent by clients; only query_reg_account is acted on, and a message
			// without a response name throws to the caller.
			XmlNode elem = clsXDoc.SelectSingleNode(cDS_RESPONSE_TAG);
			string strCmdResponse = elem.InnerText;
			AccData stData;
			string strPath;
			switch(strCmdResponse)
			{
				case cDS_QUERY_REG_ACCOUNT:
					try
					{
						strPath = cDS_ACCOUNT_TAG + "/status";
						elem = clsXDoc.SelectSingleNode(strPath);
						// All six fields must be present; a missing one throws
						// NullReferenceException, which is logged as a format error before any
						// file is changed.
						stData = new AccData();
						strPath = cDS_ACCOUNT_TAG + "/name";
						stData.strName = clsXDoc.SelectSingleNode(strPath).InnerText;
						strPath = cDS_ACCOUNT_TAG + "/pc";
						stData.strPc = clsXDoc.SelectSingleNode(strPath).InnerText;
						strPath = cDS_ACCOUNT_TAG + "/module";
						stData.strModule = clsXDoc.SelectSingleNode(strPath).InnerText;
						strPath = cDS_ACCOUNT_TAG + "/status";
						stData.strStatus = clsXDoc.SelectSingleNode(strPath).InnerText;
						strPath = cDS_ACCOUNT_TAG + "/port";
						stData.strPort = clsXDoc.SelectSingleNode(strPath).InnerText;
						strPath = cDS_ACCOUNT_TAG + "/ip_address";
						stData.strIp = clsXDoc.SelectSingleNode(strPath).InnerText;
						//Account情報の更新
						UpdateAccountXML(ref stData);

						// The stored account takes the reported status, port and address first; if
						// the reported status is not 01 the account is then deleted, which
						// DeleteAccountXML allows because the stored status is no longer 01.
						if ((elem.InnerText) != "01")
						{
							//Account情報の削除
							DeleteAccountXML(ref stData);
						}
					}
					catch(NullReferenceException)
					{
						ApplicationLog.Error("LAControlThread", "Receive Data Format Error");
					}
					break;

				default:
					ApplicationLog.Error("LAControlThread", "Receive Data Format Error");
					break;
			}
		}

		/// <summary>
		/// ライセンスXMLからライセンス数（DM/TM）を取得する
		/// </summary>
		/// <param name="clsXDoc"></param>
		/// <param name="intDM"></param>
		/// <param name="intTM"></param>
		private void GetLicenseCount(XmlDocument clsXDoc, out int intDM, out int intTM)
		{
			// Adds up the hexadecimal counts of all stored keys by module prefix; keys with
			// another prefix add nothing, and a count field that is not hexadecimal resets both
			// totals to 0.
			intDM = 0;
			intTM = 0;
			//全ライセンス要素検索
			try
			{
				XmlNodeList elemList = clsXDoc.SelectNodes(cFILE_LICENSE_ELEM_TAG);
				foreach (XmlNode elemLic in elemList)
				{
					string num = elemLic.FirstChild.InnerText;
					string strModule = num.Substring(cLICENSE_MODULE_POS, cLICENSE_MODULE_LENG);
					string strCount = num.Substring(cLICENSE_COUNT_POS, cLICENSE_COUNT_LENG);
					if (strModule == "RD5A")
					{
						intDM += Convert.ToInt32(strCount, 16);
					}
					else if (strModule == "RT5A")
					{
						intTM += Convert.ToInt32(strCount, 16);
					}
				}
			}
			catch (FormatException)
			{
				intDM = 0;
				intTM = 0;
			}
		}
		
		/// <summary>
		/// アカウントXMLから有効なアカウント数（DM/TM）を取得する
		/// </summary>
		/// <param name="clsXDoc"></param>
		/// <param name="intDM"></param>
		/// <param name="intTM"></param>
		private void GetAccountCount(XmlDocument clsXDoc, out int intDM, out int intTM)
		{
			// Counts only accounts whose status is 01, per module; accounts with other statuses
			// take no seat.
			intDM = 0;
			intTM = 0;
			//全アカウント要素検索
			try
			{
				XmlNodeList elemList = clsXDoc.SelectNodes(cFILE_ACCOUNT_ELEM_TAG);
				foreach (XmlNode elemAcc in elemList)
				{
					string strStatus = elemAcc.SelectSingleNode(cXML_ACCOUNT_STATUS).InnerText;
					if (strStatus == "01")
					{
						string num = elemAcc.SelectSingleNode(cXML_ACCOUNT_MODULE).InnerText;
						if (num == cModuleName_D)
						{
							intDM += 1;
						}
						else if (num == cModuleName_T)
						{
							intTM += 1;
						}
					}
				}
			}
			catch (FormatException)
			{
				intDM = 0;
				intTM = 0;
			}
		}

		/// <summary>
		/// ライセンス鍵を認証する
		/// </summary>
		/// <param name="strLicKey"></param>
		/// <returns></returns>
		private bool AnalyzeLicense(ref string strLicKey)
		{
			bool blnResult;

			// A key equal to either fixed test key is rejected before the DLL is loaded.
			string[] cArrLIC = { "<DM_TEST_LICENSE_KEY>", "<TM_TEST_LICENSE_KEY>" };
			foreach (string strTLicense in cArrLIC)
			{
				if (strTLicense.CompareTo(strLicKey) == 0)
				{
					//テスト鍵ならば偽
					return false;
				}
			}

			// ライセンスマネージャからライセンスチェックDLL取得
			try
			{
				// The DLL is loaded for each check; a handle of 0 means it could not be loaded,
				// and the key is rejected.
				int intPdll = LoadLibrary(cDllFileName);	//DLL参照
				if (intPdll == 0)
				{
					ApplicationLog.Error("LAControlThread", "DLL Load Error");
					return false;
				}
				// The export at ordinal cGetFunctionNumber returns, through its ref argument, the
				// address of the check function.
				IntPtr intPtr = GetProcAddress(intPdll, cGetFunctionNumber);
				GetFunction = (dlgGetFunction)Marshal.GetDelegateForFunctionPointer(intPtr, typeof(dlgGetFunction));

				IntPtr intChkDat = IntPtr.Zero;
				GetFunction(ref intChkDat);
				// The check function receives the key as its ASCII bytes; the 1024-byte array
				// allocated first is replaced by the array GetBytes returns.
				CheckLicense = (dlgCheckLicense)Marshal.GetDelegateForFunctionPointer(intChkDat, typeof(dlgCheckLicense));

				//ライセンスキー生成
				byte[] tDatMen = new byte[1024];

				//チェック用データ格納
				tDatMen = System.Text.Encoding.ASCII.GetBytes(strLicKey);
				//ライセンスキー照合
				blnResult = CheckLicense(tDatMen);

				//DLL解放
				FreeLibrary(intPdll);
			}
			catch (COMException)
			{
				// Any failure in loading, lookup or the call counts as a rejected key.
				blnResult = false;
				ApplicationLog.Error("LAControlThread", "License Key Error");
			}
			catch (Exception)
			{
				blnResult = false;
				ApplicationLog.Error("LAControlThread", "License Key Error");
			}
			return blnResult;
		}

		/// <summary>
		/// ライセンスXMLファイルを読み出し、解析の必要なら解析する
		/// </summary>
		/// <param name="clsXDoc"></param>
		/// <returns></returns>
		private int ReadLicenseXML(out XmlDocument clsXDoc, bool blnAnalyze)
		{
			// Returns the number of lid entries, or -1 when the file cannot be loaded, has no
			// license_data root, has an entry without a license child, or, with blnAnalyze, holds
			// a key that AnalyzeLicense rejects. clsXDoc is created before loading, so callers get
			// a document object even when loading fails.
			clsXDoc = new XmlDocument();
			int intCount;
			try
			{
				clsXDoc.Load(strLicenseFilePath);
				XmlNode root = clsXDoc.SelectSingleNode(cFILE_LICENSE_TAG);
				if(root != null)
				{
					XmlNodeList elemList = clsXDoc.SelectNodes(cFILE_LICENSE_ELEM_TAG);
					intCount = elemList.Count;
					foreach(XmlNode elem in elemList)
					{
						XmlNode elemKey = elem.SelectSingleNode(cXML_LICENSE_NAME);
						if (elemKey == null)
						{
							intCount = -1;
							break;
						}
						string strLicense = elemKey.InnerText;
						if(blnAnalyze && !AnalyzeLicense(ref strLicense))
						{
							intCount = -1;
							break;
						}
					}
				}
				else
				{
					intCount = -1;
				}
			}
			catch (System.Xml.XPath.XPathException)
			{
				intCount = -1;
			}
			catch (FileNotFoundException)
			{
				intCount = -1;
			}
			catch (XmlException)
			{
				intCount = -1;
			}
			catch (Exception)
			{
				intCount = -1;
			}
			return intCount;
		}
		
		/// <summary>
		/// アカウントXMLファイルを読み出す
		/// </summary>
		/// <param name="clsXDoc"></param>
		/// <returns></returns>
		private int ReadAccountXML(out XmlDocument clsXDoc)
		{
			// Returns the number of acc entries, or -1 when the file cannot be loaded; the
			// children of the entries are not checked here.
			clsXDoc = new XmlDocument();
			int intCount;
			try
			{
				clsXDoc.Load(strAccountFilePath);
				XmlNodeList elemList = clsXDoc.SelectNodes(cFILE_ACCOUNT_ELEM_TAG);
				intCount = elemList.Count;
			}
			catch (System.Xml.XPath.XPathException)
			{
				intCount = -1;
			}
			catch (FileNotFoundException)
			{
				intCount = -1;
			}
			catch (XmlException)
			{
				intCount = -1;
			}
			catch (Exception)
			{
				intCount = -1;
			}
			return intCount;
		}

		/// <summary>
		/// 現在時刻を取得する
		/// </summary>
		/// <returns></returns>
		private string GetNowSystemDate()
		{
			// Local time as an eight-digit date, a T and a six-digit 24-hour time; used for the
			// regtime and datetime values.
			DateTime dtDate = DateTime.Now;
			string strReturn = dtDate.ToString("yyyyMMdd") + "T" + dtDate.ToString("HHmmss");
			return strReturn;
		}

		/// <summary>
		/// ライセンスXMLを参照・作成・更新する
		/// </summary>
		/// <param name="strData"></param>
		private bool UpdateLicenseXML(ref string strData)
		{
			//同一情報あり確認フラグ
			bool blnReturn = false;
			// Replaces the key of every stored entry with the same four-character module prefix,
			// and appends a new entry when none matches. Returns true only when the file was
			// changed and saved.
			bool blnSearch = false;
			try
			{
				//準備処理
				CheckLicenseFile();

				XmlNodeList elemList;
				XmlDocument clsXDoc;
				// Reads without analysis; the caller checks the new key with AnalyzeLicense before
				// calling this method.
				int intResult = ReadLicenseXML(out clsXDoc, false);
				if (intResult < 0)
				{
					ApplicationLog.Error("LAControlThread", "Not Read LicenseXML");
					return false;
				}

				string strModule = strData.Substring(cLICENSE_MODULE_POS, cLICENSE_MODULE_LENG);
				string strDate = GetNowSystemDate();

				elemList = clsXDoc.SelectNodes(cFILE_LICENSE_ELEM_TAG);
				foreach (XmlNode elemLic in elemList)
				{
					if (strModule == elemLic.FirstChild.InnerText.Substring(cLICENSE_MODULE_POS, cLICENSE_MODULE_LENG))
					{
						//検索成功
						if (strData != elemLic.FirstChild.InnerText)
						{
							//ライセンス更新
							elemLic.FirstChild.InnerText = strData;
							// Relies on regtime being the last child of lid, as this class writes
							// it.
							elemLic.LastChild.InnerText = strDate;
							blnSearch = true;
							blnReturn = true;
						}
						else
						{
							//同じ情報のために、ファイル更新の必要なし
							blnSearch = true;
						}
					}
				}
				if(!blnSearch)
				{
					//検索失敗
					//ライセンス登録
					XmlElement LidElem;
					// The new entry is built as lid holding license and then regtime, the order
					// the readers expect, and is appended to the document's last child, which is
					// the license_data root because the XML declaration comes first.
					LidElem = clsXDoc.CreateElement(cXML_LICENSE_LID);

					XmlElement LidLICNameElem;
					LidLICNameElem = clsXDoc.CreateElement(cXML_LICENSE_NAME);
					LidLICNameElem.InnerText = strData;
					LidElem.AppendChild(LidLICNameElem);

					XmlElement LidLICRegDateElem;
					LidLICRegDateElem = clsXDoc.CreateElement(cXML_LICENSE_REG);
					LidLICRegDateElem.InnerText = strDate;
					LidElem.AppendChild(LidLICRegDateElem);

					//ルートにLicenseInfoノードを追加
					clsXDoc.LastChild.AppendChild(LidElem);
					blnReturn = true;
				}
				if (blnReturn)
				{
					//保存
					clsXDoc.Save(strLicenseFilePath);
				}
			}
			catch (ArgumentOutOfRangeException)
			{
				blnReturn = false;
				ApplicationLog.Error("LAControlThread", "Not Update LicenseXML");
			}
			catch (Exception)
			{
				blnReturn = false;
				ApplicationLog.Error("LAControlThread", "Not Update LicenseXML");
			}
			return blnReturn;
		}

		/// <summary>
		/// アカウントXML情報を削除する
		/// </summary>
		/// <param name="stData"></param>
		private bool	DeleteAccountXML(ref AccData stData)
		{
			// Starts true, so no matching account, or an empty file, also returns true; only the
			// first match is acted on.
			bool blnReturn = true;
			try
			{
				XmlNodeList elemList;
				XmlDocument clsXDoc;
				int intResult = ReadAccountXML(out clsXDoc);
				if (intResult < 0)
				{
					ApplicationLog.Error("LAControlThread", "Not Read AccountXML");
					return false;
				}

				elemList = clsXDoc.SelectNodes(cFILE_ACCOUNT_ELEM_TAG);
				foreach (XmlNode elemAcc in elemList)
				{
					string strName = elemAcc.SelectSingleNode(cXML_ACCOUNT_NAME).InnerText;
					string strPc = elemAcc.SelectSingleNode(cXML_ACCOUNT_PC).InnerText;
					string strModule = elemAcc.SelectSingleNode(cXML_ACCOUNT_MODULE).InnerText;
					string strStatus = elemAcc.SelectSingleNode(cXML_ACCOUNT_STATUS).InnerText;

					if (strName == stData.strName &&
						strPc == stData.strPc &&
						strModule == stData.strModule)
					{
						// An active account (status 01) is not removed; the caller gets false.
						if(strStatus == "01")
						{
							blnReturn = false;
							break;
						}

						//削除する
						elemAcc.ParentNode.RemoveChild(elemAcc);
						clsXDoc.Save(strAccountFilePath);
						break;
					}
				}
			}
			catch (NullReferenceException)
			{
				blnReturn = false;
				ApplicationLog.Error("LAControlThread", "Not Delete AccountXML");
			}
			catch (Exception)
			{
				blnReturn = false;
				ApplicationLog.Error("LAControlThread", "Not Delete AccountXML");
			}
			return blnReturn;
		}

		/// <summary>
		/// アカウントXML情報の存在を確認する
		/// </summary>
		/// <param name="stData"></param>
		/// <param name="strStatus"></param>
		/// <returns></returns>
		private int SearchAccountXML(ref AccData stData, out string strStatus)
		{
			XmlNodeList elemList;
			// Returns at the first account whose name, pc and module all match and passes its
			// stored status out; port, address and status play no part in matching.
			int intReturn = cSearchNG;
			strStatus = "";
			try
			{
				XmlDocument clsXDoc;
				int intResult = ReadAccountXML(out clsXDoc);
				if (intResult < 0)
				{
					ApplicationLog.Error("LAControlThread", "Not Read AccountXML");
					return cSearchError;
				}
				//すべての一致要素を検索する
				elemList = clsXDoc.SelectNodes(cFILE_ACCOUNT_ELEM_TAG);
				foreach (XmlNode elemAcc in elemList)
				{
					string strName = elemAcc.SelectSingleNode(cXML_ACCOUNT_NAME).InnerText;
					string strPc = elemAcc.SelectSingleNode(cXML_ACCOUNT_PC).InnerText;
					string strModule = elemAcc.SelectSingleNode(cXML_ACCOUNT_MODULE).InnerText;
					string strStat = elemAcc.SelectSingleNode(cXML_ACCOUNT_STATUS).InnerText;
					if (strName == stData.strName &&
						strPc == stData.strPc &&
						strModule == stData.strModule)
					{
						intReturn = cSearchOK;
						strStatus = strStat;
						break;
					}
				}
			}
			catch(NullReferenceException)
			{
				intReturn = cSearchError;
			}
			catch(Exception)
			{
				intReturn = cSearchError;
			}
			return intReturn;
		}

		/// <summary>
		/// アカウントXML情報を登録する
		/// </summary>
		/// <param name="stData"></param>
		/// <returns></returns>
		private bool AddAccountXML(ref AccData stData)
		{
			// Appends an acc element with every field and the current time to the root, which is
			// the document's last child, and saves; it does not look for an existing match, and
			// JudgeRequest calls it only after SearchAccountXML found none.
			bool blnReturn = true;
			try
			{
				XmlDocument clsXDoc;
				int intResult = ReadAccountXML(out clsXDoc);
				if (intResult < 0)
				{
					ApplicationLog.Error("LAControlThread", "Not Read AccountXML");
					return false;
				}
				XmlElement elemAcc = clsXDoc.CreateElement(cXML_ACCOUNT_ACC);

				XmlElement elemName = clsXDoc.CreateElement(cXML_ACCOUNT_NAME);
				elemName.InnerText = stData.strName;
				elemAcc.AppendChild(elemName);

				XmlElement elemPC = clsXDoc.CreateElement(cXML_ACCOUNT_PC);
				elemPC.InnerText = stData.strPc;
				elemAcc.AppendChild(elemPC);

				XmlElement elemIp = clsXDoc.CreateElement(cXML_ACCOUNT_IP);
				elemIp.InnerText = stData.strIp;
				elemAcc.AppendChild(elemIp);

				XmlElement elemPort = clsXDoc.CreateElement(cXML_ACCOUNT_PORT);
				elemPort.InnerText = stData.strPort;
				elemAcc.AppendChild(elemPort);

				XmlElement elemModule = clsXDoc.CreateElement(cXML_ACCOUNT_MODULE);
				elemModule.InnerText = stData.strModule;
				elemAcc.AppendChild(elemModule);

				XmlElement elemStatus = clsXDoc.CreateElement(cXML_ACCOUNT_STATUS);
				elemStatus.InnerText = stData.strStatus;
				elemAcc.AppendChild(elemStatus);

				string strDate = GetNowSystemDate();
				XmlElement elemDatetime = clsXDoc.CreateElement(cXML_ACCOUNT_DATE);
				elemDatetime.InnerText = strDate;
				elemAcc.AppendChild(elemDatetime);

				//ルートにノードを追加
				clsXDoc.LastChild.AppendChild(elemAcc);
				clsXDoc.Save(strAccountFilePath);
			}
			catch (Exception)
			{
				blnReturn = false;
				ApplicationLog.Error("LAControlThread", "Not Add AcountXML");
			}
			return blnReturn;
		}

		/// <summary>
		/// アカウントXML情報を更新する
		/// </summary>
		/// <param name="stData"></param>
		/// <returns></returns>
		private bool UpdateAccountXML(ref AccData stData)
		{
			// Updates the status, port and address of the first matching account, and writes a new
			// datetime and saves only when one of them differed. Name, pc and module form the
			// match key and are never changed; no match still returns true.
			bool blnReturn = true;
			try
			{
				XmlDocument clsXDoc;
				XmlNodeList elemList;
				int intResult = ReadAccountXML(out clsXDoc);
				if (intResult < 0)
				{
					ApplicationLog.Error("LAControlThread", "Not Read AccountXML");
					return false;
				}

				elemList = clsXDoc.SelectNodes(cFILE_ACCOUNT_ELEM_TAG);
				foreach (XmlNode elemAcc in elemList)
				{
					string strName = elemAcc.SelectSingleNode(cXML_ACCOUNT_NAME).InnerText;
					string strPc = elemAcc.SelectSingleNode(cXML_ACCOUNT_PC).InnerText;
					string strModule = elemAcc.SelectSingleNode(cXML_ACCOUNT_MODULE).InnerText;
					string strStatus = elemAcc.SelectSingleNode(cXML_ACCOUNT_STATUS).InnerText;
					string strPort = elemAcc.SelectSingleNode(cXML_ACCOUNT_PORT).InnerText;
					string strIp = elemAcc.SelectSingleNode(cXML_ACCOUNT_IP).InnerText;
					if (strName == stData.strName &&
						strPc == stData.strPc &&
						strModule == stData.strModule)
					{
						bool blnChange = false;
						//ステータスの評価
						if (strStatus != stData.strStatus)
						{
							elemAcc.SelectSingleNode(cXML_ACCOUNT_STATUS).InnerText = stData.strStatus;
							blnChange = true;
						}
						//待ち受けポートの評価
						if (strPort != stData.strPort)
						{
							elemAcc.SelectSingleNode(cXML_ACCOUNT_PORT).InnerText = stData.strPort;
							blnChange = true;
						}
						//IPアドレスの評価
						if (strIp != stData.strIp)
						{
							elemAcc.SelectSingleNode(cXML_ACCOUNT_IP).InnerText = stData.strIp;
							blnChange = true;
						}
						//評価値あり確認
						if (blnChange == false)
						{
							break;
						}
						string strDate = GetNowSystemDate();
						elemAcc.SelectSingleNode(cXML_ACCOUNT_DATE).InnerText = strDate;
						clsXDoc.Save(strAccountFilePath);
						break;
					}
				}
			}
			catch (NullReferenceException)
			{
				blnReturn = false;
				ApplicationLog.Error("LAControlThread", "Not Update AccountXML");
			}
			catch (Exception)
			{
				blnReturn = false;
				ApplicationLog.Error("LAControlThread", "Not Update AccountXML");
			}
			return blnReturn;
		}

		/// <summary>
		/// 送信データのレスポンスを応答を作る
		/// </summary>
		/// <param name="clsXDoc"></param>
		/// <param name="intResult"></param>
		/// <returns></returns>
		private string MakeResponseData(ref XmlDocument clsXDoc, int intResult)
		{
			// Builds the reply text: the response name repeats the request name, and the result is
			// intResult unless a read here fails and replaces it with a Get error code.
			XmlDocument xmlDoc;
			XmlNode elem;
			XmlNodeList elemList;
			int intReturn;
			string strLicense = "";
			string strDate = "";
			string strModule = "";
			StringBuilder strBuHttp = new StringBuilder();
			StringBuilder strBuData = new StringBuilder();

			elem = clsXDoc.SelectSingleNode(cDS_REQUEST_TAG);
			string strCmdReq = elem.InnerText;

			switch(strCmdReq)
			{
				//ライセンス一覧取得
				case cDS_GET_ALL_LICENSE:
				try
				{
					//準備処理
					CheckLicenseFile();

					// Stored keys are checked through the DLL again for every listing; one
					// rejected key turns the whole reply into CannotGetLicense with empty data.
					intReturn = ReadLicenseXML(out xmlDoc, true);
					if (intReturn < 0)
					{
						ApplicationLog.Error("LAControlThread", "Not Read LicenseXML");
						intResult = (int)enResultCode.CannotGetLicense;
					}
					else
					{
						elemList = xmlDoc.SelectNodes(cFILE_LICENSE_ELEM_TAG);
						foreach (XmlNode elemLic in elemList)
						{
							strLicense = elemLic.FirstChild.InnerText;
							strDate = elemLic.LastChild.InnerText;
							strBuData.Append("<" + cXML_LICENSE_LID + ">");
							strBuData.Append("<" + cXML_LICENSE_NAME + ">" + SecurityElement.Escape(strLicense) + "</" + cXML_LICENSE_NAME + ">");
							strBuData.Append("<" + cXML_LICENSE_REG + ">" + SecurityElement.Escape(strDate) + "</" + cXML_LICENSE_REG + ">");
							strBuData.Append("</" + cXML_LICENSE_LID + ">");
						}
					}
				}
				catch (NullReferenceException)
				{
					ApplicationLog.Error("LAControlThread", "Not Read LicenseXML");
					intResult = (int)enResultCode.CannotGetLicense;
				}
				break;

				//アカウント情報取得
				case cDS_GET_ALL_ACCOUNT:
				try
				{
					intReturn = ReadAccountXML(out xmlDoc);
					if (intReturn < 0)
					{
						intResult = (int)enResultCode.CannotGetAccount;
						ApplicationLog.Error("LAControlThread", "Not Read AccountXML");
					}
					else
					{
						elemList = xmlDoc.SelectNodes(cFILE_ACCOUNT_ELEM_TAG);
						foreach (XmlNode elemAcc in elemList)
						{
							string strName = elemAcc.SelectSingleNode(cXML_ACCOUNT_NAME).InnerText;
							string strPc = elemAcc.SelectSingleNode(cXML_ACCOUNT_PC).InnerText;
							string strIp = elemAcc.SelectSingleNode(cXML_ACCOUNT_IP).InnerText;
							string strPort = elemAcc.SelectSingleNode(cXML_ACCOUNT_PORT).InnerText;
							string strModul = elemAcc.SelectSingleNode(cXML_ACCOUNT_MODULE).InnerText;
							string strStat = elemAcc.SelectSingleNode(cXML_ACCOUNT_STATUS).InnerText;
							string strDate1 = elemAcc.SelectSingleNode(cXML_ACCOUNT_DATE).InnerText;
							strBuData.Append("<" + cXML_ACCOUNT_ACC + ">");
							strBuData.Append("<" + cXML_ACCOUNT_NAME + ">" + SecurityElement.Escape(strName) + "</" + cXML_ACCOUNT_NAME + ">");
							strBuData.Append("<" + cXML_ACCOUNT_PC + ">" + SecurityElement.Escape(strPc) + "</" + cXML_ACCOUNT_PC + ">");
							strBuData.Append("<" + cXML_ACCOUNT_IP + ">" + SecurityElement.Escape(strIp) + "</" + cXML_ACCOUNT_IP + ">");
							strBuData.Append("<" + cXML_ACCOUNT_PORT + ">" + SecurityElement.Escape(strPort) + "</" + cXML_ACCOUNT_PORT + ">");
							strBuData.Append("<" + cXML_ACCOUNT_MODULE + ">" + SecurityElement.Escape(strModul) + "</" + cXML_ACCOUNT_MODULE + ">");
							strBuData.Append("<" + cXML_ACCOUNT_STATUS + ">" + SecurityElement.Escape(strStat) + "</" + cXML_ACCOUNT_STATUS + ">");
							strBuData.Append("<" + cXML_ACCOUNT_DATE + ">" + SecurityElement.Escape(strDate1) + "</" + cXML_ACCOUNT_DATE + ">");
							strBuData.Append("</" + cXML_ACCOUNT_ACC + ">");
						}
					}
				}
				catch (NullReferenceException)
				{
					intResult = (int)enResultCode.CannotGetAccount;
					ApplicationLog.Error("LAControlThread", "Not Read AccountXML");
				}
				break;

				//ライセンス一覧設定
				case cDS_SET_ALL_LICENSE:
					// On success the request's own data is echoed back. On failure the stored keys
					// are listed instead, without the module that failed: TMLicenseFailed keeps
					// only RD5A entries, DMLicenseFailed only RT5A entries, and other codes keep
					// both.
					if (intResult == (int)enResultCode.Success)
					{
						elem = clsXDoc.SelectSingleNode(cDS_DATA_TAG);
						strBuData.Append(elem.InnerXml);
					}
					else
					{
						//設定済みのライセンス情報を含めて要求元へ応答する
						ReadLicenseXML(out xmlDoc, true);
						elemList = xmlDoc.SelectNodes(cFILE_LICENSE_ELEM_TAG);
						foreach (XmlNode elemLic in elemList)
						{
							strLicense = elemLic.FirstChild.InnerText;
							strDate = elemLic.LastChild.InnerText;
							strModule = strLicense.Substring(cLICENSE_MODULE_POS, cLICENSE_MODULE_LENG);
							if ((intResult != (int)enResultCode.TMLicenseFailed && strModule == "RD5A") ||
								(intResult != (int)enResultCode.DMLicenseFailed && strModule == "RT5A"))
							{
								strBuData.Append("<" + cXML_LICENSE_LID + ">");
								strBuData.Append("<" + cXML_LICENSE_NAME + ">" + SecurityElement.Escape(strLicense) + "</" + cXML_LICENSE_NAME + ">");
								strBuData.Append("<" + cXML_LICENSE_REG + ">" + SecurityElement.Escape(strDate) + "</" + cXML_LICENSE_REG + ">");
								strBuData.Append("</" + cXML_LICENSE_LID + ">");
							}
						}
					}
					break;
					
				//応答の場合
				case cDS_SEND_REG_ACCOUNT:
				// These replies echo the request's data element unchanged; request names with no
				// case here get an empty data element.
				case cDS_DEL_REG_ACCOUNT:
				case cDS_GET_LM_STATE:
					//要求データをそのまま要求元へ応答する
					elem = clsXDoc.SelectSingleNode(cDS_DATA_TAG);
					strBuData.Append(elem.InnerXml);
					break;
			}

			// Values taken from the files are escaped with SecurityElement.Escape before they go
			// into the reply.
			strBuHttp.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
			strBuHttp.Append("<dss_service revision=\"0001\">");
			strBuHttp.Append("<response name=\"" + SecurityElement.Escape(strCmdReq) + "\"/>");
			//ここにデータ記述
			strBuHttp.Append("<data>");
			strBuHttp.Append(strBuData.ToString());
			strBuHttp.Append("</data>");
			// The result is padded to four digits, for example 1203 or 0000.
			strBuHttp.Append("<result>" + intResult.ToString(cIntDigit4) + "</result>");
			strBuHttp.Append("</dss_service>");
			return strBuHttp.ToString();
		}

		/// <summary>
		/// パス情報を取得する
		/// </summary>
		/// <param name="strSelect"></param>
		/// <returns></returns>
		private string GetPathInfo(string strSelect)
		{
			//レジストリキー名生成
			string strRegistKeyName = @"SOFTWARE\MINOZA\DSSPlayerPro\License Manager";
			// Reads the Path value under the License or Account subkey of the local machine key;
			// any selector other than LICENSE means the account file. The fixed default path is
			// kept when the key or value is missing or access is denied.
			string strRegistValueName = @"Path";
			string strPath = "";
			if (strSelect == "LICENSE")
			{
				strRegistKeyName += @"\License";
				strPath = @"C:\Program Files\Common Files\MINOZA\DSSProSystem\License Manager\WGLicense.xml";
			}
			else
			{
				strRegistKeyName += @"\Account";
				strPath = @"C:\Program Files\Common Files\MINOZA\DSSProSystem\License Manager\WGAccount.xml";
			}
			//レジストリキーを読み取る
			try
			{
				RegistryKey regkey = Registry.LocalMachine.OpenSubKey(strRegistKeyName, false);
				if (regkey != null)
				{
					if (regkey.GetValue(strRegistValueName) != null)
					{
						strPath = (string)regkey.GetValue(strRegistValueName);
					}
					regkey.Close();
				}
			}
			catch (System.Security.SecurityException)
			{
				ApplicationLog.Error("LAControlThread", "Registry Read Error");
			}
			return strPath;
		}

		/// <summary>
		/// ライセンスXMLファイルチェック
		/// </summary>
		private void CheckLicenseFile()
		{
			//ディレクトリ存在確認
			if (!Directory.Exists(Path.GetDirectoryName(strLicenseFilePath)))
			{
				//ディレクトリ作成
				Directory.CreateDirectory(Path.GetDirectoryName(strLicenseFilePath));
			}
			//ライセンスXMLファイル存在確認
			if (!File.Exists(strLicenseFilePath))
			{
				//ライセンスXMLファイル作成
				FileStream fs = File.Create(strLicenseFilePath);
				fs.Close();
				//ライセンスXMLファイル書き込み
				StreamWriter sw = new StreamWriter(strLicenseFilePath, false);
				// Writes an empty document whose root name is cFILE_LICENSE_TAG with its slash
				// removed.
				sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
				sw.WriteLine("<" + cFILE_LICENSE_TAG.Replace("/", "") + ">");
				sw.WriteLine("</" + cFILE_LICENSE_TAG.Replace("/", "") + ">");
				sw.Close();

				// Seeds the new file from registry values; CreateLicenseXML calls CheckLicenseFile
				// again, which now finds the file and does nothing more. An existing file is never
				// reseeded.
				GetLicenseInfo("DictationLicense");
				GetLicenseInfo("TranscriptionLicense");
			}
		}

		/// <summary>
		/// アカウントXMLのファイルをチェックする
		/// </summary>
		private void CheckAccountFile()
		{
			//ディレクトリ存在確認
			if (!Directory.Exists(Path.GetDirectoryName(strAccountFilePath)))
			{
				//ディレクトリ作成
				Directory.CreateDirectory(Path.GetDirectoryName(strAccountFilePath));
			}
			//アカウントXMLファイル存在確認
			if (!File.Exists(strAccountFilePath))
			{
				//アカウントXMLファイル作成
				FileStream fs = File.Create(strAccountFilePath);
				fs.Close();
				//アカウントXMLファイル書き込み
				StreamWriter sw = new StreamWriter(strAccountFilePath, false);
				// An empty account_data document makes ReadAccountXML return 0 rather than -1
				// later.
				sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
				sw.WriteLine("<account_data>");
				sw.WriteLine("</account_data>");
				sw.Close();
			}
		}

		/// <summary>
		/// ライセンスXMLを作成する
		/// </summary>
		/// <param name="strData"></param>
		private void CreateLicenseXML(string strData)
		{
			try
			{
				//準備処理
				CheckLicenseFile();

				XmlDocument clsXDoc;
				int intResult;
				// Reads with analysis, so a stored key that the DLL rejects stops the new key from
				// being added; no check for a duplicate key is made.
				intResult = ReadLicenseXML(out clsXDoc, true);
				if (intResult < 0)
				{
					ApplicationLog.Error("LAControlThread", "Not Read LicenseXML");
					return;
				}
				string strDate = GetNowSystemDate();

				XmlElement LidElem;
				LidElem = clsXDoc.CreateElement(cXML_LICENSE_LID);

				XmlElement LidLICNameElem;
				LidLICNameElem = clsXDoc.CreateElement(cXML_LICENSE_NAME);
				LidLICNameElem.InnerText = strData;
				LidElem.AppendChild(LidLICNameElem);

				XmlElement LidLICRegDateElem;
				LidLICRegDateElem = clsXDoc.CreateElement(cXML_LICENSE_REG);
				LidLICRegDateElem.InnerText = strDate;
				LidElem.AppendChild(LidLICRegDateElem);

				//ルートにLicenseInfoノードを追加
				clsXDoc.LastChild.AppendChild(LidElem);

				//保存
				clsXDoc.Save(strLicenseFilePath);
			}
			catch (ArgumentOutOfRangeException)
			{
				ApplicationLog.Error("LAControlThread", "Not Update LicenseXML");
			}
			catch (Exception)
			{
				ApplicationLog.Error("LAControlThread", "Not Update LicenseXML");
			}
			return;
		}

		/// <summary>
		/// レジストリから情報を取得する
		/// </summary>
		/// <param name="strKey"></param>
		private void GetLicenseInfo(string strKey)
		{
			//ライセンスを格納する変数
			string strLicense = String.Empty;
			//レジストリキー名生成
			string strRegistKeyName = @"SOFTWARE\MINOZA\DSSPlayerPro\License Manager\License";
			try
			{
				// Reads the value named strKey under the License subkey; a missing or empty value
				// adds nothing to the file.
				RegistryKey regkey = Registry.LocalMachine.OpenSubKey(strRegistKeyName, false);
				if (regkey != null)
				{
					if (regkey.GetValue(strKey) != null)
					{
						//ライセンスを格納する変数にプロパテイ値格納
						strLicense = (string)regkey.GetValue(strKey);
					}
					regkey.Close();
				}
			}
			catch (System.Security.SecurityException)
			{
				//プロパテイ値にアクセスパーミッションなし
				ApplicationLog.Error("LAControlThread", "Registry Read Error");
			}
			if (strLicense != String.Empty)
			{
				CreateLicenseXML(strLicense);
			}
		}
		#endregion
	}
}
