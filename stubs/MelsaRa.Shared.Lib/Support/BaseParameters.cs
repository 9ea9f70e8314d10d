// Stand-in for the maker's MelsaRa.Shared.Lib (not available): command-line switches of the form /KEY or /KEY:VALUE.
using System;
using System.Linq;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Support
{
    public class BaseParameters
    {
        public const string PARAMETER_LANGUAGE = "/LANG:";

        public bool IsValid { get; set; } = true;

        public string LangCode { get; set; }

        /// <summary>The arguments as given, to pass on when the program restarts itself.</summary>
        public string[] Args { get; protected set; } = Array.Empty<string>();

        /// <summary>Takes the language switch; other switches are left to the derived parser.</summary>
        public bool ParseParameters(string[] args)
        {
            Args = args?.ToArray() ?? Array.Empty<string>();
            IsValid = true;
            foreach (string arg in Args)
            {
                string value = arg?.Trim() ?? string.Empty;
                if (value.StartsWith(PARAMETER_LANGUAGE, StringComparison.OrdinalIgnoreCase))
                {
                    LangCode = value.Substring(PARAMETER_LANGUAGE.Length);
                    if (string.IsNullOrWhiteSpace(LangCode))
                    {
                        Internals.Log?.Error("Language parameter missing value: " + value);
                        IsValid = false;
                    }
                }
            }
            return IsValid;
        }

        /// <summary>Whether the argument is the switch itself, or the switch with a ":value" part; case is ignored.</summary>
        public static bool GetArgument(string arg, string parameter)
        {
            if (arg == null || string.IsNullOrEmpty(parameter))
                return false;
            string value = arg.Trim();
            string key = parameter.TrimEnd(':');
            return value.Equals(key, StringComparison.OrdinalIgnoreCase)
                || value.StartsWith(key + ":", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Appends a switch to a command line, separated by a space.</summary>
        public static string AddParameter(string commandLine, string parameter)
            => string.IsNullOrEmpty(commandLine) ? parameter : commandLine + " " + parameter;

        public static string CreateLanguageParameter(string langCode) => PARAMETER_LANGUAGE + langCode;
    }
}
