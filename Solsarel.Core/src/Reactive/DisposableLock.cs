/*
 * Makes one non-blocking attempt to take a Monitor lock and exposes it as an IDisposable. The
 * constructor records the outcome in HasLock, and disposal releases the lock only if it was taken.
 * Callers use it in a using block and check HasLock before touching guarded state.
 */
using System;
using System.Threading;

namespace Solsarel.Core.Reactive
{
    public class DisposableLock : IDisposable
    {
        #region Members

        private bool disposed_;
        private object lockobj_;

        #endregion Members

        #region Properties

        public bool HasLock { get; private set; }

        #endregion Properties

        #region Construction

        public DisposableLock(object lockobj)
        {
            // TryEnter with no timeout returns at once. If another thread holds the lock, HasLock
            // stays false and lockobj_ stays null.
            if (Monitor.TryEnter(lockobj))
            {
                HasLock = true;
                lockobj_ = lockobj;
            }
        }

        #endregion Construction

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed_)
            {
                // Monitor.Exit must run on the thread that entered, so dispose on the thread that
                // built this object.
                if (disposing && HasLock)
                {
                    Monitor.Exit(lockobj_);
                    lockobj_ = null;
                }
                // Set outside the inner check, so a second Dispose does nothing and never calls
                // Exit twice.
                disposed_ = true;
            }
        }

        #endregion IDisposable
    }
}
