// Stand-in for the maker's MelsaRa.ShellConfig.Lib (not available): one configuration area of the rescue shell.
using System.Collections.Generic;
using System.Management;

namespace MelsaRa.ShellConfig.Lib
{
    public enum StatusEnum
    {
        OK,
        Warning,
        Error
    }

    public abstract class Base
    {
        public delegate void OnFinished();

        /// <summary>Called when Scan has read the area, so the UI can show the result.</summary>
        public OnFinished _onFinished;

        /// <summary>Reads the current state of the area.</summary>
        public void Scan()
        {
            Read();
            _onFinished?.Invoke();
        }

        /// <summary>Applies what the area can set up on its own; true when the configuration changed.</summary>
        public abstract bool Automate();

        protected abstract void Read();

        internal static IEnumerable<ManagementObject> Wmi(string scope, string query)
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            foreach (ManagementObject item in searcher.Get())
                yield return item;
        }
    }
}
