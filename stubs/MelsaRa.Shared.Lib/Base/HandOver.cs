// Stand-in for the maker's MelsaRa.Shared.Lib (not available): what the rescue shell configuration hands over to, and when a dying desktop is restarted.
using System;
using System.Collections.Generic;

namespace MelsaRa.Shared.Lib.Base
{
    public static class HandOver
    {
        public sealed record Plan(bool StartDesktop, bool StartShell)
        {
            /// <summary>Something takes over, so the configuration is done and its window closes.</summary>
            public bool KeepRunning => StartDesktop || StartShell;
        }

        /// <summary>Every program that is present is started; with none, the configuration window stays.</summary>
        public static Plan Decide(bool hasDesktop, bool hasShell) => new Plan(hasDesktop, hasShell);
    }

    public class DesktopExitPolicy
    {
        public enum Action
        {
            /// <summary>The desktop ended normally (exit code 0): it shuts the machine down or restarts it.</summary>
            DesktopRequestedReboot,
            RestartDesktop,
            /// <summary>The desktop died too often within the window; the machine is restarted.</summary>
            Reboot
        }

        private readonly Queue<DateTime> _crashes = new Queue<DateTime>();

        public int MaxRestarts { get; init; } = 3;

        public TimeSpan Window { get; init; } = TimeSpan.FromSeconds(60);

        public Action OnExit(int exitCode, DateTime utcNow)
        {
            if (exitCode == 0)
                return Action.DesktopRequestedReboot;
            lock (_crashes)
            {
                while (_crashes.Count > 0 && utcNow - _crashes.Peek() > Window)
                    _crashes.Dequeue();
                if (_crashes.Count >= MaxRestarts)
                    return Action.Reboot;
                _crashes.Enqueue(utcNow);
                return Action.RestartDesktop;
            }
        }
    }
}
