using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Belnelia.SupplyChain.PIMS.PimsModelData.AODataServer;
using PimsWin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AODataServer.Tests
{
    /// <summary>
    /// Each test hosts the server's Main in this process, as the PimsWin stand-in does, and drives
    /// it over the loopback channel; the stand-in records every callback and result as a line.
    /// </summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// The example folder beside the test binaries holds model.xml, settings.xml and cases.xml;
        /// the format strings join it to each file name with a forward slash.
        /// </summary>
        private static readonly string Example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example");
        private static readonly string OpenExample = string.Format("OpenModel EXAMPLE {0}/model.xml", Example);
        /// <summary>
        /// Parent.Call binds each word by position to a parameter of LoadCasesAsync and converts it
        /// to that parameter's type; CASES is the last argument.
        /// </summary>
        private static readonly string LoadExample = string.Format("LoadCasesAsync true false {0}/settings.xml {0}/cases.xml CASES", Example);

        /// <summary>
        /// Carries this test process's id, which Start passes to Main and the watchdog test passes
        /// to the server in the place where the second half gives a child's id.
        /// </summary>
        private readonly Parent parent = new Parent(Process.GetCurrentProcess().Id);
        /// <summary>
        /// Set by the ended callback after Main returns; being manual-reset, it stays set for any
        /// later wait, as in Dispose after the stop test.
        /// </summary>
        private readonly ManualResetEvent mainReturned = new ManualResetEvent(false);

        public void Dispose()
        {
            // Only tests that connected have a channel; the bad-argument and watchdog tests leave
            // Server null, so there is no session to end.
            if (this.parent.Server != null)
            {
                ((IClientChannel)this.parent.Server).Abort();
                // Aborting ends the session, and the stop event then makes Main return; the
                // 30-second wait fails the test if it does not, so no server outlives its test.
                this.parent.StopEvent.Set();
                Assert.True(this.mainReturned.WaitOne(TimeSpan.FromSeconds(30)));
            }
        }

        private string[] Lines()
        {
            // Callbacks add to Lines on other threads under a lock on the parent, so the copy is
            // taken under the same lock.
            lock (this.parent)
            {
                return this.parent.Lines.ToArray();
            }
        }

        // Starts the server on first use, sends the lines and waits until every task has ended.
        private string[] Run(params string[] lines)
        {
            if (this.parent.Server == null)
            {
                // Start waits up to 30 seconds for the started event and then connects; 120 is the
                // timeout argument given to Main.
                Assert.True(this.parent.Start(120, () => this.mainReturned.Set()));
            }
            foreach (string line in lines)
            {
                this.parent.Call(line);
            }
            // WaitIdle waits for each ...Ended callback of the Async lines and adds one KeepAlive
            // echo line, so results of one-way calls are in the returned copy.
            this.parent.WaitIdle();
            return this.Lines();
        }

        // Opens the example model, loads its data and cases, then sends the lines.
        private string[] Load(params string[] lines)
        {
            // All lines go through one Run, so the server it started and the model it loaded stay
            // in place for the caller's lines.
            return this.Run(new[] { OpenExample, "LoadDataAsync true false false", LoadExample }.Concat(lines).ToArray());
        }

        // A case file with case 3, which modifies case 2 and brings a BUY table that repeats a tag.
        private static string WriteCase3()
        {
            // Each call rewrites the same temp file with the same content, so calling it twice in
            // one test is harmless.
            string path = Path.Combine(Path.GetTempPath(), "case3.xml");
            File.WriteAllText(path, "<C><CASES><NUMBER>3</NUMBER><MODIFIES>2</MODIFIES></CASES><BUY><TAG>CRU</TAG></BUY><BUY><TAG>CRU</TAG></BUY></C>");
            // Returns only the last three arguments of LoadCasesAsync; callers put the two flags
            // in front.
            return string.Format("{0} {1} CASES", Path.Combine(Example, "settings.xml"), path);
        }

        [Fact]
        public void MainStartsTakesAConnectionAndStopsOnTheStopEvent()
        {
            // The first recorded line is the Connect result from Start: Connect True followed by
            // the server Guid.
            Assert.StartsWith("Connect True ", this.Run()[0]);
            // Dispose later aborts the channel and sets the stop event again; mainReturned is
            // already set, so its wait passes at once.
            this.parent.StopEvent.Set();
            Assert.True(this.mainReturned.WaitOne(TimeSpan.FromSeconds(30)));
        }

        [Theory]
        [InlineData("not-a-guid", null)]
        [InlineData(null, "not-a-pid")]
        public void MainWithABadGuidOrPidReturnsWithoutSignalingStarted(string guid, string pid)
        {
            // StartServer alone, without Start, so nothing waits for the started event or
            // connects; one argument is replaced by a bad value, and 60 is the timeout.
            this.parent.StartServer(() => this.mainReturned.Set(), guid ?? this.parent.InstanceGuid.ToString(), pid ?? this.parent.Pid.ToString(), "60");
            Assert.True(this.mainReturned.WaitOne(TimeSpan.FromSeconds(10)));
            // A zero wait checks the auto-reset event without blocking; Server stays null, so
            // Dispose does nothing.
            Assert.False(this.parent.StartedEvent.WaitOne(0));
        }

        [Fact]
        public void KeepAliveIsEchoedUntilDisconnect()
        {
            this.Run("KeepAlive");
            this.parent.Call("Disconnect " + this.parent.InstanceGuid);
            // The three expected echoes all come from KeepAlives sent before Disconnect, by Call
            // and by WaitIdle; this KeepAlive, sent straight on the channel after Disconnect, must
            // add none within the one-second sleep.
            this.parent.Server.KeepAlive();
            Thread.Sleep(1000);
            Assert.Equal(3, this.Lines().Count(line => line == "KeepAlive"));
        }

        [Fact]
        public void WatchdogStopsWithoutKeepAliveAndWhenTheWatchedProcessExits()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A server object is built directly with 1 as its first argument, and no KeepAlive
            // comes in; the asserts want the stop event set between 1.1 and 5 seconds after start.
            using (new AOModelDataServer(1, this.parent.StopEvent, this.parent.CancelEvent, this.parent.Pid))
            {
                Assert.True(this.parent.StopEvent.WaitOne(TimeSpan.FromSeconds(10)));
                Assert.InRange(watch.Elapsed.TotalSeconds, 1.1, 5);
            }
            AutoResetEvent stop = new AutoResetEvent(false);
            // The child runs the external sleep command for one second; with 3600 as first
            // argument and fresh events, the stop is expected from the exit of the watched child
            // within 10 seconds.
            using (Process child = Process.Start("sleep", "1"))
            using (new AOModelDataServer(3600, stop, new AutoResetEvent(false), child.Id))
            {
                Assert.True(stop.WaitOne(TimeSpan.FromSeconds(10)));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CancelEndsTheRunningTaskAsCanceled(bool throughCancelEvent)
        {
            // A model of one table with 50000 tagged rows, written as XML to the temp folder, and
            // 300 repeats of case 1 keep the task running while the cancel is sent.
            DataSet data = new DataSet("MODEL");
            DataTable big = data.Tables.Add("BIG");
            big.Columns.Add("TAG");
            for (int i = 0; i < 50000; i++)
            {
                big.Rows.Add("R" + i);
            }
            string model = Path.Combine(Path.GetTempPath(), "big.xml");
            data.WriteXml(model);
            this.Run("OpenModel BIG " + model, "LoadDataAsync true false false", LoadExample);
            this.parent.Call("ProcessCasesAsync " + string.Join(",", Enumerable.Repeat(1, 300)) + " - 0 false true false false");
            // Waits up to 60 seconds for the first Matrix message, which shows processing is under
            // way before the cancel.
            Assert.True(SpinWait.SpinUntil(() => this.Lines().Any(line => line.StartsWith("NotifyMessage 0 Matrix")), 60000));
            if (throughCancelEvent)
            {
                this.parent.CancelEvent.Set();
            }
            else
            {
                // Called on the channel and not through Call, which for a request-reply operation
                // first waits for idle, and idle comes only once the task has ended.
                this.parent.Server.CancelCurrentTask();
            }
            // Run with no lines waits for the ended callback; the line must end in error False,
            // canceled True and an empty message, which Record turns into a trailing space.
            Assert.Contains(this.Run(), line => line.StartsWith("ProcessCasesEnded") && line.EndsWith(" False True "));
        }

        [Fact]
        public void ModelsAreOpenedSelectedAndClosedByName()
        {
            // Opening B with a dash passes an empty path; the test expects the model opened last
            // to be selected, so the first GetBasicModelInfo reports B.
            string[] lines = this.Run("OpenModel A " + Example + "/model.xml", "OpenModel B -", "GetBasicModelInfo", "SetSelectedModel A", "GetBasicModelInfo",
                "CloseModel", "SetSelectedModel A");
            Assert.Equal(new[] { "modelName B", "modelName A" }, lines.Where(line => line.StartsWith("modelName")));
            // After CloseModel, selecting A must fault; KeepAlive echoes from the closing WaitIdle
            // come after the fault, so they are skipped.
            Assert.StartsWith("Fault ", lines.Last(line => !line.StartsWith("KeepAlive")));
        }

        [Fact]
        public void LoadDataReportsEachTableAndNamesAMissingFile()
        {
            string[] lines = this.Run(OpenExample, "LoadDataAsync true true false", "OpenModel MISSING /nowhere/missing.xml", "LoadDataAsync true false false");
            Assert.Contains("NotifyMessage 0 Table SELL: 2 rows.", lines);
            // Record writes the empty case list as an empty word, hence two spaces: name, empty
            // list, False, False, and an empty message at the end.
            Assert.Contains("LoadDataEnded  False False ", lines);
            Assert.Contains(lines, line => line.StartsWith("LoadDataEnded  True False ") && line.Contains("missing.xml"));
        }

        [Fact]
        public void LoadCasesEndsWithTheCaseNumbers()
        {
            // cases.xml holds cases 1 and 2, so the load ends with that list and no error.
            Assert.Contains("LoadCasesEnded 1,2 False False ", this.Load());
        }

        [Fact]
        public void RepeatedRowTagFailsTheCaseLoadOnlyWhenMarkedAsError()
        {
            // The same case 3 file is loaded twice, first with the second flag true, then with it
            // false.
            string[] lines = this.Load("LoadCasesAsync false true " + WriteCase3(), "LoadCasesAsync false false " + WriteCase3());
            // With the flag true, the repeated CRU tag fails the load and only cases 1 and 2 stay;
            // with it false, case 3 is added.
            Assert.Contains("LoadCasesEnded 1,2 True False Table BUY repeats the row CRU.", lines);
            Assert.Contains("LoadCasesEnded 1,2,3 False False ", lines);
        }

        [Fact]
        public void BasicModelInfoListsCasesSettingsAndTables()
        {
            string[] lines = this.Load("GetBasicModelInfo");
            // Out parameters are recorded after the call, each as its parameter name and value,
            // with lists comma-separated.
            Assert.Contains("modifies 0,1", lines);
            Assert.Contains("settingName EXTENDEDTAGS,ZEROTOL", lines);
            // The table XML carries an inline XML Schema, which holds an element for SCD1.
            Assert.Contains(lines, line => line.StartsWith("tableXML <MODEL>") && line.Contains("<xs:element name=\"SCD1\">"));
        }

        [Fact]
        public void ValidateModelReportsUntaggedRowsAndWritesTheLog()
        {
            string log = Path.Combine(Path.GetTempPath(), "validate.log");
            string[] lines = this.Load("ValidateModelAsync true true " + log);
            // Record flattens the eight callback arguments in order: code, message, 1, table, row
            // 4, column TAG, model and 0; 4 is the stub validator's one-based number for the
            // fourth row.
            Assert.Contains("NotifyErrorAssistant EMPTYTAG Table SCD1 row 4 has no row tag. 1 SCD1 4 TAG EXAMPLE 0", lines);
            Assert.Contains("NotifyMessage 0 Validated table SCD1 of model EXAMPLE.", lines);
            Assert.Contains("ValidateModelEnded  False False ", lines);
            // The log file at the given path must name the validated model.
            Assert.Contains("Validation of model EXAMPLE", File.ReadAllText(log));
        }

        [Fact]
        public void GenerateModelCountsTheMatrixAndDestroysIt()
        {
            // The second DestroyXLPObject must not fault either.
            string[] lines = this.Load("GenerateModelAsync - 0", "DestroyXLPObject", "DestroyXLPObject");
            Assert.Contains("NotifyMessage 0 Matrix of model EXAMPLE: 9 rows, 6 columns.", lines);
            Assert.Contains("GenerateModelEnded False False ", lines);
            Assert.DoesNotContain(lines, line => line.StartsWith("Fault"));
        }

        [Fact]
        public void ProcessCasesGeneratesEachCase()
        {
            // Two spaces because the new-table list is empty; then cases 1 and 2 are reported as
            // generated.
            Assert.Contains("ProcessCasesEnded  1,2 False False ", this.Load("ProcessCasesAsync 1,2 - 0 false true false false"));
        }

        [Fact]
        public void ProcessCasesOnlyValidatesAndStopsAtAnUnknownCase()
        {
            string[] lines = this.Load("ProcessCasesAsync 1,2 - 0 true true false false", "ProcessCasesAsync 1,9 - 0 false true false false");
            // With the first flag true nothing is generated: both lists are empty, giving three
            // spaces.
            Assert.Contains("ProcessCasesEnded   False False ", lines);
            // Case 1 is generated before the unknown case 9 ends the task with an error and this
            // message.
            Assert.Contains("ProcessCasesEnded  1 True False Case 9 is not loaded in model EXAMPLE.", lines);
        }

        [Fact]
        public void TablesAreReadForTheSelectedCase()
        {
            string[] lines = this.Load("GetTableData SELL 2", "SetSelectedCase 2", "GetModelTableData SELL", "GetModelTableColumnsInfo SCD1",
                "GetModelTablesInfo", "GetModelCasesInfo", "GetModelListData MATERIALS");
            // GetTableData returns rows as string[][]; Record writes each row as strArray row with
            // its cells comma-separated, so SELL's row GAS, 95 for case 2 gives this line.
            Assert.Contains("strArray row GAS,95", lines);
            // The same row through the DataTable out parameter shows that SetSelectedCase 2 took
            // effect for GetModelTableData.
            Assert.Contains("dataTable row GAS,95", lines);
            Assert.Contains("columnElementCounts 3,4,1", lines);
            Assert.Contains("tableNames MATERIALS,QUALITIES,SUBMODELS,UTILITIES,CAPACITIES,BUY,SELL,SCD1", lines);
            Assert.Contains("caseNames Base,High gasoline price", lines);
            Assert.Contains("strList CRU,NAP,GAS", lines);
        }

        [Fact]
        public void TableLookupFollowsTheCaseChain()
        {
            // Case 3 brings only a BUY table, so its SELL and QUALITIES rows must come from the
            // case it modifies, case 2, or further along the chain.
            string[] lines = this.Load("LoadCasesAsync false false " + WriteCase3(), "GetTableData BUY 3", "GetTableData SELL 3", "GetTableData QUALITIES 3");
            Assert.Contains("strArray row CRU", lines);
            Assert.Contains("strArray row GAS,95", lines);
            Assert.Contains("strArray row SPG,Specific gravity", lines);
        }

        [Fact]
        public void ReferencesAreFoundInTheModelTables()
        {
            string[] lines = this.Load("GetRowTableReferences FUL", "GetMaterialsTableReferences", "GetQualitiesTableReferences",
                "GetSubModelsTableReferences", "GetUtilitiesTableReferences", "GetCapacitiesTableReferences");
            // FUL is expected to be named in the UTILITIES and SCD1 tables.
            Assert.Contains("tableReferences UTILITIES,SCD1", lines);
            Assert.Contains("extendedTags True", lines);
            Assert.Contains("matlTableRefs row BUY,SCD1", lines);
            Assert.Contains("subModelNames SCD1", lines);
            Assert.Contains("capacityTableRefs row SCD1", lines);
        }
    }
}
