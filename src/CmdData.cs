using System.Net.Sockets;

namespace LAService
{
    ///////////////////////////////////////
    //更新スレッドへと渡すための構造体
    ///////////////////////////////////////

    public struct CmdData
    {
        // 要求・応答で使用する識別フラグ
        public bool blnRequest;
        // DSSLicenseManager、モジュールより送信されたデータ
        public string strData;
        // 要求・応答で通信に使用するTcpClientインスタンス
        public TcpClient clsTC;
    }
}
