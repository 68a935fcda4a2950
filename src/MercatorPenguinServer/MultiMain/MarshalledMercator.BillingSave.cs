/*
 * Saves a billing document (header and, optionally, lines) that a Penguin client sends, and
 * returns the saved id and piece or an "ERROR:" string. BillingSave logs in, then either reuses an
 * engine kept open by an earlier save-without-close or opens a new or existing document. It
 * applies the client's header values, deleted lines and added lines to that engine's tables, and
 * checks dormant and out-of-stock items through a question/answer round trip. It then saves,
 * either in an explicit transaction or through the engine's own Save, and may archive a PDF copy
 * into the FILES table. The two private handlers are attached to the engine during the line work
 * and clear id_mplace on inserted lines when the MPLACE option is active.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MercatorApi;
using MercatorPenguin;
using MercatorExtensions;
using MercatorPenguinServer.FileView;
using MercatorUi.Engine.Gescom;
using Billing = MercatorUi.Engine.Gescom.Billing;
using Microsoft.Data.SqlClient;
using System.Text;
using static MercatorUi.Reporting.ReportingStatic;
using System.Globalization;

namespace MercatorPenguinServer.MultiMain
{
    public partial class MarshalledMercator
    {
        /// <summary>
        /// Every failure returns a response whose ret holds the message; most carry an "ERROR:"
        /// prefix, but errors from Transform and PlaceValuesInPied are passed on as they are. On
        /// success, savedId and savedPiece come from the engine after the save. With withLines and
        /// saveNoClose, the response also carries the engine key, a dataset XML and the new hash
        /// for the next call.
        /// </summary>
        public BillingSaveResponseFromMarshalledMercator BillingSave(BillingSaveRequestForMarshalledMercator billingSaveRequest)
        {
            string retour = null;
            string idCli = null;
            string idFou = null;
            // File-view descriptors are extracted from the data once, up front, and are only
            // written to the database later by the DuringSave handler, inside the engine's save.
            var fileViewItemDescriptors = editFileViewsInfoFromData(billingSaveRequest.data);
            var id = billingSaveRequest.billingId;
            var piece = billingSaveRequest.billingPiece;
            string xmlIfNoClose = null;
            string uniqueIdForExtApp = null;
            string hashForSaveOnly = null;
            // hostName is stored on this instance, so it is shared state that other members of the
            // class can read during this call.
            this.hostName = billingSaveRequest.hostName;
            if (billingSaveRequest.withLines)
            {
                // The device check only applies to requests that carry lines; header-only saves
                // skip it.
                string value = checkDeviceId(billingSaveRequest.deviceId, false);
                if (value != null)
                    return new BillingSaveResponseFromMarshalledMercator() { ret = value };
            }
            string errorLogin = this.mercatorMain.LoginForMercatorPenguinServer(billingSaveRequest.idUser);
            if (errorLogin != null)
                return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:Login : " + errorLogin };
            // Enum.Parse throws if billingTypeVA is not the name of a TypeVAEnum member, so an
            // unknown value raises an exception rather than producing an error response.
            var typeVA = (Billing.TypeVAEnum)Enum.Parse(typeof(Billing.TypeVAEnum), billingSaveRequest.billingTypeVA);
            BillingEngine beForExtApp = null;
            // A caller that saved earlier with saveNoClose passes back the uniqueIdForExtApp it
            // received. The engine registered under that key in EnginesUsedByExtApp is then reused
            // instead of being reloaded from the database.
            if (billingSaveRequest.uniqueIdForExtAppIn != null && MercatorUi.Globals.EnginesUsedByExtApp.TryGetValue(billingSaveRequest.uniqueIdForExtAppIn, out var engineForExtApp))
                beForExtApp = (BillingEngine)engineForExtApp;
            // Without a reused engine, an empty billingId opens a new document and any other value
            // loads the existing one. The using statement calls Dispose on whichever engine was
            // chosen, including a reused one, on every return path below.
            using (var billingEngine = beForExtApp ?? (string.IsNullOrEmpty(billingSaveRequest.billingId) ? BillingEngine.InitNew(typeVA, billingSaveRequest.billingType, billingSaveRequest.billingJournal) : BillingEngine.InitExisting(typeVA, billingSaveRequest.billingType, billingSaveRequest.billingId, billingSaveRequest.billingJournal, billingSaveRequest.billingPiece)))
            {
                // The lock serialises concurrent requests that reach the same engine instance,
                // which can happen when an engine is shared through EnginesUsedByExtApp.
                lock (billingEngine)
                {
                    // A null DataSet means the engine could not be initialised; LastError holds
                    // the reason.
                    if (billingEngine.DataSet == null)
                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:Init : " + billingEngine.LastError };
                    if (billingEngine.ReadOnly)
                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Record currently unmodifiable!", "Record momenteel niet wijzigbaar!", "Enregistrement temporairement non modifiable !") };
                    // Optimistic concurrency check, run only when both hashes are non-empty. For
                    // example, engine hash "A" and client hash "B" refuse the save, while an empty
                    // client hash skips the check.
                    if (!string.IsNullOrEmpty(billingEngine.Hash) && !string.IsNullOrEmpty(billingSaveRequest.hashFromPenguin) && billingEngine.Hash != billingSaveRequest.hashFromPenguin)
                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Dieses Dokument wurde während Ihrer Änderungen geändert und kann daher nicht gespeichert werden!", "This document was modified during your modifications and therefore cannot be saved!", "Dit document wordt tijdens uw wijzigingen gewijzigd en kan daarom niet worden opgeslagen!", "Ce document a été modifié pendant vos modifications et ne peut donc être sauvegardé !") };
                    //
                    if (!string.IsNullOrEmpty(billingSaveRequest.targetSequence))
                    {
                        // Transform converts the document to the requested target sequence; a
                        // non-empty return is an error message and is sent back as it is.
                        var errorTargetSequence = billingEngine.Transform(billingSaveRequest.targetSequence);
                        if (!string.IsNullOrEmpty(errorTargetSequence))
                        {
                            log("BillingSave :" + errorTargetSequence);
                            return new BillingSaveResponseFromMarshalledMercator() { ret = errorTargetSequence };
                        }
                    }
                    // When transformInInit is set and the engine reports no modification,
                    // REFERENCE is written back with its own value. The data does not change; only
                    // the write to the header matters here.
                    if (billingSaveRequest.transformInInit && !billingEngine.IsModified)
                        billingEngine.PIEDS["REFERENCE"] = billingEngine.PIEDS["REFERENCE"];
                    // This sets up the engine to stay alive after the save. Its UniqueIdForExtApp
                    // is returned to the client, TagDateTime records the time of last use, and an
                    // EngineCloser is attached as Tag only when none is present, so a reused
                    // engine keeps its existing one.
                    if (billingSaveRequest.withLines && billingSaveRequest.saveNoClose)
                    {
                        uniqueIdForExtApp = billingEngine.UniqueIdForExtApp;
                        billingEngine.TagDateTime = DateTime.Now;
                        billingEngine.BeforeDisposing += BillingEngine_BeforeDisposing_if_withLines;
                        if (billingEngine.Tag == null)
                            billingEngine.Tag = new EngineCloser(billingEngine, billingSaveRequest.autoCloseBillingEngine, (n) => log(n));
                    }
                    // Binary header columns are converted from the client data. Every error path
                    // from here on calls RejectChanges to undo pending edits on the engine's
                    // DataSet before returning.
                    transformVarbinaryFromData(billingEngine.PIEDS.Table, billingSaveRequest.data, out var error);
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        billingEngine.DataSet.RejectChanges();
                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + error };
                    }
                    //
                    var beforeValidateDataEventArgs = new BillingEngine.PenguinServerBeforeValidateDataEventArgs(billingEngine.TypeVA, 
                        billingEngine.Id, billingEngine.Journal, billingEngine.Piece, 
                        billingSaveRequest.idUser, billingSaveRequest.data, billingSaveRequest.deletedLines);
                    billingEngine.OnPenguinServerBeforeValidateData(beforeValidateDataEventArgs);
                    if (!string.IsNullOrWhiteSpace(beforeValidateDataEventArgs.BlockingMessage))
                    {
                        billingEngine.DataSet.RejectChanges();
                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + beforeValidateDataEventArgs.BlockingMessage };
                    }
                    // The second argument is a suffix built from the type and journal: a sale (V)
                    // in journal "FAC" gives ".VFAC".
                    retour = validateData(billingSaveRequest.data, "." + billingEngine.TypeVA.ToString() + billingEngine.Journal);
                    if (retour != null)
                    {
                        billingEngine.DataSet.RejectChanges();
                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + retour };
                    }
                    // Suivant le type de bille, il peut être nécessaire de modifier le tier, le mode de règlement ou autre chose lorsqu'on modifie le tier du pied.
                    // Le pied existant est donc éventuellement modifié et le check doit être fait après seulement.
                    if ((billingEngine.Type == 5 || billingSaveRequest.withLines) && billingEngine.TypeVA == Billing.TypeVAEnum.V && billingSaveRequest.data.ContainsKey("ID_CLI") && (idCli = billingSaveRequest.data["ID_CLI"] as string) != null && billingEngine.PIEDS["ID_CLI"].ToString() != idCli)
                    {
                        if (string.IsNullOrWhiteSpace(idCli))
                        {
                            billingEngine.DataSet.RejectChanges();
                            return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Customer is empty !", "Klant is leeg !", "Client non spécifié !") };
                        }
                        // ApplyCustomerAndCliLiv may change other header fields, such as the
                        // delivery customer; its LastError, when set, is appended on a new line.
                        if (!billingEngine.ApplyCustomerAndCliLiv(idCli))
                        {
                            billingEngine.DataSet.RejectChanges();
                            return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Fehler bei der Kundenauswahl!", "Customer selection error!", "Fout in klantkeuze!", "Erreur sélection client !") + (string.IsNullOrEmpty(billingEngine.LastError) ? "" : "\r\n" + billingEngine.LastError) };
                        }
                    }
                    else if (billingSaveRequest.withLines && billingEngine.TypeVA == Billing.TypeVAEnum.A && billingSaveRequest.data.ContainsKey("ID_FOU") && (idFou = billingSaveRequest.data["ID_FOU"] as string) != null && billingEngine.PIEDS["ID_FOU"].ToString() != idFou)
                    {
                        if (string.IsNullOrWhiteSpace(idFou))
                        {
                            billingEngine.DataSet.RejectChanges();
                            return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Supplier is empty !", "Leverancier is leeg !", "Fournisseur non spécifié !") };
                        }
                        if (!billingEngine.ApplyCustomerSupplier(idFou))
                        {
                            billingEngine.DataSet.RejectChanges();
                            return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Fehler bei der Lieferantenauswahl!", "Supplier selection error!", "Fout in lerancierkeuze!", "Erreur sélection fournisseur !") + (string.IsNullOrEmpty(billingEngine.LastError) ? "" : "\r\n" + billingEngine.LastError) };
                        }
                    }
                    // On passe les nouvelles valeurs envoyées par Penguin dans le datatable (pied)
                    string errorPlaceValues = PlaceValuesInPied(billingEngine, billingSaveRequest.data, billingSaveRequest.withLines);
                    // PlaceValuesInPied returns its own message text, so it is passed through
                    // without the "ERROR:" prefix.
                    if (!string.IsNullOrWhiteSpace(errorPlaceValues))
                    {
                        billingEngine.DataSet.RejectChanges();
                        return new BillingSaveResponseFromMarshalledMercator() { ret = errorPlaceValues };
                    }
                    //
                    DataTable initialTableLignes = null;
                    if (billingSaveRequest.withLines)
                    {
                        // Each deleted id is matched against DL_ID with Equals on the column
                        // value, so an id that matches no row is silently ignored. The copy of
                        // LIGNES is taken once, before the first removal, and only when at least
                        // one id is listed.
                        foreach (string idLigne in billingSaveRequest.deletedLines)
                        {
                            if (initialTableLignes == null)
                                // Lines are about to be deleted so a copy of the whole LIGNES table is taken first in case there is a problem
                                initialTableLignes = billingEngine.LIGNES.Copy();
                            // Rows.Remove takes the row out of the collection entirely rather than
                            // marking it deleted, so RejectChanges cannot bring it back. That is
                            // why every later error path merges initialTableLignes back into
                            // LIGNES and then calls AcceptChanges.
                            DataRow dataRowToDelete = billingEngine.LIGNES.RowsEnumerable().FirstOrDefault(dr => dr["DL_ID"].Equals(idLigne));
                            if (dataRowToDelete != null)
                                billingEngine.LIGNES.Rows.Remove(dataRowToDelete);
                        }
                        // Both MPLACE handlers are attached per call; the Disposed handler removes
                        // them both when this engine is disposed.
                        if (MercatorUi.Globals.MercatorOptions.Contains("MPLACE"))
                        {
                            // Deleting a mplace link that is different from the article's original is not allowed
                            // It is much better to null out id_mplace as soon as we absolutely know it is not allowed
                            billingEngine.Disposed += BillingEngine_Disposed_ifMplace;
                            billingEngine.AfterInsertItem += BillingEngine_AfterInsertItem_Mplace;
                        }
                        // The added lines arrive as a dataset in XML; only its first table is
                        // read. A null result or a dataset with no tables is treated as invalid
                        // and restores LIGNES.
                        DataSet dataSet = MercatorApi.Api.DataSetFromXmlString(billingSaveRequest.xmlAddedLines);
                        if (dataSet == null || dataSet.Tables.Count == 0)
                        {
                            billingEngine.DataSet.RejectChanges();
                            if (initialTableLignes != null)
                                billingEngine.LIGNES.Merge(initialTableLignes);
                            billingEngine.LIGNES.AcceptChanges();
                            return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:Invalid added lines table!" };
                        }
                        // Here the added rows are merged into the table
                        foreach (DataRow addedRow in dataSet.Tables[0].Rows)
                        {
                            // For each added row: append an empty line, merge the client's columns
                            // into it, let InsertItem apply the article and its quantity (read
                            // from the column named by VarQ), then merge again. The first merge
                            // names ID_ARTICLE and VarQ in its column list, and the second names
                            // ID_ARTICLE and ID_MPLACE.
                            int index = billingEngine.AppendLine();
                            MercatorApi.Api.DataRowMerge(billingEngine.LIGNES.Rows[index], addedRow, true, new string[] { "ID_ARTICLE", billingEngine.VarQ }, false, true);
                            if (addedRow["ID_ARTICLE"].ToString() != "" && !billingEngine.InsertItem(addedRow["ID_ARTICLE"].ToString(), billingEngine.LIGNES.Rows[index], Convert.ToDouble(addedRow[billingEngine.VarQ]), true, true, true, true, true, true))
                            {
                                billingEngine.DataSet.RejectChanges();
                                if (initialTableLignes != null)
                                    billingEngine.LIGNES.Merge(initialTableLignes);
                                billingEngine.LIGNES.AcceptChanges();
                                return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Add Line", "Lijn Bijvoegen", "Ajouter Ligne") + " = " + addedRow["ID_ARTICLE"].ToString() + " : " + billingEngine.LastError };
                            }
                            // This second merge re-applies the client's values after InsertItem
                            // has filled the line.
                            MercatorApi.Api.DataRowMerge(billingEngine.LIGNES.Rows[index], addedRow, true, new string[] { "ID_ARTICLE", "ID_MPLACE" }, false, true);
                        }
                        // This below is in case there are more lines in LIGNES than in dataSet.Tables[0] (when a line code has changed then it can become a liaison line to 
                        //  a new line in LIGNES, that new line  line does not appear in LIGNES !)
                        if (billingEngine.LIGNES.Columns.Contains("liaison") && !billingEngine.LIGNES.Columns.Contains("dl_id_lie2"))
                            foreach (DataRow dataRow in billingEngine.LIGNES.Rows)
                                dataRow["liaison"] = billingEngine.LIGNES.RowsEnumerable().Any(p => p["dl_id_lien"].Equals(dataRow["dl_id"]));
                        // Another 3rd party is using one more column appart from dl_id_lien : dl_id_lie2 (which is a kind of liaison between a kit item and its discount) !
                        else if (billingEngine.LIGNES.Columns.Contains("liaison") && billingEngine.LIGNES.Columns.Contains("dl_id_lie2"))
                            foreach (DataRow dataRow in billingEngine.LIGNES.Rows)
                                dataRow["liaison"] = billingEngine.LIGNES.RowsEnumerable().Any(p => p["dl_id_lien"].Equals(dataRow["dl_id"]) || p["dl_id_lie2"].Equals(dataRow["dl_id"]));
                    }
                    // The block settings are read from the sequence only on version 10.10 or later
                    // and only when the column exists; otherwise they stay 0 and no check runs. In
                    // the code below, 1 asks the user and 2 refuses the save.
                    int blockType = 0;
                    if (MercatorUi.Globals.MercatorVersion2 >= MercatorUi.Globals.MercatorVersion_010_010 && billingEngine.SEQUENC.Table.Columns.Contains("BLOCK_SOMMEIL"))
                        blockType = Convert.ToInt32(billingEngine.SEQUENC["BLOCK_SOMMEIL"]);
                    int blockTypeOOS = 0;
                    if (MercatorUi.Globals.MercatorVersion2 >= MercatorUi.Globals.MercatorVersion_010_010 && billingEngine.SEQUENC.Table.Columns.Contains("BLOCK_NONDISPO"))
                        blockTypeOOS = Convert.ToInt32(billingEngine.SEQUENC["BLOCK_NONDISPO"]);
                    if (blockType > 0 || blockTypeOOS > 0)
                    {
                        // Answer 99 comes back from the client after a question. False cancels the
                        // save; true skips both the dormant and the out-of-stock checks, because
                        // both ask under the same id. These returns do not call RejectChanges.
                        if (billingSaveRequest.beforeSaveAnswers.ContainsKey(99))
                        {
                            if (!Convert.ToBoolean(billingSaveRequest.beforeSaveAnswers[99]))
                                return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Canceled by the user!", "Geannuleerd door de gebruiker!", "Annulé par l'utilisateur !") };
                        }
                        else
                        {
                            // One connection is shared by both stock checks; it is disposed when
                            // the checks finish.
                            using (var c = new MercatorSqlConnection(MercatorUi.Globals.RepData, true))
                            {
                                if (blockType == 1)
                                {
                                    // A null result means the query failed and LastError holds the
                                    // reason.
                                    bool? dormantItemsFound = billingEngine.DormantItemsFound(c);
                                    if (dormantItemsFound == null)
                                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + billingEngine.LastError };
                                    if (dormantItemsFound.Value)
                                    {
                                        // The question is sent back as JSON after the
                                        // "MercatorPenguinQuestion=" marker inside the error text.
                                        // The client is expected to resend the save with
                                        // beforeSaveAnswers[99] set. This return comes before the
                                        // out-of-stock check runs.
                                        var question = MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Some items are dormant!", "Sommige artikels zijn slapend!", "Certains articles sont en sommeil\u00A0!") + "\r\n" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Continue ?", "Verder gaan ?", "Continuer ?");
                                        var mercatorPenguinQuestion = new Question() { Id = 99, Text = question, Type = Question.QuestionTypeEnum.Checkbox };
                                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Saving", "Opslaan", "Sauvegarde") + " : MercatorPenguinQuestion=" + MercatorApi.Api.JsonConvertSerializeObject(mercatorPenguinQuestion) };
                                    }
                                }
                                else if (blockType == 2)
                                {
                                    // In refuse mode, dormant items stop the save without offering
                                    // a way to continue.
                                    bool? dormantItemsFound = billingEngine.DormantItemsFound(c);
                                    if (dormantItemsFound == null)
                                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + billingEngine.LastError };
                                    if (dormantItemsFound.Value)
                                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Some items are dormant!", "Sommige artikels zijn slapend!", "Certains articles sont en sommeil\u00A0!") + "\r\n" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Impossible to continue !", "Onmogelijk verder te gaan !", "Impossible de continuer !") };
                                }

                                // The out-of-stock check runs only if the dormant check did not
                                // return first.
                                if (blockTypeOOS == 1)
                                {
                                    bool? oosItemsFound = billingEngine.OutOfStockItemsFound(c);
                                    if (oosItemsFound == null)
                                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + billingEngine.LastError };
                                    if (oosItemsFound.Value)
                                    {
                                        var question = MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Some items are out of stock!", "Sommige artikels zijn niet op voorraad!", "Certains articles sont hors stock\u00A0!") + "\r\n" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Continue ?", "Verder gaan ?", "Continuer ?");
                                        var mercatorPenguinQuestion = new Question() { Id = 99, Text = question, Type = Question.QuestionTypeEnum.Checkbox };
                                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Saving", "Opslaan", "Sauvegarde") + " : MercatorPenguinQuestion=" + MercatorApi.Api.JsonConvertSerializeObject(mercatorPenguinQuestion) };
                                    }
                                }
                                else if (blockTypeOOS == 2)
                                {
                                    bool? oosItemsFound = billingEngine.OutOfStockItemsFound(c);
                                    if (oosItemsFound == null)
                                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + billingEngine.LastError };
                                    if (oosItemsFound.Value)
                                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Some items are out of stock!", "Sommige artikels zijn niet op voorraad!", "Certains articles sont hors stock\u00A0!") + "\r\n" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Impossible to continue !", "Onmogelijk verder te gaan !", "Impossible de continuer !") };
                                }
                            }
                        }
                    }
                    // For Type 5 sales, the received amount is updated from the client data before
                    // saving.
                    if (billingEngine.Type == 5 && billingEngine.TypeVA == Billing.TypeVAEnum.V)
                    {
                        var errorAmountRecu = updateAmountRecu(billingEngine, billingSaveRequest.data);
                        if (errorAmountRecu != null)
                        {
                            billingEngine.DataSet.RejectChanges();
                            return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + errorAmountRecu };
                        }
                    }
                    // The answers are stored on the dataset so that code running inside the
                    // engine's save can read them.
                    billingEngine.DataSet.ExtendedProperties.AddOrUpdate("PenguinBeforeSaveAnswers", billingSaveRequest.beforeSaveAnswers);
                    bool saveInTransaction = false;
                    // The DuringSave handler removes itself before doing any work, so it runs once
                    // even though the engine may outlive this call. It writes file-view info with
                    // the save's own SqlCommand and cancels the save on error. The error then
                    // surfaces through LastError in the "Saving" message.
                    if (fileViewItemDescriptors != null && fileViewItemDescriptors.Count > 0)
                    {
                        BillingEngine.DuringSaveEventHandler duringSave = null;
                        // The delegate is declared as null first so that the lambda can refer to
                        // itself when it unsubscribes.
                        duringSave = (o, ev) =>
                        {
                            billingEngine.DuringSave -= duringSave;
                            var errorFileViews = saveInDbFileViewsInfo(ev.SqlCommand, fileViewItemDescriptors);
                            if (errorFileViews != null)
                            {
                                ev.CancelSave = true;
                                billingEngine.LastError = errorFileViews;
                            }
                        };
                        billingEngine.DuringSave += duringSave;
                    }
                    // An already-saved engine kept open for the client is saved in an explicit
                    // transaction on a fresh connection; new documents and all other cases use the
                    // plain Save below.
                    if (billingSaveRequest.withLines && billingSaveRequest.saveNoClose && beForExtApp != null && !beForExtApp.IsNew)
                    {
                        using (var mercatorSqlConnection = new MercatorSqlConnection(MercatorUi.Globals.RepData, false))
                        {
                            // A failed connection is reported through the connection's LastError,
                            // after the same restore of the engine tables as the other error
                            // paths.
                            if (mercatorSqlConnection.Connection == null)
                            {
                                billingEngine.DataSet.RejectChanges();
                                if (initialTableLignes != null)
                                    billingEngine.LIGNES.Merge(initialTableLignes);
                                billingEngine.LIGNES.AcceptChanges();
                                return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Saving", "Opslaan", "Sauvegarde") + " : " + mercatorSqlConnection.LastError };
                            }
                            using (SqlTransaction transaction = mercatorSqlConnection.Connection.BeginTransaction())
                            {
                                // The command updates the DOCLOCK row identified by DocLockIdent
                                // with @@spid, the SQL Server session id of this connection. It is
                                // exposed to the engine through CommandForInitialTransaction for
                                // the duration of Save.
                                SqlCommand commandForInitialTransaction = billingEngine.CommandForInitialTransaction = new SqlCommand("update DOCLOCK set spid=@@spid where ident=@ident");
                                try
                                {
                                    // Disposing the command clears the engine property, and the
                                    // finally block guarantees that disposal whether Save
                                    // succeeds, fails or throws.
                                    billingEngine.CommandForInitialTransaction.Disposed += (ss, ee) => billingEngine.CommandForInitialTransaction = null;
                                    billingEngine.CommandForInitialTransaction.Parameters.AddWithValue("@ident", billingEngine.DocLockIdent).SqlDbType = System.Data.SqlDbType.Char;
                                    // If Save throws, the using on the transaction disposes it
                                    // without a commit, which rolls it back.
                                    if (!billingEngine.Save(mercatorSqlConnection, transaction))
                                    {
                                        MercatorApi.Api.SafeRollback(transaction);
                                        billingEngine.DataSet.RejectChanges();
                                        if (initialTableLignes != null)
                                            billingEngine.LIGNES.Merge(initialTableLignes);
                                        billingEngine.LIGNES.AcceptChanges();
                                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Saving", "Opslaan", "Sauvegarde") + " : " + billingEngine.LastError };
                                    }
                                }
                                finally
                                {
                                    if (commandForInitialTransaction != null)
                                        commandForInitialTransaction.Dispose();
                                }
                                // The commit happens only after a successful Save.
                                MercatorApi.Api.SafeCommit(transaction);
                            }
                            // This flag prevents the plain Save below from saving the document a
                            // second time.
                            saveInTransaction = true;
                        }
                    }
                    // This is the plain save path used for every case except the transaction
                    // above.
                    if (!saveInTransaction && !billingEngine.Save())
                    {
                        billingEngine.DataSet.RejectChanges();
                        if (initialTableLignes != null)
                            billingEngine.LIGNES.Merge(initialTableLignes);
                        billingEngine.LIGNES.AcceptChanges();
                        return new BillingSaveResponseFromMarshalledMercator() { ret = "ERROR:" + MercatorUi._Divers.Iif_langue(MercatorUi.Globals.Langue, "Saving", "Opslaan", "Sauvegarde") + " : " + billingEngine.LastError };
                    }
                    // Id and piece are read back after the save, so a new document returns the
                    // values assigned during saving.
                    id = billingEngine.Id;
                    piece = billingEngine.Piece;
                    // Création d'un PDF si requis !
                    if (MercatorUi.Globals.MercatorVersion2 >= MercatorUi.Globals.MercatorVersion_011_000 && MercatorUi.Globals.MercatorOptions.Contains("PDF") && MercatorUi.Globals.Params.ContainsKey("PENGDUPPDF") && MercatorUi.Globals.Params["PENGDUPPDF"] == "OUI" && Convert.ToBoolean(billingEngine.SEQUENC["archiv_pdf"]) && Convert.ToBoolean(billingEngine.SEQUENC["ARCHIVPDF_1"]))
                    {
                        string destRepPdf = null;
                        // The sequence's rep_pdf is used with a trailing backslash added;
                        // otherwise, FSQL_DUPDF set to "SQL" selects the Pdf folder under the SQL
                        // file root. The PDF is only written when the resulting path is a SQL
                        // file-view path.
                        if (billingEngine.SEQUENC["rep_pdf"].ToString() != "")
                            destRepPdf = MercatorApi.Api.AddBS(billingEngine.SEQUENC["rep_pdf"].ToString());
                        else if (MercatorUi.Globals.Params.ContainsKey("FSQL_DUPDF") && MercatorUi.Globals.Params["FSQL_DUPDF"] == "SQL")
                            destRepPdf = "<" + MercatorApi.Api.SqlFilePathRoots.Nom.ToString() + @"\Pdf\";
                        if (destRepPdf != null && MercatorApi.Api.IsPathForSqlFileView(destRepPdf))
                        {
                            // The report is exported to bytes in memory and never opened, so
                            // FileContent holds the PDF afterwards.
                            var outputDescriptorExport = new MercatorUi.Reporting.OutputDescriptorExport() { Format = MercatorUi.Reporting.ExportReportEnum.Pdf, OpenAfter = MercatorUi.Reporting.ExportOpenAfterEnum.No, ExportToBytes = true };
                            var outputDescriptors = new List<MercatorUi.Reporting.OutputDescriptor>() { outputDescriptorExport };
                            var dataSetForPreview = billingEngine.PrepareDataSetForPrint();
                            var parametersForPreview = billingEngine.PrepareParametersForPrint();
                            // Handlers of OnPrintPrevPrepared can alter the print dataset and
                            // parameters before the report runs with the sequence's MODELEX_1
                            // model.
                            billingEngine.OnPrintPrevPrepared(dataSetForPreview, parametersForPreview, billingEngine.SEQUENC["MODELEX_1"].ToString());
                            // LastError is cleared first, so any error seen after RunReport comes
                            // from this run.
                            MercatorApi.Api.LastError = "";
                            MercatorUi.Reporting.ReportingStatic.Reporting.RunReport("TitleOfPreviewForm", billingEngine.SEQUENC["MODELEX_1"].ToString(), dataSetForPreview, outputDescriptors, parametersForPreview);
                            if (!string.IsNullOrEmpty(MercatorApi.Api.LastError))
                                log("PDF duplicate : " + MercatorApi.Api.LastError);
                            else if (outputDescriptorExport.FileContent == null)
                                log("PDF duplicate : OutputDescriptorExport.FileContent is null !");
                            else
                            {
                                // For a sale in journal "FAC" with piece 123, the name is "V FAC
                                // 123 #1 " followed by a yyyyMMddHHmmss timestamp and ".pdf",
                                // after CleanRep. The root swaps the timestamp for the LIKE
                                // wildcard % so it matches every earlier #1 copy of the same
                                // document.
                                string fileName = MercatorApi.Api.CleanRep(billingEngine.TypeVA.ToString() + " " + billingEngine.Journal + " " + billingEngine.Piece.ToString() + " #1 " + System.DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".pdf");
                                string rootForArchiv = MercatorApi.Api.CleanRep(billingEngine.TypeVA.ToString() + " " + billingEngine.Journal + " " + billingEngine.Piece.ToString() + " #1 %.pdf");
                                // Ecriture en base, comme dans MMercatorMain.StockerDansBD
                                StringBuilder sbSql = MercatorApi.Api.ReqSqlForDirectories(destRepPdf + fileName);
                                // With KEEPLSTPDF set to "OUI", earlier copies matching the root
                                // in the same folder are deleted before the insert, so only the
                                // latest remains.
                                if (MercatorUi.Globals.Params.ContainsKey("KEEPLSTPDF") && MercatorUi.Globals.Params["KEEPLSTPDF"] == "OUI")
                                    sbSql.AppendLine("delete from FILES where (filepath=@filepath) and (filename like @rootForAchivPdf)");
                                sbSql.AppendLine("insert into FILES (filepath,filename,filecontent,modif) values (@filepath,@filename,@filecontent,getdate())");
                                using (SqlCommand sqlCommand = new SqlCommand(sbSql.ToString()))
                                {
                                    // The PDF bytes go in as a parameter; the path and name are
                                    // typed as Char.
                                    sqlCommand.Parameters.AddWithValue("@filepath", destRepPdf).SqlDbType = System.Data.SqlDbType.Char;
                                    sqlCommand.Parameters.AddWithValue("@filename", fileName).SqlDbType = System.Data.SqlDbType.Char;
                                    sqlCommand.Parameters.AddWithValue("@rootForAchivPdf", rootForArchiv).SqlDbType = System.Data.SqlDbType.Char;
                                    sqlCommand.Parameters.AddWithValue("@filecontent", outputDescriptorExport.FileContent);
                                    if (!MercatorApi.Api.SqlExec(MercatorUi.Globals.RepData, sqlCommand))
                                        log(destRepPdf + fileName + " : " + MercatorApi.Api.LastError);
                                }
                            }
                        }
                    }
                    // For save-without-close, the client receives the saved header and lines as
                    // XML together with the engine's new hash. It sends that hash back as
                    // hashFromPenguin for the concurrency check on its next save.
                    if (billingSaveRequest.withLines && billingSaveRequest.saveNoClose)
                    {
                        var ds = new DataSet("DsBilling");

                        // Copies are used so that prepareDataTableLignesBilling and
                        // addLineColumnsToPied change only the response tables, not the engine's
                        // own tables.
                        DataTable tablePied = billingEngine.PIEDS.Table.Copy();
                        DataTable tableLignes = billingEngine.LIGNES.Copy();
                        prepareDataTableLignesBilling(tableLignes, billingSaveRequest.reqSql2ExtraColumns);

                        ds.Tables.AddRange(new DataTable[] { tablePied, tableLignes });
                        hashForSaveOnly = billingEngine.Hash;
                        addLineColumnsToPied(ds);
                        xmlIfNoClose = MercatorApi.Api.DataSetToXmlString(ds);
                    }
                    // uniqueIdForExtApp, xmlIfNoClose and hashForSaveOnly stay null unless
                    // withLines and saveNoClose were both set.
                    return new BillingSaveResponseFromMarshalledMercator() { savedId = id, savedPiece = piece, uniqueIdForExtApp = uniqueIdForExtApp, xmlIfNoClose = xmlIfNoClose, hashForSaveOnly = hashForSaveOnly };
                }
            }
        }

        /// <summary>
        /// This removes both MPLACE subscriptions when the engine is disposed, so they stay
        /// attached only for that engine's lifetime.
        /// </summary>
        private void BillingEngine_Disposed_ifMplace(object sender, EventArgs e)
        {
            BillingEngine engine = (BillingEngine)sender;
            engine.Disposed -= BillingEngine_Disposed_ifMplace;
            engine.AfterInsertItem -= BillingEngine_AfterInsertItem_Mplace;
        }

        /// <summary>
        /// Runs after each InsertItem in the added-line loop. ID_MPLACE is one of the two columns
        /// named in the merge that follows, so the value cleared here is not simply copied back
        /// from the client's row.
        /// </summary>
        private void BillingEngine_AfterInsertItem_Mplace(object sender, BillingEngine.AfterInsertItemEventArgs e)
        {
            // Changing an article for an entry in a different mplace than the one he belongs to, is not allowed - therefore id_mplace must be emptied in that case
            if (!Convert.ToBoolean(e.DataRowStock["s_mplace"]))
                e.DataRowLignes["id_mplace"] = "";
        }
    }
}
