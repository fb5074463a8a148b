using System;

namespace BLL
{
    /// <summary>
    /// Base class of the business classes: the plain Dispose pattern.
    /// </summary>
    public abstract class BllDisposable : IDisposable
    {
        private bool llDisposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool tlDisposing)
        {
            if (llDisposed)
            {
                return;
            }
            llDisposed = true;
        }
    }
}
