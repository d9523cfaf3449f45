/*
 * Builds the pipe address and the Started, Continue, Stop and Cancel names from the caller's
 * process id and a Guid, so both processes derive the same strings without exchanging them.
 */
using System;

namespace Belnelia.SupplyChain.PIMS.PimsModelData.AODataServer
{
    /// <summary>
    /// Names shared by the server and its caller, keyed by the caller's PID and the instance Guid.
    /// </summary>
    public static class ServerHelper
    {
        public static string BaseAddressURL(int pid, Guid guid)
        {
            return string.Format("net.pipe://localhost/AOModelDataServer/{0}/{1}", pid, guid);
        }

        public static string StartedEventName(int pid, Guid guid)
        {
            return EventName("Started", pid, guid);
        }

        public static string ContinueEventName(int pid, Guid guid)
        {
            return EventName("Continue", pid, guid);
        }

        public static string StopEventName(int pid, Guid guid)
        {
            return EventName("Stop", pid, guid);
        }

        public static string CancelEventName(int pid, Guid guid)
        {
            return EventName("Cancel", pid, guid);
        }

        private static string EventName(string kind, int pid, Guid guid)
        {
            // For example, kind Stop and pid 1234 give AOModelDataServer_Stop_1234_ followed by
            // the Guid, so each instance's names differ.
            return string.Format("AOModelDataServer_{0}_{1}_{2}", kind, pid, guid);
        }
    }
}
