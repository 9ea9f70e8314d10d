using System.Globalization;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.ViewModel;

namespace MelsaRa.DiskImage.Shared.Logic.Scheduling;

/// <summary>
/// The single "when" rule behind every surface that offers the choice between an automatic
/// and a manual run of a Backup Set.
///
/// <para>
/// The rule works out what the user actually asked for from the set's own state and writes the
/// resulting schedule back to the set.
/// </para>
///
/// <para>It is UI-framework free, so a test can drive it without a window. Each surface reads the
/// state it needs — <see cref="Answer"/> for a toggle, <see cref="Summary"/> for a line of
/// text — leaving the layout and its wording to the surface.</para>
/// </summary>
public sealed class WhenChoice
{
    /// <summary>
    /// The set is shared with the caller: every Apply, Choose and OnDestinationChanged writes its
    /// schedule in place, not into a copy.
    /// </summary>
    private readonly BackupSet _set;
    /// <summary>
    /// Set only when a user's Hotplug plan was forced to Daily by a fixed destination, so a later
    /// removable destination can restore it; cleared by a user edit or once the plan is Hotplug
    /// again.
    /// </summary>
    private bool _hotplugTurnedDaily;

    public WhenChoice(BackupSet set, bool canAutomate, bool scheduleEditedByUser = false)
    {
        _set = set;
        CanAutomate = canAutomate;
        ScheduleEditedByUser = scheduleEditedByUser;
    }

    /// <summary>
    /// Whether the selection can run itself, or must be started by hand.
    /// </summary>
    public bool CanAutomate { get; }

    /// <summary>
    /// Whether the user has chosen a schedule on this screen, as opposed to the set arriving with
    /// one already planned. Once chosen, the destination no longer overrides it.
    /// </summary>
    public bool ScheduleEditedByUser { get; private set; }

    /// <summary>
    /// The recurrence an automatic plan gets: <see cref="Schedule.RecurrencePattern.Hotplug"/> for a
    /// removable destination, <see cref="Schedule.RecurrencePattern.Daily"/> otherwise.
    /// </summary>
    public static Schedule.RecurrencePattern AutomaticRecurrenceFor(bool removableDestination) =>
        removableDestination ? Schedule.RecurrencePattern.Hotplug : Schedule.RecurrencePattern.Daily;

    /// <summary>The answer the set already gives — what a toggle should show coming in.</summary>
    public WhenAnswer Answer => _set.Schedule?.IsPlanned == true || _set.IsHotplug
        ? WhenAnswer.Automatically : WhenAnswer.OnlyWhenStarted;

    /// <summary>
    /// Applies the default for the selection: an automatic schedule when the selection can run
    /// itself, a manual one when it cannot.
    /// </summary>
    public void ApplyDefault(bool removableDestination)
    {
        // A selection that cannot automate always gets a manual plan, whatever the destination.
        if (!CanAutomate)
            ApplyManual();
        else
            ApplyAutomatic(removableDestination);
    }

    /// <summary>
    /// The user's explicit answer: <see cref="WhenAnswer.Automatically"/> asks for the scheduled
    /// run; anything else clears it.
    ///
    /// <para>Choosing automatic where the selection cannot automate clears the schedule instead,
    /// so the answer never promises a run that cannot happen.</para>
    /// </summary>
    public void Choose(WhenAnswer answer, bool removableDestination)
    {
        // An automatic answer that cannot be honoured falls through to manual rather than leaving
        // a schedule that would never run.
        if (answer == WhenAnswer.Automatically && CanAutomate)
        {
            // Re-choosing automatic on a plan that is already automatic leaves its recurrence,
            // time and run-if-missed untouched.
            if (Answer != WhenAnswer.Automatically)
                ApplyAutomatic(removableDestination);
        }
        else
            ApplyManual();
    }

