/*
 * Holds the completion state of an asynchronous run: a ManualResetEvent created unsignaled and an
 * IsCompleted flag that only code in this assembly can set, as only that code can create
 * instances.
 */
using System.Linq.Expressions;
using System.Threading;

namespace Peldenor.Core.ViewModels
{
    public class RunAsyncResult
    {
        private readonly ManualResetEvent _waitHandle = new ManualResetEvent(false);
        public ManualResetEvent WaitHandle
        {
            get { return _waitHandle; }
        }

        private bool _isCompleted;
        public bool IsCompleted 
        {
            get { return _isCompleted; }
            internal set { _isCompleted = value; }
        }

        internal RunAsyncResult()
        {
        }
    }
}
