using MercatorApi;
using MercatorPenguin;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using MercatorPenguinServer;
using MercatorCryptorEngine;
using MercatorExtensions;
using System.IO;
using PenguinServerMercatorInstance;


/// <summary>
/// Handle in marshalled domain a main instance of Mercator
/// </summary>
namespace MercatorPenguinServer.MultiMain
{
    public partial class MarshalledMercator : IDisposable
    {
        /// <summary>
        /// Loads the named assembly, creates ClassName with its parameterless constructor and calls
        /// MethodName(string). Every failure comes back as Error text, never as an exception. On
        /// success, Result holds ToString() of the returned value.
        /// </summary>
        public DoInMercatorInstanceResult DoInMercatorInstance(DoInMercatorInstanceDescriptor doInMercatorInstanceDescriptor)
        {
            System.Reflection.Assembly unObjAssembly;
            try
            {
                try
                {
                    // The handler is attached only for this one load and detached in the outer
                    // finally. It is removed even when the load throws, so repeated calls never
                    // stack handlers and never log another load.
                    MercatorApi.Api.AssemblySmartLoaded += Api_AssemblySmartLoaded;
                    unObjAssembly = MercatorApi.Api.AssemblySmartLoad(doInMercatorInstanceDescriptor.Assembly);
                }
                catch (Exception e)
                {
                    return new DoInMercatorInstanceResult { Error = "Loading assembly \"" + doInMercatorInstanceDescriptor.Assembly + "\" : " + e.Message };
                }
            }
            finally
            {
                MercatorApi.Api.AssemblySmartLoaded -= Api_AssemblySmartLoaded;
            }
            // ClassName must be the full type name including namespace. With throwOnError false,
            // an unknown name yields null instead of an exception.
            Type unObjType = unObjAssembly.GetType(doInMercatorInstanceDescriptor.ClassName, false);
            if (unObjType == null)
                return new DoInMercatorInstanceResult { Error = $"Type \"{doInMercatorInstanceDescriptor.ClassName}\" not found in \"{doInMercatorInstanceDescriptor.Assembly}\"!" };
            object unObjObject;
            try
            {
                // A public parameterless constructor is required. Otherwise CreateInstance throws,
                // and its message, plus the inner message if any, is returned.
                unObjObject = Activator.CreateInstance(unObjType);
                if (unObjObject == null)
                    return new DoInMercatorInstanceResult { Error = "Creating instance of \"" + doInMercatorInstanceDescriptor.ClassName + "\" returned a null value!" };
            }
            catch (Exception e1)
            {
                DoInMercatorInstanceResult retour = new DoInMercatorInstanceResult();
                retour.Error = "Creating instance of \"" + doInMercatorInstanceDescriptor.ClassName + "\"  : " + e1.Message + (e1.InnerException == null ? "" : System.Environment.NewLine + e1.InnerException.Message);
                return retour;
            }
            // Only a public method with exactly one string parameter matches. Other overloads are
            // ignored.
            System.Reflection.MethodInfo unObjMethod = unObjType.GetMethod(doInMercatorInstanceDescriptor.MethodName, new Type[] { typeof(string) });
            if (unObjMethod == null)
                return new DoInMercatorInstanceResult { Error = $"Method \"{doInMercatorInstanceDescriptor.MethodName}\" with 1 string parameter not found in \"{doInMercatorInstanceDescriptor.ClassName}\"!" };
            object retourInvoke;
            try
            {
                // The flag is raised only around the invoke and is cleared in finally on every
                // exit: a normal return, a null return or an exception.
                MercatorUi.Globals.IsMercatorPenguinServerDoInMercatorInstance = true;

                // Parameter arrives base64-encoded and is decoded before the call. Exceptions
                // thrown inside the target method come back wrapped in a
                // TargetInvocationException, so the catch appends the inner message, which carries
                // the real cause.
                retourInvoke = unObjMethod.Invoke(unObjObject, new object[] { Api.DecodeFrom64(doInMercatorInstanceDescriptor.Parameter) });
                if (retourInvoke == null)
                    return new DoInMercatorInstanceResult { Error = "Method \"" + doInMercatorInstanceDescriptor.MethodName + "\" returned a null value!" };
                return new DoInMercatorInstanceResult { Result = retourInvoke.ToString() };
            }
            catch (Exception e)
            {
                DoInMercatorInstanceResult retour = new DoInMercatorInstanceResult();
                retour.Error = "Invoking method \"" + doInMercatorInstanceDescriptor.MethodName + "\"  : " + e.Message + (e.InnerException == null ? "" : System.Environment.NewLine + e.InnerException.Message);
                return retour;
            }
            finally
            {
                MercatorUi.Globals.IsMercatorPenguinServerDoInMercatorInstance = false;
            }
        }

