/*
 * Records the render thread's managed id and lets other code assert that it is running there;
 * until MarkRenderThread has been called, Check always throws.
 */
using System.Threading;

namespace Dornenor
{
    public class MustBeOnRenderThread
    {
        private static int _renderThreadId = -1;

        public static void MarkRenderThread()
        {
            _renderThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public static void Check()
        {
            if (_renderThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                throw new System.Exception("Not on render thread");
            }
        }
    }
}
