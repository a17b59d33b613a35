using System.Threading;

namespace Microsoft.Model.Base.COM
{
    /// <summary>
    /// Hands out job numbers. Each read returns the current number and moves it on by one, safely
    /// across threads; a write sets the number the next read returns.
    /// </summary>
    public static class ProcessId
    {
        private static int _id;

        public static int Id
        {
            get
            {
                return Interlocked.Increment(ref _id) - 1;
            }
            set
            {
                Interlocked.Exchange(ref _id, value);
            }
        }
    }
}
