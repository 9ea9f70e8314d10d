using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using MelsaRa.Shared.WinRE;
using MelsaRa.Shared.WinRE.BCD;

namespace MelsaRa.BuildPE.Core;

/// <summary>
/// Registers a built image as a boot entry, adjusts the boot menu around it, and undoes both again.
/// </summary>
public static class BootIntegration
{
   /// <summary>
   /// The BCD element holding the boot menu timeout in seconds - BCDEdit names it
   /// <c>/timeout</c>.
   /// </summary>
   private const int BcdBootMgrIntegerTimeout = 0x25000004;

   /// <summary>
   /// The timeout written at integration, in seconds. Short enough that a device doing nothing
   /// proceeds after a few seconds, long enough to pick another entry from the boot menu.
   /// </summary>
   private const int DefaultBootMenuTimeoutSeconds = 5;

   /// <summary>
   /// The BCD element holding the boot menu policy - BCDEdit names it <c>/set
   /// bootmenupolicy</c>. Its legacy value keeps the pre-Windows-8 single-column boot menu that
   /// F8 is attached to; the standard value is the two-column menu.
   /// </summary>
   private const int BcdOSLoaderIntegerBootMenuPolicy = 0x250000C2;

   /// <summary>
   /// The boot menu policy values as the BCD store holds them: legacy is 0, standard is 1.
   /// </summary>
   private const string BootMenuPolicyLegacyValue = "0";

   private const string BootMenuPolicyStandardValue = "1";

   /// <summary>
   /// The <c>{bootmgr}</c> object whose timeout is rewritten.
   /// </summary>
   private static readonly Guid BootManagerGuid = new("9dea862c-5cdd-4e70-acc1-f32b344d4795");

   /// <summary>
   /// Copies <paramref name="builtWimPath"/> into the product's payload location and registers it as
   /// a boot entry, passing <paramref name="previousIdentifier"/> on to the registration. The entry is
   /// added to the boot menu's display order.
   /// <para>
   /// With the entry in place the boot menu is rewritten around it: the timeout becomes
   /// <see cref="DefaultBootMenuTimeoutSeconds"/>, the boot menu policy becomes legacy, and
   /// <c>highestmode</c> is off. <paramref name="saved"/> receives the value each element had before
   /// the first write - including whether it existed at all - so Remove can undo exactly what
   /// this changed and nothing else. A failure at this stage removes the boot entry again.
   /// </para>
   /// </summary>
   /// <returns>
   /// The entry's GUID as a string, or null when the payload could not be placed or the entry could
   /// not be created and configured.
   /// </returns>
   public static string Integrate(string productShort, string builtWimPath, string previousIdentifier,
      out SavedBootMenuState saved, string bootEntryDescription = null)
   {
      // Assigned before any early return, so a caller always gets a non-null state; an uncaptured
      // one makes a later Remove leave the boot settings alone.
      saved = new SavedBootMenuState();
      // The short name becomes a folder and file name, so it is limited to at most 32 letters or
      // digits before any path is built from it.
      if( !IsValidProductShort(productShort) )
      {
         LogClass.WriteToLog("Integrate: implausible product short name '" + productShort +
            "' - cannot determine the payload location");
         return null;
      }
      if( !File.Exists(builtWimPath) )
      {
         LogClass.WriteToLog("Integrate: built image not found: " + builtWimPath);
         return null;
      }

      string productDirectory = WinRE.GetProductPayloadDirectory(productShort);
      string imagePath = Path.Combine(productDirectory, productShort + ".wim");
      Guid bootEntryGuid;
      try
      {
         // The copy overwrites an image left from an earlier integration of the same product
         // rather than failing on it.
         Directory.CreateDirectory(productDirectory);
         LogClass.WriteToLog("Integrate: copy " + builtWimPath + " to " + imagePath);
         File.Copy(builtWimPath, imagePath, overwrite: true);
         // Nothing of the boot menu is touched yet, so a failure up to here needs no undo beyond
         // the log.
         bootEntryGuid = WinRE.RegisterBootEnvironment(productShort, previousIdentifier, bootEntryDescription);
      }
      catch( Exception exception )
      {
         LogClass.LogException(exception);
         return null;
      }

      try
      {
         // Captured before the display order or any setting changes, so the saved values are the
         // device's own and not ones this method wrote.
         saved = CaptureBootMenuState();
         if( !WinRE.TryAddToDisplayOrder(bootEntryGuid) )
         {
            throw new InvalidOperationException("The boot entry could not be added to the boot menu.");
         }
         // A failure here still removes the entry: an integration whose boot menu cannot be
         // configured is not complete.
         ApplyBootMenuSettings();
      }
      catch( Exception exception )
      {
         LogClass.LogException(exception);
         // The payload copied above is passed on for removal together with the entry, so a failed
         // integration leaves neither behind.
         WinRE.RemoveBootEnvironment(bootEntryGuid.ToString(), productShort);
         return null;
      }

      LogClass.WriteToLog($"Integrate: boot entry {bootEntryGuid} created for {imagePath}");
      return bootEntryGuid.ToString();
   }

