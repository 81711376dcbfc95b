/*
 * Sends a query_reg_account XML request by HTTP POST to the module whose address and port come
 * from the supplied account node, then queues the module's reply. QueryThread copies the name, pc,
 * ip_address, port and module child elements into a fixed request document, using an empty string
 * for any element that is absent. The send phase and the receive phase each log and return on any
 * exception, so nothing is queued unless a full response was read. The reply is queued with
 * blnRequest false and no TcpClient, which sets it apart from requests queued by
 * LAHttpReceiveChild.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Text;

namespace LAService
{
    /// <summary>
    /// レスポンスクエリスレッド(モジュール側への要求)
    /// </summary>
    class LAQueryThread
    {
        /// <summary>
        /// プライベート変数
        /// </summary>
        private LAQueue _clsLAQueue;
        /// <summary>
        /// An account element; the relative names used with SelectSingleNode match only its
        /// immediate child elements.
        /// </summary>
        private XmlNode _clsXN;

        /// <summary>
        /// XML用の定数定義
        /// </summary>
        private const string cXML_ACCOUNT_NAME = "name";
        private const string cXML_ACCOUNT_PC = "pc";
        private const string cXML_ACCOUNT_IP = "ip_address";
        private const string cXML_ACCOUNT_PORT = "port";
        private const string cXML_ACCOUNT_MODULE = "module";

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="clsLAQueue">キューのインスタンス</param>
        /// <param name="clsXN"></param>
        public LAQueryThread(LAQueue clsLAQueue, XmlNode clsXN)
        {
            _clsLAQueue = clsLAQueue;
            _clsXN = clsXN;
        }

        /// <summary>
        /// レスポンスクエリスレッド
        /// </summary>
        public void QueryThread()
        {
            //受信バッファのサイズ
            const int cBufSize = 1024;
            //受信バッファ
            byte[] byteBuffer = new byte[cBufSize];
            //受信結果格納用
            int intRecLength = 0;
            //受信結果格納用
            string strRet = "";
            //HTTPリクエストのインスタンス
            HttpWebRequest clsMyHttpReq = null;
            //HTTPレスポンスのインスタンス
            HttpWebResponse clsMyHttpRes = null;

            string strName;
            // Each field follows the same pattern: a missing child yields an empty string, so the
            // request document can still be built.
            if (_clsXN.SelectSingleNode(cXML_ACCOUNT_NAME) == null)
            {
                strName = "";
            }
            else 
            {
                strName = _clsXN.SelectSingleNode(cXML_ACCOUNT_NAME).InnerText;
            }

            string strPC;
            if (_clsXN.SelectSingleNode(cXML_ACCOUNT_PC) == null)
            {
                strPC = "";
            }
            else
            {
                strPC = _clsXN.SelectSingleNode(cXML_ACCOUNT_PC).InnerText;
            }
            
            string strIP;
            if (_clsXN.SelectSingleNode(cXML_ACCOUNT_IP) == null)
            {
                strIP = "";
            }
            else
            {
                strIP = _clsXN.SelectSingleNode(cXML_ACCOUNT_IP).InnerText;
            }
            
            string strPort;
            if (_clsXN.SelectSingleNode(cXML_ACCOUNT_PORT) == null)
            {
                strPort = "";
            }
            else
            {
                strPort = _clsXN.SelectSingleNode(cXML_ACCOUNT_PORT).InnerText;
            }
            
            string strModule;
            if (_clsXN.SelectSingleNode(cXML_ACCOUNT_MODULE) == null)
            {
                strModule = "";
            }
            else
            {
                strModule = _clsXN.SelectSingleNode(cXML_ACCOUNT_MODULE).InnerText;
            }

            // Values are inserted as raw text; status and datetime are sent empty.
            StringBuilder sb = new StringBuilder();
            sb.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" ?>");
            sb.Append(@"<dss_service revision=""0001"">");
            sb.Append(@"<request name=""query_reg_account""/>");
            sb.Append(@"<data>");
            sb.Append(@"<acc>");
            sb.Append(@"<name>" + strName+@"</name>");
            sb.Append(@"<pc>" + strPC + @"</pc>");
            sb.Append(@"<ip_address>" + strIP + @"</ip_address>");
            sb.Append(@"<port>" + strPort + @"</port>");
            sb.Append(@"<module>" + strModule + @"</module>");
            sb.Append(@"<status></status>");
            sb.Append(@"<datetime></datetime>");
            sb.Append(@"</acc>");
            sb.Append(@"</data>");
            sb.Append(@"</dss_service>");

            try
            {
                // Reads ip_address and port again directly; if either element is missing,
                // InnerText throws NullReferenceException, which the general handler logs as a
                // send error.
                string strSendTo = "http://" + _clsXN.SelectSingleNode(cXML_ACCOUNT_IP).InnerText + ":" + _clsXN.SelectSingleNode(cXML_ACCOUNT_PORT).InnerText + "/";
                // An address that does not form a valid URI makes Create throw, which is logged as
                // a send error.
                clsMyHttpReq = (HttpWebRequest)WebRequest.Create(strSendTo);
                clsMyHttpReq.ContentType = "text/xml";
                clsMyHttpReq.Method = "POST";

                // GetRequestStream opens the connection, so a module that is not listening fails
                // here.
                Stream clsPostStream = clsMyHttpReq.GetRequestStream();
                byte[] byteXMLData = Encoding.UTF8.GetBytes(sb.ToString());
                clsPostStream.Write(byteXMLData, 0, byteXMLData.Length);
                //LASenderスレッドへ送信データのログをCSVファイルに書き込む
                ApplicationLog.LogSendCommand(sb.ToString());

                // The body is complete once the request stream is closed, and only then is the
                // response requested.
                clsPostStream.Close();

                // Set after the body is written, so the one-second limit applies to GetResponse; a
                // non-success HTTP status also throws there and is logged as a send error.
                clsMyHttpReq.Timeout = 1000;
                clsMyHttpRes = (HttpWebResponse)clsMyHttpReq.GetResponse();
            }
            catch (ArgumentException)
            {
                ApplicationLog.Error("LAQueryThread", "Send Error");
                return;
            }
            catch (System.IO.IOException)
            {
                ApplicationLog.Error("LAQueryThread", "Send Error");
                return;
            }
            catch (NotSupportedException)
            {
                ApplicationLog.Error("LAQueryThread", "Send Error");
                return;
            }
            catch (ObjectDisposedException)
            {
                ApplicationLog.Error("LAQueryThread", "Send Error");
                return;
            }
            catch (Exception)
            {
                ApplicationLog.Error("LAQueryThread", "Send Error");
                return;
            }
            try
            {
                // The finally block below closes the response on every path of this phase, which
                // releases the connection.
                Stream clsResStream = clsMyHttpRes.GetResponseStream();

                //モジュールからのレスポンスをストリームから最後まで受信//
                MemoryStream clsMs = new MemoryStream();
                // Read returns 0 only at the end of the response body, so the whole reply is
                // buffered before decoding.
                while ((intRecLength = clsResStream.Read(byteBuffer, 0, cBufSize)) > 0)
                {
                    clsMs.Write(byteBuffer, 0, intRecLength);
                }

                //ストリームに格納された受信結果を文字列に格納//
                strRet = System.Text.Encoding.GetEncoding(932).GetString(clsMs.ToArray());
                //受信したログをCSVファイルに書き込む
                ApplicationLog.LogReceiveCommand(strRet);

                // The reply was decoded with code page 932, not UTF-8 as the request was; every
                // field of SendCmd is assigned before use, so no constructor call is needed.
                CmdData SendCmd;
                SendCmd.blnRequest = false;
                SendCmd.strData = strRet;
                SendCmd.clsTC = null;
                // Queued only after the whole reply has been read and logged.
                _clsLAQueue.Enqueue(SendCmd);
                return;
            }
            catch (System.IO.IOException)
            {
                ApplicationLog.Error("LAQueryThread", "Receive Error");
                return;
            }
            catch (ObjectDisposedException)
            {
                ApplicationLog.Error("LAQueryThread", "Receive Error");
                return;
            }
            catch (Exception)
            {
                ApplicationLog.Error("LAQueryThread", "Receive Error");
                return;
            }
            finally
            {
                //レスポンスを閉じて接続を解放する
                clsMyHttpRes.Close();
            }
        }
    }
}
