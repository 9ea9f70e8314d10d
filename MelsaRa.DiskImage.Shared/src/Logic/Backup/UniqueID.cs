/*
 * An identifier stored as one string of values joined by a tab; equality and hashing use that
 * string alone, compared ordinally.
 */
using System;
using System.Linq;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

[Serializable]
public class UniqueID
{
    private const string StringMarker = "\t";

    public string ID { get; set; } = string.Empty;

    public string[]? SplittedID
    {
        get
        {
            if (string.IsNullOrEmpty(ID))
                return null;

            // The fields are recomputed on every read.
            return ID.Split(StringMarker);
        }
    }

    public string SkippedID
    {
        get
        {
            if (SplittedID == null || SplittedID.Length < 4)
            {
                Log?.Debug($"UniqueID.SkippedID: Invalid split array (length={SplittedID?.Length ?? 0}, expected >= 4)");
                return string.Empty;
            }

            // Keeps fields 1 to 3 and drops field 0 and any beyond, so a, b, c, d, e joined by
            // tabs gives b, c, d joined by tabs. Fewer than four fields return an empty string
            // after the debug log.
            return string.Join(StringMarker, SplittedID[1], SplittedID[2], SplittedID[3]);
        }
    }

    public UniqueID() : base()
    {
    }

    public UniqueID(UniqueID uniqueID) : base()
    {
        ID = uniqueID.ID;
    }

    public UniqueID(string uniqueID) : base()
    {
        ID = uniqueID;
    }

    public static UniqueID GetUniqueIdentifier(params string[] values)
    {
        // A null values array gives an empty ID; a null element joins as an empty field.
        return new UniqueID { ID = values != null ? string.Join(StringMarker, values) : string.Empty };
    }

    public override bool Equals(object? obj) => obj is UniqueID id && ID == id.ID;

    public override int GetHashCode() => HashCode.Combine(ID);
}
