namespace SOLNOTEC.Support
{
    public partial class SOLNOTECSocketIO
    {
        //
        // The liveness check's expiry: nothing from the server (no ping) within pingInterval + pingTimeout.
        //
        private sealed partial class LivenessCheck
        {
            //
            // Closes the socket as timed out, through the owner's closed handler, while it is still
            // the owner's and not torn down.
            //
            public void Elapsed()
            {
                lock (owner.linkLock)
                {
                    // A check whose socket a later Link replaced, or whose link is already torn
                    // down, does nothing.
                    if (!object.ReferenceEquals(socket, owner.webSocket) || owner.tornDown)
                    {
                        return;
                    }
                }

                // Called after the lock is released; HandleClosed takes linkLock itself.
                owner.HandleClosed(socket, "timed out: no ping within " + owner.livenessInterval + "s");
            }
        }
    }
}
