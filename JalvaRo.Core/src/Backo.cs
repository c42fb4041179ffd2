using System;
using System.Threading.Tasks;

namespace JalvaRo
{
    /// <summary>
    /// Exponential back-off: each attempt waits min * factor^attempt ms plus a random jitter of up
    /// to jitter ms, never more than max.
    /// </summary>
    internal class Backo
    {
        private readonly int _min;
        private readonly int _max;
        private readonly int _factor;
        private readonly int _jitter;
        private readonly Random _random = new Random();
        private int _attempt;

        /// <summary>
        /// True once a wait has reached max.
        /// </summary>
        public bool HasReachedMax { get; private set; }

        public Backo(int min, int max, int factor, int jitter)
        {
            _min = min;
            _max = max;
            _factor = factor;
            _jitter = jitter;
        }

        public async Task AttemptAsync()
        {
            double wait = Math.Min(_min * Math.Pow(_factor, _attempt) + _random.Next(_jitter + 1), _max);
            await Task.Delay(TimeSpan.FromMilliseconds(wait));
            _attempt++;
            HasReachedMax = wait >= _max;
        }

        public void Reset()
        {
            _attempt = 0;
            HasReachedMax = false;
        }
    }
}
