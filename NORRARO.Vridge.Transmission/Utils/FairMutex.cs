/*
 * A lock that lets waiting threads in by arrival order (a ticket lock), so a thread that re-takes
 * it in a tight loop cannot starve another. Not re-entrant.
 */
using System.Threading;

namespace NORRARO.Vridge.Transmission.Utils
{
    internal class FairMutex
    {
        private readonly object sync = new object();
        private long nextTicket;
        private long nowServing;

        public void Enter()
        {
            lock (sync)
            {
                var ticket = nextTicket++;
                while (ticket != nowServing)
                    Monitor.Wait(sync);
            }
        }

        public void Exit()
        {
            lock (sync)
            {
                nowServing++;
                Monitor.PulseAll(sync);
            }
        }
    }
}
