/*
 * Listens for HTTP connections on a port read from the registry and hands each accepted connection
 * to its own LAHttpReceiveChild thread, which parses the request and queues it. ReceiverThread
 * polls Pending every 10 ms instead of blocking in AcceptTcpClient. If the listener cannot be
 * started, the method logs, waits one second and returns, which ends the thread without a retry.
 * Errors inside the accept loop are logged, and the loop continues after a one-second pause.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Threading;

namespace LAService
{
    ///////////////////////////////////////
    //DSSLicenseManagerからの要求を受け持つレシーバスレッド
    ///////////////////////////////////////
    class LAHttpReceiverThread
    {
        ///////////////////////////////////////
        //定数・列挙型定義
        ///////////////////////////////////////
        private const int cThreadSleep = 1000;
        ///////////////////////////////////////
        //プライベート変数
        ///////////////////////////////////////
        private int intPortNum;
        /// <summary>
        /// Replaced on every accepted connection; each started thread keeps its own instance
        /// through the delegate, so the overwrite does not affect threads already running.
        /// </summary>
        private LAHttpReceiveChild clsLARecChild;
        private LAQueue _clsLAQueue;
        ///////////////////////////////////////
        //公開メソッド
        ///////////////////////////////////////

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// 
        public LAHttpReceiverThread(LAQueue clsLAQueue)
        {
            //キューインスタンスの格納//
            _clsLAQueue = clsLAQueue;
        }

        /// <summary>
        /// スレッド本体
        /// </summary>
        public void ReceiverThread()
        {
            // Declared outside the try so that the accept loop below can use the listener started
            // inside it.
            TcpListener clsLs = null;
            try
            {
                // A registry value of a non-integer type makes GetPortInfo throw
                // InvalidCastException, which lands in the general handler below.
                intPortNum = GetPortInfo();
                //リスニング用ソケットの作成//
                clsLs = new TcpListener(IPAddress.Any, intPortNum);
                //リスニング開始//
                clsLs.Start();
            }
            catch (ArgumentOutOfRangeException)
            {
                // TcpListener throws this when the port lies outside 0 to 65535.
                ApplicationLog.Error("LAReceiverThread", "Accept Error");
                Thread.Sleep(cThreadSleep);
                return;
            }
            catch (SocketException clsSocketError)
            {
                // Raised, for example, when the port is already bound by another process.
                ApplicationLog.Error("LAReceiverThread", "Socket Error socketErrorCode:" + clsSocketError.SocketErrorCode);
                Thread.Sleep(cThreadSleep);
                return;
            }
            catch (Exception)
            {
                ApplicationLog.Error("LAReceiverThread", "Accept Error");
                Thread.Sleep(cThreadSleep);
                return;
            }

            // ThreadAbortException is the only way out of this loop; every other error continues
            // it.
            for (; ; )
            {
                try
                {
                    //クライアントからの接続要求ががあるかチェック
                    if (clsLs.Pending())
                    {
                        //クライアントファインディングによる場合の処理
                        TcpClient clsTC = null;
                        //接続要求を受け入れ、クライアントのTcpClientインスタンスを作成//
                        clsTC = clsLs.AcceptTcpClient();
                        // Each connection gets its own child thread, and the child owns the
                        // TcpClient from here on.
                        clsLARecChild = new LAHttpReceiveChild(clsTC, _clsLAQueue);
                        Thread clsThreadSub = new Thread(new ThreadStart(clsLARecChild.ReceiveChild));
                        clsThreadSub.Name = "LAHttpReceiverThread - clsLARecChild.ReceiveChild";
                        clsThreadSub.Start();

                    }
                    else
                    {
                        // A short pause before polling again keeps the idle loop from spinning.
                        Thread.Sleep(10);
                        continue;
                    }
                }
                catch (ThreadAbortException)
                {
                    //終了時の処理 スレッドアボートでスレッドが終わるので
                    //アボートされたのを受け取ったら、正常終了させる
                    break;
                }
                catch (InvalidOperationException)
                {
                    // Pending and AcceptTcpClient throw this if the listener is not started.
                    ApplicationLog.Error("LAReceiverThread", "Accept Error");
                    Thread.Sleep(cThreadSleep);
                    continue;
                }
                catch (SocketException clsSocketError)
                {
                    ApplicationLog.Error("LAReceiverThread", "Socket Error socketErrorCode:" + clsSocketError.SocketErrorCode);
                    Thread.Sleep(cThreadSleep);
                    continue;
                }
                catch (Exception)
                {
                    ApplicationLog.Error("LAReceiverThread", "Accept Error");
                    Thread.Sleep(cThreadSleep);
                    continue;
                }
            }
        }

        /// <summary>
        /// ポート値をレジストリから取得
        /// </summary>
        private int GetPortInfo()
        {
            //レジストリのパス
            const string cRegPath = "SOFTWARE\\MINOZA\\DSSPlayerPro\\License Manager";
            //ポート番号
            const string cKeyPort = "ServerPort";
            //デフォルト値
            int intDefault = 80;

            RegistryKey clsReg = null;
            try
            {
                // Opened read-only under HKEY_LOCAL_MACHINE; OpenSubKey returns null when the key
                // does not exist, which leaves the default port 80.
                clsReg = Registry.LocalMachine.OpenSubKey(cRegPath, false);
                if (clsReg != null && clsReg.GetValue(cKeyPort) != null)
                {
                    // The cast expects a DWORD value, which GetValue returns as a boxed int; a
                    // string value throws InvalidCastException, which is not caught here.
                    intDefault = (int)clsReg.GetValue(cKeyPort);
                }
            }
            catch (System.Security.SecurityException)
            {
                // Without read permission, the default port 80 is used.
                ApplicationLog.Error("LAReceiverThread", "Registry Read Error");
            }
            finally
            {
                if (clsReg != null)
                {
                    // Closing in finally releases the key handle on every path.
                    clsReg.Close();
                }
            }
            return (intDefault);
        }
    }
}
