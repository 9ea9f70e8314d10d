using System.Security;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// Pure decision logic behind the validation password loop: how a round-trip's result maps to a
/// verdict, and how many password prompts a run may raise. Kept free of WPF/services so the
/// decisions are unit-testable (the dialogs merely execute them).
/// </summary>
public static class ValidationVerdictClassifier
{
    /// <summary>NTSTATUS the engine returns for a wrong/empty password on an encrypted image.</summary>
    public const int StatusWrongPassword = unchecked((int)0xC000006A);

    /// <summary>
    /// After this many wrongly typed passwords validation stops — the limit on
    /// guessing the password from the keyboard.
    /// </summary>
    public const int MaxPasswordPrompts = 3;

    /// <summary>
    /// Classifies one round-trip's outcome. <paramref name="engineReportsPasswordInvalid"/>
    /// covers the engine's own password message for outcomes the status code alone may not carry.
    /// </summary>
    public static ValidationVerdict Classify(int engineResult, bool cancelled, bool engineReportsPasswordInvalid)
    {
        // Cancellation wins over any engine result, even 0, so a cancelled run is never reported
        // as intact.
        if (cancelled)
        {
            return ValidationVerdict.Cancelled;
        }

        if (engineResult == 0)
        {
            return ValidationVerdict.Intact;
        }

        // A wrong-password status or the engine's own password message both give PasswordRejected
        // instead of Damaged. Any other nonzero result means damage.
        if (engineResult == StatusWrongPassword || engineReportsPasswordInvalid)
        {
            return ValidationVerdict.PasswordRejected;
        }

        return ValidationVerdict.Damaged;
    }

    /// <summary>
    /// Retry limit: with <paramref name="promptsAfterRejection"/> wrong passwords
    /// already entered, is another typing attempt allowed?
    /// </summary>
    public static bool ShouldAskForPassword(int promptsAfterRejection) =>
        promptsAfterRejection < MaxPasswordPrompts;

    /// <summary>
    /// Encryption is known *up front* only when the metadata flag is set — a
    /// missing flag means "unknown", not "not encrypted".
    /// </summary>
    public static bool NeedsPasswordUpFront(bool? isEncrypted) => isEncrypted == true;
}
