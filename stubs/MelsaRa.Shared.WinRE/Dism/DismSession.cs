// Stand-in for the maker's MelsaRa.Shared.WinRE (not available): one DISM session (DismOpenSession ..
// DismCloseSession) on a mounted image or the running Windows.
using static MelsaRa.Shared.WinRE.Dism.DismNative;

namespace MelsaRa.Shared.WinRE.Dism
{
    public sealed class DismSession : IDisposable
    {
        private readonly uint handle;
        private readonly bool commitOnDispose;
        private bool closed;

        internal DismSession(uint handle, bool commitOnDispose)
        {
            this.handle = handle;
            this.commitOnDispose = commitOnDispose;
        }

        /// <summary>Saves the session's changes into the image, or drops them with <paramref name="discardChanges"/>.</summary>
        public void CommitImage(bool discardChanges, IProgress<DismProgressInfo> progress = null, CancellationToken cancellationToken = default) =>
            DismLayer.WithProgress(progress, cancellationToken, (cancel, callback) =>
                DismCommitImage(handle, discardChanges ? DiscardImage : 0, cancel, callback, IntPtr.Zero));

        public void AddDriver(string driverPath, bool forceUnsigned) =>
            DismLayer.Check(DismAddDriver(handle, driverPath, forceUnsigned));

        public IReadOnlyList<DismDriverPackage> GetDrivers(bool allDrivers = false)
        {
            DismLayer.Check(DismGetDrivers(handle, allDrivers, out IntPtr drivers, out uint count));
            return DismLayer.ReadArray<DriverPackage, DismDriverPackage>(drivers, count, d => new DismDriverPackage
            {
                PublishedName = d.PublishedName,
                OriginalFileName = d.OriginalFileName,
                Version = new Version((int)d.MajorVersion, (int)d.MinorVersion, (int)d.Build, (int)d.Revision),
            });
        }

        public IReadOnlyList<DismPackage> GetPackages()
        {
            DismLayer.Check(DismGetPackages(handle, out IntPtr packages, out uint count));
            return DismLayer.ReadArray<Package, DismPackage>(packages, count, p => new DismPackage { PackageName = p.PackageName });
        }

        public DismPackageInfo GetPackageInfoByPath(string packagePath)
        {
            DismLayer.Check(DismGetPackageInfo(handle, packagePath, PackageIdentifierPath, out IntPtr info));
            return DismLayer.ReadArray<PackageInfo, DismPackageInfo>(info, 1, p => new DismPackageInfo
            {
                PackageName = p.PackageName,
                Applicable = p.Applicable != 0,
            })[0];
        }

        public void AddPackage(string packagePath, bool ignoreCheck = false, bool preventPending = false,
            IProgress<DismProgressInfo> progress = null, CancellationToken cancellationToken = default) =>
            DismLayer.WithProgress(progress, cancellationToken, (cancel, callback) =>
                DismAddPackage(handle, packagePath, ignoreCheck, preventPending, cancel, callback, IntPtr.Zero));

        public void Dispose()
        {
            if (closed)
            {
                return;
            }
            closed = true;
            try
            {
                if (commitOnDispose)
                {
                    CommitImage(false);
                }
            }
            finally
            {
                DismCloseSession(handle);
            }
        }
    }
}
