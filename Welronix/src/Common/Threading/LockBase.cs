using System;
using System.Threading;

namespace Welronix.Common.Threading {
    /// <summary>
    /// Locking mechanism for safe multithreaded access to collections using RWLs.
    /// </summary>
    public abstract class LockBase : IDisposable {

        private ReaderWriterLock _lock;
        private bool _disposed;
        /// <summary>
        /// Protected, so derived classes can write it; otherwise it stays 0 until the first
        /// successful acquire.
        /// </summary>
        protected long lockthreadid;
        private string _ex;

        ~LockBase() {
            Dispose(false);
        }

        /// <param name="lock">The reader-writer lock used by this object.</param>
        protected LockBase(ReaderWriterLock @lock) {

            // A null lock is accepted here, and every acquire call then throws
            // NullReferenceException.
            _lock = @lock;
        }

        /// <summary>
        /// Finds out if this object is disposed.
        /// </summary>
        public bool IsDisposed {
            get { return _disposed; }
        }

        /// <summary>
        /// Disposes this object.
        /// </summary>
        public void Dispose() {
            Dispose(true);
        }

        /// <summary>
        /// Returns the last managed thread id that attempted to aquire the lock. The value is undefined if the lock was not used prior.
        /// </summary>
        public Int64 LastAquiredThreadId {
            get { return lockthreadid; }
        }

        /// <summary>
        /// Provides access to the internal reader-writer lock object.
        /// </summary>
        protected internal ReaderWriterLock Lock {
            get {
                if (_disposed)
                    throw new ObjectDisposedException("Can't access lock for disposed object.");
                return _lock;
            }
        }


        /// <param name="disposing">Is it disposing?</param>
        protected virtual void Dispose(bool disposing) {

            if (!_disposed) {
                // Set first so that repeated Dispose calls do nothing.
                _disposed = true;

                //Do not allow finalizer to execute since object is destroyed already.
                if (disposing)
                    GC.SuppressFinalize(this);

                // The lock came in through the constructor, so only this object's reference is
                // dropped.
                if (_lock != null)
                    _lock = null;
            }


        }

        #region Utility methods

        /// <returns>
        /// Exception message in string format if one occurred, otherwise null.
        /// </returns>
        public string Exception {
            get {
                return _ex;
            }
        }

        /// <summary>
        /// Acquires a reader lock.
        /// </summary>
        protected void AcquireReaderLock() {
            AcquireReaderLock(-1);
        }

        /// <param name="milliseconds">
        /// Number of milliseconds to wait for the lock. Wait indefinitely if it is 
        /// -1 (Timeout.Infinite). Returns immediately if milliseconds is zero.
        /// </param>
        protected void AcquireReaderLock(int milliseconds) {
            // A timeout throws ApplicationException straight to the caller, and neither Exception
            // nor LastAquiredThreadId is updated.
            Lock.AcquireReaderLock(milliseconds);
        }

        /// <param name="milliseconds">
        /// Number of milliseconds to wait for the lock. Wait indefinitely if it is 
        /// -1 (Timeout.Infinite). Returns immediately if milliseconds is zero.
        /// </param>
        /// <param name="throwException">The exception is always stored in Exception; if this parameter is true it is also rethrown.</param>
        protected void AcquireReaderLock(int milliseconds, bool throwException) {
            try {
                // A disposed object makes the Lock getter throw ObjectDisposedException inside
                // this try, so with throwException false that error is only stored in Exception
                // and the method returns without holding the lock.
                Lock.AcquireReaderLock(milliseconds);
                // The thread id is recorded only here and in the writer twin, and only after the
                // lock is actually acquired.
                lockthreadid = Thread.CurrentThread.ManagedThreadId;
            }
            catch (Exception ex) {
                // Each failure overwrites the previous message, and a later success does not clear
                // it.
                _ex = ex.ToString();
                if (throwException) {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Acquires a writer lock.
        /// </summary>
        protected void AcquireWriterLock() {
            AcquireWriterLock(-1);
        }

        /// <param name="milliseconds">
        /// Number of milliseconds to wait for the lock. Wait indefinitely if it is 
        /// -1 (Timeout.Infinite). Returns immediately if milliseconds is zero.
        /// </param>
        protected void AcquireWriterLock(int milliseconds) {
            Lock.AcquireWriterLock(milliseconds);
        }

        /// <param name="milliseconds">
        /// Number of milliseconds to wait for the lock. Wait indefinitely if it is 
        /// -1 (Timeout.Infinite). Returns immediately if milliseconds is zero.
        /// </param>
        /// <param name="throwException">The exception is always stored in Exception; if this parameter is true it is also rethrown.</param>
        protected void AcquireWriterLock(int milliseconds, bool throwException) {
            try {
                Lock.AcquireWriterLock(milliseconds);
                lockthreadid = Thread.CurrentThread.ManagedThreadId;
            }
            catch (Exception ex) {
                _ex = ex.ToString();
                if (throwException) {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Releases the reader lock if the reader lock is held.
        /// </summary>
        protected void ReleaseReaderLock() {
            // ReaderWriterLock throws ApplicationException when releasing a reader lock the thread
            // does not hold, so this call is a no-op in that case.
            if (Lock.IsReaderLockHeld) {
                Lock.ReleaseReaderLock();
            }
        }

        #endregion
    }
}
