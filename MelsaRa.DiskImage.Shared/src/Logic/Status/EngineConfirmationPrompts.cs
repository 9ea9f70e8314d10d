using System;
using MelsaRa.DiskImage.Contracts.Engine;

namespace MelsaRa.DiskImage.Shared.Logic.Status
{
    /// <summary>
    /// Process-wide hooks that answer engine confirmation requests and missing image-part prompts.
    /// </summary>
    public static class EngineConfirmationPrompts
    {
        /// <summary>Answers an engine confirmation request.</summary>
        public static Func<EngineConfirmationKind, string, bool>? ConfirmationHandler { get; set; }

        /// <summary>Provides the path of a missing image part.</summary>
        public static Func<string, string>? MissingImagePartPathProvider { get; set; }
    }
}
