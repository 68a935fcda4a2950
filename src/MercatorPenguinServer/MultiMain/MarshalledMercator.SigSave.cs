/*
 * Saves one record of a signaletic module on behalf of a given user and reports the outcome as a
 * text result. SigSave logs the user in, checks module rights, and lets the module's
 * before-validate hook inspect the data. It then validates the data and fills audit fields. Next
 * it either builds a new row with a fresh ID or loads the existing one, and copies the request
 * values into it. It writes the row and the file view information in one transaction, then raises
 * the after-save hook. Failures come back as "ERROR:..." strings; success comes back as "IDSIG:"
 * followed by the record ID.
 */
using System;
using System.IO.Pipes;
using System.Text.Json;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using MercatorApi;
using MercatorExtensions;
using MercatorUi;

namespace MercatorPenguinServer
{
    namespace MultiMain
    {
        public partial class MarshalledMercator : IDisposable
        {
            #region Signaletics

            #region SigSave

            /// <summary>
            /// An empty or whitespace idSig creates a record, and any other value updates that ID.
            /// Every early return puts the reason in ret, prefixed with "ERROR:", and
            /// sigSaveRequest.data is changed in place along the way.
            /// </summary>
            public SigSaveResponseFromMarshalledMercator SigSave(SigSaveRequestForMarshalledMercator sigSaveRequest)
            {
                // Both variables are scratch holders, filled by the assignments inside the
                // parameter-building conditions further down, and checked there before encryption.
                string mercatorEncryptedString = null;
                byte[] mercatorEncryptedBytes = null;
                // The file view information is taken from the request data up front and is only
                // written inside the save transaction, through saveInDbFileViewsInfo.
                List<MercatorPenguinServer.FileView.ItemDescriptor> fileViewsInfo = editFileViewsInfoFromData(sigSaveRequest.data);
                
                string idSig = null;
                
                // Login has to come first, because the rights check below reads
                // Globals.CurrentUser; a non-null string means the login failed.
                string strMsgError = mercatorMain.LoginForMercatorPenguinServer(sigSaveRequest.idUser);
                if (strMsgError != null)
                    return new SigSaveResponseFromMarshalledMercator(){ret = "ERROR:Login : " + strMsgError};
                
                MercatorUi.Sig._SigEnum moduleSig;
                // Enum.Parse is case-sensitive and throws on a name it does not know; that
                // exception is not caught here.
                moduleSig = (MercatorUi.Sig._SigEnum) Enum.Parse(typeof(MercatorUi.Sig._SigEnum), sigSaveRequest.smodule);
                // The rights column is the module name plus "_mod", for example CLI gives
                // "CLI_mod". If the user table has no such column, no rights check is made.
                String moduleMod = moduleSig.ToString() + "_mod";
                if (Globals.CurrentUser.Table.Columns.Contains(moduleMod) && !Convert.ToBoolean(Globals.CurrentUser[moduleMod]))
                    return new SigSaveResponseFromMarshalledMercator(){ret = "ERROR:" + MercatorUi._Divers.Iif_langue(Globals.Langue, "Insufficient rights!", "Onvoldoende rechten!", "Droits insuffisants !")};
                
                // A null result means the module is not set up, so nothing can be saved.
                MercatorUi.Sig.Sig matSig = MercatorUi.Sig._SigsStatic.SigByModule(moduleSig);
                if (matSig == null)
                    return new SigSaveResponseFromMarshalledMercator(){ret = "ERROR:" + moduleSig + " does not exist in this Mercator!"};

                // The before-save answers are added under a reserved key only while the hook runs,
                // so the hook can read them. They are removed right after, so they never reach
                // validateData or the column copy loop.
                if (sigSaveRequest.beforeSaveAnswers != null && sigSaveRequest.beforeSaveAnswers.Count > 0)
                    sigSaveRequest.data.Add("MercatorPenguinBeforeSaveAnswers", sigSaveRequest.beforeSaveAnswers);
                MercatorUi.Sig.Sig.PenguinServerBeforeValidateDataEventArgs beforeValidateEvent = new MercatorUi.Sig.Sig.PenguinServerBeforeValidateDataEventArgs(sigSaveRequest.idSig, sigSaveRequest.idUser, sigSaveRequest.data);
                matSig.OnPenguinServerBeforeValidateData(beforeValidateEvent);
                if (sigSaveRequest.data.ContainsKey("MercatorPenguinBeforeSaveAnswers"))
                    sigSaveRequest.data.Remove("MercatorPenguinBeforeSaveAnswers");
                // The hook refuses the save by setting BlockingMessage; any non-blank text stops
                // the save before validation.
                if (!String.IsNullOrWhiteSpace(beforeValidateEvent.BlockingMessage))
                    return new SigSaveResponseFromMarshalledMercator(){ret = "ERROR:" + beforeValidateEvent.BlockingMessage};
                
                // The module name is passed with a leading dot, so "CLI" becomes ".CLI"; a
                // non-null result is the validation error text.
                string strMsg = validateData(sigSaveRequest.data, "." + sigSaveRequest.smodule);
                if (strMsg != null)
                    return new SigSaveResponseFromMarshalledMercator(){ret = "ERROR:" + strMsg};
                
                // Audit fields are added only when the module defines the field and the client did
                // not send one, so a client-sent value is kept. The field names are Letter1 plus a
                // suffix, such as _MODIF.
                if (matSig.FieldList.ContainsKey(matSig.Letter1 + "_MODIF") && !sigSaveRequest.data.ContainsKey(matSig.Letter1 + "_MODIF"))
                    sigSaveRequest.data.Add(matSig.Letter1 + "_MODIF", DateTime.Now);
                if (matSig.FieldList.ContainsKey(matSig.Letter1 + "_ID_USER2") && !sigSaveRequest.data.ContainsKey(matSig.Letter1 + "_ID_USER2"))
                    sigSaveRequest.data.Add(matSig.Letter1 + "_ID_USER2", Globals.UserId);

                string newIdSig = null;
                // Every return inside this block, success or error, disposes the connection.
                using (MercatorSqlConnection con = new MercatorSqlConnection(Globals.RepData))
                {
                    // A null Connection marks a failed open; the reason is read from
                    // Api.GetLastError.
                    if (con.Connection == null)
                        return new SigSaveResponseFromMarshalledMercator(){ret = "ERROR:MercatorSqlConnection : " + Api.GetLastError()};

                    DataRow dr;
                    if (String.IsNullOrWhiteSpace(sigSaveRequest.idSig))
                    {
                        // Creator fields are set only on creation, and the creation stamp keeps
                        // only the date part of the current time.
                        if (matSig.FieldList.ContainsKey(matSig.Letter1 + "_ID_USER") && !sigSaveRequest.data.ContainsKey(matSig.Letter1 + "_ID_USER"))
                            sigSaveRequest.data.Add(matSig.Letter1 + "_ID_USER", Globals.UserId);
                        if (matSig.FieldList.ContainsKey(matSig.Letter1 + "_CREATION") && !sigSaveRequest.data.ContainsKey(matSig.Letter1 + "_CREATION"))
                            sigSaveRequest.data.Add(matSig.Letter1 + "_CREATION", DateTime.Now.Date);

                        // S_DISPO is forced to false only when the client sent that key and the
                        // options contain "FAC".
                        if (moduleSig == MercatorUi.Sig._SigEnum.STOCK && Globals.MercatorOptions.Contains("FAC") && sigSaveRequest.data.ContainsKey("S_DISPO"))
                            sigSaveRequest.data["S_DISPO"] = false;

                        // The text given to NewId is picked in order: S_MODELE for stock, the _NOM
                        // field for other modules, and otherwise Api.Ident().
                        string strRef;
                        if (moduleSig == MercatorUi.Sig._SigEnum.STOCK && sigSaveRequest.data.ContainsKey("S_MODELE"))
                            strRef = sigSaveRequest.data["S_MODELE"].ToString();
                        else if (moduleSig != MercatorUi.Sig._SigEnum.STOCK && sigSaveRequest.data.ContainsKey(matSig.Letter1 + "_NOM"))
                            strRef = sigSaveRequest.data[matSig.Letter1 + "_NOM"].ToString();
                        else
                            strRef = Api.Ident();

                        DataSet ds;
                        DataRow drDefault;
                        try
                        {
                            // Any exception from ID generation becomes an error response, and no
                            // row is built.
                            newIdSig = matSig.NewId(strRef);
                        }
                        catch (Exception ex)
                        {
                            return new SigSaveResponseFromMarshalledMercator(){ret = "ERROR:NewId : " + ex.Message};
                        }

                        // For CLI and FOU, an empty accounting ID is always set to the new ID. A
                        // non-empty one is kept only when the KEEP_IDC parameter is not "NON" and
                        // the VAT number has at most 2 characters or the record is flagged
                        // non-VAT.
                        if (moduleSig == MercatorUi.Sig._SigEnum.CLI || moduleSig == MercatorUi.Sig._SigEnum.FOU)
                        {
                            // recherche compte
                            string zn_compta = sigSaveRequest.data.ContainsKey(matSig.Letter1 + "_IDCOMPTA") ? sigSaveRequest.data[matSig.Letter1 + "_IDCOMPTA"].ToString().Trim() : "";
                            // Example: with KEEP_IDC set to something other than "NON" and a
                            // 12-character VAT number, the length test fails. The sent accounting
                            // ID is then replaced by the new ID.
                            string zn_tva = sigSaveRequest.data.ContainsKey(matSig.Letter1 + "_NUM_TVA") ? sigSaveRequest.data[matSig.Letter1 + "_NUM_TVA"].ToString().Trim() : "";
                            bool zn_nontva = sigSaveRequest.data.ContainsKey(matSig.Letter1 + "_NON_TVA") ? Convert.ToBoolean(sigSaveRequest.data[matSig.Letter1 + "_NON_TVA"]) : false;

                            string strKeepIDC = "NON";
                            // The KEEP_IDC parameter is read only when MercatorVersion is at least
                            // 1000; otherwise the default "NON" applies, which always replaces the
                            // accounting ID.
                            if (Globals.MercatorVersion >= 1000 && Globals.Params.ContainsKey("KEEP_IDC_" + matSig.Letter1))
                                strKeepIDC = Globals.Params["KEEP_IDC_" + matSig.Letter1];

                            if (zn_compta == "")
                            {
                                sigSaveRequest.data.AddOrUpdate(matSig.Letter1 + "_IDCOMPTA", newIdSig);                                    
                            }
                            else
                            {
                                if (!(zn_tva.Length <= 2 | zn_nontva) || strKeepIDC == "NON")
                                    sigSaveRequest.data.AddOrUpdate(matSig.Letter1 + "_IDCOMPTA", newIdSig);
                            }
                        }

                        // The "where 1=0" filter returns the table's column layout with no rows,
                        // which serves as a template for the new row. Either customizer, or both
                        // in turn, may rewrite the query text.
                        string strReqSql = "select * from " + sigSaveRequest.smodule + " where 1=0";
                        if (matSig.Customizer != null && matSig.Customizer is MercatorUi.ICustomizers.IStringUpdater customizerString)
                            strReqSql = customizerString.StringUpdate(strReqSql);
                        if (matSig.Customizer != null && matSig.Customizer is MercatorUi.ICustomizers.IStringUpdaterWithContextInfo customizerInfos)
                            strReqSql = customizerInfos.StringUpdate(strReqSql, new MercatorUi.Sig.Tools.SigRecordDescriptor(matSig.Module, sigSaveRequest.idSig) );
                        ds = Api.Zselect(con, strReqSql, new MercatorSqlParam("@idSig", sigSaveRequest.idSig, SqlDbType.Char));
                        if (ds == null)
                            return new SigSaveResponseFromMarshalledMercator(){ret = "ERROR:Select empty row : " + Api.GetLastError()};
                        // The blank row is added and reset first, and the module defaults are
                        // merged into it. The new ID is assigned after the merge, so the defaults
                        // cannot override it.
                        ds.Tables[0].Rows.Add(ds.Tables[0].NewRow());
                        Api.DataRowResetContent(ds.Tables[0].Rows[0], true);
                        drDefault = matSig.DefaultValues();
                        if (drDefault != null)
                            Api.DataRowMerge(ds.Tables[0].Rows[0], drDefault);
                        ds.Tables[0].Rows[0][matSig.Letter1 + "_ID"] = newIdSig;
                        dr = ds.Tables[0].Rows[0];
                        idSig = newIdSig;
                    }
                    else
                    {
                        // The existing row is read by its ID with NOLOCK, and a customizer may
                        // rewrite this query too.
                        string strReqSql = $"select * from {sigSaveRequest.smodule} (NOLOCK) where {matSig.Letter1}_ID=@idSig";
                        if (matSig.Customizer != null && matSig.Customizer is MercatorUi.ICustomizers.IStringUpdater customizerString)
                            strReqSql = customizerString.StringUpdate(strReqSql);
                        if (matSig.Customizer != null && matSig.Customizer is MercatorUi.ICustomizers.IStringUpdaterWithContextInfo customizerInfos)
                            strReqSql = customizerInfos.StringUpdate(strReqSql, new MercatorUi.Sig.Tools.SigRecordDescriptor(matSig.Module, sigSaveRequest.idSig) );
                        DataSet ds = Api.Zselect(con, strReqSql, new MercatorSqlParam("@idSig", sigSaveRequest.idSig, SqlDbType.Char));
                        if (ds == null)
                            return new SigSaveResponseFromMarshalledMercator(){ret = "ERROR:Select existing row : " + Api.GetLastError()};
                        // A missing row gives the localized "object does not exist" message
                        // instead of an empty update.
                        if (ds.Tables[0].Rows.Count == 0)
                            return new SigSaveResponseFromMarshalledMercator(){ret = "ERROR:" + Api.Iif_langue(Globals.Langue, MercatorApi.IifLangueEnum.ObjetInexistant)};
                        // Trailing spaces are trimmed from the loaded values before the request
                        // data is merged in.
                        Api.TrimEndDataTable(ds.Tables[0]);
                        dr = ds.Tables[0].Rows[0];
                        // DataColumnCollection name lookup ignores case, so the lowercase "_id"
                        // finds the ID column.
                        idSig = dr[matSig.Letter1 + "_id"].ToString();
                    }
                    
                    // Request keys with no matching column are ignored silently. The ID column is
                    // never overwritten, whatever the client sends.
                    foreach (KeyValuePair<string, object> item in sigSaveRequest.data)
                    {
                        if (dr.Table.Columns.Contains(item.Key) && item.Key != matSig.Letter1 + "_ID")
                        {
                            try
                            {
                                // Binary columns accept null, stored as DBNull, or a Base64 string
                                // decoded to bytes. Any value the column rejects stops the save
                                // and names the key that failed.
                                if (dr.Table.Columns[item.Key].DataType == typeof(byte[]) && item.Value == null)
                                    dr[item.Key] = DBNull.Value;
                                else if (dr.Table.Columns[item.Key].DataType == typeof(byte[]) && item.Value is string)
                                    dr[item.Key] = Convert.FromBase64String((string)item.Value);
                                else
                                    dr[item.Key] = item.Value;
                            }
                            catch (Exception ex)
                            {
                                return new SigSaveResponseFromMarshalledMercator(){ret = "ERROR:" + item.Key + " : " + ex.Message};
                            }
                        }
                    }

                    // Calcul 
                    if (moduleSig == MercatorUi.Sig._SigEnum.STOCK && Globals.Params.ContainsKey("PRX_VAL") && Globals.Params["PRX_VAL"] == "OUI" && matSig.FieldList.ContainsKey(matSig.Letter1 + "_CALCUL"))
                    {
                        // The price calculation script runs only for stock when PRX_VAL is "OUI"
                        // and the module has a _CALCUL field; a non-null return is the script
                        // error.
                        string retScript = MercatorUi.Forms.Sig.SigObjects.ScriptCalculator.ExecScript(matSig, dr);
                        if (retScript != null)
                            return new SigSaveResponseFromMarshalledMercator(){ret = "ERROR:Script : " + retScript};
                    }

                    // The insert or update SQL text comes from the module and is expected to use
                    // "@" plus the upper-case column names as parameters.
                    using (SqlCommand cmd = new SqlCommand(String.IsNullOrWhiteSpace(sigSaveRequest.idSig) ? matSig.ReqSqlInsert : matSig.ReqSqlUpdate, con.Connection))
                    {
                        foreach (DataColumn dc in dr.Table.Columns)
                        {
                            // The ID and _CLE columns are typed Char. Fields flagged as encrypted
                            // are encrypted when certificate encryption is on and the value is not
                            // empty. Other strings become VarChar and bytes become VarBinary,
                            // while the _MODIFTAG column gets no parameter.
                            string col = dc.ColumnName.ToUpper();
                            if (col == matSig.Letter1 + "_ID" || col.StartsWith(matSig.Letter1 + "_CLE"))
                                cmd.Parameters.AddWithValue("@" + col, dr[dc]).SqlDbType = SqlDbType.Char;
                            else if (Globals.UseEncryptCert && dc.DataType == typeof(string) && matSig.FieldList.ContainsKey(col) && matSig.FieldList[col].IsMercatorEncrypted && (mercatorEncryptedString=dr[dc] as string)!=null && !string.IsNullOrWhiteSpace(mercatorEncryptedString))
                                cmd.Parameters.AddWithValue("@" + col, MercatorCryptorEngine.CryptorEngine.MercatorEncryptRsaAes(mercatorEncryptedString, null)).SqlDbType = SqlDbType.VarChar;
                            else if (Globals.UseEncryptCert && dc.DataType == typeof(byte[]) && matSig.FieldList.ContainsKey(col) && matSig.FieldList[col].IsMercatorEncrypted && (mercatorEncryptedBytes=dr[dc] as byte[]) != null && mercatorEncryptedBytes.Length>0)
                                cmd.Parameters.AddWithValue("@" + col, MercatorCryptorEngine.CryptorEngine.MercatorEncryptRsaAes(mercatorEncryptedBytes, null));
                            else if (dc.DataType == typeof(string))  
                                cmd.Parameters.AddWithValue("@" + col, dr[dc]).SqlDbType = SqlDbType.VarChar;
                            else if (dc.DataType == typeof(byte[]))
                                cmd.Parameters.AddWithValue("@" + col, dr[dc]).SqlDbType = SqlDbType.VarBinary;
                            else if (col != matSig.Letter1 + "_MODIFTAG")
                                cmd.Parameters.AddWithValue("@" + col, dr[dc]);
                        }
                        // @isNew is always supplied, so the SQL text can tell creation from
                        // update.
                        cmd.Parameters.AddWithValue("@isNew", string.IsNullOrWhiteSpace(sigSaveRequest.idSig));
                        // The customizer sees the finished parameter list and the row, and can
                        // still change the command before it runs.
                        if (matSig.Customizer != null && matSig.Customizer is MercatorUi.ICustomizers.ISqlCommandUpdaterWithContextInfo customizerInfos)
                            customizerInfos.SqlCommandUpdateWithContextInfo(cmd, dr);

                        // The record write and the file view save share this transaction, and a
                        // failure in either rolls both back.
                        using (SqlTransaction tr = con.Connection.BeginTransaction())
                        {
                            cmd.Transaction = tr;
                            if (Api.SqlExec(cmd) == false)
                            {
                                Api.SafeRollback(tr);
                                return new SigSaveResponseFromMarshalledMercator(){ret = "ERROR:Insert/Update record : " + Api.GetLastError()};
                            }
                            // The same command object, now enlisted in the transaction, is handed
                            // on for the file view writes; a non-null return is already a complete
                            // error text.
                            string strError = saveInDbFileViewsInfo(cmd, fileViewsInfo, false);
                            if (strError != null)
                            {
                                Api.SafeRollback(tr);
                                return new SigSaveResponseFromMarshalledMercator(){ret = strError};
                            }
                            Api.SafeCommit(tr);
                        }
                    }
                    // The after-save hook runs only after the commit, and it gets the final ID and
                    // the request data, including the audit fields added above.
                    MercatorUi.Sig.Sig.PenguinServerAfterSaveEventArgs afterSaveEvent = new MercatorUi.Sig.Sig.PenguinServerAfterSaveEventArgs(idSig, sigSaveRequest.idUser, sigSaveRequest.data);
                    matSig.OnPenguinServerAfterSave(afterSaveEvent);
                    
                }
                
                // On the create path idSig holds the new ID, and on the update path it is read
                // from the row.
                if (!String.IsNullOrEmpty(idSig))
                    return new SigSaveResponseFromMarshalledMercator(){ret = "IDSIG:" + idSig};
                
                // This fallback is reached only when the saved row has an empty ID, and ret is
                // then left unset.
                return new SigSaveResponseFromMarshalledMercator();
            }

            #endregion


            #endregion
        } 
    }
}
