/*
 * Writes service start and stop notices, errors, and sent or received command text to the Windows
 * Application event log under the LAService source. Each public method fills in a constant
 * template and passes the text with an entry type to the one private writer. That writer opens a
 * new EventLog per call, prefixes the app name, and disposes the log afterwards.
 */
using System;
using System.Diagnostics;

namespace LAService
{
	internal static class ApplicationLog
	{
		#region Log
		private const string _cLogType = @"Application";
		private const string _cAppName = @"LAService";
		public const string cClassLAService = "LAService";
		public const string cClassLAControl = "LAControlThread";
		public const string cClassLAReceiveChild = "LAReceiveChild";
		public const string cClassLAReceive = "LAReceiverThread";
		public const string cClassLASend = "LASenderThread";
		public const string cClassLAQuery = "LAQueryThread";
		public const string cClassLAQueue = "LAQueue";
		public const string cMemoryErrorMessage = "Memory Allocate Error";
		public const string cThreadErrorMessage = "Thread Start Error";
		public const string cLicenseKeyErrorMessage = "License Key Error";
		public const string cAddAccountErrorMessage = "Not Add AcountXML";
		public const string cDelAccountErrorMessage = "Not Delete AccountXML";
		public const string cUpdateAccoutErrorMessage = "Not Update AccountXML";
		public const string cUpdateLicenseErrorMessage = "Not Update LicenseXML";
		public const string cReadLicenseXMLErrorMessage = "Not Read LicenseXML";
		public const string cReadAccountXMLErrorMessage = "Not Read AccountXML";
		public const string cHTTPAcceptErrorMessage = "Accept Error";
		public const string cHTTPSocketErrorMessage = "Socket Error";
		public const string cHTTPListenerErrorMessage = "Listener Error";
		public const string cHTTPRecvErrorMessage = "Receive Error";
		public const string cHTTPSendErrorMessage = "Send Error";
		public const string cHTTPRecvFormatErrorMessage = "Receive Data Format Error";
		public const string cDllLoadErrorMessage = "DLL Load Error";
		public const string cRegistReadErrorMessage = "Registry Read Error";

		const string cServiceStartMessage = "Start";
		const string cServiceStopMessage = "Stop";
		/// <summary>
		/// {0} takes the function name and {1} the contents, separated by a blank line.
		/// </summary>
		const string cServiceErrorMessage = "Error：{0}\n\n{1}";
		const string cServiceSendPublish = "Send\n\n{0}";
		const string cServiceRecvPublish = "Receive\n\n{0}";

		/// <summary>
		/// No EventLog instance is kept between calls, so each write sets up and releases its own.
		/// Only Win32Exception is caught here, and any other exception reaches the caller.
		/// </summary>
		static private void LogWrite(string strComment,
										   EventLogEntryType IconTypeEnum)
		{
			EventLog TraceEventLogIns = null;
			try {

				// EventLogの設定
				TraceEventLogIns = new EventLog();
				TraceEventLogIns.Log = _cLogType;
				// WriteEntry needs both Log and Source set first, so these lines must come before
				// it.
				TraceEventLogIns.Source = _cAppName;

				// EventLogに出力
				TraceEventLogIns.WriteEntry(_cAppName + " " + strComment, IconTypeEnum);

			}
			catch (System.ComponentModel.Win32Exception) {
				// ログ書込み中にエラー発生
				// ログ書込み失敗の通知も失敗するので握りつぶす
			}
			finally {
				TraceEventLogIns.Dispose();
			}
		}

		static public void AppStart()
		{
			LogWrite(cServiceStartMessage, EventLogEntryType.Information);
		}

		static public void AppStop()
		{
			LogWrite(cServiceStopMessage, EventLogEntryType.Information);
		}

		/// <summary>
		/// For example, Error("Run", "Socket Error") is logged as "LAService Error：Run\n\nSocket
		/// Error" with the Error entry type.
		/// </summary>
		static public void Error(string strFuncName,
								  string strContents)
		{
			LogWrite(string.Format(cServiceErrorMessage, strFuncName, strContents),
					 EventLogEntryType.Error);
		}

		/// <summary>
		/// For example, LogSendCommand("abc") is logged as "LAService Send\n\nabc" with the
		/// Information entry type.
		/// </summary>
		static public void LogSendCommand(string strContents)
		{
			LogWrite(string.Format(cServiceSendPublish, strContents),
			         EventLogEntryType.Information);
		}

		/// <summary>
		/// Works like LogSendCommand, except that the text begins with "Receive" in place of
		/// "Send".
		/// </summary>
		static public void LogReceiveCommand(string strContents)
		{
			LogWrite(string.Format(cServiceRecvPublish, strContents),
			         EventLogEntryType.Information);
		}
		#endregion
	}
}
