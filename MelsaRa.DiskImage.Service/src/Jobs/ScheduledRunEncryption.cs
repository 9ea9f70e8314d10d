using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// The encryption decision for scheduled runs, kept as a pure unit so it is
/// testable without the password store.
/// </summary>
internal static class ScheduledRunEncryption
{
   /// <summary>
   /// The run error for the <see cref="Outcome.PasswordReentryNeeded"/>
   /// state: the backup set requires encryption but the definition is not
   /// set up as encrypted, so the run is refused rather than producing an
   /// unencrypted backup.
   /// </summary>
   internal const string PasswordReentryError =
      "This backup set contains encrypted backups, but the backup plan has no password, "
      + "so it was not run (no unencrypted backup is made). "
      + "Open the backup's task page in the app and enter the password.";

   /// <summary>
   /// The outcomes are checked in a fixed order: PasswordReentryNeeded first, then MissingPassword,
   /// then Ok.
   /// </summary>
   internal enum Outcome
   {
      /// <summary>
      /// Run proceeds; a password for an <c>Encrypted</c> definition was found
      /// (<c>Encrypted == false</c> yields no password).
      /// </summary>
      Ok,

      /// <summary>
      /// An <c>Encrypted</c> definition had no stored password.
      /// </summary>
      MissingPassword,

      /// <summary>
      /// <c>RequiresEncryption</c> without <c>Encrypted</c>.
      /// </summary>
      PasswordReentryNeeded,
   }

   /// <summary>
   /// Matches the TryGetValue shape, so a store lookup can be passed in directly or replaced with a
   /// stub.
   /// </summary>
   internal delegate bool TryGetPassword(string definitionId, out string? password);

   /// <summary>
   /// Maps a definition's encryption flags to a run decision. A lookup that
   /// finds no password yields <see cref="Outcome.MissingPassword"/>.
   /// </summary>
   internal static Outcome Resolve(BackupDefinitionDto definition, TryGetPassword tryGetPassword, out string? password)
   {
      // Assigned up front so every return path leaves password defined, null unless a lookup
      // succeeds.
      password = null;

      // This is checked before any lookup, so a set that requires encryption but whose definition
      // is not Encrypted is refused even if a password happens to be stored.
      if (definition.RequiresEncryption && !definition.Encrypted)
      {
         return Outcome.PasswordReentryNeeded;
      }

      // An unencrypted definition never calls the lookup and returns Ok with a null password.
      if (definition.Encrypted && !tryGetPassword(definition.Id, out password))
      {
         // Cleared again in case the lookup wrote a value before returning false.
         password = null;
         return Outcome.MissingPassword;
      }

      return Outcome.Ok;
   }
}