   /// <summary>
   /// Restores the boot menu settings captured at integration and removes the boot entry named by
   /// <paramref name="identifier"/> - undoing what <see cref="Integrate"/> did. The product short
   /// name is checked as plausible before anything is touched. Returns whether the boot entry was
   /// removed.
   /// </summary>
   public static bool Remove(string identifier, string productShort, SavedBootMenuState saved)
   {
      // No identifier means nothing was integrated, so the boot settings are not restored either.
      if( string.IsNullOrWhiteSpace(identifier) )
      {
         return false;
      }
      if( !IsValidProductShort(productShort) )
      {
         LogClass.WriteToLog("Remove: refusing to act on an implausible product short name '" +
            productShort + "'");
         return false;
      }

      // Restored before the entry is removed; the restore only reads the current elements, so it
      // does not depend on the entry still existing.
      RestoreBootMenuState(saved);
      bool removed = WinRE.RemoveBootEnvironment(identifier, productShort);
      LogClass.WriteToLog($"Remove: boot entry {identifier} removed: {removed}");
      return removed;
   }

   /// <summary>
   /// Letters and digits only, so no separator, dot or drive colon can reach the payload path; for
   /// example "WinRE11" passes and "..\x" fails.
   /// </summary>
   private static bool IsValidProductShort(string productShort) =>
      !string.IsNullOrWhiteSpace(productShort) && productShort.Length <= 32 &&
      System.Linq.Enumerable.All(productShort, char.IsLetterOrDigit);

   /// <summary>
   /// The boot menu elements this integration writes, as read before the first write.
   /// </summary>
   /// <remarks>
   /// <see cref="Captured"/> distinguishes a state whose elements were read - so a restore may
   /// act - from an empty one, where restoring would guess at the device's original settings;
   /// <see cref="Parse"/> and <see cref="ToString"/> persist the object so it survives an
   /// application restart. A null timeout means the device had no such element; for the boot menu
   /// policy and highestmode, <see cref="Absent"/> means the device had no such element and null
   /// means the value could not be read.
   /// </remarks>
   public sealed class SavedBootMenuState
   {
      public const string Absent = "absent";

      public bool Captured { get; set; }

      public string Timeout { get; set; }

      public string BootMenuPolicy { get; set; }

      public string HighestMode { get; set; }

      public override string ToString()
      {
         // An uncaptured state persists as an empty string, which Parse reads back as uncaptured.
         if( !Captured )
         {
            return string.Empty;
         }
         // Timeout is always written, even when null, as "timeout=" with nothing after it, which
         // Parse reads back as an absent element; e.g.
         // "timeout=30;bootmenupolicy=1;highestmode=off".
         string value = "timeout=" + Timeout;
         if( BootMenuPolicy != null )
         {
            value += ";bootmenupolicy=" + BootMenuPolicy;
         }
         if( HighestMode != null )
         {
            value += ";highestmode=" + HighestMode;
         }
         return value;
      }

