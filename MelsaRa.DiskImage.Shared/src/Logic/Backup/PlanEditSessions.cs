namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Registry of plan editors currently open in this process.
/// While a plan is open for editing, work that re-reads the configuration for
/// that plan must hold off until the editor closes, or the editor's later
/// save would discard the just-applied result.
/// </summary>
public static class PlanEditSessions
{
    /// <summary>Stable kind keys for deferred work.</summary>
    public const string Retention = "retention";
    public const string ServiceResync = "service-resync";

    private static readonly object Gate = new object();
    private static readonly Dictionary<Guid, Dictionary<string, Action>> Open =
        new Dictionary<Guid, Dictionary<string, Action>>();

    /// <summary>Record the beginning of an edit session for this plan.</summary>
    public static void Begin(Guid planId)
    {
        lock (Gate)
        {
            // A second Begin for an open plan keeps its already-deferred work instead of dropping
            // it.
            if (!Open.ContainsKey(planId))
            {
                Open[planId] = new Dictionary<string, Action>(StringComparer.Ordinal);
            }
        }
    }

    /// <summary>True while the editor for this plan is open.</summary>
    public static bool IsEditing(Guid planId)
    {
        lock (Gate)
        {
            return Open.ContainsKey(planId);
        }
    }

    /// <summary>
    /// True -- and the work parked under its kind, replacing any queued
    /// work of the same kind -- when the editor for this plan is open.
    /// False when no session is open: the caller must then perform the work itself.
    /// </summary>
    public static bool DeferWhileEditing(Guid planId, string kind, Action work)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(work);
        lock (Gate)
        {
            // No open session means nothing is queued; the caller has to run the work now.
            if (!Open.TryGetValue(planId, out Dictionary<string, Action>? deferred))
            {
                return false;
            }
            // Last call wins per kind, so repeated deferrals of the same kind run once on close.
            deferred[kind] = work;
            return true;
        }
    }

    /// <summary>
    /// Close the edit session for this plan and hand back the deferred
    /// work to run. Retention work always comes first.
    /// </summary>
    public static IReadOnlyList<Action> End(Guid planId)
    {
        lock (Gate)
        {
            // Ending a plan that was never begun, or ending it twice, returns no work.
            if (!Open.Remove(planId, out Dictionary<string, Action>? deferred))
            {
                return Array.Empty<Action>();
            }
            List<Action> ordered = new List<Action>(deferred.Count);
            // Retention is taken out first so it precedes the rest; the order of the other kinds
            // follows the dictionary and is not defined.
            if (deferred.Remove(Retention, out Action? retention))
            {
                ordered.Add(retention);
            }
            ordered.AddRange(deferred.Values);
            // The actions are returned and not run under the lock, so they may call back into this
            // class without deadlock.
            return ordered;
        }
    }
}
