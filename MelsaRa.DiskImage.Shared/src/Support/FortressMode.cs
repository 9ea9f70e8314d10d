using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Configuration;

namespace MelsaRa.DiskImage.Shared.Support
{
    public static class FortressMode
    {
        /// <summary>
        /// The image type an engine run uses: in Fortress Mode the offline system has no snapshot, so a forensic
        /// image reads the sectors directly.
        /// </summary>
        public static DiskImageEAL.ImageTypes MapImageType(DiskImageEAL.ImageTypes imageType)
            => SharedConfig.IsFortressMode && imageType == DiskImageEAL.ImageTypes.Forensic ? DiskImageEAL.ImageTypes.DirectForensic : imageType;
    }
}
