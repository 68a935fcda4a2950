// Stand-in for Mercator's signaletics (MercatorUi.Sig), validators, lists, rights tree and customizer interfaces,
// written from this project's calls. Each Sig reads its FieldList from the columns of its table in the SQLite database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using MercatorApi;
using Microsoft.Data.SqlClient;

namespace MercatorUi.Sig
{
    public enum _SigEnum { Undefined = 0, CLI, FOU, STOCK }

    public static class _SigsStatic
    {
        private static List<Sig> sigs;
        public static IEnumerable<Sig> Sigs => sigs ??= new List<Sig> { new Sig(_SigEnum.CLI, "C"), new Sig(_SigEnum.FOU, "F"), new SigStock() };
        public static Sig SigByModule(_SigEnum module) => Sigs.FirstOrDefault(s => s.Module == module);
    }

    public class SigStock : Sig
    {
        public SigStock() : base(_SigEnum.STOCK, "S") { }
    }

    public class Sig
    {
        public Sig(_SigEnum module, string letter1)
        {
            Module = module;
            Letter1 = letter1;
        }

        public _SigEnum Module { get; }
        public string Letter1 { get; }
        public object Customizer => null;
        private Dictionary<string, Tools.FieldDescriptor> fieldList;
        public Dictionary<string, Tools.FieldDescriptor> FieldList => fieldList ??= _BaseClasses.FieldDescriptor.FieldsOf<Tools.FieldDescriptor>(Module.ToString());
        public string CatTableName => "CAT_" + (Module == _SigEnum.STOCK ? "STCK" : Module.ToString());
        public int MaxCatTypeWithParent => FieldList.Keys.Count(k => System.Text.RegularExpressions.Regex.IsMatch(k, "^" + Letter1 + @"_CAT\d_MULTI$"));
        private string idColumn => Letter1 + "_ID";
        private string nameColumn => FieldList.ContainsKey(Letter1 + "_NOM") ? Letter1 + "_NOM" : Letter1 + "_MODELE";

        /// <summary>A row of the default values that the table's columns declare, or null when they declare none.</summary>
        public DataRow DefaultValues()
        {
            var defaults = FieldList.Values.Where(f => f.DefaultValue != null).ToList();
            if (defaults.Count == 0) return null;
            var dt = new DataTable(Module.ToString());
            defaults.ForEach(f => dt.Columns.Add(f.Name, f.Type));
            return dt.Rows.Add(defaults.Select(f => f.DefaultValue).ToArray());
        }

        /// <summary>A new id made of the letters and digits of reference, unique in the table.</summary>
        public string NewId(string reference)
        {
            int length = FieldList[idColumn].Length > 0 ? FieldList[idColumn].Length : 10;
            string root = new string((reference ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
            if (root == "") root = Module.ToString();
            root = Api.Left(root, length);
            string id = root;
            for (int i = 1; Api.ZselectDirect(Globals.RepData, $"select 1 from {Module} where {idColumn}=@id", new MercatorSqlParam("@id", id)) != null; i++)
            {
                if (i > 99999) throw new ApplicationException("No free id for " + reference);
                id = Api.Left(root, length - i.ToString().Length) + i;
            }
            return id;
        }

        public string ReqSqlInsert => $"insert into {Module} ({string.Join(",", FieldList.Keys)}) values ({string.Join(",", FieldList.Keys.Select(k => "@" + k))})";
        public string ReqSqlUpdate => $"update {Module} set {string.Join(",", FieldList.Keys.Where(k => k != idColumn).Select(k => k + "=@" + k))} where {idColumn}=@{idColumn}";

        public string FieldsListForSelectRtrimOptimBytes => string.Join(",", FieldList.Values.Where(f => f.Type != typeof(byte[]))
            .Select(f => f.IsString ? $"rtrim({Module}.{f.Name}) as {f.Name}" : $"{Module}.{f.Name}"));

        /// <summary>The ids and names of the rows whose id or name begins with key, within complWhere.</summary>
        public DataTable SearchForPenguinServer(string key, string complWhere)
        {
            string id = idColumn.ToLowerInvariant(), name = nameColumn.ToLowerInvariant();
            DataSet ds = Api.Zselect(Globals.RepData, $"select {id},{name} from {Module} where (({id} like @key||'%') or ({name} like @key||'%'))"
                + (string.IsNullOrWhiteSpace(complWhere) ? "" : $" and ({complWhere})") + $" order by {id}", new MercatorSqlParam("@key", key ?? ""));
            return ds?.Tables[0];
        }

        public class PenguinServerBeforeValidateDataEventArgs : EventArgs
        {
            public PenguinServerBeforeValidateDataEventArgs(string idSig, string idUser, Dictionary<string, object> data) { }
            public string BlockingMessage { get; set; }
        }

        public class PenguinServerAfterSaveEventArgs : EventArgs
        {
            public PenguinServerAfterSaveEventArgs(string newIdSig, string idUser, Dictionary<string, object> data) { }
        }

        public event EventHandler<PenguinServerBeforeValidateDataEventArgs> PenguinServerBeforeValidateData;
        public event EventHandler<PenguinServerAfterSaveEventArgs> PenguinServerAfterSave;
        public void OnPenguinServerBeforeValidateData(PenguinServerBeforeValidateDataEventArgs e) => PenguinServerBeforeValidateData?.Invoke(this, e);
        public void OnPenguinServerAfterSave(PenguinServerAfterSaveEventArgs e) => PenguinServerAfterSave?.Invoke(this, e);
    }
}

namespace MercatorUi.Sig.Tools
{
    public class FieldDescriptor : MercatorUi._BaseClasses.FieldDescriptor { }

