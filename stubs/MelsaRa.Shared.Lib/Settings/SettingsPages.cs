// Stand-in for the maker's MelsaRa.Shared.Lib (not available): what the general and log settings pages edit and how they are labelled.
using System;
using System.Collections.Generic;

namespace MelsaRa.Shared.Lib.Base.Settings
{
    public interface IGeneralSettings
    {
        string Language { get; set; }
        SettingsBase.AppViewModeEnum AppViewMode { get; set; }
    }

    public interface ILogSettings
    {
        bool LogEnabled { get; set; }
        bool HasDiagnosticLog { get; }
        bool DiagnosticLogEnabled { get; set; }
        /// <summary>Where the diagnostic log is written; null shows no path.</summary>
        string DiagnosticLogLocation { get; }
    }

    public class GeneralSettingsPageOptions
    {
        public string Header { get; set; }
        public IReadOnlyList<SettingsBase.AppViewModeEnum> ViewModes { get; set; }
        public Func<bool> LanguageEnabledWhen { get; set; }
        public Func<string> LanguageHint { get; set; }
    }

    public class LogSettingsPageOptions
    {
        public string Header { get; set; }
        public string LogTitle { get; set; }
        public string LogDescription { get; set; }
        public Func<bool> LogEnabledWhen { get; set; }
        public string DiagnosticTitle { get; set; }
        public string DiagnosticDescription { get; set; }
        public Func<bool> DiagnosticEnabledWhen { get; set; }
    }
}
