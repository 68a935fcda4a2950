// Stand-in for Mercator's billing engine (MercatorUi.Engine.Gescom.BillingEngine), written from this project's calls:
// a document is a PIEDS_V/PIEDS_A row with its LIGNES_V/LIGNES_A lines, in a sequence (journal) of SEQUENC.
// The line members are plain: only licensed devices reach them.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MercatorApi;
using MercatorUi.Engine.Gescom.Billing;
using Microsoft.Data.SqlClient;

namespace MercatorUi.Engine.Gescom.Billing
{
    public enum TypeVAEnum { V, A }
    public enum TypeVAPEnum { Vente, Achat, BonLivraison_Prod }
}

namespace MercatorUi.Engine.Gescom
{
    public class BillingEngine : DocEngine
    {
        public enum TransformDirection { TransformUp, Annex, TransformDown }
        public class PricingInfosV { }
        public class PricingInfosA { }

        public class BeforeQYGratuitEventArgs : EventArgs
        {
            public bool Cancel { get; set; }
        }
        public delegate void BeforeQYGratuitEventHandler(object sender, BeforeQYGratuitEventArgs e);
        public event BeforeQYGratuitEventHandler BeforeQYGratuit;

        public class PenguinServerBeforeValidateDataEventArgs : EventArgs
        {
            public PenguinServerBeforeValidateDataEventArgs(TypeVAEnum typeVA, string id, string journal, long piece, string idUser, Dictionary<string, object> data, List<string> deletedLines) => Data = data;
            public Dictionary<string, object> Data { get; }
            public string BlockingMessage { get; set; }
        }
        public event EventHandler<PenguinServerBeforeValidateDataEventArgs> PenguinServerBeforeValidateData;
        public void OnPenguinServerBeforeValidateData(PenguinServerBeforeValidateDataEventArgs e) => PenguinServerBeforeValidateData?.Invoke(this, e);

        public class PenguinServerHandlingReqSql2EventArgs : EventArgs
        {
            private string reqSql2;
            public PenguinServerHandlingReqSql2EventArgs(string smodule, string reqSql2, Dictionary<string, object> params2) => this.reqSql2 = reqSql2;
            public bool IsReqSql2Modified { get; private set; }
            public string ReqSql2
            {
                get => reqSql2;
                set { reqSql2 = value; IsReqSql2Modified = true; }
            }
        }
        public event EventHandler<PenguinServerHandlingReqSql2EventArgs> PenguinServerHandlingReqSql2;
        public void OnPenguinServerHandlingReqSql2(PenguinServerHandlingReqSql2EventArgs e) => PenguinServerHandlingReqSql2?.Invoke(this, e);

        public event Action<DataSet, Dictionary<string, object>, string> PrintPrevPrepared;
        public void OnPrintPrevPrepared(DataSet ds, Dictionary<string, object> parameters, string model) => PrintPrevPrepared?.Invoke(ds, parameters, model);

        public class CompareIgnorerDescriptor
        {
            public CompareIgnorerDescriptor(bool ignoreLot, bool ignoreMplace) { }
        }
        public CompareIgnorerDescriptor CompareIgnorer { get; set; }

        public TypeVAEnum TypeVA { get; }
        public TypeVAPEnum TypeVAP => TypeVA == TypeVAEnum.V ? TypeVAPEnum.Vente : TypeVAPEnum.Achat;
        private string suffix => TypeVA == TypeVAEnum.V ? "_V" : "_A";
        public DataRow PIEDS => DataSet.Tables["PIEDS" + suffix].Rows[0];
        public DataTable LIGNES => DataSet.Tables["LIGNES" + suffix];
        public DataRow SEQUENC { get; private set; }
        public DataRowCollection PIEDS2 { get; private set; }
        public DataTable LIGNES2 { get; private set; }
        public string VarQ => "Q";
        public int Type => Convert.ToInt32(PIEDS["type"]);
        public string Journal => PIEDS["journal"].ToString();
        public long Piece => Convert.ToInt64(PIEDS["piece"]);
        public string Id => PIEDS["id"].ToString();
        public bool ReadOnlyButTransformUpAllowed => false;
        public bool IsModified => DataSet.HasChanges();
        public bool SerialsRequired => false;
        public bool LotsRequired => Globals.MercatorOptions.Contains("LOT");
        public SerialSubEngine SerialSubEngine => null;
        public LotSubEngine LotSubEngine => null;
        public double Conversion => 1d;
        public bool AutoInstallmentAvaible => false;
        public SqlCommand CommandForInitialTransaction { get; set; }
        public override string DocLockIdent => TypeVA + Journal + Piece;
        private string storedJournal;

        private BillingEngine(TypeVAEnum typeVA) => TypeVA = typeVA;

