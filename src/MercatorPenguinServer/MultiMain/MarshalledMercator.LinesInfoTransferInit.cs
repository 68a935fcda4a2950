/*
 * Builds the data a mobile client needs to start a stock transfer, plus priced line and footer
 * previews of billing documents, all returned as DataSet tables. TransferInit checks the device
 * and login and opens a new or existing transfer engine. It copies the engine's footer and line
 * tables, reshapes the lines through prepareDataTableLignesTransf, and adds "LINE|"-prefixed
 * columns to the footer before serializing everything to XML. addBillingLinesInfo inserts each
 * stock row as a temporary billing line, copies the priced lines with their availability into an
 * "InfosLignes" table, then rejects the engine changes. addBillingPiedInfo applies each customer
 * to the engine, captures the requested footer values, and rolls the engine back.
 */
using System;
using MercatorUi;
using ICustomizers = MercatorUi.ICustomizers;
using MercatorApi;
using System.Data;
using MercatorController;
using Microsoft.Data.SqlClient;
using MercatorUi.Engine.Gescom;
using MercatorUi.Engine.Gescom.Billing;
using MercatorUi.Engine.Gescom.Tools;
using MercatorExtensions;
using System.Collections.Generic;
using System.Linq;

namespace MercatorPenguinServer.MultiMain
{
    public partial class MarshalledMercator : IDisposable
    {
        /// <summary>
        /// Adds each extra key as a column, typed from its value's runtime type when the column is
        /// missing, and writes that value into every row. A column that already exists keeps its
        /// own type, so the value must be assignable to it.
        /// </summary>
        void addExtraInfo(DataTable dt, Dictionary<string, object> extraInfo)
        {
            foreach (var kvp in extraInfo)
            {
                if (!dt.Columns.Contains(kvp.Key)) dt.Columns.Add(kvp.Key, kvp.Value.GetType());
                dt.RowsEnumerable().ToList().ForEach(dr => dr[kvp.Key] = kvp.Value);
            }

        }
        /// <summary>
        /// Expects ds.Tables[0] to hold item rows with an "id" column and ds.Tables[1] to hold
        /// stock rows with s_id, s_serie and dispo__. On success table 1 is removed and an
        /// "InfosLignes" table is appended. On failure error is set, the engine lines are rejected
        /// and ds keeps its stock table.
        /// </summary>
        void addBillingLinesInfo(DataSet ds, BillingEngine billingEngine, Dictionary<string, object> paramsForBillingEngine, Dictionary<string, object> extraInfo, out string error, SqlCommand cmdSelectStock)
        {//pour simplifier, si pb le code ici pourrait être copié depuis : InitNew/InitExisting
            error = null;
            billingEngine.TagDateTime = DateTime.Now;


            // A third table, when present, is renamed "ARTLIENS". Once table 1 is removed below,
            // it moves to index 1.
            if (ds.Tables.Count > 2) ds.Tables[2].TableName = "ARTLIENS";


            // Clone copies only the schema of the engine lines. Constraints are cleared so that
            // removing id, dl_id and the other key columns at the end is not blocked by a
            // constraint.
            var dt_lignes = billingEngine.LIGNES.Clone(); dt_lignes.Constraints.Clear();
            dt_lignes.TableName = "InfosLignes";
            dt_lignes.Columns.Add("dispo__", typeof(double)).DefaultValue = 0d;
            dt_lignes.Columns.Add("serie__", typeof(bool)).DefaultValue = false;
            if (Globals.MercatorOptions.Contains("LOT")) dt_lignes.Columns.Add("LIB_LOT", typeof(string)).DefaultValue = "";

            Dictionary<string, BillingEngine.PricingInfosV> addedLinesV = null;
            Dictionary<string, BillingEngine.PricingInfosA> addedLinesA = null;

            // Every stock column after dispo__ counts as an extra requested column. For columns
            // s_id, s_serie, dispo__, a, b the list is [a, b], and dispo__ itself is excluded.
            List<DataColumn> reqSql2ExtraColumns = new List<DataColumn>();
            bool start = false;
            foreach (DataColumn dc in ds.Tables[1].Columns)
            {
                if (dc.ColumnName == "dispo__")
                    start = true;
                else
                if (start)
                    reqSql2ExtraColumns.Add(dc);
            }


            // Only the dictionary for the engine's side (sale V or purchase A) is created. The
            // other stays null and is never touched.
            if (billingEngine.TypeVA == TypeVAEnum.V)
                addedLinesV = new Dictionary<string, BillingEngine.PricingInfosV>();
            else
                addedLinesA = new Dictionary<string, BillingEngine.PricingInfosA>();
            var dicExtraLigneInfos = new Dictionary<string, InfoLigneSuppl>();

            // Accepting first makes the existing lines the baseline. The RejectChanges calls below
            // then drop only the lines appended in this method.
            billingEngine.LIGNES.AcceptChanges();

            ds.Tables[1].ExtendedProperties.Add("PenguinServerTargetSigSearch", true);

            // Quantity defaults to 1 for every inserted item. A "LINE|Q" parameter overrides it,
            // and null parameters keep the default.
            var q = 1d; if (paramsForBillingEngine?.ContainsKey("LINE|Q") ?? false) q = paramsForBillingEngine["LINE|Q"].ToString().ValSafeDouble();
            foreach (DataRow drStock in ds.Tables[1].Rows)
            {
                var nLigne = billingEngine.AppendLine();
                // The handler captures this iteration's nLigne and records the engine's pricing
                // result under the line's dl_id. It is detached right after InsertItem, so
                // handlers never pile up or fire for another row.
                BillingEngine.AfterInsertItemEventHandler afterInsertItemHandler; billingEngine.AfterInsertItem += afterInsertItemHandler =
                    (object sender, BillingEngine.AfterInsertItemEventArgs e) =>
                    {
                        if (billingEngine.TypeVA == TypeVAEnum.V)
                            addedLinesV.Add(billingEngine.LIGNES.Rows[nLigne]["dl_id"].ToString(), (BillingEngine.PricingInfosV)e.PricingInfosV);
                        else
                            addedLinesA.Add(billingEngine.LIGNES.Rows[nLigne]["dl_id"].ToString(), (BillingEngine.PricingInfosA)e.PricingInfosA);
                    };
                BillingEngine.BeforeQYGratuitEventHandler beforeQYGratuitHandler; billingEngine.BeforeQYGratuit += beforeQYGratuitHandler =
                    (object sender, BillingEngine.BeforeQYGratuitEventArgs e) =>
                    {
                        e.Cancel = true;//n'applique pas de Qy Gratuit sur les Tag par exemple car se n'aurait pas de sens, car ici, il n'y a pas d'appel de AppendLineForNextPricing, pas besoin de faire UpdateAmounts
                    };
                var iRet = billingEngine.InsertItem(drStock, billingEngine.LIGNES.Rows[nLigne], q, true, true, true, true, false, true, true);
                // Both handlers must be removed before the next row. Otherwise the next insert
                // would add pricing under a stale line index and keep cancelling free quantities.
                billingEngine.AfterInsertItem -= afterInsertItemHandler;
                billingEngine.BeforeQYGratuit -= beforeQYGratuitHandler;

                // A failed insert aborts the whole batch. Every line appended so far is rejected
                // and no InfosLignes table is produced.
                if (!iRet)
                {
                    error = "InsertItem " + "\"" + drStock["s_id"].ToString().TrimEnd() + "\" : " + billingEngine.LastError;
                    billingEngine.LIGNES.RejectChanges();
                    return;
                }


                // The engine may put a different article on the line than the stock row asked for.
                // The replacement's stock data is then reloaded.
                if (billingEngine.LIGNES.Rows[nLigne]["ID_ARTICLE"].ToString().TrimEnd() != drStock["S_ID"].ToString().TrimEnd())//cas de remplacement par un autre article
                {//dans InitNew/InitExisting, un cast peut opérer sur ds.Tables[0], etc, donc..
                    // Fills #targetSigTmp with the single replacement id, then runs the caller's
                    // stock select text on the same connection and transaction.
                    var cmdReplacedItem = new SqlCommand(
                        "select s_id,1 as recno into #targetSigTmp from STOCK (NOLOCK) where (s_id=@replacedItemId)\r\n" + cmdSelectStock.CommandText
                        ,cmdSelectStock.Connection, cmdSelectStock.Transaction);
                    cmdReplacedItem.Parameters.AddWithValue("@replacedItemId", billingEngine.LIGNES.Rows[nLigne]["ID_ARTICLE"].ToString());
                    var dsReplacedItem = Api.Zselect(cmdSelectStock.Connection, cmdReplacedItem);
                    // Exactly one replacement row is required in the first result table. Anything
                    // else, including a failed select, aborts like a failed insert.
                    if (dsReplacedItem == null || dsReplacedItem.Tables[0].Rows.Count != 1)
                    {
                        error = "InsertItem " + "\"" + drStock["s_id"].ToString().TrimEnd() + "\", ReplaceItem \" " + billingEngine.LIGNES.Rows[nLigne]["ID_ARTICLE"].ToString().TrimEnd() + "\" : " + billingEngine.LastError;
                        billingEngine.LIGNES.RejectChanges();
                        return;
                    }

                    // The item row is only updated when exactly one ds.Tables[0] row has the
                    // original id. drStock is merged from the second result table before its
                    // dispo__, s_serie and extra columns are read below.
                    var rows = ds.Tables[0].RowsEnumerable(dr => dr["id"].ToString().TrimEnd() == drStock["S_ID"].ToString().TrimEnd()); if (rows.Count() == 1) { rows.FirstOrDefault().DataRowMerge(dsReplacedItem.Tables[0].Rows[0]); drStock.DataRowMerge(dsReplacedItem.Tables[1].Rows[0]); }
                }

                var dispo = Convert.ToDouble(drStock["dispo__"]);
                double qTotInSavedTemp = 0;

                // Quantities already on the saved second document count only when its type is at
                // most 3 (WARN_QV3 = "OUI") or at most 2 otherwise. For example, type 3 is counted
                // with "OUI" but skipped without it.
                if(billingEngine.LIGNES2!=null && !(Convert.ToInt16(billingEngine.PIEDS2[0]["type"])>(Globals.Params["WARN_QV3"]=="OUI"?3:2)) )
                    qTotInSavedTemp = billingEngine.LIGNES2.RowsEnumerable(p => p["id_article"].Equals(drStock["s_id"].ToString().TrimEnd())).Sum(p => Convert.ToDouble(p["q"]));

                // A sale adds the saved quantity back and a purchase subtracts it. With dispo 10
                // and 4 already saved, V gives 14 and A gives 6.
                if (billingEngine.TypeVA == TypeVAEnum.V)
                    dispo += qTotInSavedTemp;
                else
                    dispo -= qTotInSavedTemp;

                // The serial flag is true only when the item is serial-tracked and the engine
                // requires serials.
                var infoLigneSuppl = new InfoLigneSuppl
                {
                    Dispo = dispo,
                    Serie = Convert.ToBoolean(drStock["s_serie"]) && billingEngine.SerialsRequired
                };
                foreach (DataColumn dc in reqSql2ExtraColumns)
                    infoLigneSuppl.ReqSql2ExtraColumnsValues.Add(dc.ColumnName, drStock[dc.ColumnName]);

                // Keyed by the same dl_id as the pricing dictionaries, so the export loop can join
                // the two.
                dicExtraLigneInfos.Add(billingEngine.LIGNES.Rows[nLigne]["dl_id"].ToString(), infoLigneSuppl);
            }
            billingEngine.UpdateAmounts();
            // From here on, the index 1 of ds refers to the former third table, if there was one.
            ds.Tables.RemoveAt(1);//on vide pour ne pas avoir de trucs inattendus qui si balades plus tard..

            // Only lines whose AfterInsertItem fired are exported. Each imported row then receives
            // its availability, serial flag and extra values.
            if (billingEngine.TypeVA == TypeVAEnum.V)
            {
                foreach (var kvp in addedLinesV)
                {
                    // First throws if no engine line has this dl_id.
                    dt_lignes.ImportRow(billingEngine.LIGNES.RowsEnumerable().First(l => l["dl_id"].Equals(kvp.Key)));
                    dt_lignes.Rows[dt_lignes.Rows.Count - 1]["dispo__"] = dicExtraLigneInfos[kvp.Key].Dispo;
                    dt_lignes.Rows[dt_lignes.Rows.Count - 1]["serie__"] = dicExtraLigneInfos[kvp.Key].Serie;
                    foreach (var extraColumn in dicExtraLigneInfos[kvp.Key].ReqSql2ExtraColumnsValues)
                    {
                        // Extra columns are created lazily, using the data type of the matching
                        // stock column.
                        if (!dt_lignes.Columns.Contains(extraColumn.Key)) dt_lignes.Columns.Add(extraColumn.Key, reqSql2ExtraColumns.First(dc => dc.ColumnName == extraColumn.Key).DataType);
                        dt_lignes.Rows[dt_lignes.Rows.Count - 1][extraColumn.Key] = dicExtraLigneInfos[kvp.Key].ReqSql2ExtraColumnsValues[extraColumn.Key];
                    }
                }
            }
            else
            {
                foreach (var kvp in addedLinesA)
                {
                    dt_lignes.ImportRow(billingEngine.LIGNES.RowsEnumerable().First(l => l["dl_id"].Equals(kvp.Key)));
                    dt_lignes.Rows[dt_lignes.Rows.Count - 1]["dispo__"] = dicExtraLigneInfos[kvp.Key].Dispo;
                    dt_lignes.Rows[dt_lignes.Rows.Count - 1]["serie__"] = dicExtraLigneInfos[kvp.Key].Serie;
                    foreach (var extraColumn in dicExtraLigneInfos[kvp.Key].ReqSql2ExtraColumnsValues)
                    {
                        if (!dt_lignes.Columns.Contains(extraColumn.Key)) dt_lignes.Columns.Add(extraColumn.Key, reqSql2ExtraColumns.First(dc => dc.ColumnName == extraColumn.Key).DataType);
                        dt_lignes.Rows[dt_lignes.Rows.Count - 1][extraColumn.Key] = dicExtraLigneInfos[kvp.Key].ReqSql2ExtraColumnsValues[extraColumn.Key];
                    }
                }
            }
            // Removes the temporary lines. Recomputing afterwards leaves the engine totals as they
            // were before this call.
            billingEngine.LIGNES.RejectChanges();
            billingEngine.UpdateAmounts();

            // Removal throws if a column is absent. These columns come from the LIGNES schema
            // cloned above.
            dt_lignes.Columns.Remove("id");
            dt_lignes.Columns.Remove("journal");
            dt_lignes.Columns.Remove("piece");
            dt_lignes.Columns.Remove("dl_id");
            dt_lignes.Columns.Remove("recno");
            dt_lignes.Columns.Remove("sel");

            // Unlike addExtraInfo, only extra keys that already exist as line columns are written.
            // Other keys are ignored.
            foreach (var kvp in extraInfo)
            {
                if (dt_lignes.Columns.Contains(kvp.Key))
                {
                    foreach (DataRow drLigne in dt_lignes.Rows) { drLigne[kvp.Key] = kvp.Value; }
                }
            }

            // Guarantees ID_LOT and ID_MPLACE exist, defaulting to "", even when the engine line
            // schema lacks them.
            if (!dt_lignes.Columns.Contains("ID_LOT")) dt_lignes.Columns.Add("ID_LOT", typeof(string)).DefaultValue = "";
            if (!dt_lignes.Columns.Contains("ID_MPLACE")) dt_lignes.Columns.Add("ID_MPLACE", typeof(string)).DefaultValue = "";


            ds.Tables.Add(dt_lignes);
        }
        /// <summary>
        /// Produces one row per customer of ds.Tables[0]. Each row holds the customer id plus, for
        /// each parameter key that is a footer column, the footer value the engine computed after
        /// applying that customer.
        /// </summary>
        void addBillingPiedInfo(DataSet ds, BillingEngine billingEngine, Dictionary<string, object> paramsForBillingEngine, Dictionary<string, object> extraInfo, out string error)
        {
            //pour simplifier, si pb le code ici pourrait être copié depuis : InitNew/InitExisting
            error = null;
            billingEngine.TagDateTime = DateTime.Now;

            var dt_pieds = new DataTable();
            dt_pieds.Columns.Add("id", typeof(string));
            // Columns are typed from the parameter values, with a null value giving an object
            // column.
            foreach (var kvp in paramsForBillingEngine)
                if (!dt_pieds.Columns.Contains(kvp.Key))
                    dt_pieds.Columns.Add(kvp.Key, kvp.Value==null?typeof(object):kvp.Value.GetType());

            foreach (DataRow drClient in ds.Tables[0].Rows)
            {
                // A failed customer stops the loop. Rows built so far are discarded because
                // dt_pieds is not yet added to ds.
                if (!billingEngine.ApplyCustomerSupplier(drClient["id"].ToString()))
                {
                    error = "ApplyCustomerSupplier " + "\"" + drClient["id"].ToString().TrimEnd() + "\" : " + billingEngine.LastError;
                    billingEngine.LIGNES.RejectChanges();
                    return;
                }

                var dr = dt_pieds.NewRow(); dr["id"] = drClient["id"];
                // Parameter keys that are not footer columns stay DBNull in the row.
                foreach (var kvp in paramsForBillingEngine)
                    if (billingEngine.PIEDS.Table.Columns.Contains(kvp.Key))
                        dr[kvp.Key] = billingEngine.PIEDS[kvp.Key];
                dt_pieds.Rows.Add(dr);
            };

            dt_pieds.TrimEndDataTable();
            ds.Tables.Add(dt_pieds);

            // Undoes every engine change made by applying customers, then recomputes amounts.
            billingEngine.DataSet.RejectChanges();
            billingEngine.UpdateAmounts();
        }
        public TransferInitResponseFromMarshalledMercator TransferInit(TransferInitRequestForMarshalledMercator transferInitRequest)
        {
            string xamlChanged = null;
            string hash = null; bool isReadOnly = false;
            bool lotsRequired = false; bool serialsRequired=false;

            // Stored in the class field before any check, so it is set even when the request
            // fails.
            hostName = transferInitRequest.hostName;
             
            // A non-null result is an error text and is returned as ret unchanged.
            var error = checkDeviceId(transferInitRequest.deviceId, true);
            if (error != null)
                return new TransferInitResponseFromMarshalledMercator { ret = error };

            var msgLogin = mercatorMain.LoginForMercatorPenguinServer(transferInitRequest.idUser);
            if (msgLogin != null)
                return new TransferInitResponseFromMarshalledMercator { ret = "ERROR:Login : " + msgLogin };

            // A null or empty transferId starts a new transfer. Otherwise the existing one is
            // opened with its id and piece. The using block disposes the engine on every return
            // path.
            using (var transferEngine = string.IsNullOrEmpty(transferInitRequest.transferId) ? TransferEngine.InitNew(transferInitRequest.transferType) :
                TransferEngine.InitExisting(transferInitRequest.transferType, transferInitRequest.transferId, transferInitRequest.transferPiece))
            {
                // A null DataSet signals a failed init. The engine's LastError is returned with an
                // "ERROR:Init : " prefix.
                if (transferEngine.DataSet == null)
                    return new TransferInitResponseFromMarshalledMercator { ret = "ERROR:Init : " + transferEngine.LastError };

                isReadOnly = transferEngine.ReadOnly;
                hash = transferEngine.Hash;

                // Tables are copies, so reshaping them never alters the engine's own data.
                var ds = new DataSet();
                ds.Tables.Add(transferEngine.PIEDS_D.Table.Copy());
                ds.Tables.Add(transferEngine.LIGNES_D.Copy());
                prepareDataTableLignesTransf(ds.Tables[1], transferEngine, transferInitRequest.reqSql2ExtraColumns);


                // Every line column except byte[] and ID gets a "LINE|"-prefixed footer column
                // with a typed blank in row 0. For example, a double Q yields "LINE|Q" = 0, which
                // addBillingLinesInfo reads as the line quantity. Types not listed, such as Guid,
                // stay DBNull.
                foreach (var dc in ds.Tables[1].ColumnsEnumerable(dc => dc.DataType != typeof(byte[]) && !dc.ColumnName.Equals("ID", StringComparison.InvariantCultureIgnoreCase)))
                {
                    var name = "LINE" + "|" + dc.ColumnName;
                    ds.Tables[0].Columns.Add(name, dc.DataType);
                    if (dc.DataType == typeof(string))
                        ds.Tables[0].Rows[0][name] = "";
                    else if (dc.DataType == typeof(byte) || dc.DataType == typeof(short) || dc.DataType == typeof(int) || dc.DataType == typeof(long) || dc.DataType == typeof(double) || dc.DataType == typeof(float) || dc.DataType == typeof(decimal))
                        ds.Tables[0].Rows[0][name] = 0;
                    else if (dc.DataType == typeof(bool))
                        ds.Tables[0].Rows[0][name] = false;
                    else if (dc.DataType == typeof(DateTime))
                        ds.Tables[0].Rows[0][name] = new DateTime(1900, 1, 1);
                }


                fixNullImages(ds.Tables[0]);

                addLibTargetSig(ds.Tables[0], transferInitRequest.targetSigs);

                // Only when the customizer supports context updates and the class-level xmlDoc is
                // set does the customizer rewrite xmlDoc. Its outer XML is then returned as
                // xamlChanged; otherwise xamlChanged stays null.
                if (transferEngine.Customizer is ICustomizers.IXmlDocumentUpdaterWithContextInfo && xmlDoc != null)
                {
                    ICustomizers.IXmlDocumentUpdaterWithContextInfo c = (ICustomizers.IXmlDocumentUpdaterWithContextInfo)transferEngine.Customizer;
                    c.XmlDocumentUpdateWithContextInfo(xmlDoc, new TransferDocDescriptor(transferInitRequest.transferType, transferInitRequest.transferId, transferInitRequest.transferPiece, transferInitRequest.defaultValues));
                    xamlChanged = xmlDoc.OuterXml;
                }
                // Cleared on every successful init so the next request cannot reuse this document.
                xmlDoc = null;

                lotsRequired = transferEngine.LotsRequired;
                serialsRequired = transferEngine.SerialsRequired;

                // On success ret carries the DataSet as XML, whereas the error paths put an
                // "ERROR:" text there.
                return new TransferInitResponseFromMarshalledMercator
                {
                    ret = ds.DataSetToXmlString(),
                    hash = hash,
                    isReadOnly = isReadOnly,
                    lotsRequired = lotsRequired,
                    serialsRequired = serialsRequired,
                    xamlChanged = xamlChanged,
                };
            }
        }


