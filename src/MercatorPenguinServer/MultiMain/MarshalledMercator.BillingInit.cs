/*
 * Opens a new or existing billing document through a BillingEngine and returns its header, and
 * optionally its lines, to the client as DataSet XML, along with the hash, read-only flag, VarQ
 * and any rewritten layout XML. Before serialising, the tables are reshaped: engine columns are
 * removed, lot labels and stock columns are added, and line columns are mirrored into the header
 * as "LINE|" columns. The shared xmlDoc field may be edited by the engine's customizer and by the
 * order-picker builder, and is cleared before returning. When lines are requested, the engine is
 * tagged with the device id and its first disposal is cancelled. PlaceValuesInPied copies client
 * values into the header, skipping protected columns and collecting per-column errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using MercatorApi;
using MercatorExtensions;
using MercatorUi;
using MercatorUi.ICustomizers;
using MercatorUi.Engine.Gescom;
using MercatorUi.Engine.Gescom.Billing;
using MercatorUi.Engine.Gescom.Tools;
using MercatorPenguinServer.MultiMain;

namespace MercatorPenguinServer.MultiMain;

public partial class MarshalledMercator : IDisposable
{
	/// <summary>
	/// Steps run in this order: device check (only with lines), login, engine init, closing the
	/// device's other engines, then the locked work. Each failure returns early with only ret set
	/// to an error string.
	/// </summary>
	public BillingInitResponseFromMarshalledMercator BillingInit(BillingInitRequestForMarshalledMercator billingInitRequest)
	{
		string xamlChanged = null;
		string uniqueIdForExtApp = null;
		string hash = null;
		bool isReadOnly = false;
		// Default used only until the engine's VarQ is read inside the lock.
		string varQ = "Q";
		this.hostName = billingInitRequest.hostName;
		if (billingInitRequest.withLines)
		{
			string deviceError = this.checkDeviceId(billingInitRequest.deviceId, true);
			if (deviceError != null)
			{
				return new BillingInitResponseFromMarshalledMercator
				{
					ret = deviceError
				};
			}
		}
		string errorLogin = this.mercatorMain.LoginForMercatorPenguinServer(billingInitRequest.idUser);
		if (errorLogin != null)
		{
			return new BillingInitResponseFromMarshalledMercator
			{
				ret = "ERROR:Login : " + errorLogin
			};
		}
		// Enum.Parse throws on an unknown billingTypeVA string; that exception is not turned into
		// an error response.
		TypeVAEnum typeVA = (TypeVAEnum)Enum.Parse(typeof(TypeVAEnum), billingInitRequest.billingTypeVA);
		using BillingEngine billingEngine = string.IsNullOrEmpty(billingInitRequest.billingId) ? BillingEngine.InitNew(typeVA, billingInitRequest.billingType, billingInitRequest.billingJournal) : BillingEngine.InitExisting(typeVA, billingInitRequest.billingType, billingInitRequest.billingId, billingInitRequest.billingJournal, billingInitRequest.billingPiece);
		if (billingInitRequest.withLines)
		{
			this.BillingCloseAllEnginesOpenOnThisDevice(billingInitRequest.deviceId, billingEngine);
		}
		lock (billingEngine)
		{
			// A null DataSet is how the engine reports a failed init; LastError carries the
			// reason.
			if (billingEngine.DataSet == null)
			{
				return new BillingInitResponseFromMarshalledMercator
				{
					ret = "ERROR:Init : " + billingEngine.LastError
				};
			}
			isReadOnly = billingEngine.ReadOnly;
			if (!string.IsNullOrEmpty(billingInitRequest.billingTargetSequence))
			{
				// Transform returns an empty or null string on success and error text otherwise.
				string errorTargetSequence = billingEngine.Transform(billingInitRequest.billingTargetSequence);
				if (!string.IsNullOrEmpty(errorTargetSequence))
				{
					this.log("BillingInit :" + errorTargetSequence);
					return new BillingInitResponseFromMarshalledMercator
					{
						ret = errorTargetSequence
					};
				}
			}
			DataSet dataSet = new DataSet();
			// Copies are serialised so that the reshaping below never touches the engine's own
			// tables.
			dataSet.Tables.Add(billingEngine.PIEDS.Table.Copy());
			hash = billingEngine.Hash;
			varQ = billingEngine.VarQ;
			if (billingInitRequest.withLines)
			{
				dataSet.Tables.Add(billingEngine.LIGNES.Copy());
				// The first line is dropped only when a transform ran, PIEDS2 exists and the
				// source type is listed in the REF_TRAN_ parameter for this side, e.g. key
				// "REF_TRAN_V" for sales.
				this.prepareDataTableLignesBilling(dataSet.Tables[1], billingInitRequest.reqSql2ExtraColumns, !string.IsNullOrEmpty(billingInitRequest.billingTargetSequence) && billingEngine.PIEDS2 != null && Globals.Params["REF_TRAN_" + billingEngine.TypeVA.ToString()].Contains(billingEngine.PIEDS2[0]["type"].ToString()));
				// Runs after prepareDataTableLignesBilling so the LINE| columns mirror the
				// reshaped line columns, including LIB_LOT and SAVED__.
				this.addLineColumnsToPied(dataSet);
			}
			this.fixNullImages(dataSet.Tables[0]);
			this.addLibTargetSig(dataSet.Tables[0], billingInitRequest.targetSigs);
			if (billingEngine.Customizer is IXmlDocumentUpdaterWithContextInfo && xmlDoc != null)
			{
				((IXmlDocumentUpdaterWithContextInfo)billingEngine.Customizer).XmlDocumentUpdateWithContextInfo(xmlDoc, new BillingDocDescriptor(typeVA, billingInitRequest.billingType, billingInitRequest.billingId, billingInitRequest.billingJournal, billingInitRequest.billingPiece, billingInitRequest.defaultValues));
				xamlChanged = xmlDoc.OuterXml;
			}
			// The order picker is built only for sales documents of type 5 whose header has both
			// recu_dv and recu_fb columns.
			if (xmlDoc != null && billingEngine.TypeVA == TypeVAEnum.V && billingEngine.Type == 5 && billingEngine.PIEDS.Table.Columns.Contains("recu_dv") && billingEngine.PIEDS.Table.Columns.Contains("recu_fb") && this.placePickerPieceLiee(billingEngine))
			{
				xamlChanged = xmlDoc.OuterXml;
			}
			// Cleared so a later call cannot reuse this layout.
			xmlDoc = null;
			if (billingInitRequest.withLines)
			{
				billingEngine.TagString = "BillingEngineWithLines_" + billingInitRequest.deviceId;
				billingEngine.TagDateTime = DateTime.Now;
				billingEngine.BeforeDisposing += BillingEngine_BeforeDisposing_if_withLines;
				uniqueIdForExtApp = billingEngine.UniqueIdForExtApp;
				if (billingEngine.Tag == null)
				{
					// An EngineCloser is attached only once; an engine that already carries a Tag
					// keeps it.
					billingEngine.Tag = new EngineCloser(billingEngine, billingInitRequest.autoCloseBillingEngine, log);
				}
			}
			return new BillingInitResponseFromMarshalledMercator
			{
				ret = Api.DataSetToXmlString(dataSet),
				hash = hash,
				isReadOnly = isReadOnly,
				uniqueIdForExtApp = uniqueIdForExtApp,
				varQ = varQ,
				xamlChanged = xamlChanged
			};
		}
	}

	/// <summary>
	/// Cancels the disposal and unsubscribes in the same call, so only the first disposal (the one
	/// triggered by BillingInit's using block) is cancelled and a later one goes ahead.
	/// </summary>
	private void BillingEngine_BeforeDisposing_if_withLines(object sender, System.ComponentModel.CancelEventArgs e)
	{
		BillingEngine billingEngine = (BillingEngine)sender;
		e.Cancel = true;
		billingEngine.BeforeDisposing -= BillingEngine_BeforeDisposing_if_withLines;
	}

	private void prepareDataTableLignesBilling(DataTable dt_lignes, string reqSql2ExtraColumns, bool removeFirstLine = false)
	{
		// The first row is removed only when its ID_ARTICLE is blank.
		if (removeFirstLine && string.IsNullOrWhiteSpace(dt_lignes.Rows[0].Value<string>("ID_ARTICLE")))
		{
			dt_lignes.Rows.RemoveAt(0);
		}
		// Columns are made writable and constraints cleared so the removals and added columns
		// below don't fail.
		dt_lignes.ColumnsEnumerable().ToList().ForEach(delegate(DataColumn c)
		{
			c.ReadOnly = false;
		});
		dt_lignes.Constraints.Clear();
		// Columns.Remove throws on a missing column, so ID, JOURNAL, PIECE, SERIE, RECNO and SEL
		// must exist; ID_DEPOT and LIAISON are checked first.
		dt_lignes.Columns.Remove("ID");
		dt_lignes.Columns.Remove("JOURNAL");
		dt_lignes.Columns.Remove("PIECE");
		if (dt_lignes.Columns.Contains("ID_DEPOT"))
		{
			dt_lignes.Columns.Remove("ID_DEPOT");
		}
		dt_lignes.Columns.Remove("SERIE");
		dt_lignes.Columns.Remove("RECNO");
		dt_lignes.Columns.Remove("SEL");
		if (dt_lignes.Columns.Contains("LIAISON"))
		{
			dt_lignes.Columns.Remove("LIAISON");
		}
		if (Globals.MercatorOptions.Contains("LOT"))
		{
			addLibLot(dt_lignes);
		}
		addSavedAndReqSql2ExtraColumns(dt_lignes, reqSql2ExtraColumns, "ID_ARTICLE");
	}

	private void addLibLot(DataTable dt_lignes)
	{
		// Every row starts with an empty label, so lines without a lot, or with no lot found,
		// serialise as "" and not null.
		dt_lignes.Columns.Add("LIB_LOT", typeof(string));
		dt_lignes.RowsEnumerable().ToList().ForEach(delegate(DataRow dr)
		{
			dr["lib_lot"] = "";
		});
		if (!dt_lignes.RowsEnumerable(dr => !string.IsNullOrEmpty(dr["id_lot"].ToString())).Any())
		{
			return;
		}
		// One equality per line, e.g. lots A and B give "id_lot='A' or id_lot='B'"; a lot shared
		// by several lines is repeated.
		string sql = string.Join(" or ", dt_lignes.RowsEnumerable(dr => !string.IsNullOrEmpty(dr["id_lot"].ToString())).Select(dr => "id_lot='" + Api.UnquoteSql(dr["id_lot"].ToString()) + "'"));
		List<ArtLotDescriptor> artLots = Api.Zselect<ArtLotDescriptor>(Globals.RepData, "select id_lot,dbo.LIBARTLOT(id_lot) as lib_lot from ARTLOT (NOLOCK) where " + sql);
		// A failed query leaves all labels empty.
		if (artLots == null)
		{
			return;
		}
		foreach (DataRow dr_ligne in dt_lignes.RowsEnumerable(dr => !string.IsNullOrEmpty(dr["id_lot"].ToString())))
		{
			ArtLotDescriptor artLotDescriptor = artLots.FirstOrDefault(p => p.id_lot.Equals(dr_ligne["id_lot"]));
			if (artLotDescriptor != null)
			{
				dr_ligne["lib_lot"] = artLotDescriptor.lib_lot;
			}
		}
	}

	private void addSavedAndReqSql2ExtraColumns(DataTable dt_lignes, string reqSql2ExtraColumns, string id_art_col)
	{
		// SAVED__ is false on every line, whether or not extra columns are requested.
		dt_lignes.Columns.Add("SAVED__", typeof(bool));
		dt_lignes.RowsEnumerable().ToList().ForEach(delegate(DataRow dr)
		{
			dr["SAVED__"] = false;
		});
		if (string.IsNullOrEmpty(reqSql2ExtraColumns))
		{
			return;
		}
		// Distinct s_id values of lines whose article is not the language-specific future-stock
		// label.
		string[] stockIds = (from dr in dt_lignes.RowsEnumerable(dr => !string.IsNullOrEmpty(dr["s_id"].ToString()) && !dr[id_art_col].ToString().Equals(Api.Iif_langue(Globals.Langue, "MATIERE PREMIERE", "FUTURE STOCK", "TOEKOMSTIG STOCK", " STOCK FUTUR")))
																group dr by dr["s_id"].ToString() into grp
																select grp.Key).ToArray();
		// Each requested column is trimmed, split on dots and each part bracketed with "]"
		// doubled, e.g. "a.b" becomes "[a].[b]". With no stock ids, "1=0" returns the schema with
		// no rows.
		string sql = "select s_id," + string.Join(",", reqSql2ExtraColumns.Split(',').Select((string c) => string.Join(".", c.Trim().Split('.').Select((string p) => "[" + p.Replace("]", "]]") + "]")))) + " from STOCK (NOLOCK) where " + ((stockIds.Length != 0) ? string.Join(" or ", stockIds.Select((string s) => "s_id='" + Api.UnquoteSql(s) + "'")) : "1=0");
		DataSet dataSet = Api.Zselect(Globals.RepData, sql);
		if (dataSet == null)
		{
			log("addSavedAndReqSql2ExtraColumns : " + Api.LastError);
			return;
		}
		// Extra columns already present on the lines are dropped from the stock result so the
		// merge can't overwrite them; the rest are added to the lines.
		DataColumn[] extraColumns = dataSet.Tables[0].ColumnsEnumerable(dc => !dc.ColumnName.Equals("s_id", StringComparison.InvariantCultureIgnoreCase)).ToArray();
		foreach (DataColumn dataColumn in extraColumns)
		{
			if (dt_lignes.Columns.Contains(dataColumn.ColumnName))
			{
				dataSet.Tables[0].Columns.Remove(dataColumn);
			}
			else
			{
				dt_lignes.Columns.Add(dataColumn.ColumnName, dataColumn.DataType);
			}
		}
		// Only s_id remains, so there is nothing to merge.
		if (dataSet.Tables[0].Columns.Count <= 1)
		{
			return;
		}
		Api.TrimEndDataTable(dataSet.Tables[0]);
		foreach (DataRow dr_ligne in dt_lignes.RowsEnumerable(dr => !string.IsNullOrEmpty(dr["s_id"].ToString()) && !dr[id_art_col].ToString().Equals(Api.Iif_langue(Globals.Langue, "MATIERE PREMIERE", "FUTURE STOCK", "TOEKOMSTIG STOCK", " STOCK FUTUR"))))
		{
			// Each eligible line takes the values of the stock row with the same s_id; s_id itself
			// is excluded from the merge.
			DataRow dr_stock = dataSet.Tables[0].RowsEnumerable().FirstOrDefault((DataRow dr) => dr["s_id"].Equals(dr_ligne["s_id"]));
			if (dr_stock != null)
			{
				Api.DataRowMerge(dr_ligne, dr_stock, mergeSchema: true, "s_id");
			}
		}
	}

	private bool placePickerPieceLiee(BillingEngine billingEngine)
	{
		// With no picker element, false is returned and xamlChanged is left as it was.
		IEnumerable<XmlNode> pickerNodes = xmlDoc.FindNodesRecursive((XmlNode n) => n.Name == "m:EditLinkToOrderPicker");
		if (!pickerNodes.Any())
		{
			return false;
		}
		DataTable dt_source_picker = null;
		// Up to 25 type-3 documents of the same client with niveau_bo=0, narrowed to the user's
		// depots when the user has any, plus the FILTR_SEQA parameter appended as raw SQL.
		string sql = "select top 25 pieds_v.id,pieds_v.journal,piece,pieds_v.type,pieds_v.date,pieds_v.reference from pieds_v (NOLOCK) inner join devises (NOLOCK) on (pieds_v.id_dev=devises.id) inner join sequenc (NOLOCK) on (pieds_v.journal=sequenc.journal) where (pieds_v.type=3) and (id_cli=@id_cli) and (niveau_bo=0)" + ((Globals.CurrentUser["id_depots"].ToString() != "") ? " and (charindex(pieds_v.id_depot,@id_depots)>0)" : "") + ((Globals.Params["FILTR_SEQA"] != "") ? (" and (" + Globals.Params["FILTR_SEQA"] + ")") : "");
		if (billingEngine.AutoInstallmentAvaible)
		{
			sql += " and (((case when sequenc.jou_fac_ac<>'' then 1 else 0 end)=pieds_v.ac_fact) or (round(pieds_v.net_dv,5)=0))";
		}
		sql += " order by sequenc.journal,pieds_v.piece";
		DataSet dataSet = Api.Zselect(Globals.RepData, sql, new MercatorSqlParam("@id_cli", billingEngine.PIEDS["id_cli"].ToString(), SqlDbType.Char), new MercatorSqlParam("@id_depots", Globals.CurrentUser["id_depots"].ToString(), SqlDbType.VarChar));
		if (dataSet == null)
		{
			log("SQL error in PlacePickerPieceLiee : " + Api.LastError);
		}
		else
		{
			if (!billingEngine.IsNew)
			{
				string pieceLiee = billingEngine.PIEDS["piece_liee"].ToString();
				// piece_liee is read as 1 character of type, 5 of journal and 10 of piece, the
				// same layout as the item Id built below, e.g. type + journal + padded piece + "/"
				// is 17 characters.
				if (pieceLiee.Length >= 16)
				{
					string typeLink = pieceLiee.Substring(0, 1);
					string journalLink = pieceLiee.Substring(1, 5);
					string pieceLink = pieceLiee.Substring(6, 10);
					// When the linked order is not among the query results, the picker shows just
					// that order, with an empty-string id so it is labelled as not updatable.
					DataRow[] linkedRows = dataSet.Tables[0].Select($"(type={typeLink}) and (journal='{Api.UnquoteSql(journalLink)}') and (piece={pieceLink})");
					if (linkedRows.Length == 0)
					{
						dt_source_picker = dataSet.Tables[0].Clone();
						dt_source_picker.Rows.Add("", journalLink, pieceLink, typeLink, DateTime.MinValue, "");
					}
				}
			}
			// Otherwise the query result is used with a blank row (id DBNull) placed first,
			// standing for "no link".
			if (dt_source_picker == null)
			{
				dt_source_picker = dataSet.Tables[0];
				DataRow emptyRow = dt_source_picker.NewRow();
				if (dt_source_picker.Rows.Count == 0)
				{
					dt_source_picker.Rows.Add(emptyRow);
				}
				else
				{
					dt_source_picker.Rows.InsertAt(emptyRow, 0);
				}
			}
		}
		// Reached only when the query failed.
		if (dt_source_picker == null)
		{
			log("PlacePickerPieceLiee : dt_source_picker is null !");
			return false;
		}
		string currentPieceLiee = billingEngine.PIEDS["piece_liee"].ToString();
		foreach (XmlNode pickerNode in pickerNodes)
		{
			XmlNode itemsSourceNode = xmlDoc.CreateNode(XmlNodeType.Element, "Picker.ItemsSource", null);
			pickerNode.AppendChild(itemsSourceNode);
			XmlNode arrayNode = xmlDoc.CreateNode(XmlNodeType.Element, "x", "Array", "http://schemas.microsoft.com/winfx/2009/xaml");
			XmlAttribute typeAttribute = xmlDoc.CreateAttribute("Type");
			typeAttribute.Value = "{x:Type m:ItemString}";
			arrayNode.Attributes.SetNamedItem(typeAttribute);
			itemsSourceNode.AppendChild(arrayNode);
			int selectedIndex = 0;
			int rowIndex = 0;
			// Labels: the blank row alone gives "receipt not saved" for a new document or "no
			// order to link" for an existing one. The blank row among others gives the "Link to
			// order" prompt. An empty-string id gives "not updatable". Otherwise the label is
			// journal, piece, date and reference.
			foreach (DataRow row in dt_source_picker.Rows)
			{
				string lib;
				if (row["id"] == DBNull.Value && dt_source_picker.Rows.Count == 1 && billingEngine.IsNew)
				{
					lib = Api.Iif_langue(Globals.Langue, "Link zum Bestellen: Quittung nicht gespeichert", "Link to order: receipt not saved", "Verbinding bestelling: ontvangst niet bewaard", "Liaison commande : reçu non sauvegardé");
				}
				else if (row["id"] == DBNull.Value && dt_source_picker.Rows.Count == 1 && !billingEngine.IsNew)
				{
					lib = Api.Iif_langue(Globals.Langue, "Keine Bestellung zu binden", "No order to link", "Geen bestelling te verbinden", "Aucune commande à lier");
				}
				else if (row["id"] == DBNull.Value && dt_source_picker.Rows.Count > 1)
				{
					lib = Api.Iif_langue(Globals.Langue, "Link zur Bestellung", "Link to order", "Bestelling verbinden", "Lier commande");
				}
				else if (row["id"].ToString() == "")
				{
					lib = row["journal"].ToString().TrimEnd() + " " + row["piece"].ToString() + " : " + Api.Iif_langue(Globals.Langue, "nicht aktualisierbar", "not updatable", "niet wijzigbaar", "non modifiable");
				}
				else
				{
					lib = row["journal"].ToString().TrimEnd() + " " + row["piece"].ToString() + " " + Convert.ToDateTime(row["date"]).ToShortDateString() + " " + row["reference"].ToString().TrimEnd();
				}
				XmlNode itemNode = xmlDoc.CreateNode(XmlNodeType.Element, "m", "ItemString", "clr-namespace:MercatorPenguin.Controls.Edit;assembly=MercatorPenguin.dll");
				XmlAttribute idAttribute = xmlDoc.CreateAttribute("Id");
				// Id is type + journal + piece left-padded to 10 + "/", or "" for the blank row.
				// The same string is compared with piece_liee to choose the selected index, which
				// defaults to 0.
				idAttribute.Value = ((row["id"] == DBNull.Value) ? "" : row["type"].ToString() + row["journal"].ToString() + row["piece"].ToString().PadLeft(10) + "/");
				itemNode.Attributes.SetNamedItem(idAttribute);
				XmlAttribute libAttribute = xmlDoc.CreateAttribute("Lib");
				libAttribute.Value = lib;
				itemNode.Attributes.SetNamedItem(libAttribute);
				arrayNode.AppendChild(itemNode);
				if (row["id"] != DBNull.Value && currentPieceLiee == row["type"].ToString() + row["journal"].ToString() + row["piece"].ToString().PadLeft(10) + "/")
				{
					selectedIndex = rowIndex;
				}
				rowIndex++;
			}
			XmlAttribute selectedIndexAttribute = xmlDoc.CreateAttribute("DesiredSelectedIndex");
			selectedIndexAttribute.Value = selectedIndex.ToString();
			pickerNode.Attributes.SetNamedItem(selectedIndexAttribute);
		}
		return true;
	}

	private void addLineColumnsToPied(DataSet ds)
	{
		// Every line column except byte[] columns and DL_ID is added to the header as "LINE|name"
		// and given a default on header row 0; types not listed below stay null.
		foreach (DataColumn lineColumn in ds.Tables[1].ColumnsEnumerable(dc => dc.DataType != typeof(byte[]) && !dc.ColumnName.Equals("DL_ID", StringComparison.InvariantCultureIgnoreCase)))
		{
			string piedColumnName = "LINE|" + lineColumn.ColumnName;
			ds.Tables[0].Columns.Add(piedColumnName, lineColumn.DataType);
			if (lineColumn.DataType == typeof(string))
			{
				ds.Tables[0].Rows[0][piedColumnName] = "";
			}
			else if (lineColumn.DataType == typeof(byte) || lineColumn.DataType == typeof(short) || lineColumn.DataType == typeof(int) || lineColumn.DataType == typeof(long) || lineColumn.DataType == typeof(double) || lineColumn.DataType == typeof(float) || lineColumn.DataType == typeof(decimal))
			{
				ds.Tables[0].Rows[0][piedColumnName] = 0;
			}
			else if (lineColumn.DataType == typeof(bool))
			{
				ds.Tables[0].Rows[0][piedColumnName] = false;
			}
			else if (lineColumn.DataType == typeof(DateTime))
			{
				ds.Tables[0].Rows[0][piedColumnName] = new DateTime(1900, 1, 1);
			}
		}
	}

	public string PlaceValuesInPied(BillingEngine billingEngine, Dictionary<string, object> data, bool withLines = false)
	{
		// Identity, link, total and computed columns are never written from client data.
		List<string> skippedColumns = new List<string>
		{
			"ID_TIERS", "ID_MPLACE", "ID", "JOURNAL", "PIECE", "TYPE", "ID_CLI", "ID_FOU", "ID_DEV", "TOT_BAS_FB",
			"TOT_TVA_FB", "TOT_TTC_FB", "TOT_BAS_DV", "TOT_TVA_DV", "TOT_TTC_DV", "MAESTRIA", "CENTRALISE", "PIECE_LIEE", "PIECE_LIE2", "DOC_LIES",
			"N_LIEES", "TOT_Q", "IMPRIME", "RED_GEN_FB", "RED_GEN_DV", "ESCPTE_FB", "ESCPTE_DV", "CONVERSION", "NET_FB", "NET_DV",
			"ACOMPTE_FB", "ACOMPTE_DV", "N_DEC", "N_DEC_PU", "NIVEAU_BO", "TOT_TAX_FB", "TOT_TAX_DV", "RECU_FB", "RECU_DV"
		};
		StringBuilder errors = new StringBuilder();
		// ID_DEPOT, TARIF and REGIME are writable only when lines were requested and no line has
		// an article yet.
		if (!withLines || billingEngine.LIGNES.Select("id_article <> ''").Length != 0)
		{
			skippedColumns.Add("ID_DEPOT");
			skippedColumns.Add("TARIF");
			skippedColumns.Add("REGIME");
		}
		foreach (KeyValuePair<string, object> datum in data)
		{
			// Keys with the listed prefixes, skipped keys and keys that aren't header columns are
			// ignored silently.
			if (!datum.Key.StartsWith("LINE|") && !datum.Key.StartsWith("TAUX_TVA") && !datum.Key.StartsWith("BASE_TVA") && !datum.Key.StartsWith("TOT_TVA") && !datum.Key.StartsWith("TOT_EUR") && !datum.Key.StartsWith("DEV_PAIEM") && !datum.Key.StartsWith("CRS_PAIEM") && !skippedColumns.Contains(datum.Key) && billingEngine.PIEDS.Table.Columns.Contains(datum.Key))
			{
				try
				{
					billingEngine.PIEDS[datum.Key] = datum.Value;
				}
				catch (Exception ex)
				{
					// A failed assignment is recorded and the remaining keys are still processed.
					errors.AppendLine(datum.Key + " " + ex.Message);
				}
			}
		}
		// Returns null on full success; otherwise "ERROR:" followed by one "key message" line per
		// failure.
		if (errors.Length <= 0)
		{
			return null;
		}
		return "ERROR:" + errors.ToString();
	}
}
