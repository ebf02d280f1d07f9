/*
 * Tracks disposal for derived types: Dispose and the finalizer both call the virtual
 * Dispose(bool), which sets Disposed once, after which ThroughtIfDisposed throws
 * ObjectDisposedException.
 */
using System;

namespace Storage.Server.Common
{
    public abstract class SafeDisposableObject : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer running after explicit disposal.
            GC.SuppressFinalize(this);
        }

        protected void ThroughtIfDisposed()
        {
            if (Disposed)
            {
                throw new ObjectDisposedException("Object already disposed");
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return here without changing anything.
            if (Disposed) return;

            Disposed = true;
        }

        ~SafeDisposableObject()
        {
            Dispose(false);
        }

        protected bool Disposed { get; private set; }
    }
}