    /// <summary>
    /// Reconciles the plan with the destination once its type is known.
    ///
    /// <para>
    /// - A removable destination with no schedule of the user's making becomes
    ///   <see cref="Schedule.RecurrencePattern.Hotplug"/>, so the run follows the next plug-in.
    ///
    /// - A destination known not to be removable turns a Hotplug plan into a Daily one; a plan
    ///   turned Daily this way goes back to Hotplug when the destination is removable again.
    ///
    /// - Otherwise a schedule the user has chosen is left alone.
    /// </para>
    ///
    /// <para>Returns <c>true</c> when the recurrence changed, so the caller can report it.</para>
    /// </summary>
    public bool OnDestinationChanged(bool removableDestination, bool knownNonHotplugDestination)
    {
        // A manual or absent plan has nothing to reconcile; this guard is also what makes the
        // Schedule dereference below non-null.
        if (Answer != WhenAnswer.Automatically)
            return false;

        // Kept so the return value compares the recurrence before and after, not whether any
        // branch ran.
        var recurrence = _set.Schedule!.Recurrence;
        // Branch order matters: a removable destination wins first, and a user's Hotplug plan is
        // turned Daily even though the user chose it, because a fixed destination is never plugged
        // in.
        if (!ScheduleEditedByUser && removableDestination)
            _set.Schedule.Recurrence = Schedule.RecurrencePattern.Hotplug;
        else if (_set.IsHotplug && knownNonHotplugDestination)
        {
            _hotplugTurnedDaily = true;
            SetDaily();
        }
        else if (!ScheduleEditedByUser && knownNonHotplugDestination)
            SetDaily();
        else if (_hotplugTurnedDaily && removableDestination && _set.Schedule.Recurrence == Schedule.RecurrencePattern.Daily)
            _set.Schedule.Recurrence = Schedule.RecurrencePattern.Hotplug;

        // Once the plan is Hotplug, whether restored or set directly, there is no forced Daily
        // left to undo.
        if (_set.IsHotplug)
            _hotplugTurnedDaily = false;

        return _set.Schedule.Recurrence != recurrence;
    }

    /// <summary>Records a change the user made to the schedule itself, taking it from the destination.</summary>
    public void MarkEdited()
    {
        // From here on a removable destination no longer converts the plan to Hotplug on its own,
        // and a fixed destination only changes a Hotplug plan.
        ScheduleEditedByUser = true;
        _hotplugTurnedDaily = false;
    }

    /// <summary>
    /// What the plan means, stated in a sentence. Empty when there is no plan.
    /// </summary>
    public string Summary(string destinationName) => Describe(_set.Schedule, destinationName);

    /// <summary>
    /// What a plan means, stated in a sentence.
    ///
    /// <para>
    /// Hotplug and run-if-missed are modifiers, not content, so they are named as modifiers.
    /// Shared by every surface that states the plan, so they cannot be worded apart. Empty when
    /// the set has no plan.
    /// </para>
    /// </summary>
    public static string Describe(Schedule? schedule, string destinationName)
    {
        // A plan with recurrence None that is not Hotplug is a manual run and is described as
        // nothing, so callers can hide the line.
        if (schedule == null || (!schedule.IsPlanned && !schedule.IsHotplug))
            return string.Empty;

        var facts = new List<string>(2);

        if (schedule.IsHotplug)
        {
            // With no destination name the sentence is worded without one instead of leaving an
            // empty slot.
            facts.Add(string.IsNullOrWhiteSpace(destinationName)
                ? Properties.Resources.When_Summary_Hotplug_NoName
                : string.Format(Properties.Resources.When_Summary_Hotplug, destinationName));

            //	A one-day delay between runs is worth naming.
            if (schedule.HotplugNextRunDelay == 86400)
                facts.Add(Properties.Resources.When_Summary_OncePerDay);
        }
        else if (schedule.Recurrence == Schedule.RecurrencePattern.Daily && schedule.RecurEvery <= 1)
            facts.Add(string.Format(Properties.Resources.When_Summary_Daily,
                schedule.StartBoundary.ToString("t", CultureInfo.CurrentCulture)));
        else
            facts.Add(ScheduleViewModel.ReccurencePattern(schedule, false, null, true));

        // Only planned, recurring schedules can miss a run, so the modifier is never added to a
        // Hotplug-only or one-off line.
        if (schedule.IsPlanned && schedule.RunIfMissed && schedule.Recurrence != Schedule.RecurrencePattern.None)
            //	Modifier, not content: the pattern line already names the recurrence.
            facts.Add(Properties.Resources.When_Summary_RunIfMissed);

        // At most two facts: the pattern line and one modifier.
        return string.Join(Properties.Resources.Home_Hero_Fact_Separator, facts);
    }

    private void ApplyAutomatic(bool removableDestination)
    {
        // Creates the schedule if missing, so the null-forgiving access below always has a
        // schedule.
        _set.CreateOrUpdateSchedule();

        if (removableDestination)
            _set.Schedule!.Recurrence = Schedule.RecurrencePattern.Hotplug;
        else
            SetDaily();
    }

    /// <summary>
    /// Also resets the interval to every day and turns run-if-missed on, so a Hotplug plan turned
    /// Daily does not keep stale settings.
    /// </summary>
    private void SetDaily()
    {
        _set.CreateOrUpdateSchedule();

        var schedule = _set.Schedule!;
        schedule.Recurrence = Schedule.RecurrencePattern.Daily;
        schedule.RecurEvery = 1;
        schedule.RunIfMissed = true;
    }

    /// <summary>
    /// Recurrence None keeps the rest of the schedule, so a later automatic choice can reuse it.
    /// </summary>
    private void ApplyManual()
    {
        //  No plan at all is already a manual state.
        if (_set.Schedule != null)
            _set.Schedule.Recurrence = Schedule.RecurrencePattern.None;
    }
}
