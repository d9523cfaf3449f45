// Stand-in for the parent program PimsWin, which starts AODataServer.exe and drives it. Named
// events do not cross processes under Mono, so it hosts the server's Main in its own process on a
// thread, and it connects over the loopback net.tcp endpoint of its App.config, since Mono's
// named pipes have no duplex sessions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Belnelia.SupplyChain.PIMS.PimsModelData.AODataServer;

namespace PimsWin
{
    /// <summary>
    /// Creates the four events, hosts the server, sends it operations and records (and prints)
    /// every callback and result as a line.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class Parent : IAOModelDataCallback
    {
        public readonly List<string> Lines = new List<string>();
        public readonly EventWaitHandle StartedEvent;
        public readonly EventWaitHandle ContinueEvent;
        public readonly EventWaitHandle StopEvent;
        public readonly EventWaitHandle CancelEvent;
        public readonly Guid InstanceGuid = Guid.NewGuid();
        public readonly int Pid;
        public IAOModelData Server;

        private int pendingTasks;
        private int keepAlivesSent;
        private int keepAliveEchoes;

        public Parent(int pid)
        {
            this.Pid = pid;
            this.StartedEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ServerHelper.StartedEventName(pid, this.InstanceGuid));
            this.ContinueEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ServerHelper.ContinueEventName(pid, this.InstanceGuid));
            this.StopEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ServerHelper.StopEventName(pid, this.InstanceGuid));
            this.CancelEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ServerHelper.CancelEventName(pid, this.InstanceGuid));
        }

        /// <summary>
        /// Runs the server's Main with the given arguments on a thread, which then calls ended.
        /// </summary>
        public void StartServer(Action ended, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AODataServer.exe");
            new Thread(() =>
            {
                AppDomain.CurrentDomain.ExecuteAssembly(exe, args);
                ended();
            }).Start();
        }

        /// <summary>
        /// Starts the server with this parent's Guid and PID and connects to it.
        /// </summary>
        public bool Start(int timeoutSeconds, Action ended)
        {
            this.StartServer(ended, this.InstanceGuid.ToString(), this.Pid.ToString(CultureInfo.InvariantCulture), timeoutSeconds.ToString(CultureInfo.InvariantCulture));
            if (!this.StartedEvent.WaitOne(TimeSpan.FromSeconds(30)))
            {
                return false;
            }
            this.Server = new DuplexChannelFactory<IAOModelData>(new InstanceContext(this), "AOModelData").CreateChannel();
            this.ContinueEvent.Set();
            string serverGuid;
            this.Record("Connect", this.Server.Connect(this.InstanceGuid.ToString(), out serverGuid), serverGuid);
            return true;
        }

        /// <summary>
        /// Waits for the pending ...Ended callbacks, then for the echo of a new KeepAlive, so no
        /// callback is under way when a request-reply call goes out.
        /// </summary>
        public void WaitIdle()
        {
            int echo;
            lock (this)
            {
                this.WaitFor(() => this.pendingTasks == 0);
                echo = ++this.keepAlivesSent;
            }
            this.Server.KeepAlive();
            lock (this)
            {
                this.WaitFor(() => this.keepAliveEchoes >= echo);
            }
        }

        private void WaitFor(Func<bool> condition)
        {
            while (!condition())
            {
                if (!Monitor.Wait(this, TimeSpan.FromMinutes(2)))
                {
                    throw new TimeoutException("No callback from the server for two minutes.");
                }
            }
        }

        /// <summary>
        /// Sends one operation: its name and space-separated arguments, lists comma-separated and
        /// "-" for an empty string or list. Each result is recorded as a line.
        /// </summary>
        public void Call(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            MethodInfo method = typeof(IAOModelData).GetMethod(words[0]);
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length && i + 1 < words.Length; i++)
            {
                args[i] = Convert(words[i + 1], parameters[i].ParameterType);
            }
            bool oneWay = method.GetCustomAttribute<OperationContractAttribute>().IsOneWay;
            if (words[0] == "KeepAlive")
            {
                this.Count(ref this.keepAlivesSent, 1);
            }
            else if (words[0].EndsWith("Async", StringComparison.Ordinal))
            {
                this.Count(ref this.pendingTasks, 1);
            }
            if (!oneWay)
            {
                this.WaitIdle();
            }
            try
            {
                object result = method.Invoke(this.Server, args);
                if (method.ReturnType != typeof(void))
                {
                    this.Record(words[0], result);
                }
            }
            catch (TargetInvocationException ex)
            {
                this.Record("Fault", ex.InnerException.Message);
            }
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].IsOut)
                {
                    this.Record(parameters[i].Name, args[i]);
                }
            }
        }

        private static object Convert(string word, Type type)
        {
            if (type == typeof(string))
            {
                return word == "-" ? string.Empty : word;
            }
            if (type.IsArray)
            {
                string[] items = word == "-" ? new string[0] : word.Split(',');
                Array array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++)
                {
                    array.SetValue(Convert(items[i], type.GetElementType()), i);
                }
                return array;
            }
            return System.Convert.ChangeType(word, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Records and prints "name value ...", lists comma-separated; a list of lists or a table
        /// gives a line "name row ..." per row.
        /// </summary>
        private void Record(string name, params object[] values)
        {
            List<string> texts = new List<string>();
            foreach (object value in values)
            {
                DataTable table = value as DataTable;
                IEnumerable rows = table != null ? table.Rows.Cast<DataRow>().Select(row => row.ItemArray) : value as string[][];
                if (rows != null)
                {
                    foreach (object row in rows)
                    {
                        this.Record(name + " row", row);
                    }
                }
                else
                {
                    texts.Add(value is Array ? string.Join(",", ((Array)value).Cast<object>()) : System.Convert.ToString(value, CultureInfo.InvariantCulture));
                }
            }
            string line = string.Join(" ", new[] { name }.Concat(texts));
            lock (this)
            {
                this.Lines.Add(line);
            }
            Console.WriteLine(line);
        }

        private void Ended(string name, params object[] values)
        {
            this.Record(name, values);
            this.Count(ref this.pendingTasks, -1);
        }

        private void Count(ref int counter, int step)
        {
            lock (this)
            {
                counter += step;
                Monitor.PulseAll(this);
            }
        }

        #region IAOModelDataCallback
        public void NotifyMessage(int status, string strMessage)
        {
            this.Record("NotifyMessage", status, strMessage);
        }

        public void AddNewLine()
        {
            this.Record("AddNewLine");
        }

        public void NotifyErrorAssistant(string strErrorCode, string strErrorMsg, int nTableCount, string strTableArray, string strErrorRow, string strErrorCol, string strCurModel, int nCurModelType)
        {
            this.Record("NotifyErrorAssistant", strErrorCode, strErrorMsg, nTableCount, strTableArray, strErrorRow, strErrorCol, strCurModel, nCurModelType);
        }

        public void LoadDataEnded(int[] nCases, bool bLoadError, bool bCanceled, string errorMessage)
        {
            this.Ended("LoadDataEnded", nCases, bLoadError, bCanceled, errorMessage);
        }

        public void LoadCasesEnded(int[] nCases, bool bLoadError, bool bCanceled, string errorMessage)
        {
            this.Ended("LoadCasesEnded", nCases, bLoadError, bCanceled, errorMessage);
        }

        public void ValidateModelEnded(string[] newTables, bool bValidateError, bool bCanceled, string errorMessage)
        {
            this.Ended("ValidateModelEnded", newTables, bValidateError, bCanceled, errorMessage);
        }

        public void GenerateModelEnded(bool bGenerateError, bool bCanceled, string errorMessage)
        {
            this.Ended("GenerateModelEnded", bGenerateError, bCanceled, errorMessage);
        }

        public void ProcessCasesEnded(string[] newTables, int[] nGeneratedCases, bool bProcessError, bool bCanceled, string errorMessage)
        {
            this.Ended("ProcessCasesEnded", newTables, nGeneratedCases, bProcessError, bCanceled, errorMessage);
        }

        public void KeepAlive()
        {
            this.Record("KeepAlive");
            this.Count(ref this.keepAliveEchoes, 1);
        }
        #endregion IAOModelDataCallback
    }

    public static class Program
    {
        /// <summary>
        /// PimsWin.exe [timeoutSeconds [pidToWatch]]: one operation per line of standard input,
        /// and the lines "cancel" and "stop".
        /// </summary>
        public static void Main(string[] args)
        {
            int timeout = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 120;
            int pid = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : Process.GetCurrentProcess().Id;
            Parent parent = new Parent(pid);
            Action ended = () =>
            {
                Console.WriteLine("AODataServer Main returned.");
                Environment.Exit(0);
            };
            if (!parent.Start(timeout, ended))
            {
                Console.WriteLine("AODataServer did not signal started.");
                return;
            }
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "cancel")
                {
                    parent.CancelEvent.Set();
                }
                else if (line == "stop")
                {
                    parent.StopEvent.Set();
                }
                else if (line.Length > 0)
                {
                    parent.Call(line);
                }
            }
            parent.WaitIdle();
            parent.Call("Disconnect " + parent.InstanceGuid);
            // Mono's Close of a duplex session channel does not return; Abort ends the session.
            ((IClientChannel)parent.Server).Abort();
            parent.StopEvent.Set();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
