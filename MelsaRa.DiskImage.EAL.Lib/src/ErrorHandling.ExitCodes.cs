using MelsaRa.DiskImage.EAL.Lib;
using static MelsaRa.DiskImage.EAL.Lib.ErrorHandling;


namespace MelsaRa.DiskImage.EAL.Lib;
/// <summary>
/// 退出码类
/// </summary>
public partial class ErrorHandling
{
    /// <summary>
    /// 是否成功
    /// </summary>
    public static bool IsSuccess(uint exitCode) => exitCode == 0u;
    /// <summary>
    /// 是否错误
    /// </summary>
    public static bool IsError(uint exitCode) => exitCode != 0u;
}
