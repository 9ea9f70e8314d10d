// Stand-in for the maker's MelsaRa.License (not available): live update; the stand-in has no update server and finds no update.
using System;
using MelsaRa.License.ClientLib;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.License.LiveUpdateLib.Logic
{
    public static class LiveUpdateInfo
    {
        /// <summary>What the updater asks of the program while it downloads and installs.</summary>
        public enum DownloadRequestEnum { None, HideApp, ShowApp, ExitApp }
    }

    public class LiveUpdate
    {
        /// <summary>Nothing is ever downloaded, so neither the licence nor the callback is needed.</summary>
        public LiveUpdate(ClientLicense license, Action<LiveUpdateInfo.DownloadRequestEnum> downloadRequestCallback = null)
        {
        }

        /// <summary>Finds no update; returns whether one is available.</summary>
        public bool DoUpdateCheck(bool force)
        {
            Internals.Log?.Info($"LiveUpdate: update check (force={force}): no update available");
            return false;
        }

        /// <summary>Nothing was downloaded, so nothing is installed after exit.</summary>
        public bool CheckForLiveUpdateAfterExit() => false;
    }
}
