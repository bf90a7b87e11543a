using System;
using System.Collections.Generic;
using System.Threading;
using Welronix.Collection;
using Welronix.Remote.Event;
using Welronix.Remote.Session;

namespace Welronix.Remote
{
    /// <summary>
    /// This class provides a mechanism for the sender to wait on a remote reply.
    /// You keep the ID of the message sent, you call the WaitForResponse(id) and then the received message
    /// is returned.
    /// 
    /// </summary>
    public class RemoteSyncHandler
        : IMessageCallback
    {
        #region Members

        /// <summary>
        /// Maps the id of each sent message to the object its sender waits on. Every access locks
        /// the dictionary, because replies are handled on thread-pool threads while senders
        /// register from their own threads.
        /// </summary>
        private Dictionary<string, RemoteSyncObject> dict = new Dictionary<string, RemoteSyncObject>();
        private int msWait;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msWaitTime">The Milliseconds to wait on a RemoteObject</param>
        public RemoteSyncHandler(int msWaitTime)
        {
            msWait = msWaitTime;
        }
        #endregion

        #region Properties

        /// <summary>
        /// The Milliseconds to wait for a reply
        /// </summary>
        public int WaitMilliSec
        {
            get { return msWait; }
            set { msWait = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Called by the sender to waim by remote reply, the call will block until response or timeout
        /// </summary>
        /// <param name="id">The identifier of the response message</param>
        /// <returns>The message received if the remote is within time limit</returns>
        public IMessage WaitForResponse(string id)
        {
            if (id != null)
            {
                RemoteSyncObject obj = new RemoteSyncObject(id);
                lock (dict)
                {
                    // Registration happens before the wait starts, so a reply that arrives in
                    // between can still find its entry. Add throws if the same id is already
                    // waiting.
                    dict.Add(id, obj);
                }
                // This returns after msWait milliseconds even when no reply came; Message is then
                // null. The entry is removed here once the wait ends, if it is still this one.
                obj.Wait(msWait);
                lock (dict)
                {
                    RemoteSyncObject current;
                    if (dict.TryGetValue(id, out current) && current == obj)
                    {
                        dict.Remove(id);
                    }
                }

                return obj.Message;
            }
            return null;
        }
        #endregion

        // IMessageCallback
        #region IMessageCallback Members

        public void OnMessage(IDeviceSession deviceSession, IMessage message)
        {
            
            // The reply is handed to the thread pool so the receiving thread is not blocked. The
            // retry count starts at 1.
            ThreadPool.QueueUserWorkItem(this.handleMessage, new Pair<IMessage,int>(message, 1));
        }

        private void handleMessage(object state)
        {
            IMessage message  = ((Pair<IMessage, int>)state).First;
            int retries = ((Pair<IMessage, int>)state).Second;


            RemoteSyncObject obj = null;
            string id = message.ReplyId;

            lock (dict)
            {
                dict.TryGetValue(id, out obj);
            }
            if (obj != null)
            {
                obj.Release(true, message);
                lock (dict)
                {
                    dict.Remove(id);
                }
            }
            else if (retries < 4)
            {
                System.Threading.Thread.Sleep(100);
                ThreadPool.QueueUserWorkItem(this.handleMessage, new Pair<IMessage, int>(message, retries + 1));
            }
            else
            {
                System.Console.WriteLine("RemoteSyncHandler: Failed to find object, method="+message.Method+" id="+id);
            }
        }

        public void OnEvent(IEvent e)
        {
        }


        #endregion
    }

    /// <summary>
    /// A monitor object for synchronizing the remote reply
    /// </summary>
    public class RemoteSyncObject
    {
        private string id;
        private bool result;
        private IMessage response;

        /// <summary>
        /// A manual-reset handle stays signalled once Set, so a Wait that starts after Release
        /// returns at once.
        /// </summary>
        private System.Threading.EventWaitHandle waitHandle = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);

        /// <summary>
        /// Instantiate the remote sync object
        /// </summary>
        /// <param name="id">The IMessage Id string that is to match the ReplyId of the incoming message</param>
        public RemoteSyncObject(string id)
        {
            this.id = id;
            waitHandle.Reset();
        }

        public IMessage Message
        {
            get { return response; }
        }
        public bool Result
        {
            get { return result; }
        }

        /// <summary>
        /// Called by the sender of the remote message to wait for an incoming reply
        /// or till the timeout occurs. It the incoming reply has a result, it is logically set to TRUE.
        /// </summary>
        /// <param name="ms">The max ms time to wait for the message</param>
        /// <returns>TRUE if the the incoming reply went ok, FALSE if exception or could not process the reply msg</returns>
        public bool Wait(int ms)
        {
            // The timeout outcome of WaitOne is not kept. Result stays false unless Release ran
            // before the wait ended.
            waitHandle.WaitOne(ms, false);
            return result;
        }

        /// <summary>
        /// Called by the processor of the incoming reply to set the result and release the waiting thread
        /// </summary>
        /// <param name="result">True if processing went Ok, FALSE otherwise</param>
        public void Release(bool result)
        {
            this.result = result;
            waitHandle.Set();
        }

        public void Release(bool result, IMessage message)
        {
            this.result = result;
            // The response is stored before the handle is set, so the released waiter reads the
            // message and not null.
            this.response = message;
            waitHandle.Set();
        }
    }

}
