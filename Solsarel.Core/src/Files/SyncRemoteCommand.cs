/*
 * Asks for a remote sync, naming the direction changes are expected to flow and a callback that
 * receives the SyncResult.
 */
using System;

namespace Solsarel.Core.Files
{
    public class SyncRemoteCommand
    {
        public SyncRemoteDirection ExpectedChangeDirection { get; }
        public Action<SyncResult> Callback { get; }

        public SyncRemoteCommand(SyncRemoteDirection expectedChangeDirection, Action<SyncResult> callback)
        {
            ExpectedChangeDirection = expectedChangeDirection;
            Callback = callback;
        }
    }
}