    public class SigRecordDescriptor
    {
        public SigRecordDescriptor(_SigEnum module, string idSig, Tuple<string, string>[] defaultValues = null) { }
    }
}

namespace MercatorUi.Validators
{
    using MercatorUi.Sig;

    public static class QuickValidator
    {
        /// <summary>The sig module whose id a field holds (ID_CLI, ID_FOU, ID_ART…), 0 for none.</summary>
        public static _SigEnum TargetModuleByControl(string fieldName)
        {
            string name = fieldName.StartsWith("LINE|") ? fieldName.Substring(5) : fieldName;
            if (name == "ID_ART" || name == "ID_ARTICLE") return _SigEnum.STOCK;
            return _SigsStatic.Sigs.Select(s => s.Module).FirstOrDefault(m => name == "ID_" + m);
        }

        /// <summary>
        /// Checks a value against a CTL input mask: 9 a digit, # a digit, space or sign, A a letter, N a letter or digit,
        /// X any character, ! any character turned upper case; any other character stands for itself. No mask, no change.
        /// </summary>
        public static bool Validate(string field, ref object value, string inputMask, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(inputMask) || !(value is string s)) return true;
            var sb = new StringBuilder();
            bool ok = s.Length <= inputMask.Length;
            for (int i = 0; ok && i < s.Length; i++)
            {
                char c = s[i], m = inputMask[i];
                ok = m switch
                {
                    '9' => char.IsDigit(c),
                    '#' => char.IsDigit(c) || c == ' ' || c == '+' || c == '-',
                    'A' => char.IsLetter(c),
                    'N' => char.IsLetterOrDigit(c),
                    'X' or '!' => true,
                    _ => c == m
                };
                sb.Append(m == '!' ? char.ToUpperInvariant(c) : c);
            }
            if (!ok)
            {
                error = Api.Iif_langue(Globals.Langue, "Ungültiger Wert", "Invalid value", "Ongeldige waarde", "Valeur incorrecte") + $" \"{s}\" ({inputMask})";
                return false;
            }
            value = sb.ToString();
            return true;
        }
    }
}

namespace MercatorUi.MovableControls
{
    public static class ComboBoxSatic
    {
        /// <summary>The list or query that CTL defines for a field of a module, "" when none.</summary>
        public static string QueryForList(string moduleInternalName, string fieldName) =>
            Api.ZselectDirect(Globals.RepData, "select rowsource from CTL where (module=@module) and (source=@source)",
                new MercatorSqlParam("@module", "." + moduleInternalName), new MercatorSqlParam("@source", fieldName))?.ToString().Trim() ?? "";
    }
}

namespace MercatorUi.Entrepots
{
    public static class _ItemQtyArtProvider
    {
        public const string SourceColumn = "ITEMQTYART";
    }
}

namespace MercatorUi.Forms
{
    /// <summary>The rights tree: the users of USERS under one root.</summary>
    public class DroitsStandAlone : IDisposable
    {
        public class Node
        {
            public string Id { get; set; }
            public string Text { get; set; }
            public bool Expanded { get; set; }
            public bool Visible { get; set; } = true;
            public string TagString { get; set; }
            public List<Node> Nodes { get; set; } = new List<Node>();
        }

        public DroitsStandAlone()
        {
            DataSet ds = Api.Zselect(Globals.RepData, "select id,nom from USERS order by nom");
            Tree = new Node { Id = "", Text = Api.Iif_langue(Globals.Langue, "Benutzer", "Users", "Gebruikers", "Utilisateurs"), Expanded = true };
            foreach (DataRow dr in ds?.Tables[0].Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>())
                Tree.Nodes.Add(new Node { Id = dr["id"].ToString().TrimEnd(), Text = dr["nom"].ToString().TrimEnd() });
            AllUsersIdInConstructor = string.Join("|", Tree.Nodes.Select(n => n.Id));
        }

        public Node Tree { get; }
        public string AllUsersIdInConstructor { get; }
        public string CurrentUserId { get; set; }
        public string IdProprio { get; set; }
        public void Dispose() { }
    }
}

namespace MercatorUi.Forms.Sig.SigObjects
{
    public static class ScriptCalculator
    {
        /// <summary>Mercator's price scripts: none are defined here, so nothing to run.</summary>
        public static string ExecScript(MercatorUi.Sig.Sig sig, DataRow dr) => null;
    }
}

namespace MercatorUi.ICustomizers
{
    public interface IXmlDocumentUpdaterWithContextInfo
    {
        void XmlDocumentUpdateWithContextInfo(XmlDocument xmlDocument, object contextInfo);
    }
    public interface IStringUpdater
    {
        string StringUpdate(string s);
    }
    public interface IStringUpdaterWithContextInfo
    {
        string StringUpdate(string s, object contextInfo);
    }
    public interface ISqlCommandUpdaterWithContextInfo
    {
        void SqlCommandUpdateWithContextInfo(SqlCommand cmd, DataRow dr);
    }
}

namespace MercatorUi.Interfaces
{
    public interface IEngine : IDisposable
    {
        DateTime TagDateTime { get; set; }
        string DocLockIdent { get; }
        event EventHandler Disposed;
    }
}
