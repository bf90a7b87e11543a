/*
 * Sits between callers and a RemoteConnection, registers itself as that connection's listener, and
 * sends messages through it. PostMessage records each message that expects a reply under its Id
 * together with the sender. OnMessage matches incoming responses by ReplyId, hands each one to the
 * recorded sender and drops the entry. OnEvent passes events to the receivers registered for the
 * event's EventGroup. The connection is guarded by a monitor on connectionLock, and the
 * pending-reply map and the listener list each have their own ReaderWriterLock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Welronix.Collection;
using Welronix.Log;
using Welronix.Remote.Event;
using Welronix.Remote.Session;
using RemoteConnection = Welronix.Remote.Connection;

namespace Welronix.Remote
{
	public class RemoteHandlerBase : IMessageCallback
	{
		protected RemoteConnection connection;
		protected Logger log;
		protected bool initialized;
		protected object connectionLock = new object();
		/// <summary>
		/// When true, messages go out through connection.PostMessage(ds, m); when false, this
		/// handler is passed as an extra argument.
		/// </summary>
		protected bool routeToAll = true;
		protected string source = "Unknown";
		
		public RemoteHandlerBase()
		{
		}
		
		public RemoteHandlerBase(string source, RemoteConnection connection, Logger log, bool routeToAll)
		{
			this.Initialize(source, connection, log, routeToAll);
		}
		
		public RemoteHandlerBase(string source, RemoteConnection connection, Logger log) : this(source, connection, log, true)
		{
		}
		
		public void Initialize(string source, RemoteConnection connection, Logger log, bool routeToAll)
		{
			this.source = source;
			this.log = log;
			// Assigning through the setter, not the field, registers the handler as a listener on
			// the new connection and unregisters it from any previous one.
			this.Connection = connection;
			// Marked initialized even when the connection passed in is null.
			this.initialized = true;
			this.routeToAll = routeToAll;
		}
		
		/// <summary>
		/// Afterwards PostMessage has no connection and fails. Pending replies are discarded, so
		/// their senders are never called back.
		/// </summary>
		public void Release()
		{
			lock (connectionLock)
			{
				if (connection != null)
				{
					connection.UnregisterListener(this);
					connection = null;
				}
			}
			
			// A timeout of -1 waits without limit for the lock.
			messagesRWLock.AcquireWriterLock(-1);
			try {
				messages.Clear();
			} finally {
				messagesRWLock.ReleaseWriterLock();
			}
			
			listenersRWLock.AcquireWriterLock(-1);
			try {
				eventListeners.Clear();
			} finally {
				listenersRWLock.ReleaseWriterLock();
			}
		}
		
		public bool IsInitialized()
		{
			return initialized;
		}
		
		public string Source
		{
			get
			{
				return source;
			}
			
			set
			{
				source = value;
			}
		}
		
		public Logger Log
		{
			get
			{
				return log;
			}
			
			set
			{
				log = value;
			}
		}
		
		public bool RouteToAll
		{
			get
			{
				return routeToAll;
			}
			
			set
			{
				routeToAll = value;
			}
		}
		
		public RemoteConnection Connection
		{
			get
			{
				RemoteConnection conn = null;
				lock (connectionLock)
				{
					conn = connection;
				}
				return conn;
			}
			
			set
			{
				// The swap and the listener registration happen under one lock, so registration
				// always matches the stored connection; setting the same connection again
				// unregisters it and then registers it again.
				lock (connectionLock)
				{
					if (connection != null)
					{
						connection.UnregisterListener(this);
					}
					
					connection = value;
					
					if (value != null)
					{
						connection.RegisterListener(this);
					}
				}
			}
		}
		
		public void RegisterEventReceiver(IMessageCallback receiver, EventGroup group)
		{
			Pair<EventGroup, IMessageCallback> pair = new Pair<EventGroup, IMessageCallback>(group, receiver);
			listenersRWLock.AcquireWriterLock(-1);
			try {
				// Duplicates are not checked, so a receiver added twice for the same group gets
				// each event twice.
				eventListeners.Add(pair);
			} finally {
				listenersRWLock.ReleaseWriterLock();
			}
		}
		
		public void UnregisterEventReceiver(IMessageCallback receiver, EventGroup group)
		{
			listenersRWLock.AcquireWriterLock(-1);
			try {
				List<Pair<EventGroup, IMessageCallback>> removing = new List<Pair<EventGroup, IMessageCallback>>();
				foreach (Pair<EventGroup, IMessageCallback> eventListener in eventListeners)
				{
					if (eventListener.Second == receiver)
					{
						// An entry registered under All is also removed. For example, a receiver
						// registered under All and under group A loses both when A is
						// unregistered.
						if (eventListener.First == group || eventListener.First == EventGroup.All)
						{
							removing.Add(eventListener);
						}
					}
				}
				
				// Matches are collected first and removed afterwards, because removing from a List
				// while enumerating it throws.
				foreach (Pair<EventGroup, IMessageCallback> remove in removing)
				{
					eventListeners.Remove(remove);
				}
			} finally {
				listenersRWLock.ReleaseWriterLock();
			}
		}
		
		private ReaderWriterLock messagesRWLock = new ReaderWriterLock();
		
		protected Dictionary<string, Pair<IMessageCallback, IMessage>> messages = new Dictionary<string, Pair<IMessageCallback, IMessage>>();
		
		public string PostMessage(IMessageCallback sender, IMessage m)
		{
			return PostMessage(sender, null, m);
		}
		
		public string PostMessage(IMessageCallback sender, IDeviceSession ds, IMessage m)
		{
			RemoteResult result = RemoteResult.Unknown;
			
			// The entry is recorded before sending, so a response that arrives on another thread
			// before the send returns can still be matched. A duplicate Id makes Dictionary.Add
			// throw before anything is sent.
			if (m.Reply)
			{
				messagesRWLock.AcquireWriterLock(-1);
				try {
					messages.Add(m.Id, new Pair<IMessageCallback, IMessage>(sender, m));
				} finally {
					messagesRWLock.ReleaseWriterLock();
				}
			}
			
			lock (connectionLock)
			{
				if (connection != null)
				{
					if (routeToAll)
					{
						result = connection.PostMessage(ds, m);
					}
					else
					{
						result = connection.PostMessage(ds, m, this);
					}
				}
				else
				{
					// With no connection and no logger, the result stays Unknown; that is still
					// not Ok, so null is returned.
					if (log != null)
					{
						log.Error("RemoteHandlerBase.PostMessage", "Failed to send, no connection");
						result = RemoteResult.Error;
					}
				}
			}
			
			// Any result other than Ok removes the reply entry, since no reply is expected for a
			// send that did not succeed.
			if(result != RemoteResult.Ok && m.Reply)
			{
				messagesRWLock.AcquireWriterLock(-1);
				try {
					messages.Remove(m.Id);
				} finally {
					messagesRWLock.ReleaseWriterLock();
				}
			}
			
			if (result != RemoteResult.Ok)
			{
				// Null signals a failed send; on success the caller gets the Id that a response's
				// ReplyId is matched against.
				return null;
			}
			
			return m.Id;
		}
		
		/// <summary>
		/// A callback event interface for incomming messages
		/// </summary>
		public void OnMessage(IDeviceSession deviceSession, IMessage message)
		{
			if (message != null)
			{
				try
				{
					// Only messages with the Response flag are routed; all other messages are
					// ignored here.
					if ((message.Type & MessageType.Response) == MessageType.Response)
					{
						Pair<IMessageCallback, IMessage> pair;
						bool found = false;
						messagesRWLock.AcquireReaderLock(-1);
						try {
						 found = messages.TryGetValue(message.ReplyId, out pair);
						} finally {
							messagesRWLock.ReleaseReaderLock();
						}
						
						if (found)
						{
							// The sender is called with no lock held, and the entry is removed
							// afterwards. If the callback throws, the catch below logs the error
							// and the entry stays.
							pair.First.OnMessage(deviceSession, message);
						
							messagesRWLock.AcquireWriterLock(-1);
							try {
								messages.Remove(message.ReplyId);
							} finally {
								messagesRWLock.ReleaseWriterLock();
							}
						}
					}
				}
				catch (Exception ex)
				{
					if (log != null)
					{
						log.Exception("RemoteHandlerBase.OnMessage", ex.Message);
					}
				}
			}
		}
		
		private ReaderWriterLock listenersRWLock = new ReaderWriterLock();
		
		protected List<Pair<EventGroup, IMessageCallback>> eventListeners = new List<Pair<EventGroup, IMessageCallback>>();
		
		public void OnEvent(IEvent e)
		{
			listenersRWLock.AcquireReaderLock(-1);
			try {
				// A receiver is called when its group equals the event's group or is All, and null
				// receivers are skipped. The reader lock is held while the callbacks run.
				foreach (Pair<EventGroup, IMessageCallback> listener in eventListeners)
				{
					if (listener.Second != null)
					{
						if (listener.First == e.EventGroup || listener.First == EventGroup.All)
						{
							listener.Second.OnEvent(e);
						}
					}
				}
			} finally {
				listenersRWLock.ReleaseReaderLock();
			}
		}
	}
}
