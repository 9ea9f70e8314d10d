/*
 * Maps the numeric codes of failed SMB connections to symbolic names through one table, then turns
 * a name into a localized resource text or an "ERROR_" label. Win32 codes and NTSTATUS codes of
 * the same failure point at the same name, so both kinds lead to the same text. Codes outside the
 * table give null from the message lookup and a hexadecimal label from the name lookup.
 */
namespace MelsaRa.DiskImage.Shared.Logic.Network
{
    /// <summary>
    /// Turns the Win32 and NTSTATUS codes of failed network (SMB) connections into the texts of the
    /// "SMB_ERROR_*" error resources.
    /// </summary>
    public static class SmbErrorMapper
    {
        /// <summary>
        /// The NTSTATUS keys exceed int.MaxValue as unsigned numbers. Casting them unchecked makes
        /// them the negative ints a caller holding an int code passes in. Entries use the indexer
        /// initializer, so a repeated key would silently replace the earlier name.
        /// </summary>
        private static readonly Dictionary<int, string> Names = new()
        {
            [5] = "ACCESS_DENIED", [21] = "NOT_READY", [32] = "SHARING_VIOLATION", [51] = "REM_NOT_LIST", [53] = "BAD_NETPATH",
            [54] = "NETWORK_BUSY", [55] = "DEV_NOT_EXIST", [56] = "TOO_MANY_CMDS", [57] = "ADAP_HDW_ERR", [59] = "UNEXP_NET_ERR",
            [64] = "NETNAME_DELETED", [65] = "NETWORK_ACCESS_DENIED", [66] = "BAD_DEV_TYPE", [67] = "BAD_NET_NAME",
            [71] = "REQ_NOT_ACCEP", [85] = "ALREADY_ASSIGNED", [86] = "INVALID_PASSWORD", [170] = "BUSY", [1003] = "CAN_NOT_COMPLETE",
            [1203] = "NO_NET_OR_BAD_PATH", [1208] = "EXTENDED_ERROR", [1219] = "SESSION_CREDENTIAL_CONFLICT", [1222] = "NO_NETWORK",
            [1225] = "CONNECTION_REFUSED", [1226] = "GRACEFUL_DISCONNECT", [1231] = "NETWORK_UNREACHABLE", [1232] = "HOST_UNREACHABLE",
            [1233] = "PROTOCOL_UNREACHABLE", [1234] = "PORT_UNREACHABLE", [1235] = "REQUEST_ABORTED", [1236] = "CONNECTION_ABORTED",
            [1237] = "RETRY", [1238] = "CONNECTION_COUNT_LIMIT", [1239] = "LOGIN_TIME_RESTRICTION", [1240] = "LOGIN_WKSTA_RESTRICTION",
            [1326] = "LOGON_FAILURE", [1327] = "ACCOUNT_RESTRICTION", [1328] = "INVALID_LOGON_HOURS", [1331] = "ACCOUNT_DISABLED",
            [1332] = "NONE_MAPPED", [1909] = "ACCOUNT_LOCKED_OUT", [2102] = "NERR_NET_NOT_STARTED",
            // NTSTATUS values of the same failures
            [unchecked((int)0xC0000022)] = "ACCESS_DENIED", [unchecked((int)0xC0000043)] = "SHARING_VIOLATION",
            [unchecked((int)0xC000006A)] = "INVALID_PASSWORD", [unchecked((int)0xC000006D)] = "LOGON_FAILURE",
            [unchecked((int)0xC000006E)] = "ACCOUNT_RESTRICTION", [unchecked((int)0xC000006F)] = "INVALID_LOGON_HOURS",
            [unchecked((int)0xC0000070)] = "LOGIN_WKSTA_RESTRICTION", [unchecked((int)0xC0000072)] = "ACCOUNT_DISABLED",
            [unchecked((int)0xC0000073)] = "NONE_MAPPED", [unchecked((int)0xC00000BE)] = "BAD_NETPATH",
            [unchecked((int)0xC00000C9)] = "NETNAME_DELETED", [unchecked((int)0xC00000CC)] = "BAD_NET_NAME",
            [unchecked((int)0xC0000234)] = "ACCOUNT_LOCKED_OUT", [unchecked((int)0xC0000236)] = "CONNECTION_REFUSED",
            [unchecked((int)0xC000023C)] = "NETWORK_UNREACHABLE", [unchecked((int)0xC000023D)] = "HOST_UNREACHABLE",
        };

        /// <summary>The user-facing text for <paramref name="code"/>, or null when it is no known network failure.</summary>
        public static string GetFriendlyMessage(int code)
        {
            // The resource key is "SMB_ERROR_" plus the name, so 1326 looks up
            // "SMB_ERROR_LOGON_FAILURE". ResourceManager.GetString returns null when that resource
            // is absent, so a known code can also yield null.
            return Names.TryGetValue(code, out var name)
                ? Properties.Errors.ResourceManager.GetString("SMB_ERROR_" + name, Properties.Errors.Culture)
                : null;
        }

        /// <summary>The symbolic name of <paramref name="code"/> (e.g. ERROR_LOGON_FAILURE), else its hexadecimal value.</summary>
        public static string GetSymbolicName(int code)
        {
            // Worked cases: 1326 gives "ERROR_LOGON_FAILURE"; 42 is absent and gives "0x0000002A".
            // A negative code missing from the table prints its eight-digit two's-complement form,
            // e.g. unchecked((int)0xC0000001) gives "0xC0000001".
            return Names.TryGetValue(code, out var name) ? "ERROR_" + name : "0x" + code.ToString("X8");
        }
    }
}
