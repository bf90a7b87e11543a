/*
 * Runs a TCP status listener on every IPv4 interface. Start launches a thread that accepts
 * connections and queues each one to the thread pool. ProcessConnection asks the IAgent callback
 * for a status, writes it as one text line and closes the socket. Release aborts the thread and
 * closes the listening socket.
 */
using Welronix.Log;
using Welronix.Net;
using Welronix.Util;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Welronix.Remote.AgentCheck {
	public class Agent {
		private Logger log;
		private IAgent cb;
		/// <summary>
		/// Default port, used when the constructor gets a port of zero or less: new Agent(0, cb,
		/// log) listens on 11998.
		/// </summary>
		private int port = 11998;

		private Thread listenerThread;
		private Socket listener;

		public Agent(int port, IAgent cb, Logger log) {
			this.cb = cb;
			this.log = log;
			this.port = (port <= 0) ? this.port : port;
		}

		public void Release() {
			if (this.listenerThread != null) {
				// Aborting raises ThreadAbortException in the listener thread, which the accept
				// loop takes as its signal to stop.
				this.listenerThread.Abort();
				this.listenerThread = null;
			}

			if (this.listener != null) {
				this.listener.Close();
				this.listener = null;
			}
		}

		public void Start() {
			try {
				log.Info("Agent.Start", "Starting CheckAgent, port=" + this.port);
				this.listenerThread = new Thread(new ThreadStart(this.Listen));
				this.listenerThread.Start();
			} catch (Exception ex) {
				log.Exception("Agent.Start", ex.ToString());
			}
		}

		private void Listen() {
			bool running = true;
			try {
				IPEndPoint epoint = TCPUtil.GetEndpointEx("0.0.0.0", this.port);
				this.listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				this.listener.Bind(epoint);
				this.listener.Listen(1000);

				while (running) {
					try {
						// Accept a connection on the dedicated port
						NoBlockSocket clientSocket = NoBlockSocket.Create(listener.Accept(), 1024);

						// Put it in the thread pool
						ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessConnection), clientSocket);
					} catch (ThreadAbortException) {
						running = false;
					} catch (Exception ex) {
						log.Exception("Agent.Listen", ex.ToString());
					}
				}
			} catch (Exception ex) {
				log.Exception("Agent.Listen", ex.ToString());
			}
		}

		private void ProcessConnection(object o) {
			Socket socket = o as Socket;
			try {
				AgentStatus status = cb.OnAgentCheck();
				// The D format writes the status as a decimal number, followed by a percent sign
				// and a newline, so a status of 75 is sent as the ASCII bytes of "75%\n".
				byte[] buffer = Encoding.ASCII.GetBytes(String.Format("{0:D}%\n", status));
				socket.Send(buffer);
			} catch (Exception ex) {
				log.Exception("Agent.ProcessConnection", ex.ToString());
			} finally {
				try {
					socket.Close();
				} catch (Exception ex) {
					log.Exception("Agent.ProcessConnection", "When closing socket: " + ex.ToString());
				}
			}
		}
	}
}
