// Stand-in for Mercator's stock document engines (inventories and transfers between warehouses), written from this
// project's calls: a document is a PIEDS_D row (NATURE I or T) with its LIGNES_D lines.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MercatorApi;

namespace MercatorUi.Engine.Gescom
{
    public class EngineGescom
    {
        public EngineGescom(string piedsTable) => FieldListPieds = _BaseClasses.FieldDescriptor.FieldsOf<Tools.FieldDescriptor>(piedsTable);
        public Dictionary<string, Tools.FieldDescriptor> FieldListPieds { get; }
    }

    public abstract class DiverseEngine : DocEngine
    {
        public class PenguinServerBeforeValidateDataEventArgs : EventArgs
        {
            public PenguinServerBeforeValidateDataEventArgs(string id, long piece, int type, string idUser, Dictionary<string, object> data, List<string> deletedLines) { }
            public string BlockingMessage { get; set; }
        }
        public event EventHandler<PenguinServerBeforeValidateDataEventArgs> PenguinServerBeforeValidateData;
        public void OnPenguinServerBeforeValidateData(PenguinServerBeforeValidateDataEventArgs e) => PenguinServerBeforeValidateData?.Invoke(this, e);

        private readonly string nature;
        public DataRow PIEDS_D => DataSet.Tables["PIEDS_D"].Rows[0];
        public DataTable LIGNES_D => DataSet.Tables["LIGNES_D"];
        public string IdDoc => PIEDS_D["id_doc"].ToString();
        public long Piece => Convert.ToInt64(PIEDS_D["piece"]);
        public bool SerialsRequired => false;
        public bool LotsRequired => Globals.MercatorOptions.Contains("LOT");
        public override string DocLockIdent => nature + IdDoc;

        protected DiverseEngine(string nature, int type, string id)
        {
            this.nature = nature;
            DataTable pieds = id == null ? Load("PIEDS_D", "1=0") : Load("PIEDS_D", "(id_doc=@id) and (nature=@nature)", new MercatorSqlParam("@id", id, SqlDbType.Char), new MercatorSqlParam("@nature", nature));
            DataTable lignes = Load("LIGNES_D", "(id_doc=@id) and (nature=@nature) order by recno", new MercatorSqlParam("@id", id ?? "", SqlDbType.Char), new MercatorSqlParam("@nature", nature));
            if (pieds == null || lignes == null) return;
            if (id == null)
            {
                DataRow dr = NewRow(pieds);
                dr["nature"] = nature;
                dr["type"] = type;
                dr["date"] = DateTime.Today;
                dr["id_user"] = Globals.UserId ?? "";
                IsNew = true;
            }
            else if (pieds.Rows.Count == 0)
            {
                LastError = ObjectNotFound(id);
                return;
            }
            DataSet = new DataSet("DsDiverse");
            DataSet.Tables.Add(pieds);
            DataSet.Tables.Add(lignes);
            Hash = HashOf(PIEDS_D);
        }

        public int AppendLine() => AppendLineTo(LIGNES_D, "ID");

        /// <summary>Fills the line from the STOCK row of idArt; false and LastError when the article is unknown.</summary>
        public bool InsertItem(string idArt, DataRow line, double q, bool withEvents) => FillLineFromStock(idArt, line, "ID_ART", "Q", q);

        /// <summary>Sets the state of the document (a lower state is further on: 0 is a final inventory).</summary>
        public bool TransformUp(int type)
        {
            PIEDS_D["type"] = type;
            return true;
        }

        public bool TransformDown(int type) => TransformUp(type);

        public void UpdateAmounts() => PIEDS_D["tot_q"] = LIGNES_D.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).Sum(r => Convert.ToDouble(r["q"]));

        public bool Save() => SaveInTransaction(() =>
        {
            if (IsNew)
            {
                PIEDS_D["id_doc"] = Api.Ident();
                PIEDS_D["piece"] = NextPiece("PIEDS_D", "nature=@nature", new MercatorSqlParam("@nature", nature));
            }
            int recno = 0;
            foreach (DataRow line in LIGNES_D.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted))
            {
                foreach (string column in new[] { "id_doc", "piece", "nature", "date", "id_depot", "id_user" })
                    line[column] = PIEDS_D[column];
                line["recno"] = ++recno;
            }
            return SaveRow(PIEDS_D, "PIEDS_D", "ID_DOC", IsNew, out var cmd) && SaveLines(LIGNES_D, "LIGNES_D", "ID_DOC", PIEDS_D["id_doc"]) ? cmd : null;
        }) && (Hash = HashOf(PIEDS_D)) != null;
    }

    public class InventoryEngine : DiverseEngine
    {
        private InventoryEngine(int type, string id) : base("I", type, id) { }
        public static InventoryEngine InitNew(int type) => new InventoryEngine(type, null);
        public static InventoryEngine InitExisting(int type, string id, long piece) => new InventoryEngine(type, id);

        /// <summary>Merges the lines of one article into its first line, quantities summed.</summary>
        public void Group(bool askConfirmation)
        {
            foreach (var group in LIGNES_D.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted && r["id_art"].ToString() != "")
                         .GroupBy(r => r["id_art"].ToString()).Where(g => g.Count() > 1).ToList())
            {
                DataRow first = group.First();
                first["q"] = group.Sum(r => Convert.ToDouble(r["q"]));
                foreach (DataRow other in group.Skip(1))
                    LIGNES_D.Rows.Remove(other);
            }
        }
    }

    public class TransferEngine : DiverseEngine
    {
        private TransferEngine(int type, string id) : base("T", type, id)
        {
            DataTable magasins = Load("MAGASINS", "1=1");
            if (DataSet != null && magasins != null) DataSet.Tables.Add(magasins);
        }
        public static TransferEngine InitNew(int type) => new TransferEngine(type, null);
        public static TransferEngine InitExisting(int type, string id, long piece) => new TransferEngine(type, id);
        public DataTable MAGASINS => DataSet.Tables["MAGASINS"];

        public new class PenguinServerBeforeValidateDataEventArgs : DiverseEngine.PenguinServerBeforeValidateDataEventArgs
        {
            public PenguinServerBeforeValidateDataEventArgs(string id, long piece, int type, string idUser, Dictionary<string, object> data, List<string> deletedLines)
                : base(id, piece, type, idUser, data, deletedLines) { }
        }
    }
}

namespace MercatorUi.Engine.Gescom.Tools
{
    public class FieldDescriptor : MercatorUi._BaseClasses.FieldDescriptor { }

    public class InventoryDocDescriptor
    {
        public InventoryDocDescriptor(int type, string id, long piece, Tuple<string, string>[] defaultValues) { }
    }

    public class TransferDocDescriptor
    {
        public TransferDocDescriptor(int type, string id, long piece, Tuple<string, string>[] defaultValues) { }
    }

    public class BillingDocDescriptor
    {
        public BillingDocDescriptor(Billing.TypeVAEnum typeVA, int type, string id, string journal, long piece, Tuple<string, string>[] defaultValues) { }
    }
}
