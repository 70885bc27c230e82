/*
 * Tracks a one-shot preset cycle under a private lock. Start arms it, TryConsume claims it at most
 * once, and after that MarkPending cannot rearm it until Start or Reset clears Attempted. Each
 * method does its check and update inside the same lock, so they act atomically across threads.
 */
namespace SOLRENIX.Models.Dispensers
{
    public class GilbarcoNelPresetCycleState
    {
        private readonly object stateLock = new object();

        /// <summary>
        /// The property getters read without the lock; IsPending gives the locked combined check.
        /// </summary>
        public bool Pending { get; private set; }
        public bool Attempted { get; private set; }

        public void Start()
        {
            lock (stateLock)
            {
                Pending = true;
                Attempted = false;
            }
        }

        public void MarkPending()
        {
            lock (stateLock)
            {
                // Once consumed, MarkPending is ignored, so a cycle is tried at most once per
                // Start or Reset.
                if (Attempted)
                {
                    return;
                }

                Pending = true;
            }
        }

        public bool IsPending()
        {
            lock (stateLock)
            {
                return Pending && !Attempted;
            }
        }

        public bool TryConsume()
        {
            lock (stateLock)
            {
                // Example: after Start, the first call returns true and sets Attempted; a second
                // call returns false.
                if (!Pending || Attempted)
                {
                    return false;
                }

                Pending = false;
                Attempted = true;
                return true;
            }
        }

        public void Reset()
        {
            lock (stateLock)
            {
                Pending = false;
                Attempted = false;
            }
        }
    }
}
