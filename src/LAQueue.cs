/*
 * Wraps a non-generic Queue so that CmdData entries are added and removed under a lock on
 * SyncRoot, which lets several threads share one instance.
 */
using System.Net.Sockets;
using System.Collections;

namespace LAService
{
    /// <summary>
    /// キュークラス
    /// </summary>
    class LAQueue : Queue
    {
        /// <summary>
        /// キューへの要求を入れる
        /// </summary>
        public void Enqueue(CmdData SetDataStruct)
        {
            lock (base.SyncRoot)
            {
                base.Enqueue(SetDataStruct);
            }
        }
        public CmdData Dequeue()
        {
            CmdData ReturnData;   //取り出しデータ

            lock (base.SyncRoot)
            {
                // On an empty queue, the base Dequeue throws InvalidOperationException.
                ReturnData = (CmdData)base.Dequeue();
            }
            return ReturnData;
        }
    }
}
