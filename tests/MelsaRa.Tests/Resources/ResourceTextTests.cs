using System.Reflection;
using MelsaRa.DiskImage.Resources.Properties;

namespace MelsaRa.Tests.Resources;

/// <summary>The embedded neutral texts behind the strongly typed resource classes.</summary>
public sealed class ResourceTextTests
{
    [Fact]
    public void TextsWithPlaceholdersFormatWithTheArgumentsTheirCallersPass()
    {
        // As UserFacingError and the move dialog pass them: folder, free, required (plain forms after each).
        string tooSmall = string.Format(Errors.ENGINE_ERROR_VHD_TARGET_TOO_SMALL, @"E:\Disks", "1.5 GB", "20 GB");
        string noSpace = string.Format(DiskImage.Resources.Properties.Resources.BackupSetManageControl_Move_NotEnoughSpaceAvailable_Text,
            "1.5 GB", "1,610,612,736 bytes", "20 GB", "21,474,836,480 bytes");

        Assert.All(new[] { @"E:\Disks", "1.5 GB", "20 GB" }, part => Assert.Contains(part, tooSmall));
        Assert.All(new[] { "1,610,612,736 bytes", "21,474,836,480 bytes" }, part => Assert.Contains(part, noSpace));
        Assert.Equal("You are about to restore the backup of the source PC \"A\" to the destination PC \"B\". Continue?",
            string.Format(DiskImage.Resources.Properties.Resources.Confirm_StartRestore_PC_Message, "A", "B"));
    }

    [Fact]
    public void EveryDesignerKeyResolvesToText()
    {
        var classes = new[] { typeof(DiskImage.Resources.Properties.Resources), typeof(Errors), typeof(Report),
            typeof(Scheduling), typeof(Settings), typeof(Tools), typeof(TrayApp) };
        var empty = classes
            .SelectMany(c => c.GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string))
                .Where(p => string.IsNullOrEmpty((string)p.GetValue(null)))
                .Select(p => c.Name + "." + p.Name))
            .ToList();

        Assert.Empty(empty);
    }
}
