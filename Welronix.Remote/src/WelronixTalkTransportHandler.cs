/*
 * Moves WelronixTalk messages over a pair of streams in both directions. Start launches a reader
 * thread that parses framed headers and hands each chunk to the thread pool, where chunks are
 * reassembled per transport id. Finished messages are decompressed, checksum-checked, deserialized
 * and passed to the abstract ProcessTransport. A writer thread drains a deque of header and chunk
 * pairs that Write fills, after Write has compressed large payloads and split them into chunks. A
 * semaphore counts the queued chunks so the writer sleeps while nothing is waiting. rtVersion,
 * given to the constructor or learned from each inbound header, decides which header format Write
 * produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welronix.Net;
using System.IO;
using System.Threading;
using Welronix.Net.Transport;
using Welronix.Log;
using Welronix.Collection;
using Welronix.Util;
using Welronix.Remote.Session;
using Welronix.Checksum;
using Welronix.Compression;
using Welronix.Serialization;

namespace Welronix.Remote
{
    public abstract class WelronixTalkTransportHandler : IRTActivityCallback
    {
        /// <summary>
        /// Size of one chunk on the wire including its header; Write subtracts the header size to
        /// get the payload room per chunk.
        /// </summary>
        public static int DefaultTransportSplitSize = 8 * 1024;

        /// <summary>
        /// 8192 - 56 = 8136, the payload room of one v2 chunk, so with the defaults a payload that
        /// fits in a single v2 chunk is not compressed.
        /// </summary>
        public static int DefaultCompressThreshhold = WelronixTalkTransportHandler.DefaultTransportSplitSize - 56;

        /// <summary>
        /// Welronix-Talk protocol version, set from header read
        /// </summary>
        protected int rtVersion = 0;

        /// <summary>
        /// Set by Start and cleared by Close or when the reader ends. Both thread loops run while
        /// it is true, and their exception handlers use it to tell a shutdown from a failure.
        /// </summary>
        protected bool running = false;

        protected Logger log;

        protected String name;

        protected long identifier;

        private Thread reader;

        private Thread writer;

        protected int compressThreshhold = WelronixTalkTransportHandler.DefaultCompressThreshhold;

        protected int transportSplitSize = WelronixTalkTransportHandler.DefaultTransportSplitSize;

        protected Stream readStream;

        protected Stream writeStream;

        /// <summary>
        /// Source of transport ids. Each Write takes one id for all chunks of a message, and the
        /// receiving side groups chunks by that id.
        /// </summary>
        private SafeLong idCount = new SafeLong(0);

        /// <summary>
        /// Start handshake: the writer sets startReadWaitHandle once it runs, the reader waits for
        /// it and then sets startWaitHandle, which Start waits for, so Start returns only after
        /// both threads are up.
        /// </summary>
        private EventWaitHandle startWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        private EventWaitHandle startReadWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Counts chunks waiting in outbound: Write releases once per chunk queued and the writer
        /// waits once per chunk it takes.
        /// </summary>
        private Semaphore writeBlock;

        /// <summary>
        /// Messages still being received, keyed by transport id. The reader thread adds them and
        /// pool threads remove them when complete, always under a lock on the dictionary.
        /// </summary>
        private Dictionary<long, WelronixTalkTransportItem> inbound = new Dictionary<long, WelronixTalkTransportItem>();

        /// <summary>
        /// Chunks waiting to be written, each a header with its payload; single-chunk priority
        /// messages are pushed at the front.
        /// </summary>
        private Deque<Pair<RTHeader, byte[]>> outbound = new Deque<Pair<RTHeader, byte[]>>();

        /// <summary>
        /// Traffic counters shown by ToString: bytes count header and body bytes, packets count
        /// chunks, and transport counts whole messages.
        /// </summary>
        protected SafeLong bytesIn = new SafeLong(0);

        protected SafeLong bytesOut = new SafeLong(0);

        protected SafeLong packetsIn = new SafeLong(0);

        protected SafeLong packetsOut = new SafeLong(0);

        protected SafeLong transportIn = new SafeLong(0);

        protected SafeLong transportOut = new SafeLong(0);

        protected SafeLong compressedOut = new SafeLong(0);

        protected SafeLong compressedIn = new SafeLong(0);

        /// <summary>
        /// Only stores settings; no threads run until Start is called. A version of 0 makes Write
        /// refuse to send until the reader has seen a header.
        /// </summary>
        public WelronixTalkTransportHandler(Logger log, String name, long identifier, int version)
        {
            this.rtVersion = version;
            this.log = log;
            this.name = name;
            this.identifier = identifier;
        }

        /// <summary>
        /// Passes version 0 and starts at once, so this side can only send after the peer's first
        /// header has set rtVersion.
        /// </summary>
        public WelronixTalkTransportHandler(Logger log, Stream readStream, Stream writeStream, String name, long identifier)
            : this(log, name, identifier, 0)
        {
            try
            {
                this.Start(readStream, writeStream);
            }
            catch (Exception e)
            {
                throw e;
            }

        }

        /// <summary>
        /// Progress hook with the chunk size, the bytes done and the total, called from the writer
        /// thread and from pool threads; the base does nothing.
        /// </summary>
        public virtual void OnActivity(RTActivity act, int size, int processedsize, int totalsize) { }

        public bool Running { get { return this.running; } }

        public int CompressThreshhold
        {
            get { return this.compressThreshhold; }
            set { this.compressThreshhold = value; }
        }

        public int TransportSplitSize
        {
            get { return this.transportSplitSize; }
            set { this.transportSplitSize = value; }
        }

        public Stream ReadStream
        {
            get { return this.readStream; }
            set { this.readStream = value; }
        }

        public Stream WriteStream
        {
            get { return this.writeStream; }
            set { this.writeStream = value; }
        }

        /// <summary>
        /// Produces name[identifier] OUT:messages/bytes IN:messages/chunks/readable bytes Run:flag,
        /// which the log messages embed.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0}[{7}] OUT:{1}/{2} IN:{3}/{4}/{5} Run:{6}", this.name,
                                    this.transportOut.Value, this.bytesOut.Value, 
                                    this.transportIn.Value, this.packetsIn.Value, this.bytesIn.Value.ToReadableSize(), this.running.ToString(),
                                    this.identifier.ToString());
        }

        /// <summary>
        /// Must be called with both streams before Write. It resets the handshake events so this
        /// Start waits for its own threads instead of passing through on signals from an earlier
        /// run, and it blocks until both threads are running.
        /// </summary>
        public void Start(Stream readStream, Stream writeStream)
        {
            if (this.log != null)
            {
                this.log.Debug("WelronixTalkTransportHandler.Start", "Starting read/write threads, handler=" + this);
            }

            this.running = true;
            this.readStream = readStream;
            this.writeStream = writeStream;

            // A fresh semaphore with count 0, so the writer blocks until Write queues a chunk.
            this.writeBlock = new Semaphore(0, Int32.MaxValue);

            this.startReadWaitHandle.Reset();
            this.startWaitHandle.Reset();

            this.reader = new Thread(Inbound);
            this.reader.Name = "WelronixTransport Reader";
            this.reader.Start();

            this.writer = new Thread(Outbound);
            this.writer.Name = "WelronixTransport Writer";
            this.writer.Start();

            this.startWaitHandle.WaitOne();

            if (this.log != null)
            {
                this.log.Debug("WelronixTalkTransportHandler.Start", "Done, handler=" + this);
            }
        }

        /// <summary>
        /// Clears running first so the thread loops end and their exception handlers, seeing
        /// running false, neither log nor call Close again. Each step has its own try so one
        /// failing dispose does not stop the rest; queued and half-received messages are discarded.
        /// </summary>
        public virtual void Close(string reason)
        {
            if (this.log != null)
            {
                this.log.Debug("WelronixTalkTransportHandler.Close", "Closing, handler=" + this + " reason=" + reason);
            }

            this.running = false;

            try
            {
                //close readThread
                if (this.reader != null)
                {
                    // A thread that calls Close from its own exception handler has already set its
                    // field to null, so it is never asked to abort itself here.
                    try
                    {
                        if (this.reader.IsAlive)
                        {
                            this.reader.Abort();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    this.reader = null;
                }

                //close readStream
                if (this.readStream != null)
                {
                    try
                    {
                        this.readStream.Dispose();
                    }
                    catch (Exception) { }

                    this.readStream = null;
                }

                //close writeThread
                if (this.writer != null)
                {
                    try
                    {
                        if (this.writer.IsAlive)
                        {
                            this.writer.Abort();
                        }
                    }
                    catch (Exception) { }

                    this.writer = null;
                }

                //close writeStream
                if (this.writeStream != null)
                {
                    try
                    {
                        this.writeStream.Dispose();
                    }
                    catch (Exception) { }

                    this.writeStream = null;
                }

                //close writeBlock
                if (this.writeBlock != null)
                {
                    try
                    {
                        this.writeBlock.Close();
                    }
                    catch (Exception) { }

                    this.writeBlock = null;
                }

                lock (this.inbound)
                {
                    this.inbound.Clear();
                }

                lock (this.outbound)
                {
                    this.outbound.Clear();
                }
            }
            catch (Exception e)
            {
                if (this.log != null)
                {
                    this.log.Exception("WelronixTalkTransportHandler.Close", e.Message);
                }
            }
        }

        /// <summary>
        /// Reader loop: waits for the writer's start signal, then reads frames one after another.
        /// Each frame is a 2-byte signature choosing the header version, a header of that version's
        /// fixed size and a body of h.Size bytes. The chunk goes to the thread pool so the loop can
        /// read the next frame at once.
        /// </summary>
        private void Inbound()
        {
            // Set just before throwing for an end of stream or a bad signature, so these ends are
            // logged at debug level rather than as exceptions.
            bool closeOnExcep = false;
            try
            {
                // A maximal timeout keeps a quiet connection from failing while it waits for the
                // next frame.
                this.readStream.ReadTimeout = Int32.MaxValue;
                this.startReadWaitHandle.WaitOne();

                if (this.log != null)
                {
                    this.log.Debug("WelronixTalkTransportHandler.Inbound", "Waiting for data to read, handler=" + this);
                }

                this.startWaitHandle.Set();

                do
                {
                    byte[] headerBuffer;
                    RTHeader h;

                    //First : 2 bytes
                    byte[] signatureBuffer = new byte[2];

                    if (this.Read(this.readStream, signatureBuffer, 2) == 0)
                    {
                        closeOnExcep = true;
                        throw new Exception("Socket disconnected (Failed to read signature)");
                    }

                    // Each frame's signature also sets rtVersion, so the header format Write uses
                    // follows the version the peer last sent.
                    ushort signature = BitConverter.ToUInt16(signatureBuffer, 0);
                    if (signature == RTHeaderHelper.SignatureV1)
                    {
                        this.rtVersion = 1;
                        headerBuffer = new byte[RTHeaderHelper.SizeV1];
                        if (this.Read(this.readStream, headerBuffer, RTHeaderHelper.SizeV1) == 0)
                        {
                            closeOnExcep = true;
                            throw new Exception("Failed to read v1-header");
                        }
                        h = RTHeaderHelper.ReadHeaderV1(headerBuffer);
                    }
                    else if (signature == RTHeaderHelper.SignatureV2)
                    {
                        this.rtVersion = 2;
                        headerBuffer = new byte[RTHeaderHelper.SizeV2];
                        if (this.Read(this.readStream, headerBuffer, RTHeaderHelper.SizeV2) == 0)
                        {
                            closeOnExcep = true;
                            throw new Exception("Failed to read v2-header");
                        }
                        h = RTHeaderHelper.ReadHeaderV2(headerBuffer);
                    }
                    else
                    {
                        closeOnExcep = true;
                        throw new Exception("Unknwon signature");
                    }


                    // A null header is treated as a framing error: the exception below closes the
                    // handler.
                    if (h != null)
                    {
                        byte[] buffer = null;
                        if (h.Size > 0)
                        {
                            buffer = new byte[h.Size];
                            if (this.Read(this.readStream, buffer, h.Size) == 0)
                            {
                                closeOnExcep = true;
                                throw new Exception("Failed to read body");
                            }
                        }

                        // Frames read after Close has cleared running are dropped.
                        if (this.running)
                        {
                            WelronixTalkTransportItem item = null;
                            // The first chunk seen for an id creates the reassembly item from its
                            // header, and later chunks reuse it, so size, checksum and flags come
                            // from that first header.
                            lock (this.inbound)
                            {
                                this.inbound.TryGetValue(h.TransportId, out item);

                                if (item == null)
                                {
                                    item = new WelronixTalkTransportItem(h);
                                    this.inbound.Add(h.TransportId, item);
                                }
                            }

                            // Chunks of different messages are processed in parallel on pool
                            // threads; ProcessInbound locks the item so chunks of one message are
                            // applied one at a time.
                            ThreadPool.QueueUserWorkItem(ProcessInbound, new Welronix.Collection.Tuple<WelronixTalkTransportItem, RTHeader, byte[]>(item, h, buffer));
                        }
                    }
                    else
                    {
                        throw new Exception("Not a WelronixTalk 1 or 2 header, buferlen=" + headerBuffer.Length);
                    }
                }
                while (this.running);
            }
            catch (Exception e)
            {
                // When Close has already cleared running, the exception is the result of that
                // shutdown and is ignored.
                if (this.running)
                {
                    if (this.log != null)
                    {
                        String msg = "Exception on handler=" + this + " -> " + e.Message;
                        if (!closeOnExcep)
                        {
                            this.log.Exception("WelronixTalkTransportHandler.Inbound", msg);
                        }
                        else
                        {
                            this.log.Debug("WelronixTalkTransportHandler.Inbound", msg);
                        }
                    }

                    // Cleared before Close so Close does not abort the thread it is running on.
                    this.reader = null;
                    this.Close("Inbound->Exception->" + e.Message);
                }
            }

            this.running = false;
        }

        /// <summary>
        /// Loops until exactly size bytes are in buffer, since Stream.Read may return fewer than
        /// asked; a 2-byte signature arriving as 1 + 1 bytes takes two passes. Returns 0 when the
        /// stream ends, and on an IOException it logs and returns the count read so far. Callers
        /// treat 0 as a disconnect.
        /// </summary>
        private int Read(Stream stream, byte[] buffer, int size)
        {
            int totalRead = 0;

            try
            {
                do
                {
                    int read = stream.Read(buffer, totalRead, size - totalRead);
                    if (read == 0)
                    {
                        if (this.log != null)
                        {
                            this.log.Info("WelronixTalkTransportHandler.Read", "Client disconnected (returned 0 on read), handler=" + this);
                        }
                        return 0;
                    }

                    totalRead += read;

                } while (totalRead < size);
                // Only complete reads are added to the inbound byte count.
                this.bytesIn.Append(totalRead);
            }
            catch (IOException e)
            {
                if (this.log != null)
                {
                    this.log.Debug("WelronixTalkTransportHandler.Read", "IOException on handler=" + this + " -> " + e.Message);
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return totalRead;
        }

        /// <summary>
        /// Applies one chunk to its message on a pool thread. Under the item lock it reports
        /// progress and copies the chunk to its offset. When Processed reaches TotalSize it removes
        /// the item and processes the whole message before the lock is released. Errors here are
        /// logged and leave the connection open.
        /// </summary>
        private void ProcessInbound(object obj)
        {
            try
            {
                WelronixTalkTransportItem item = ((Welronix.Collection.Tuple<WelronixTalkTransportItem, RTHeader, byte[]>)obj).First;
                RTHeader h = ((Welronix.Collection.Tuple<WelronixTalkTransportItem, RTHeader, byte[]>)obj).Second;
                byte[] buffer = ((Welronix.Collection.Tuple<WelronixTalkTransportItem, RTHeader, byte[]>)obj).Third;

                lock (item)
                {
                    this.OnActivity(item.Processed == 0 ? RTActivity.StartRead : RTActivity.Read, h.Size, item.Processed, item.TotalSize);

                    // A 20000-byte message in chunks of 8136, 8136 and 3728 bytes reaches 8136,
                    // 16272 and then 20000, and only the last chunk completes it. A chunk that
                    // would push Processed past TotalSize is rejected before it is copied.
                    if (buffer != null && buffer.Length > 0)
                    {
                        if ((item.Processed + buffer.Length) <= item.TotalSize)
                        {
                            item.AppendData(buffer, buffer.Length, h.Offset);
                        }
                        else
                        {
                            throw new Exception("Data exceeds excpected size, id=" + item.Id +
                                                " datalength=" + buffer.Length + " processed=" + item.Processed + " totalsize=" + item.TotalSize);
                        }
                    }

                    // A message with no body has TotalSize 0, so its single header completes it at
                    // once.
                    if (item.Processed > item.TotalSize)
                    {
                        throw new Exception("Processed size is larger than total size, id=" + item.Id +
                                            " datalength=" + buffer.Length + " processed=" + item.Processed + " totalsize=" + item.TotalSize);
                    }
                    else if (item.Processed == item.TotalSize)
                    {
                        if (this.log != null && item.Command != WelronixTalkCommand.Ping)
                        {
                            this.log.Debug("WelronixTalkTransportHandler.ProcessInbound", "Processing new message, item=" + 
                                String.Format("{0}_size:{1}_flags:{2}", h.Command, h.TotalSize, h.Flags.ToString()) + " handler=" + this);
                        }
                        this.OnActivity(RTActivity.FinishRead, h.Size, item.Processed, item.TotalSize);
                        // packetsIn counts every chunk, transportIn only finished messages.
                        this.packetsIn.Increment();
                        this.transportIn.Increment();

                        // Removed before processing so a later chunk with the same id starts a new
                        // item.
                        lock (this.inbound)
                        {
                            this.inbound.Remove(item.Id);
                        }
                        this.ProcessTransportItem(item);
                    }
                    else
                    {
                        this.packetsIn.Increment();
                    }
                }

                // Counted per chunk, outside the item lock.
                if ((h.Flags & RTHeaderFlags.Compression) > 0)
                {
                    this.compressedIn.Increment();
                }
            }
            catch (Exception e)
            {
                if (this.log != null)
                {
                    this.log.Exception("WelronixTalkTransportHandler.ProcessInbound", "Exception on handler=" + this + " -> " + e.Message);
                }
            }
        }

        /// <summary>
        /// Turns a complete item into a WelronixTalkTransport. It decompresses when the Compression
        /// flag is set, compares the CRC32 of the uncompressed bytes with the header checksum,
        /// deserializes them to a Hashtable of arguments and hands the result to ProcessTransport.
        /// Any failure, including one thrown by ProcessTransport, closes the handler if it is still
        /// running.
        /// </summary>
        private void ProcessTransportItem(Object obj)
        {
            WelronixTalkTransportItem item = obj as WelronixTalkTransportItem;

            try
            {
                WelronixTalkTransport rt;
                if (item.Data != null)
                {
                    byte[] buffer = item.Data;
                    int bufferlen = item.Data.Length;
                    if ((item.Flags & RTHeaderFlags.Compression) > 0)
                    {
                        buffer = CompressUtil.Decompress(buffer);
                        if (buffer == null)
                        {
                            throw new Exception("Failed to decompress, cmd=" + item.Command + " datalen=" + item.Data.Length + " Handler=" + this);
                        }

                        bufferlen = buffer.Length;
                    }

                    // The sender computes the checksum before compressing, so it is checked here
                    // after decompression.
                    uint c = Crc32.GetBytesCRC32(buffer);
                    if (item.Checksum != c)
                    {
                        throw new Exception("Checksum NOT equal to expected - Terminating client, expected=" + item.Checksum +
                                            " calculated=" + c + " Handler=" + this);
                    }

                    System.Collections.Hashtable args = (System.Collections.Hashtable)SerializeHelper.DeSerializeObject(buffer, 0, bufferlen);
                    rt = new WelronixTalkTransport(item.Command, args, item.Domain, item.ClientType, item.RealIp, item.RealPort);
                }
                else
                {
                    // Items without a body become a transport with no arguments.
                    rt = new WelronixTalkTransport(item.Command, item.Domain, item.ClientType, item.RealIp, item.RealPort);
                }

                this.ProcessTransport(rt);
            }
            catch (Exception e)
            {
                if (this.log != null)
                {
                    this.log.Exception("WelronixTalkTransportHandler.ProcessTransport", e.ToString());
                }

                if (this.running)
                {
                    this.Close("Exception->" + e.Message);
                }
            }
        }

        /// <summary>
        /// Called once per complete message on a pool thread while that item's lock is held; calls
        /// for different messages can run at the same time.
        /// </summary>
        public abstract void ProcessTransport(WelronixTalkTransport transport);

        public void Write(WelronixTalkTransport rt)
        {
            Write(rt, false);
        }

        /// <summary>
        /// Turns a transport into one or more header and chunk pairs and queues them for the writer
        /// thread; it never writes to the stream itself. Errors are logged, not thrown, and calls
        /// made while not running are dropped.
        /// </summary>
        public void Write(WelronixTalkTransport rt, bool priority)
        {
            try
            {
                // Without a version the header format is unknown, so the handler closes instead of
                // sending.
                if (this.rtVersion == 0)
                {
                    this.log.Error("WelronixTalkTransportHandler.Write", "Protocol version is undefined, handler=" + this);
                    this.Close("Protocol version is undefined");
                    return;
                }

                if (this.running)
                {
                    if (rt != null)
                    {
                        Pair<RTHeader, byte[]>[] items = null;

                        byte[] data = rt.GetTramsportBuffer();

                        RTHeaderFlags flags = priority ? RTHeaderFlags.Priority : RTHeaderFlags.None;

                        if (data != null)
                        {
                            //if packet is larger than value of TransportSplitSize -> split it up
                            int transportSplitSize = this.transportSplitSize -
                                                    (this.rtVersion == 2 ? 56 : 32);

                            // The CRC covers the uncompressed data, matching the check the
                            // receiving side makes after decompression.
                            uint totalCRC = Crc32.GetBytesCRC32(data);

                            //if packet is larger than value of CompressThreshhold -> compress it
                            if (data.Length > this.compressThreshhold && rt.ClientType != ClientType.Custom)
                            {
                                // Reached only above the threshold and for client types other than
                                // Custom. TotalSize and the chunk sizes below then describe the
                                // compressed bytes.
                                data = CompressUtil.Compress(data);
                                flags |= RTHeaderFlags.Compression;
                            }

                            // Payload per chunk is the split size less the header size, 56 bytes
                            // for v2 and 32 for v1; with the defaults and v2, 8192 - 56 = 8136, so
                            // 20000 bytes give ceil(20000 / 8136) = 3 chunks.
                            int packets = (int)Math.Ceiling((double)data.Length / (double)transportSplitSize);

                            items = new Pair<RTHeader, byte[]>[packets];

                            if (packets == 1)
                            {
                                int totalSize = (data != null ? data.Length : 0);
                                RTHeader h = this.rtVersion == 2 ?
                                                RTHeaderHelper.CreateHeader(this.idCount.Increment(), flags, rt.Command, totalSize, 0, totalSize,
                                                                    totalCRC, rt.Port, rt.IPAddress, rt.Domain, (Int32)rt.ClientType) :
                                                RTHeaderHelper.CreateHeader(this.idCount.Increment(), flags, rt.Command, totalSize, 0, totalSize, totalCRC);
                                items[0] = new Pair<RTHeader, byte[]>(h, data);
                            }
                            else
                            {
                                // All chunks share one id, the full size and the checksum, so the
                                // receiver can place each chunk by its offset.
                                long id = this.idCount.Increment();
                                int offset = 0;
                                int size = data.Length;

                                for (int i = 0; i < packets; i++)
                                {
                                    // Continuing the example, the chunks are 8136, 8136 and 3728
                                    // bytes at offsets 0, 8136 and 16272, the last one being the
                                    // remainder.
                                    int bufferSize = Math.Min((size - offset), transportSplitSize);
                                    byte[] buffer = new byte[bufferSize];
                                    Buffer.BlockCopy(data, offset, buffer, 0, bufferSize);

                                    RTHeader h = this.rtVersion == 2 ?
                                                    RTHeaderHelper.CreateHeader(id, flags, rt.Command, bufferSize, offset, size,
                                                                    totalCRC, rt.Port, rt.IPAddress, rt.Domain, (Int32)rt.ClientType) :
                                                    RTHeaderHelper.CreateHeader(id, flags, rt.Command, bufferSize, offset, size, totalCRC);
                                    items[i] = new Pair<RTHeader,byte[]>(h, buffer);

                                    offset += bufferSize;
                                }
                            }
                        }
                        else
                        {
                            // A message without data is sent as a header alone, with size and
                            // checksum 0.
                            RTHeader h = this.rtVersion == 2 ?
                                            RTHeaderHelper.CreateHeader(this.idCount.Increment(), flags, rt.Command, 0, 0, 0, 0,
                                                                        rt.Port, rt.IPAddress, rt.Domain, (Int32)rt.ClientType) :
                                            RTHeaderHelper.CreateHeader(this.idCount.Increment(), flags, rt.Command, 0, 0, 0, 0);
                            items = new Pair<RTHeader, byte[]>[] { new Pair<RTHeader,byte[]>(h, null) };
                        }

                        lock (this.outbound)
                        {
                            // Only single-chunk priority messages jump the queue; a multi-chunk
                            // message goes to the back even when priority is set. Pushing from the
                            // last item to the first keeps their order at the front.
                            if ((flags & RTHeaderFlags.Priority) > 0 && items.Length < 2)
                            {
                                for (int i = items.Length; i > 0; i--)
                                {
                                    this.outbound.PushFront(items[i - 1]);
                                    // One release per chunk, so the writer wakes once for each.
                                    this.writeBlock.Release();
                                }
                            }
                            else
                            {
                                for (int i = 0; i < items.Length; i++)
                                {
                                    this.outbound.PushBack(items[i]);
                                    this.writeBlock.Release();
                                }
                            }
                        }

                        // Counts one message, however many chunks it took.
                        this.transportOut.Increment();
                    }
                }
                else
                {
                    if (this.log != null)
                    {
                        this.log.Debug("WelronixTalkTransportHandler.Write", "Not ready to accept data, handler=" + this);
                    }
                }
            }
            catch (Exception e)
            {
                if (this.log != null)
                {
                    this.log.Exception("WelronixTalkTransportHandler.Write", "Exception on handler=" + this + " -> " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Writer loop: signals the reader that it may start, then takes the front chunk on each
        /// semaphore release and writes its header followed by its payload. Exceptions while
        /// running close the handler; once Close has cleared running they only end the loop.
        /// </summary>
        private void Outbound()
        {
            // A maximal timeout keeps a slow peer from failing a write on a short timeout.
            this.writeStream.WriteTimeout = Int32.MaxValue;

            if (this.log != null)
            {
                this.log.Debug("WelronixTalkTransportHandler.Outbound", "Waiting for data to write, handler=" + this);
            }

            startReadWaitHandle.Set();
            do
            {
                try
                {
                    this.writeBlock.WaitOne();
                    Pair<RTHeader, byte[]> pair = null;

                    lock (this.outbound)
                    {
                        pair = this.outbound.PopFront();
                    }

                    if (pair != null)
                    {
                        this.OnActivity(pair.First.Offset == 0 ? RTActivity.StartWrite : RTActivity.Write, pair.First.Size, 0, pair.First.TotalSize);
                        byte[] headerBuf = RTHeaderHelper.WriteHeader(pair.First);

                        this.writeStream.Write(headerBuf, 0, headerBuf.Length);
                        // The payload is written only when its length matches the header size; a
                        // header-only message has none.
                        if (pair.Second != null && pair.First.Size == pair.Second.Length)
                        {
                            this.writeStream.Write(pair.Second, 0, pair.First.Size);
                        }

                        // FinishWrite fires on the chunk that ends at TotalSize, which for a
                        // single chunk is also the first.
                        if ((pair.First.Offset + pair.First.Size) == pair.First.TotalSize)
                        {
                            this.OnActivity(RTActivity.FinishWrite, pair.First.Size, pair.First.TotalSize, pair.First.TotalSize);
                        }

                        this.packetsOut.Increment();
                        this.bytesOut.Append(headerBuf.Length + (pair.Second != null ? pair.Second.Length : 0));

                        if ((pair.First.Flags & RTHeaderFlags.Compression) > 0)
                        {
                            this.compressedOut.Increment();
                        }
                    }
                }
                catch (Exception e)
                {
                    if (this.running)
                    {
                        if (this.log != null)
                        {
                            this.log.Exception("WelronixTalkTransportHandler.Outbound", "Exception on handler=" + this + " -> " + e.ToString());
                        }
                        // Cleared before Close so Close does not abort the writer thread that is
                        // calling it.
                        this.writer = null;
                        this.Close("Outbound->Exception->" + e.Message);
                    }
                }
            }
            while (this.running);
        }
    }
}
