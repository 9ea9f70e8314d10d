/*
 * Contract for reading and refreshing fortress mode state, clearing it, recording created startup
 * media, and persisting everything through Save.
 */
using MelsaRa.DiskImage.Shared.Recovery;

namespace MelsaRa.DiskImage.WinApp.UI.Recovery.Services;

public interface IRecoveryStateService
{
	FortressModeState GetFortressModeState();

	StartupMediaState GetStartupMediaState();

	void RefreshFortressModeState();

	void RefreshFortressModeStateIfStale();

	void MarkFortressModeUpdatedNow();

	void ClearFortressModeState();

	void RecordStartupMediaCreated(StartupMediaType mediaType, string targetDevice);

	void Save();
}
