// Stand-in for the maker's MelsaRa.Shared.WinRE (not available): one initialized DISM API for the process
// (DismInitialize .. DismShutdown) with the image operations the builder runs.
using System.Runtime.InteropServices;
using static MelsaRa.Shared.WinRE.Dism.DismNative;

namespace MelsaRa.Shared.WinRE.Dism
{
    public sealed class DismLayer : IDisposable
    {
        private bool disposed;

        public DismLayer(DismLogLevel logLevel, string logFilePath = null, string scratchDirectory = null)
        {
            Check(DismInitialize(logLevel, logFilePath, scratchDirectory));
        }

        public void MountImage(string imageFilePath, string mountPath, int imageIndex, bool readOnly, DismMountImageOptions options,
            IProgress<DismProgressInfo> progress = null, CancellationToken cancellationToken = default) =>
            WithProgress(progress, cancellationToken, (cancel, callback) => DismMountImage(imageFilePath, mountPath, (uint)imageIndex, null,
                ImageIdentifierIndex, (uint)options | (readOnly ? MountReadOnly : 0), cancel, callback, IntPtr.Zero));

        /// <summary>Unmounts, committing the changes when <paramref name="commitChanges"/> is set and discarding them otherwise.</summary>
        public void UnmountImage(string mountPath, bool commitChanges, IProgress<DismProgressInfo> progress = null, CancellationToken cancellationToken = default) =>
            WithProgress(progress, cancellationToken, (cancel, callback) =>
                DismUnmountImage(mountPath, commitChanges ? 0 : DiscardImage, cancel, callback, IntPtr.Zero));

        public void CleanupMountpoints() => Check(DismCleanupMountpoints());

        public IReadOnlyList<DismMountedImage> GetMountedImages()
        {
            Check(DismGetMountedImageInfo(out IntPtr info, out uint count));
            return ReadArray<MountedImageInfo, DismMountedImage>(info, count, i => new DismMountedImage
            {
                MountPath = i.MountPath,
            });
        }

        public IReadOnlyList<DismImageInfo> GetImageInfo(string imageFilePath)
        {
            Check(DismGetImageInfo(imageFilePath, out IntPtr info, out uint count));
            return ReadArray<ImageInfo, DismImageInfo>(info, count, i => new DismImageInfo
            {
                ImageIndex = i.ImageIndex,
                Architecture = (DismProcessorArchitecture)i.Architecture,
                Languages = Enumerable.Range(0, (int)i.LanguageCount)
                    .Select(n => Marshal.PtrToStringUni(Marshal.ReadIntPtr(i.Language, n * IntPtr.Size)))
                    .ToList(),
                DefaultLanguageIndex = (int)i.DefaultLanguageIndex,
            });
        }

        /// <summary>A session on a mounted image's root; with <paramref name="commitOnDispose"/> closing it commits.</summary>
        public DismSession OpenOfflineSession(string imagePath, bool commitOnDispose = false)
        {
            Check(DismOpenSession(imagePath, null, null, out uint session));
            return new DismSession(session, commitOnDispose);
        }

        /// <summary>A session on the running Windows.</summary>
        public DismSession OpenOnlineSession(bool commitOnDispose = false) => OpenOfflineSession(OnlineImage, commitOnDispose);

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                DismShutdown();
            }
        }

        /// <summary>Throws for a failed HRESULT, with DISM's own message.</summary>
        internal static void Check(int hresult)
        {
            if (hresult >= 0)
            {
                return;
            }
            if (hresult == ErrorCancelled)
            {
                throw new OperationCanceledException();
            }
            string message = $"DISM failed with 0x{hresult:X8}";
            if (DismGetLastErrorMessage(out IntPtr error) >= 0 && error != IntPtr.Zero)
            {
                message += ": " + Marshal.PtrToStringUni(Marshal.ReadIntPtr(error));
                DismDelete(error);
            }
            throw new DismLayerException(message, hresult);
        }

        /// <summary>Runs a call with a progress callback and a cancel event set by the token.</summary>
        internal static void WithProgress(IProgress<DismProgressInfo> progress, CancellationToken cancellationToken,
            Func<IntPtr, ProgressCallback, int> call)
        {
            using var cancel = new ManualResetEvent(false);
            using CancellationTokenRegistration registration = cancellationToken.Register(() => cancel.Set());
            ProgressCallback callback = progress is null ? null : (current, total, _) => progress.Report(new DismProgressInfo(current, total));
            int hresult = call(cancel.SafeWaitHandle.DangerousGetHandle(), callback);
            GC.KeepAlive(callback);
            Check(hresult);
        }

        /// <summary>Copies a DISM array into managed objects and frees it.</summary>
        internal static IReadOnlyList<TResult> ReadArray<TNative, TResult>(IntPtr array, uint count, Func<TNative, TResult> convert)
        {
            try
            {
                int size = Marshal.SizeOf<TNative>();
                return Enumerable.Range(0, (int)count)
                    .Select(n => convert(Marshal.PtrToStructure<TNative>(array + n * size)))
                    .ToList();
            }
            finally
            {
                if (array != IntPtr.Zero)
                {
                    DismDelete(array);
                }
            }
        }
    }
}
