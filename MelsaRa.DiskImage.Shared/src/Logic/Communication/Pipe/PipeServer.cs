


/*
 * Owns one inbound named pipe for status messages, created in the constructor. On Windows it first
 * tries an explicit access list and falls back to default security. ReceiveMessageAsync waits for
 * a client to connect and decodes one message through MessageStream. Dispose closes the pipe, and
 * the finalizer calls Dispose.
 */
using MelsaRa.Shared.Lib.Base.Logging;

using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;



namespace MelsaRa.DiskImage.Shared.Logic.Communication.Pipe
{
    public class PipeServer : IDisposable
    {
        private NamedPipeServerStream Pipe;

        public PipeServer()
        {
            Pipe = Create();
        }

        /// <summary>
        /// Create the inbound status pipe (one instance, server writes nothing). Prefers an explicit
        /// ACL: the logged-on user (the GUI client writes status from their session),
        /// BUILTIN\Administrators and LocalSystem. Falls back to the default ACL if that
        /// combination cannot be created.
        /// </summary>
        private static NamedPipeServerStream Create()
        {
            // The ACL path is Windows-only; on other platforms, or if it throws, the plain
            // constructor below creates the pipe.
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    PipeSecurity security = new PipeSecurity();
                    using (WindowsIdentity current = WindowsIdentity.GetCurrent())
                    {
                        // With no user SID, only the Administrators and LocalSystem rules are
                        // added.
                        if (current.User != null)
                        {
                            // The running account gets data, attribute and new-instance rights,
                            // but not FullControl.
                            security.AddAccessRule(new PipeAccessRule(
                                current.User,
                                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.CreateNewInstance
                                    | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
                                    | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions,
                                AccessControlType.Allow));
                        }
                    }
                    security.AddAccessRule(new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                        PipeAccessRights.ReadWrite,
                        AccessControlType.Allow));
                    security.AddAccessRule(new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                        PipeAccessRights.FullControl,
                        AccessControlType.Allow));
                    // Inbound only, at most one instance, byte mode, asynchronous I/O; the two
                    // zeros are the in and out buffer sizes.
                    return NamedPipeServerStreamAcl.Create(
                        PipeConfig.PipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        0,
                        0,
                        security);
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed so the default-ACL fallback still
                    // runs.
                    Internals.Log?.Warning($"PipeServer: creating the status pipe with an explicit ACL failed ({ex.Message}); using the default ACL.");
                }
            }
            // Same pipe settings with default buffers and default security.
            return new NamedPipeServerStream(
                PipeConfig.PipeName,
                PipeDirection.In,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }

        ~PipeServer()
        {
            Dispose();
        }

        /// <summary>
        /// ReceiveMessageAsync data from the diskimageservice. Blocking!
        /// <para>
        /// cancellationToken can be cancelled to abort a blocking WaitForConnectionAsync.
        /// </para>
        /// </summary>
        public async Task<StatusMessage> ReceiveMessageAsync(CancellationToken cancellationToken)
        {
            if (Pipe == null)
            {
                return null;
            }
            // Cancelling the token throws OperationCanceledException to the caller instead of
            // returning null.
            await Pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            MessageStream messageStream = new MessageStream(Pipe);
            // The message is read synchronously from the connected pipe, and this method does not
            // disconnect it.
            return messageStream.ReceiveMessageFromClient();
        }

        /// <summary>
        /// The null-conditional calls skip both steps when no pipe exists.
        /// </summary>
        public void Dispose()
        {
            Pipe?.Close();
            Pipe?.Dispose();
        }
    }
}
