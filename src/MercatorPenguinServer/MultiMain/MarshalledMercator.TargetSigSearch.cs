/*
 * Answers a lookup request against one module's data and returns the matching rows, plus further
 * result sets, as a DataSet. TargetSigSearch logs the user in and resolves the module's search
 * object. For an external application it also reuses or opens a BillingEngine, and it lets the
 * module decode the search key. It then narrows the search by rewriting the request's key,
 * complWhere and reqSql2 according to the module and the reqSql2 prefix. It runs the module
 * search, bulk-loads the hits into #targetSigTmp and executes one composed SQL batch over them.
 * The request object is mutated throughout, so each rewrite must come before the search and the
 * batch that read it.
 */
using System.Collections.Generic;
using System;
using System.Data;
using System.Reflection;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Xml.Schema;
using MercatorApi;
using MercatorUi;
using MercatorUi.Sig;
using MercatorExtensions;
using MercatorUi.Interfaces;
using MercatorUi.Engine.Gescom;
using Billing = MercatorUi.Engine.Gescom.Billing;
using MercatorPenguinServer.MultiMain;

namespace MercatorPenguinServer.MultiMain
{
    public partial class MarshalledMercator : IDisposable
    {

        /// <summary>
        /// On failure the response carries error. On success, ds holds an id/lib table for the hits
        /// first, then any result sets produced by the reqSql2 text appended to the batch.
        /// uniqueIdForExtApp is filled only when this call created a new BillingEngine.
        /// </summary>
        public TargetSigSearchResponseFromMarshalledMercator TargetSigSearch(TargetSigSearchRequestForMarshalledMercator targetSigSearchRequest)
        {
            // Can still reach the caller on a successful search, since addBillingLinesInfo and
            // addBillingPiedInfo report through it and it is returned alongside ds.
            string error = null;
            string uniqueIdForExtApp = null;
            // These flags record which reqSql2 prefix branch ran. serialsSearch, inventorySearch
            // and ptSearch later decide whether addExtraInfo is applied, and withSpecificLot
            // triggers removal of lot-tracked articles from the temp table.
            bool serialsSearch = false;
            bool inventorySearch = false;
            bool ptSearch = false;
            // serialsRequired and lotsRequired are read from params2 only in the
            // InventoryInsertItem branch; elsewhere they stay false.
            bool serialsRequired = false;
            bool lotsRequired = false;
            bool withSpecificLot = false;

            // A non-null login result is an error text; the request stops here and returns it
            // prefixed with "Login: ".
            var loginUserResult = mercatorMain.LoginForMercatorPenguinServer(targetSigSearchRequest.idUser);
            if (loginUserResult != null)
                return new TargetSigSearchResponseFromMarshalledMercator { error = "Login: " + loginUserResult };

            // Enum.Parse throws when smodule does not name a _SigEnum member, so the module name
            // sent by the caller must match a member name exactly.
            var sigEnum = (_SigEnum)Enum.Parse(typeof(_SigEnum), targetSigSearchRequest.smodule);
            var sig = _SigsStatic.SigByModule(sigEnum);
            bool fastInit = false;

            // be stays null unless the caller sends uniqueIdForExtAppIn. Later blocks that use the
            // engine first check be, fastInit or that id.
            BillingEngine be = null;
            if (targetSigSearchRequest.uniqueIdForExtAppIn != null)
            {
                // An engine already registered under this id is reused as it is, without the open
                // and read-only checks below. The cast fails if the registered engine is not a
                // BillingEngine.
                if (Globals.EnginesUsedByExtApp.TryGetValue(targetSigSearchRequest.uniqueIdForExtAppIn, out IEngine engine))
                    be = (BillingEngine)engine;
                else
                {
                    // billingTypeVA must name a TypeVAEnum member, otherwise Enum.Parse throws
                    // before any engine is opened.
                    var typeVA = (Billing.TypeVAEnum)Enum.Parse(typeof(Billing.TypeVAEnum), targetSigSearchRequest.billingTypeVA);
                    // Without billingDocs, an empty billingId creates a new document and a set one
                    // opens the existing document. With billingDocs, the first entry is opened
                    // here and the others are merged further down.
                    if (targetSigSearchRequest.billingDocs == null || targetSigSearchRequest.billingDocs.Count == 0)
                        be = string.IsNullOrEmpty(targetSigSearchRequest.billingId)
                            ? BillingEngine.InitNew(typeVA, targetSigSearchRequest.billingType, targetSigSearchRequest.billingJournal)
                            : BillingEngine.InitExisting(typeVA, targetSigSearchRequest.billingType, targetSigSearchRequest.billingId, targetSigSearchRequest.billingJournal, targetSigSearchRequest.billingPiece);
                    else
                        be = BillingEngine.InitExisting(typeVA, targetSigSearchRequest.billingType, targetSigSearchRequest.billingDocs[0].billingId, targetSigSearchRequest.billingDocs[0].billingJournal, targetSigSearchRequest.billingDocs[0].billingPiece);

                    // A null DataSet means the document could not be opened. The engine's
                    // LastError goes to the log, and the caller gets the message matching
                    // Globals.Langue among the four translations. The engine is disposed because
                    // nothing else refers to it yet.
                    if (be.DataSet == null)
                    {
                        log($"TargetSigSearch : BillingEngine {targetSigSearchRequest.billingJournal} {targetSigSearchRequest.billingPiece} cannot be open : " + be.LastError);
                        error = Api.Iif_langue(Globals.Langue,
                            "Dieses Dokument wird nicht mehr bearbeitet!",
                            "This document is no longer being edited!",
                            "Dit document wordt niet meer bewerkt!",
                            "Ce document n'est plus en cours d'édition !");
                        be.Dispose();
                        return new TargetSigSearchResponseFromMarshalledMercator { error = error };
                    }

                    // A read-only document is refused unless ReadOnlyButTransformUpAllowed is set;
                    // the caller gets the same localised message and the engine is disposed.
                    if (be.ReadOnly && !be.ReadOnlyButTransformUpAllowed)
                    {
                        log($"TargetSigSearch : BillingEngine {targetSigSearchRequest.billingJournal} {targetSigSearchRequest.billingPiece} cannot be open : readonly");
                        error = Api.Iif_langue(Globals.Langue,
                            "Dieses Dokument wird nicht mehr bearbeitet!",
                            "This document is no longer being edited!",
                            "Dit document wordt niet meer bewerkt!",
                            "Ce document n'est plus en cours d'édition !");
                        be.Dispose();
                        return new TargetSigSearchResponseFromMarshalledMercator { error = error };
                    }

                    // fastInit marks an engine created by this call; an engine found in
                    // EnginesUsedByExtApp leaves it false.
                    fastInit = true;
                }
            }

            string idMPlace = null;
            // Requests sharing one registered engine are serialised on that engine. When be is
            // null a fresh object is locked, so no other call is held back.
            lock (be ?? new object())   // be peut-être null ET dont moi aussi
            {
                // Only a newly created engine has its UniqueIdForExtApp returned and gets an
                // EngineCloser in Tag. The closer is built from the caller's
                // autoCloseBillingEngine flag and this class's log method.
                if (fastInit)
                {
                    uniqueIdForExtApp = be.UniqueIdForExtApp;
                    be.Tag = new EngineCloser(be, targetSigSearchRequest.autoCloseBillingEngine,
                        new EngineCloser.GenericDelegateVoid1String(log));
                }

                // BillingEngine
                // En transfert avec plusieurs billings, cette transformation doit être avant, afin que les contraintes soient OK (notamment quand on a un 2ème billing qui utilise le dépot destination)
                // Mais pas avant le if@context
                if (be != null && !string.IsNullOrEmpty(targetSigSearchRequest.billingTargetSequence))
                {
                    // On change la séquence, car elle peut être différente pour chaque document à transferer fusionner
                    string transformError = be.Transform(targetSigSearchRequest.billingTargetSequence);
                    // A non-empty text from Transform aborts the search; the engine is disposed
                    // before the message is returned.
                    if (!string.IsNullOrEmpty(transformError))
                    {
                        log("TargetSigSearch : " + transformError);
                        be.Dispose();
                        return new TargetSigSearchResponseFromMarshalledMercator { error = transformError };
                    }

                    // Puis on met les autres documents en attente qui vont fusionner
                    if (targetSigSearchRequest.billingDocs.Count > 1)
                    {
                        // Works on a copy so the request's billingDocs list is left intact; the
                        // first entry is the document already opened in be and must not be merged
                        // again.
                        var otherDocs = new List<BillingDoc>();
                        otherDocs.AddRange(targetSigSearchRequest.billingDocs);
                        // List.Remove scans from the start and stops at the first match, so
                        // passing otherDocs[0] removes index 0.
                        otherDocs.Remove(otherDocs[0]);
                        // The remaining documents are merged into be by
                        // transformToExistingBilling; a non-blank result is treated as an error
                        // and sent back to the caller.
                        string mergeError = transformToExistingBilling(be, targetSigSearchRequest.billingType, otherDocs);
                        if (!string.IsNullOrWhiteSpace(mergeError))
                        {
                            log("TargetSigSearch : " + mergeError);
                            return new TargetSigSearchResponseFromMarshalledMercator { error = mergeError };
                        }
                    }
                }

                // Le @context contient Mmode_recherche et Mmodule (E_EncodagePrinc ou E_EncodageLignes)
                string context = null;
                // context takes the first character of params2["@context"] and contextSigMode
                // takes the rest. Both stay null if the decoding hook is missing, which later lets
                // the linked-article query run.
                string contextSigMode = null;
                // Set only when the decoding hook returns something. Its Key replaces the search
                // key, and its ExtraInfo later fills plusValues and, for inventory, supplies the
                // lot id.
                PenguinServerDecodingSearchKeyEventArgsForJson decodingSearchKeyArgs = null;

                // The hook is looked up by reflection on the runtime type of the module object,
                // among public instance methods. When it is absent the search still runs with the
                // key unchanged.
                var decodingSearchKey2Method = sig.GetType().GetMethod("OnPenguinServerDecodingSearchKey2", BindingFlags.Instance | BindingFlags.Public);
                if (decodingSearchKey2Method == null)
                    log("TargetSigSearch : method OnPenguinServerDecodingSearchKey2 not found in MercatorUi.Sig.Sig. Please update this Mercator!");
                else
                {
                    // Comparing with true turns a null params2 into false instead of throwing. The
                    // value must also be non-empty, since Substring(0, 1) needs at least one
                    // character.
                    if ((targetSigSearchRequest.params2?.ContainsKey("@context")==true) &&
                        (!string.IsNullOrEmpty(targetSigSearchRequest.params2["@context"].ToString())))
                    {
                        // Example: an @context value of "Pxyz" gives context "P" and
                        // contextSigMode "xyz". A one-character value gives an empty
                        // contextSigMode.
                        context = targetSigSearchRequest.params2["@context"].ToString().Substring(0, 1);
                        contextSigMode = targetSigSearchRequest.params2["@context"].ToString().Substring(1);
                    }
                    else
                    {
                        // Without @context the hook receives "?" as context and "Other" as mode.
                        context = "?";
                        contextSigMode = "Other";
                    }

                    // Le paramètre sigMode me permet maintenant de rediriger mon "E_EncodagePrinc" vers un E_EncodageLignes_PorteOuvertureBillingEngine ou vers un E_EncodageLignes_EncodageGeneral(Sql)
                    // selon le choix de l'utilisateur dans son Settings
                    var decodingSearchKey2Json = decodingSearchKey2Method.Invoke(sig, [targetSigSearchRequest.key, contextSigMode, be, context, targetSigSearchRequest.defaultValues]);
                    // The hook gets the key, the mode, the engine (possibly null), the context
                    // character and defaultValues, in that order. A null return leaves the key as
                    // sent.
                    if (decodingSearchKey2Json != null)
                    {
                        // The returned object's ToString() is parsed as JSON, and the decoded Key
                        // overwrites the request key for every step below.
                        decodingSearchKeyArgs = Api.JsonConvertDeserializeObject<PenguinServerDecodingSearchKeyEventArgsForJson>(decodingSearchKey2Json.ToString());
                        targetSigSearchRequest.key = decodingSearchKeyArgs.Key;
                    }
                }

                // @context is removed here because each remaining params2 entry is later bound as
                // a SQL parameter of the final batch.
                if (targetSigSearchRequest.params2?.ContainsKey("@context")==true) targetSigSearchRequest.params2.Remove("@context");


                // For the article module, the key may be resolved to a single article id before
                // the generic search, either by a barcode column or by exact id.
                if (sigEnum == _SigEnum.STOCK)
                {
                    // With CHECK_SER other than "3", an inventory insert drops the exact text "and
                    // (S_SERIE=0)" from complWhere; any other spelling or spacing of that
                    // condition stays in place.
                    if (targetSigSearchRequest.reqSql2?.StartsWith("InventoryInsertItem")==true && Globals.Params["CHECK_SER"] != "3")
                        targetSigSearchRequest.complWhere = targetSigSearchRequest.complWhere.Replace("and (S_SERIE=0)", "");

                    var sigStock = (SigStock)_SigsStatic.SigByModule(_SigEnum.STOCK);

                    // Cas ou le paramètre Utilisateur OUVRE_DEPT est utilisé
                    var stockWhere = string.IsNullOrEmpty(targetSigSearchRequest.complWhere) ? "" : $" and ({targetSigSearchRequest.complWhere})";
                    // stockWhere is built from complWhere and the filters below, and it feeds only
                    // the two pre-selection queries of this block; the main search receives
                    // complWhere. The dept filter needs a non-empty user dept and a <Letter1>_DEPT
                    // field, and passes the dept through Api.UnquoteSql into dbo.is_dept_visible.
                    if (Globals.CurrentUser["dept"].ToString() != "" && sigStock.FieldList.ContainsKey(sigStock.Letter1 + "_DEPT"))
                        stockWhere += $" and (dbo.is_dept_visible('{Api.UnquoteSql(Globals.CurrentUser["dept"].ToString())}',{sigStock.Letter1.ToLower()}_dept)=1)";

                    // Cas ou il ne peut pas voir tous les articles à cause de son niveau
                    // Ne concerne que les articles, pas les autres sig
                    if (Convert.ToInt32(Globals.CurrentUser["niveau"]) < 99 && sigStock.FieldList.ContainsKey("S_NIVEAU"))
                        stockWhere += $" and (s_niveau<={Globals.CurrentUser["niveau"].ToString()})";

                    // Limiter aux articles autorisés dans le dépot courant
                    string idDepot = null;
                    // The depot comes from the engine's PIEDS row when there is an engine,
                    // otherwise from params2["@id_depot"]. An empty depot adds no filter.
                    if (be != null)
                        idDepot = be.PIEDS["id_depot"].ToString();
                    else if (targetSigSearchRequest.params2?.ContainsKey("@id_depot")==true)
                        idDepot = targetSigSearchRequest.params2["@id_depot"].ToString();
                    // An article passes when s_depots is empty or contains the depot id anywhere
                    // in its text, since charindex is a substring match.
                    if (!string.IsNullOrEmpty(idDepot) && sigStock.FieldList.ContainsKey(sigStock.Letter1+"_DEPOTS"))
                        stockWhere += $" and ((s_depots='') or (charindex('{Api.UnquoteSql(idDepot)}',s_depots)>0))";

                    // N_BARCODE=1/2/3 et non additif. On le fait en dernier et on n'exécute pas la recherche habituelle dans ce cas
                    if (Globals.Params["N_BARCODE"] == "1" || Globals.Params["N_BARCODE"] == "2" || Globals.Params["N_BARCODE"] == "3")
                    {
                        // N_BARCODE "1", "2" or "3" picks column s_cle1, s_cle2 or s_cle3. Only
                        // articles with s_sommeil=0 count, and only the first match is taken.
                        var preSelectSql = @$"if exists(select * from STOCK (NOLOCK) where (s_cle{Globals.Params["N_BARCODE"]}=@key) and (s_sommeil=0){stockWhere}) 
    select top 1 s_id as id_art from STOCK (NOLOCK) where (s_cle{Globals.Params["N_BARCODE"]}=@key) and (s_sommeil=0){stockWhere}";
                        // The key goes in as a Char parameter. When nothing matches, the if exists
                        // guard makes the batch return no result set, which the Tables.Count check
                        // treats as no match, so the key is kept.
                        var dsPreSelect = Api.Zselect(Globals.RepData, preSelectSql, new MercatorApi.MercatorSqlParam("@key", targetSigSearchRequest.key, SqlDbType.Char));
                        // A null DataSet means the query failed; the cause is logged and the
                        // search continues with the key as it was.
                        if (dsPreSelect == null) log("PreSelect N_BARCODE : " + Api.LastError);
                        if (dsPreSelect != null && dsPreSelect.Tables.Count > 0)
                        {
                            // A match pins the search to that article. complWhere "x" becomes "(x)
                            // and (s_id='A1')", an empty complWhere becomes "(s_id='A1')", and the
                            // key is cleared so complWhere alone drives the search.
                            if (string.IsNullOrEmpty(targetSigSearchRequest.complWhere)) targetSigSearchRequest.complWhere = $"(s_id='{Api.UnquoteSql(dsPreSelect.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            else targetSigSearchRequest.complWhere = "(" + targetSigSearchRequest.complWhere + ") and " + $"(s_id='{Api.UnquoteSql(dsPreSelect.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            // The cleared key also skips the RECH_S_ID lookup below, which needs a
                            // non-empty key.
                            targetSigSearchRequest.key = "";
                        }
                    }

                    // RECH_S_ID
                    if (targetSigSearchRequest.key != "" && Globals.Params["RECH_S_ID"] != "NON")
                    {
                        // Unless RECH_S_ID is "NON", a key equal to an active article id is
                        // resolved the same way and also pins complWhere to that id.
                        var preSelectSql = $@"if exists(select * from STOCK (NOLOCK) where (s_id=@key) and (s_sommeil=0){stockWhere}) 
    select top 1 s_id as id_art from STOCK (NOLOCK) where (s_id=@key) and (s_sommeil=0){stockWhere}";
                        var dsPreSelect = Api.Zselect(Globals.RepData, preSelectSql, new MercatorApi.MercatorSqlParam("@key", targetSigSearchRequest.key, SqlDbType.Char));
                        if (dsPreSelect == null) log("PreSelect RECH_S_ID : " + Api.LastError);
                        if (dsPreSelect != null && dsPreSelect.Tables.Count > 0)
                        {
                            if (string.IsNullOrEmpty(targetSigSearchRequest.complWhere)) targetSigSearchRequest.complWhere = $"(s_id='{Api.UnquoteSql(dsPreSelect.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            else targetSigSearchRequest.complWhere = "(" + targetSigSearchRequest.complWhere + ") and " + $"(s_id='{Api.UnquoteSql(dsPreSelect.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            targetSigSearchRequest.key = "";
                        }
                    }
                }

                // Collects values found while resolving the key (NUM_SERIE, ID_LOT, LIB_LOT,
                // ID_MPLACE and decoded ExtraInfo). They are handed to the enrichment helpers
                // after the final select.
                var plusValues = new Dictionary<string, object>();

                // Runs only for an article search attached to a billing document. It adjusts the
                // document, then replaces reqSql2 with a query that adds availability for the
                // document's depot.
                if (be != null && sigEnum == _SigEnum.STOCK)
                {
                    // TagDateTime is stamped with the current time on each such search.
                    be.TagDateTime = DateTime.Now;

                    // The ForceReadOnlyToFalse entry in ExtendedProperties makes the column unlock
                    // run once per DataSet; running it again would make Add throw on the existing
                    // key.
                    if (be.ReadOnly && !be.DataSet.ExtendedProperties.ContainsKey("ForceReadOnlyToFalse"))
                    {
                        // Cas des ventes, le ReadOnly sert à empêcher les valeurs changées de revenir à leur valeur d'origine si appliquée plusieurs fois
                        // MAIS, on autorise à appuler la même valeur plusieurs fois avec les allègrements, donc on met tous les champs en lecture/écriture
                        foreach (DataTable table in be.DataSet.Tables)
                        {
                            foreach (DataColumn dc in table.Columns) dc.ReadOnly = false;
                        }
                        be.DataSet.ExtendedProperties.Add("ForceReadOnlyToFalse", true);
                    }

                    // ID_MPLACE from paramsForBillingEngine is taken only with the MPLACE option.
                    // It then narrows the serial and lot lookups and selects the ARTMPLACE variant
                    // of the availability query.
                    if (Globals.MercatorOptions.Contains("MPLACE") && targetSigSearchRequest.paramsForBillingEngine?.ContainsKey("ID_MPLACE")==true)
                        idMPlace = targetSigSearchRequest.paramsForBillingEngine["ID_MPLACE"].ToString();

                    // The third party is reapplied only when ID_TIERS differs, after trimming
                    // trailing spaces, from ID_CLI on a sales document or ID_FOU on any other
                    // type.
                    if ((targetSigSearchRequest.paramsForBillingEngine?.ContainsKey("ID_TIERS") == true) &&
                        (targetSigSearchRequest.paramsForBillingEngine["ID_TIERS"].ToString().TrimEnd() != be.PIEDS[
                            be.TypeVA == Billing.TypeVAEnum.V ? "ID_CLI" : "ID_FOU"].ToString().TrimEnd()))
                    {
                        be.ApplyCustomerSupplier(targetSigSearchRequest.paramsForBillingEngine["ID_TIERS"].ToString());
                    }

                    // PlaceValuesInPied runs after ApplyCustomerSupplier, so the footer values
                    // sent in the request are placed last.
                    if (targetSigSearchRequest.paramsForBillingEngine != null) PlaceValuesInPied(be, targetSigSearchRequest.paramsForBillingEngine, true);

                    // numéro de série directement choisi dans la recherche
                    if (Globals.Params["CHECK_SER"] == "3" && be.SerialsRequired && Globals.Params["SEARCH_SER"] == "OUI" && targetSigSearchRequest.key != "")
                    {
                        // The serial lookup needs CHECK_SER "3", SEARCH_SER "OUI", an engine that
                        // requires serials and a non-empty key. It takes the first serial in the
                        // document's depot with an empty dl_id_out.
                        string q2;
                        // With the MPLACE option the query also returns id_mplace, and it is
                        // limited to idMPlace when that is set.
                        if (!Globals.MercatorOptions.Contains("MPLACE"))
                            q2 = $"select top 1 id_art,num_serie from numseries where (num_serie=@lib) and (id_depot=@depot) and (dl_id_out='')";
                        else
                            q2 = "select top 1 numseries.id_art,numseries.num_serie,numseries.id_mplace from numseries left join mplace on (numseries.id_mplace=mplace.m_id) where (numseries.num_serie=@lib) and (numseries.id_depot=@depot) and (dl_id_out='')" +
                                        (!string.IsNullOrEmpty(idMPlace) ? $" and (numseries.id_mplace='{Api.UnquoteSql(idMPlace)}')" : "");

                        // The document's depot and the key are both sent as Char parameters.
                        var dsl2 = Api.Zselect(Globals.RepData, q2,
                            new MercatorApi.MercatorSqlParam("@depot", be.PIEDS["id_depot"], SqlDbType.Char),
                            new MercatorApi.MercatorSqlParam("@lib", targetSigSearchRequest.key, SqlDbType.Char));
                        // dsl2?.Tables[0].Rows.Count is null when dsl2 is null, and null > 0 is
                        // false, so a failed query counts as no match.
                        if (dsl2?.Tables[0].Rows.Count > 0)
                        {
                            plusValues.Add("NUM_SERIE", dsl2.Tables[0].Rows[0]["num_serie"].ToString().TrimEnd());

                            // ID_MPLACE is recorded only when the serial row carries a non-blank
                            // location.
                            if (Globals.MercatorOptions.Contains("MPLACE") && dsl2.Tables[0].Rows[0]["id_mplace"] != DBNull.Value &&
                                !string.IsNullOrWhiteSpace(dsl2.Tables[0].Rows[0]["id_mplace"].ToString()))
                            {
                                plusValues.Add("ID_MPLACE", dsl2.Tables[0].Rows[0]["id_mplace"].ToString().TrimEnd());
                            }

                            if (string.IsNullOrEmpty(targetSigSearchRequest.complWhere))
                                targetSigSearchRequest.complWhere = $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            else
                                targetSigSearchRequest.complWhere = "(" + targetSigSearchRequest.complWhere + ") and " +
                                                                    $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            // Clearing the key also keeps the lot lookup below from running, so
                            // ID_MPLACE cannot be added twice; Dictionary.Add throws on a
                            // duplicate key.
                            targetSigSearchRequest.key = "";
                        }
                    }

                    // numero de lot directement choisi dans la recherche
                    if (be.LotsRequired && Globals.Params["SEARCH_LOT"] == "OUI" && targetSigSearchRequest.key != "")
                    {
                        // The lot lookup takes the first ARTLOT row whose lib equals the key in
                        // the document's depot. It returns the lot id and the label built by
                        // dbo.LIBARTLOT.
                        string q2;
                        if (!Globals.MercatorOptions.Contains("MPLACE"))
                            q2 = "select top 1 id_art,id_lot,dbo.LIBARTLOT(id_lot) as lib_lot from artlot (NOLOCK) WHERE (lib=@lib) and (id_depot=@depot)";
                        else
                            q2 = "select top 1 id_art,id_lot,dbo.LIBARTLOT(id_lot) as lib_lot,id_mplace from artlot (NOLOCK) WHERE (lib=@lib) and (id_depot=@depot)" +
                                            (!string.IsNullOrEmpty(idMPlace) ? $" and (id_mplace='{Api.UnquoteSql(idMPlace)}')" : "");


                        // Criteria returned by the engine's lot sub-engine are appended in
                        // parentheses; a blank result adds nothing.
                        var lotCriteria = be.LotSubEngine.OnAskingLot(LotSubEngine.AskingLotMode.ApplyCritereOnlyIfFirstCritere);
                        if (!string.IsNullOrWhiteSpace(lotCriteria)) q2 = q2 + " and (" + lotCriteria + ")";

                        var dsl2 = Api.Zselect(Globals.RepData, q2,
                            new MercatorApi.MercatorSqlParam("@depot", be.PIEDS["id_depot"], SqlDbType.Char),
                            new MercatorApi.MercatorSqlParam("@lib", targetSigSearchRequest.key, SqlDbType.Char));
                        if (dsl2?.Tables[0].Rows.Count > 0)
                        {
                            plusValues.Add("ID_LOT", dsl2.Tables[0].Rows[0]["id_lot"].ToString().TrimEnd());
                            plusValues.Add("LIB_LOT", dsl2.Tables[0].Rows[0]["lib_lot"].ToString().TrimEnd());

                            if (Globals.MercatorOptions.Contains("MPLACE") && dsl2.Tables[0].Rows[0]["id_mplace"] != DBNull.Value &&
                                !string.IsNullOrWhiteSpace(dsl2.Tables[0].Rows[0]["id_mplace"].ToString()))
                            {
                                plusValues.Add("ID_MPLACE", dsl2.Tables[0].Rows[0]["id_mplace"].ToString().TrimEnd());
                            }

                            if (string.IsNullOrEmpty(targetSigSearchRequest.complWhere))
                                targetSigSearchRequest.complWhere = $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            else
                                targetSigSearchRequest.complWhere = "(" + targetSigSearchRequest.complWhere + ") and " +
                                                                    $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            targetSigSearchRequest.key = "";
                        }
                    }

                    // The caller's reqSql2 survives only as extra columns: "s_poids" becomes
                    // ",s_poids" and replaces %reqSql2ExtraColumns%, right after the dispo__
                    // column of the query built next.
                    string additionalFields = !string.IsNullOrWhiteSpace(targetSigSearchRequest.reqSql2) ? "," + targetSigSearchRequest.reqSql2 : "";
                    // The availability source depends on what was found. A matched lot reads
                    // ARTLOT (dispo minus q_comm_cli). Without a location, DISPO for the depot is
                    // read (dispo minus qv_3). With a location, ARTMPLACE is used when s_mplace=1
                    // and DISPO otherwise; a missing row gives 9999999999.
                    if (plusValues.ContainsKey("ID_LOT"))
                        targetSigSearchRequest.reqSql2 =
                            $"select {sig.FieldsListForSelectRtrimOptimBytes},isnull(artlot.dispo-artlot.q_comm_cli,9999999999) as dispo__ %reqSql2ExtraColumns% from STOCK (NOLOCK) inner join #targetSigTmp on (stock.s_id=#targetSigTmp.s_id) inner join ARTLOT (NOLOCK) on (artlot.id_art=#targetSigTmp.s_id) and (artlot.id_lot='{Api.UnquoteSql(plusValues["ID_LOT"].ToString())}') \r\n";
                    else if (string.IsNullOrEmpty(idMPlace))
                        targetSigSearchRequest.reqSql2 =
                            $"select {sig.FieldsListForSelectRtrimOptimBytes},isnull(dispo.dispo-dispo.qv_3,9999999999) as dispo__ %reqSql2ExtraColumns% from STOCK (NOLOCK) inner join #targetSigTmp on (stock.s_id=#targetSigTmp.s_id) left join DISPO (NOLOCK) on (dispo.id_stock=#targetSigTmp.s_id) and (dispo.id_magasin='{Api.UnquoteSql(be.PIEDS["id_depot"].ToString())}') \r\n";
                    else
                        targetSigSearchRequest.reqSql2 =
                            $"select {sig.FieldsListForSelectRtrimOptimBytes},case when stock.s_mplace=1 then isnull(artmplace.dispo,9999999999) else isnull(dispo.dispo-dispo.qv_3,9999999999) end as dispo__ %reqSql2ExtraColumns% from STOCK (NOLOCK) inner join #targetSigTmp on (stock.s_id=#targetSigTmp.s_id) left join DISPO (NOLOCK) on (dispo.id_stock=#targetSigTmp.s_id) and (dispo.id_magasin='{Api.UnquoteSql(be.PIEDS["id_depot"].ToString())}') left join ARTMPLACE (NOLOCK) on (artmplace.id_art=#targetSigTmp.s_id) and (artmplace.id_mplace='{Api.UnquoteSql(idMPlace)}') \r\n";

                    targetSigSearchRequest.reqSql2 = targetSigSearchRequest.reqSql2.Replace("%reqSql2ExtraColumns%", additionalFields);

                    // The engine may rewrite the query; the rewritten text is used only when
                    // IsReqSql2Modified is set.
                    var handlingReqSql2Args = new BillingEngine.PenguinServerHandlingReqSql2EventArgs(targetSigSearchRequest.smodule, targetSigSearchRequest.reqSql2, targetSigSearchRequest.params2);
                    be.OnPenguinServerHandlingReqSql2(handlingReqSql2Args);
                    if (handlingReqSql2Args.IsReqSql2Modified) targetSigSearchRequest.reqSql2 = handlingReqSql2Args.ReqSql2;

                    // Linked-article rows are appended unless contextSigMode contains "<Picking";
                    // a null contextSigMode also adds them.
                    if (contextSigMode?.Contains("<Picking") != true)
                    {
                        // Sales documents read UTIL_LIENS and all other types read UTIL_LIEN2; a
                        // missing parameter counts as "NON".
                        if (!Globals.Params.TryGetValue(be.TypeVAP == Billing.TypeVAPEnum.Vente ? "UTIL_LIENS" : "UTIL_LIEN2", out var utilLiens))
                            utilLiens = "NON";
                        // Format fills {0} with CHGE_LIENS, {1} with the column prefix ven, ach or
                        // prod, and {2} with the language. For a sale, behavior is 1 when ven=1, 2
                        // when ven2=1 and 3 otherwise. With links off, the else branch still
                        // returns an empty result set with the same columns, keeping the table
                        // count unchanged.
                        targetSigSearchRequest.reqSql2 += string.Format(@"declare @CHGE_LIENS bit 
select @CHGE_LIENS=case when '{0}'='OUI' then 1 else 0 end 
if '" + utilLiens + @"'='OUI' 
	select rtrim(a.id_art) as id_art,rtrim(a.id_lien) as id_lien,a.q,a.pr,@CHGE_LIENS as chge_liens,case when a.{1}=1 then 1 when a.{1}2=1 then 2 else 3 end as behavior,case when a.{1}=1 then '' else isnull(dbo.LIBTARGETSIG_STOCK(a.id_lien,'{2}'),'?') end as lib from ARTLIENS a (NOLOCK) inner join #targetSigTmp on (a.id_art=#targetSigTmp.s_id) where (a.{1}=1) or (a.{1}2=1) or (a.{1}3=1) order by suite 
else 
	select id_art,id_lien,q,pr,@CHGE_LIENS as chge_liens,0 as behavior,'' as lib from ARTLIENS where 1=0 

",
                            Globals.Params["CHGE_LIENS"],
                            be.TypeVAP == Billing.TypeVAPEnum.Vente ? "ven" : (be.TypeVAP == Billing.TypeVAPEnum.Achat ? "ach" : "prod"),
                            Globals.Langue);
                    }
                }
                else if (targetSigSearchRequest.reqSql2?.StartsWith("TransferInsertItem")==true) // ex transfert de stock
                {
                    // This branch has no engine and no depot, so the serial and lot lookups search
                    // all depots. SerialsRequired and LotsRequired, written without @, must be
                    // present in params2 since they are read without a ContainsKey check.
                    serialsSearch = true;

                    // numéro de série directement choisi dans la recherche
                    if (Globals.Params["CHECK_SER"] == "3" &&
                        Convert.ToBoolean(targetSigSearchRequest.params2["SerialsRequired"]) &&
                        Globals.Params["SEARCH_SER"] == "OUI" && targetSigSearchRequest.key != "")
                    {
                        // Takes the first serial with an empty dl_id_out anywhere, matched on the
                        // key.
                        var q2 = $"select top 1 id_art,num_serie from numseries where (num_serie=@lib) and (dl_id_out='')";
                        var dsl2 = Api.Zselect(Globals.RepData, q2, new MercatorApi.MercatorSqlParam("@lib", targetSigSearchRequest.key, SqlDbType.Char));
                        if (dsl2?.Tables[0].Rows.Count > 0)
                        {
                            plusValues.Add("NUM_SERIE", dsl2.Tables[0].Rows[0]["num_serie"].ToString().TrimEnd());
                            if (string.IsNullOrEmpty(targetSigSearchRequest.complWhere))
                                targetSigSearchRequest.complWhere = $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            else
                                targetSigSearchRequest.complWhere = "(" + targetSigSearchRequest.complWhere + ") and " +
                                                                    $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            // The cleared key skips the lot lookup below.
                            targetSigSearchRequest.key = "";
                        }
                    }

                    // numero de lot directement choisi dans la recherche
                    if (Convert.ToBoolean(targetSigSearchRequest.params2["LotsRequired"]) &&
                        Globals.Params["SEARCH_LOT"] == "OUI" && targetSigSearchRequest.key != "")
                    {
                        // Lot lookup by label across all depots, first match only.
                        var q2 = "select top 1 id_art,id_lot,dbo.LIBARTLOT(id_lot) as lib_lot from artlot (NOLOCK) where (lib=@lib)";
                        var dsl2 = Api.Zselect(Globals.RepData, q2, new MercatorApi.MercatorSqlParam("@lib", targetSigSearchRequest.key, SqlDbType.Char));
                        if (dsl2?.Tables[0].Rows.Count > 0)
                        {
                            plusValues.Add("ID_LOT", dsl2.Tables[0].Rows[0]["id_lot"].ToString().TrimEnd());
                            plusValues.Add("LIB_LOT", dsl2.Tables[0].Rows[0]["lib_lot"].ToString().TrimEnd());

                            if (string.IsNullOrEmpty(targetSigSearchRequest.complWhere))
                                targetSigSearchRequest.complWhere = $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            else
                                targetSigSearchRequest.complWhere = "(" + targetSigSearchRequest.complWhere + ") and " +
                                                                    $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            targetSigSearchRequest.key = "";
                        }
                    }
                }
                else if (targetSigSearchRequest.reqSql2?.StartsWith("InventoryInsertItem")==true)
                {
                    // Serial and lot lookups here search only the depot given in
                    // params2["@id_depot"], which must be present.
                    inventorySearch = true;

                    // The flag keys differ: "@SerialsRequired" carries the @ and "LotsRequired"
                    // does not. Both stay false when absent.
                    if (targetSigSearchRequest.params2.ContainsKey("@SerialsRequired"))
                        serialsRequired = Convert.ToBoolean(targetSigSearchRequest.params2["@SerialsRequired"]);

                    // numéro de série directement choisi dans la recherche
                    if (serialsRequired && Globals.Params["SEARCH_SER"] == "OUI" && targetSigSearchRequest.key != "")
                    {
                        // The serial lookup needs SEARCH_SER "OUI" but, unlike the other branches,
                        // not CHECK_SER "3".
                        var q2 = $"select top 1 id_art,num_serie from numseries where (num_serie=@lib) and (id_depot=@depot) and (dl_id_out='')";
                        var dsl2 = Api.Zselect(Globals.RepData, q2, new MercatorApi.MercatorSqlParam("@lib", targetSigSearchRequest.key, SqlDbType.Char),
                            new MercatorApi.MercatorSqlParam("@depot", targetSigSearchRequest.params2["@id_depot"], SqlDbType.Char));
                        if (dsl2?.Tables[0].Rows.Count > 0)
                        {
                            plusValues.Add("NUM_SERIE", dsl2.Tables[0].Rows[0]["num_serie"].ToString().TrimEnd());
                            if (string.IsNullOrEmpty(targetSigSearchRequest.complWhere))
                                targetSigSearchRequest.complWhere = $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            else
                                targetSigSearchRequest.complWhere = "(" + targetSigSearchRequest.complWhere + ") and " +
                                                                    $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            targetSigSearchRequest.key = "";
                        }
                    }

                    if (targetSigSearchRequest.params2.ContainsKey("LotsRequired"))
                        lotsRequired = Convert.ToBoolean(targetSigSearchRequest.params2["LotsRequired"]);

                    // idMPlace set here also drives the location filter of the lot query below.
                    if (Globals.MercatorOptions.Contains("MPLACE") && targetSigSearchRequest.params2.ContainsKey("@id_mplace"))
                        idMPlace = targetSigSearchRequest.params2["@id_mplace"].ToString();

                    // numero de lot directement choisi dans la recherche
                    if (lotsRequired && Globals.Params["SEARCH_LOT"] == "OUI" && targetSigSearchRequest.key != "")
                    {
                        string q2;
                        if (!Globals.MercatorOptions.Contains("MPLACE"))
                            q2 = "select top 1 id_art,id_lot,dbo.LIBARTLOT(id_lot) as lib_lot from artlot (NOLOCK) WHERE (lib=@lib) and (id_depot=@depot)";
                        else
                            q2 = "select top 1 id_art,id_lot,dbo.LIBARTLOT(id_lot) as lib_lot,id_mplace from artlot (NOLOCK) WHERE (lib=@lib) and (id_depot=@depot)" +
                                            (!string.IsNullOrEmpty(idMPlace) ? $" and (id_mplace='{Api.UnquoteSql(idMPlace)}')" : "");


                        var dsl2 = Api.Zselect(Globals.RepData, q2, new MercatorApi.MercatorSqlParam("@lib", targetSigSearchRequest.key, SqlDbType.Char),
                           new MercatorApi.MercatorSqlParam("@depot", targetSigSearchRequest.params2["@id_depot"], SqlDbType.Char));
                        if (dsl2?.Tables[0].Rows.Count > 0)
                        {
                            plusValues.Add("ID_LOT", dsl2.Tables[0].Rows[0]["id_lot"].ToString().TrimEnd());
                            plusValues.Add("LIB_LOT", dsl2.Tables[0].Rows[0]["lib_lot"].ToString().TrimEnd());

                            if (string.IsNullOrEmpty(targetSigSearchRequest.complWhere))
                                targetSigSearchRequest.complWhere = $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            else
                                targetSigSearchRequest.complWhere = "(" + targetSigSearchRequest.complWhere + ") and " +
                                                                    $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            targetSigSearchRequest.key = "";
                        }
                    }
                }
                else if (targetSigSearchRequest.reqSql2?.StartsWith("PtInsertItem")==true)
                {
                    // The production branch looks up serials under CHECK_SER "3", and lots only
                    // when "LOT" is among MercatorOptions; both lookups cover all depots.
                    ptSearch = true;

                    // numéro de série directement choisi dans la recherche
                    if (Globals.Params["CHECK_SER"] == "3" && Globals.Params["SEARCH_SER"] == "OUI" && targetSigSearchRequest.key != "")
                    {
                        var q2 = $"select top 1 id_art,num_serie from numseries where (num_serie=@lib) and (dl_id_out='')";
                        var dsl2 = Api.Zselect(Globals.RepData, q2, new MercatorApi.MercatorSqlParam("@lib", targetSigSearchRequest.key, SqlDbType.Char));
                        if (dsl2?.Tables[0].Rows.Count > 0)
                        {
                            plusValues.Add("NUM_SERIE", dsl2.Tables[0].Rows[0]["num_serie"].ToString().TrimEnd());
                            if (string.IsNullOrEmpty(targetSigSearchRequest.complWhere))
                                targetSigSearchRequest.complWhere = $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            else
                                targetSigSearchRequest.complWhere = "(" + targetSigSearchRequest.complWhere + ") and " +
                                                                    $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            targetSigSearchRequest.key = "";
                        }
                    }

                    if (Globals.MercatorOptions.Contains("LOT") &&
                        Globals.Params["SEARCH_LOT"] == "OUI" && targetSigSearchRequest.key != "")
                    {
                        var q2 = "select top 1 id_art,id_lot,dbo.LIBARTLOT(id_lot) as lib_lot from artlot (NOLOCK) where (lib=@lib)";
                        var dsl2 = Api.Zselect(Globals.RepData, q2, new MercatorApi.MercatorSqlParam("@lib", targetSigSearchRequest.key, SqlDbType.Char));
                        if (dsl2?.Tables[0].Rows.Count > 0)
                        {
                            plusValues.Add("ID_LOT", dsl2.Tables[0].Rows[0]["id_lot"].ToString().TrimEnd());
                            plusValues.Add("LIB_LOT", dsl2.Tables[0].Rows[0]["lib_lot"].ToString().TrimEnd());

                            if (string.IsNullOrEmpty(targetSigSearchRequest.complWhere))
                                targetSigSearchRequest.complWhere = $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            else
                                targetSigSearchRequest.complWhere = "(" + targetSigSearchRequest.complWhere + ") and " +
                                                                    $"(s_id='{Api.UnquoteSql(dsl2.Tables[0].Rows[0]["id_art"].ToString().TrimEnd())}')";
                            targetSigSearchRequest.key = "";
                        }
                    }
                }


                // The last error is cleared first so a null result can be read correctly. Null
                // with a message is a failure. Null or no rows without a message gives an empty
                // DataSet named "ds" holding one empty table.
                Api.SetLastError("");
                var dt = sig.SearchForPenguinServer(targetSigSearchRequest.key, targetSigSearchRequest.complWhere);
                if (dt == null && !string.IsNullOrEmpty(Api.GetLastError()))
                {
                    return new TargetSigSearchResponseFromMarshalledMercator { error = Api.GetLastError() };
                }
                if (dt == null || dt.Rows.Count == 0)
                {
                    var emptyDs = new DataSet("ds");
                    emptyDs.Tables.Add(new DataTable());
                    return new TargetSigSearchResponseFromMarshalledMercator { ds = emptyDs, error = error, uniqueIdForExtApp = uniqueIdForExtApp };
                }

                // When the search returns two columns, the second is dropped before the rows are
                // bulk-copied.
                if (dt.Columns.Count == 2) dt.Columns.RemoveAt(1);
                // recno is a short (Int16) and fixes the order used by "order by t.recno" in the
                // final batch.
                dt.Columns.Add("recno", Type.GetType("System.Int16"));
                short j = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    j++;
                    dr["recno"] = j;
                    // Rows are numbered until maxRows is reached: with 5 rows and maxRows 3, rows
                    // get 1, 2 and 3 and the last two stay null. A maxRows of 0 or less still
                    // keeps the first row, because the check comes after numbering.
                    if (j >= targetSigSearchRequest.maxRows) break;
                }
                // Select returns an array, so rows can be removed from dt while looping over it.
                foreach (var dr in dt.Select("recno is null")) dt.Rows.Remove(dr);

                // The connection is disposed in the finally at the end, on every return below.
                var connection = new MercatorApi.MercatorSqlConnection(Globals.RepData);
                try
                {
                    if (connection.Connection == null) return new TargetSigSearchResponseFromMarshalledMercator { error = Api.GetLastError() };

                    // The temp table, the bulk copy and the final batch share this connection and
                    // transaction, since #targetSigTmp exists only within that SQL Server session.
                    var transaction = connection.Connection.BeginTransaction();
                    try
                    {
                        // BulkDataTable copies dt, recno included, into #targetSigTmp; a false
                        // result returns the API error prefixed with "Bulk : ".
                        if (!Api.BulkDataTable(dt, "#targetSigTmp", connection.Connection, transaction, targetSigSearchRequest.smodule))
                            return new TargetSigSearchResponseFromMarshalledMercator
                            {
                                error = "Bulk : " + Api.GetLastError()
                            };

                        // For inventory, reqSql2 is rebuilt from scratch, keeping only the text
                        // after the prefix as extra columns.
                        if (targetSigSearchRequest.reqSql2?.StartsWith("InventoryInsertItem")==true)
                        {
                            // The lot id comes from the lot lookup or, taking precedence, from the
                            // decoded ExtraInfo["ID_LOT"].
                            string idLot = null;
                            if (plusValues.ContainsKey("ID_LOT") && !string.IsNullOrEmpty(plusValues["ID_LOT"].ToString())) idLot = plusValues["ID_LOT"].ToString();
                            if (decodingSearchKeyArgs != null && decodingSearchKeyArgs.ExtraInfo.ContainsKey("ID_LOT")) idLot = decodingSearchKeyArgs.ExtraInfo["ID_LOT"].ToString();

                            // "InventoryInsertItem" is 19 characters, so Substring(19) keeps what
                            // follows. "InventoryInsertItemstock.s_poids" gives ",stock.s_poids",
                            // and the bare prefix gives an empty string.
                            string extraColumns = targetSigSearchRequest.reqSql2.Substring(19);
                            if (!string.IsNullOrWhiteSpace(extraColumns)) extraColumns = "," + extraColumns;
                            // params2["@date"] is required; its time part is dropped so it can be
                            // compared with DateTime.Today.
                            var date = Convert.ToDateTime(targetSigSearchRequest.params2["@date"]).Date;

                            // Location handling needs the MPLACE option and a non-blank
                            // @id_mplace; @id_mplace is then bound from params2 like the other
                            // parameters.
                            bool withMPlace = Globals.MercatorOptions.Contains("MPLACE") && targetSigSearchRequest.params2.ContainsKey("@id_mplace") &&
                                !string.IsNullOrWhiteSpace(targetSigSearchRequest.params2["@id_mplace"].ToString());

                            // For today's date the current availability is read directly. A search
                            // with a required and known lot reads ARTLOT for that lot through the
                            // %id_lot% placeholder, which is filled further down.
                            if (date == DateTime.Today)
                            {
                                if (lotsRequired && idLot != null)
                                    targetSigSearchRequest.reqSql2 = @$"select {sig.FieldsListForSelectRtrimOptimBytes},stock.s_id as id_art,dbo.XDESIGN_X(stock.s_id) as designatio,stock.s_dpa as dpa,stock.s_pmpa as pmpa,stock.s_prix_rev as prix_rev,artlot.dispo %reqSql2ExtraColumns% 
                                                    from STOCK (NOLOCK) inner join #targetSigTmp on (stock.s_id=#targetSigTmp.s_id)
                                                    inner join ARTLOT (NOLOCK) on (artlot.id_lot='%id_lot%') and (artlot.id_art=stock.s_id) and (artlot.id_depot=@id_depot)".UnIndent(11) +
                                        (!withMPlace ? "" : "\r\nleft join ARTMPLACE (NOLOCK) on (stock.s_id=artmplace.id_art) and (artmplace.id_mplace=@id_mplace) \r\nwhere (case when stock.s_lot=1 then isnull(artlot.id_mplace,'') else isnull(artmplace.id_mplace,'') end = @id_mplace)");
                                else if (withMPlace)
                                    targetSigSearchRequest.reqSql2 = @$"select {sig.FieldsListForSelectRtrimOptimBytes},stock.s_id as id_art,dbo.XDESIGN_X(stock.s_id) as designatio,stock.s_dpa as dpa,stock.s_pmpa as pmpa,stock.s_prix_rev as prix_rev,case when stock.s_mplace = 1 then isnull(artmplace.dispo, 0) else dispo.dispo end as dispo,isnull(artmplace.id_mplace,'') as id_mplace %reqSql2ExtraColumns% 
                                                    from STOCK (NOLOCK) inner join #targetSigTmp on (stock.s_id=#targetSigTmp.s_id)
                                                    inner join DISPO (NOLOCK) on (dispo.id_stock=stock.s_id) and (dispo.id_magasin=@id_depot)
                                                    left join ARTMPLACE (NOLOCK) on (stock.s_id=artmplace.id_art) and (artmplace.id_mplace=@id_mplace)".UnIndent(11);
                                else
                                    targetSigSearchRequest.reqSql2 = @$"select {sig.FieldsListForSelectRtrimOptimBytes},stock.s_id as id_art,dbo.XDESIGN_X(stock.s_id) as designatio,stock.s_dpa as dpa,stock.s_pmpa as pmpa,stock.s_prix_rev as prix_rev,dispo.dispo %reqSql2ExtraColumns% 
                                                    from STOCK (NOLOCK) inner join #targetSigTmp on (stock.s_id=#targetSigTmp.s_id)
                                                    inner join DISPO (NOLOCK) on (dispo.id_stock=stock.s_id) and (dispo.id_magasin=@id_depot)".UnIndent(11);
                            }
                            else
                            {
                                // The location variant filters every movement subquery by
                                // @id_mplace and joins ARTMPLACE in the final select.
                                if (withMPlace)
                                {
                                    // #tableq sums, per article, the movements dated after @date.
                                    // Sales lines add, purchase lines subtract (only when the
                                    // application is Achat or Full), and lignes_d lines subtract.
                                    // Example: current dispo 10, with 3 sold and 5 bought since,
                                    // gives 10 + (3 - 5) = 8.
                                    targetSigSearchRequest.reqSql2 = @"select id_article,sum(qTot) as qTotTot into #tableq from ( 
select id_article,sum(q) as qTot from lignes_v (NOLOCK) inner join pieds_v (NOLOCK) on ((pieds_v.id=lignes_v.id) and (pieds_v.journal=lignes_v.journal) and (pieds_v.piece=lignes_v.piece)) where (id_article is not null) and (type<=2) and (pieds_v.date>@date) and (pieds_v.id_depot=@id_depot) and (lignes_v.id_mplace=@id_mplace) group by id_article 
";

                                    if (Globals.MercatorAppl == MercatorAppl.Achat || Globals.MercatorAppl == MercatorAppl.Full)
                                        targetSigSearchRequest.reqSql2 += @"union all 
select id_article,-sum(q) as qTot from lignes_a (NOLOCK) inner join pieds_a (NOLOCK) on ((pieds_a.id=lignes_a.id) and (pieds_a.journal=lignes_a.journal) and (pieds_a.piece=lignes_a.piece)) where (id_article is not null) and (type<=2) and (pieds_a.date>@date) and (pieds_a.id_depot=@id_depot) and (lignes_a.id_mplace=@id_mplace) group by id_article 
";
                                    targetSigSearchRequest.reqSql2 += @"union all 
select id_art as id_article,-sum(q) as qTot from lignes_d (NOLOCK) where (id_art is not null) and (date>@date) and (id_depot=@id_depot) and (lignes_d.id_mplace=@id_mplace) group by id_art 
) tabletmp 
group by id_article 

";
                                    // #tableq is joined with a left join, so articles without
                                    // later movements add isnull(...,0) and keep the current
                                    // figure; the batch drops #tableq at its end.
                                    if (lotsRequired && idLot != null)
                                        targetSigSearchRequest.reqSql2 += @$"select {sig.FieldsListForSelectRtrimOptimBytes},stock.s_id as id_art,dbo.XDESIGN_X(stock.s_id) as designatio,stock.s_dpa as dpa,stock.s_pmpa as pmpa,stock.s_prix_rev as prix_rev,artlot.dispo + isnull(#tableq.qtottot,0) as dispo %reqSql2ExtraColumns% 
                                                from STOCK (NOLOCK) inner join #targetSigTmp on (stock.s_id=#targetSigTmp.s_id)
                                                inner join ARTLOT (NOLOCK) on (artlot.id_lot='%id_lot%') and (artlot.id_art=stock.s_id) and (artlot.id_depot=@id_depot)
                                                left join ARTMPLACE (NOLOCK) on (stock.s_id=artmplace.id_art) and (artmplace.id_mplace=@id_mplace)
                                                left join #tableq on (stock.s_id=#tableq.id_article)
                                                where (case when stock.s_lot=1 then isnull(artlot.id_mplace,'') else isnull(artmplace.id_mplace,'') end = @id_mplace)
                                            drop table #tableq".UnIndent(11);
                                    else
                                        targetSigSearchRequest.reqSql2 += @$"select {sig.FieldsListForSelectRtrimOptimBytes},stock.s_id as id_art,dbo.XDESIGN_X(stock.s_id) as designatio,stock.s_dpa as dpa,stock.s_pmpa as pmpa,stock.s_prix_rev as prix_rev,(case when stock.s_mplace = 1 then isnull(artmplace.dispo, 0) else dispo.dispo end) + isnull(#tableq.qtottot,0) as dispo,isnull(artmplace.id_mplace,'') as id_mplace %reqSql2ExtraColumns% 
                                                from STOCK (NOLOCK) inner join #targetSigTmp on (stock.s_id=#targetSigTmp.s_id)
                                                inner join DISPO (NOLOCK) on (dispo.id_stock=stock.s_id) and (dispo.id_magasin=@id_depot)
                                                left join ARTMPLACE (NOLOCK) on (stock.s_id=artmplace.id_art) and (artmplace.id_mplace=@id_mplace)
                                                left join #tableq on (stock.s_id=#tableq.id_article)

                                            drop table #tableq".UnIndent(11);
                                }
                                else
                                {
                                    // Same movement totals as above, without location filters.
                                    targetSigSearchRequest.reqSql2 = @"select id_article,sum(qTot) as qTotTot into #tableq from ( 
select id_article,sum(q) as qTot from lignes_v (NOLOCK) inner join pieds_v (NOLOCK) on ((pieds_v.id=lignes_v.id) and (pieds_v.journal=lignes_v.journal) and (pieds_v.piece=lignes_v.piece)) where (id_article is not null) and (type<=2) and (pieds_v.date>@date) and (pieds_v.id_depot=@id_depot) group by id_article 
";

                                    if (Globals.MercatorAppl == MercatorAppl.Achat || Globals.MercatorAppl == MercatorAppl.Full)
                                        targetSigSearchRequest.reqSql2 += @"union all 
select id_article,-sum(q) as qTot from lignes_a (NOLOCK) inner join pieds_a (NOLOCK) on ((pieds_a.id=lignes_a.id) and (pieds_a.journal=lignes_a.journal) and (pieds_a.piece=lignes_a.piece)) where (id_article is not null) and (type<=2) and (pieds_a.date>@date) and (pieds_a.id_depot=@id_depot) group by id_article 
";
                                    targetSigSearchRequest.reqSql2 += @"union all 
select id_art as id_article,-sum(q) as qTot from lignes_d (NOLOCK) where (id_art is not null) and (date>@date) and (id_depot=@id_depot) group by id_art 
) tabletmp 
group by id_article 

";
                                    if (lotsRequired && idLot != null)
                                        targetSigSearchRequest.reqSql2 += @$"select {sig.FieldsListForSelectRtrimOptimBytes},stock.s_id as id_art,dbo.XDESIGN_X(stock.s_id) as designatio,stock.s_dpa as dpa,stock.s_pmpa as pmpa,stock.s_prix_rev as prix_rev,artlot.dispo + isnull(#tableq.qtottot,0) as dispo %reqSql2ExtraColumns% 
                                                from STOCK (NOLOCK) inner join #targetSigTmp on (stock.s_id=#targetSigTmp.s_id)
                                                inner join ARTLOT (NOLOCK) on (artlot.id_lot='%id_lot%') and (artlot.id_art=stock.s_id) and (artlot.id_depot=@id_depot)
                                                left join #tableq on (stock.s_id=#tableq.id_article)

                                            drop table #tableq".UnIndent(11);
                                    else
                                        targetSigSearchRequest.reqSql2 += @$"select {sig.FieldsListForSelectRtrimOptimBytes},stock.s_id as id_art,dbo.XDESIGN_X(stock.s_id) as designatio,stock.s_dpa as dpa,stock.s_pmpa as pmpa,stock.s_prix_rev as prix_rev,dispo.dispo + isnull(#tableq.qtottot,0) as dispo %reqSql2ExtraColumns% 
                                                from STOCK (NOLOCK) inner join #targetSigTmp on (stock.s_id=#targetSigTmp.s_id)
                                                inner join DISPO (NOLOCK) on (dispo.id_stock=stock.s_id) and (dispo.id_magasin=@id_depot)
                                                left join #tableq on (stock.s_id=#tableq.id_article)

                                            drop table #tableq".UnIndent(11);
                                }

                                // With a known lot, each movement subquery is also filtered on
                                // id_lot and the id_mplace filters are removed. Location is then
                                // matched only by the where clause of the final select in the
                                // location variant.
                                if (lotsRequired && idLot != null)
                                    targetSigSearchRequest.reqSql2 = targetSigSearchRequest.reqSql2.Replace("(id_article is not null)", "(id_article is not null) and (id_lot='%id_lot%')")
                                                        .Replace("(id_art is not null)", "(id_art is not null) and (id_lot='%id_lot%')")
                                                        .Replace(" and (lignes_v.id_mplace=@id_mplace)", "")
                                                        .Replace(" and (lignes_a.id_mplace=@id_mplace)", "")
                                                        .Replace(" and (lignes_d.id_mplace=@id_mplace)", "");
                            }

                            // When lots are required but none was identified, withSpecificLot
                            // removes lot-tracked articles before any select. With a lot, %id_lot%
                            // is replaced everywhere by the lot id after Api.UnquoteSql.
                            if (lotsRequired && idLot == null) withSpecificLot = true; else if (lotsRequired && idLot != null) targetSigSearchRequest.reqSql2 = targetSigSearchRequest.reqSql2.Replace("%id_lot%", Api.UnquoteSql(idLot));

                            // Each Replace inserts one column and puts the placeholder back, so
                            // columns come out in call order: serie__, then s_mplace, then the
                            // caller's extra columns from the last Replace. serie__ is
                            // stock.s_serie only when serials are required and the article table
                            // has S_SERIE, otherwise a constant 0 bit.
                            if (!serialsRequired || !_SigsStatic.SigByModule(_SigEnum.STOCK).FieldList.ContainsKey("S_SERIE"))
                                targetSigSearchRequest.reqSql2 = targetSigSearchRequest.reqSql2.Replace("%reqSql2ExtraColumns%", ",cast(0 as bit) as serie__ %reqSql2ExtraColumns%");
                            else
                                targetSigSearchRequest.reqSql2 = targetSigSearchRequest.reqSql2.Replace("%reqSql2ExtraColumns%", ",stock.s_serie as serie__ %reqSql2ExtraColumns%");

                            if (Globals.MercatorOptions.Contains("MPLACE"))
                                targetSigSearchRequest.reqSql2 = targetSigSearchRequest.reqSql2.Replace("%reqSql2ExtraColumns%", ",stock.s_mplace %reqSql2ExtraColumns%");
                            targetSigSearchRequest.reqSql2 = targetSigSearchRequest.reqSql2.Replace("%reqSql2ExtraColumns%", extraColumns);
                        }
                        else if (targetSigSearchRequest.reqSql2?.StartsWith("TransferInsertItem")==true)
                        {
                            // "TransferInsertItem" is 18 characters, so Substring(18) yields the
                            // caller's extra columns; pu is taken from s_pmpa.
                            string extraColumns = targetSigSearchRequest.reqSql2.Substring(18);
                            if (!string.IsNullOrWhiteSpace(extraColumns)) extraColumns = "," + extraColumns;

                            targetSigSearchRequest.reqSql2 = @$"select {sig.FieldsListForSelectRtrimOptimBytes},stock.s_id as id_art,dbo.XDESIGN_X(stock.s_id) as designatio,stock.s_pmpa as pu %reqSql2ExtraColumns% 
                                            from STOCK (NOLOCK) inner join #targetSigTmp on (stock.s_id=#targetSigTmp.s_id)".UnIndent(11);

                            // Here s_mplace is inserted before serie__, so the column order
                            // differs from the inventory query.
                            if (Globals.MercatorOptions.Contains("MPLACE"))
                                targetSigSearchRequest.reqSql2 = targetSigSearchRequest.reqSql2.Replace("%reqSql2ExtraColumns%", ",stock.s_mplace %reqSql2ExtraColumns%");

                            // SerialsRequired is read again here without a ContainsKey check.
                            if (_SigsStatic.SigByModule(_SigEnum.STOCK).FieldList.ContainsKey("S_SERIE") && Convert.ToBoolean(targetSigSearchRequest.params2["SerialsRequired"]))
                                targetSigSearchRequest.reqSql2 = targetSigSearchRequest.reqSql2.Replace("%reqSql2ExtraColumns%", ",stock.s_serie as serie__ %reqSql2ExtraColumns%");
                            else
                                targetSigSearchRequest.reqSql2 = targetSigSearchRequest.reqSql2.Replace("%reqSql2ExtraColumns%", ",cast(0 as bit) as serie__ %reqSql2ExtraColumns%");

                            targetSigSearchRequest.reqSql2 = targetSigSearchRequest.reqSql2.Replace("%reqSql2ExtraColumns%", extraColumns);
                        }
                        else if (targetSigSearchRequest.reqSql2?.StartsWith("PtInsertItem")==true)
                        {
                            // "PtInsertItem" is 12 characters. This query returns only the module
                            // fields, id_art and designation, plus the extra columns.
                            string extraColumns = targetSigSearchRequest.reqSql2.Substring(12);
                            if (!string.IsNullOrWhiteSpace(extraColumns)) extraColumns = "," + extraColumns;

                            targetSigSearchRequest.reqSql2 = @$"select {sig.FieldsListForSelectRtrimOptimBytes},stock.s_id as id_art,dbo.XDESIGN_X(stock.s_id) as designatio %reqSql2ExtraColumns% 
                                            from STOCK (NOLOCK) inner join #targetSigTmp on (stock.s_id=#targetSigTmp.s_id)".UnIndent(11);

                            targetSigSearchRequest.reqSql2 = targetSigSearchRequest.reqSql2.Replace("%reqSql2ExtraColumns%", extraColumns);
                        }

                        // The designation function follows the language: dbo.XDESIGN_X becomes
                        // dbo.XDESIGN_ followed by Globals.Langue. This applies to whatever
                        // reqSql2 reached this point, including text sent unchanged by the caller.
                        if (!string.IsNullOrEmpty(targetSigSearchRequest.reqSql2)) targetSigSearchRequest.reqSql2 = targetSigSearchRequest.reqSql2.Replace("dbo.XDESIGN_X",
                            "dbo.XDESIGN_" + MercatorUi.Globals.Langue.ToString());

                        // The warning column needs a string <Letter1>_WARNING field, and it brings
                        // an inner join back to the module table.
                        var hasWarning = sig.FieldList.ContainsKey(sig.Letter1 + "_WARNING") && sig.FieldList[sig.Letter1 + "_WARNING"].IsString;
                        // The batch first returns the hits in recno order, with id and with lib
                        // from dbo.LIBTARGETSIG_<module> ('?' when null). Then come any result
                        // sets from reqSql2, and finally #targetSigTmp is dropped.
                        string selectSql = $@"select rtrim(t.{sig.Letter1}_id) as id,isnull(dbo.LIBTARGETSIG_{targetSigSearchRequest.smodule}(t.{sig.Letter1}_id,'{Globals.Langue}'),'?') as lib{
                            (hasWarning ? $",{sig.Letter1.ToLower()}_warning as warning" : "")} from #targetSigTmp t{
                            (hasWarning ? $" inner join {targetSigSearchRequest.smodule} on (t.{sig.Letter1.ToLower()}_id={targetSigSearchRequest.smodule}.{sig.Letter1.ToLower()}_id)" : "")} order by t.recno 
{(!string.IsNullOrEmpty(targetSigSearchRequest.reqSql2) ? "\r\n" + targetSigSearchRequest.reqSql2 + "\r\n\r\n" : "")}drop table #targetSigTmp";

                        // The delete is placed before every select, so both the id/lib table and
                        // the reqSql2 tables skip articles with s_lot=1.
                        if (withSpecificLot) selectSql = @"delete #targetSigTmp from STOCK where (#targetSigTmp.s_id=stock.s_id) and (stock.s_lot=1) 

" + selectSql;

                        using (var command = new SqlCommand(selectSql, connection.Connection, transaction))
                        {
                            // Each params2 entry becomes a SQL parameter named by its key, so keys
                            // such as @id_depot, @date and @id_mplace must carry the @ used in the
                            // SQL text.
                            if (targetSigSearchRequest.params2 != null)
                            {
                                foreach (var param in targetSigSearchRequest.params2)
                                {
                                    // Strings are typed Char, like the lookup parameters above;
                                    // other values get the type that AddWithValue infers.
                                    if (param.Value is string) command.Parameters.AddWithValue(param.Key, param.Value).SqlDbType = SqlDbType.Char;
                                    else command.Parameters.AddWithValue(param.Key, param.Value);
                                }
                            }
                            // ExtraInfo keys are upper-cased and override values found by the
                            // lookups, so an "id_lot" from the hook replaces an ID_LOT read from
                            // ARTLOT.
                            if (decodingSearchKeyArgs != null)
                            {
                                foreach (var extraInfo in decodingSearchKeyArgs.ExtraInfo)
                                {
                                    var upperKey = extraInfo.Key.ToUpper();
                                    if ((plusValues.ContainsKey(upperKey))) plusValues[upperKey] = extraInfo.Value; else plusValues.Add(upperKey, extraInfo.Value);
                                }
                            }

                            // Each select in the batch yields one table in ds, in batch order.
                            var ds = Api.Zselect(connection.Connection, command);

                            // The enrichment depends on the case. An external-app article search
                            // adds billing line info using the same command. A serial, inventory
                            // or production search adds extra info. An external-app customer
                            // search on a sale, or supplier search on a purchase, adds document
                            // footer info.
                            if (ds != null && targetSigSearchRequest.uniqueIdForExtAppIn != null && sig.Module == _SigEnum.STOCK)
                            {
                                // Pour pouvoir renvoyer CP.Libel (N° Billing, N° Serie ou N° Lot), ici pour le E_Article
                                addBillingLinesInfo(ds, be, targetSigSearchRequest.paramsForBillingEngine, plusValues, out error, command);
                                // An error from addBillingLinesInfo returns at once, before the
                                // rollback below; the transaction is still disposed in its
                                // finally.
                                if (!string.IsNullOrEmpty(error)) return new TargetSigSearchResponseFromMarshalledMercator { error = error };
                            }
                            else if (ds != null && (serialsSearch || inventorySearch || ptSearch) && sig.Module == _SigEnum.STOCK)
                            {
                                // Table 1 is the first result set of reqSql2, the one right after
                                // the id/lib table.
                                addExtraInfo(ds.Tables[1], plusValues);
                            }
                            else if (ds != null && targetSigSearchRequest.uniqueIdForExtAppIn != null &&
                                     ((be.TypeVA == Billing.TypeVAEnum.V && sig.Module == _SigEnum.CLI) ||
                                      (be.TypeVA == Billing.TypeVAEnum.A && sig.Module == _SigEnum.FOU)))
                            {
                                // be is set here, since uniqueIdForExtAppIn is non-null. An error
                                // from addBillingPiedInfo does not stop the call and is returned
                                // together with ds.
                                addBillingPiedInfo(ds, be, targetSigSearchRequest.paramsForBillingEngine, plusValues, out error);
                            }

                            // Nothing is committed: the transaction is rolled back once the batch
                            // has been read.
                            Api.SafeRollback(transaction);

                            // A null ds is reported as "Select after bulk : " followed by the last
                            // API error.
                            if (ds == null) return new TargetSigSearchResponseFromMarshalledMercator { error = "Select after bulk : " + Api.GetLastError() };
                            return new TargetSigSearchResponseFromMarshalledMercator { ds = ds, error = error, uniqueIdForExtApp = uniqueIdForExtApp };
                        }
                    }
                    finally { transaction?.Dispose(); }
                }
                finally { connection?.Dispose(); }
            }
        }
    }
}
