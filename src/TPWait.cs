namespace Pr0Drone
{
    using System.Threading;


    /// <summary>
    /// Lets a loop wait a short time and be woken early: Wait(ms) blocks until Set() is called or
    /// ms milliseconds pass. A Set() with no waiter wakes the next Wait at once.
    /// </summary>
    public class TPWait
    {
        readonly AutoResetEvent wakeEvent = new AutoResetEvent(false);

        public void Wait(int milliseconds)
        {
            this.wakeEvent.WaitOne(milliseconds);
        }

        public void Set()
        {
            this.wakeEvent.Set();
        }
    }
}
