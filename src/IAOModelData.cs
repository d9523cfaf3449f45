/*
 * Declares the duplex contract that the caller uses within one required session, with
 * IAOModelDataCallback as its callback side. The Async operations return before any work is done,
 * and their results can only come back through the callbacks, because a one-way operation may have
 * neither a return value nor out parameters.
 */
using System.Data;
using System.ServiceModel;

namespace Belnelia.SupplyChain.PIMS.PimsModelData.AODataServer
{
    /// <summary>
    /// The operations of AOModelDataServer. Those that start work or echo are one-way and answer
    /// through IAOModelDataCallback; the others are request-reply.
    /// </summary>
    [ServiceContract(Namespace = "http://belnelia.com/SupplyChain/PIMS/AO/ModelData",
        SessionMode = SessionMode.Required, CallbackContract = typeof(IAOModelDataCallback))]
    public interface IAOModelData
    {
        [OperationContract]
        bool Connect(string hostGuid, out string serverGuid);

        [OperationContract]
        void Disconnect(string hostGuid);

        [OperationContract(IsOneWay = true)]
        void KeepAlive();

        /// <summary>
        /// The caller learns nothing of whether a task was running; a canceled task still reports
        /// through its ended callback with bCanceled set.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CancelCurrentTask();

        /// <summary>
        /// Request-reply, so the caller waits until the model is opened and selected.
        /// </summary>
        [OperationContract]
        void OpenModel(string inModelName, string inFullModelPath);

        [OperationContract]
        void CloseModel();

        [OperationContract(IsOneWay = true)]
        void LoadDataAsync(bool bReloadAll, bool bReport, bool bMatrixCompare);

        /// <summary>
        /// Request-reply because of its out parameters. The case arrays line up by case, and the
        /// setting arrays line up by settings row.
        /// </summary>
        [OperationContract]
        void GetBasicModelInfo(out string modelName, out string[] title, out int[] number, out int[] loadSol, out int[] loadXlp, out int[] saveSol, out int[] saveXlp,
            out int[] modifies, out string[] period, out int[] generate, out int[] generateKeyword, out int[] fbrKeyword, out int[] expertKeyword,
            out int[] settingOffset, out string[] settingName, out string[] settingText, out double[] settingValue, out string[] tableXML);

        [OperationContract(IsOneWay = true)]
        void LoadCasesAsync(bool bReloadAll, bool settingMarkDuplicateRowsColsAsErrors, string strSetFile, string[] strCaseFiles, string[] strCaseSheets);

        [OperationContract(IsOneWay = true)]
        void ValidateModelAsync(bool bCreateLog, bool bShowLog, string strLogName);

        [OperationContract(IsOneWay = true)]
        void GenerateModelAsync(string[] strModelGen, int nSolution);

        [OperationContract(IsOneWay = true)]
        void ProcessCasesAsync(int[] nCases, string[] strModelGen, int nSolution, bool bValidateOnly, bool bGenerate, bool bSolve, bool bApplyPenalties);

        /// <summary>
        /// nCase chooses the case chain directly, unlike the other table getters, which use the
        /// selected case.
        /// </summary>
        [OperationContract]
        void GetTableData(string strTableName, int nCase, out string[][] strArray, out int nRow, out int nCol);

        [OperationContract]
        void GetModelListData(string strData, out string[] strList, out int nData);

        /// <summary>
        /// Request-reply, so the caller waits until the matrix is destroyed; the call is not queued
        /// behind running work.
        /// </summary>
        [OperationContract]
        void DestroyXLPObject();

        [OperationContract]
        void SetSelectedModel(string modelName);

        [OperationContract]
        void SetSelectedCase(int caseNumber);

        [OperationContract]
        void GetRowTableReferences(string rowName, out string[] tableReferences, out bool extendedTags);

        [OperationContract]
        void GetModelCasesInfo(out int[] caseNumbers, out string[] caseNames);

        [OperationContract]
        void GetModelTablesInfo(out string[] tableNames);

        [OperationContract]
        void GetModelTableColumnsInfo(string tableName, out string[] columnNames, out int[] columnElementCounts);

        /// <summary>
        /// The DataTable is serialized across the channel, so the caller holds its own separate
        /// copy.
        /// </summary>
        [OperationContract]
        void GetModelTableData(string tableName, out DataTable dataTable);

        [OperationContract]
        void GetMaterialsTableReferences(out string[] materialNames, out string[][] matlTableRefs);

        [OperationContract]
        void GetQualitiesTableReferences(out string[] qualityNames, out string[][] qualTableRefs);

        [OperationContract]
        void GetSubModelsTableReferences(out string[] subModelNames, out string[][] submdlTableRefs);

        [OperationContract]
        void GetUtilitiesTableReferences(out string[] utilityNames, out string[][] utilTableRefs);

        [OperationContract]
        void GetCapacitiesTableReferences(out string[] capacityNames, out string[][] capacityTableRefs);
    }
}
