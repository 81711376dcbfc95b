/*
 * Reads one HTTP request from an accepted TcpClient, extracts its XML body and queues it with the
 * still-open connection. ReceiveChild first gathers bytes until the blank line ending the headers
 * has arrived. It then takes the body length from the Content-Length header and keeps reading
 * until the body's UTF-8 byte count reaches that length. A single Decoder is shared by both
 * reading phases, so a multibyte character split between reads is completed by the next read. Any
 * parse or I/O failure sends a 400 response and closes the connection instead of queuing.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Xml;

namespace LAService
{
    ///////////////////////////////////////
    //DSSLicenseManagerが送信したコマンドを受信する子スレッド
    ///////////////////////////////////////
    class LAHttpReceiveChild
    {
        ///////////////////////////////////////
        //定数・列挙型定義
        ///////////////////////////////////////
        private const string cHeaderDelimiter = "\r\n";
        /// <summary>
        /// Matched with StartsWith against each header line, so the comparison is case-sensitive.
        /// </summary>
        private const string cKeyWord = "Content-Length";
        private const string _cEncodeUTF8 = "utf-8";
        ///////////////////////////////////////
        //プライベート変数
        ///////////////////////////////////////
        private TcpClient _clsRecvTC;
        /// <summary>
        /// The queue handed in by the receiver thread; each entry placed here carries the
        /// TcpClient, so the connection stays available to whoever dequeues it.
        /// </summary>
        private LAQueue _clsLAQueue;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="clsTC"></param>
        public LAHttpReceiveChild(TcpClient clsTC, LAQueue clsLAQueue)
        {
            //TcpClientインスタンスの格納
            _clsRecvTC = clsTC;
            //キューインスタンスの格納//
            _clsLAQueue = clsLAQueue;
        }

        /// <summary>
        /// 受信パケットを読み込み、受信データをキューへ格納する
        /// </summary>
        public void ReceiveChild()
        {
            int intRecLength;
            // Stays zero when no Content-Length line is found, and the request is then queued with
            // an empty body.
            int intBodyLength = 0;
            string strXMLData;
            // Chunk size for every socket read; the header loop and the body loop both reuse this
            // buffer.
            byte[] byteBuffer = new byte[256];
            CmdData clsCmdData = new CmdData();
            //エンコーディング用クラス
            Encoding utf8 = Encoding.UTF8;
            //チャンクの境界で分かれた複数バイト文字を次の受信へ持ち越すデコーダ
            Decoder clsDecoder = utf8.GetDecoder();
            // Sized with GetMaxCharCount for one 256-byte chunk, so decoding a full chunk in the
            // body loop cannot overflow it.
            char[] charBuffer = new char[utf8.GetMaxCharCount(byteBuffer.Length)];

            try
            {
                NetworkStream clsNS = _clsRecvTC.GetStream();

                MemoryStream clsMs = new MemoryStream();

                //受信データを格納するメモリーストリームインスタンス作成
                do
                {
                    // Read blocks until at least one byte arrives or the peer closes; a return of
                    // 0 means the peer has finished sending.
                    intRecLength = clsNS.Read(byteBuffer, 0, byteBuffer.Length);
                    //受信中のデータをすべて受信した場合は抜ける
                    if (intRecLength == 0)
                        break;
                    // The loop condition re-decodes the whole buffer on each pass. It keeps
                    // reading while more bytes are already waiting or while the CRLF CRLF header
                    // terminator has not yet appeared, so a client that pauses mid-header is still
                    // waited for.
                    clsMs.Write(byteBuffer, 0, intRecLength);

                    //受信中のデータがなくても、HTTPヘッダーの終わりを受信するまでは続ける
                } while (clsNS.DataAvailable || utf8.GetString(clsMs.ToArray()).IndexOf(cHeaderDelimiter + cHeaderDelimiter) < 0);

                //受信したバイト列を文字列にデコードする（末尾の文字の途中はデコーダに残す）
                byte[] byteHttpData = clsMs.ToArray();
                // Worst-case size for decoding every buffered byte at once.
                char[] charHttpData = new char[utf8.GetMaxCharCount(byteHttpData.Length)];
                // flush is false, so an incomplete trailing UTF-8 sequence stays in the decoder
                // and is joined with the first bytes the body loop reads.
                string strHttpData = new string(charHttpData, 0, clsDecoder.GetChars(byteHttpData, 0, byteHttpData.Length, charHttpData, 0, false));
                //受信したバイト列を開放する
                clsMs.Close();

                //// HTTPへッダーが含まれているかチェック
                int intHeaderPos = strHttpData.IndexOf(cHeaderDelimiter + cHeaderDelimiter);
                // Without the terminator, which happens when the peer closed early, the request is
                // still queued, with an empty body.
                if (intHeaderPos >= 0)
                {
                    // intHeaderPos points at the first CR of the blank-line terminator, so this
                    // keeps only the request line and the header lines.
                    string strHttpHeader = strHttpData.Substring(0, intHeaderPos);
                    string[] strLines = strHttpHeader.Split(new string[] { cHeaderDelimiter }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string strLine in strLines)
                    {
                        if (strLine.StartsWith(cKeyWord))
                        {
                            // Takes everything after the first colon: "Content-Length: 152" yields
                            // " 152", and TryParse accepts the surrounding spaces and sets
                            // intBodyLength to 152.
                            string strRet = strLine.Substring(strLine.IndexOf(":") + 1);
                            // The first Content-Length line decides the length; a value that is
                            // not an integer aborts the request with a 400.
                            if (Int32.TryParse(strRet, out intBodyLength))
                            {
                                break;
                            }
                            else
                            {
                                ApplicationLog.Error("LAControlThread", "Receive Data Format Error");
                                BadRequestSend();
                                _clsRecvTC.Close();
                                return;
                            }
                        }
                    }

                    // Zero or negative lengths are treated as no body.
                    if (intBodyLength > 0)
                    {
                        // Skips the four characters of CRLF CRLF; whatever body text arrived with
                        // the headers is the starting point.
                        strXMLData = strHttpData.Substring(intHeaderPos + (cHeaderDelimiter.Length * 2));

                        // Compares bytes rather than chars because Content-Length counts bytes.
                        // With Content-Length 150 and 100 body bytes already decoded, further
                        // chunks are read until at least 150 bytes are covered, or until the peer
                        // closes.
                        while (Encoding.UTF8.GetByteCount(strXMLData) < intBodyLength)
                        {
                            clsNS = _clsRecvTC.GetStream();
                            intRecLength = clsNS.Read(byteBuffer, 0, byteBuffer.Length);
                            if (intRecLength == 0)
                                break;
                            // Uses the same decoder as the header phase, so a character split
                            // across a chunk boundary is decoded whole.
                            string strBuffer = new string(charBuffer, 0, clsDecoder.GetChars(byteBuffer, 0, intRecLength, charBuffer, 0, false));
                            strXMLData += strBuffer;
                        }
                        //XMLDocumentインスタンスに読み込んだXMLデータを渡す
                        XmlDocument xmlDoc = new XmlDocument();
                        // A null resolver stops LoadXml from fetching external DTDs or entities.
                        xmlDoc.XmlResolver = null;
                        // Malformed XML throws XmlException, which is answered below with a 400.
                        xmlDoc.LoadXml(strXMLData);

                        // A document that starts with an XML declaration has that declaration as
                        // its first child, named "xml"; bodies without a declaration are rejected.
                        if (xmlDoc.FirstChild.Name != "xml")
                        {
                            ApplicationLog.Error("LAControlThread", "Receive Data Format Error");
                            BadRequestSend();
                            _clsRecvTC.Close();
                            return;
                        }
                    }
                    else
                    {
                        strXMLData = "";
                    }
                }
                else
                {
                    strXMLData = "";
                }

                // Empty bodies are logged and queued as well, not only XML ones.
                ApplicationLog.LogReceiveCommand(strXMLData);

                // true marks an incoming request; LAQueryThread queues module replies with false.
                clsCmdData.blnRequest = true;
                clsCmdData.strData = strXMLData;
                // The connection is left open; from here it belongs to whoever dequeues the entry.
                clsCmdData.clsTC = _clsRecvTC;
                _clsLAQueue.Enqueue(clsCmdData);
                return;

            }
            catch (NotSupportedException)
            {
                // Each handler answers 400 before closing; if the stream is already unusable,
                // BadRequestSend swallows that failure.
                ApplicationLog.Error("LAControlThread", "Receive Error");
                BadRequestSend();
                _clsRecvTC.Close();
                return;
            }
            catch (ObjectDisposedException)
            {
                ApplicationLog.Error("LAControlThread", "Receive Error");
                BadRequestSend();
                _clsRecvTC.Close();
                return;
            }
            catch (IOException)
            {
                ApplicationLog.Error("LAControlThread", "Receive Error");
                BadRequestSend();
                _clsRecvTC.Close();
                return;
            }
            catch (XmlException)
            {
                ApplicationLog.Error("LAControlThread", "Receive Data Format Error");
                BadRequestSend();
                _clsRecvTC.Close();
                return;
            }
            catch (Exception)
            {
                ApplicationLog.Error("LAControlThread", "Receive Error");
                BadRequestSend();
                _clsRecvTC.Close();
                return;
            }
        }

        //レスポンス応答をクライアントへ送信する//
        private bool BadRequestSend()
        {
            // Writes a bare 400 status line with an empty header block. It returns false when the
            // stream cannot be obtained or written, and it never throws.
            bool blnRet = true;
            //HTTP400エラーを作成//
            string strData = "HTTP/1.1 400 Bad Request\r\n\r\n";
            // This equals the length of the array GetBytes produces below, since both use UTF-8.
            int intLength = Encoding.UTF8.GetByteCount(strData);
            byte[] byteBuffer;

            try
            {
                //ネットワークストリームを定義する
                NetworkStream clsNS = _clsRecvTC.GetStream();
                //バッファにエンコードしたデータを書き込む
                byteBuffer = System.Text.Encoding.GetEncoding(_cEncodeUTF8).GetBytes(strData);
                //データを送信する
                clsNS.Write(byteBuffer, 0, intLength);

            }
            catch (ObjectDisposedException)
            {
                blnRet = false;
            }
            catch (System.InvalidOperationException)
            {
                blnRet = false;
            }
            catch (Exception)
            {
                blnRet = false;
            }
            return (blnRet);
        }
    }
}