      public static SavedBootMenuState Parse(string persisted)
      {
         SavedBootMenuState state = new();
         if( string.IsNullOrEmpty(persisted) )
         {
            return state;
         }
         // Any non-empty string counts as captured, even one with no recognised keys; its elements
         // then stay null and the restore skips the policy and highestmode.
         state.Captured = true;
         foreach( string part in persisted.Split(';') )
         {
            int equals = part.IndexOf('=');
            // A part with no '=' or starting with '=' is skipped; unknown keys are ignored too.
            if( equals > 0 )
            {
               string key = part.Substring(0, equals).Trim();
               string value = part.Substring(equals + 1).Trim();
               if( key.Equals("timeout", StringComparison.OrdinalIgnoreCase) )
               {
                  // An empty value maps back to null, matching how ToString wrote a null timeout.
                  state.Timeout = value.Length == 0 ? null : value;
               }
               else if( key.Equals("bootmenupolicy", StringComparison.OrdinalIgnoreCase) )
               {
                  state.BootMenuPolicy = value.Length == 0 ? null : value;
               }
               else if( key.Equals("highestmode", StringComparison.OrdinalIgnoreCase) )
               {
                  state.HighestMode = value.Length == 0 ? null : value;
               }
            }
         }
         return state;
      }
   }

   /// <summary>
   /// Reads each boot menu element before <see cref="Integrate"/> writes it.
   /// </summary>
   private static SavedBootMenuState CaptureBootMenuState()
   {
      SavedBootMenuState state = new() { Captured = true };
      try
      {
         BcdStoreAccessor store = new(BootManagerGuid);
         // A missing element yields null, so the restore deletes the timeout instead of writing a
         // value back.
         state.Timeout = store.GetIntegerElement(BcdBootMgrIntegerTimeout, out ulong timeout)
            ? timeout.ToString(CultureInfo.InvariantCulture)
            : null;
      }
      catch( Exception exception )
      {
         LogClass.LogException(exception);
         // A read failure is recorded as absent, unlike the policy and highestmode, where a
         // failure gives null and skips their restore.
         state.Timeout = null;
      }
      state.BootMenuPolicy = CaptureBootMenuPolicy();
      state.HighestMode = CaptureHighestMode();
      LogClass.WriteToLog($"Boot menu state before integration: timeout={state.Timeout ?? "(absent)"}, " +
         $"bootmenupolicy={state.BootMenuPolicy ?? "(not captured)"}, highestmode={state.HighestMode ?? "(not captured)"}");
      return state;
   }

   /// <summary>
   /// The three boot menu writes <see cref="Integrate"/> makes, after its entry is in place.
   /// </summary>
   private static void ApplyBootMenuSettings()
   {
      // The boot menu's timeout.
      PEHelper.BcdEdit($"/timeout {DefaultBootMenuTimeoutSeconds}");
      // The legacy boot menu policy keeps F8 pressable.
      PEHelper.BcdEdit("/set {default} bootmenupolicy legacy");
      PEHelper.BcdEdit("/set {globalsettings} highestmode off");
   }

   /// <summary>
   /// Restores the boot menu elements <see cref="ApplyBootMenuSettings"/> wrote, from the values
   /// captured at integration.
   /// Acts only on elements that still hold this integration's values - an element something else
   /// changed since is left as it is. A captured absence removes the element written; a captured
   /// value is written back.
   /// </summary>
   private static void RestoreBootMenuState(SavedBootMenuState saved)
   {
      if( !saved.Captured )
      {
         LogClass.WriteToLog("Restore: no saved boot menu state - leaving the boot settings alone");
         return;
      }
      RestoreTimeout(saved);
      RestoreBootMenuPolicy(saved);
      RestoreHighestMode(saved);
   }