        private void Api_AssemblySmartLoaded(MercatorApi.Api.AssemblySmartLoadedEventArgs e)
        {
            Divers.WebLog("Assembly " + e.AssemblySqlFullPath + " loaded " + (e.WithPdb ? "with pdb !" : "!"));
        }

        // contains last error when init
        public string LastError{get; private set;}
        // expose the instance of the MercatorUi.Main object, can be null
        internal MercatorUi.Main mercatorMain = null;

        /// <summary>
        /// List of guid's of the trusted cash Meccano devices that were registered during previous sesons, used to pair them again without human intervention
        /// </summary>
        private List<Guid> previouslyRegisteredDevices = new List<Guid>();
        /// <summary>
        /// Indicates if the previouslyRegisteredDevices have been loaded from the REST API
        /// </summary>
        private bool previouslyRegisteredDevicesFromRestApiDone = false;

        /// <summary>
        /// Only stores the path; the Mercator instance itself is created by Init.
        /// </summary>
        public MarshalledMercator(string mercatorPath)
        {
            this.mercatorPath = mercatorPath;
        }

        /// <summary>
        /// The finalizer calls Dispose. Dispose then suppresses finalization, so the instance is
        /// released only once.
        /// </summary>
        ~MarshalledMercator()
        {
            Dispose();
        }

        private void log(string msg)
        {
            Divers.WebLog(msg);
        }

