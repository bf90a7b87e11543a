using System.Threading;

namespace Welronix.Common.Threading {
    /// <summary>
    /// Holds a reader lock from construction until Dispose; use it in a using block.
    /// </summary>
    public class ReaderLock : LockBase {

        public ReaderLock(ReaderWriterLock @lock) : base(@lock) {
            AcquireReaderLock(-1, true);
        }

        /// <summary>
        /// Without throwException a timeout leaves the lock not held (see Exception).
        /// </summary>
        public ReaderLock(ReaderWriterLock @lock, int milliseconds, bool throwException) : base(@lock) {
            AcquireReaderLock(milliseconds, throwException);
        }

        protected override void Dispose(bool disposing) {
            if (!IsDisposed && disposing)
                ReleaseReaderLock();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Holds a writer lock from construction until Dispose. Built from a ReaderLock it upgrades
    /// that reader lock and gives it back as a reader lock on Dispose.
    /// </summary>
    public class WriterLock : LockBase {

        private readonly bool upgraded;
        private LockCookie cookie;

        public WriterLock(ReaderWriterLock @lock) : base(@lock) {
            AcquireWriterLock(-1, true);
        }

        public WriterLock(ReaderLock upgradeFrom) : base(upgradeFrom.Lock) {
            cookie = Lock.UpgradeToWriterLock(-1);
            lockthreadid = Thread.CurrentThread.ManagedThreadId;
            upgraded = true;
        }

        protected override void Dispose(bool disposing) {
            if (!IsDisposed && disposing && Lock.IsWriterLockHeld) {
                if (upgraded)
                    Lock.DowngradeFromWriterLock(ref cookie);
                else
                    Lock.ReleaseWriterLock();
            }
            base.Dispose(disposing);
        }
    }
}
