/*
 * Counts free slots under a monitor lock on the instance. Request blocks until a slot is free and
 * takes it, Release returns one and wakes one waiter, and Reset restores the starting count and
 * wakes every waiter. P and V forward to Request and Release, so each Request should be paired
 * with one Release.
 */
namespace PellaLor.Enterprise.Common
{
    using System;
    using System.Threading;
    using System.Runtime.Remoting.Contexts;

    /// <summary>
    /// Counting semaphore limiting the number of concurrent requests.
    /// </summary>
    [Synchronization]
    public class Semaphore
    {
        /// <summary>
        /// With a single slot only one caller holds the semaphore at a time.
        /// </summary>
        public Semaphore():this(1) {
        }

        private int m_freeRequests = 0; 
        private int m_maxFreeRequests = 0;
        public Semaphore( int maxRequests ) {
            if( maxRequests <= 0 ) {
                throw new ArgumentException( "Argument must be greather than 0", "maxRequest" );
            }
            m_maxFreeRequests = m_freeRequests = maxRequests;
        }
        
        public void Request(){
            lock( this ) {
                while( m_freeRequests <= 0 ) {
                    // Wait gives up the lock while blocked and retakes it before the loop checks
                    // the count again, since another thread may take the freed slot first.
                    Monitor.Wait( this );
                }                
                m_freeRequests --;
            }
        }

        public void Release() {
            lock( this ) {
                m_freeRequests++;
                if( m_freeRequests > 0 ) {
                    // Pulse wakes only one waiter because only one slot was returned.
                    Monitor.Pulse( this );
                }
            }
        }

        // Synonyms
        public void V(){
            Release();
        }
        public void P(){
            Request();
        }

        // Reset the semaphore
        public void Reset(){
            lock( this ) {
                // Every waiter is woken to take one of the restored slots.
                m_freeRequests = m_maxFreeRequests;
                Monitor.PulseAll( this );
            }
        }
    }
}
