/*
 * Windows service class. OnStart runs LAControlThread.ControlThread on a dedicated thread. OnStop
 * asks the control object to stop, aborts that thread, logs the stop and disposes the service.
 * Start failures are only logged, so the service reports started even when the worker thread did
 * not start.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.ServiceProcess;

namespace LAService
{
    public class LAServiceMain : ServiceBase
    {
        //スレッドオブジェクト
        private System.Threading.Thread clsTh;
        //コントロールスレッドのインスタンス
        private LAControlThread clsLACtrl;
        private System.ComponentModel.IContainer components;

        public LAServiceMain()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                //コントロールスレッドのインスタンスを作る
                clsLACtrl = new LAControlThread();
                //スレッドのインスタンスを作る
                clsTh = new Thread(new ThreadStart(clsLACtrl.ControlThread));
                clsTh.Name = "LAServiceMain - clsLACtrl.ControlThread";
                //サブスレッドを開始する
                clsTh.Start();
            }
            catch (ThreadStartException)
            {
                ApplicationLog.Error("LAService", "Thread Start Error");
            }
            catch (OutOfMemoryException)
            {
                ApplicationLog.Error("LAService", "Thread Start Error");
            }
            catch (Exception)
            {
                ApplicationLog.Error("LAService", "Thread Start Error");
            }
        }

        protected override void OnStop()
        {
            // clsTh is null when OnStart failed before the Thread was created, and then no abort
            // is attempted.
            if (clsTh != null)
            {
                //無限ループを抜けるためのリクエストを送信
                clsLACtrl.Abort();

                // Abort raises ThreadAbortException inside the control thread, so the thread ends
                // even if it did not react to the request above.
                clsTh.Abort();
            }
            ApplicationLog.AppStop();
            base.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoLog = false;
            this.ServiceName = "LAService";
        }
    }
}
