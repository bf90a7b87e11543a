/*
 * Wraps a Socket so that non-blocking conditions come back as plain results instead of exceptions:
 * Accept returns null and Send returns 0 on WouldBlock, Connect swallows in-progress codes, and
 * Receive turns a reset or unconnected socket into 0 with an error name. The ReceiveOnBuffer
 * overloads read from the socket or from an SslStream over it, and queue each non-empty read as a
 * SocketBuffer. Consumers drain that queue with DequeueSocketBuffer, and every access to it locks
 * the queue object itself. Close clears the queue and releases the socket. After that,
 * CheckDisposed makes most operations throw, while equality stays keyed to the released socket.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Collections.Generic;

namespace Welronix.Net
{
    /// <summary>
    /// A non-blocking socket.
    /// Adds additional methods to the standard CLR Socket class.
    /// </summary>
    public class NoBlockSocket: IDisposable
    {
        #region Fields
        /// <summary>
        /// Null after Close; CheckDisposed treats null as disposed.
        /// </summary>
        protected Socket socket = null;
        /// <summary>
        /// The socket released by Close, kept so equality and the hash code stay the same.
        /// </summary>
        private Socket closedSocket = null;
        /// <summary>
        /// Written through the out parameter of the four-argument Receive overload: null after a
        /// successful read, otherwise the SocketError name.
        /// </summary>
        protected string lastReadError = null;
        /// <summary>
        /// Snapshot taken at construction. The setter changes only this field, not the socket, and
        /// Accept copies the value onto each accepted socket.
        /// </summary>
        protected int receiveBufferSize = 0;
        /// <summary>
        /// Snapshot taken at construction; setting it does not change the wrapped socket.
        /// </summary>
        protected int sendBufferSize = 0;
        /// <summary>
        /// Filled by the receive methods and drained by consumers, so every access locks this queue
        /// object.
        /// </summary>
        protected Queue<SocketBuffer> socketBuffers = new Queue<SocketBuffer>();
        #endregion

        #region Constructors
        protected NoBlockSocket() {}
        /// <summary>
        /// Reads both buffer sizes from the socket, so sizes set on the socket beforehand, as
        /// Create does, are captured.
        /// </summary>
        protected NoBlockSocket(Socket socket)
        {
            this.socket = socket;
            this.receiveBufferSize = socket.ReceiveBufferSize;
            this.sendBufferSize = socket.SendBufferSize;
        }
        #endregion

        #region Properties
        public Socket Socket => socket;

        public int ReceiveBufferSize
        {
            get => receiveBufferSize;
            set => receiveBufferSize = value;
        }

        public int SendBufferSize
        {
            get => sendBufferSize;
            set => sendBufferSize = value;
        }

        /// <summary>
        /// The count is read under the lock but can change as soon as the lock is released, so a
        /// following DequeueSocketBuffer may still return null.
        /// </summary>
        public bool HasSocketBuffers => NumSocketBuffers > 0;

        public int NumSocketBuffers
        {
            get { lock (socketBuffers) { return socketBuffers.Count; } }
        }

        /// <summary>
        /// Returns the last read error given by a Receive operation.
        /// </summary>
        public string LastReadError => lastReadError;

        #endregion
        #region 消息进栈和出栈

        /// <summary>
        /// Stores the array reference, not a copy; only the first len bytes are meaningful.
        /// </summary>
        public void EnqueueSocketBuffer(byte[] data, int len)
        {
            lock (socketBuffers)
            {
                socketBuffers.Enqueue(new SocketBuffer(data, len));
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the queue is empty.
        /// </summary>
        public SocketBuffer DequeueSocketBuffer()
        {
            SocketBuffer buffer = null;
            lock (socketBuffers)
            {
                if (socketBuffers.Count > 0)
                {
                    buffer = socketBuffers.Dequeue();
                }
            }
            return buffer;
        }
        #endregion
        #region IDisposable Members
        /// <summary>
        /// Closes the socket and cleans up.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
        }
        #endregion
        #region Public Methods

        protected void CheckDisposed()
        {
            if (socket == null) throw new ObjectDisposedException("NoBlockSocket");
        }
        public static NoBlockSocket Create(Socket socket)
        {
            return Create(socket, 0);
        }
        /// <summary>
        /// A bufferSize of zero or less leaves the socket's sizes unchanged. A positive one is
        /// applied to both directions before wrapping, so the constructor's snapshot reflects it.
        /// </summary>
        public static NoBlockSocket Create(Socket socket, int bufferSize)
        {
            if (bufferSize > 0)
            {
                socket.ReceiveBufferSize = bufferSize;
                socket.SendBufferSize = bufferSize;
            }
            return new NoBlockSocket(socket);
        }
        /// <summary>
        /// Null means no connection was pending (WouldBlock); other socket errors propagate. The
        /// new socket takes this listener's stored receive size, for example 65536, and Create then
        /// snapshots that value.
        /// </summary>
        public NoBlockSocket Accept()
        {
            CheckDisposed();
            Socket acceptedSocket = null;
            try
            {
                acceptedSocket = socket.Accept();
                acceptedSocket.ReceiveBufferSize = receiveBufferSize;
            }
            catch (SocketException ex)
            {
                System.Net.Sockets.SocketError t = ex.SocketErrorCode;
                if (t == SocketError.WouldBlock) return null;
                throw;
            }
            return NoBlockSocket.Create(acceptedSocket);
        }
        public void Bind(IPEndPoint localEndpoint)
        {
            CheckDisposed();
            socket.Bind(localEndpoint);
        }
        /// <summary>
        /// A second call only clears the already empty queue, since socket is then null. Keeping
        /// the released socket in closedSocket preserves the equality and hash code of wrappers
        /// stored in collections.
        /// </summary>
        public void Close()
        {
            lock (socketBuffers)
            {
                socketBuffers.Clear();
            }
            if (socket != null)
            {
                closedSocket = socket;
                socket.Close();
                socket = null;
            }
        }
        /// <summary>
        /// WouldBlock and the in-progress codes mean the connect is still under way, so the method
        /// returns without knowing whether it will succeed; every other error propagates.
        /// </summary>
        public void Connect(IPEndPoint remoteEndpoint)
        {
            CheckDisposed();
            try
            {
                socket.Connect(remoteEndpoint);
            }
            catch (SocketException ex)
            {
                switch (ex.SocketErrorCode)
                {
                    case SocketError.WouldBlock:
                    case SocketError.InProgress:
                    case SocketError.AlreadyInProgress:
                        break;
                    default:
                        throw;
                }
            }
        }
        public void Listen(int backlog)
        {
            CheckDisposed();
            socket.Listen(backlog);
        }
        /// <summary>
        /// A reset or unconnected socket returns 0, the same as an orderly close, so callers tell
        /// them apart by error. Every other code, WouldBlock included, is rethrown after error is
        /// set.
        /// </summary>
        public int Receive(byte[] buffer, int offset, int length, SocketFlags socketFlags, out string error)
        {
            CheckDisposed();
            int result = 0;
            try
            {
                result = socket.Receive(buffer, offset, length, socketFlags);
                error = null;
            }
            catch (SocketException ex)
            {
                System.Net.Sockets.SocketError t = ex.SocketErrorCode;
                error = t.ToString();
                switch (ex.SocketErrorCode)
                {
                    case SocketError.ConnectionReset:
                    case SocketError.NotConnected:
                        return 0;
                    default:
                        throw;
                }
            }
            return result;
        }
        public int Receive(byte[] buffer, int offset, int length, SocketFlags socketFlags)
        {
            // Keeps the outcome in lastReadError for LastReadError.
            return Receive(buffer, offset, length, socketFlags, out lastReadError);
        }
        /// <summary>
        /// A fresh array per call keeps queued buffers from being overwritten by later reads;
        /// nothing is queued when Receive returns 0.
        /// </summary>
        public int ReceiveOnBuffer(int length, SocketFlags socketFlags)
        {
            int result = 0;
            try
            {
                var buffer = new byte[length];
                result = Receive(buffer, 0, length, socketFlags);
                if (result > 0)
                {
                    EnqueueSocketBuffer(buffer, result);
                }
            }
            catch (SocketException)
            {
                throw;
            }
            return result;
        }
        /// <summary>
        /// Reads once from the stream, so the queued bytes are the stream's decrypted data rather
        /// than raw socket bytes.
        /// </summary>
        public int ReceiveOnBuffer(SslStream stream, int readMax)
        {
            int result = 0;
            try
            {
                var buffer = new byte[readMax];
                result = stream.Read(buffer, 0, readMax);
                if (result > 0)
                {
                    if (buffer.Length < result)
                    {
                        Array.Resize(ref buffer, result);
                    }
                    EnqueueSocketBuffer(buffer, result);
                }
            }
            catch (SocketException)
            {
                throw;
            }
            return result;
        }
        /// <summary>
        /// Keeps reading into one buffer while the underlying socket reports Available bytes. It
        /// stops when the buffer fills or readTimeout milliseconds have passed, and since time is
        /// checked only between reads, a blocking Read can run past the limit. For example, readMax
        /// 4096 with reads of 1000 then 500, followed by Available 0, queues one 1500-byte buffer.
        /// </summary>
        public int ReceiveOnBuffer(SslStream stream, int readMax, int readTimeout)
        {
            int result = 0;
            try
            {
                var buffer = new byte[readMax];
                var startTime = DateTime.Now;

                do
                {
                    result += stream.Read(buffer, result, readMax - result);
                    if (result >= readMax)
                        break;

                    if (Available <= 0)
                        break;

                    TimeSpan span = DateTime.Now.Subtract(startTime);
                    if (span.TotalMilliseconds >= readTimeout)
                        break;
                } while (true);

                if (result > 0)
                {
                    if (buffer.Length < result)
                    {
                        Array.Resize(ref buffer, result);
                    }
                    EnqueueSocketBuffer(buffer, result);
                }
            }
            catch (SocketException)
            {
                throw;
            }
            return result;
        }
        /// <summary>
        /// WouldBlock yields 0 bytes sent, so the caller must retry the whole range; a partial send
        /// returns the smaller count.
        /// </summary>
        public int Send(byte[] buffer, int offset, int length, SocketFlags socketFlags)
        {
            CheckDisposed();
            int result = 0;
            try
            {
                result = socket.Send(buffer, offset, length, socketFlags);
            }
            catch (SocketException ex)
            {
                System.Net.Sockets.SocketError t = ex.SocketErrorCode;
                if (t != SocketError.WouldBlock) throw;
            }
            return result;
        }
        #endregion
        #region Properties
        public int Available
        {
            get { CheckDisposed(); return socket.Available; }
        }
        public int Handle
        {
            // The native handle is narrowed to 32 bits.
            get { CheckDisposed(); return socket.Handle.ToInt32(); }
        }
        #endregion
        #region Overrides
        /// <summary>
        /// The format is address:port[handle]. "EXCEPTION" covers cases such as an unconnected
        /// socket with no remote endpoint, and "NULL" means closed.
        /// </summary>
        public override string ToString()
        {
            string text;
            if (socket != null)
            {
                try
                {
                    IPEndPoint endpoint = (IPEndPoint)socket.RemoteEndPoint;
                    text = string.Format("{0}:{1}[{2}]", endpoint.Address.ToString(), endpoint.Port.ToString(), socket.Handle.ToInt32());
                }
                catch (Exception)
                {
                    text = "EXCEPTION";
                }
            }
            else
            {
                text = "NULL";
            }
            return text;
        }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            NoBlockSocket s = obj as NoBlockSocket;
            if (s == null) return false;
            // Two wrappers around the same Socket compare equal, before or after Close; a wrapper
            // that never had a socket equals only itself.
            return Identity == null ? ReferenceEquals(this, s) : Identity.Equals(s.Identity);
        }
        public override int GetHashCode()
        {
            return Identity == null ? base.GetHashCode() : Identity.GetHashCode();
        }
        /// <summary>
        /// Falls back to the released socket so identity survives Close.
        /// </summary>
        private Socket Identity => socket ?? closedSocket;
        #endregion
    }
}
