using System;
using System.Threading;

namespace NORRARO.Vridge.SharedUtils.Settings.Helpers
{
    /// <summary>
    /// Cross-process lock on the shared settings, held from construction until Dispose.
    /// </summary>
    public class VridgeSettingsLock : IDisposable
    {
        /// <summary>
        /// Named mutex, so every process using this name shares the same lock.
        /// </summary>
        static Mutex SettingsLock = new Mutex(false, "VRidgeSettingsLock");

        public VridgeSettingsLock(bool awareOfCrash = false)
        {
            try
            {
                // Waits up to 10 seconds for the lock before giving up.
                if (!SettingsLock.WaitOne(10000))
                {
                    //Unrecoverable deadlock, can not continue.
                    throw new InvalidOperationException("Unrecoverable VRidge settings deadlock. Crashing.");
                }
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread; callers that pass
                // awareOfCrash keep it instead of failing, others release it before failing.
                if (!awareOfCrash)
                {
                    SettingsLock.ReleaseMutex();
                    throw;
                }
            }
        }

        public void Dispose()
        {
            // Must run on the same thread that acquired the lock, or ReleaseMutex throws.
            SettingsLock.ReleaseMutex();
        }
    }
}
