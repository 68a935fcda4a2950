// Stand-in for the base of Mercator's document engines, written from this project's calls: an engine loads its rows from
// the SQLite database of the data folder into a DataSet and saves them back in one transaction.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MercatorApi;
using MercatorUi.Interfaces;
using Microsoft.Data.SqlClient;

namespace MercatorUi.Engine
{
    public abstract class DocEngine : IEngine
    {
        public class DuringSaveEventArgs : EventArgs
        {
            public SqlCommand SqlCommand { get; internal set; }
            public bool CancelSave { get; set; }
        }
        public delegate void DuringSaveEventHandler(object sender, DuringSaveEventArgs e);
        public event DuringSaveEventHandler DuringSave;

        public class AfterInsertItemEventArgs : EventArgs
        {
            public DataRow DataRowStock { get; internal set; }
            public DataRow DataRowLignes { get; internal set; }
            public object PricingInfosV { get; internal set; }
            public object PricingInfosA { get; internal set; }
        }
        public delegate void AfterInsertItemEventHandler(object sender, AfterInsertItemEventArgs e);
        public event AfterInsertItemEventHandler AfterInsertItem;

        public event CancelEventHandler BeforeDisposing;
        public event EventHandler Disposed;

        public DataSet DataSet { get; protected set; }
        public string LastError { get; set; }
        public bool ReadOnly => false;
        public bool IsNew { get; protected set; }
        public string Hash { get; protected set; }
        public object Customizer => null;
        public object Tag { get; set; }
        public string TagString { get; set; }
        public DateTime TagDateTime { get; set; }
        public abstract string DocLockIdent { get; }
        private string uniqueIdForExtApp;
        private bool disposed;

        /// <summary>An id for the applications that keep this engine open; the engine is kept in Globals.EnginesUsedByExtApp until disposed.</summary>
        public string UniqueIdForExtApp
        {
            get
            {
                if (uniqueIdForExtApp == null)
                {
                    uniqueIdForExtApp = Guid.NewGuid().ToString();
                    Globals.EnginesUsedByExtApp[uniqueIdForExtApp] = this;
                }
                return uniqueIdForExtApp;
            }
        }

        /// <summary>The rows of a select, with the table's name; null and LastError when it fails.</summary>
        protected DataTable Load(string table, string where, params MercatorSqlParam[] parameters)
        {
            DataSet ds = Api.Zselect(Globals.RepData, $"select * from {table} where {where}", parameters);
            if (ds == null)
            {
                LastError = Api.LastError;
                return null;
            }
            Api.TrimEndDataTable(ds.Tables[0]);
            ds.Tables[0].AcceptChanges();
            DataTable dt = ds.Tables[0];
            ds.Tables.Remove(dt);
            dt.TableName = table;
            return dt;
        }

        /// <summary>A new row of empty values and of the defaults that the table's columns declare.</summary>
        protected static DataRow NewRow(DataTable dt)
        {
            DataRow dr = dt.NewRow();
            Api.DataRowResetContent(dr, true);
            foreach (var field in _BaseClasses.FieldDescriptor.FieldsOf<_BaseClasses.FieldDescriptor>(dt.TableName).Values.Where(f => f.DefaultValue != null))
                dr[field.Name] = field.DefaultValue;
            dt.Rows.Add(dr);
            return dr;
        }

