/*
 * Manages the Steam API lifetime for the process. TryInitialise calls SteamAPI.Init once, caches
 * the user's id on success, and returns early on later calls. A failure or exception leaves it
 * uninitialised, so a later call tries again. PumpEvents, TryGetUserId and Dispose do nothing
 * until initialisation has succeeded.
 */
using System;
using Plukit.Base;
using Dornenor.Auth;
using Steamworks;

namespace Dornenor.Platform.Steam
{
    class SteamApp : IPlatformApp, IDisposable
    {
        public static readonly AppId_t AppId = new AppId_t((uint)AuthPublicConstants.SteamAppId);

        private bool _initialised;
        internal CSteamID SteamUserId { get; private set; }

        public bool TryInitialise()
        {
            if (_initialised) return true;
            Logger.WriteLine("Attempting to communicate with Steam Client...");
            try
            {
                // Exceptions thrown by Init are caught below and reported as a failed
                // initialisation.
                _initialised = SteamAPI.Init();
                if (_initialised)
                {
                    Logger.WriteLine("Succeeded in reaching Steam Client.");

                    SteamUserId = SteamUser.GetSteamID();
                }
            }
            catch (Exception e)
            {
                _initialised = false;
                Logger.WriteLine("Steam client communication failed due to: " + e);
            }
            return _initialised;
        }

        public void PumpEvents()
        {
            if (_initialised) SteamAPI.RunCallbacks();
        }

        public bool TryGetUserId(out ulong userId)
        {
            // The out value is 0 whenever false is returned.
            userId = 0;
            if (!_initialised) return false;

            userId = SteamUserId.m_SteamID;
            return true;
        }

        public void Dispose()
        {
            if (_initialised) SteamAPI.Shutdown();
        }
    }
}
