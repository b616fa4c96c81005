/*
 * Wraps a key-lock command handler so that keys locked through Lock are released again by Dispose,
 * which suits a using block. Each call sends a LockKeysCommand carrying this instance and a flag:
 * true to lock, false to unlock.
 */
using System;
using Solsarel.Core.Command;

namespace Solsarel.Core.Gui
{
    public class DisposableKeyLocker : IDisposable
    {
        private bool disposed_;
        private readonly ICommandHandler<LockKeysCommand> keyLocker_;

        public DisposableKeyLocker(ICommandHandler<LockKeysCommand> keyLocker) {
            keyLocker_ = keyLocker ?? throw new ArgumentNullException(nameof(keyLocker));
        }

        public void Lock() {
            keyLocker_.Execute(new LockKeysCommand(this, true));
        }

        public void Unlock() {
            keyLocker_.Execute(new LockKeysCommand(this, false));
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls send the unlock command only once.
            if (!disposed_)
            {
                if (disposing)
                {
                    Unlock();
                }
                disposed_ = true;
            }
        }
    }
}
