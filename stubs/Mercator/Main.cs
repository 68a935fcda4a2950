// Stand-in for the Mercator ERP host (MercatorUi.Main and Globals, MercatorIni, MercatorCryptorEngine, MercatorController,
// MercatorOutlook), written from this project's calls. Main opens the SQLite database of the data folder, logs the user in
// from USERS and fills Globals from the data. The licence stays in force: options come from VOUCHER (none granted) and the
// Mercator REST licence service always refuses.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MercatorApi;
using MercatorUi.Interfaces;

namespace MercatorUi
{
    public enum MercatorAppl { Achat, Full }

    public static class _Divers
    {
        public static string Iif_langue(char langue, string e, string n, string f) => Api.Iif_langue(langue, e, n, f);
        public static string Iif_langue(char langue, string d, string e, string n, string f) => Api.Iif_langue(langue, d, e, n, f);
    }

    public static class Globals
    {
        public static Main Main { get; internal set; }
        public static string MainDir { get; internal set; }
        public static string RepData { get; internal set; }
        public static char Langue { get; internal set; } = 'F';
        public static DataRow CurrentUser { get; internal set; }
        public static string UserId { get; internal set; }
        public static string MercatorOptions { get; internal set; } = "";
        public static string MercatorNomUtil { get; internal set; } = "";
        public static string MercatorNomSite { get; internal set; } = "";
        public static Dictionary<string, string> Params { get; internal set; } = new Dictionary<string, string>();
        public static ConcurrentDictionary<string, IEngine> EnginesUsedByExtApp { get; } = new ConcurrentDictionary<string, IEngine>();
        public static Engine.Gescom.EngineGescom EngineBillingV { get; internal set; }
        public static Engine.Gescom.EngineGescom EngineBillingA { get; internal set; }
        public static Engine.Gescom.EngineGescom EngineDiverse { get; internal set; }
        public static Engine.Crm.EngineCrm EngineCrm { get; internal set; }
        public static bool[] OrdreInRayons { get; } = { false };
        public static bool[] OrdreInFamilles { get; } = { false };
        public static bool[] OrdreInSsFamilles { get; } = { false };
        public static Dictionary<Sig._SigEnum, bool> OrdreInCat { get; } = Enum.GetValues<Sig._SigEnum>().ToDictionary(e => e, e => false);
        public const int MercatorVersion = 1100;
        public const int MercatorVersion_010_010 = 101000;
        public const int MercatorVersion_011_000 = 110000;
        public const int MercatorVersion2 = 110000;
        public static MercatorAppl MercatorAppl { get; } = MercatorAppl.Full;
        public const int N_DEC_Q = 3;
        public const int DEC_DEV_B = 2;
        public static bool UseEncryptCert { get; } = false;
        public static BarcodeTerm.BarcodeTerm BarcodeTerm { get; } = null;
        public static BarcodeTerm.BarcodeTerm BarcodeTerm2 { get; } = null;
        public static BarcodeTerm.BarcodeTerm BarcodeTerm3 { get; } = null;
        public static bool IsMercatorPenguinServerDoInMercatorInstance { get; set; }
    }

    /// <summary>The Mercator instance inside the process.</summary>
    public class Main : IDisposable
    {
        private readonly Action<string> log;

        public Main(string mercatorPath, string dossier, string user, string password, Action<string> log)
        {
            this.log = log;
            Globals.MainDir = mercatorPath;
            // the data folder: rep_data of Mercator.majuro, or of the dossier's DOSSIERS row in the main folder's database
            Globals.RepData = Api.AddBS(string.IsNullOrEmpty(dossier)
                ? new MercatorIni.IniFile(mercatorPath + "Mercator.majuro").IniReadValue("Mercator", "rep_data").Trim()
                : Api.ZselectDirect(mercatorPath, "select rtrim(majuro_rep_data) from DOSSIERS where id=@dossier", new MercatorSqlParam("@dossier", dossier, SqlDbType.Char))?.ToString());
            DataSet users = Api.Zselect(Globals.RepData, "select id from USERS where nom=@nom", new MercatorSqlParam("@nom", user, SqlDbType.Char));
            if (users == null)
                throw new ApplicationException("Opening the Mercator database : " + Api.LastError);
            if (users.Tables[0].Rows.Count == 0)
                throw new ApplicationException($"User \"{user}\" not found in USERS!");
            string error = LoginForMercatorPenguinServer(users.Tables[0].Rows[0][0].ToString());
            if (error != null)
                throw new ApplicationException(error);

            DataSet data = Api.Zselect(Globals.RepData, "select id,valeur from PARAMS");
            Globals.Params = data.Tables[0].Rows.Cast<DataRow>().ToDictionary(r => r["id"].ToString().Trim(), r => r["valeur"].ToString().Trim());
            data = Api.Zselect(Globals.RepData, "select options,nom_util,nom_site from VOUCHER");
            DataRow voucher = data.Tables[0].Rows[0];
            Globals.MercatorOptions = voucher["options"].ToString();
            Globals.MercatorNomUtil = voucher["nom_util"].ToString().Trim();
            Globals.MercatorNomSite = voucher["nom_site"].ToString().Trim();
            Globals.EngineBillingV = new Engine.Gescom.EngineGescom("PIEDS_V");
            Globals.EngineBillingA = new Engine.Gescom.EngineGescom("PIEDS_A");
            Globals.EngineDiverse = new Engine.Gescom.EngineGescom("PIEDS_D");
            Globals.EngineCrm = new Engine.Crm.EngineCrm();
            Globals.Main = this;
        }

