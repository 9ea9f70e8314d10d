using System.Xml.Serialization;
using MelsaRa.Shared.WinRE;

namespace MelsaRa.BuildPE.Core
{
    /// <summary>
    /// A product package as its config.xml describes it, plus what the builder learns about it at run
    /// time (its zip, its licences, whether it is left out).
    /// </summary>
    public class OOProductXML
    {
        public string Name { get; set; }
        public bool MainProduct { get; set; }
        public bool NeedLicence { get; set; }
        public bool NeedEnterpriseLicence { get; set; }
        public bool Optional { get; set; }
        public bool IgnoreCfgIfTrial { get; set; }
        public string DownloadArchiveX64 { get; set; }
        public string PathInDownloadArchive { get; set; } = string.Empty;
        public string PathToDownloadDestination { get; set; }
        public xmlCompatibleEditions[] CompatibleEditions { get; set; }
        public xmlLicense[] XmlLicence { get; set; }
        public xmlRegistry[] Registry { get; set; }
        public xmlShellLink[] ShellLink { get; set; }
        public xmlClassReg[] ClassReg { get; set; }
        public xmlDownloadCopy[] DownloadCopy { get; set; }
        public xmlHostDirectory[] HostDirectory { get; set; }
        public xmlHostFile[] HostFile { get; set; }

        /// <summary>The package zip the config came from.</summary>
        [XmlIgnore]
        public string ZipPath { get; set; }

        [XmlIgnore]
        public List<OOLicense> Licenses { get; set; } = [];

        [XmlIgnore]
        public bool LicenseValid { get; set; }

        /// <summary>Left off the medium.</summary>
        [XmlIgnore]
        public bool Ignore { get; set; }
    }

    public class xmlCompatibleEditions
    {
        [XmlElement("Edition")]
        public string[] Edition { get; set; } = [];
    }

    public class xmlLicense
    {
        public string Edition { get; set; }
        public xmlCompatibleEditions CompatibleEditions { get; set; } = new();
        public string LicenceDll32 { get; set; }
        public string LicenceDll64 { get; set; }
        public string RegLicKey { get; set; }
    }

    public class xmlRegistry
    {
        public string Root { get; set; } = string.Empty;
        public string Subkey { get; set; }
        public string SubkeySinglePattern { get; set; }
        public bool UseOnlyIfMainProduct { get; set; }
        public xmlCompatibleEditions CompatibleEditions { get; set; } = new();
        public xmlRegistryValue[] RegistryValue { get; set; }
    }

    public class xmlRegistryValue
    {
        public xmlRegistryValue()
        {
        }

        public xmlRegistryValue(string valueSubkey, string valueName, string valueContent, string valuePattern, string valueType)
        {
            ValueSubkey = valueSubkey;
            ValueName = valueName;
            ValueContent = valueContent;
            ValuePattern = valuePattern;
            ValueType = valueType;
        }

        public string ValueSubkey { get; set; }
        public string ValueName { get; set; }
        public string ValueContent { get; set; }
        public string ValuePattern { get; set; }
        public string ValueType { get; set; }

        /// <summary>A value with a title is only written when the user says yes to it.</summary>
        public string OptionalTitle { get; set; }
        public string OptionalDescription { get; set; }

        [XmlIgnore]
        public bool UseOptional { get; set; }
    }

    public class xmlShellLink
    {
        public string Name { get; set; }
        public string TargetPath { get; set; }
        public string Args { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconFile { get; set; }
        public int IconIndex { get; set; }
    }

    public class xmlClassReg
    {
        public bool Wow64 { get; set; }
        public string Directory { get; set; }
        public string FilePattern { get; set; }
    }

    public class xmlDownloadCopy
    {
        public string Source { get; set; }
        public string Target { get; set; }
    }

    public class xmlHostDirectory
    {
        public string Root { get; set; }
        public string Directory { get; set; }

        [XmlElement("DirectoryPattern")]
        public string[] DirectoryPattern { get; set; } = [];
    }

    public class xmlHostFile
    {
        public string Root { get; set; }
        public string Directory { get; set; }

        [XmlElement("FilePattern")]
        public string[] FilePattern { get; set; } = [];
    }
}
