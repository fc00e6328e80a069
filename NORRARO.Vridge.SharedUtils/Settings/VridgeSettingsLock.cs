/*
 * Serialises settings access across processes with a system-wide named mutex. The constructor
 * waits up to ten seconds and throws when it cannot acquire the mutex; Dispose releases it, so
 * Dispose must run on the thread that acquired it.
 */
using System;
using System.Threading;

namespace NORRARO.Vridge.SharedUtils.Settings
{
    public class VridgeSettingsLock : IDisposable
    {
        private static Mutex SettingsLock = new Mutex(false, "VRidgeSettingsLock");
        public VridgeSettingsLock(bool awareOfCrash = false)
        {
            try
            {
                if (!SettingsLock.WaitOne(10000))
                {
                    throw new InvalidOperationException("Unrecoverable VRidge settings deadlock. Crashing.");
                }
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still owned by this thread. With awareOfCrash the
                // constructor returns holding it; otherwise it releases the mutex and rethrows.
                if (awareOfCrash) return;
                SettingsLock.ReleaseMutex();
                throw;
            }
        }

        public void Dispose()
        {
            SettingsLock.ReleaseMutex();
        }
    }
}
