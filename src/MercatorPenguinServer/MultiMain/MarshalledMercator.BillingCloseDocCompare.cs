/*
 * Serves billing documents to an external app: it renders a document to PDF bytes, compares
 * incoming line sets against a document, closes or duplicates open documents, recomputes receipt
 * totals and derives a 24-character key from a site and user name. Open BillingEngine instances
 * live in the shared Globals.EnginesUsedByExtApp dictionary under their UniqueIdForExtApp.
 * BillingDoc and BillingCompare take an engine from that dictionary or open one, then lock on it
 * while they work, and they can return the engine's id. BillingClose uses that id to find the
 * engine again, and BillingCloseAllEnginesOpenOnThisDevice finds engines by the prefix of their
 * TagString. User-facing messages are chosen by Iif_langue from Globals.Langue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using MercatorApi;
using MercatorExtensions;
using MercatorUi;
using MercatorUi.Interfaces;
using MercatorUi.Reporting;
using MercatorPenguin;
using MercatorUi.Engine.Gescom;
using MercatorUi.Engine.Gescom.Billing;
using PenguinServerMercatorInstance;

namespace MercatorPenguinServer.MultiMain;

public partial class MarshalledMercator : IDisposable
{
    /// <summary>
    /// Recomputes the receipt totals in PIEDS from the nine payment slots and checks an optional
    /// PIECE_LIEE link. It returns null when there is nothing to do or all went well, and an error
    /// text when the link check fails. It throws when the Mercator version is below 10.4.
    /// </summary>
    private string? updateAmountRecu(BillingEngine billingEngine, Dictionary<string,object> data)
    {
        string? piece_liee = null;
        // Two-currency payments count as supported only when the "$" option is set and all nine
        // dev_paiemN and crs_paiemN columns exist; a single missing column turns the flag off.
        bool supportsDoublePaiements = Globals.MercatorOptions.Contains("$");
        for (int ind = 1; ind <= 9; ind++)
            supportsDoublePaiements = supportsDoublePaiements 
                && billingEngine.PIEDS.Table.Columns.Contains("dev_paiem" + ind)
                && billingEngine.PIEDS.Table.Columns.Contains("crs_paiem" + ind);
        // Without two-currency support, the method has work only if data holds a TYP_PAIEM* or
        // TOT_PAIEM* key.
        if (!supportsDoublePaiements
            && !data.Keys.Where(k=>k.StartsWith("TYP_PAIEM")).Any()
            && !data.Keys.Where(k=>k.StartsWith("TOT_PAIEM")).Any())
            return null;

        // With two-currency support, a CRS_PAIEM* key alone is also enough to go on.
        if (supportsDoublePaiements
            && !data.Keys.Where(k=>k.StartsWith("TYP_PAIEM")).Any()
            && !data.Keys.Where(k=>k.StartsWith("TOT_PAIEM")).Any()
            && !data.Keys.Where(k=>k.StartsWith("CRS_PAIEM")).Any()) 
            return null;

        if (Globals.MercatorVersion < 1040) 
            throw new ApplicationException("Updating receipts requires Mercator 10.4 or greater!");

        // n_dec is the number of decimals of the document currency; every converted amount and the
        // net total are rounded to it.
        int nDecDevise = Convert.ToInt32(billingEngine.PIEDS["n_dec"]);
        double totReceiptEur = 0;
        for (int ind = 1; ind <= 9; ind++)
        {
            string sFin = ind.ToString();
            // A slot whose payment type is 0 gets its amount forced to 0, so leftover amounts in
            // unused slots never reach the total; read-only documents are left as they are.
            if (Convert.ToInt32(billingEngine.PIEDS["typ_paiem" + sFin]) == 0 && !billingEngine.ReadOnly)
                Api.SmartReplace(billingEngine.PIEDS, "tot_paiem" + sFin, 0d, 5);

            // In two-currency mode each amount is converted with its own rate, tot * crs /
            // Conversion, and rounded per slot; for example 100 at rate 1.1 with Conversion 1 adds
            // 110.00 with 2 decimals.
            if (!supportsDoublePaiements)
                totReceiptEur += Convert.ToDouble(billingEngine.PIEDS["tot_paiem" + sFin]);
            else
                totReceiptEur += Math.Round(Convert.ToDouble(billingEngine.PIEDS["tot_paiem" + sFin])
                                            * Convert.ToDouble(billingEngine.PIEDS["crs_paiem" + sFin])
                                            / billingEngine.Conversion, nDecDevise);
        }

        billingEngine.PIEDS["net_dv"] = Math.Round(totReceiptEur, nDecDevise);
        // net_fb is derived from the already rounded net_dv times Conversion, rounded to
        // Globals.DEC_DEV_B decimals, so both net fields stay consistent with each other.
        billingEngine.PIEDS["net_fb"] = Math.Round(Convert.ToDouble(billingEngine.PIEDS["net_dv"]) * billingEngine.Conversion, Globals.DEC_DEV_B);
        // The link is written only if the document has recu_dv and recu_fb columns and data holds
        // PIECE_LIEE as a string; the assignment inside the condition captures that value.
        if (billingEngine.PIEDS.Table.Columns.Contains("recu_dv") 
            && billingEngine.PIEDS.Table.Columns.Contains("recu_fb") 
            && data.ContainsKey("PIECE_LIEE")
            && ((piece_liee = data["PIECE_LIEE"] as string) != null))
        {
            billingEngine.PIEDS["piece_liee"] = piece_liee;
            // n_liees counts the link: 0 for an empty or blank value, otherwise 1.
            billingEngine.PIEDS["n_liees"] = string.IsNullOrWhiteSpace(piece_liee) ? 0 : 1;
            // The length test guarantees the 16 characters read below; in a 17-character value,
            // character 0 is skipped, characters 1–5 give the journal and characters 6–15 the
            // piece number.
            if (piece_liee.Length > 16)
            {
                string journalLink = piece_liee.Substring(1,5);
                string pieceLink   = piece_liee.Substring(6,10);
                // The query answers with a bit: 1 when PIEDS_V holds a type 3 document for the
                // same client, with niveau_bo 0, in that journal and with that piece number.
                var sqlq = "if exists(select * from PIEDS_V where (pieds_v.type=3) and (id_cli=@id_cli) and (niveau_bo=0) and (journal=@journal) and (piece=@piece)) \r\n" +
                           "    select cast(1 as bit) \r\n" +
                           "else \r\n" +
                           "    select cast(0 as bit)";
                var linkedOrderFound = Api.ZselectDirect(Globals.RepData, sqlq,
                    new MercatorSqlParam("@id_cli", billingEngine.PIEDS["id_cli"], SqlDbType.Char),
                    new MercatorSqlParam("@journal", journalLink, SqlDbType.Char),
                    new MercatorSqlParam("@piece", Api.ValSafeInt64(pieceLink)));

                // A null result means the query itself failed, so Api.LastError is reported
                // instead of "not found".
                if (linkedOrderFound is null) 
                    return "Checking link to order : " + Api.LastError;

                if (!Convert.ToBoolean(linkedOrderFound))
                    return Api.Iif_langue(Globals.Langue, "The currently linked order is not found!", 
                        "De huidige verbonden bestelling niet gevonden!", 
                        "Impossible de trouver la commande actuellement liée !");
            }
        }
        return null;
    }

    /// <summary>
    /// Public entry point that closes every engine opened for the device, with none excluded.
    /// </summary>
    public void BillingCloseAllEnginesOpenOnThisDevice(string deviceId)
    {
        BillingCloseAllEnginesOpenOnThisDevice(deviceId, null);
    }

    /// <summary>
    /// Closes each engine whose TagString starts with the device prefix, except
    /// notThisBillingEngine. Each one goes through BillingClose under its UniqueIdForExtApp.
    /// </summary>
    private void BillingCloseAllEnginesOpenOnThisDevice(string deviceId, BillingEngine? notThisBillingEngine)
    {
        // compute the corresponding unique id for BillingEngine
        deviceId = "BillingEngineWithLines_" + Api.Left(deviceId, 36); // 36 chars into id_pda in pied_att_gen !

        // close BillingEngine if any and not in use with lines
        foreach (BillingEngine billingEngine in Globals.EnginesUsedByExtApp
                    .Values
                    .OfType<BillingEngine>()
                    .Where(b=>b != notThisBillingEngine && !string.IsNullOrEmpty(b.TagString) && b.TagString.StartsWith(deviceId))
                    .ToArray())
        {
            log($"Closing BillingEngine {billingEngine.Journal} {billingEngine.Piece} because apparently no more in use on this device...");
            BillingClose(billingEngine.UniqueIdForExtApp);
        }

    }

    /// <summary>
    /// Disposes the engine stored under uniqueIdForExtApp and returns "OK", or an error text. An id
    /// ending in "_duplicateto_&lt;journal&gt;" first saves a copy of the document into that
    /// journal; for example "X_duplicateto_VEN" looks up engine "X" and duplicates it into journal
    /// VEN.
    /// </summary>
    public string BillingClose(string uniqueIdForExtApp)
    {        
        string ret = "OK";

        string? duplicateJournal = null;
        bool duplicate = false;
        if (uniqueIdForExtApp.Contains("_duplicateto_"))
        {
            duplicate = true;
            int ixDuplicate = uniqueIdForExtApp.IndexOf("_duplicateto_");
            duplicateJournal = uniqueIdForExtApp.Substring(ixDuplicate + "_duplicateto_".Length);
            // From here on, uniqueIdForExtApp is the id without its suffix, so the dictionary
            // lookup uses the plain engine id.
            uniqueIdForExtApp = uniqueIdForExtApp.Substring(0, ixDuplicate);
            if (string.IsNullOrEmpty(duplicateJournal))
                return "Journal for duplication is empty !";
        }

        BillingEngine? billingEngine;
        // An unknown id is not an error for a plain close: the method still answers "OK", since
        // there is nothing left to dispose.
        if (Globals.EnginesUsedByExtApp.TryGetValue(uniqueIdForExtApp, out IEngine? iEngine))
        {
            billingEngine = (BillingEngine)iEngine;
            if (duplicate)
            {
                // The duplicate is disposed when this block ends; if duplicating or saving fails,
                // the method returns early and the original engine stays open.
                using var newBillingEngine = billingEngine.Duplicate(duplicateJournal);
                if (newBillingEngine == null)
                    return billingEngine.LastError;
                if (!newBillingEngine.Save())
                    return newBillingEngine.LastError;
                // The success text starts with "OK" followed directly by the new journal and
                // piece, so a caller can test the prefix and still show the created document.
                ret = $"OK{newBillingEngine.Journal} {newBillingEngine.Piece} {_Divers.Iif_langue(Globals.Langue,"created", "gecrëerd", "créé")} !";
            }
            // Disposing under the engine's lock waits for any BillingDoc or BillingCompare call
            // that is still using it.
            lock (billingEngine)
            {
                billingEngine.Dispose();
            }
        }
        else
        {
            if (duplicate)
                ret = _Divers.Iif_langue(Globals.Langue, "Document not found !", "Document niet gevonden !", "Document non trouvé !");
        }

        return ret;
    }

    /// <summary>
    /// Renders a billing document to PDF bytes with the sequence's MODELEX_1 report model. The
    /// engine is taken from EnginesUsedByExtApp by uniqueIdForExtAppIn, or opened new (no
    /// billingId) or existing (with billingId) from the request.
    /// </summary>
    public BillingDocResponseFromMarshalledMercator BillingDoc(BillingDocRequestForMarshalledMercator billingDocRequest)
    {
        string? error = null;
        string? uniqueIdForExtApp = null;

        // cached becomes true only for an engine opened in this call; only then does it get an
        // EngineCloser and only then is its id returned.
        bool cached = false;
        BillingEngine? billingEngineCached = null;
        if (Globals.EnginesUsedByExtApp.TryGetValue(billingDocRequest.uniqueIdForExtAppIn, out IEngine? iEngine))
        {
            billingEngineCached = (BillingEngine)iEngine;
        }
        else
        {
            // Enum.Parse throws when billingTypeVA does not name a TypeVAEnum member.
            var typeVA = (TypeVAEnum)Enum.Parse(typeof(TypeVAEnum), billingDocRequest.billingTypeVA);
            var openedBillingEngine = string.IsNullOrEmpty(billingDocRequest.billingId)
                ? BillingEngine.InitNew(typeVA, billingDocRequest.billingType, billingDocRequest.billingJournal)
                : BillingEngine.InitExisting(typeVA, billingDocRequest.billingType, billingDocRequest.billingId,
                    billingDocRequest.billingJournal, billingDocRequest.billingPiece);

            // A null DataSet means opening failed; the engine is disposed and the caller gets the
            // generic "no longer being edited" message, while the real cause goes only to the log.
            if (openedBillingEngine.DataSet == null)
            {
                log($"BillingDoc : BillingEngine {billingDocRequest.billingJournal} {billingDocRequest.billingPiece} cannot be open : " +
                    openedBillingEngine.LastError);
                error = Api.Iif_langue(Globals.Langue,
                    "Dieses Dokument wird nicht mehr bearbeitet!",
                    "This document is no longer being edited!",
                    "Dit document wordt niet meer bewerkt!",
                    "Ce document n'est plus en cours d'édition !");
                openedBillingEngine.Dispose();
                return new BillingDocResponseFromMarshalledMercator { error = error };
            }
            // A read-only document is refused with the same message, so callers cannot edit a
            // document that someone else holds.
            if (openedBillingEngine.ReadOnly)
            {
                log(
                    $"BillingDoc : BillingEngine {billingDocRequest.billingJournal} {billingDocRequest.billingPiece} cannot be open : readonly");
                error = Api.Iif_langue(Globals.Langue,
                    "Dieses Dokument wird nicht mehr bearbeitet!",
                    "This document is no longer being edited!",
                    "Dit document wordt niet meer bewerkt!",
                    "Ce document n'est plus en cours d'édition !");
                openedBillingEngine.Dispose();
                return new BillingDocResponseFromMarshalledMercator { error = error };
            }
            billingEngineCached = openedBillingEngine;
            cached = true;
        }
        var billingEngine = billingEngineCached!;
        lock (billingEngine)
        {
            // cache the opened BillingEngine used for print

            if (cached)
            {
                uniqueIdForExtApp = billingEngine.UniqueIdForExtApp;
                // EngineCloser receives autoCloseBillingEngine and the log delegate; it is
                // attached as Tag only when this call opened the engine.
                billingEngine.Tag = new EngineCloser(billingEngine, billingDocRequest.autoCloseBillingEngine, log);
            }

            // target sequence ?

            if (!string.IsNullOrEmpty(billingDocRequest.billingTargetSequence))
            {
                // Transform returns an error text, or an empty one on success; on failure the
                // engine is disposed, even when it came from the dictionary.
                var errorTargetSequence = billingEngine.Transform(billingDocRequest.billingTargetSequence);
                if (!string.IsNullOrEmpty(errorTargetSequence))
                {
                    log("BillingDoc :" + errorTargetSequence);
                    billingEngine.Dispose();
                    return new BillingDocResponseFromMarshalledMercator { error = errorTargetSequence };
                }
            }

            // ok ....

            billingEngine.TagDateTime = DateTime.Now;
            // ExportToBytes makes the report write the PDF into ood.FileContent, which becomes the
            // response bytes.
            var ood = new OutputDescriptorExport
                            { Format = ExportReportEnum.Pdf,
                              OpenAfter = ExportOpenAfterEnum.Explorer,
                              ExportToBytes = true};
            var outputDescriptors = new List<OutputDescriptor> { ood };

            DataSet dataSet = billingEngine.PrepareDataSetForPrint();
            var parameters = billingEngine.PrepareParametersForPrint();

            // OnPrintPrevPrepared gets the prepared dataset, parameters and model before the
            // report runs.
            billingEngine.OnPrintPrevPrepared(dataSet, parameters, billingEngine.SEQUENC["MODELEX_1"].ToString());
            // Api.LastError is cleared first so that an error left from an earlier call is not
            // taken for a report failure.
            Api.LastError = "";
            ReportingStatic.Reporting.RunReport("TitleOfPreviewForm", billingEngine.SEQUENC["MODELEX_1"].ToString(),
                dataSet, outputDescriptors, parameters);
            if (!string.IsNullOrEmpty(Api.LastError))
            {
                return new BillingDocResponseFromMarshalledMercator { error = Api.LastError };
            }
            if (ood.FileContent == null)
            {
                return new BillingDocResponseFromMarshalledMercator { error = "OutputDescriptorExport.FileContent is null !" };
            }
            // uniqueIdForExtApp is null here when the engine came from the dictionary, since it is
            // set only for an engine opened in this call.
            return new BillingDocResponseFromMarshalledMercator
                        { bytes = ood.FileContent, error = error, uniqueIdForExtApp = uniqueIdForExtApp };
        }
    }

    /// <summary>
    /// Builds a 24-character string from the SHA-512 hash of nom_site, "@", nom_util and a fixed
    /// suffix, encoded as UTF-8. The same inputs always give the same result.
    /// </summary>
    private string getKey(string nom_util, string nom_site)
    {
        using (var sha512 = System.Security.Cryptography.SHA512.Create())
        {
            string s1 = nom_site + "@" + nom_util + "<KEY_SALT>";
            StringBuilder sb = new StringBuilder();
            byte[] ret = sha512.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s1), 0, System.Text.Encoding.UTF8.GetByteCount(s1));
            foreach (byte n in ret)
            {
                // Only hash bytes from 33 to 125 are kept, each one cast to a printable ASCII
                // character, and the loop stops once 24 are collected.
                if (n > 32 && n < 126)
                {
                    sb.Append((char)n);
                    if (sb.Length == 24) break;
                }
            }
            string ad = "$[]_*&|!/-+*";
            int i = 0;
            // If fewer than 24 bytes qualified, the rest is filled from ad, going round it from
            // the start; with 20 kept bytes, its first four characters are added.
            while (sb.Length < 24)
            {
                sb.Append(ad[i]);
                i++;
                if (i > ad.Length - 1) i = 0;
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Compares incoming document lines against a document and returns the difference descriptors
    /// from BillingEngine.Compare. On the way it can transform the document to a target sequence,
    /// places the header values from data and loads two line sets. All line and header edits are
    /// rolled back before it returns, whether it succeeds or fails.
    /// </summary>
    public BillingCompareResponseFromMarshalledMercator BillingCompare(BillingCompareRequestForMarshalledMercator billingCompareRequest)
    {
        List<MercatorPenguin.BillingCompareDescriptor>? billingCompareDescriptors = null;
        string? uniqueIdForExtApp = null;

        // KEEP_COMP0 and the key label are read from the parameters and returned to the caller
        // unchanged; the label uses the CLE1_S_* parameter for the current language.
        string KEEP_COMP0 = MercatorUi.Globals.Params["KEEP_COMP0"];

        string cle1Lib = _Divers.Iif_langue(Globals.Langue,
            MercatorUi.Globals.Params["CLE1_S_D"],
            MercatorUi.Globals.Params["CLE1_S_E"],
            MercatorUi.Globals.Params["CLE1_S_N"],
            MercatorUi.Globals.Params["CLE1_S_F"]);

        // hostName is stored on the instance before the device check and login, which run before
        // any engine is touched.
        hostName = billingCompareRequest.hostName;
        string? ret = checkDeviceId(billingCompareRequest.deviceId, false);
        if (ret != null)
            return new BillingCompareResponseFromMarshalledMercator { ret = ret };

        string? errorLogin = mercatorMain.LoginForMercatorPenguinServer(billingCompareRequest.idUser);
        if (errorLogin != null)
            return new BillingCompareResponseFromMarshalledMercator { ret = "ERROR:Login : " + errorLogin };

        var billingTypeVA = (TypeVAEnum)Enum.Parse(typeof(TypeVAEnum), billingCompareRequest.billingTypeVA);
        bool cached = false;
        BillingEngine? cachedOrFirstDocEngine = null;
        // Engine choice, in order: the engine stored under uniqueIdForExtAppIn; otherwise the
        // first entry of billingDocs, opened as existing; otherwise a new or existing document
        // from billingId.
        if (billingCompareRequest.uniqueIdForExtAppIn is not null
            && Globals.EnginesUsedByExtApp.TryGetValue(billingCompareRequest.uniqueIdForExtAppIn, out IEngine? iEngine))
        {
            cachedOrFirstDocEngine = (BillingEngine?) iEngine;
            cached = true;
        }
        if (cachedOrFirstDocEngine == null && billingCompareRequest.billingDocs?.Count > 0)
            cachedOrFirstDocEngine = BillingEngine.InitExisting(billingTypeVA, billingCompareRequest.billingType,
                billingCompareRequest.billingDocs[0].billingId!,
                billingCompareRequest.billingDocs[0].billingJournal!, billingCompareRequest.billingDocs[0].billingPiece);
        using BillingEngine? billingEngine = cachedOrFirstDocEngine ??
                                                  (string.IsNullOrEmpty(billingCompareRequest.billingId)
                                                      ? BillingEngine.InitNew(billingTypeVA,
                                                          billingCompareRequest.billingType,
                                                          billingCompareRequest.billingJournal)
                                                      : BillingEngine.InitExisting(billingTypeVA,
                                                          billingCompareRequest.billingType,
                                                          billingCompareRequest.billingId,
                                                          billingCompareRequest.billingJournal,
                                                          billingCompareRequest.billingPiece));

        lock (billingEngine)
        {
            if (billingEngine.DataSet == null)
                return new BillingCompareResponseFromMarshalledMercator
                                { ret = "ERROR:Init : " + billingEngine.LastError };
            if (billingEngine.ReadOnly)
                return new BillingCompareResponseFromMarshalledMercator
                                { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Record currently unmodifiable!",
                                                        "Record momenteel niet wijzigbaar!",
                                                        "Enregistrement temporairement non modifiable !") };

            // target sequence ?

            if (!string.IsNullOrEmpty(billingCompareRequest.billingTargetSequence)
                && string.Compare(billingEngine.Journal, billingCompareRequest.billingTargetSequence, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                // The journal is compared case-sensitively in SQL; module is 1 for TypeVA V and 2
                // otherwise. With the PROD option, a production delivery note only accepts
                // sequences flagged prod=1.
                string? query = "select type from SEQUENC where (journal=@journal COLLATE SQL_Latin1_General_CP1_CS_AS) and (module=@module)";
                if (Globals.MercatorOptions.Contains("PROD") && billingEngine.TypeVAP == TypeVAPEnum.BonLivraison_Prod)
                    query += " and (prod=1)";
                Api.LastError = "";
                object? targetTypeValue = Api.ZselectDirect(Globals.RepData, query,
                                                    new MercatorSqlParam("@journal", billingCompareRequest.billingTargetSequence,SqlDbType.Char),
                                                    new MercatorSqlParam("@module", billingEngine.TypeVA == TypeVAEnum.V ? 1 : 2));
                // A null result with LastError set means the query failed; a null result without
                // an error means the sequence does not exist.
                if (targetTypeValue == null && !string.IsNullOrEmpty(Api.LastError))
                    return new BillingCompareResponseFromMarshalledMercator { ret = "ERROR:Select TargetSequence : " + Api.LastError };
                if (targetTypeValue == null)
                    return new BillingCompareResponseFromMarshalledMercator
                                { ret = "ERROR:" + Api.Iif_langue(Globals.Langue,
                                    "Sequenz", "Sequence", "Sequentie", "Séquence") + " : \"" + billingCompareRequest.billingTargetSequence + "\" : "
                                    + Api.Iif_langue(Globals.Langue, IifLangueEnum.WontFindKey)};
                int targetType = Convert.ToInt32(targetTypeValue);
                // The target type chooses the direction: a lower type than the request's
                // billingType goes through TransformUp, an equal type through TransformEqual and a
                // higher type through TransformDown. The first one that fails returns LastError.
                if (targetType < billingCompareRequest.billingType && !billingEngine.TransformUp(billingCompareRequest.billingTargetSequence)
                    || targetType == billingCompareRequest.billingType && !billingEngine.TransformEqual(billingCompareRequest.billingTargetSequence)
                    || targetType > billingCompareRequest.billingType && !billingEngine.TransformDown(billingCompareRequest.billingTargetSequence))
                    return new BillingCompareResponseFromMarshalledMercator
                                { ret = "ERROR:" + Api.Iif_langue(Globals.Langue, 
                                    "Sequenz", "Sequence", "Sequentie", "Séquence") + " : \"" + billingCompareRequest.billingTargetSequence + "\" : " + billingEngine.LastError};

                // Check if TargetSignature is found...no need do search if one document...
                if (!cached && billingCompareRequest.billingDocs?.Count > 1)
                {
                    // The other documents, without the first one, are passed to
                    // transformToExistingBilling; the first one is the document that was already
                    // opened.
                    List<BillingDoc> toCheck = new List<BillingDoc>();
                    toCheck.AddRange(billingCompareRequest.billingDocs);
                    toCheck.Remove(toCheck[0]); // document to be compared to status : not used (for compare request)
                    var errorTargetSig = transformToExistingBilling(billingEngine, billingCompareRequest.billingType, toCheck);
                    if (!string.IsNullOrWhiteSpace(errorTargetSig))
                    {
                        log("TargetSigSearch : " + errorTargetSig);
                        return new BillingCompareResponseFromMarshalledMercator { ret = "ERROR:" + errorTargetSig };
                    }
                }

                // AcceptChanges makes the transformed state the baseline, so the RejectChanges
                // calls below undo only the values and lines added later, not the transformation.
                billingEngine.DataSet.AcceptChanges();
            }

            // cache the opened BillingEngine used for print

            uniqueIdForExtApp = billingEngine.UniqueIdForExtApp;
            billingEngine.TagDateTime = DateTime.Now;
            // Every call adds another BeforeDisposing handler, including for an engine that
            // already had one from an earlier call. An EngineCloser is attached only when no Tag
            // exists yet.
            billingEngine.BeforeDisposing += BillingEngine_BeforeDisposing_if_withLines;
            if (billingEngine.Tag == null)
                billingEngine.Tag = new EngineCloser(billingEngine, billingCompareRequest.autoCloseBillingEngine, log);

            // ok ....


            var errorPlaceValues = PlaceValuesInPied(billingEngine, billingCompareRequest.data, true);
            if (!string.IsNullOrWhiteSpace(errorPlaceValues))
            {
                billingEngine.DataSet.RejectChanges();
                return new BillingCompareResponseFromMarshalledMercator { ret = errorPlaceValues};
            }

            // PIEDS is copied into a "<name>_COMPARE" table after the new values are placed,
            // replacing any copy left from an earlier compare.
            if (billingEngine.DataSet.Tables.Contains(billingEngine.PIEDS.Table.TableName + "_COMPARE"))
                billingEngine.DataSet.Tables.Remove(billingEngine.PIEDS.Table.TableName + "_COMPARE");
            var dt = billingEngine.PIEDS.Table.Copy();
            dt.TableName = billingEngine.PIEDS.Table.TableName + "_COMPARE";
            billingEngine.DataSet.Tables.Add(dt);

            billingEngine.CompareIgnorer = new BillingEngine.CompareIgnorerDescriptor(
                                                                billingCompareRequest.ignoreLot,
                                                                billingCompareRequest.ignoreMplace);
            // The current lines are saved and cleared, so the compare starts only from the
            // incoming lines; initialTableLignes is merged back on every exit path below.
            var initialTableLignes = billingEngine.LIGNES.Copy();
            billingEngine.LIGNES.Clear();
            if (Globals.MercatorOptions.Contains("MPLACE"))
            {
                billingEngine.Disposed += BillingEngine_Disposed_ifMplace;
                billingEngine.AfterInsertItem += BillingEngine_AfterInsertItem_Mplace;
            }
            // The compare lines are loaded first, then moved under the _COMPARE name at the end of
            // their pass, so the table with the original name is left for the base lines.
            foreach (var (xmlLines, isCompare) in new[] { (billingCompareRequest.xmlLinesCompare, true), (billingCompareRequest.xmlLinesBase, false) }) // IMPORTANT : KEEP THIS ORDER !
            {
                var dataSetLines = Api.DataSetFromXmlString(xmlLines);
                // XML that cannot be parsed, or that has no table, restores the document and the
                // saved lines before returning the error.
                if (dataSetLines == null || dataSetLines.Tables.Count == 0)
                {
                    billingEngine.DataSet.RejectChanges();
                    if (initialTableLignes != null)
                        billingEngine.LIGNES.Merge(initialTableLignes);
                    billingEngine.LIGNES.AcceptChanges();
                    return new BillingCompareResponseFromMarshalledMercator
                        { ret = "ERROR:Invalid added lines table!" };
                }

                foreach (DataRow addedRow in dataSetLines.Tables[0].Rows)
                {
                    int newIx = billingEngine.AppendLine();
                    // The first merge copies every column except ID_ARTICLE and the quantity
                    // column, so that InsertItem receives a line that is already filled but has no
                    // article yet.
                    Api.DataRowMerge(billingEngine.LIGNES.Rows[newIx], addedRow,
                        true, new[] { "ID_ARTICLE", billingEngine.VarQ },
                        false, true);
                    if (addedRow["ID_ARTICLE"].ToString() != "")
                    {
                        // The single quotes in the article id are doubled so that the
                        // DataTable.Select filter stays valid.
                        var sameArticleRows = billingEngine.LIGNES.Select("ID_ARTICLE = '" + addedRow["ID_ARTICLE"].ToString()!.Replace("'", "''") + "'");
                        // When a line with the same article already exists, InsertItem takes that
                        // row as its source; otherwise it uses the article id, together with the
                        // incoming quantity in both cases.
                        if (sameArticleRows.Length > 0)
                        {
                            if (!billingEngine.InsertItem(sameArticleRows[0],
                                billingEngine.LIGNES.Rows[newIx], 
                                Convert.ToDouble(addedRow[billingEngine.VarQ]),
                                true, true, true, true, true, true))
                            {
                                billingEngine.DataSet.RejectChanges();
                                if (initialTableLignes != null)
                                    billingEngine.LIGNES.Merge(initialTableLignes);
                                billingEngine.LIGNES.AcceptChanges();
                                return new BillingCompareResponseFromMarshalledMercator
                                    { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Add Line", "Lijn Bijvoegen", "Ajouter Ligne") + " = " + addedRow["ID_ARTICLE"].ToString()
                                                                    + " : " + billingEngine.LastError };
                            }
                        }
                        else
                        {
                            if (!billingEngine.InsertItem(addedRow["ID_ARTICLE"].ToString(),
                                billingEngine.LIGNES.Rows[newIx], Convert.ToDouble(addedRow[billingEngine.VarQ]),
                                true, true, true, true, true, true))
                            {
                                billingEngine.DataSet.RejectChanges();
                                if (initialTableLignes != null)
                                    billingEngine.LIGNES.Merge(initialTableLignes);
                                billingEngine.LIGNES.AcceptChanges();
                                return new BillingCompareResponseFromMarshalledMercator
                                    { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Add Line", "Lijn Bijvoegen", "Ajouter Ligne") + " = " + addedRow["ID_ARTICLE"].ToString()
                                                                    + " : " + billingEngine.LastError };
                            }
                        }
                    }
                    // The second merge copies the incoming values again, quantity included, over
                    // whatever InsertItem filled; only ID_ARTICLE stays as InsertItem set it.
                    Api.DataRowMerge(billingEngine.LIGNES.Rows[newIx], addedRow, true, new[] { "ID_ARTICLE" },
                        false, true);
                }
                // liaison is set to true for a line when some other line points to its dl_id
                // through dl_id_lien, or through dl_id_lie2 when that column exists.
                if (billingEngine.LIGNES.Columns.Contains("liaison")
                    && !billingEngine.LIGNES.Columns.Contains("dl_id_lie2"))
                {
                    foreach (DataRow dr in billingEngine.LIGNES.Rows)
                        dr["liaison"] = billingEngine.LIGNES.RowsEnumerable()
                            .Any(p => p["dl_id_lien"].Equals(dr["dl_id"]));
                }
                else if (billingEngine.LIGNES.Columns.Contains("liaison")
                    &&       billingEngine.LIGNES.Columns.Contains("dl_id_lie2"))
                {
                    foreach (DataRow dr in billingEngine.LIGNES.Rows)
                        dr["liaison"] = billingEngine.LIGNES.RowsEnumerable()
                            .Any(p => p["dl_id_lien"].Equals(dr["dl_id"]) || p["dl_id_lie2"].Equals(dr["dl_id"]));
                }

                if (isCompare)
                {
                    if (billingEngine.DataSet.Tables.Contains(billingEngine.LIGNES.TableName + "_COMPARE"))
                        billingEngine.DataSet.Tables.Remove(billingEngine.LIGNES.TableName + "_COMPARE");
                    // Clone copies only the table structure: the filled table is renamed with the
                    // _COMPARE suffix, and the empty clone is added under the original name.
                    var dtLIGNES = billingEngine.LIGNES.Clone();
                    billingEngine.LIGNES.TableName += "_COMPARE";
                    billingEngine.DataSet.Tables.Add(dtLIGNES);
                }
            }

            // On failure, the same restore runs as on success below: the changes are rejected, the
            // original lines are merged back and accepted, so the engine holds the same data as
            // before the compare.
            if (!billingEngine.Compare(out List<MercatorPenguin.BillingCompareDescriptor> descriptors))
            {
                billingEngine.DataSet.RejectChanges();
                if (initialTableLignes != null)
                    billingEngine.LIGNES.Merge(initialTableLignes);
                billingEngine.LIGNES.AcceptChanges();
                return new BillingCompareResponseFromMarshalledMercator
                    { ret = "ERROR:" + billingEngine.LastError };
            }
            billingEngine.DataSet.RejectChanges();
            if (initialTableLignes != null)
                billingEngine.LIGNES.Merge(initialTableLignes);
            billingEngine.LIGNES.AcceptChanges();
            billingCompareDescriptors = descriptors;
        }                    
        // compareDescriptors is filled only on success; every error path above returns only ret.
        return new BillingCompareResponseFromMarshalledMercator {
            compareDescriptors = billingCompareDescriptors, 
            cle1Lib = cle1Lib, 
            KEEP_COMP0 = KEEP_COMP0,
            uniqueIdForExtApp = uniqueIdForExtApp };
    }

}
