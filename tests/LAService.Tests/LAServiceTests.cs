/*
 * Checks each request the service handles by sending raw HTTP to the one service instance that
 * ServiceFixture starts and every test here shares. Most tests first rewrite the license or
 * account file through the fixture. They then post a dss_service request and check the result
 * code, the echoed data and, where it matters, whether the file on disk changed. Start and
 * AccountQueryAtStart read snapshots that the fixture captured during startup, so they do not
 * depend on what other tests wrote. Stop ends the service's thread, so StopLast runs it after
 * every other test.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace LAService.Tests
{
	/// <summary>
	/// ../shared/JOBS.md の各ジョブを、開始したサービスへHTTPで要求して確認する
	/// </summary>
	[TestCaseOrderer("LAService.Tests.StopLast", "LAService.Tests")]
	public class LAServiceTests : IClassFixture<ServiceFixture>
	{
		/// <summary>
		/// Module names placed in the module element of the accounts that ServiceFixture.Account
		/// builds.
		/// </summary>
		private const string cDM = "Dictation Module";
		private const string cTM = "Transcription Module";
		private readonly ServiceFixture clsFix;

		public LAServiceTests(ServiceFixture clsFixture)
		{
			clsFix = clsFixture;
		}

		/// <summary>
		/// The result element must be followed directly by the closing dss_service tag, so a code
		/// that appears only inside data does not satisfy the check.
		/// </summary>
		private static void AssertResult(string strCode, string strAnswer)
		{
			Assert.Contains("<result>" + strCode + "</result></dss_service>", strAnswer);
		}

		#region 開始・停止
		/// <summary>
		/// Uses the license file snapshot taken right after startup; exactly one lid holding the
		/// registry's DictationLicense value shows the key was imported into a newly created file.
		/// </summary>
		[Fact]
		public void Start()
		{
			//ライセンスファイルがフォルダごと作られ、レジストリのライセンスが取り込まれる
			Assert.Single(Regex.Matches(clsFix.strLicenseAtStart, "<lid>"));
			Assert.Contains("<license>" + ServiceFixture.cDictationKey + "</license>", clsFix.strLicenseAtStart);
			Assert.Contains("LAService Start", clsFix.Log());
		}

		/// <summary>
		/// The fixture seeded "kept" with status 00 and "gone" with 01, and its module thread
		/// answers the opposite, so a seeded status surviving here would mean the query was not
		/// applied.
		/// </summary>
		[Fact]
		public void AccountQueryAtStart()
		{
			//01と答えたアカウントは応答の長さによらず状態と日時が更新され、00と答えたアカウントは削除される
			Assert.Contains("<name>kept</name>", clsFix.strAccountAtStart);
			Assert.Contains("<status>01</status>", clsFix.strAccountAtStart);
			// The datetime written by ServiceFixture.Account must have been replaced.
			Assert.DoesNotContain("20260101T000000", clsFix.strAccountAtStart);
			Assert.DoesNotContain("<name>gone</name>", clsFix.strAccountAtStart);
		}

		/// <summary>
		/// StopLast orders this last; afterwards Post gets no reply within 1500 ms and returns an
		/// empty string.
		/// </summary>
		[Fact]
		public void Stop()
		{
			clsFix.clsService.CallOnStop();
			Assert.Contains("LAService Stop", clsFix.Log());
			//スレッドが終了しているので応答はない
			Assert.Equal("", clsFix.Request("get_lm_state", "", 1500));
		}
		#endregion

		#region ライセンス
		[Fact]
		public void GetLmState()
		{
			// The data sent in the request comes back unchanged inside the response's data
			// element.
			string strAnswer = clsFix.Request("get_lm_state", "<state>x</state>");
			Assert.StartsWith("HTTP/1.1 200 OK\r\n", strAnswer);
			Assert.Contains("<response name=\"get_lm_state\"/><data><state>x</state></data>", strAnswer);
			// The second request pauses after the first byte of "Host", which splits the headers
			// across two writes.
			AssertResult("0000", strAnswer);
			//ヘッダーが二つのパケットに分かれて届く
			AssertResult("0000", clsFix.Request("get_lm_state", "", 3000, "Host"));
		}

		[Fact]
		public void GetAllLicenses()
		{
			// An empty license_data yields empty data with 0000; a stored key that fails the
			// license check turns the same request into 1203.
			clsFix.WriteLicenses("");
			string strAnswer = clsFix.Request("get_all_licenses", "");
			Assert.Contains("<data></data>", strAnswer);
			AssertResult("0000", strAnswer);

			//ライセンス認証で拒否される鍵が保存されている
			clsFix.WriteLicenses(ServiceFixture.Lid("RD5A0001STORED"));
			AssertResult("1203", clsFix.Request("get_all_licenses", ""));
		}

		[Fact]
		public void SetAllLicenses()
		{
			//この環境では鍵DLLがないため、どの鍵も拒否され、ファイルは変わらない
			clsFix.WriteLicenses(ServiceFixture.Lid("RD5A0001STORED") + ServiceFixture.Lid("RT5A0001STORED"));
			// Snapshot used to prove that set_all_licenses wrote nothing when it rejected the
			// keys.
			string strBefore = File.ReadAllText(clsFix.strLicensePath);
			string strAnswer = clsFix.Request("set_all_licenses", ServiceFixture.Lid("RD5A0005NEW") + ServiceFixture.Lid("RT5A0005NEW"));
			AssertResult("1212", strAnswer);
			// On rejection the response carries the stored lids, not the ones that were sent.
			Assert.Contains("<data>" + ServiceFixture.Lid("RD5A0001STORED") + ServiceFixture.Lid("RT5A0001STORED") + "</data>", strAnswer);
			Assert.Equal(strBefore, File.ReadAllText(clsFix.strLicensePath));
		}

		[Fact]
		public void SetAllLicenses_ErrorPaths()
		{
			// The first lid is the Dictation slot and the second the Transcription slot; an empty
			// lid leaves that slot alone, as the final 0000 case shows.
			clsFix.WriteLicenses(ServiceFixture.Lid("RD5A0001STORED") + ServiceFixture.Lid("RT5A0001STORED"));
			//Dictationの接頭辞違い：Dictationの保存済みライセンスを返す
			string strAnswer = clsFix.Request("set_all_licenses", ServiceFixture.Lid("RT5A0005NEW") + "<lid></lid>");
			AssertResult("1210", strAnswer);
			Assert.Contains("<data>" + ServiceFixture.Lid("RD5A0001STORED") + "</data>", strAnswer);
			//Transcriptionのみ拒否
			strAnswer = clsFix.Request("set_all_licenses", "<lid></lid>" + ServiceFixture.Lid("RT5A0005NEW"));
			AssertResult("1211", strAnswer);
			Assert.Contains("<data>" + ServiceFixture.Lid("RT5A0001STORED") + "</data>", strAnswer);
			//licenseのないlid
			AssertResult("1204", clsFix.Request("set_all_licenses", "<lid><regtime>x</regtime></lid><lid></lid>"));
			//両方空
			AssertResult("0000", clsFix.Request("set_all_licenses", "<lid></lid><lid></lid>"));
		}
		#endregion

		#region アカウント
		[Fact]
		public void GetAllAccounts()
		{
			// The same Account string seeds the file and forms the expected data, so the file's
			// entries must come back verbatim.
			clsFix.WriteAccounts(ServiceFixture.Account("u1", cDM, "01", 5000));
			string strAnswer = clsFix.Request("get_all_accounts", "");
			Assert.Contains("<data>" + ServiceFixture.Account("u1", cDM, "01", 5000) + "</data>", strAnswer);
			AssertResult("0000", strAnswer);
		}

		[Fact]
		public void SendRegAccount()
		{
			//登録済みで使用中のアカウントはライセンスがなくても更新される
			clsFix.WriteLicenses("");
			clsFix.WriteAccounts(ServiceFixture.Account("u1", cDM, "01", 5000));
			// Port goes from 5000 to 6000 with no license present, which is allowed because the
			// account is already registered with status 01.
			AssertResult("0000", clsFix.Request("send_reg_account", ServiceFixture.Account("u1", cDM, "01", 6000)));
			string strAccounts = File.ReadAllText(clsFix.strAccountPath);
			Assert.Contains("<port>6000</port>", strAccounts);
			Assert.DoesNotContain("20260101T000000", strAccounts);
			//本文が複数バイト文字の途中で分かれて届く
			clsFix.WriteAccounts(ServiceFixture.Account("山田", cDM, "01", 5000));
			// "山" is three bytes in UTF-8, and Post pauses after its first byte, so the server
			// must reassemble a split character.
			AssertResult("0000", clsFix.Request("send_reg_account", ServiceFixture.Account("山田", cDM, "01", 6000), 10000, "山"));
			Assert.Contains("<port>6000</port>", File.ReadAllText(clsFix.strAccountPath));
		}

		[Fact]
		public void SendRegAccount_ErrorPaths()
		{
			clsFix.WriteLicenses("");
			// No licenses and a single Transcription account with status 00.
			clsFix.WriteAccounts(ServiceFixture.Account("u1", cTM, "00", 5000));
			string strBefore = File.ReadAllText(clsFix.strAccountPath);
			//空きライセンスがない：新規登録、01への変更
			AssertResult("1201", clsFix.Request("send_reg_account", ServiceFixture.Account("u2", cDM, "01", 5000)));
			AssertResult("1201", clsFix.Request("send_reg_account", ServiceFixture.Account("u1", cTM, "01", 5000)));
			// Neither rejected request may change the account file.
			Assert.Equal(strBefore, File.ReadAllText(clsFix.strAccountPath));
			//項目不足
			AssertResult("1222", clsFix.Request("send_reg_account", "<acc><name>u1</name><pc>pc1</pc></acc>"));
			//保存済みの鍵がライセンス認証で拒否される
			clsFix.WriteLicenses(ServiceFixture.Lid("RT5A0001STORED"));
			// Status 00 with a rejected stored key gives the same 1222 as a request with missing
			// fields.
			AssertResult("1222", clsFix.Request("send_reg_account", ServiceFixture.Account("u1", cTM, "00", 6000)));
		}

		[Fact]
		public void DelRegAccount()
		{
			// u1 with status 00 can be deleted; u2 must remain.
			clsFix.WriteAccounts(ServiceFixture.Account("u1", cDM, "00", 5000) + ServiceFixture.Account("u2", cDM, "01", 5000));
			AssertResult("0000", clsFix.Request("del_reg_account", ServiceFixture.Account("u1", cDM, "00", 5000)));
			string strAccounts = File.ReadAllText(clsFix.strAccountPath);
			Assert.DoesNotContain("<name>u1</name>", strAccounts);
			Assert.Contains("<name>u2</name>", strAccounts);
		}

		[Fact]
		public void DelRegAccount_ErrorPaths()
		{
			clsFix.WriteAccounts(ServiceFixture.Account("u1", cDM, "01", 5000));
			string strBefore = File.ReadAllText(clsFix.strAccountPath);
			//使用中
			AssertResult("1220", clsFix.Request("del_reg_account", ServiceFixture.Account("u1", cDM, "00", 5000)));
			//項目不足
			AssertResult("1220", clsFix.Request("del_reg_account", "<acc><name>u1</name><pc>pc1</pc></acc>"));
			// Both rejected deletions leave the file byte-for-byte unchanged.
			Assert.Equal(strBefore, File.ReadAllText(clsFix.strAccountPath));
		}
		#endregion

		#region 不正な要求
		[Fact]
		public void UnknownRequest()
		{
			// An unknown request name still gets a normal HTTP response carrying result 1230.
			AssertResult("1230", clsFix.Request("query_unknown", ""));
		}

		[Fact]
		public void BadRequest()
		{
			// A body that is not XML gets an HTTP 400 instead of a result code.
			Assert.StartsWith("HTTP/1.1 400 Bad Request\r\n", clsFix.Post("not xml"));
		}

		/// <summary>
		/// The second argument to Post replaces the computed Content-Length header, and the last
		/// case omits only the XML declaration from an otherwise valid request.
		/// </summary>
		[Fact]
		public void BadRequest_ErrorPaths()
		{
			//Content-Lengthが数値でない
			Assert.StartsWith("HTTP/1.1 400 Bad Request\r\n", clsFix.Post("<?xml version=\"1.0\" ?><a/>", "abc"));
			//XML宣言がない
			Assert.StartsWith("HTTP/1.1 400 Bad Request\r\n", clsFix.Post("<dss_service revision=\"0001\"><request name=\"get_lm_state\"/></dss_service>"));
		}
		#endregion
	}
}
