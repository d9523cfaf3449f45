/*
 * Holds the open models by name, with one of them and one case number selected, and carries out
 * the service's calls on them. The Async methods capture the selected model when called and hand
 * their work to RunTask, which chains each piece after the previous one on the thread pool and
 * then reports the outcome through the matching ended delegate. CancelCurrentTask reaches only the
 * piece that is running. The getters read the selected model on the caller's thread at once,
 * following case modifications through FindTable, so they do not wait for queued work. Every
 * getter needs a selected model, so OpenModel or SetSelectedModel must come first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelneLia.Psc.PimsModelContainer;

namespace Belnelia.SupplyChain.PIMS.PimsModelData.AODataServer
{
    /// <summary>
    /// Keeps the open models and runs the long operations one at a time on a background task.
    /// Each task ends in exactly one ...Ended notification; the getters answer from the selected
    /// model and send no notification.
    /// </summary>
    public class AOModelAsyncHelper
    {
        /// <summary>
        /// Host-supplied work and notification delegates; the ended ones are called from the
        /// thread-pool thread that ran the task, not from the caller's thread.
        /// </summary>
        private readonly Action<PimsModel, CancellationToken> validateModel;
        private readonly Action<PimsCase, CancellationToken> validateCase;
        private readonly Action<PimsModel, string[], int, CancellationToken> generateModel;
        private readonly Action<int, string> notifyMessage;
        private readonly Action<int[], bool, bool, string> loadDataEnded;
        private readonly Action<int[], bool, bool, string> loadCasesEnded;
        private readonly Action<string[], bool, bool, string> validateModelEnded;
        private readonly Action<bool, bool, string> generateModelEnded;
        private readonly Action<string[], int[], bool, bool, string> processCasesEnded;
        /// <summary>
        /// Handed to every PimsModel that OpenModel creates.
        /// </summary>
        private readonly User user;

        /// <summary>
        /// Keyed by the name given to OpenModel.
        /// </summary>
        private readonly Dictionary<string, PimsModel> models = new Dictionary<string, PimsModel>();
        /// <summary>
        /// Each Async method copies this when called, so a later SetSelectedModel or CloseModel
        /// does not redirect work that is already queued.
        /// </summary>
        private PimsModel selectedModel;
        /// <summary>
        /// Starts at 0 until SetSelectedCase; FindTable falls back to the model's own tables when
        /// the number is not a loaded case.
        /// </summary>
        private int selectedCase;

        /// <summary>
        /// Guards currentTask and currentCancel, which callers' threads and pool threads both
        /// touch.
        /// </summary>
        private readonly object taskLock = new object();
        /// <summary>
        /// Tail of the work chain; starting it completed lets the first queued piece start at once.
        /// </summary>
        private Task currentTask = Task.CompletedTask;
        /// <summary>
        /// Source of the piece now running; it is null between pieces and while nothing is queued.
        /// </summary>
        private CancellationTokenSource currentCancel;

        public AOModelAsyncHelper(Action<PimsModel, CancellationToken> validateModel, Action<PimsCase, CancellationToken> validateCase,
            Action<PimsModel, string[], int, CancellationToken> generateModel,
            Action<int, string> notifyMessage, Action<string, string, int, string, string, string, string, int> notifyErrorAssistant, Action addNewLine,
            Action<int[], bool, bool, string> loadDataEnded, Action<int[], bool, bool, string> loadCasesEnded,
            Action<string[], bool, bool, string> validateModelEnded, Action<bool, bool, string> generateModelEnded,
            Action<string[], int[], bool, bool, string> processCasesEnded, User user)
        {
            this.validateModel = validateModel;
            this.validateCase = validateCase;
            this.generateModel = generateModel;
            this.notifyMessage = notifyMessage;
            this.loadDataEnded = loadDataEnded;
            this.loadCasesEnded = loadCasesEnded;
            this.validateModelEnded = validateModelEnded;
            this.generateModelEnded = generateModelEnded;
            this.processCasesEnded = processCasesEnded;
            this.user = user;
        }

        /// <summary>
        /// Replaces any model already kept under this name and makes the new one the selection.
        /// </summary>
        public void OpenModel(string inModelName, string inFullModelPath)
        {
            this.selectedModel = new PimsModel(inModelName, inFullModelPath, this.user);
            this.models[inModelName] = this.selectedModel;
        }

        /// <summary>
        /// An unknown name throws KeyNotFoundException and leaves the previous selection in place;
        /// the selected case number is kept as it was.
        /// </summary>
        public void SetSelectedModel(string modelName)
        {
            this.selectedModel = this.models[modelName];
        }

        /// <summary>
        /// Nothing checks that the case exists; an unknown number makes the getters read the
        /// model's own tables.
        /// </summary>
        public void SetSelectedCase(int caseNumber)
        {
            this.selectedCase = caseNumber;
        }

        /// <summary>
        /// Destroys the matrix before dropping the model, then leaves nothing selected until
        /// OpenModel or SetSelectedModel; queued tasks that captured this model still run against
        /// it.
        /// </summary>
        public void CloseModel()
        {
            if (this.selectedModel != null)
            {
                this.DestroyXLPObject();
                this.models.Remove(this.selectedModel.ModelName);
                this.selectedModel = null;
            }
        }

        /// <summary>
        /// Acts on the selected model at once, on the caller's thread, rather than being queued
        /// behind RunTask work.
        /// </summary>
        public void DestroyXLPObject()
        {
            DestroyXLP(this.selectedModel);
        }

        /// <summary>
        /// Clearing pXLP after destroying it makes a second call do nothing.
        /// </summary>
        private static void DestroyXLP(PimsModel model)
        {
            if (model.pXLP != null)
            {
                model.pXLP.DestroyXLP();
                model.pXLP = null;
            }
        }

        /// <summary>
        /// Cancels only the running piece; pieces still queued start later with their own
        /// uncanceled tokens. Cancellation is cooperative, so work stops only where it checks the
        /// token.
        /// </summary>
        public void CancelCurrentTask()
        {
            lock (this.taskLock)
            {
                if (this.currentCancel != null)
                {
                    this.currentCancel.Cancel();
                }
            }
        }

        #region Background tasks

        /// <summary>
        /// Queues work behind the previous task. The end notifier is told whether the work failed
        /// or was canceled, and the failure's message.
        /// </summary>
        private void RunTask(Action<CancellationToken> work, Action<bool, bool, string> ended)
        {
            // A fresh source for each call, so canceling one piece never reaches those queued
            // after it.
            CancellationTokenSource cancel = new CancellationTokenSource();
            // Reading and replacing currentTask under the lock makes concurrent callers chain one
            // after another instead of both following the same earlier task.
            lock (this.taskLock)
            {
                // ContinueWith without options runs whatever the earlier piece's outcome. For
                // example, with A running and B and C queued, a failure in A still lets B and then
                // C run, in that order.
                this.currentTask = this.currentTask.ContinueWith(previous =>
                {
                    lock (this.taskLock)
                    {
                        // The source becomes visible to CancelCurrentTask only once the piece
                        // starts, so a cancel made while it waits reaches the piece running at
                        // that moment, or nothing.
                        this.currentCancel = cancel;
                    }
                    bool error = false;
                    bool canceled = false;
                    string message = string.Empty;
                    try
                    {
                        work(cancel.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // Covers ThrowIfCancellationRequested and any OperationCanceledException
                        // from the delegates; error stays false and message stays empty.
                        canceled = true;
                    }
                    catch (Exception ex)
                    {
                        error = true;
                        // Only the message crosses to the caller. With no model selected,
                        // LoadDataAsync ends here with error true and the NullReferenceException's
                        // message.
                        message = ex.Message;
                    }
                    lock (this.taskLock)
                    {
                        // Cleared before notifying, so a cancel made during the notification
                        // cannot touch a finished piece.
                        this.currentCancel = null;
                    }
                    // Called outside the lock. If it throws, only this link of the chain faults,
                    // and the next queued piece still runs.
                    ended(error, canceled, message);
                }, TaskScheduler.Default);
            }
        }

        public void LoadDataAsync(bool bReloadAll, bool bReport, bool bMatrixCompare)
        {
            PimsModel model = this.selectedModel;
            // The case numbers are read when the task ends, so they reflect the load that just
            // ran; with no model, CaseNumbers gives an empty array.
            this.RunTask(token =>
            {
                // LoadData takes no token, so this check is the only point where a cancel stops
                // the load.
                token.ThrowIfCancellationRequested();
                model.LoadData(bReloadAll);
                // A reload makes the old matrix stale, unless it is kept to compare with the next.
                if (bReloadAll && !bMatrixCompare)
                {
                    DestroyXLP(model);
                }
                if (bReport)
                {
                    // One message per table, such as "Table BUY: 12 rows.", all with status 0.
                    foreach (DataTable table in model.Tables.Tables)
                    {
                        this.notifyMessage(0, string.Format("Table {0}: {1} rows.", table.TableName, table.Rows.Count));
                    }
                }
            }, (error, canceled, message) => this.loadDataEnded(CaseNumbers(model), error, canceled, message));
        }

        public void LoadCasesAsync(bool bReloadAll, bool settingMarkDuplicateRowsColsAsErrors, string strSetFile, string[] strCaseFiles, string[] strCaseSheets)
        {
            PimsModel model = this.selectedModel;
            this.RunTask(token =>
            {
                // As with LoadData, a cancel is seen only here, before LoadCases starts.
                token.ThrowIfCancellationRequested();
                model.LoadCases(bReloadAll, settingMarkDuplicateRowsColsAsErrors, strSetFile, strCaseFiles, strCaseSheets);
            }, (error, canceled, message) => this.loadCasesEnded(CaseNumbers(model), error, canceled, message));
        }

        public void ValidateModelAsync(bool bCreateLog, bool bShowLog, string strLogName)
        {
            PimsModel model = this.selectedModel;
            this.RunTask(token =>
            {
                // The failure is held rather than thrown, so the log is still written for a failed
                // or canceled validation; rethrowing it afterwards lets RunTask classify it, and
                // an OperationCanceledException still counts as canceled.
                Exception failure = null;
                try
                {
                    this.validateModel(model, token);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                if (bCreateLog)
                {
                    // One line: the model name, the local time in invariant format, and either
                    // "completed" or the failure's message.
                    string log = string.Format("Validation of model {0} at {1}: {2}{3}", model.ModelName,
                        DateTime.Now.ToString(CultureInfo.InvariantCulture), failure == null ? "completed" : failure.Message, Environment.NewLine);
                    // Replaces any earlier log at that path.
                    File.WriteAllText(strLogName, log);
                    if (bShowLog)
                    {
                        this.notifyMessage(0, log);
                    }
                }
                if (failure != null)
                {
                    throw failure;
                }
            }, (error, canceled, message) => this.validateModelEnded(NewTables(model, null), error, canceled, message));
        }

        public void GenerateModelAsync(string[] strModelGen, int nSolution)
        {
            PimsModel model = this.selectedModel;
            // No check of its own; whether a cancel stops generation depends on generateModel
            // honoring the token.
            this.RunTask(token => this.generateModel(model, strModelGen, nSolution, token),
                (error, canceled, message) => this.generateModelEnded(error, canceled, message));
        }

        /// <summary>
        /// Validates each case and, unless only validating, generates the model for it. bSolve and
        /// bApplyPenalties reach nothing: this process holds no solver.
        /// </summary>
        public void ProcessCasesAsync(int[] nCases, string[] strModelGen, int nSolution, bool bValidateOnly, bool bGenerate, bool bSolve, bool bApplyPenalties)
        {
            PimsModel model = this.selectedModel;
            // Both lists belong to this call and are read by the ended callback after the work
            // stops, so they report progress made before a failure or cancel.
            List<PimsCase> processed = new List<PimsCase>();
            List<int> generated = new List<int>();
            this.RunTask(token =>
            {
                foreach (int number in nCases)
                {
                    token.ThrowIfCancellationRequested();
                    // An unknown case stops the whole run. For example, with nCases {1, 2, 3} and
                    // case 2 not loaded, case 1 is handled, then the error is reported, generated
                    // holds [1], and case 3 is never reached.
                    if (!model.Cases.Contains(number))
                    {
                        throw new ArgumentException(string.Format("Case {0} is not loaded in model {1}.", number, model.ModelName));
                    }
                    PimsCase pCase = model.Cases.GetCaseByNumber(number);
                    // Added before validation, so a case whose validation fails still counts
                    // toward the new tables.
                    processed.Add(pCase);
                    this.validateCase(pCase, token);
                    if (bGenerate && !bValidateOnly)
                    {
                        // generateModel receives the model, not the case, and is called once for
                        // each case in the list; a number listed twice is processed and generated
                        // twice.
                        this.generateModel(model, strModelGen, nSolution, token);
                        // Recorded only after generation returns.
                        generated.Add(number);
                    }
                }
            }, (error, canceled, message) => this.processCasesEnded(NewTables(model, processed), generated.ToArray(), error, canceled, message));
        }

        /// <summary>
        /// Numbers follow the collection's order; a null model gives an empty array.
        /// </summary>
        private static int[] CaseNumbers(PimsModel model)
        {
            return model == null ? new int[0] : model.Cases.Select(c => c.Number).ToArray();
        }

        /// <summary>
        /// The names of the tables that the cases (null: all of the model's) bring and the model lacks.
        /// Without a model, as after a failed start, there are none.
        /// </summary>
        private static string[] NewTables(PimsModel model, IEnumerable<PimsCase> cases)
        {
            // Reached from the ended callbacks when no model was selected.
            if (model == null)
            {
                return new string[0];
            }
            // For example, if the cases bring BUY and SELL and the model already has BUY, the
            // result is ["SELL"]; Distinct removes a name brought by several cases.
            return (cases ?? model.Cases).SelectMany(c => c.Tables.Tables.Cast<DataTable>()).Select(table => table.TableName)
                .Where(name => !model.Tables.Tables.Contains(name)).Distinct().ToArray();
        }

        #endregion Background tasks

        #region Data access

        /// <summary>
        /// Follows the case, then the case it modifies and so on, to the first one that holds the
        /// table; else the model's own table. Null when none has it. The step count ends a chain
        /// that loops.
        /// </summary>
        private DataTable FindTable(string tableName, int caseNumber)
        {
            PimsModel model = this.selectedModel;
            // Walks the Modifies chain. For example, if case 3 modifies 2 and case 2 modifies 0,
            // which is not loaded, it looks in case 3, then in case 2, then in the model. A chain
            // without a loop visits each case at most once, so Cases.Count steps are enough for
            // any such chain.
            for (int step = 0; step < model.Cases.Count && model.Cases.Contains(caseNumber); step++)
            {
                PimsCase pCase = model.Cases.GetCaseByNumber(caseNumber);
                if (pCase.Tables.Tables.Contains(tableName))
                {
                    return pCase.Tables.Tables[tableName];
                }
                caseNumber = pCase.Modifies;
            }
            // DataTableCollection's string indexer gives null for an unknown name, which is how a
            // missing table comes back as null.
            return model.Tables.Tables[tableName];
        }

        private static string[] RowTags(DataTable table)
        {
            // Row tags are the first column as text; a DBNull cell becomes an empty string.
            return table == null ? new string[0] : table.Rows.Cast<DataRow>().Select(row => Convert.ToString(row[0])).ToArray();
        }

        public void GetBasicModelInfo(out string modelName, out string[] title, out int[] number, out int[] loadSol, out int[] loadXlp, out int[] saveSol, out int[] saveXlp,
            out int[] modifies, out string[] period, out int[] generate, out int[] generateKeyword, out int[] fbrKeyword, out int[] expertKeyword,
            out int[] settingOffset, out string[] settingName, out string[] settingText, out double[] settingValue, out string[] tableXML)
        {
            PimsModel model = this.selectedModel;
            modelName = model.ModelName;
            // One snapshot, so every case array below lines up by index with number.
            PimsCase[] cases = model.Cases.ToArray();
            title = cases.Select(c => c.Title).ToArray();
            number = cases.Select(c => c.Number).ToArray();
            loadSol = cases.Select(c => c.LoadSol).ToArray();
            loadXlp = cases.Select(c => c.LoadXlp).ToArray();
            saveSol = cases.Select(c => c.SaveSol).ToArray();
            saveXlp = cases.Select(c => c.SaveXlp).ToArray();
            modifies = cases.Select(c => c.Modifies).ToArray();
            period = cases.Select(c => c.Period).ToArray();
            // The flag crosses to the caller as 1 or 0.
            generate = cases.Select(c => c.Generate ? 1 : 0).ToArray();
            generateKeyword = cases.Select(c => c.GenerateKeyword).ToArray();
            fbrKeyword = cases.Select(c => c.FbrKeyword).ToArray();
            expertKeyword = cases.Select(c => c.ExpertKeyword).ToArray();

            // Select with no filter returns every settings row.
            DataRow[] settings = model.Settings.Select();
            // Offsets are just row positions: three settings give [0, 1, 2].
            settingOffset = Enumerable.Range(0, settings.Length).ToArray();
            settingName = settings.Select(row => Convert.ToString(row["NAME"])).ToArray();
            settingText = settings.Select(row => Convert.ToString(row["TEXT"])).ToArray();
            // A VALUE that cannot convert to double makes the whole call throw.
            settingValue = settings.Select(row => Convert.ToDouble(row["VALUE"])).ToArray();

            tableXML = new string[model.Tables.Tables.Count];
            for (int i = 0; i < tableXML.Length; i++)
            {
                // WriteSchema sends each table's columns and types along with its rows; the array
                // follows the DataSet's table order.
                using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
                {
                    model.Tables.Tables[i].WriteXml(writer, XmlWriteMode.WriteSchema);
                    tableXML[i] = writer.ToString();
                }
            }
        }

        public void GetTableData(string strTableName, int nCase, out string[][] strArray, out int nRow, out int nCol)
        {
            // Uses the case passed in, not the selected case.
            DataTable table = this.FindTable(strTableName, nCase);
            strArray = table == null ? new string[0][] : table.Rows.Cast<DataRow>().Select(row => row.ItemArray.Select(cell => Convert.ToString(cell)).ToArray()).ToArray();
            nRow = strArray.Length;
            // Columns are counted even without rows: a table with four columns and no rows gives
            // nRow 0 and nCol 4.
            nCol = table == null ? 0 : table.Columns.Count;
        }

        public void GetModelListData(string strData, out string[] strList, out int nData)
        {
            strList = RowTags(this.FindTable(strData, this.selectedCase));
            nData = strList.Length;
        }

        public void GetRowTableReferences(string rowName, out string[] tableReferences, out bool extendedTags)
        {
            PimsModel model = this.selectedModel;
            // Only the model's own tables are searched, by exact match on the first-column tags.
            // extendedTags is true when a settings row named EXTENDEDTAGS, in any letter case, has
            // a nonzero VALUE; a missing row or a value of 0 gives false.
            tableReferences = model.Tables.Tables.Cast<DataTable>().Where(table => RowTags(table).Contains(rowName)).Select(table => table.TableName).ToArray();
            extendedTags = model.Settings.Select().Any(row => string.Equals(Convert.ToString(row["NAME"]), "EXTENDEDTAGS", StringComparison.OrdinalIgnoreCase)
                && Convert.ToDouble(row["VALUE"]) != 0);
        }

        public void GetModelCasesInfo(out int[] caseNumbers, out string[] caseNames)
        {
            caseNumbers = CaseNumbers(this.selectedModel);
            // Lines up by index with caseNumbers.
            caseNames = this.selectedModel.Cases.Select(c => c.Title).ToArray();
        }

        public void GetModelTablesInfo(out string[] tableNames)
        {
            // Only the model's own tables are listed; tables brought by cases are not.
            tableNames = this.selectedModel.Tables.Tables.Cast<DataTable>().Select(table => table.TableName).ToArray();
        }

        public void GetModelTableColumnsInfo(string tableName, out string[] columnNames, out int[] columnElementCounts)
        {
            DataTable table = this.FindTable(tableName, this.selectedCase);
            DataColumn[] columns = table == null ? new DataColumn[0] : table.Columns.Cast<DataColumn>().ToArray();
            columnNames = columns.Select(column => column.ColumnName).ToArray();
            // Counts the non-empty cells of each column. For example, cells "A", "" and DBNull
            // give 1.
            columnElementCounts = columns.Select(column => table.Rows.Cast<DataRow>().Count(row => !string.IsNullOrEmpty(Convert.ToString(row[column])))).ToArray();
        }

        public void GetModelTableData(string tableName, out DataTable dataTable)
        {
            DataTable table = this.FindTable(tableName, this.selectedCase);
            // A copy, so changes by the caller do not alter the model.
            dataTable = table == null ? new DataTable(tableName) : table.Copy();
        }

        /// <summary>
        /// The tags of the list table, and for each tag the other model tables that hold it as a
        /// row tag or a column name.
        /// </summary>
        private void GetListTableReferences(string listTable, out string[] names, out string[][] tableRefs)
        {
            // The list table itself is left out, so its own tags never refer back to it.
            DataTable[] tables = this.selectedModel.Tables.Tables.Cast<DataTable>().Where(table => table.TableName != listTable).ToArray();
            // Each table's row tags are read once, not once for every tag of the list.
            string[][] tableTags = tables.Select(RowTags).ToArray();
            // A missing list table gives empty names and references.
            string[] tags = RowTags(this.selectedModel.Tables.Tables[listTable]);
            names = tags;
            // tableTags is indexed in step with tables, which is why Where uses the index
            // overload. For example, if MATERIALS lists ABC and table BLEND has a column named
            // ABC, BLEND appears in ABC's entry.
            tableRefs = tags.Select(tag => tables.Where((table, i) => table.Columns.Contains(tag) || tableTags[i].Contains(tag))
                .Select(table => table.TableName).ToArray()).ToArray();
        }

        /// <summary>
        /// This method and the four after it differ only in the list table they pass.
        /// </summary>
        public void GetMaterialsTableReferences(out string[] materialNames, out string[][] matlTableRefs)
        {
            this.GetListTableReferences("MATERIALS", out materialNames, out matlTableRefs);
        }

        public void GetQualitiesTableReferences(out string[] qualityNames, out string[][] qualTableRefs)
        {
            this.GetListTableReferences("QUALITIES", out qualityNames, out qualTableRefs);
        }

        public void GetSubModelsTableReferences(out string[] subModelNames, out string[][] submdlTableRefs)
        {
            this.GetListTableReferences("SUBMODELS", out subModelNames, out submdlTableRefs);
        }

        public void GetUtilitiesTableReferences(out string[] utilityNames, out string[][] utilTableRefs)
        {
            this.GetListTableReferences("UTILITIES", out utilityNames, out utilTableRefs);
        }

        public void GetCapacitiesTableReferences(out string[] capacityNames, out string[][] capacityTableRefs)
        {
            this.GetListTableReferences("CAPACITIES", out capacityNames, out capacityTableRefs);
        }

        #endregion Data access
    }
}
