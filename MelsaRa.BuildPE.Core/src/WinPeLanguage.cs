using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.BuildPE.Core;

/// <summary>
/// Aligns a Windows PE image with its language.<br/>
/// The language pack (lp.cab) and the language-specific cabs of the installed
/// optional components (like WinPE-WMI_de-de.cab) come from the ADK folder
/// Assessment and Deployment Kit\Windows Preinstallation Environment\
/// &lt;architecture&gt;\WinPE_OCs\&lt;language&gt;.<br/>
/// The language pack is added first, then the language parts one by one, and
/// finally the image's default UI language is set to the wanted one.
/// </summary>
public static class WinPeLanguage
{
    private const string LanguagePackFile = "lp.cab";

    /// <summary>
    /// The Windows PE optional components folder of the ADK installed under
    /// <paramref name="kitsRoot"/> for <paramref name="architecture"/> (the ADK
    /// architecture names - amd64, x86, arm64), or null when it is not there.
    /// </summary>
    public static string? WinPeOptionalComponentsDirectory(string? kitsRoot, string architecture)
    {
        return string.IsNullOrWhiteSpace(kitsRoot)
            ? null
            : Directory.Exists(
                      Path.Combine(kitsRoot,
                                   "Assessment and Deployment Kit",
                                   "Windows Preinstallation Environment",
                                   architecture,
                                   "WinPE_OCs"))
                ? Path.Combine(kitsRoot,
                               "Assessment and Deployment Kit",
                               "Windows Preinstallation Environment",
                               architecture,
                               "WinPE_OCs")
                : null;
    }

    /// <summary>
    /// The ADK component name of a package identity - "WinPE-WMI-Package~
    /// 31bf3856ad364e35~amd64~~10.0.26100.1", published by DISM -
    /// null for anything that is not a Windows PE language-neutral package
    /// (drivers, *_loc, language-specific cabs).
    /// </summary>
    public static string? OptionalComponentName(string? packageIdentity)
    {
        if (string.IsNullOrWhiteSpace(packageIdentity))
        {
            return null;
        }

        var              parts = packageIdentity.Split('~');
        // A package identity has at least five '~'-separated fields; an empty fourth field (the
        // culture) marks a language-neutral package, so language-specific packages and anything
        // shorter are skipped.
        if (parts.Length < 5 || parts[3].Length != 0)
        {
            return null;
        }

        var component = parts[0];
        if (component.StartsWith("Microsoft-Windows-WinPE-", StringComparison.OrdinalIgnoreCase))
        {
            // Strips only "Microsoft-Windows-", so "Microsoft-Windows-WinPE-WMI-Package" becomes
            // "WinPE-WMI-Package" and matches the ADK cab naming below.
            component = component["Microsoft-Windows-".Length..];
        }

        // Requires something between the prefix and the suffix: "WinPE-WMI-Package" yields
        // "WinPE-WMI", while a bare "WinPE--Package" yields null.
        return component.StartsWith("WinPE-", StringComparison.OrdinalIgnoreCase) &&
               component.EndsWith("-Package", StringComparison.OrdinalIgnoreCase) &&
               component.Length > "WinPE-".Length + "-Package".Length
            ? component[..^"-Package".Length]
            : null;
    }

    /// <summary>
    /// The cabs to add for a language, in order: the language pack itself, then
    /// the language specific parts of the installed optional components. An
    /// empty list when there is no lp.cab of that language (ADK without the
    /// optional component).
    /// </summary>
    public static IReadOnlyList<string> SelectLanguageCabs(string languageDirectory, string language, IEnumerable<string> installedPackages)
    {
        var lp = Path.Combine(languageDirectory, LanguagePackFile);
        if (!File.Exists(lp))
        {
            return Array.Empty<string>();
        }

        // The language pack stays at index 0: AddLanguage checks applicability and adds it before
        // the language parts, since those parts need it in the image first.
        List<string> cabs = [lp];
        // Distinct keeps a component that appears under more than one package identity from being
        // added twice.
        foreach (var component in installedPackages
                                  .Select(OptionalComponentName)
                                  .OfType<string>()
                                  .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The language part is named after the component and the lowercased language, e.g.
            // "WinPE-WMI" with "de-DE" gives "WinPE-WMI_de-de.cab"; components without such a cab
            // are left out rather than failing.
            var cab = Path.Combine(languageDirectory, component + "_" + language.ToLowerInvariant() + ".cab");
            if (File.Exists(cab))
            {
                cabs.Add(cab);
            }
        }

        return cabs;
    }

    /// <summary>
    /// The ADK architecture folder name of a processor architecture, null
    /// for any other.
    /// </summary>
    public static string? AdkArchitecture(DismProcessorArchitecture architecture)
    {
        return architecture switch
               {
                   DismProcessorArchitecture.Amd64 => "amd64",
                   DismProcessorArchitecture.X86   => "x86",
                   DismProcessorArchitecture.Arm64 => "arm64",
                   _                               => null,
               };
    }

