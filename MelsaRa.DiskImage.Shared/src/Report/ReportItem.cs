using MelsaRa.DiskImage.Shared.Logic.Status;
using System;
using System.Collections.Generic;
using ReportResources = MelsaRa.DiskImage.Resources.Properties.Report;

namespace MelsaRa.DiskImage.Shared.Report
{
    /// <summary>
    /// Report item consisting of a time stamp, a type, a phase and parameters
    /// (CTor sets UTC timestamp which can be changed per property)
    /// </summary>
    public class ReportItem
    {
        /// <summary>
        /// Timestamp
        /// </summary>
        public DateTime TimeStamp { get; internal set; } = DateTime.UtcNow;

        /// <summary>
        /// Type of the item (information, warning or error)
        /// </summary>
        public ReportItemType Type { get; set; }

        /// <summary>
        /// Phase of the operation
        /// </summary>
        public PhaseEnum? Phase { get; set; }

        /// <summary>
        /// Parameters for the item
        /// </summary>
        public object[] Parameters { get; set; }

        /// <summary>
        /// Report item type
        /// </summary>
        public enum ReportItemType
        {
            /// <summary>
            /// Information
            /// </summary>
            Info = 0,

            /// <summary>
            /// Warning
            /// </summary>
            Warning = 1,

            /// <summary>
            /// Error
            /// </summary>
            Error = 2
        }

        public override string ToString()
        {
            // The phase text is a template; its first parameter fills "#OPERATION#" or "{0}", and
            // the remaining parameters are appended after a colon.
            var text = this.Phase.HasValue ? MelsaRa.DiskImage.Shared.Report.Phase.MapPhase(this.Phase) : string.Empty;

            if (this.Parameters != null)
            {
                int paramsSkip = 0;
                if (!this.Phase.HasValue)
                {
                    // Without a phase, the first parameter is taken as the whole message and must
                    // be a string, else the cast throws.
                    text = (string)this.Parameters[0];
                    paramsSkip++;
                }
                else if (text.Contains("#OPERATION#"))
                {
                    text = text.Replace("#OPERATION#", this.Parameters[0].ToString());
                    paramsSkip++;
                }
                else if (text.Contains("{0}"))
                {
                    text = string.Format(text, this.Parameters[0]);
                    paramsSkip++;
                }

                // When the first parameter was used, only the rest is joined, e.g. parameters
                // ["Backup", "disk 1"] on a "{0} started" phase give "Backup started: disk 1".
                var extra = string.Join(" ", this.Parameters[paramsSkip..]).Trim();
                if (extra.Length > 0)
                {
                    text = string.IsNullOrEmpty(text) ? extra : text + ": " + extra;
                }
            }

            // The timestamp is kept in UTC and converted to local time only for display; the
            // bracketed type tag is what ReportFile later searches for.
            return $"[{this.TimeStamp.ToLocalTime():yyyy-MM-dd HH:mm:ss}] [{MapType(this.Type)}] {text}";
        }

        /// <summary>
        /// Maps the internal ReportItemType to the localized string
        /// </summary>
        /// <param name="type">Type</param>
        /// <returns>Localized string</returns>
        private static string MapType(ReportItemType type) => type switch
        {
            ReportItemType.Info => ReportResources.ReportType_Info,
            ReportItemType.Warning => ReportResources.ReportType_Warning,
            ReportItemType.Error => ReportResources.ReportType_Error,
            _ => string.Empty,
        };

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="obj">Object to compare</param>
        /// <returns>Bool</returns>
        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            ReportItem ri = (ReportItem)obj;
            // Parameters are compared by array reference, so two items with equal contents but
            // separate arrays differ.
            if (this.Type == ri.Type &&
                this.Phase == ri.Phase &&
                this.Parameters == ri.Parameters)

            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hash code
        /// </summary>
        /// <returns>The hash code</returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Collection of <see cref="ReportItem"/>
    /// </summary>
    public class ReportItemCollection : List<ReportItem>
    {
        /// <summary>
        /// Check if the item equals the last item with a phase in the collection
        /// </summary>
        /// <param name="reportItem">The report item to check against the last one in the collection</param>
        /// <returns>Bool</returns>
        public bool LastItemIdentical(ReportItem reportItem)
        {
            if (Count > 0)
            {
                // Items without a phase are skipped, so only the last phased item is compared.
                var lastItem = this.FindLast(p => p.Phase.HasValue);
                if (lastItem != null)
                {
                    return reportItem.Equals(lastItem);
                }
            }

            return false;
        }
    }
}
