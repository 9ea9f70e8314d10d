using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace MelsaRa.DiskImage.EngineAdapter;

/// <summary>
/// One imaging session on a machine at a time, enforced by a machine-wide named mutex that
/// spans sessions and users.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MachineImagingInterlock : IDisposable
{
    /// <summary>Global kernel namespace: one lock per machine, visible to every logged-on session.</summary>
    public const string MutexName = @"Global\MelsaRa.DiskImage.ImagingInterlock";

    /// <summary>
    /// The principals the lock's security trusts: they get full control, and an object owned by
    /// anyone else is not trusted.
    /// </summary>
    private static readonly SecurityIdentifier LocalSystemSid = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier AdministratorsSid =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>
    /// The open failure last reported, so that the same failure recurring is reported once,
    /// not on every attempt.
    /// </summary>
    private static OpenFailure? _lastReportedOpenFailure;

    /// <summary>
    /// Where a warning about the lock is told to the operator.
    /// </summary>
    public static Action<string>? WarningSink { get; set; }

    private Mutex? _mutex;
    private bool _held;

    private MachineImagingInterlock(Mutex mutex)
    {
        _mutex = mutex;
        _held = true;
    }

    /// <summary>
    /// Claims the machine for this process, waiting at most <paramref name="timeout"/>. Null when
    /// the lock is not released in time or cannot be opened; an abandoned lock is taken over as
    /// held, so Dispose still releases it exactly once.
    /// </summary>
    public static MachineImagingInterlock? TryAcquire(TimeSpan timeout) =>
        TryAcquire(MutexName, timeout);

    /// <summary>Name-seam for tests; production uses <see cref="TryAcquire(TimeSpan)"/>.</summary>
    internal static MachineImagingInterlock? TryAcquire(string name, TimeSpan timeout)
    {
        // A null mutex here means both create and plain open failed; imaging is then reported as
        // busy.
        var mutex = CreateOrOpen(name);
        if (mutex is null)
        {
            return null; // Open failed and was reported to the sink.
        }

        bool held;
        try
        {
            held = mutex.WaitOne(timeout, exitContext: false);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still grants ownership to this thread, so it is treated as
            // acquired.
            held = true; // Ownership recorded; Dispose's single ReleaseMutex pairs it.
        }

        if (!held)
        {
            // Not acquired within the timeout: the handle is closed so it does not keep the object
            // alive.
            mutex.Dispose();
            return null;
        }

        return new MachineImagingInterlock(mutex);
    }

    /// <summary>
    /// A zero-timeout probe: true when the lock could be taken right now. The lock is released
    /// again at once, so the answer can be stale the instant it is returned; false also when the
    /// lock cannot be opened.
    /// </summary>
    public static bool IsAvailable()
    {
        // The probe is released on dispose, so this call never keeps the lock.
        using var probe = TryAcquire(TimeSpan.Zero);
        return probe is not null;
    }

    /// <summary>
    /// The security a fresh mutex is created with: full control only to SYSTEM and
    /// Administrators, with Administrators as owner unless <paramref name="withOwner"/> is false.
    /// </summary>
    internal static MutexSecurity CreateSecurity(bool withOwner = true)
    {
        var security = new MutexSecurity();
        if (withOwner)
        {
            // Setting the owner is optional because an existing object's owner may be rejected
            // when its access is only being limited.
            security.SetOwner(AdministratorsSid);
        }

        security.AddAccessRule(new MutexAccessRule(
            LocalSystemSid, MutexRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(
            AdministratorsSid, MutexRights.FullControl, AccessControlType.Allow));
        return security;
    }

    private static Mutex? CreateOrOpen(string name)
    {
        // Create with the restricted security first; if that fails, open the mutex plainly.
        try
        {
            // If the object already exists its security is kept; the restricted security applies
            // only to a fresh object.
            var created = MutexAcl.Create(false, name, out _, CreateSecurity());
            ForgetOpenFailure(name); // the object is whole again: a later failure is a new fact
            return created;
        }
        catch (Exception)
        {
            try
            {
                // The plain open takes whatever security the existing object has, so a failure of
                // the restricted create does not block imaging.
                var mutex = new Mutex(false, name);
                ForgetOpenFailure(name);
                return mutex;
            }
            catch (Exception ex)
            {
                // Never swallowed silently: an operator who sees imaging refused must be able to
                // discover why.
                ReportOpenFailure(name,
                    $"The machine-wide imaging lock '{name}' cannot be opened " +
                    $"({ex.GetType().Name}: {ex.Message}); imaging is treated as busy until it can.");
                return null;
            }
        }
    }

    /// <summary>A successful open forgets a previously reported failure, so a later one reports again.</summary>
    private static void ForgetOpenFailure(string name)
    {
        var previous = _lastReportedOpenFailure;
        if (previous is not null && string.Equals(previous.Name, name, StringComparison.Ordinal))
        {
            // CompareExchange clears only if no newer failure replaced the entry in between.
            Interlocked.CompareExchange(ref _lastReportedOpenFailure, null, previous);
        }
    }

    private static void ReportOpenFailure(string name, string message)
    {
        var failure = new OpenFailure(name, message);
        // Records are compared by value, so the same name and message repeated are reported once.
        if (Interlocked.Exchange(ref _lastReportedOpenFailure, failure) == failure)
        {
            return; // the same failure again: one statement, not a flood
        }

        try
        {
            WarningSink?.Invoke(message);
        }
        catch
        {
            // A failing sink must not turn an open failure into an acquisition failure too.
        }
    }

    // ---- Ownership of the object itself ----

    /// <summary>
    /// Whether a lock's security may be trusted: its owner must be SYSTEM or Administrators, and
    /// no one else may be granted access.
    /// </summary>
    internal static ObjectTrust Classify(MutexSecurity security)
    {
        if (!IsTrustedPrincipal(security.GetOwner(typeof(SecurityIdentifier))))
        {
            return ObjectTrust.ForeignOwner;
        }

        foreach (MutexAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Deny rules are ignored; only an Allow rule to anyone but SYSTEM or Administrators
            // makes the object open to others.
            if (rule.AccessControlType == AccessControlType.Allow && !IsTrustedPrincipal(rule.IdentityReference))
            {
                return ObjectTrust.OpenToOthers;
            }
        }

        return ObjectTrust.Trusted;
    }

    /// <summary>
    /// An owner or identity that is null or not translated to a SID is never trusted.
    /// </summary>
    private static bool IsTrustedPrincipal(IdentityReference? identity) =>
        identity is SecurityIdentifier sid && (sid.Equals(LocalSystemSid) || sid.Equals(AdministratorsSid));

    /// <summary>
    /// Creates or opens the lock object and holds it open for as long as the returned anchor
    /// lives; an existing object is inspected and, when it is not trusted, its access is limited
    /// where possible.
    /// </summary>
    public static Anchor HoldObject() => HoldObject(MutexName);

    internal static Anchor HoldObject(string name)
    {
        Mutex? mutex = null;
        try
        {
            mutex = MutexAcl.Create(false, name, out bool createdNew, CreateSecurity());
            // A freshly created object has the restricted security already and needs no
            // inspection.
            return createdNew ? new Anchor(mutex, AnchorState.Created, null) : Inspect(mutex);
        }
        catch (Exception securedCreateFailure)
        {
            // Disposed because a create that handed back a handle then failed would otherwise leak
            // it.
            mutex?.Dispose();
            bool createdPlain;
            try
            {
                mutex = new Mutex(false, name, out createdPlain);
            }
            catch (Exception ex)
            {
                return new Anchor(null, AnchorState.Unavailable, $"{ex.GetType().Name}: {ex.Message}");
            }

            return createdPlain
                ? new Anchor(mutex, AnchorState.CreatedWithDefaultSecurity,
                    $"{securedCreateFailure.GetType().Name}: {securedCreateFailure.Message}")
                : Inspect(mutex);
        }
    }

    private static Anchor Inspect(Mutex mutex)
    {
        ObjectTrust trust;
        string? owner;
        try
        {
            MutexSecurity security = mutex.GetAccessControl();
            trust = Classify(security);
            owner = security.GetOwner(typeof(SecurityIdentifier))?.Value;
        }
        catch (Exception ex)
        {
            // Unreadable security is classed as a foreign owner, and the handle is still held.
            return new Anchor(mutex, AnchorState.ForeignOwner,
                $"its security cannot be read ({ex.GetType().Name}: {ex.Message})");
        }

        if (trust == ObjectTrust.Trusted)
        {
            return new Anchor(mutex, AnchorState.OpenedTrusted, null);
        }

        string? limitFailure = null;
        try
        {
            // The owner is left as it is; only the access rules are replaced by SYSTEM and
            // Administrators.
            mutex.SetAccessControl(CreateSecurity(withOwner: false));
        }
        catch (Exception ex)
        {
            limitFailure = $"{ex.GetType().Name}: {ex.Message}";
        }

        string detail = "owner " + (owner ?? "unknown") + (limitFailure is null
            ? "; access is now limited to SYSTEM and Administrators"
            : $"; its access could not be limited ({limitFailure})");
        // The anchor holds the handle whether or not limiting succeeded; the detail reports which.
        return new Anchor(mutex,
            trust == ObjectTrust.ForeignOwner ? AnchorState.ForeignOwner : AnchorState.OpenToOthers, detail);
    }

    public void Dispose()
    {
        if (_mutex is null)
        {
            return;
        }

        try
        {
            // _held stops a second Dispose from releasing the mutex twice.
            if (_held)
            {
                _mutex.ReleaseMutex();
                _held = false;
            }
        }
        catch
        {
            // Releasing from a thread that does not own it fails; the handle is closed regardless.
        }

        // The handle is closed even when releasing failed, and nulling it makes later calls return
        // early.
        _mutex.Dispose();
        _mutex = null;
    }

    private sealed record OpenFailure(string Name, string Message);

    /// <summary>
    /// Whether an opened object may be trusted, most specific reason first:
    /// <see cref="ForeignOwner"/> means its owner is neither SYSTEM nor Administrators.
    /// </summary>
    public enum ObjectTrust { Trusted, OpenToOthers, ForeignOwner }

    /// <summary>
    /// Keeps a handle to the lock object so it stays in existence, and with it its security, while
    /// the anchor lives; it never takes the lock.
    /// </summary>
    public sealed class Anchor : IDisposable
    {
        /// <summary>Null when the state is <see cref="AnchorState.Unavailable"/>, which holds nothing.</summary>
        private Mutex? _mutex;

        internal Anchor(Mutex? mutex, AnchorState state, string? detail)
        {
            _mutex = mutex;
            State = state;
            Detail = detail;
        }

        public AnchorState State { get; }

        /// <summary>Why the object was as it was, when <see cref="State"/> is not simply "created" or "opened".</summary>
        public string? Detail { get; }

        /// <summary>Whether a handle to the object is held -- false only when <see cref="AnchorState.Unavailable"/>.</summary>
        public bool IsHolding => _mutex is not null;

        public void Dispose()
        {
            _mutex?.Dispose();
            _mutex = null;
        }
    }

    public enum AnchorState
    {
        /// <summary>This call created the object with the restricted security.</summary>
        Created,

        /// <summary>The object already existed and trusts only SYSTEM and Administrators.</summary>
        OpenedTrusted,

        /// <summary>The object existed and granted access to others; its access was limited where that was possible.</summary>
        OpenToOthers,

        /// <summary>The object existed with a foreign owner, or its security could not be read.</summary>
        ForeignOwner,

        /// <summary>This call created the object, but only with the default security, since creating it with the restricted security failed.</summary>
        CreatedWithDefaultSecurity,

        /// <summary>No handle could be opened at all; the interlock is absent here.</summary>
        Unavailable,
    }
}