        private DataRow sequence(string journal)
        {
            DataTable dt = Load("SEQUENC", "(journal=@journal) and (module=@module)", new MercatorSqlParam("@journal", journal, SqlDbType.Char), new MercatorSqlParam("@module", TypeVA == TypeVAEnum.V ? 1 : 2));
            if (dt?.Rows.Count == 0)
                LastError = Api.Iif_langue(Globals.Langue, "Sequenz", "Sequence", "Sequentie", "Séquence") + " : \"" + journal + "\" : " + Api.Iif_langue(Globals.Langue, IifLangueEnum.WontFindKey);
            return dt?.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        private BillingEngine open(DataTable pieds, DataTable lignes)
        {
            if (pieds == null || lignes == null || (SEQUENC = sequence(pieds.Rows[0]["journal"].ToString())) == null)
                return this;
            DataSet = new DataSet("DsBilling");
            DataSet.Tables.Add(pieds);
            DataSet.Tables.Add(lignes);
            storedJournal = IsNew ? null : Journal;
            Hash = HashOf(PIEDS);
            return this;
        }

        /// <summary>A new document of a sequence; DataSet null and LastError when the sequence is unknown.</summary>
        public static BillingEngine InitNew(TypeVAEnum typeVA, int type, string journal)
        {
            var engine = new BillingEngine(typeVA) { IsNew = true };
            DataTable pieds = engine.Load("PIEDS" + engine.suffix, "1=0");
            DataRow seq = engine.sequence(journal);
            if (pieds == null || seq == null) return engine;
            DataRow dr = NewRow(pieds);
            dr["journal"] = seq["journal"];
            dr["type"] = seq["type"];
            dr["date"] = DateTime.Today;
            return engine.open(pieds, engine.Load("LIGNES" + engine.suffix, "1=0"));
        }

        /// <summary>A stored document, by id or else by journal and piece; DataSet null and LastError when missing.</summary>
        public static BillingEngine InitExisting(TypeVAEnum typeVA, int type, string id, string journal, long piece)
        {
            var engine = new BillingEngine(typeVA);
            DataTable pieds = string.IsNullOrEmpty(id)
                ? engine.Load("PIEDS" + engine.suffix, "(journal=@journal) and (piece=@piece)", new MercatorSqlParam("@journal", journal, SqlDbType.Char), new MercatorSqlParam("@piece", piece))
                : engine.Load("PIEDS" + engine.suffix, "id=@id", new MercatorSqlParam("@id", id, SqlDbType.Char));
            if (pieds?.Rows.Count == 0)
            {
                engine.LastError = ObjectNotFound(journal + " " + piece);
                return engine;
            }
            return pieds == null ? engine : engine.open(pieds, engine.Load("LIGNES" + engine.suffix, "id=@id order by recno", new MercatorSqlParam("@id", pieds.Rows[0]["id"], SqlDbType.Char)));
        }

        /// <summary>Moves the document to the target sequence; the former header and lines stay in PIEDS2 and LIGNES2.</summary>
        private bool transform(string journal)
        {
            DataRow seq = sequence(journal);
            if (seq == null) return false;
            DataTable pieds2 = PIEDS.Table.Copy();
            pieds2.TableName = "PIEDS2";
            PIEDS2 = pieds2.Rows;
            LIGNES2 = LIGNES.Copy();
            LIGNES2.TableName = "LIGNES2";
            SEQUENC = seq;
            PIEDS["journal"] = seq["journal"];
            PIEDS["type"] = seq["type"];
            return true;
        }

        public bool TransformUp(string journal) => transform(journal);
        public bool TransformEqual(string journal) => transform(journal);
        public bool TransformDown(string journal) => transform(journal);

        /// <summary>Adds this document's lines to the target document.</summary>
        public bool TransformToBillingEngine(BillingEngine target, TransformDirection direction)
        {
            foreach (DataRow dr in LIGNES.Rows)
                target.LIGNES.Rows[target.AppendLine()].DataRowMerge(dr, false, "ID", "JOURNAL", "PIECE", "DL_ID");
            return true;
        }

        /// <summary>A new document of the journal with this document's header values and lines; null and LastError when the journal is unknown.</summary>
        public BillingEngine Duplicate(string journal)
        {
            if (sequence(journal) == null) return null;
            BillingEngine copy = InitNew(TypeVA, 0, journal);
            if (copy.DataSet == null)
            {
                LastError = copy.LastError;
                return null;
            }
            copy.PIEDS.DataRowMerge(PIEDS, false, "ID", "JOURNAL", "PIECE", "TYPE", "DATE");
            TransformToBillingEngine(copy, TransformDirection.Annex);
            return copy;
        }

        /// <summary>
        /// This stub ignores the transaction argument and passes on only its connection, whereas
        /// Mercator's engine saves within the caller's transaction.
        /// </summary>
        public bool Save(MercatorSqlConnection connection, SqlTransaction transaction) => save(connection.Connection);

        public bool Save() => save(null);

        private bool save(SqlConnection connection) => SaveInTransaction(() =>
        {
            if (IsNew) PIEDS["id"] = Api.Ident();
            if (IsNew || storedJournal != Journal)
                PIEDS["piece"] = NextPiece("PIEDS" + suffix, "journal=@journal", new MercatorSqlParam("@journal", Journal, SqlDbType.Char));
            int recno = 0;
            foreach (DataRow line in LIGNES.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted))
            {
                line["id"] = PIEDS["id"];
                line["journal"] = PIEDS["journal"];
                line["piece"] = PIEDS["piece"];
                line["recno"] = ++recno;
            }
            return SaveRow(PIEDS, "PIEDS" + suffix, "ID", IsNew, out var cmd) && SaveLines(LIGNES, "LIGNES" + suffix, "ID", PIEDS["id"]) ? cmd : null;
        }, connection) && (storedJournal = Journal) != null && (Hash = HashOf(PIEDS)) != null;

