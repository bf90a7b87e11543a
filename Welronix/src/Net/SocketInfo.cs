/*
 * Holds the per-socket state kept alongside an ISocketHandler: whether reads and writes should be
 * attempted, suspended and busy flags, and the last activity time. Only the LastActive setter
 * changes lastActive after construction, so callers must set it for the idle count to move.
 */
using System;

namespace Welronix.Net
{
	public class SocketInfo
	{
        private bool tryRead = false;
        private bool tryWrite = false;
        private bool suspended = false;
		private bool busy = false;
		private ISocketHandler handler = null;
		private DateTime lastActive = DateTime.Now;

		public SocketInfo(ISocketHandler handler, bool tryRead, bool tryWrite)
        {
            this.handler = handler;
            this.tryRead = tryRead;
            this.tryWrite = tryWrite;
            suspended = false;
			busy = false;
		}

        public bool TryRead
        {
            get 
            { 
                return tryRead; 
            }
            set 
            { 
                tryRead = value;
            }
        }

        public bool TryWrite
        {
            get 
            { 
                return tryWrite; 
            }
            set 
            { 
                tryWrite = value;
            }
        }

        public bool Suspended
        {
            get 
            { 
                return suspended; 
            }
            set 
            { 
                suspended = value;
            }
        }

		public bool Busy
		{
			get
			{
				return busy;
			}
			set
			{
				busy = value;
			}
		}

		public int GetSecondsSinceLastActivity()
		{
			// Whole seconds since lastActive, truncated, e.g. 90.7 seconds gives 90; both times
			// come from local DateTime.Now.
			return (int)DateTime.Now.Subtract(lastActive).TotalSeconds;
		}

        public ISocketHandler Handler
        {
            get 
            { 
                return handler; 
            }
        }

        public DateTime LastActive
        {
            set
            { 
                lastActive = value; 
            }
            get
            { 
                return lastActive; 
            }
        }
	}
}