        /// <summary>Makes the USERS row of idUser the current user; the error message, or null.</summary>
        public string LoginForMercatorPenguinServer(string idUser)
        {
            DataSet ds = Api.Zselect(Globals.RepData, "select * from USERS where id=@id", new MercatorSqlParam("@id", idUser, SqlDbType.Char));
            if (ds == null)
                return Api.LastError;
            if (ds.Tables[0].Rows.Count == 0)
                return Api.Iif_langue(Globals.Langue, "Benutzer nicht gefunden", "User not found", "Gebruiker niet gevonden", "Utilisateur introuvable") + " : \"" + idUser + "\"";
            Api.TrimEndDataTable(ds.Tables[0]);
            Globals.CurrentUser = ds.Tables[0].Rows[0];
            Globals.UserId = Globals.CurrentUser["id"].ToString();
            string langue = Globals.CurrentUser["langue"].ToString();
            Globals.Langue = langue == "" ? 'F' : langue[0];
            return null;
        }

        /// <summary>Sets up the reporting stand-in (ReportingStatic), which needs no renderer file.</summary>
        public void InitReporting(string reportingDll) { }

        public void Dispose()
        {
            foreach (IEngine engine in Globals.EnginesUsedByExtApp.Values.ToArray())
                engine.Dispose();
            log?.Invoke("Mercator main disposed.");
        }
    }
}

namespace MercatorUi._BaseClasses
{
    /// <summary>A column of a Mercator table, read from the database's declared columns.</summary>
    public class FieldDescriptor
    {
        public string Name { get; set; }
        public Type Type { get; set; }
        public int Length { get; set; }
        public bool IsString => Type == typeof(string);
        public bool IsNumeric => MercatorApi.Api.TypeIsNumeric(Type);
        public bool IsMercatorEncrypted => false;
        public object DefaultValue { get; set; }

        /// <summary>The columns of a table, by upper-case name.</summary>
        public static Dictionary<string, T> FieldsOf<T>(string table) where T : FieldDescriptor, new()
        {
            DataSet ds = Api.Zselect(MercatorUi.Globals.RepData, "select name,type,dflt_value from pragma_table_info(@table)", new MercatorSqlParam("@table", table));
            var fields = new Dictionary<string, T>();
            foreach (DataRow dr in ds?.Tables[0].Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>())
            {
                string declared = dr["type"].ToString();
                var length = System.Text.RegularExpressions.Regex.Match(declared, @"\((\d+)\)");
                Type type = Api.TypeOfDeclared(declared) ?? typeof(string);
                string dflt = dr["dflt_value"] as string;
                fields[dr["name"].ToString().ToUpperInvariant()] = new T
                {
                    Name = dr["name"].ToString(),
                    Type = type,
                    Length = length.Success ? int.Parse(length.Groups[1].Value) : 0,
                    DefaultValue = dflt == null ? null : Api.FromSqlite(dflt.Trim('\''), type)
                };
            }
            return fields;
        }
    }
}

namespace MercatorIni
{
    public class IniFile
    {
        private readonly string path;
        public IniFile(string path) => this.path = path;

        public string IniReadValue(string section, string key)
        {
            string current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2);
                else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.Contains('=')
                         && line.Substring(0, line.IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(line.IndexOf('=') + 1);
            }
            return "";
        }
    }
}

namespace MercatorCryptorEngine
{
    /// <summary>AES keyed from SecurityKey, base64 text.</summary>
    public static class CryptorEngine
    {
        public static bool UseLocalMachineStore { get; set; }
        public static string SecurityKey { get; set; } = "";

        private static Aes aes()
        {
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(SecurityKey ?? ""));
            aes.IV = new byte[16];
            return aes;
        }

        public static string Encrypt(string text, bool useHashing)
        {
            using (var a = aes())
                return Convert.ToBase64String(a.EncryptCbc(Encoding.UTF8.GetBytes(text), a.IV));
        }

        public static string Decrypt(string text, bool useHashing)
        {
            using (var a = aes())
                return Encoding.UTF8.GetString(a.DecryptCbc(Convert.FromBase64String(text), a.IV));
        }

        public static string MercatorEncryptRsaAes(string text, object certificate) => Encrypt(text, false);

        public static byte[] MercatorEncryptRsaAes(byte[] bytes, object certificate)
        {
            using (var a = aes())
                return a.EncryptCbc(bytes, a.IV);
        }
    }
}

namespace MercatorController
{
    public static class xFunctions
    {
        /// <summary>The Mercator REST licence service: it cannot be reached from here, and it always refuses.</summary>
        public static T xCallWebServiceSync<T>(string url, object descriptor) =>
            throw new InvalidOperationException("The Mercator licence service refuses the request (" + url + ")");

        public static string xLookupLocalString(DataTable dt, string filter, string column)
        {
            DataRow dr = dt.Select(filter).FirstOrDefault();
            return dr == null ? "" : dr[column].ToString().TrimEnd();
        }
    }
}

namespace MercatorOutlook
{
    /// <summary>Office 365 settings: none are defined here.</summary>
    public static class OutlookStatic
    {
        public static object Office365GraphParams => null;
    }
}
