// Stand-in for the outside matrix generator library: it counts the matrix rows (distinct row
// tags) and columns (distinct column names) of the model tables instead of building a matrix.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Belnelia.SupplyChain.PIMS.ManagedXLP;
using BelneLia.Psc.PimsModelContainer;

namespace Belnelia.SupplyChain.PIMS.PimsModelMatrixGenerator
{
    public class MatrixGenerator
    {
        public bool bShowForm;

        private readonly Action<int, string> notifyMessage;

        public MatrixGenerator(object owner, object form, Action<int, string> notifyMessage, Action<string, string, int, string, string, string, string, int> notifyErrorAssistant, Action addNewLine, object log)
        {
            this.notifyMessage = notifyMessage;
        }

        public void GenerateMatrix(PimsModel model, XLPManager xlp, ArrayList modelGen, bool generate)
        {
            HashSet<string> rows = new HashSet<string>();
            HashSet<string> columns = new HashSet<string>();
            foreach (DataTable table in model.Tables.Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    rows.Add(Convert.ToString(row[0]));
                }
                for (int c = 1; c < table.Columns.Count; c++)
                {
                    columns.Add(table.Columns[c].ColumnName);
                }
            }
            this.notifyMessage(0, string.Format("Matrix of model {0}: {1} rows, {2} columns.", model.ModelName, rows.Count, columns.Count));
        }
    }
}