        /// <summary>
        /// Init de the main Mercator instance
        /// </summary>
        /// <param name="mercatorUser"></param>
        /// <param name="mercatorPassword"></param>
        /// <param name="mercatorDossier"></param>
        public bool Init(string mercatorUser, string mercatorPassword, string mercatorDossier)
        {
            log(string.Format("Initializing Main Mercator instance - Path: {0} - User: {1} - AppDomain: {2}", mercatorPath, mercatorUser, AppDomain.CurrentDomain.FriendlyName));

            LastError = "";
            Api.IsWeb = true;

            CryptorEngine.UseLocalMachineStore = true;

            string repData;
            // With a dossier, the data directory comes from DOSSIERS, and Mercator.connection must
            // exist. Without one, it is read from the rep_data key in Mercator.majuro. In both
            // cases AddBS is applied to the result.
            if (!string.IsNullOrEmpty(mercatorDossier))
            {
                string cnxFile = Api.AddBS(mercatorPath) + "Mercator.connection";
                if (!File.Exists(cnxFile))
                {
                    log("File not found:" + cnxFile);
                    return false;
                }
                // Preset so that a null result with no error set by the query still logs "record
                // not found".
                Api.LastError = "record not found";
                object obj = Api.ZselectDirect(mercatorPath, "select rtrim(majuro_rep_data) as rep_data from DOSSIERS (NOLOCK) where id=@dossier", new MercatorSqlParam("@dossier", mercatorDossier, SqlDbType.Char));
                if (obj == null)
                {
                    log("Getting rep_data from DOSSIERS: " + Api.LastError);
                    return false;
                }
                repData = Api.AddBS((string)obj);
            }
            else
            {
                // This path is joined without AddBS, so mercatorPath must already end with a
                // separator for the file to be found.
                string majuroFile = mercatorPath + @"Mercator.majuro";
                if (!File.Exists(majuroFile))
                {
                    log("File not found: " + majuroFile);
                    return false;
                }
                
                MercatorIni.IniFile unFichierIni = new MercatorIni.IniFile(majuroFile);
                repData = Api.AddBS(unFichierIni.IniReadValue("Mercator", "rep_data").Trim());
            }


            // on déconnecte le Superutilisateur (du moins toutes ses sessions
            string scriptSql = @"
                declare @id char(10)
                select @id=id from USERS (NOLOCK) where nom=@UserLogin
                if (@id is not null) and exists(select * from SESSIONS where nom like @id+'%')
                begin
                    delete from SESSIONS where nom like @id+'%'
                    select cast(1 as bit)
                end
                else
                    select cast(0 as bit)".UnIndent(4);
            // Removes every SESSIONS row whose nom starts with the user's id. It returns 1 only
            // when rows were deleted. A failure here is logged, and Init carries on.
            DataSet ds = Api.Zselect(repData, scriptSql, new MercatorSqlParam("@UserLogin", mercatorUser, SqlDbType.Char));
            if (ds == null)
                log("Deleting SuperUser from SESSIONS: " + Api.LastError);
            else
                if (Convert.ToBoolean(ds.Tables[0].Rows[0][0]))
                log("Previous record of SuperUser \"" + mercatorUser + "\" in table SESSIONS has been deleted!");

            // mise à jour dossier
            Api.MainDirUpdate(mercatorPath, mercatorDossier, repData, (string s) => log(s));

            try
            {
                // Main is created only after the sessions cleanup and MainDirUpdate. If the
                // constructor throws, the catch records the message and Init returns false.
                mercatorMain = new MercatorUi.Main(this.mercatorPath, mercatorDossier, mercatorUser, mercatorPassword, s => this.log(s));
                if (mercatorMain != null)
                {
                    mercatorMain.InitReporting(Path.Combine(mercatorPath, "MercatorReporting.dll"));
                    log("Main Mercator instance created successfully.");
                    createUdfLibTargetSig().ForEach(s => log(s));
                    this.initReporting();
                    return true;
                }
                log(string.Format("Main Mercator instance could not be instanciated: {0}", Api.GetLastError()));
                LastError = Api.GetLastError();
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                log("Exception during MarshalledMercator.Init : " + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Checks in a single query which scalar functions already exist, then creates each missing
        /// dbo.LIBTARGETSIG_&lt;module&gt; and, with the LOT option, dbo.LIBARTLOT. Messages are
        /// returned rather than logged. For example, Sigs STOCK and CLI give "select isnull(...) as
        /// STOCK_exists,isnull(...) as CLI_exists".
        /// </summary>
        private List<string> createUdfLibTargetSig()
        {
            StringBuilder sb = new StringBuilder();
            foreach (MercatorUi.Sig.Sig unSig in MercatorUi.Sig._SigsStatic.Sigs)
            {
                sb.Append($"isnull(OBJECTPROPERTY(object_id('dbo.LIBTARGETSIG_{unSig.Module}'), 'IsScalarFunction'),0) as {unSig.Module}_exists,");
            }
            if (MercatorUi.Globals.MercatorOptions.Contains("LOT"))
                sb.Append("isnull(OBJECTPROPERTY(object_id('dbo.LIBARTLOT'), 'IsScalarFunction'),0) as artlot_exists,");
            // Drops the trailing comma left by the last appended column.
            sb.Length -= 1;
            DataSet res = Api.Zselect(MercatorUi.Globals.RepData, "select " + sb.ToString());
            if (res == null)
                return new List<string> { "Checking functions LIBTARGETSIG : " + Api.GetLastError() };
            else
            {
                var log = new List<string>();
                foreach (MercatorUi.Sig.Sig unSig in MercatorUi.Sig._SigsStatic.Sigs)
                {
                    // The column name must match the alias built above: the module name followed
                    // by "_exists".
                    if (!Convert.ToBoolean(res.Tables[0].Rows[0][unSig.Module.ToString() + "_exists"]))
                    {
                        string createFunctionSql;
                        // STOCK, CLI and FOU have their own bodies. Any other module uses the
                        // generic template: XXX becomes the module name and "x_" becomes the
                        // lower-cased Letter1 plus "_". For example, a module XYZ whose Letter1 is
                        // "Y" gets dbo.LIBTARGETSIG_XYZ, which reads y_nom from XYZ where
                        // y_id=@id.
                        if (unSig.Module == MercatorUi.Sig._SigEnum.STOCK)
                            createFunctionSql = @"
                            CREATE FUNCTION dbo.LIBTARGETSIG_STOCK
                            (@id char(10), @langue char(1)) 
                            RETURNS varchar(254) 
                            as 
                            begin 
	                            if @langue='F'
		                            return dbo.XDESIGN_F(@id)
	                            if @langue='N'
		                            return dbo.XDESIGN_N(@id)
	                            if @langue='E'
		                            return dbo.XDESIGN_E(@id)
	                            if @langue='D'
		                            return dbo.XDESIGN_D(@id)
	                            return cast('?' as varchar(254))
                            end    ".UnIndent(7);
                        else if (unSig.Module == MercatorUi.Sig._SigEnum.CLI)
                            createFunctionSql = @"
                            CREATE FUNCTION dbo.LIBTARGETSIG_CLI
                            (@id char(10), @langue char(1)) 
                            RETURNS varchar(254) 
                            as 
                            begin 
	                             declare @ret char(254) 

	                             select @ret=rtrim(c_nom) + ' ('+rtrim(c_ville)+')' from CLI with (NOLOCK) where c_id=@id 
	                             return rtrim(isNull(@ret,''))
                            end    ".UnIndent(7);
                        else if (unSig.Module == MercatorUi.Sig._SigEnum.FOU)
                            createFunctionSql = @"
                            CREATE FUNCTION dbo.LIBTARGETSIG_FOU
                            (@id char(10), @langue char(1)) 
                            RETURNS varchar(254) 
                            as 
                            begin 
	                             declare @ret char(254) 

	                             select @ret=rtrim(f_nom) + ' ('+rtrim(f_ville)+')' from FOU with (NOLOCK) where f_id=@id 
	                             return rtrim(isNull(@ret,''))
                            end    ".UnIndent(7);
                        else
                            createFunctionSql = @"
                            CREATE FUNCTION dbo.LIBTARGETSIG_XXX
                            (@id char(10), @langue char(1)) 
                            RETURNS varchar(254) 
                            as 
                            begin 
	                                declare @ret varchar(254) 
	                                select @ret=rtrim(x_nom) from XXX with (NOLOCK) where x_id=@id 
	                                return rtrim(isNull(@ret,''))
                            end    ".UnIndent(7).Replace("XXX", unSig.Module.ToString()).Replace("x_", unSig.Letter1.ToLower()+"_");

                        // Each CREATE FUNCTION runs as its own command because SQL Server requires
                        // it to be alone in its batch. A failure is only added to the log, and the
                        // loop goes on with the next module.
                        using (var cmd= new Microsoft.Data.SqlClient.SqlCommand(createFunctionSql))
                        { 
                            if (!Api.SqlExec(MercatorUi.Globals.RepData, cmd))
                                log.Add($"Creating dbo.LIBTARGETSIG_{unSig.Module} : " + Api.GetLastError());
                            else
                                log.Add($"Function dbo.LIBTARGETSIG_{unSig.Module} correctly created");
                        }
                    }
                }
                if (MercatorUi.Globals.MercatorOptions.Contains("LOT"))
                {
                    if (!Convert.ToBoolean(res.Tables[0].Rows[0]["artlot_exists"]))
                    {
                        using (var cmd = new Microsoft.Data.SqlClient.SqlCommand())
                        {
                            cmd.CommandText = @"
                        CREATE FUNCTION [dbo].[LIBARTLOT]
                        (@id_lot char(10)) 
                        RETURNS varchar(254) 
                        as 
                        begin 
	                         declare @ret char(254) 
	                         select @ret=cast(ltrim(str(num))+' : '+lib as varchar(50)) from ARTLOT with (NOLOCK) where id_lot=@id_lot
	                         return rtrim(isNull(@ret,''))
                        end	".UnIndent(6);
                            if (!Api.SqlExec(MercatorUi.Globals.RepData, cmd))
                                log.Add("Creating dbo.LIBARTLOT : " + Api.GetLastError());
                            else
                                log.Add("Function dbo.LIBARTLOT correctly created");
                        }
                    }
                }
                return log;
            }
        }

        /// <summary>
        /// A missing DLL or an exception here is only logged and does not change Init's result.
        /// </summary>
        private void initReporting()
        {
            string reportingDll = MercatorUi.Globals.MainDir + "MercatorReporting.dll";
            if (!File.Exists(reportingDll))
            {
                log("Error during instanciation of " + reportingDll + " : file not found !");
                return;
            }
            try
            {
                MercatorUi.Globals.Main.InitReporting(reportingDll);
            }
            catch (Exception e)
            {
                log("Exception during instanciation of " + reportingDll + " : \r\n" + e.ToString());
                return;
            }
            log(reportingDll + " instanciated.");
        }

        private string mercatorPath;
        private XmlDocument xmlDoc;
        private string hostName;
        private static bool PENGUIN_PT_ID_USER_checked = false;

        /// <summary>
        /// Setting mercatorMain to null makes a second call skip the release.
        /// </summary>
        public void Dispose()
        {
            if (this.mercatorMain != null)
            {
                mercatorMain.Dispose();
                log("Main Mercator instance disposed.");
                this.mercatorMain = null;
            }
           
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Forwards the request fields to the overload with out parameters and packs its three
        /// results into one response.
        /// </summary>
        public ChangeXamlResponseFromMarshalledMercator ChangeXaml(ChangeXamlRequestForMarshalledMercator changeXamlRequestForMarshalledMercator)
        {
            var res= new ChangeXamlResponseFromMarshalledMercator {
                xaml= ChangeXaml(changeXamlRequestForMarshalledMercator.xaml,
                changeXamlRequestForMarshalledMercator.id_user,
                changeXamlRequestForMarshalledMercator.module,
                changeXamlRequestForMarshalledMercator.sqlFileViewDir,
                changeXamlRequestForMarshalledMercator.actionIdUser,
                out var targetSigs,
                out var reqSql2ExtraColumns)
            };
            res.targetSigs = targetSigs;
            res.reqSql2ExtraColumns = reqSql2ExtraColumns;
            return res;
        }
    }
}
