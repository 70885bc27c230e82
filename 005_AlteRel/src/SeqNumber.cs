/*
 * Hands out integers that cycle from min to max, locking on the instance so callers on several
 * threads each get a distinct step.
 */
namespace AlteRel
{
    public class SeqNumber
    {

        private int _min;
        private int _max;
        private int _cur;


        public SeqNumber(int min, int max)
        {

            if (min > max)
            {
                throw new ArgumentException(
                    "min can not be greater than max.");
            }

            // Keeping max below int.MaxValue lets _cur reach max + 1 without overflowing before it
            // wraps.
            if (max > int.MaxValue - 1)
            {
                throw new ArgumentException(
                    "max is out of range.");
            }

            _cur = _min = min;
            _max = max;
        }

        public SeqNumber(int max) : this(1, max) { }



        public int CurValue
        {
            get
            {
                lock (this) { return _cur; }
            }
        }



        /// <summary>
        /// Returns the current value, then advances and wraps past max back to min. With 1 and 3,
        /// successive calls give 1, 2, 3, 1.
        /// </summary>
        public int Increase()
        {
            lock (this)
            {
                var val = _cur;

                _cur++;
                if (_cur > _max)
                {
                    _cur = _min;
                }

                return val;
            }
        }

    }
}
