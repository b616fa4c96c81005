using ReactiveUI;
using System;

namespace Solsarel.Core.Gui
{
    /// <summary>
    /// A command to be transmitted to the global model to lock
    /// key strokes while editing a text field.
    /// </summary>
    public class LockKeysCommand
    {
        /// <summary>
        /// Gets a value indicating whether keys shortcuts and navigation should be locked.
        /// </summary>
        public bool LockKeys { get; }

        /// <summary>
        /// Gets the locking object. If an object does not match the original registered
        /// object, it cannot unlock key shortcuts.
        /// It also cannot lock.
        /// </summary>
        public object LockingObject { get; }

        /// <summary>
        /// Creates a new instance of the <see cref="LockKeysCommand"/> class.
        /// </summary>
        /// <param name="lockingObject">The locking object.</param>
        /// <param name="lockKeys">A value indicating whether to lock or not.</param>
        /// <exception cref="ArgumentNullException"><paramref name="lockingObject"/> is <see langword="null"/>.</exception>
        public LockKeysCommand(object lockingObject, bool lockKeys)
        {
            // The locking object is the identity key that pairs a lock with its unlock, so it is
            // required and cannot be null.
            LockingObject = lockingObject ?? throw new ArgumentNullException(nameof(lockingObject));
            LockKeys = lockKeys;
        }
    }
}
