// Stands in for Plukit.Base.ThreadExtensions (the maker's base library): thread helpers. Written
// from the callers in src/ (Program raises the render thread's priority at start).
using System.Threading;

namespace Plukit.Base
{
	public static class ThreadExtensions
	{
		/// <summary>Runs the calling thread above normal priority, so the other workers yield to it.
		/// Where the system refuses, the thread keeps its priority.</summary>
		public static void Prioritize()
		{
			try {
				Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
			} catch (ThreadStateException) {
			} catch (System.Security.SecurityException) {
			}
		}
	}
}
