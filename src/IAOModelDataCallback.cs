/*
 * Declares the notifications that the server sends back on a session's callback channel: progress
 * text, error-assistant details, a keep-alive, and one end call for each queued operation.
 */
using System.ServiceModel;

namespace Belnelia.SupplyChain.PIMS.PimsModelData.AODataServer
{
    /// <summary>
    /// Calls from the server to the caller. All are one-way, so none is taken as the reply of a
    /// request-reply call.
    /// </summary>
    public interface IAOModelDataCallback
    {
        [OperationContract(IsOneWay = true)]
        void NotifyMessage(int status, string strMessage);

        [OperationContract(IsOneWay = true)]
        void AddNewLine();

        [OperationContract(IsOneWay = true)]
        void NotifyErrorAssistant(string strErrorCode, string strErrorMsg, int nTableCount, string strTableArray, string strErrorRow, string strErrorCol, string strCurModel, int nCurModelType);

        /// <summary>
        /// nCases lists the case numbers known after the load, and is empty when no model was
        /// selected.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void LoadDataEnded(int[] nCases, bool bLoadError, bool bCanceled, string errorMessage);

        [OperationContract(IsOneWay = true)]
        void LoadCasesEnded(int[] nCases, bool bLoadError, bool bCanceled, string errorMessage);

        [OperationContract(IsOneWay = true)]
        void ValidateModelEnded(string[] newTables, bool bValidateError, bool bCanceled, string errorMessage);

        [OperationContract(IsOneWay = true)]
        void GenerateModelEnded(bool bGenerateError, bool bCanceled, string errorMessage);

        /// <summary>
        /// nGeneratedCases holds only cases whose generation returned, so after a failure it can be
        /// shorter than the request.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ProcessCasesEnded(string[] newTables, int[] nGeneratedCases, bool bProcessError, bool bCanceled, string errorMessage);

        [OperationContract(IsOneWay = true)]
        void KeepAlive();
    }
}
