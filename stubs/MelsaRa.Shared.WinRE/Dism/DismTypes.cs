// Stand-in for the maker's MelsaRa.Shared.WinRE (not available): the values the DISM layer hands out.
namespace MelsaRa.Shared.WinRE.Dism
{
    /// <summary>DismLogLevel of the DISM API.</summary>
    public enum DismLogLevel
    {
        Errors = 0,
    }

    /// <summary>Mount flags of the DISM API (read-only is a separate argument).</summary>
    [Flags]
    public enum DismMountImageOptions : uint
    {
        None = 0,
    }

    /// <summary>Processor architecture values of the DISM API.</summary>
    public enum DismProcessorArchitecture
    {
        X86 = 0,
        Amd64 = 9,
        Arm64 = 12,
    }

    public sealed class DismProgressInfo
    {
        public DismProgressInfo(uint current, uint total)
        {
            Current = current;
            Total = total;
        }

        public uint Current { get; }

        public uint Total { get; }

        public int PercentComplete => Total == 0 ? 0 : (int)(Current * 100UL / Total);
    }

    /// <summary>A DISM call that failed, with its HRESULT and DISM's own message.</summary>
    public sealed class DismLayerException : Exception
    {
        public DismLayerException(string message, int hresult) : base(message)
        {
            HResult = hresult;
        }
    }

    public sealed class DismMountedImage
    {
        public string MountPath { get; init; }
    }

    public sealed class DismDriverPackage
    {
        public string PublishedName { get; init; }
        public string OriginalFileName { get; init; }
        public Version Version { get; init; }
    }

    public sealed class DismPackage
    {
        public string PackageName { get; init; }
    }

    public sealed class DismPackageInfo
    {
        public string PackageName { get; init; }
        public bool Applicable { get; init; }
    }

    public sealed class DismImageInfo
    {
        public uint ImageIndex { get; init; }
        public DismProcessorArchitecture Architecture { get; init; }
        public IReadOnlyList<string> Languages { get; init; } = [];
        public int DefaultLanguageIndex { get; init; }
    }
}
