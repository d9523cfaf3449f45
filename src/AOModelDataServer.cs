/*
 * Hosts the model-data operations behind a single service object. Each public operation is passed
 * straight to an AOModelAsyncHelper. The constructor builds that helper with this class's validate
 * and generate routines and its notifier methods. Progress and results go back through the
 * callback channel captured by the latest Connect. A background task started by the constructor
 * watches the shared cancel and stop events, checks that KeepAlive calls keep arriving within the
 * timeout, and watches the parent process; a timeout or the parent's exit sets the stop event that
 * the hosting program waits on.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using BelneLia.Psc.PimsModelContainer;

namespace Belnelia.SupplyChain.PIMS.PimsModelData.AODataServer
{
    /// <summary>
    /// Single instance mode lets the host wrap one pre-built server object, so all clients and
    /// calls share its fields. Reentrant lets the server call out on the callback channel while an
    /// operation is running. The graph limit is lifted so large model arrays and tables fit in one
    /// message.
    /// </summary>
    [ServiceBehavior(Namespace = "http://belnelia.com/SupplyChain/PIMS/AO/ModelData",
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Reentrant,
        MaxItemsInObjectGraph = int.MaxValue)]
    public class AOModelDataServer : IAOModelData, IDisposable
    {
        /// <summary>
        /// Set once under lock in Dispose; any later Dispose call, including the finalizer's,
        /// returns early.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Generated once per instance and handed out by Connect so a client can identify this
        /// server.
        /// </summary>
        private string myGuid;
        /// <summary>
        /// Callback channel of the last client to call Connect; it is null before Connect and after
        /// Disconnect, so every notifier copies it to a local before testing it.
        /// </summary>
        private IAOModelDataCallback callback;
        /// <summary>
        /// Keep-alive limit in seconds; the monitor allows 20% beyond it before setting the stop
        /// event.
        /// </summary>
        private int operationTimeoutInSeconds;

        /// <summary>
        /// Shared with Program.Main, which blocks on it; setting it ends the process and, once the
        /// monitor sees it, the monitor loop.
        /// </summary>
        private EventWaitHandle stopEvent;
        /// <summary>
        /// Signalled from outside to cancel the task the helper is running; this class only waits
        /// on it and never sets it.
        /// </summary>
        private EventWaitHandle cancelEvent;
        private Task waitForCancelTask;

        /// <summary>
        /// Guarded by lock(this) because KeepAlive writes it on a service thread while the monitor
        /// task reads it.
        /// </summary>
        private DateTime lastKeepAlive;

        private int pimswinPID;
        /// <summary>
        /// Handle on the parent process whose PID was passed in; the monitor stops the server once
        /// it has exited.
        /// </summary>
        private Process pimswinProc;

        private AOModelAsyncHelper asyncHelper;

        public AOModelDataServer(int timeoutInSeconds, EventWaitHandle stopEvent, EventWaitHandle cancelEvent, int pimswinPid)
        {
            this.operationTimeoutInSeconds = timeoutInSeconds;
            this.stopEvent = stopEvent;
            this.cancelEvent = cancelEvent;

            this.myGuid = Guid.NewGuid().ToString();
            // Starting the clock at construction gives the client a full timeout window before its
            // first KeepAlive arrives.
            this.lastKeepAlive = DateTime.UtcNow;

            this.pimswinPID = pimswinPid;
            try
            {
                // Throws ArgumentException when no process has this PID, for instance if the
                // parent has already exited; the exception is traced and rethrown, so construction
                // fails and Main exits with code 1.
                this.pimswinProc = Process.GetProcessById(this.pimswinPID);
            }
            catch (ArgumentException ae)
            {
                Trace.WriteLine(string.Format("Failed to get PIMSWIN process using PID {0}. Terminating. {1}", this.pimswinPID, ae));
                throw ae;
            }

            // The helper keeps these delegates: the three routines do the validation and
            // generation work, and the notifiers relay its messages and completion events to the
            // client.
            this.asyncHelper = new AOModelAsyncHelper(this.ValidateModelCase, this.ValidateCaseModifications, this.GenerateModel,
                this.OnNotifyMessage, this.OnNotifyErrorAssistant, this.OnAddNewLine,
                this.OnLoadDataEnded, this.OnLoadCasesEnded, this.OnValidateModelEnded, this.OnGenerateModelEnded, this.OnProcessCasesEnded,
                User.Pims_User);

            // Start a background task to monitor the cancelEvent.
            this.waitForCancelTask = Task.Factory.StartNew(() =>
            {
                this.WaitForCancellation();
            });
        }

        /// <summary>
        /// The finalizer passes false, so it only marks the object disposed and leaves the task and
        /// process handle alone.
        /// </summary>
        ~AOModelDataServer()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Tests disposed both before and inside the lock so that concurrent callers run the
        /// cleanup only once.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }
            lock (this)
            {
                if (this.disposed)
                {
                    return;
                }
                this.disposed = true;

                if (disposing)
                {
                    if (this.waitForCancelTask != null)
                    {
                        try
                        {
                            int millisecToWait = 1000;
                            // Waits at most one second for the monitor loop, which ends only after
                            // seeing the stop event or the parent's exit; Main sets the stop event
                            // before disposing for this reason. A timeout is traced, not thrown.
                            if (!this.waitForCancelTask.Wait(millisecToWait))
                            {
                                Trace.WriteLine("PimsAOModelDataServer.Dispose: Failed to stop waitForCancelTask.");
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    if (this.pimswinProc != null)
                    {
                        try
                        {
                            // Releases only the Process handle; the parent process itself is not
                            // affected.
                            this.pimswinProc.Dispose();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Monitor loop run on the background task. Each pass waits up to 500 ms on the cancel and
        /// stop events, and on a timeout checks the keep-alive age and the parent process. The loop
        /// ends only on the stop event or when the parent has exited.
        /// </summary>
        private void WaitForCancellation()
        {
            bool stop = false;
            int millisecondTimeout = 500;           // Wake up every half second to check if the previous task has completed or has been canceled.
            int waitResult;

            // Order matters: WaitAny reports the lowest signalled index, so a pending cancel is
            // handled before a stop in the same pass.
            EventWaitHandle[] waitHandles = new EventWaitHandle[] { this.cancelEvent, this.stopEvent };
            while (!stop)
            {
                waitResult = EventWaitHandle.WaitAny(waitHandles, millisecondTimeout);
                switch (waitResult)
                {
                    case 0: // cancelEvent.
                        // Cancelling does not end the loop, so each later cancel signal is handled
                        // the same way.
                        asyncHelper.CancelCurrentTask();
                        break;
                    case 1: // stopEvent. All done.
                        stop = true;
                        // The event is auto-reset, so this wait may have taken the signal meant
                        // for Main; set it again so Main's wait ends too.
                        this.stopEvent.Set();
                        break;
                    case EventWaitHandle.WaitTimeout: // half second interval has elapsed.  Check for timeout.
                        DateTime lastKeep;
                        lock (this)
                        {
                            lastKeep = this.lastKeepAlive;
                        }
                        // Example: with a 120 s timeout the limit is 144 s; a gap of exactly 144 s
                        // still passes, and a longer gap sets the stop event.
                        if ((DateTime.UtcNow - lastKeep).TotalSeconds > (this.operationTimeoutInSeconds * 1.2)) // add 20% margin.
                        {
                            Trace.WriteLine(string.Format("AO Model data server timed out. Last keep alive received at: {0}", lastKeep.ToLocalTime()));
                            // stop stays false here, so this loop keeps running until a wait
                            // reports the stop event or the parent exits.
                            this.stopEvent.Set();
                        }

                        if (this.pimswinProc != null)
                        {
                            // Refresh discards cached process information so HasExited reflects
                            // the current state.
                            this.pimswinProc.Refresh();
                            if (this.pimswinProc.HasExited)
                            {
                                Trace.WriteLine(string.Format("AO Model data server detected that parent PIMSWIN process (PID: {0}) has exited. Terminating.", this.pimswinPID));
                                this.stopEvent.Set();
                                stop = true;
                            }
                        }
                        break;
                }
            }
            Trace.WriteLine("AOModelDataServer.WaitForCancellation background task completed.");
        }


        /// <summary>
        /// Disposing here makes finalization unnecessary, so it is suppressed.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region Callback event handlers
        /// <summary>
        /// Each notifier forwards to the caller's callback channel, read once since Disconnect may
        /// clear it meanwhile. Events raised before Connect or after Disconnect are dropped.
        /// </summary>
        private void OnNotifyMessage(int status, string strMessage)
        {
            IAOModelDataCallback callback = this.callback;
            if (callback != null)
            {
                callback.NotifyMessage(status, strMessage);
            }
        }
        private void OnAddNewLine()
        {
            IAOModelDataCallback callback = this.callback;
            if (callback != null)
            {
                callback.AddNewLine();
            }
        }
        private void OnNotifyErrorAssistant(string strErrorCode, string strErrorMsg, int nTableCount, string strTableArray, string strErrorRow, string strErrorCol, string strCurModel, int nCurModelType)
        {
            IAOModelDataCallback callback = this.callback;
            if (callback != null)
            {
                callback.NotifyErrorAssistant(strErrorCode, strErrorMsg, nTableCount, strTableArray, strErrorRow, strErrorCol, strCurModel, nCurModelType);
            }
        }
        private void OnLoadDataEnded(int[] nCases, bool bLoadError, bool bCanceled, string errorMessage)
        {
            IAOModelDataCallback callback = this.callback;
            if (callback != null)
            {
                callback.LoadDataEnded(nCases, bLoadError, bCanceled, errorMessage);
            }
        }
        private void OnLoadCasesEnded(int[] nCases, bool bLoadError, bool bCanceled, string errorMessage)
        {
            IAOModelDataCallback callback = this.callback;
            if (callback != null)
            {
                callback.LoadCasesEnded(nCases, bLoadError, bCanceled, errorMessage);
            }
        }
        private void OnValidateModelEnded(string[] newTables, bool bValidateError, bool bCanceled, string errorMessage)
        {
            IAOModelDataCallback callback = this.callback;
            if (callback != null)
            {
                callback.ValidateModelEnded(newTables, bValidateError, bCanceled, errorMessage);
            }
        }
        private void OnGenerateModelEnded(bool bGenerateError, bool bCanceled, string errorMessage)
        {
            IAOModelDataCallback callback = this.callback;
            if (callback != null)
            {
                callback.GenerateModelEnded(bGenerateError, bCanceled, errorMessage);
            }
        }
        private void OnProcessCasesEnded(string[] newTables, int[] nGeneratedCases, bool bProcessError, bool bCanceled, string errorMessage)
        {
            IAOModelDataCallback callback = this.callback;
            if (callback != null)
            {
                callback.ProcessCasesEnded(newTables, nGeneratedCases, bProcessError, bCanceled, errorMessage);
            }
        }

        #endregion Callback event handlers

        /// <summary>
        /// Runs one validation pass on the model with no form shown; messages and errors go through
        /// the notifiers. The token is checked only before and after, so a cancel during Validate
        /// takes effect when Validate returns.
        /// </summary>
        private void ValidateModelCase(PimsModel model, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();

            Belnelia.SupplyChain.PIMS.PimsModelValidation.Validator val = new Belnelia.SupplyChain.PIMS.PimsModelValidation.Validator(null, null, OnNotifyMessage, OnNotifyErrorAssistant, OnAddNewLine, null);
            val.bShowForm = false;
            val.Validate(model);

            cancelToken.ThrowIfCancellationRequested();
        }

        private void ValidateCaseModifications(PimsCase pCase, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();

            // Validate the modifications of a case.
            PimsModel model = pCase.PimsModel;
            int nModify = pCase.Modifies;
            // A case naming another existing case through Modifies has that base validated first,
            // unless the base is marked Generate. Example: case 3 modifies case 2, which is not
            // Generate, so case 2 is validated, then case 3. A Modifies of 0 or a missing number
            // skips the recursion.
            if (nModify > 0 && model.Cases.Contains(nModify))
            {
                PimsCase pCaseM = model.Cases.GetCaseByNumber(nModify);
                if (!pCaseM.Generate)
                {
                    ValidateCaseModifications(pCaseM, cancelToken);
                }
            }
            Belnelia.SupplyChain.PIMS.PimsModelValidation.Validator val = new Belnelia.SupplyChain.PIMS.PimsModelValidation.Validator(null, null, OnNotifyMessage, OnNotifyErrorAssistant, OnAddNewLine, null);
            val.ValidateCase(pCase);

            cancelToken.ThrowIfCancellationRequested();
        }

        private void GenerateModel(PimsModel model, string[] strModelGen, int nSolution, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();

            // A null or empty model-generation list gives an empty ArrayList for the matrix
            // generator.
            ArrayList alModelGen = new ArrayList();
            if (strModelGen != null && strModelGen.Length > 0)
            {
                foreach (string item in strModelGen)
                {
                    alModelGen.Add(item);
                }
            }
            // The passed solution number applies only when the model has none yet; a nonzero
            // m_nSolution is kept.
            if (model.m_nSolution == 0)
            {
                model.m_nSolution = nSolution;
            }

            Belnelia.SupplyChain.PIMS.ManagedXLP.XLPManager xlp;

            xlp = new Belnelia.SupplyChain.PIMS.ManagedXLP.XLPManager(model.ModelName);
            // An existing XLP object with a live native pointer is destroyed before the new one
            // replaces it on the model.
            if (model.pXLP != null && model.pXLP.Ptr != IntPtr.Zero)
            {
                model.pXLP.DestroyXLP();
                model.pXLP = null;
            }
            model.pXLP = xlp;

            Belnelia.SupplyChain.PIMS.PimsModelMatrixGenerator.MatrixGenerator gen = new Belnelia.SupplyChain.PIMS.PimsModelMatrixGenerator.MatrixGenerator(null, null, OnNotifyMessage, OnNotifyErrorAssistant, OnAddNewLine, null);
            gen.bShowForm = false;
            // Builds the matrix into the new XLP object that is now attached to the model.
            gen.GenerateMatrix(model, xlp, alModelGen, true);

            cancelToken.ThrowIfCancellationRequested();
        }


        /// <summary>
        /// Initial connection method.
        /// </summary>
        /// <param name="hostGuid">
        /// A Guid that uniquely identifies the calling (host) process.  This shouldn't be
        /// used for anything other than tracing messages in order to more easily correlate
        /// message traces - it is not useful for detecting whether or not multiple hosts
        /// are using this AO server.
        /// </param>
        /// <param name="serverGuid">
        /// A Guid that uniquely identifies this server process.
        /// </param>
        /// <returns>
        /// Always true.
        /// </returns>
        public bool Connect(string hostGuid, out string serverGuid)
        {
            Trace.WriteLine("AOModelDataServer.Connect() called.");
            serverGuid = this.myGuid;
            // Each Connect replaces the stored channel, so notifications go only to the most
            // recent caller.
            callback = OperationContext.Current.GetCallbackChannel<IAOModelDataCallback>();
            return true;
        }

        public void Disconnect(string hostGuid)
        {
            // Clearing the channel makes the notifiers drop later events; hostGuid is not compared
            // with the connecting host's.
            this.callback = null;
            Trace.WriteLine("AOModelDataServer.Disonnect() called.");
        }

        public void KeepAlive()
        {
            Trace.WriteLine("AOModelDataServer.KeepAlive() called.");
            // Resets the clock the monitor reads, then echoes a KeepAlive back to the connected
            // client, if there is one.
            lock (this)
            {
                this.lastKeepAlive = DateTime.UtcNow;
            }
            IAOModelDataCallback callback = this.callback;
            if (callback != null)
            {
                callback.KeepAlive();
            }
        }

        public void CancelCurrentTask()
        {
            // Same effect as signalling the cancel event, but requested through a service call.
            this.asyncHelper.CancelCurrentTask();
        }


        public void OpenModel(string inModelName, string inFullModelPath)
        {
            // Forwarded to the helper as is; this and the following operations keep no state in
            // the server itself.
            this.asyncHelper.OpenModel(inModelName, inFullModelPath);
        }

        public void CloseModel()
        {
            this.asyncHelper.CloseModel();
        }

        public void LoadDataAsync(bool bReloadAll, bool bReport, bool bMatrixCompare)
        {
            this.asyncHelper.LoadDataAsync(bReloadAll, bReport, bMatrixCompare);
        }

        public void GetBasicModelInfo(out string modelName, out string[] title, out int[] number, out int[] loadSol, out int[] loadXlp, out int[] saveSol, out int[] saveXlp,
            out int[] modifies, out string[] period, out int[] generate, out int[] generateKeyword, out int[] fbrKeyword, out int[] expertKeyword,
            out int[] settingOffset, out string[] settingName, out string[] settingText, out double[] settingValue, out string[] tableXML)
        {
            this.asyncHelper.GetBasicModelInfo(out modelName, out title, out number, out loadSol, out loadXlp, out saveSol, out saveXlp, out modifies, out period, out generate, out generateKeyword, out fbrKeyword, out expertKeyword, out settingOffset, out settingName, out settingText, out settingValue, out tableXML);
        }

        public void LoadCasesAsync(bool bReloadAll, bool settingMarkDuplicateRowsColsAsErrors, string strSetFile, string[] strCaseFiles, string[] strCaseSheets)
        {
            this.asyncHelper.LoadCasesAsync(bReloadAll, settingMarkDuplicateRowsColsAsErrors, strSetFile, strCaseFiles, strCaseSheets);
        }

        public void ValidateModelAsync(bool bCreateLog, bool bShowLog, string strLogName)
        {
            this.asyncHelper.ValidateModelAsync(bCreateLog, bShowLog, strLogName);
        }

        public void GenerateModelAsync(string[] strModelGen, int nSolution)
        {
            this.asyncHelper.GenerateModelAsync(strModelGen, nSolution);
        }

        public void ProcessCasesAsync(int[] nCases, string[] strModelGen, int nSolution, bool bValidateOnly, bool bGenerate, bool bSolve, bool bApplyPenalties)
        {
            this.asyncHelper.ProcessCasesAsync(nCases, strModelGen, nSolution, bValidateOnly, bGenerate, bSolve, bApplyPenalties);
        }

        #region Extended data access methods

        /// <summary>
        /// The data access methods below only forward to the helper and pass back its out values.
        /// </summary>
        public void GetTableData(string strTableName, int nCase, out string[][] strArray, out int nRow, out int nCol)
        {
            this.asyncHelper.GetTableData(strTableName, nCase, out strArray, out nRow, out nCol);
        }

        public void GetModelListData(string strData, out string[] strList, out int nData)
        {
            this.asyncHelper.GetModelListData(strData, out strList, out nData);
        }

        public void DestroyXLPObject()
        {
            this.asyncHelper.DestroyXLPObject();
        }

        public void SetSelectedModel(string modelName)
        {
            this.asyncHelper.SetSelectedModel(modelName);
        }

        public void SetSelectedCase(int caseNumber)
        {
            this.asyncHelper.SetSelectedCase(caseNumber);
        }


        public void GetRowTableReferences(string rowName, out string[] tableReferences, out bool extendedTags)
        {
            this.asyncHelper.GetRowTableReferences(rowName, out tableReferences, out extendedTags);
        }

        public void GetModelCasesInfo(out int[] caseNumbers, out string[] caseNames)
        {
            this.asyncHelper.GetModelCasesInfo(out caseNumbers, out caseNames);
        }

        public void GetModelTablesInfo(out string[] tableNames)
        {
            this.asyncHelper.GetModelTablesInfo(out tableNames);
        }

        public void GetModelTableColumnsInfo(string tableName, out string[] columnNames, out int[] columnElementCounts)
        {
            this.asyncHelper.GetModelTableColumnsInfo(tableName, out columnNames, out columnElementCounts);
        }

        public void GetModelTableData(string tableName, out DataTable dataTable)
        {
            this.asyncHelper.GetModelTableData(tableName, out dataTable);
        }

        public void GetMaterialsTableReferences(out string[] materialNames, out string[][] matlTableRefs)
        {
            this.asyncHelper.GetMaterialsTableReferences(out materialNames, out matlTableRefs);
        }

        public void GetQualitiesTableReferences(out string[] qualityNames, out string[][] qualTableRefs)
        {
            this.asyncHelper.GetQualitiesTableReferences(out qualityNames, out qualTableRefs);
        }

        public void GetSubModelsTableReferences(out string[] subModelNames, out string[][] submdlTableRefs)
        {
            this.asyncHelper.GetSubModelsTableReferences(out subModelNames, out submdlTableRefs);
        }
        public void GetUtilitiesTableReferences(out string[] utilityNames, out string[][] utilTableRefs)
        {
            this.asyncHelper.GetUtilitiesTableReferences(out utilityNames, out utilTableRefs);
        }
        public void GetCapacitiesTableReferences(out string[] capacityNames, out string[][] capacityTableRefs)
        {
            this.asyncHelper.GetCapacitiesTableReferences(out capacityNames, out capacityTableRefs);
        }
        #endregion  Extended data access methods
    }
}
