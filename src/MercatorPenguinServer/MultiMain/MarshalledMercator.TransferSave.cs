/*
 * Saves a warehouse transfer sent by the client. The request is checked first: device, login,
 * read-only state, concurrent-change hash and validation. It is then applied to a TransferEngine
 * in a fixed order: optional change of state, header fields, deleted lines, added lines and
 * totals, followed by the save. File-view data from the request is written inside the engine's
 * save by a one-time DuringSave handler, and with the MPLACE option, location columns are cleared
 * for articles without locations. Every failure returns a ret starting with "ERROR:", and the
 * engine is disposed on every path.
 */
using MercatorApi;
using MercatorExtensions;
using MercatorUi;
using MercatorUi.Engine;
using MercatorUi.Engine.Gescom;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MercatorUi.Interfaces;
using System.Text.Json;
using MercatorUi.Engine.Gescom.Billing;
using static MercatorUi.Engine.Gescom.TransferEngine;
using MercatorPenguinServer;
using System.Text.Json.Serialization.Metadata;

namespace MercatorPenguinServer.MultiMain
{
	public partial class MarshalledMercator
    {
        #region GESCOM


        public TransferSaveResponseFromMarshalledMercator TransferSave(TransferSaveRequestForMarshalledMercator transferSaveRequest)
        {
            // File-view descriptors are read from the raw data before anything else; they are
            // written only later, within the save.
            List<MercatorPenguinServer.FileView.ItemDescriptor> fileViewItemDescriptors = editFileViewsInfoFromData(transferSaveRequest.data);

            string transferId = transferSaveRequest.transferId;
            long transferPiece = transferSaveRequest.transferPiece;
            string idUser = transferSaveRequest.idUser;
            bool saveNoClose = transferSaveRequest.saveNoClose;
            string resultXmlLinesIfNoClose = null;
            string hashForSaveOnly = null;
            // hostName is a member of this instance, so it is overwritten on each call from the
            // request.
            hostName = transferSaveRequest.hostName;

            string msgDevice = checkDeviceId(transferSaveRequest.deviceId, false);

            if (msgDevice != null)
                return new TransferSaveResponseFromMarshalledMercator { ret = msgDevice };
            string msgLogin = mercatorMain.LoginForMercatorPenguinServer(idUser);
            if (msgLogin != null)
                return new TransferSaveResponseFromMarshalledMercator { ret = "ERROR:Login : " + msgLogin };

            // An empty transferId creates a new transfer; otherwise the existing one is loaded by
            // id and piece number.
            TransferEngine transferEngine = string.IsNullOrEmpty(transferSaveRequest.transferId)
                ? TransferEngine.InitNew(transferSaveRequest.transferType)
                : TransferEngine.InitExisting(transferSaveRequest.transferType, transferSaveRequest.transferId, transferSaveRequest.transferPiece);
            try
            {
                // A null DataSet means initialisation failed, and LastError holds the reason.
                if (transferEngine.DataSet == null)
                    return new TransferSaveResponseFromMarshalledMercator { ret = "ERROR:Init : " + transferEngine.LastError };
                if (transferEngine.ReadOnly)
                    return new TransferSaveResponseFromMarshalledMercator { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Record currently unmodifiable!", "Record momenteel niet wijzigbaar!", "Enregistrement temporairement non modifiable !") };
                // The hash works as an optimistic-concurrency check. It blocks the save only when
                // both the stored hash and the client's hash are non-empty and differ, so a
                // request without a hash is never rejected here.
                if (!string.IsNullOrEmpty(transferEngine.Hash) && !string.IsNullOrEmpty(transferSaveRequest.hashFromPenguin) && transferEngine.Hash != transferSaveRequest.hashFromPenguin)
                {
                    return new TransferSaveResponseFromMarshalledMercator { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Diese Depotverlagerung wurde während Ihrer Änderungen geändert und kann daher nicht gespeichert werden!", "This transfer between warehouses was modified during your modifications and therefore cannot be saved!", "Deze transfer tussen depots wordt tijdens uw wijzigingen gewijzigd en kan daarom niet worden opgeslagen!", "Ce transfert de dépôt a été modifié pendant vos modifications et ne peut donc être sauvegardé !") };
                }

                // Binary column values in the data are converted into the header table first; any
                // parse error stops the save before the event and validation run.
                transformVarbinaryFromData(transferEngine.PIEDS_D.Table, transferSaveRequest.data, out string varbinParseError);
                if (!string.IsNullOrWhiteSpace(varbinParseError))
                    return new TransferSaveResponseFromMarshalledMercator { ret = "ERROR:" + varbinParseError };

                PenguinServerBeforeValidateDataEventArgs penguinServerBeforeValidateDataEventArgs =
                    new PenguinServerBeforeValidateDataEventArgs(
                        transferSaveRequest.transferId,
                        transferSaveRequest.transferPiece,
                        transferSaveRequest.transferType,
                        transferSaveRequest.idUser,
                        transferSaveRequest.data,
                        transferSaveRequest.deletedLines
                    );
                // Subscribers to the before-validate event can stop the save by setting
                // BlockingMessage.
                transferEngine.OnPenguinServerBeforeValidateData(penguinServerBeforeValidateDataEventArgs);
                if (!string.IsNullOrWhiteSpace(penguinServerBeforeValidateDataEventArgs.BlockingMessage))
                {
                    return new TransferSaveResponseFromMarshalledMercator { ret = "ERROR:" + penguinServerBeforeValidateDataEventArgs.BlockingMessage };
                }

                // The validation key is built from the transfer type, for example ".|TrD2" for
                // type 2.
                string ret = validateData(transferSaveRequest.data, ".|TrD" + transferSaveRequest.transferType.ToString());
                if (ret != null)
                    return new TransferSaveResponseFromMarshalledMercator { ret = "ERROR:" + ret };

                // A change of state is tried only for target types 1 to 3 that differ from the
                // current type. A lower target uses TransformUp and a higher one TransformDown, so
                // type 3 to 1 goes up. This runs before the header fields are copied, so those
                // fields land on the transformed document.
                if (new[] { 1, 2, 3 }.Contains(transferSaveRequest.targetType)
                    && transferSaveRequest.targetType != transferSaveRequest.transferType)
                {
                    if ((transferSaveRequest.targetType < transferSaveRequest.transferType && !transferEngine.TransformUp(transferSaveRequest.targetType))
                        || (transferSaveRequest.targetType > transferSaveRequest.transferType && !transferEngine.TransformDown(transferSaveRequest.targetType)))
                        return new TransferSaveResponseFromMarshalledMercator { ret = "ERROR:" + Api.Iif_langue(Globals.Langue, "Zum Status", "To state", "Naar status", "Vers statut") + " " + transferSaveRequest.targetType.ToString() + " : " + transferEngine.LastError };
                }

                foreach (KeyValuePair<string, object> kvp in transferSaveRequest.data)
                {
                    // Identity, type and depot keys, computed TOT_Q* and INVENT_ZERO* keys, and
                    // keys with no matching header column are skipped. The first value a column
                    // rejects ends the save, with that column's name in the message.
                    if (kvp.Key != "ID_DOC" && kvp.Key != "PIECE" && kvp.Key != "TYPE" && kvp.Key != "ID_DEPOT" && !kvp.Key.StartsWith("TOT_Q") && !kvp.Key.StartsWith("INVENT_ZERO") && transferEngine.PIEDS_D.Table.Columns.Contains(kvp.Key))
				{
                        try
                        {
                            transferEngine.PIEDS_D[kvp.Key] = kvp.Value;
                        }
                        catch (Exception ex)
                        {
                            return new TransferSaveResponseFromMarshalledMercator { ret = "ERROR:" + kvp.Key + " " + ex.Message };
                        }
                    }
                }

				// Deleted lines are matched on ID; IDs that are not present are ignored.
				foreach (string deletedLine in transferSaveRequest.deletedLines)
                {
                    DataRow dr = transferEngine.LIGNES_D.RowsEnumerable(dr => dr["ID"].Equals(deletedLine)).FirstOrDefault();
                    if (dr != null)
                        transferEngine.LIGNES_D.Rows.Remove(dr);
                }

                // The handlers are attached to this engine only. TransferEngine_Disposed_ifMplace
                // removes them when the finally block disposes the engine.
                if (Globals.MercatorOptions.Contains("MPLACE"))
                {
                    transferEngine.Disposed += TransferEngine_Disposed_ifMplace;
                    transferEngine.AfterInsertItem += TransferEngine_AfterInsertItem_Mplace;
                }
                // Added lines arrive as XML; XML that cannot be read or holds no table rejects the
                // whole save.
                DataSet addedLinesDataset = Api.DataSetFromXmlString(transferSaveRequest.xmlAddedLines);
                if (addedLinesDataset == null || addedLinesDataset.Tables.Count == 0)
                    return new TransferSaveResponseFromMarshalledMercator { ret = "ERROR:Invalid added lines table!" };
                foreach (DataRow dr in addedLinesDataset.Tables[0].Rows)
                {
                    // Each added line is appended and filled from the incoming row, and InsertItem
                    // is then called with the article id and the quantity from Q. A failure
                    // returns the article id with the engine's error. The two merges pass column
                    // lists that differ only in Q and ID_MPLACE.
                    int li = transferEngine.AppendLine();
                    Api.DataRowMerge(transferEngine.LIGNES_D.Rows[li], dr, true, new[] { "ID", "ID_ART", "DESIGNATIO", "DISPO", "Q" }, false, true);
                    if (!transferEngine.InsertItem(dr["ID_ART"].ToString(), transferEngine.LIGNES_D.Rows[li], Convert.ToDouble(dr["Q"]), true))
                        return new TransferSaveResponseFromMarshalledMercator { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Add Line", "Lijn Bijvoegen", "Ajouter Ligne") + " = " + dr["ID_ART"].ToString() + " : " + transferEngine.LastError };
                    Api.DataRowMerge(transferEngine.LIGNES_D.Rows[li], dr, true, new[] { "ID", "ID_ART", "DESIGNATIO", "DISPO", "ID_MPLACE" }, false, true);
                }
                // Totals are recomputed after all line changes, so the saved header matches the
                // final lines.
                transferEngine.UpdateAmounts();
                // The client's before-save answers travel with the DataSet; a null value removes
                // any earlier entry.
                transferEngine.DataSet.ExtendedProperties.AddOrUpdate("PenguinBeforeSaveAnswers", transferSaveRequest.beforeSaveAnswers);
                if (fileViewItemDescriptors?.Count > 0)
                {
					// The variable is declared first so the lambda can unsubscribe itself, which
					// makes it run at most once even if DuringSave is raised again.
					TransferEngine.DuringSaveEventHandler duringSave = null;
					duringSave = (object o, TransferEngine.DuringSaveEventArgs ev) => 
					{
						transferEngine.DuringSave -= duringSave;
						// The file-view info is written with the save's own SqlCommand. If a
						// message comes back, the save is cancelled and the message becomes
						// LastError, which the Save failure branch returns.
						string msg = saveInDbFileViewsInfo(ev.SqlCommand, fileViewItemDescriptors, true);
						if (msg != null)
						{
							ev.CancelSave = true;
							transferEngine.LastError = msg;
						}
					};
					transferEngine.DuringSave += duringSave;
                }
                if (!transferEngine.Save())
                    return new TransferSaveResponseFromMarshalledMercator { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Saving", "Opslaan", "Sauvegarde") + " : " + transferEngine.LastError };
                // Id and piece are read back after saving, so a new transfer returns the values
                // the save assigned.
                transferId = transferEngine.IdDoc;
                transferPiece = transferEngine.Piece;
                // With saveNoClose, the client receives the new hash for its next save and the
                // lines as XML. With withPied, the header table and the lines are sent together in
                // a DataSet named DsTransfer.
                if (saveNoClose)
                {
                    hashForSaveOnly = transferEngine.Hash;
                    if (!transferSaveRequest.withPied)
                    {
                        // Copies are prepared, so the extra columns added for the client do not
                        // change the engine's own tables.
                        DataTable dt = transferEngine.LIGNES_D.Copy();
                        prepareDataTableLignesTransf(dt,transferEngine, transferSaveRequest.reqSql2ExtraColumns);

                        resultXmlLinesIfNoClose = Api.DataTableToXmlString(dt);
                    }
                    else
                    {
                        DataTable dtp = transferEngine.PIEDS_D.Table.Copy();
                        DataTable dtl = transferEngine.LIGNES_D.Copy();
                        prepareDataTableLignesTransf(dtl, transferEngine, transferSaveRequest.reqSql2ExtraColumns);
                        DataSet dtset = new DataSet("DsTransfer");
                        dtset.Tables.AddRange(new[] { dtp, dtl });
                        addLineColumnsToPied(dtset);
                        resultXmlLinesIfNoClose = Api.DataSetToXmlString(dtset);
                    }
                }
                return new TransferSaveResponseFromMarshalledMercator { hashForSaveOnly = hashForSaveOnly, savedPiece = transferPiece, savedId = transferId, xmlLinesIfNoClose = resultXmlLinesIfNoClose };

            }
            finally
            {
                // Disposal runs on every return and raises Disposed, which detaches the MPLACE
                // handlers.
                if (transferEngine != null)
                    transferEngine.Dispose();
            }
        }

		private void TransferEngine_Disposed_ifMplace(object sender, EventArgs e)
		{
			TransferEngine transferEngine = (TransferEngine)sender;
			transferEngine.Disposed -= TransferEngine_Disposed_ifMplace;
			transferEngine.AfterInsertItem -= TransferEngine_AfterInsertItem_Mplace;
		}
		private void TransferEngine_AfterInsertItem_Mplace(object sender, TransferEngine.AfterInsertItemEventArgs e)
		{
            // When the stock row's s_mplace is false, both location columns of the line are set to
            // an empty string.
            if (!Convert.ToBoolean(e.DataRowStock["s_mplace"]))
            {
				e.DataRowLignes["id_mplace1"] = e.DataRowLignes["id_mplace2"] = "";
            }
		}
#endregion

        #region Descriptors


        /// <summary>
        /// Carries a lot id and label; the parameterless constructor and public setters suit JSON
        /// serialization.
        /// </summary>
        public class ArtLotDescriptor
        {
            public ArtLotDescriptor() { }
            public string id_lot { get; set; }
            public string lib_lot { get; set; }
        }
        /// <summary>
        /// Holds extra per-line values: Dispo, Serie, and additional SQL column values keyed by
        /// column name.
        /// </summary>
        internal class InfoLigneSuppl
        {
            internal double Dispo;
            internal Dictionary<string, object> ReqSql2ExtraColumnsValues = new Dictionary<string, object>();
            internal bool Serie;

            public InfoLigneSuppl() { }
        }
        #endregion

        /// <summary>
        /// JSON-friendly form of a search-key event: the key plus free-form extra information.
        /// </summary>
        public class PenguinServerDecodingSearchKeyEventArgsForJson
        {
            public PenguinServerDecodingSearchKeyEventArgsForJson() { }
            public string Key { get; set; }
            public Dictionary<string,object> ExtraInfo { get; set; }
        }
    }
    
}
