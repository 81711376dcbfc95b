/*
 * Writes one HTTP 200 response with an XML body to a client that is already connected, then closes
 * the connection. The constructor captures the client and the body text. SenderThread builds the
 * header, sends header and body in a single write, and closes the TcpClient in finally whether or
 * not the send succeeded.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace LAService
{
    ///////////////////////////////////////
    //DSSLicenseManagerにレスポンスを送信するクライアントスレッド
    ///////////////////////////////////////
    class LAHttpSenderThread
    {
        ///////////////////////////////////////
        //プライベート変数
        ///////////////////////////////////////
        private TcpClient clsSendTC;
        /// <summary>
        /// Assigned from the ref argument at construction; later reassignment of the caller's
        /// variable is not seen here.
        /// </summary>
        private String strResponseData;
        ///////////////////////////////////////
        //公開メソッド
        ///////////////////////////////////////

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="clsTC">DSSLicenseManagerのTcpClientインスタンス</param>
        /// <param name="strData">レスポンスデータ</param>
        public LAHttpSenderThread(TcpClient clsTC, ref string strData)
        {
            clsSendTC = clsTC;
            strResponseData = strData;
        }
        /// <summary>
        /// スレッド本体
        /// </summary>
        public void SenderThread()
        {
            //接続しているソケットからネットワークストリームを取得
            NetworkStream clsNS = clsSendTC.GetStream();
            //レスポンスを送る
            int intLeng = Encoding.UTF8.GetByteCount(strResponseData);
            try
            {
                // When the stream is not writable, nothing is sent, but the finally block still
                // closes the connection.
                if (clsNS.CanWrite)
                {
                    // Content-Length counts only the UTF-8 bytes of the body: "<r>é</r>" is 8
                    // characters but 9 bytes, so the header says 9.
                    string strHttpHeader = "HTTP/1.1 200 OK\r\nContent-Length: " + intLeng + "\r\nContent-Type: text/xml\r\n\r\n";
                    string strData = strHttpHeader + strResponseData;
                    //ソケット送信するデータをbyte配列型にエンコーディング//
                    byte[] byteBuffer = System.Text.Encoding.UTF8.GetBytes(strData);
                    //上記のネットワークストリームにbyte配列へ格納したデータの送信を行う//
                    clsNS.Write(byteBuffer, 0, byteBuffer.Length);
                    //sendログにCSVファイルを書き込む
                    ApplicationLog.LogSendCommand(strData);
                    clsNS.Close();
                }
            }
            catch (System.IO.IOException)
            {
                ApplicationLog.Error("LASenderThread", "Send Error");
            }
            catch (ObjectDisposedException)
            {
                ApplicationLog.Error("LASenderThread", "Send Error");
            }
            catch (System.Exception)
            {
                ApplicationLog.Error("LASenderThread", "Send Error");
            }
            finally
            {
                //送信の成否によらずクライアントとの接続を閉じる
                clsSendTC.Close();
            }
        }
    }
}