   private static void RestoreTimeout(SavedBootMenuState saved)
   {
      try
      {
         BcdStoreAccessor store = new(BootManagerGuid);
         // Only a timeout still at the integration's value of 5 is restored; a missing element
         // also falls through to the restore.
         if( store.GetIntegerElement(BcdBootMgrIntegerTimeout, out ulong current) &&
             current != DefaultBootMenuTimeoutSeconds )
         {
            LogClass.WriteToLog($"Restore: timeout is {current}, not the {DefaultBootMenuTimeoutSeconds} written at integration - leaving it alone");
         }
         else if( saved.Timeout == null )
         {
            LogClass.WriteToLog("Restore: removing the timeout element, absent before integration");
            PEHelper.BcdEdit("/deletevalue {bootmgr} timeout");
         }
         else if( ushort.TryParse(saved.Timeout, NumberStyles.None, CultureInfo.InvariantCulture, out ushort timeout) )
         {
            LogClass.WriteToLog($"Restore: timeout back to {timeout}");
            PEHelper.BcdEdit("/timeout " + timeout.ToString(CultureInfo.InvariantCulture));
         }
         else
         {
            LogClass.WriteToLog("Restore: saved timeout '" + saved.Timeout + "' is not a number - leaving the timeout alone");
         }
      }
      catch( Exception exception )
      {
         LogClass.LogException(exception);
      }
   }

   /// <summary>
   /// Reads the boot menu policy of the default loader through the BCD API.
   /// </summary>
   /// <returns>
   /// "absent" when the device had no element, null when it could not be read.
   /// </returns>
   private static string CaptureBootMenuPolicy()
   {
      try
      {
         Guid loader = default;
         // Without a default loader there is no object to read, and null tells the restore to skip
         // the policy.
         if( !WinRE.TryGetDefaultLoaderGuid(ref loader) )
         {
            return null;
         }
         return new BcdStoreAccessor(loader).GetIntegerElement(BcdOSLoaderIntegerBootMenuPolicy, out ulong value)
            ? value.ToString(CultureInfo.InvariantCulture)
            : SavedBootMenuState.Absent;
      }
      catch( Exception exception )
      {
         LogClass.LogException(exception);
         return null;
      }
   }

   private static string CaptureHighestMode()
   {
      try
      {
         ProcessStartInfo startInfo = new()
         {
            FileName = "bcdedit.exe",
            Arguments = "/enum {globalsettings}",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
         };
         using Process process = Process.Start(startInfo);
         if( process == null )
         {
            return null;
         }
         // Output is read to the end before WaitForExit so a full pipe cannot block the child
         // process.
         string output = process.StandardOutput.ReadToEnd();
         process.WaitForExit();
         if( process.ExitCode != 0 )
         {
            return null;
         }
         // The key is matched on the first field of each line; only the value is translated, with
         // German yes and no also accepted.
         foreach( string line in output.Split('\n') )
         {
            string[] fields = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if( fields.Length >= 2 && fields[0].Equals("highestmode", StringComparison.OrdinalIgnoreCase) )
            {
               string normalized = fields[1].ToLowerInvariant() switch
               {
                  "yes" or "ja" or "on" or "true" => "on",
                  "off" or "no" or "nein" or "false" => "off",
                  _ => null
               };
               // An unrecognised value gives null, which makes the restore skip highestmode rather
               // than guess.
               return normalized;
            }
         }
         // The command succeeded and listed no highestmode line, so the element is recorded as
         // absent.
         return SavedBootMenuState.Absent;
      }
      catch( Exception exception )
      {
         LogClass.LogException(exception);
         return null;
      }
   }