        protected static string HashOf(DataRow dr) => Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(
            string.Join("\u0001", dr.ItemArray.Select(v => v is byte[] b ? Convert.ToBase64String(b) : Convert.ToString(v, CultureInfo.InvariantCulture))))));

        protected static string ObjectNotFound(string what) => what + " : " + Api.Iif_langue(Globals.Langue, IifLangueEnum.ObjetInexistant);

        /// <summary>The next piece number of a document table for the given filter.</summary>
        protected static long NextPiece(string table, string where, params MercatorSqlParam[] parameters) =>
            Convert.ToInt64(Api.ZselectDirect(Globals.RepData, $"select ifnull(max(piece),0)+1 from {table} where {where}", parameters));

        private static SqlCommand commandFor(string sql, DataRow dr, IEnumerable<string> columns)
        {
            var cmd = new SqlCommand(sql);
            foreach (string column in columns)
                cmd.Parameters.AddWithValue("@" + column, dr[column]);
            return cmd;
        }

        /// <summary>Inserts or updates a row of table on its key (the table's columns only); false and LastError when it fails.</summary>
        protected bool SaveRow(DataRow dr, string table, string key, bool insert, out SqlCommand cmd)
        {
            var columns = _BaseClasses.FieldDescriptor.FieldsOf<_BaseClasses.FieldDescriptor>(table).Values.Select(f => f.Name).Where(c => dr.Table.Columns.Contains(c)).ToList();
            cmd = insert
                ? commandFor($"insert into {table} ({string.Join(",", columns)}) values ({string.Join(",", columns.Select(c => "@" + c))})", dr, columns)
                : commandFor($"update {table} set {string.Join(",", columns.Where(c => c != key).Select(c => c + "=@" + c))} where {key}=@{key}", dr, columns);
            if (Api.SqlExec(cmd)) return true;
            LastError = Api.LastError;
            return false;
        }

        /// <summary>Replaces the lines of a document: deletes those stored under the key, inserts the current ones.</summary>
        protected bool SaveLines(DataTable lines, string table, string key, object keyValue)
        {
            if (!Api.SqlExec(Globals.RepData, new SqlCommand($"delete from {table} where {key}=@key") { Parameters = { new SqlParameter("@key", keyValue) } }))
            {
                LastError = Api.LastError;
                return false;
            }
            foreach (DataRow dr in lines.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted))
                if (!SaveRow(dr, table, key, true, out _))
                    return false;
            return true;
        }

        /// <summary>Runs the save's statements and the DuringSave event in one transaction, or in that of the connection handed in;
        /// a cancelled save is rolled back.</summary>
        protected bool SaveInTransaction(Func<SqlCommand> save, SqlConnection connection = null)
        {
            bool ok = Api.InTransaction(Globals.RepData, () =>
            {
                SqlCommand cmd = save();
                if (cmd == null) return false;
                var e = new DuringSaveEventArgs { SqlCommand = cmd };
                DuringSave?.Invoke(this, e);
                return !e.CancelSave;
            }, connection);
            if (!ok && string.IsNullOrEmpty(LastError)) LastError = Api.LastError;
            if (ok)
            {
                DataSet.AcceptChanges();
                IsNew = false;
            }
            return ok;
        }

        /// <summary>Fills a line from a STOCK row; false and LastError when the article is unknown.</summary>
        protected bool FillLineFromStock(string idArt, DataRow line, string idColumn, string qColumn, double q)
        {
            DataTable stock = Load("STOCK", "s_id=@id", new MercatorSqlParam("@id", idArt, SqlDbType.Char));
            if (stock == null) return false;
            if (stock.Rows.Count == 0)
            {
                LastError = $"\"{idArt}\" : " + Api.Iif_langue(Globals.Langue, IifLangueEnum.WontFindKey);
                return false;
            }
            return FillLineFromStock(stock.Rows[0], line, idColumn, qColumn, q);
        }

        protected bool FillLineFromStock(DataRow stock, DataRow line, string idColumn, string qColumn, double q)
        {
            line[idColumn] = stock["s_id"];
            line["S_ID"] = stock["s_id"];
            line["DESIGNATIO"] = stock["s_modele"];
            line[qColumn] = q;
            AfterInsertItem?.Invoke(this, new AfterInsertItemEventArgs { DataRowStock = stock, DataRowLignes = line });
            return true;
        }

        /// <summary>Appends an empty line at the end of lines, or after index; its index.</summary>
        protected int AppendLineTo(DataTable lines, string idColumn, int? after = null)
        {
            DataRow dr = lines.NewRow();
            Api.DataRowResetContent(dr, true);
            dr[idColumn] = Guid.NewGuid().ToString();
            int index = after.HasValue ? after.Value + 1 : lines.Rows.Count;
            lines.Rows.InsertAt(dr, index);
            return index;
        }

        public void Dispose()
        {
            if (disposed) return;
            var e = new CancelEventArgs();
            BeforeDisposing?.Invoke(this, e);
            if (e.Cancel) return;
            disposed = true;
            if (uniqueIdForExtApp != null)
                Globals.EnginesUsedByExtApp.TryRemove(uniqueIdForExtApp, out _);
            Disposed?.Invoke(this, EventArgs.Empty);
        }
    }
}
