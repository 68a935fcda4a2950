/*
 * Serves the requests that Penguin terminals send through this marshalling class, and every public
 * method first logs in the requesting user and reports failure as a string starting with "ERROR:"
 * in the response's ret field. PtInit builds or loads a PT dataset, lets the terminal's customizer
 * adjust it, and returns it as XML; PtSave runs the terminal's before-save hook, then inserts or
 * updates the row in PENGUIN_PT and returns its id. RunDocumReport renders a document report as
 * PDF bytes in memory. SigInit selects only the module columns named in the XAML and returns one
 * record, with defaults when the record does not exist. PtInit and SigInit read the shared xmlDoc
 * field if it is set and then clear it, and PtSave caches a schema check in
 * PENGUIN_PT_ID_USER_checked.
 */
using MercatorApi;
using MercatorUi;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace MercatorPenguinServer.MultiMain{
    public partial class MarshalledMercator:IDisposable{

        /// <summary>
        /// Picks one of three sources for the dataset: an empty id with type "Items" builds a new
        /// table of article lines, an empty id with "Serials" builds a single-column table, and any
        /// other combination, including an empty id with another type, is looked up in PENGUIN_PT
        /// by id, type and num.
        /// </summary>
        public PtInitResponseFromMarshalledMercator PtInit(PtInitRequestForMarshalledMercator ptInitRequest){

            string xamlChanged=null;
            // A null result means the login succeeded, and any other value is the error text, so
            // the method stops before touching data.
            string LoginError=mercatorMain.LoginForMercatorPenguinServer(ptInitRequest.idUser);
            if(LoginError!=null)
                return new PtInitResponseFromMarshalledMercator(){ret="ERROR:Login : "+LoginError};
            // Localized default label for a new PT, which the stored label replaces in the branch
            // that loads an existing PT.
            string lib=Api.Iif_langue(MercatorUi.Globals.Langue,"Neu","New","Nieuw","Nouveau"); 

            // Get ret=ds from database
            System.Data.DataSet ds;
            if(ptInitRequest.ptId==Guid.Empty && ptInitRequest.ptType=="Items"){
                // --- NOUVEAU Pt avec ITEMS ---
                var dt=new System.Data.DataTable("Pt");
                dt.Columns.Add("CLE", typeof(string));
                dt.Columns.Add("ID_ART", typeof(string));
                dt.Columns.Add("DESIGNATIO", typeof(string));
                dt.Columns.Add("Q", typeof(double));
                ds=new System.Data.DataSet("PtDs");
                ds.Tables.Add(dt);
                // The serial-number column is added only when CHECK_SER is "3" and serial search
                // is enabled. Columns added after the table joins the dataset still belong to it
                // and are serialized with it.
                if(Globals.Params["CHECK_SER"]=="3" && Globals.Params["SEARCH_SER"]=="OUI")
                    dt.Columns.Add("NUM_SERIE", typeof(string));
                // Lot columns need both the LOT option and SEARCH_LOT set to "OUI".
                if(Globals.MercatorOptions.Contains("LOT") && Globals.Params["SEARCH_LOT"]=="OUI"){
                    dt.Columns.Add("ID_LOT", typeof(string));
                    dt.Columns.Add("LIB_LOT",typeof(string));
                }
            }else if(ptInitRequest.ptId==Guid.Empty && ptInitRequest.ptType=="Serials"){
                // --- NOUVEAU Pt avec SERIALS ---
                var dt=new System.Data.DataTable("Pt");
                dt.Columns.Add("NUM_SERIE", typeof(string));
                ds=new System.Data.DataSet("PtDs");
                ds.Tables.Add(dt);
            }else{
                // --- EXISTANT Pt ---
                ds=Api.Zselect(Globals.RepData,
                    "select * from PENGUIN_PT where (id=@id) and (type=@type) and (num=@num)",
                    new MercatorSqlParam("@id", ptInitRequest.ptId),
                    new MercatorSqlParam("@type",ptInitRequest.ptType,SqlDbType.Char),
                    new MercatorSqlParam("@num",ptInitRequest.ptNum));
                // Zselect gives null when the query fails, and the reason is then in
                // Api.LastError.
                if(ds==null)
                    return new PtInitResponseFromMarshalledMercator(){ret="ERROR:Init : "+Api.LastError };
                if(ds.Tables[0].Rows.Count==0)
                    return new PtInitResponseFromMarshalledMercator(){ret="ERROR:Init : "+Api.Iif_langue(Globals.Langue,IifLangueEnum.ObjetInexistant)};
                // Trims the row read from PENGUIN_PT before its xml and lib values are used.
                Api.TrimEndDataSet(ds);
                System.Data.DataSet dsPt=ds;
                // The xml column holds a serialized DataSet as written by PtSave. It replaces ds,
                // and the database row is kept as dsPt only to read the label.
                ds=Api.DataSetFromXmlString(dsPt.Tables[0].Rows[0]["xml"].ToString());
                lib=dsPt.Tables[0].Rows[0]["lib"].ToString();
            }

            // Add designation for targetSig (if not null)
            addLibTargetSig(ds.Tables[0],ptInitRequest.targetSigs);

            // ******************* Penguin.NET terminal PT delegation *************************
            object customizer=null;
            // The three terminal slots match ptNum 1 to 3. A slot holding another terminal type
            // becomes null here, and a ptNum outside 1 to 3 leaves customizer null, so no
            // delegation happens in either case.
            var barcodeTerm1=Globals.BarcodeTerm as MercatorUi.BarcodeTerm.BarcodeTermPTPENGUIN;
            var barcodeTerm2=Globals.BarcodeTerm2 as MercatorUi.BarcodeTerm.BarcodeTermPTPENGUIN;
            var barcodeTerm3=Globals.BarcodeTerm3 as MercatorUi.BarcodeTerm.BarcodeTermPTPENGUIN;
            // The terminal sees the table before it is serialized, so any columns or values it
            // adds are part of the response.
            if(ptInitRequest.ptNum==1 && barcodeTerm1!=null)       {barcodeTerm1.OnDataTableCreated(ds.Tables[0]);customizer=barcodeTerm1.Customizer;}
            else if(ptInitRequest.ptNum==2 && barcodeTerm2!=null)  {barcodeTerm2.OnDataTableCreated(ds.Tables[0]);customizer=barcodeTerm2.Customizer;}
            else if(ptInitRequest.ptNum==3 && barcodeTerm3!=null)  {barcodeTerm3.OnDataTableCreated(ds.Tables[0]);customizer=barcodeTerm3.Customizer;}
            // ******************* WEB Penguin.NET terminal PT delegation *************************
            if(customizer is MercatorUi.ICustomizers.IXmlDocumentUpdaterWithContextInfo xmlUpdater && xmlDoc!=null){
                // Enum.Parse throws if ptType is not a name of ImportDataFromTerminalEnum. It is
                // only reached when the customizer implements the updater interface and xmlDoc is
                // set.
                MercatorUi.BarcodeTerm.BarcodeTermPTPENGUIN.PtDescriptor ptDescriptor=new MercatorUi.BarcodeTerm.BarcodeTermPTPENGUIN.PtDescriptor(){
                            PtId=ptInitRequest.ptId,
                            PtNum=ptInitRequest.ptNum,
                            PtType=(MercatorUi.BarcodeTerm.BarcodeTerm.ImportDataFromTerminalEnum)Enum.Parse(typeof(MercatorUi.BarcodeTerm.BarcodeTerm.ImportDataFromTerminalEnum), ptInitRequest.ptType),
                            DefaultValues=ptInitRequest.defaultValues
                        };
                xmlUpdater.XmlDocumentUpdateWithContextInfo(xmlDoc, ptDescriptor);

                // xamlChanged stays null unless the updater ran, which tells the caller whether
                // the document was changed.
                xamlChanged=xmlDoc.OuterXml;
            }
            // Cleared on every path, so a document is used by this request only and never by a
            // later one.
            xmlDoc=null;
            // ****************** End Penguin.NET terminal PT delegation **********************

            return new PtInitResponseFromMarshalledMercator(){ret=Api.DataSetToXmlString(ds),lib=lib,xamlChanged=xamlChanged};
        }

        /// <summary>
        /// The before-save hook may cancel the save, edit the table, or leave it unchanged. The
        /// result is then stored by inserting or updating PENGUIN_PT, and the caller gets back the
        /// id actually used.
        /// </summary>
        public PtSaveResponseFromMarshalledMercator PtSave(PtSaveRequestForMarshalledMercator ptSaveRequest){

            string LoginError=mercatorMain.LoginForMercatorPenguinServer(ptSaveRequest.idUser);
            if(LoginError!=null)
                return new PtSaveResponseFromMarshalledMercator(){ret="ERROR:Login : "+LoginError};

            // transform the ptSaveRequest.xml into a DataTable
            System.Data.DataSet ds=Api.DataSetFromXmlString(ptSaveRequest.xml);

            // Create BeforeSaveEventargs (to check the data and / or ask for an answer on a possibly defective data)
            MercatorUi.BarcodeTerm.BarcodeTermPTPENGUIN.BeforeSaveEventArgs beforeSaveEventArgs=
                new MercatorUi.BarcodeTerm.BarcodeTermPTPENGUIN.BeforeSaveEventArgs(ptSaveRequest.forSaveOnly,ds.Tables[0]);

            // Call it on the delegate for Penguin WEB server to check and update the datatable or abort the Save!
            bool beforeSaveUpdatedTheDataTable=false;
            string beforeSaveMessage=null;
            var barcodeTerm1=Globals.BarcodeTerm as MercatorUi.BarcodeTerm.BarcodeTermPTPENGUIN;
            var barcodeTerm2=Globals.BarcodeTerm2 as MercatorUi.BarcodeTerm.BarcodeTermPTPENGUIN;
            var barcodeTerm3=Globals.BarcodeTerm3 as MercatorUi.BarcodeTerm.BarcodeTermPTPENGUIN;
            if(ptSaveRequest.ptNum==1 && barcodeTerm1!=null){
                // OnBeforeSave returns true when it changed the table, and beforeSaveAnswers
                // carries the user's replies to questions raised by an earlier attempt. Its
                // LastError becomes the message shown if the save is cancelled.
                beforeSaveUpdatedTheDataTable=barcodeTerm1.OnBeforeSave(beforeSaveEventArgs,ptSaveRequest.beforeSaveAnswers);
                beforeSaveMessage=barcodeTerm1.LastError;
            }
            else if(ptSaveRequest.ptNum==2 && barcodeTerm2!=null){
                beforeSaveUpdatedTheDataTable=barcodeTerm2.OnBeforeSave(beforeSaveEventArgs,ptSaveRequest.beforeSaveAnswers);
                beforeSaveMessage=barcodeTerm2.LastError;
            }
            else if(ptSaveRequest.ptNum==3 && barcodeTerm3!=null){
                beforeSaveUpdatedTheDataTable=barcodeTerm3.OnBeforeSave(beforeSaveEventArgs,ptSaveRequest.beforeSaveAnswers);
                beforeSaveMessage=barcodeTerm3.LastError;
            }
            // Checked even when no terminal matched. The event args are then untouched, and the
            // message stays null, which concatenates as empty text.
            if (beforeSaveEventArgs.CancelSave) return new PtSaveResponseFromMarshalledMercator(){ret="ERROR:"+ MercatorUi._Divers.Iif_langue(Globals.Langue,"Saving","Opslaan", "Sauvegarde")+" : "+beforeSaveMessage};
            // Only a changed table is serialized again, so otherwise the XML is stored exactly as
            // received.
            if(beforeSaveUpdatedTheDataTable) ptSaveRequest.xml=Api.DataTableToXmlString(beforeSaveEventArgs.DataTable); // if datatable changed, we save it!

            
            // Runs once per instance. The ID_USER column is created if missing, and the flag is
            // set only on success, so a failed alter is retried on the next save.
            if(!PENGUIN_PT_ID_USER_checked){
                if(!Api.ZfieldExists("PENGUIN_PT","id_user")){
                    if(Api.SqlExec(Globals.RepData,"alter table PENGUIN_PT add ID_USER char(10) NOT NULL default ''"))
                        PENGUIN_PT_ID_USER_checked=true;
                    else{
                        log("alter table PENGUIN_PT add ID_USER char(10) NOT NULL default '' : "+Api.LastError);
                        return new PtSaveResponseFromMarshalledMercator(){ret="ERROR:Save : alter table PENGUIN_PT add ID_USER : "+Api.LastError};
                    }
                }else{
                    PENGUIN_PT_ID_USER_checked=true;
                }
            }
            object globalId;
            if(ptSaveRequest.ptId==Guid.Empty){
                // An empty id always inserts a row with a server-generated id, and the final
                // select returns it.
                string sql="declare @id uniqueidentifier \r\n"+
                                "set @id = newid() \r\n"+
                                "insert into PENGUIN_PT (id,type,num,lib,xml,id_user) values (@id,@type,@num,@lib,@xml,@id_user) \r\n"+
                                "select @id";
                globalId=Api.ZselectDirect(Globals.RepData,sql,
                    new MercatorSqlParam("@type",ptSaveRequest.ptType,SqlDbType.Char),
                    new MercatorSqlParam("@num",ptSaveRequest.ptNum),
                    new MercatorSqlParam("@lib",ptSaveRequest.lib,SqlDbType.Char),
                    new MercatorSqlParam("@xml",ptSaveRequest.xml,SqlDbType.VarChar),
                    new MercatorSqlParam("@id_user",ptSaveRequest.idUser,SqlDbType.Char)
                );
            }else{
                // If the given id no longer exists, it is replaced by a new one before the insert,
                // so the caller must use the returned id. For example, saving a PT whose row was
                // deleted returns a different Guid. An existing id updates every stored field.
                string sql="if not exists(select * from PENGUIN_PT where id=@id) \r\n"+
                                "begin \r\n"+
                                "    set @id = newid() \r\n"+
                                "    insert into PENGUIN_PT (id,type,num,lib,xml,id_user) values (@id,@type,@num,@lib,@xml,@id_user) \r\n"+
                                "end \r\n"+
                                "else \r\n"+
                                "    update PENGUIN_PT set type=@type,num=@num,lib=@lib,xml=@xml,id_user=@id_user where id=@id \r\n"+
                                "select @id";
                globalId=Api.ZselectDirect(Globals.RepData,sql,
                    new MercatorSqlParam("@id",ptSaveRequest.ptId),
                    new MercatorSqlParam("@type",ptSaveRequest.ptType,SqlDbType.Char),
                    new MercatorSqlParam("@num",ptSaveRequest.ptNum),
                    new MercatorSqlParam("@lib",ptSaveRequest.lib,SqlDbType.Char),
                    new MercatorSqlParam("@xml",ptSaveRequest.xml,SqlDbType.VarChar),
                    new MercatorSqlParam("@id_user",ptSaveRequest.idUser,SqlDbType.Char)
                );
            }

            // A null result means the statement failed.
            if(globalId==null)
                return new PtSaveResponseFromMarshalledMercator(){ret="ERROR:Save : "+Api.LastError};

            // The select returns a uniqueidentifier, which is why the unboxing cast to Guid works.
            return new PtSaveResponseFromMarshalledMercator(){savedId= (Guid)globalId};
        }

        /// <summary>
        /// Produces the PDF for a document in memory and returns its bytes instead of writing a
        /// file for the user to open.
        /// </summary>
        public RunDocumReportResponseFromMarshalledMercator RunDocumReport(RunDocumReportRequestForMarshalledMercator runDocumReportRequest){

            string LoginError=mercatorMain.LoginForMercatorPenguinServer(runDocumReportRequest.idUser);
            if(LoginError!=null)
                return new RunDocumReportResponseFromMarshalledMercator(){ret="ERROR:Login : "+LoginError};

            // PDF ?
            if(!MercatorUi.Globals.MercatorOptions.Contains("PDF"))
                return new RunDocumReportResponseFromMarshalledMercator(){ret="ERROR:PDF option is missing in the voucher!"}; 

            // sqlParams deserialize
            var listParams=new System.Collections.Generic.List<MercatorApi.MercatorSqlParam>();
            // xmlListSqlParams must be the XmlSerializer form of a List<MercatorSqlParam>, and
            // malformed text throws here.
            XmlSerializer ser=new XmlSerializer(listParams.GetType());
            using(StringReader reader = new StringReader(runDocumReportRequest.xmlListSqlParams))
                listParams=(System.Collections.Generic.List<MercatorApi.MercatorSqlParam>)ser.Deserialize(reader);

            // Create PDF in memory on server
            var fichierCible=new MercatorUi.Reporting.OutputDescriptorExport(
                MercatorUi.Reporting.ExportReportEnum.Pdf,
                null,
                MercatorUi.Reporting.ExportOpenAfterEnum.No);
            // With ExportToBytes set, the rendered PDF ends up in FileContent, which is checked
            // below.
            fichierCible.ExportToBytes=true;
            var formules=new System.Collections.Generic.List<MercatorUi.Reporting.OutputDescriptor>{fichierCible};
            // RunReportFromDocum returns nothing, so LastError is cleared first and any non-empty
            // value afterwards is taken as this run's error.
            MercatorApi.Api.LastError="";
            MercatorUi.Reporting.ReportingStatic.RunReportFromDocum(runDocumReportRequest.idDocum,formules,listParams); 
            if(!string.IsNullOrEmpty(MercatorApi.Api.LastError))
                return new RunDocumReportResponseFromMarshalledMercator(){ret="ERROR:"+MercatorApi.Api.LastError};
            // A null FileContent and an empty one are reported separately, since either can occur
            // without an error being set.
            if(fichierCible.FileContent==null)
                return new RunDocumReportResponseFromMarshalledMercator(){ret="ERROR:PDF not created on server!"};
            if(fichierCible.FileContent.Length==0)
                return new RunDocumReportResponseFromMarshalledMercator(){ret="ERROR:PDF length is zero: "+(string.IsNullOrEmpty(MercatorApi.Api.LastError) ? "unknown error!" : MercatorApi.Api.LastError)};

            return new RunDocumReportResponseFromMarshalledMercator(){documPdf= fichierCible.FileContent};
        }

        /// <summary>
        /// Loads one record of a module, limited to the columns the XAML uses, and lets the module
        /// customizer rewrite the SQL and the XAML.
        /// </summary>
        public SigInitResponseFromMarshalledMercator SigInit(SigInitRequestForMarshalledMercator sigInitRequest){

            string LoginError=mercatorMain.LoginForMercatorPenguinServer(sigInitRequest.idUser);
            if(LoginError!=null)
                return new SigInitResponseFromMarshalledMercator(){ret="ERROR:Login : "+LoginError};

            // Enum.Parse throws on an unknown module name.
            MercatorUi.Sig._SigEnum smodule=(MercatorUi.Sig._SigEnum)Enum.Parse(typeof(MercatorUi.Sig._SigEnum), sigInitRequest.smodule);
            string rightModule=smodule.ToString()+"_mod";
            // The right is a "<module>_mod" column on the current user's row. When that column is
            // absent, access is allowed, and it is refused only when the column exists and is
            // false.
            if(MercatorUi.Globals.CurrentUser.Table.Columns.Contains(rightModule) && !Convert.ToBoolean(MercatorUi.Globals.CurrentUser[rightModule])) 
                return new SigInitResponseFromMarshalledMercator(){ret="ERROR:"+MercatorUi._Divers.Iif_langue(Globals.Langue,"Insufficient rights!","Onvoldoende rechten!", "Droits insuffisants !")};

            // import datas corresponding to XAML
            var sig=MercatorUi.Sig._SigsStatic.SigByModule(smodule);
            if(sig==null) return new SigInitResponseFromMarshalledMercator(){ret="ERROR:"+smodule.ToString() +" does not exist in this Mercator!"};
            // Field names are matched as quoted text against the upper-cased XAML, either as "KEY"
            // or "@KEY", so a field key containing lowercase letters can never match.
            string xamlUpper=sigInitRequest.xaml.ToUpper();
            // ex with this list of columns: ADR_CODE,ADR_DESIGNATION1,ADR_DESIGNATION2,ADR_VAT
            // SELECT ADR_CODE,ADR_DESIGNATION1,ADR_DESIGNATION2,ADR_VAT from ADR where ADR_ID=@idSig
            var keys=from k in sig.FieldList.Keys where xamlUpper.Contains("\""+k+"\"") || xamlUpper.Contains("\"@"+k+"\"") select k;
            if(!keys.Any())
                return new SigInitResponseFromMarshalledMercator(){ret=$"ERROR:no column of {smodule} found in the XAML definition!"};
            string sql="select "+string.Join(",",keys)+$" from {sigInitRequest.smodule} (NOLOCK) where "+sig.Letter1+"_id=@idSig";

            // Check the module for changing the SQL Select statement: ICustomizers.IStringUpdater and
            // Call it if defined (there is two variants: one the calling conversion is different)
            //      should return the new SQL select statement!
            if(sig.Customizer!=null && sig.Customizer is MercatorUi.ICustomizers.IStringUpdater stringUpdater)
                sql=stringUpdater.StringUpdate(sql);
            // When both interfaces are implemented, both run in this order, and the second
            // receives the SQL already changed by the first.
            if(sig.Customizer!=null && sig.Customizer is MercatorUi.ICustomizers.IStringUpdaterWithContextInfo stringUpdaterWithContext)
                sql=stringUpdaterWithContext.StringUpdate(sql, new MercatorUi.Sig.Tools.SigRecordDescriptor(sig.Module,sigInitRequest.idSig));

            // Retrieve data
            System.Data.DataSet ds=Api.Zselect(Globals.RepData,sql,
                new MercatorSqlParam("@idSig",sigInitRequest.idSig,SqlDbType.Char)
            );
            if(ds==null)
                return new SigInitResponseFromMarshalledMercator(){ret=$"ERROR:Select data from {smodule} : "+Api.GetLastError()};

            var resp=new SigInitResponseFromMarshalledMercator();

            // With no row found, one blank row is added, reset, and merged with the module's
            // default values. Either way, Rows[0] is the record used from here on.
            if(ds.Tables[0].Rows.Count==0){ // New sig => default values
                ds.Tables[0].Rows.Add(ds.Tables[0].NewRow());
                Api.DataRowResetContent(ds.Tables[0].Rows[0], true);
                var row=sig.DefaultValues();
                if(row!=null) Api.DataRowMerge(ds.Tables[0].Rows[0], row);
            }else{ // TrimEnd the datatable
                Api.TrimEndDataTable(ds.Tables[0]);
            }

            // Add primary key if not exist
            if(!ds.Tables[0].Columns.Contains(sig.Letter1+"_ID")){
                ds.Tables[0].Columns.Add(sig.Letter1+"_ID",typeof(string));
                ds.Tables[0].Rows[0][sig.Letter1+"_ID"]=sigInitRequest.idSig;
            }

            fixNullImages(ds.Tables[0]);

            // Add designation for targetSig (if not null)
            addLibTargetSig(ds.Tables[0],sigInitRequest.targetSigs);

            // Updates defaults values if needed
            if(sig.Customizer is MercatorUi.ICustomizers.IXmlDocumentUpdaterWithContextInfo xmlUpdater && xmlDoc!=null){
                // The descriptor passes the record id and the client's default values, so the
                // customizer can change the XAML for this specific record.
                xmlUpdater.XmlDocumentUpdateWithContextInfo(xmlDoc, new MercatorUi.Sig.Tools.SigRecordDescriptor(sig.Module,sigInitRequest.idSig, sigInitRequest.defaultValues));
                resp.xamlChanged=xmlDoc.OuterXml;
            }
            xmlDoc=null;

            // On success ret holds the dataset XML, so callers tell it apart from a failure only
            // by the "ERROR:" prefix.
            resp.ret= Api.DataSetToXmlString(ds);

            return resp;
        }
    }
}