        void prepareDataTableLignesTransf(DataTable dt_lignes, TransferEngine transferEngine, string reqSql2ExtraColumns) // on prend dt_lignes en param pour que ça plus simple pour penguin server
        {//attention aussi a gescomPenguinServer.convertDataTableLignesTransf , exemple id_lot doit exister exactement en caractères maj miniscules tous les deux
           
            // Columns of the copied engine table may be read-only. Unlocking them lets the
            // lib_depot and other writes below succeed.
            dt_lignes.ColumnsEnumerable().ToList().ForEach(c => c.ReadOnly = false);


            dt_lignes.Constraints.Clear();//ceci est necessaire pour ne pas avoir d'erreurs lors des ajouts de colonnes
            // These removals are unconditional and throw if the column is missing. Only ID_LOT_ORI
            // and CENTRALE are checked first.
            dt_lignes.Columns.Remove("NATURE");
            dt_lignes.Columns.Remove("ID_DEPOT");
            dt_lignes.Columns.Remove("DATE");
            dt_lignes.Columns.Remove("PIECE");
            dt_lignes.Columns.Remove("ID_DOC");
            dt_lignes.Columns.Remove("SERIE");
            dt_lignes.Columns.Remove("ID_USER");
            dt_lignes.Columns.Remove("HEURE");
            if (dt_lignes.Columns.Contains("ID_LOT_ORI")) dt_lignes.Columns.Remove("ID_LOT_ORI");
            dt_lignes.Columns.Remove("Q_ORI");
            dt_lignes.Columns.Remove("RECNO");
            dt_lignes.Columns.Remove("LIGNE2");
            dt_lignes.Columns.Remove("BLOQUE_D1");
            dt_lignes.Columns.Remove("BLOQUE_D2");
            dt_lignes.Columns.Remove("ID_LIGNE1");
            if (dt_lignes.Columns.Contains("CENTRALE")) dt_lignes.Columns.Remove("CENTRALE");
            dt_lignes.Columns.Remove("SEL");

            dt_lignes.Constraints.Clear();


            // The new column is filled with "" for every row so that rows without a depot get an
            // empty name rather than DBNull. DataTable column lookup ignores case, so lib_depot1
            // reaches LIB_DEPOT1.
            if (!dt_lignes.Columns.Contains("LIB_DEPOT1")) { dt_lignes.Columns.Add("LIB_DEPOT1", typeof(string)); dt_lignes.RowsEnumerable().ToList().ForEach(dr => dr["LIB_DEPOT1"] = ""); }
            foreach (DataRow drLigne in dt_lignes.RowsEnumerable(p => !string.IsNullOrEmpty(p["id_depot1"].ToString())))//si pas de id_depot1 (ou pas set a "") on ne cherche pas a mettre le nom depot1 (le magasin :-) )
                drLigne["lib_depot1"] = xFunctions.xLookupLocalString(transferEngine.MAGASINS, string.Format("id='{0}'", drLigne["id_depot1"].ToString().UnquoteSql()), "nom");//evite un a un les select * from magasin pour chaque ligne
            if (!dt_lignes.Columns.Contains("LIB_DEPOT2")) { dt_lignes.Columns.Add("LIB_DEPOT2", typeof(string)); dt_lignes.RowsEnumerable().ToList().ForEach(dr => dr["LIB_DEPOT2"] = ""); }
            // Same lookup for the second depot: rows with a non-empty id_depot2 get the nom of the
            // matching MAGASINS row.
            foreach (DataRow drLigne in dt_lignes.RowsEnumerable(p => !string.IsNullOrEmpty(p["id_depot2"].ToString())))
                drLigne["lib_depot2"] = xFunctions.xLookupLocalString(transferEngine.MAGASINS, string.Format("id='{0}'", drLigne["id_depot2"].ToString().UnquoteSql()), "nom");

            // Lot labels are added only when the LOT option is active, matching the LIB_LOT column
            // that addBillingLinesInfo adds under the same option.
            if (Globals.MercatorOptions.Contains("LOT"))
                addLibLot(dt_lignes);

            addSavedAndReqSql2ExtraColumns(dt_lignes, reqSql2ExtraColumns, "ID_ART");
        }
    }
}
