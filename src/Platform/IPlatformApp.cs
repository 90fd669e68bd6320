using System;

namespace Dornenor.Platform
{
    /// <summary>
    /// The lifetime of a storefront client's API (Steam or Galaxy): started once, pumped every
    /// frame so its callbacks arrive, shut down on Dispose.
    /// </summary>
    public interface IPlatformApp : IDisposable
    {
        /// <summary>
        /// True when the storefront client answered; false when it is not running.
        /// </summary>
        bool TryInitialise();

        void PumpEvents();
    }
}
