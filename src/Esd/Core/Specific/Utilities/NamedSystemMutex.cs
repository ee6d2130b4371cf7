using System;
using System.Threading;

namespace Intuit.Jalrato.Esd.Core.Specific.Utilities
{
    /// <summary>
    /// A named mutex (e.g. "Global\…") that times out with an exception.
    /// </summary>
    internal class NamedSystemMutex : IDisposable
    {
        private readonly Mutex mMutex;

        /// <summary>
        /// Opens the named mutex, creating it when missing, without acquiring it.
        /// </summary>
        public NamedSystemMutex(string name)
        {
            mMutex = new Mutex(false, name);
        }

        /// <summary>
        /// Acquires the mutex; a mutex abandoned by its owner counts as acquired.
        /// </summary>
        /// <exception cref="TimeoutException">The mutex was not acquired in time.</exception>
        public void WaitOnMutex(int timeoutMilliseconds)
        {
            try
            {
                if (!mMutex.WaitOne(timeoutMilliseconds))
                {
                    throw new TimeoutException("The mutex was not acquired within " + timeoutMilliseconds + " ms");
                }
            }
            catch (AbandonedMutexException)
            {
            }
        }

        /// <summary>
        /// Releases the mutex, which the calling thread must hold.
        /// </summary>
        public void ReleaseMutex()
        {
            mMutex.ReleaseMutex();
        }

        /// <summary>
        /// Closes the mutex.
        /// </summary>
        public void Dispose()
        {
            mMutex.Dispose();
        }
    }
}