    /// <summary>
    /// The Windows Kits root of an installed ADK (the Installed Roots registry
    /// key), null when it is not there.
    /// </summary>
    public static string? FindKitsRoot()
    {
        try
        {
            // The 32-bit registry view is opened explicitly so the Installed Roots key is looked
            // up in the same view regardless of the process bitness.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key  = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows Kits\Installed Roots");
            if (key?.GetValue("KitsRoot10") is string kitsRoot &&
                !string.IsNullOrWhiteSpace(kitsRoot))
            {
                return kitsRoot;
            }
        }
        catch (Exception ex)
        {
            // Any failure reading the registry only means no ADK is found; the caller then keeps
            // the image's language.
            LogClass.WriteToLog("Windows PE language: the ADK location could not be read: " + ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Makes the image's default UI language match the wanted one, adding the
    /// language packs first when the image does not have them.
    /// </summary>
    public static bool Apply(string? mountDir, DismImageInfo? imageInfo, string? language, IProgress<DismProgressInfo>? progress)
    {
        try
        {
            if (imageInfo is null || string.IsNullOrWhiteSpace(language))
            {
                LogClass.WriteToLog("Windows PE language: image information or language ('" + language + "') missing - left as it is");
                return false;
            }

            // An out-of-range default index is treated as an unknown default instead of throwing,
            // so the comparison below then never matches and the language is set.
            var installed = imageInfo.DefaultLanguageIndex >= 0 && imageInfo.DefaultLanguageIndex < imageInfo.Languages.Count
                ? imageInfo.Languages[imageInfo.DefaultLanguageIndex]
                : null;
            LogClass.WriteToLog($"Windows PE language: image has {string.Join(", ", imageInfo.Languages)} (default {installed ?? "unknown"}), wanted {language}");
            if (string.Equals(installed, language, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The language pack is only added when the image lacks the language entirely; if it is
            // present but not default, only the UI language is switched.
            if (!imageInfo.Languages.Any(l => string.Equals(l, language, StringComparison.OrdinalIgnoreCase)) &&
                !AddLanguage(mountDir, imageInfo.Architecture, language, progress))
            {
                return false;
            }

            return SetUiLanguage(mountDir, language);
        }
        catch (Exception ex)
        {
            LogClass.WriteToLog("Windows PE language: " + language + " could not be applied: " + ex.Message);
            return false;
        }
    }

    private static bool AddLanguage(string? mountDir, DismProcessorArchitecture architecture, string language, IProgress<DismProgressInfo>? progress)
    {
        var architectureFolder = AdkArchitecture(architecture);
        // FindKitsRoot is only consulted for a known ADK architecture; any other architecture ends
        // here with the image unchanged.
        var optionalComponents = architectureFolder is null ? null : WinPeOptionalComponentsDirectory(FindKitsRoot(), architectureFolder);
        if (optionalComponents is null)
        {
            LogClass.WriteToLog($"Windows PE language: no Windows ADK with the Windows PE add-on for {architecture} installed - the image keeps its language");
            return false;
        }

        var languageDirectory = Path.Combine(optionalComponents, language.ToLowerInvariant());
        using var session = PEDismHost.Current.OpenOfflineSession(mountDir);
        var cabs = SelectLanguageCabs(languageDirectory, language, session.GetPackages().Select(p => p.PackageName));
        if (cabs.Count == 0)
        {
            LogClass.WriteToLog("Windows PE language: the ADK has no language pack " + Path.Combine(languageDirectory, LanguagePackFile) + " - the image keeps its language");
            return false;
        }

        // Only a language pack that fits this image is added; otherwise the
        // image keeps its language.
        var first = session.GetPackageInfoByPath(cabs[0]);
        if (!first.Applicable)
        {
            LogClass.WriteToLog($"Windows PE language: {first.PackageName} from {cabs[0]} does not fit this image (another Windows build?) - the image keeps its language");
            return false;
        }

        LogClass.WriteToLog($"Windows PE language: adding {cabs[0]} ({first.PackageName})");
        // A failure adding the language pack itself is not caught here, so it reaches Apply's
        // handler and the language is not set.
        session.AddPackage(cabs[0], progress: progress, cancellationToken: BuildCancellation.Token);
        foreach (var cab in cabs.Skip(1))
        {
            // Cancellation is checked between parts so a cancelled build stops before the next cab
            // and skips setting the UI language.
            if (BuildCancellation.IsCancellationRequested)
            {
                return false;
            }

            try
            {
                LogClass.WriteToLog("Windows PE language: adding " + cab);
                session.AddPackage(cab, progress: progress, cancellationToken: BuildCancellation.Token);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // A language part that does not fit this image version is ignorable - the
                // language pack itself made it in.
                LogClass.WriteToLog("Windows PE language: " + cab + " could not be added: " + ex.Message);
            }
        }

        return true;
    }

    private static bool SetUiLanguage(string? mountDir, string language)
    {
        // The mount folder is embedded in quotes and the language unquoted on the dism command
        // line, so a quote in the path or a language outside the tag pattern (e.g. "de-DE",
        // "sr-Latn-RS") is refused instead of being passed on.
        if (mountDir?.Contains('"') == true ||
            !Regex.IsMatch(language, "^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8})*$"))
        {
            LogClass.WriteToLog("Windows PE language: mount folder or language not usable for dism - the image keeps its language");
            return false;
        }

        // DISM run synchronously, without a window.
        var psi = new ProcessStartInfo
                  {
                      FileName        = Path.Combine(Environment.SystemDirectory, "dism.exe"),
                      Arguments       = $"/image:\"{mountDir}\" /Set-UILang:{language}",
                      UseShellExecute = false,
                      CreateNoWindow  = true
                  };
        using var process     = Process.Start(psi);
        if (process is null)
        {
            return false;
        }

        // Waits without a timeout; the exit code is the only success signal, as dism output is not
        // captured.
        process.WaitForExit();
        LogClass.WriteToLog($"Windows PE language: default UI language {language}: dism exit code {process.ExitCode}");
        return process.ExitCode == 0;
    }
}
