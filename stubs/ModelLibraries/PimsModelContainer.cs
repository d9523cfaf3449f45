// Stand-in for the outside model container library: a model and its cases read from DataSet XML
// files, with only the members that the server calls.
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using Belnelia.SupplyChain.PIMS.ManagedXLP;

namespace BelneLia.Psc.PimsModelContainer
{
    public enum User
    {
        Pims_User
    }

    public class PimsModel
    {
        public int m_nSolution;
        public XLPManager pXLP;

        private readonly string fullModelPath;
        private bool loaded;

        public PimsModel(string modelName, string fullModelPath, User user)
        {
            this.ModelName = modelName;
            this.fullModelPath = fullModelPath;
            this.Tables = new DataSet(modelName);
            this.Settings = new DataTable("SETTINGS");
            this.Settings.Columns.Add("NAME");
            this.Settings.Columns.Add("TEXT");
            this.Settings.Columns.Add("VALUE", typeof(double));
            this.Cases = new PimsCaseCollection();
        }

        public string ModelName { get; private set; }
        public DataSet Tables { get; private set; }
        public DataTable Settings { get; private set; }
        public PimsCaseCollection Cases { get; private set; }

        public void LoadData(bool reloadAll)
        {
            if (reloadAll || !this.loaded)
            {
                DataSet tables = new DataSet(this.ModelName);
                tables.ReadXml(this.fullModelPath);
                this.Tables = tables;
                this.loaded = true;
            }
        }

        public void LoadCases(bool reloadAll, bool markDuplicateRowsColsAsErrors, string setFile, string[] caseFiles, string[] caseSheets)
        {
            if (reloadAll)
            {
                this.Cases.Clear();
            }
            if (!string.IsNullOrEmpty(setFile))
            {
                DataSet settings = new DataSet();
                settings.ReadXml(setFile);
                this.Settings.Clear();
                foreach (DataRow row in settings.Tables[0].Rows)
                {
                    this.Settings.Rows.Add(row["NAME"], row["TEXT"], Convert.ToDouble(row["VALUE"], CultureInfo.InvariantCulture));
                }
            }
            for (int i = 0; caseFiles != null && i < caseFiles.Length; i++)
            {
                DataSet file = new DataSet();
                file.ReadXml(caseFiles[i]);
                DataTable sheet = file.Tables[caseSheets[i]];
                file.Tables.Remove(sheet);
                if (markDuplicateRowsColsAsErrors)
                {
                    foreach (DataTable table in file.Tables)
                    {
                        IGrouping<object, DataRow> repeated = table.Rows.Cast<DataRow>().GroupBy(row => row[0]).FirstOrDefault(rows => rows.Count() > 1);
                        if (repeated != null)
                        {
                            throw new InvalidOperationException(string.Format("Table {0} repeats the row {1}.", table.TableName, repeated.Key));
                        }
                    }
                }
                foreach (DataRow row in sheet.Rows)
                {
                    PimsCase pCase = new PimsCase(this, row, file);
                    this.Cases.Remove(pCase.Number);
                    this.Cases.Add(pCase);
                }
            }
        }
    }

    public class PimsCaseCollection : KeyedCollection<int, PimsCase>
    {
        public PimsCase GetCaseByNumber(int number)
        {
            return this[number];
        }

        protected override int GetKeyForItem(PimsCase item)
        {
            return item.Number;
        }
    }

    public class PimsCase
    {
        private readonly DataRow row;

        public PimsCase(PimsModel model, DataRow row, DataSet tables)
        {
            this.PimsModel = model;
            this.row = row;
            this.Tables = tables;
        }

        public PimsModel PimsModel { get; private set; }
        public DataSet Tables { get; private set; }
        public int Number { get { return this.Int("NUMBER"); } }
        public string Title { get { return this.Text("TITLE"); } }
        public int Modifies { get { return this.Int("MODIFIES"); } }
        public bool Generate { get { return this.Int("GENERATE") != 0; } }
        public string Period { get { return this.Text("PERIOD"); } }
        public int LoadSol { get { return this.Int("LOADSOL"); } }
        public int LoadXlp { get { return this.Int("LOADXLP"); } }
        public int SaveSol { get { return this.Int("SAVESOL"); } }
        public int SaveXlp { get { return this.Int("SAVEXLP"); } }
        public int GenerateKeyword { get { return this.Int("GENERATEKEYWORD"); } }
        public int FbrKeyword { get { return this.Int("FBRKEYWORD"); } }
        public int ExpertKeyword { get { return this.Int("EXPERTKEYWORD"); } }

        // A missing column or empty cell reads as empty text, and as 0 for a number.
        private string Text(string column)
        {
            return this.row.Table.Columns.Contains(column) ? Convert.ToString(this.row[column], CultureInfo.InvariantCulture) : string.Empty;
        }

        private int Int(string column)
        {
            string text = this.Text(column);
            return text.Length == 0 ? 0 : int.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
