/*
 * Times code sections by keeping a wall-clock mark and writing the whole milliseconds since it to
 * debug output, through one lazily created shared instance.
 */
using System;
using System.Diagnostics;

namespace Sylelin.Phone.XNA.Game.Helpers
{
    public class PerformanceMonitor
    {
        private static PerformanceMonitor _Instance;
        public static PerformanceMonitor Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new PerformanceMonitor();
                }

                return _Instance;
            }
        }

        /// <summary>
        /// Set at construction, so timing before any SetMark starts from the first Instance access.
        /// </summary>
        private DateTime _markTime = DateTime.Now;

        public void SetMark()
        {
            _markTime = DateTime.Now;
        }

        public void WriteElapsed()
        {
            // The cast truncates, so 12.9 ms prints as 12.
            Debug.WriteLine(String.Format("{0}\tmSec elapsed.", (long)DateTime.Now.Subtract(_markTime).TotalMilliseconds));
        }

        public void WriteElapsedAndReset()
        {
            WriteElapsed();
            SetMark();
        }
    }
}
