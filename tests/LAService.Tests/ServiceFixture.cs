/*
 * Starts the service in-process once for the whole test class and gives tests helpers for talking
 * to it. The constructor points Mono's registry and event log at a new temporary directory before
 * any registry access. It then writes the port, license and account settings the service reads,
 * starts a fake module listener and seeds the account file. Next it calls OnStart and polls the
 * event log and account file until startup, including one module query per seeded account, has
 * finished. Tests reach the service over a raw TCP socket through Post and Request, and they
 * replace its files through WriteLicenses and WriteAccounts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace LAService.Tests
{
	/// <summary>
	/// mono-serviceと同じくOnStart/OnStopを呼び出すサービス
	/// </summary>
	public class TestService : LAServiceMain
	{
		/// <summary>
		/// Exposes the protected OnStart and OnStop so the fixture and the Stop test can drive the
		/// service directly.
		/// </summary>
		public void CallOnStart() { OnStart(new string[0]); }
		public void CallOnStop() { OnStop(); }
	}

	/// <summary>
	/// 停止のテストを最後に実行する
	/// </summary>
	public class StopLast : ITestCaseOrderer
	{
		public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
		{
			// The key is a bool, and false sorts before true, so only Stop moves to the end;
			// OrderBy is stable, so the other tests keep their order.
			return testCases.OrderBy(clsCase => clsCase.TestMethod.Method.Name == "Stop");
		}
	}

	/// <summary>
	/// テスト全体で一度だけサービスを開始する
	/// </summary>
	public class ServiceFixture : IDisposable
	{
		/// <summary>
		/// Written to the registry's DictationLicense value; the Start test expects it in the
		/// license file.
		/// </summary>
		public const string cDictationKey = "RD5A0002REGISTRY";
		public readonly string strLicensePath;
		public readonly string strAccountPath;
		public readonly TestService clsService = new TestService();
		public readonly string strLicenseAtStart;
		public readonly string strAccountAtStart;
		private readonly string strDir;
		private readonly int intPort;
		/// <summary>
		/// Plays the module that the service queries at startup about each stored account.
		/// </summary>
		private readonly HttpListener clsModule = new HttpListener();

		public ServiceFixture()
		{
			// A new GUID folder for each run keeps registry files, event logs and data files from
			// earlier runs out of the way.
			strDir = Path.Combine(Path.GetTempPath(), "LAServiceTests" + Guid.NewGuid().ToString("N"));
			//最初のレジストリアクセスより前にレジストリとイベントログの置き場所を指定する
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(strDir, "registry"));
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(strDir, "eventlog"));
			// The license subfolder is not created here, so the service has to create it.
			strLicensePath = Path.Combine(strDir, "license", "WGLicense.xml");
			strAccountPath = Path.Combine(strDir, "WGAccount.xml");
			intPort = FreePort();
			// With MONO_REGISTRY_PATH set, this key is stored as files under strDir rather than in
			// a shared registry.
			RegistryKey clsReg = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\MINOZA\DSSPlayerPro\License Manager");
			clsReg.SetValue("ServerPort", intPort);
			RegistryKey clsLicenseReg = clsReg.CreateSubKey("License");
			clsLicenseReg.SetValue("Path", strLicensePath);
			clsLicenseReg.SetValue("DictationLicense", cDictationKey);
			clsReg.CreateSubKey("Account").SetValue("Path", strAccountPath);
			clsReg.Close();

			//モジュール役：01と答えるアカウント（応答が1024バイトを超えるものを含む）と、00と答えるアカウントを登録しておく
			int intModulePort = FreePort();
			clsModule.Prefixes.Add("http://127.0.0.1:" + intModulePort + "/");
			clsModule.Start();
			new Thread(ModuleThread) { IsBackground = true }.Start();
			// Each seeded status is the opposite of what ModuleThread answers, so the wait below
			// can tell when every answer has been written; the third name, padded with 1024 'k's,
			// pushes the module's reply past 1024 bytes.
			WriteAccounts(Account("kept", "Dictation Module", "00", intModulePort) +
				Account("gone", "Transcription Module", "01", intModulePort) +
				Account("kept" + new string('k', 1024), "Dictation Module", "00", intModulePort));

			// WaitFor gives up silently after about 10 seconds, so a slow start shows up as failed
			// asserts in tests.
			clsService.CallOnStart();
			WaitFor(() => Log().Contains("LAService Start"));
			// Snapshot taken before any test can rewrite the license file.
			strLicenseAtStart = File.ReadAllText(strLicensePath);
			//同じモジュールへの三つの問い合わせの応答が書き込まれ終わるまで待つ
			string strAccounts = "";
			// The closing tag guards against reading a half-written file; an IOException during
			// the write is swallowed by WaitFor.
			WaitFor(() => (strAccounts = File.ReadAllText(strAccountPath)).Contains("</account_data>") &&
				!strAccounts.Contains("<status>00</status>") && !strAccounts.Contains("gone"));
			strAccountAtStart = strAccounts;
		}

		public void Dispose()
		{
			// Closing the listener makes the blocked GetContext throw, which ends ModuleThread
			// through its catch.
			clsModule.Close();
		}

		/// <summary>
		/// 受け取った問い合わせのアカウントに状態を入れて応答する
		/// </summary>
		private void ModuleThread()
		{
			try
			{
				for (; ; )
				{
					HttpListenerContext clsCtx = clsModule.GetContext();
					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.Load(clsCtx.Request.InputStream);
					XmlNode elemAcc = xmlDoc.SelectSingleNode("/dss_service/data/acc");
					// Names starting with "kept" get status 01, others 00; the same acc element is
					// then returned inside data.
					elemAcc.SelectSingleNode("status").InnerText = elemAcc.SelectSingleNode("name").InnerText.StartsWith("kept") ? "01" : "00";
					byte[] byteAnswer = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" ?><dss_service revision=\"0001\">" +
						"<response name=\"query_reg_account\"/><data>" + elemAcc.OuterXml + "</data></dss_service>");
					// Content length is set before the body is written.
					clsCtx.Response.ContentLength64 = byteAnswer.Length;
					clsCtx.Response.OutputStream.Write(byteAnswer, 0, byteAnswer.Length);
					clsCtx.Response.Close();
				}
			}
			catch (Exception)
			{
				//リスナー停止で終了
			}
		}

		private static int FreePort()
		{
			// Port 0 lets the OS pick a free loopback port, which is released right away so the
			// service or listener can bind it.
			TcpListener clsLs = new TcpListener(IPAddress.Loopback, 0);
			clsLs.Start();
			int intFree = ((IPEndPoint)clsLs.LocalEndpoint).Port;
			clsLs.Stop();
			return intFree;
		}

		private static void WaitFor(Func<bool> fncDone)
		{
			// At most 100 tries, 100 ms apart.
			for (int intTry = 0; intTry < 100; intTry++)
			{
				try
				{
					if (fncDone())
					{
						return;
					}
				}
				catch (IOException)
				{
					//書き込み中
				}
				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// Monoのローカルイベントログの全エントリ
		/// </summary>
		public string Log()
		{
			// Concatenates every .log file below the event log folder; returns an empty string
			// until the folder exists.
			string strLogDir = Path.Combine(strDir, "eventlog");
			if (!Directory.Exists(strLogDir))
			{
				return "";
			}
			return string.Concat(Directory.GetFiles(strLogDir, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
		}

		public static string Account(string strName, string strModule, string strStatus, int intAccPort)
		{
			// Every field except name, port, module and status is fixed, so strings built here
			// compare exactly with what the service writes back unchanged.
			return "<acc><name>" + strName + "</name><pc>pc1</pc><ip_address>127.0.0.1</ip_address><port>" + intAccPort +
				"</port><module>" + strModule + "</module><status>" + strStatus + "</status><datetime>20260101T000000</datetime></acc>";
		}

		public static string Lid(string strLicense)
		{
			return "<lid><license>" + strLicense + "</license><regtime>20260101T000000</regtime></lid>";
		}

		public void WriteAccounts(string strAccounts)
		{
			// Replaces the whole file; the service rereads it on the next request.
			File.WriteAllText(strAccountPath, "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><account_data>" + strAccounts + "</account_data>");
		}

		public void WriteLicenses(string strLids)
		{
			File.WriteAllText(strLicensePath, "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><license_data>" + strLids + "</license_data>");
		}

		/// <summary>
		/// HTTPで送信し、応答全体を返す（応答がなければ空文字）
		/// strPauseがあれば、その最初の1バイトまで送ってから間を置いて残りを送る
		/// </summary>
		public string Post(string strBody, string strLength = null, int intTimeout = 10000, string strPause = null)
		{
			// Timeouts, refused connections and resets all come back as an empty string.
			try
			{
				using (TcpClient clsTC = new TcpClient("127.0.0.1", intPort))
				{
					clsTC.ReceiveTimeout = intTimeout;
					// Content-Length is the UTF-8 byte count of the body unless strLength
					// overrides it.
					string strHttp = "POST / HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " +
						(strLength ?? Encoding.UTF8.GetByteCount(strBody).ToString()) + "\r\n\r\n" + strBody;
					byte[] byteHttp = Encoding.UTF8.GetBytes(strHttp);
					// For strPause "Host", the prefix "POST / HTTP/1.1\r\n" is 17 bytes, so
					// intSplit is 18 and the first write ends with the 'H'; IndexOf finds the
					// first occurrence anywhere in the request.
					int intSplit = strPause == null ? 0 : Encoding.UTF8.GetByteCount(strHttp.Substring(0, strHttp.IndexOf(strPause))) + 1;
					NetworkStream clsNS = clsTC.GetStream();
					if (intSplit > 0)
					{
						clsNS.Write(byteHttp, 0, intSplit);
						Thread.Sleep(300);
					}
					clsNS.Write(byteHttp, intSplit, byteHttp.Length - intSplit);
					// Reads until the server closes the connection; if the ReceiveTimeout expires
					// first, the resulting IOException yields an empty string.
					return new StreamReader(clsNS, Encoding.UTF8).ReadToEnd();
				}
			}
			catch (IOException)
			{
				return "";
			}
			catch (SocketException)
			{
				return "";
			}
		}

		public string Request(string strName, string strData, int intTimeout = 10000, string strPause = null)
		{
			// Wraps the request in the dss_service envelope with the XML declaration, without
			// which the server answers 400.
			return Post("<?xml version=\"1.0\" encoding=\"UTF-8\" ?><dss_service revision=\"0001\"><request name=\"" + strName +
				"\"/><data>" + strData + "</data></dss_service>", null, intTimeout, strPause);
		}
	}
}
