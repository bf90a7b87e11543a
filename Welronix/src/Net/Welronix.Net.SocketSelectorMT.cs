/*
 * Keeps a registry of sockets, each paired with a SocketInfo holding its handler and its read,
 * write, suspended and busy flags, and hands socket readiness to thread-pool workers. Callers
 * register sockets with AddSocket or AddSockets and then call Poll repeatedly: it runs
 * Socket.Select over the eligible sockets and queues an error, read or write worker for each ready
 * one. CheckSockets separately queues a liveness probe for sockets idle too long. Busy is set
 * before a worker is queued and cleared when it finishes, so Poll and CheckSockets skip the socket
 * meanwhile. The dictionary is guarded by a ReaderWriterLock, always acquired with an infinite
 * (-1) timeout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Welronix.Log;

namespace Welronix.Net {
    public sealed class SocketSelectorMT {
        private Logger log;
        /// <summary>
        /// SocketInfo is a reference type (its Busy is assigned through the indexer), so flags
        /// changed on a looked-up value change the stored entry.
        /// </summary>
        private Dictionary<Socket,SocketInfo> sockets = new Dictionary<Socket, SocketInfo>();
        private ReaderWriterLock socketsLock = new ReaderWriterLock();
        /// <summary>
        /// Instance fields reused by every Poll call: they are cleared at its start, filled with
        /// candidates, then trimmed by Select to the ready sockets.
        /// </summary>
        private ArrayList testReadSockets = new ArrayList();
        private ArrayList testWriteSockets = new ArrayList();
        private ArrayList testErrorSockets = new ArrayList();

        public SocketSelectorMT(Logger log) {
            this.log = log;
        }

        /// <summary>
        /// Returns true when at least one socket was found readable or writable; a socket that only
        /// reports an error is still dispatched but doesn't make the result true.
        /// </summary>
        public bool Poll(int timeout, bool testRead, bool testWrite, bool testError) {
            bool hasactivity = false;
            testReadSockets.Clear();
            testWriteSockets.Clear();
            testErrorSockets.Clear();
            bool doselect=false;
            socketsLock.AcquireReaderLock(-1);
            try {
                if (sockets.Count > 0) {
                    foreach (KeyValuePair<Socket,SocketInfo> kv in sockets) {
                        // Only idle, unsuspended, connected sockets are offered to Select; the
                        // error list takes every such socket, while the read and write lists also
                        // need the socket's own flag.
                        if (!kv.Value.Busy && !kv.Value.Suspended && kv.Key.Connected) {
                            if (testRead && kv.Value.TryRead) testReadSockets.Add(kv.Key); 
                            if (testWrite && kv.Value.TryWrite) testWriteSockets.Add(kv.Key);
                            if (testError) testErrorSockets.Add(kv.Key);
                        }
                    }
                    // Socket.Select throws when all three lists are empty, so it runs only when at
                    // least one list has an entry.
                    if ((testReadSockets.Count > 0 || testErrorSockets.Count > 0 || testWriteSockets.Count > 0)) {
                        // timeout is in milliseconds and Select takes microseconds, e.g. 50
                        // becomes 50000. Select runs while the reader lock is held, so Add, Remove
                        // and flag changes wait up to this long.
                        Socket.Select(testReadSockets,testWriteSockets,testErrorSockets,timeout*1000);
                        doselect=true;
                    }
                }
            }
            finally {
                socketsLock.ReleaseReaderLock();
            }

            // Dispatch happens after the lock is released, and each socket is looked up again
            // because it may have been removed meanwhile; a socket no longer registered is removed
            // and closed. Errors go first, then reads, then writes.
            if (doselect) {
                if (testErrorSockets!=null && testErrorSockets.Count > 0) {
                    foreach (Socket s in testErrorSockets) {
                        SocketInfo info = GetSocketInfo(s);
                        if (info != null) {
                            // Error dispatch doesn't check Busy; once it marks a socket busy, the
                            // read and write checks below skip that socket unless the error worker
                            // has already finished.
                            MTStartError(info, s);
                        } else {
                            log.Debug("SocketSelector.Poll", "Failed to find SocketInfo, process=testerror socket=" + s);
                            KillSocket(s);
                        }
                    }
                }

                if (testReadSockets!=null && testReadSockets.Count > 0) {
                    foreach (Socket s in testReadSockets) {
                        SocketInfo info = GetSocketInfo(s);
                        if (info != null) {
                            // If a socket is both readable and writable, the read worker sets
                            // Busy, so the write pass skips it this round but still reports
                            // activity.
                            if (!info.Busy) MTStartRead(info, s);
                            hasactivity = true;
                        } else {
                            log.Debug("SocketSelector.Poll", "Failed to find SocketInfo, process=testread socket=" + s);
                            KillSocket(s);
                        }
                    }
                }

                if (testWriteSockets!=null && testWriteSockets.Count > 0) {
                    foreach (Socket s in testWriteSockets) {
                        SocketInfo info = GetSocketInfo(s);
                        if (info != null) {
                            if (!info.Busy) MTStartWrite(info, s);
                            hasactivity = true;
                        } else {
                            log.Debug("SocketSelector.Poll", "Failed to find SocketInfo, process=testwrite socket=" + s);
                            KillSocket(s);
                        }
                    }
                }
            }
            return hasactivity;
        }

        /// <summary>
        /// Sockets that are neither busy nor suspended and have been idle longer than
        /// lastActivitySeconds are collected under the reader lock, then probed after it is
        /// released. Disconnected sockets aren't filtered out here; the probe reports them as
        /// errors.
        /// </summary>
        public int CheckSockets(int lastActivitySeconds) {
            int checkcount = 0;
            List<KeyValuePair<Socket, SocketInfo>> checklist = new List<KeyValuePair<Socket, SocketInfo>>();
            int suspendCount = 0;
            int busyCount = 0;

            socketsLock.AcquireReaderLock(-1);
            try {
                if (sockets.Count > 0) {
                    foreach (KeyValuePair<Socket,SocketInfo> kv in sockets) {
                        if (!kv.Value.Busy && !kv.Value.Suspended) {
                            if (kv.Value.GetSecondsSinceLastActivity() > lastActivitySeconds) {
                                checklist.Add (new KeyValuePair<Socket, SocketInfo> (kv.Key, kv.Value));
                            } 
                        } else {
                            // These counts only feed the debug line below.
                            suspendCount += kv.Value.Suspended ? 1 : 0;
                            busyCount += kv.Value.Busy ? 1 : 0;
                        }
                    }
                }
            }
            catch(Exception ex) {
                log.Exception("SocketSelectorMT.CheckSockets", ex.ToString());
            }
            finally {
                socketsLock.ReleaseReaderLock();
            }

            if (sockets.Count > 0) {
                log.Debug("SocketSelector.CheckSockets", "Checking, SocketsCount=" + sockets.Count + " InCheckList=" + checklist.Count + 
                                   " HasSuspendedFlag=" + suspendCount + " HasBusyFlag=" + busyCount);                
                foreach (KeyValuePair<Socket, SocketInfo> kv in checklist) {
                    MTStartCheck(kv);
                }
            }

            return checkcount;
        }

        /// <summary>
        /// Busy is set before queueing so a later Poll or CheckSockets skips the socket, and reset
        /// if queueing throws so the socket isn't left excluded. Unlike the other start methods,
        /// this one leaves LastActive unchanged, so a socket that stays idle is probed again on
        /// every CheckSockets call.
        /// </summary>
        void MTStartCheck(KeyValuePair<Socket,SocketInfo> kv) {
            try {
                kv.Value.Busy = true;
                ThreadPool.QueueUserWorkItem(new WaitCallback(MTCheck), kv);
            }
            catch (Exception ex) {
                log.Exception("SocketSelectorMT.MTStartCheck", ex.Message);
                kv.Value.Busy = false;
            }
        }
        /// <summary>
        /// Reports ErrorState when the socket is disconnected or when the probe send fails.
        /// </summary>
        void MTCheck(Object o) {
            Socket s = null;
            SocketInfo info = null;
            try {
                KeyValuePair<Socket,SocketInfo> kv = (KeyValuePair<Socket,SocketInfo>)o;
                s = kv.Key;
                info = kv.Value;

                bool geterror = false;
                if (!s.Connected) { 
                    geterror = true;
                } else {
                    try {
                        byte[] buffer = new byte[1];
                        // Sends zero bytes from the one-byte buffer, so nothing goes on the wire;
                        // the call only tests whether the socket still accepts a send.
                        s.Send(buffer, 0, SocketFlags.None);
                    }
                    catch (SocketException ex) {
                        // Every SocketException except native code 10035 counts as an error.
                        if (!ex.NativeErrorCode.Equals(10035)) geterror = true;
                    }
                }
                if(geterror) info.Handler.ErrorState(s);
            }
            catch (Exception ex){
                log.Exception("SocketSelectorMT.MTCheck", ex.Message);
                if (info != null && s!= null) info.Handler.ErrorState(s);
            }
            finally {
                // Runs on success and failure alike, so the socket becomes eligible for Poll and
                // CheckSockets again.
                if(info!=null) info.Busy = false;
            }
        }

        /// <summary>
        /// Marks the socket busy and records the time as its last activity before queueing; on a
        /// queueing failure Busy is cleared again.
        /// </summary>
        void MTStartError(SocketInfo info, Socket s) {
            try {
                info.Busy = true;
                info.LastActive = System.DateTime.Now;
                ThreadPool.QueueUserWorkItem(new WaitCallback(MTError), new KeyValuePair<Socket,SocketInfo>(s, info));
            }
            catch (Exception ex) {
                log.Exception("SocketSelectorMT.MTStartError", ex.Message);
                info.Busy = false;
            }
        }
        /// <summary>
        /// An exception from the handler is only logged; unlike the read and write workers, this
        /// one doesn't call ErrorState a second time.
        /// </summary>
        void MTError(Object o) {
            Socket s = null;
            SocketInfo info = null;
            try {
                KeyValuePair<Socket,SocketInfo> kv = (KeyValuePair<Socket,SocketInfo>)o;
                s = kv.Key;
                info = kv.Value;

                info.Handler.ErrorState(s);
            }
            catch (Exception ex){
                log.Exception("SocketSelectorMT.MTError", ex.Message);
            }
            finally {
                if(info!=null) info.Busy = false;
            }
        }

        void MTStartRead(SocketInfo info, Socket s) {
            try {
                info.Busy = true;
                info.LastActive = System.DateTime.Now;
                ThreadPool.QueueUserWorkItem(new WaitCallback(MTRead), new KeyValuePair<Socket,SocketInfo>(s, info));
            }
            catch (Exception ex) {
                log.Exception("SocketSelectorMT.MTStartRead", ex.Message);
                info.Busy = false;
            }
        }
        
        /// <summary>
        /// A handler exception during a read is logged with its stack trace and turned into an
        /// ErrorState call on the same socket.
        /// </summary>
        void MTRead(Object o) {
            Socket s = null;
            SocketInfo info = null;
            try {
                KeyValuePair<Socket,SocketInfo> kv = (KeyValuePair<Socket,SocketInfo>)o;
                s = kv.Key;
                info = kv.Value;

                info.Handler.ReadyRead(s);
            }
            catch (Exception ex){
                log.Exception("SocketSelectorMT.MTRead", ex.Message + " Stack="+ex.StackTrace);
                if (info != null && s!= null) info.Handler.ErrorState(s);
            }
            finally {
                if(info!=null) info.Busy = false;
            }
        }

        void MTStartWrite(SocketInfo info, Socket s) {
            try {
                info.Busy = true;
                info.LastActive = System.DateTime.Now;
                ThreadPool.QueueUserWorkItem(new WaitCallback(MTWrite), new KeyValuePair<Socket,SocketInfo>(s, info));
            }
            catch (Exception ex) {
                log.Exception("SocketSelectorMT.MTStartWrite", ex.Message);
                info.Busy = false;
            }
        }

        /// <summary>
        /// A handler exception during a write is logged and turned into an ErrorState call on the
        /// same socket.
        /// </summary>
        void MTWrite(Object o) {
            Socket s = null;
            SocketInfo info = null;
            try {
                KeyValuePair<Socket,SocketInfo> kv = (KeyValuePair<Socket,SocketInfo>)o;
                s = kv.Key;
                info = kv.Value;

                info.Handler.ReadyWrite(s);
            }
            catch (Exception ex){
                log.Exception("SocketSelectorMT.MTWrite", ex.Message);
                if (info != null && s!= null) info.Handler.ErrorState(s);
            }
            finally {
                if(info!=null) info.Busy = false;
            }
        }

        /// <summary>
        /// Removes the socket from the registry before closing it, so no later Poll picks it up;
        /// exceptions from either step are logged, not rethrown.
        /// </summary>
        void KillSocket(Socket s) {
            try {
                log.Debug("SocketSelector.KillSocket", "Terminating, socket=" + s);
                RemoveSocket(s);
                s.Close();
            }
            catch (Exception ex) {
                log.Exception("SocketSelector.KillSocket", ex.ToString());
            }
        }

        /// <summary>
        /// Only empties the registry under the writer lock; the sockets themselves are not closed
        /// here.
        /// </summary>
        public void Release() {
            socketsLock.AcquireWriterLock(-1);
            try {
                sockets.Clear();
            }
            finally {
                socketsLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Returns null for a socket that isn't registered.
        /// </summary>
        public SocketInfo GetSocketInfo(Socket s) {
            SocketInfo info = null;
            socketsLock.AcquireReaderLock(-1);
            try {
                sockets.TryGetValue(s, out info);
            }
            finally {
                socketsLock.ReleaseReaderLock();
            }
            return info;
        }

        /// <summary>
        /// A handler is not checked here; registering the same socket twice makes Dictionary.Add
        /// throw ArgumentException.
        /// </summary>
        public void AddSocket(Socket socket, ISocketHandler handler, bool tryRead, bool tryWrite) {
            if (socket == null) throw new ArgumentNullException("socket", "was null");

            socketsLock.AcquireWriterLock(-1);
            try {
                sockets.Add(socket, new SocketInfo(handler, tryRead, tryWrite));
            }
            finally {
                socketsLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for an empty array too. All entries share one handler and
        /// flag set; if Add throws partway, the sockets added before it stay registered.
        /// </summary>
        public void AddSockets(Socket[] socketList, ISocketHandler handler, bool tryRead, bool tryWrite) {
            if (socketList == null || socketList.Length < 1) throw new ArgumentNullException("socketList", "was null or empty");

            socketsLock.AcquireWriterLock(-1);
            try {
                foreach (Socket socket in socketList) {
                    sockets.Add(socket, new SocketInfo(handler, tryRead, tryWrite));
                }
            }
            finally {
                socketsLock.ReleaseWriterLock();
            }

        }
        /// <summary>
        /// Null or unregistered sockets are ignored rather than reported.
        /// </summary>
        public void RemoveSocket(Socket s) {
            if (s == null) return;

            socketsLock.AcquireWriterLock(-1);
            try {
                if (sockets.ContainsKey(s)) sockets.Remove(s);
            }
            finally {
                socketsLock.ReleaseWriterLock();
            }
        }
        public void RemoveSockets(Socket[] socketList) {
            if (socketList == null || socketList.Length < 1) return;

            socketsLock.AcquireWriterLock(-1);
            try {
                foreach (Socket socket in socketList) {
                    if (sockets.ContainsKey(socket)) sockets.Remove(socket);
                }
            }
            finally {
                socketsLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Replaces all three flags in one step under the writer lock; returns false, changing
        /// nothing, when the socket isn't registered.
        /// </summary>
        public bool SetFlags(Socket socket, bool tryRead, bool tryWrite, bool suspend) {
            bool ok = false;
            if (socket == null) throw new ArgumentNullException("socket", "was null");

            socketsLock.AcquireWriterLock(-1);
            try {
                if (sockets.ContainsKey(socket)) {
                    SocketInfo info = sockets[socket];
                    info.TryRead = tryRead;
                    info.TryWrite = tryWrite;
                    info.Suspended = suspend;
                    ok = true;
                }
            }
            finally {
                socketsLock.ReleaseWriterLock();
            }
            return ok;
        }
        /// <summary>
        /// Sets Busy under the writer lock; an unregistered socket is left alone.
        /// </summary>
        void SetBusy(Socket socket, bool enable) {
            if (socket == null) throw new ArgumentNullException("socket", "was null");

            socketsLock.AcquireWriterLock(-1);
            try {
                if (sockets.ContainsKey(socket)) {
                    sockets[socket].Busy = enable;
                }
            }
            finally {
                socketsLock.ReleaseWriterLock();
            }
        }
        /// <summary>
        /// A suspended socket is left out of both Poll and CheckSockets until Resume; unregistered
        /// sockets are ignored.
        /// </summary>
        public void Suspend(Socket socket) {
            if (socket == null) throw new ArgumentNullException("socket", "was null");

            socketsLock.AcquireWriterLock(-1);
            try {
                if (sockets.ContainsKey(socket)) {
                    sockets[socket].Suspended = true;
                }
            }
            finally {
                socketsLock.ReleaseWriterLock();
            }
        }
        public void Resume(Socket socket) {
            if (socket == null) throw new ArgumentNullException("socket", "was null");

            socketsLock.AcquireWriterLock(-1);
            try {
                if (sockets.ContainsKey(socket)) {
                    sockets[socket].Suspended = false;
                }
            }
            finally {
                socketsLock.ReleaseWriterLock();
            }
        }

        public int Count {
            get {
                socketsLock.AcquireReaderLock(-1);
                try {
                    return sockets.Count;
                }
                finally {
                    socketsLock.ReleaseReaderLock();
                }
            }
        }
    }
}