   private static void RestoreBootMenuPolicy(SavedBootMenuState saved)
   {
      try
      {
         if( saved.BootMenuPolicy == null )
         {
            // Null means the original value was never read, so there is nothing to put back.
            return;
         }
         string current = CaptureBootMenuPolicy();
         // Unreadable now also counts as changed, so nothing is deleted or written without proof
         // that the legacy value is still in place.
         if( current != BootMenuPolicyLegacyValue )
         {
            LogClass.WriteToLog("Restore: bootmenupolicy is '" + (current ?? "unreadable") +
               $"', not the legacy written at integration - leaving it alone");
         }
         else if( saved.BootMenuPolicy == SavedBootMenuState.Absent )
         {
            LogClass.WriteToLog("Restore: removing the bootmenupolicy element, absent before integration");
            PEHelper.BcdEdit("/deletevalue {default} bootmenupolicy");
         }
         else if( saved.BootMenuPolicy == BootMenuPolicyStandardValue )
         {
            LogClass.WriteToLog("Restore: bootmenupolicy back to standard");
            PEHelper.BcdEdit("/set {default} bootmenupolicy Standard");
         }
      }
      catch( Exception exception )
      {
         LogClass.LogException(exception);
      }
   }

   private static void RestoreHighestMode(SavedBootMenuState saved)
   {
      try
      {
         if( saved.HighestMode == null )
         {
            return;
         }
         string current = CaptureHighestMode();
         if( current != "off" )
         {
            LogClass.WriteToLog("Restore: highestmode is '" + (current ?? "unreadable") +
               "', not the off written at integration - leaving it alone");
         }
         else if( saved.HighestMode == SavedBootMenuState.Absent )
         {
            LogClass.WriteToLog("Restore: removing the highestmode element, absent before integration");
            PEHelper.BcdEdit("/deletevalue {globalsettings} highestmode");
         }
         else if( saved.HighestMode == "on" )
         {
            LogClass.WriteToLog("Restore: highestmode back to on");
            PEHelper.BcdEdit("/set {globalsettings} highestmode on");
         }
      }
      catch( Exception exception )
      {
         LogClass.LogException(exception);
      }
   }

   /// <summary>
   /// Removes an integration recorded in the earlier ExclusiveMode layout. The identifier is
   /// validated as GUID syntax before it is handed on; an empty identifier or "None" is a no-op.
   /// </summary>
   public static void RemoveLegacyIntegration(string legacyIdentifier)
   {
      if( string.IsNullOrWhiteSpace(legacyIdentifier) ||
          legacyIdentifier.Equals("None", StringComparison.OrdinalIgnoreCase) ||
          !Guid.TryParse(legacyIdentifier.Trim('{', '}'), out Guid legacyGuid) )
      {
         return;
      }
      LogClass.WriteToLog($"Migration: removing the previous integration {legacyGuid} in the ExclusiveMode layout");
      PEHelper.CleanupWinRE(legacyGuid);
   }

   /// <summary>
   /// Removes ExclusiveMode boot images whose boot entry is gone. Only GUID-named directories are
   /// touched, and the entry is checked directly. A payload whose entry exists is left untouched;
   /// the ExclusiveMode folder itself is removed once it is empty.
   /// </summary>
   public static void SweepOrphanedLegacyPayloads()
   {
      try
      {
         string legacyLocation = Path.Combine(WinRE.SystemDrive + @":\", "ExclusiveMode");
         if( !Directory.Exists(legacyLocation) )
         {
            return;
         }
         foreach( string directory in Directory.GetDirectories(legacyLocation) )
         {
            // Only GUID-named folders whose boot object is gone are deleted; any other folder
            // keeps the parent in place.
            if( Guid.TryParse(Path.GetFileName(directory), out Guid guid) &&
                !WinRE.BootObjectExists(guid.ToString()) )
            {
               LogClass.WriteToLog("Sweep: removing orphaned boot image " + directory +
                  " - no boot entry refers to it");
               try
               {
                  Directory.Delete(directory, recursive: true);
               }
               catch( Exception exception )
               {
                  LogClass.LogException(exception);
               }
            }
         }
         // The folder itself only when nothing is left in it.
         if( !Directory.EnumerateFileSystemEntries(legacyLocation).Any() )
         {
            Directory.Delete(legacyLocation);
         }
      }
      catch( Exception exception )
      {
         LogClass.LogException(exception);
      }
   }
}
