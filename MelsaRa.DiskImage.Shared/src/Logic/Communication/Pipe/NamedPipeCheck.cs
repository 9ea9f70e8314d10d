/*
 * Reports whether WaitNamedPipe succeeds for the name under the local \\.\pipe\ prefix; any
 * failure gives false, whatever its cause.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.DiskImage.Shared.Logic.Communication.Pipe
{
	static class NamedPipeCheck
	{
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		static extern bool WaitNamedPipe(string lpNamedPipeName, uint nTimeOut);

		const int ERROR_FILE_NOT_FOUND = 2;
		internal static bool PipeExists(string pipeName)
		{
			if (!WaitNamedPipe(@"\\.\pipe\" + pipeName, 0))
			{
				return false;
			}
			return true;
		}
	}
}
