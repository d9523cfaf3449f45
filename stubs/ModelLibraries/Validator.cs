// Stand-in for the outside model validation library: it checks only that every row has a tag.
using System;
using System.Data;
using BelneLia.Psc.PimsModelContainer;

namespace Belnelia.SupplyChain.PIMS.PimsModelValidation
{
    public class Validator
    {
        public bool bShowForm;

        private readonly Action<int, string> notifyMessage;
        private readonly Action<string, string, int, string, string, string, string, int> notifyErrorAssistant;
        private readonly Action addNewLine;

        public Validator(object owner, object form, Action<int, string> notifyMessage, Action<string, string, int, string, string, string, string, int> notifyErrorAssistant, Action addNewLine, object log)
        {
            this.notifyMessage = notifyMessage;
            this.notifyErrorAssistant = notifyErrorAssistant;
            this.addNewLine = addNewLine;
        }

        public void Validate(PimsModel model)
        {
            this.Check(model.Tables, model.ModelName);
        }

        public void ValidateCase(PimsCase pCase)
        {
            this.Check(pCase.Tables, pCase.PimsModel.ModelName);
        }

        private void Check(DataSet tables, string modelName)
        {
            foreach (DataTable table in tables.Tables)
            {
                for (int r = 0; r < table.Rows.Count; r++)
                {
                    if (string.IsNullOrEmpty(Convert.ToString(table.Rows[r][0])))
                    {
                        this.notifyErrorAssistant("EMPTYTAG", string.Format("Table {0} row {1} has no row tag.", table.TableName, r + 1),
                            1, table.TableName, (r + 1).ToString(), table.Columns[0].ColumnName, modelName, 0);
                    }
                }
            }
            foreach (DataTable table in tables.Tables)
            {
                this.notifyMessage(0, string.Format("Validated table {0} of model {1}.", table.TableName, modelName));
            }
            this.addNewLine();
        }
    }
}
