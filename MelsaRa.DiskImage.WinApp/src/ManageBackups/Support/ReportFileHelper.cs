/*
 * Both methods get the report's path the same way and show the same not-found warning when the
 * path is missing or the file is not on disk. OpenReport then hands the path to the shell, and
 * SaveReportAs copies the file to a path the user picks. Neither method rethrows a failure: each
 * one logs it and then shows an error box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using Microsoft.Win32;
using DiskImageResources = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.ManageBackups.Support;

/// <summary>
/// Opens a report file with its associated program, or saves a copy of it where the user chooses.
/// </summary>
public static class ReportFileHelper
{
	public static void OpenReport(ReportFileViewModel reportFileVM)
	{
		// A null view model, a null report file or a null filename all give null here, so each of
		// them ends in the not-found warning.
		string filename = reportFileVM?.ReportFile?.Filename;
		if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
		{
			MessageBoxEx.Show(DiskImageResources.OpenReport_FileNotFound_Text, DiskImageResources.OpenReport_FileNotFound_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}

		try
		{
			// UseShellExecute = true lets the shell open the file with the program tied to its
			// extension, instead of starting the file as an executable.
			Process.Start(new ProcessStartInfo { FileName = filename, UseShellExecute = true });
		}
		catch (Exception ex)
		{
			Internals.Log?.Error($"ReportFileHelper.OpenReport: '{filename}': {ex.Message}");
			MessageBoxEx.Show(DiskImageResources.OpenReport_Error_Text, DiskImageResources.OpenReport_Error_Title, MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	public static void SaveReportAs(ReportFileViewModel reportFileVM)
	{
		string filename = reportFileVM?.ReportFile?.Filename;
		if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
		{
			MessageBoxEx.Show(DiskImageResources.OpenReport_FileNotFound_Text, DiskImageResources.OpenReport_FileNotFound_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}

		var dialog = new SaveFileDialog
		{
			Title = DiskImageResources.SaveReportAs_Title,
			Filter = DiskImageResources.SaveReportAs_Filter,
			FileName = Path.GetFileName(filename)
		};
		// ShowDialog returns bool?, so a cancelled or closed dialog gives false or null and the
		// method ends without any message.
		if (dialog.ShowDialog() != true)
			return;

		try
		{
			// The third argument true replaces any file already at the chosen path. The success
			// box shows only after the copy returns, and errors such as a locked or denied target
			// go to the catch.
			File.Copy(filename, dialog.FileName, true);
			MessageBoxEx.Show(DiskImageResources.SaveReportAs_Success_Text, DiskImageResources.SaveReportAs_Success_Title, MessageBoxButton.OK, MessageBoxImage.Information);
		}
		catch (Exception ex)
		{
			Internals.Log?.Error($"ReportFileHelper.SaveReportAs: '{filename}' -> '{dialog.FileName}': {ex.Message}");
			MessageBoxEx.Show(DiskImageResources.SaveReportAs_Error_Text, DiskImageResources.SaveReportAs_Error_Title, MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}
}