        public DataSet PrepareDataSetForPrint()
        {
            var ds = new DataSet("DsPrint");
            ds.Tables.Add(PIEDS.Table.Copy());
            ds.Tables.Add(LIGNES.Copy());
            return ds;
        }

        public Dictionary<string, object> PrepareParametersForPrint() =>
            new Dictionary<string, object> { ["TypeVA"] = TypeVA.ToString(), ["Journal"] = Journal, ["Piece"] = Piece };

        /// <summary>Sets the customer (sales) or supplier (purchases) of the header, with the fields of its CLI/FOU row (C_NOM into NOM…; its id, the first column, into ID_CLI/ID_FOU only).</summary>
        public bool ApplyCustomerSupplier(string id)
        {
            string table = TypeVA == TypeVAEnum.V ? "CLI" : "FOU";
            DataTable dt = Load(table, table[0] + "_id=@id", new MercatorSqlParam("@id", id, SqlDbType.Char));
            if (dt == null) return false;
            if (dt.Rows.Count == 0)
            {
                LastError = $"{table} \"{id}\" : " + Api.Iif_langue(Globals.Langue, IifLangueEnum.WontFindKey);
                return false;
            }
            foreach (DataColumn dc in dt.Columns)
                if (dc.Ordinal > 0 && dc.ColumnName.Length > 2 && PIEDS.Table.Columns.Contains(dc.ColumnName.Substring(2)))
                    PIEDS[dc.ColumnName.Substring(2)] = dt.Rows[0][dc];
            PIEDS["id_" + table] = dt.Rows[0][0];
            return true;
        }

        public bool ApplyCustomerAndCliLiv(string id) => ApplyCustomerSupplier(id);

        public int AppendLine() => AppendLineTo(LIGNES, "DL_ID");
        public int AppendLineAt(int index) => AppendLineTo(LIGNES, "DL_ID", index);
        public bool InsertItem(string idArt, DataRow line, double q, params bool[] options) => FillLineFromStock(idArt, line, "ID_ARTICLE", VarQ, q);
        public bool InsertItem(DataRow stock, DataRow line, double q, params bool[] options) => FillLineFromStock(stock, line, "ID_ARTICLE", VarQ, q);

        public void UpdateAmounts()
        {
            double net = LIGNES.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).Sum(r => Convert.ToDouble(r["q"]) * Convert.ToDouble(r["pu"]));
            PIEDS["net_dv"] = Math.Round(net, Convert.ToInt32(PIEDS["n_dec"]));
            PIEDS["net_fb"] = Math.Round(net * Conversion, Globals.DEC_DEV_B);
        }

        public bool Compare(out List<MercatorPenguin.BillingCompareDescriptor> descriptors)
        {
            descriptors = new List<MercatorPenguin.BillingCompareDescriptor>();
            return true;
        }

        /// <summary>
        /// Both checks give false in this stub whatever the lines hold, whereas Mercator's engine
        /// looks for dormant and out-of-stock items among them.
        /// </summary>
        public bool? DormantItemsFound(MercatorSqlConnection connection) => false;
        public bool? OutOfStockItemsFound(MercatorSqlConnection connection) => false;
    }

    public class SerialSubEngine
    {
        public class CompleteEventArgs : EventArgs
        {
            public bool Cancel { get; set; }
        }
        public delegate void CompleteEventHandler(object sender, CompleteEventArgs e);
        public event CompleteEventHandler DuringComplete;
        public void Complete() => DuringComplete?.Invoke(this, new CompleteEventArgs());
    }

    public class LotSubEngine
    {
        public enum AskingLotMode { ApplyCritereOnlyIfFirstCritere }
        public string OnAskingLot(AskingLotMode mode) => "";
    }
}

namespace MercatorPenguin
{
    public class BillingCompareDescriptor { }

    public class Question
    {
        public enum QuestionTypeEnum { Checkbox }
        public int Id { get; set; }
        public string Text { get; set; }
        public QuestionTypeEnum Type { get; set; }
    }
}
