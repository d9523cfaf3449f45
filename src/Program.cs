/*
 * Entry point of the server process, run with an instance Guid, the parent's PID and a timeout. It
 * opens four named events created by the parent and hosts one AOModelDataServer over a named pipe,
 * at an address derived from the PID and Guid. Signalling started and waiting for continue then
 * serves as a handshake with the parent. After that Main blocks until the stop event is set, by
 * the server's monitor, the host's Faulted or Closing handlers, or the parent. It then closes the
 * host, disposes the server and closes the event handles.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.ServiceModel;
using System.Threading;

namespace Belnelia.SupplyChain.PIMS.PimsModelData.AODataServer
{
    internal struct rcsid_Program_cs
    {
        public static string rcsid = "@(#) $File: //depot/apc_china/release/main/acp/APCdatapumps/dmcp_datapump/dmcp_dataworker/Program.cs $ $Revision: #3 $ ";
    }

    public class Program
    {
        /// <summary>
        /// Static so the host's event handlers can set it; it is the event Main blocks on.
        /// </summary>
        private static EventWaitHandle stopEvent;

        private static void Main(string[] args)
        {
            // Arguments, in order: instance Guid, parent PID, operation timeout in seconds.
            if (args.Length < 3)
            {
                throw new ApplicationException("Please start the program with two arguments: pimswinPID and operation timeout in seconds.");
            }

            EventWaitHandle startedEvent = null;
            EventWaitHandle continueEvent = null;
            EventWaitHandle cancelEvent = null;
            ServiceHost host = null;
            AOModelDataServer server = null;

            try
            {
                int pimswinPID;
                Guid instanceGuid;

                // A bad Guid or PID is traced and the method returns without setting an exit code;
                // the finally block still runs.
                if (string.IsNullOrEmpty(args[0]) || !Guid.TryParse(args[0], out instanceGuid))
                {
                    Trace.WriteLine(string.Format("Failed to get instance Guid from args[0]: {0}. Program exiting.", args[0]));
                    return;
                }
                if (string.IsNullOrEmpty(args[1]) || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out pimswinPID))
                {
                    Trace.WriteLine(string.Format("Failed to get PimsWin PID from args[1]: {0}. Program exiting.", args[1]));
                    return;
                }
                // The pipe address and every event name derive from the same PID and Guid, so the
                // parent can compute them to reach this instance.
                Uri baseURI = new Uri(ServerHelper.BaseAddressURL(pimswinPID, instanceGuid));

                string eventStartedSignalName = ServerHelper.StartedEventName(pimswinPID, instanceGuid);
                string eventContinueName = ServerHelper.ContinueEventName(pimswinPID, instanceGuid);
                string eventStopName = ServerHelper.StopEventName(pimswinPID, instanceGuid);
                string eventCancelName = ServerHelper.CancelEventName(pimswinPID, instanceGuid);
                // Default operation timeout is 120 seconds; a value of at least 60 seconds may be passed in.
                int timeoutInSeconds = 120;
                TimeSpan operationTimeout = TimeSpan.FromSeconds(timeoutInSeconds);
                // TryParse writes 0 to timeoutInSeconds on failure, so the else branch restores
                // 120. Example: "45" parses but is below 60, so both the server and the binding
                // use 120 s.
                if (!string.IsNullOrEmpty(args[2]) && int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out timeoutInSeconds) && timeoutInSeconds >= 60)
                {
                    operationTimeout = TimeSpan.FromSeconds(timeoutInSeconds);
                }
                else
                {
                    timeoutInSeconds = 120;
                }

                TimeSpan binding_OpenTimeout = TimeSpan.FromSeconds(5);
                TimeSpan binding_CloseTimeout = TimeSpan.FromSeconds(5);
                TimeSpan binding_SendTimeout = operationTimeout;
                // The receive timeout is 2.5 times the operation timeout: 120 s gives 300 s.
                TimeSpan binding_ReceiveTimeout = TimeSpan.FromTicks(operationTimeout.Ticks * 5 / 2);

                // OpenExisting throws if no event with this name exists yet; that lands in the
                // catch and gives exit code 1.
                startedEvent = EventWaitHandle.OpenExisting(eventStartedSignalName);
                continueEvent = EventWaitHandle.OpenExisting(eventContinueName);

                stopEvent = EventWaitHandle.OpenExisting(eventStopName);
                cancelEvent = EventWaitHandle.OpenExisting(eventCancelName);

                server = new AOModelDataServer(timeoutInSeconds, stopEvent, cancelEvent, pimswinPID);
                // This overload hosts the given object as the singleton, which is why the server's
                // behavior uses Single instance mode.
                host = new ServiceHost(server);
                host.Faulted += OnServiceHost_Faulted;
                host.Closing += OnServiceHost_Closing;

                // Open a ServiceHost, specify endpoint (use named pipe binding)
                NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
                // Set binding timeouts.
                binding.CloseTimeout = binding_CloseTimeout;
                binding.OpenTimeout = binding_OpenTimeout;
                binding.ReceiveTimeout = binding_ReceiveTimeout;
                binding.SendTimeout = binding_SendTimeout;
                // Set binding buffer size and item sizes etc to max values.
                binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
                binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                binding.ReaderQuotas.MaxDepth = 32768;          // 2^15
                binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                binding.MaxBufferPoolSize = int.MaxValue;
                binding.MaxBufferSize = int.MaxValue;
                // Allows up to 32 concurrent connections to the pipe endpoint.
                binding.MaxConnections = 32;
                binding.MaxReceivedMessageSize = int.MaxValue;

                host.AddServiceEndpoint(typeof(IAOModelData), binding,
                    baseURI);
                // Sets the object-graph limit on the behavior the host built from the attribute,
                // to the same value as the attribute.
                ServiceBehaviorAttribute serviceBehavior = host.Description.Behaviors[typeof(ServiceBehaviorAttribute)] as ServiceBehaviorAttribute;
                if (serviceBehavior != null)
                {
                    serviceBehavior.MaxItemsInObjectGraph = int.MaxValue;
                }


                // The host is opened before the started signal, so the parent can connect as soon
                // as it sees that signal.
                host.Open();
                foreach (var chanDispatcher in host.ChannelDispatchers)
                {
                    Trace.WriteLine(string.Format("AOModelDataServer listening for service on {0}", chanDispatcher.Listener.Uri));
                }

                // Sets started and waits up to six minutes for the parent's continue signal; a
                // timeout throws, so the catch records exit code 1.
                if (!EventWaitHandle.SignalAndWait(startedEvent, continueEvent, TimeSpan.FromMinutes(6), true))
                {
                    Trace.WriteLine("AOModelDataServer is closing. Continue signal not recieved from parent process within 6 minutes.");
                    throw new ApplicationException("Continue signal not recieved from parent process within 6 minutes.");
                }

                Trace.WriteLine("AOModelDataServer waiting for the stop event.");
                // Blocks with no timeout; the server's keep-alive and parent checks are what set
                // this event when the client goes away.
                stopEvent.WaitOne();

                Trace.WriteLine("AOModelDataServer is closing. Stop event recieved. Terminating model data server process.");
            }
            catch (Exception ex)
            {
                // A failure is traced and gives a non-zero exit code; cleanup happens in finally.
                Trace.WriteLine(string.Format("AOModelDataServer failed: {0}", ex));
                Environment.ExitCode = 1;
                return;
            }
            finally
            {
                if (stopEvent != null)
                {
                    // Setting stop here also lets the server's monitor loop finish, which its
                    // Dispose waits on for up to a second.
                    stopEvent.Set();
                }
                // Cleanup this mess...
                if (host != null)
                {
                    try
                    {
                        // Closing the host raises Closing, which sets the stop event again; this
                        // is harmless at this point.
                        host.Close(TimeSpan.FromMinutes(2));
                    }
                    catch (Exception)
                    {
                    }
                    host = null;

                }
                if (server != null)
                {
                    try
                    {
                        server.Dispose();
                    }
                    catch (Exception)
                    { }
                    server = null;
                }
                if (startedEvent != null)
                {
                    try
                    {
                        startedEvent.Close();
                    }
                    catch (Exception)
                    {
                    }
                    startedEvent = null;
                }
                if (continueEvent != null)
                {
                    try
                    {
                        continueEvent.Close();
                    }
                    catch (Exception)
                    {
                    }
                    continueEvent = null;
                }
                // The stop and cancel handles are closed only after the server is disposed, since
                // its monitor task waits on both.
                if (stopEvent != null)
                {
                    try
                    {
                        stopEvent.Close();
                    }
                    catch (Exception)
                    {
                    }
                    stopEvent = null;
                }
                if (cancelEvent != null)
                {
                    try
                    {
                        cancelEvent.Close();
                    }
                    catch (Exception)
                    {
                    }
                    cancelEvent = null;
                }
            }
        }

        /// <summary>
        /// A faulted host can no longer serve calls, so the stop event is set to release Main.
        /// </summary>
        private static void OnServiceHost_Faulted(object sender, EventArgs e)
        {
            Trace.WriteLine("AOModelDataServer ServiceHost Faulted.");
            if (stopEvent != null)
            {
                stopEvent.Set();
            }
        }

        /// <summary>
        /// Setting stop when the host starts closing releases Main's wait and the server's monitor
        /// if they are still running.
        /// </summary>
        private static void OnServiceHost_Closing(object sender, EventArgs e)
        {
            if (stopEvent != null)
            {
                stopEvent.Set();
            }
        }
    }
}
