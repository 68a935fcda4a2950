// Stand-in for Mercator's CRM action engine (MercatorUi.Engine.Crm), written from this project's calls:
// an action is a row of ACTIONS made from a template of ACTTEMPL.
using System;
using System.Collections.Generic;
using System.Data;
using MercatorApi;
using MercatorUi.Sig;

namespace MercatorUi.Engine.Crm
{
    public class EngineCrm
    {
        public Dictionary<string, Tools.FieldDescriptor> FieldListActions { get; } = _BaseClasses.FieldDescriptor.FieldsOf<Tools.FieldDescriptor>("ACTIONS");
    }

    public class ActionEngine : DocEngine
    {
        public class PenguinServerBeforeValidateDataEventArgs : EventArgs
        {
            public PenguinServerBeforeValidateDataEventArgs(string actionId, _SigEnum module, string idSig, string templ, string idUser, Dictionary<string, object> data) { }
            public string BlockingMessage { get; set; }
        }
        public event EventHandler<PenguinServerBeforeValidateDataEventArgs> PenguinServerBeforeValidateData;
        public void OnPenguinServerBeforeValidateData(PenguinServerBeforeValidateDataEventArgs e) => PenguinServerBeforeValidateData?.Invoke(this, e);

        public DataRow ACTIONS => DataSet.Tables["ACTIONS"].Rows[0];
        public DataRow ACTTEMPL => DataSet.Tables["ACTTEMPL"].Rows[0];
        public override string DocLockIdent => ACTIONS["id"].ToString();

        private ActionEngine(DataTable actions, DataTable templates)
        {
            if (actions == null || templates == null) return;
            DataSet = new DataSet("DsAction");
            DataSet.Tables.Add(actions);
            DataSet.Tables.Add(templates);
            Hash = HashOf(ACTIONS);
        }

        /// <summary>A new action of a template; DataSet null and LastError when the template is missing.</summary>
        public static ActionEngine InitNew(_SigEnum module, string idSig, string templ, string externalDb)
        {
            var engine = new ActionEngine(null, null);
            DataTable templates = engine.Load("ACTTEMPL", "id=@id", new MercatorSqlParam("@id", templ, SqlDbType.Char));
            DataTable actions = engine.Load("ACTIONS", "1=0");
            if (templates?.Rows.Count == 0)
                engine.LastError = ObjectNotFound(templ);
            if (templates?.Rows.Count != 1 || actions == null)
                return engine;
            DataRow action = NewRow(actions);
            foreach (DataColumn dc in templates.Columns)
                if (actions.Columns.Contains(dc.ColumnName) && !dc.ColumnName.Equals("ID", StringComparison.InvariantCultureIgnoreCase))
                    action[dc.ColumnName] = templates.Rows[0][dc];
            action["module"] = module == _SigEnum.Undefined ? "" : module.ToString();
            action["id_sig"] = idSig ?? "";
            action["id_templ"] = templ;
            action["date"] = DateTime.Today;
            action["date_done"] = new DateTime(1900, 1, 1);
            return new ActionEngine(actions, templates) { IsNew = true };
        }

        /// <summary>A stored action; DataSet null and LastError when the action or its template is missing.</summary>
        public static ActionEngine InitExisting(string id, _SigEnum module, string idSig, string externalDb)
        {
            var engine = new ActionEngine(null, null);
            DataTable actions = engine.Load("ACTIONS", "id=@id", new MercatorSqlParam("@id", id, SqlDbType.Char));
            if (actions?.Rows.Count == 0)
                engine.LastError = ObjectNotFound(id);
            if (actions?.Rows.Count != 1)
                return engine;
            DataTable templates = engine.Load("ACTTEMPL", "id=@id", new MercatorSqlParam("@id", actions.Rows[0]["id_templ"], SqlDbType.Char));
            if (templates?.Rows.Count == 0)
                engine.LastError = ObjectNotFound(actions.Rows[0]["id_templ"].ToString());
            return templates?.Rows.Count == 1 ? new ActionEngine(actions, templates) : engine;
        }

        public void MarkAsDone(bool done) => ACTIONS["date_done"] = done ? DateTime.Today : new DateTime(1900, 1, 1);

        public bool Save() => SaveInTransaction(() =>
        {
            if (IsNew) ACTIONS["id"] = Api.Ident();
            return SaveRow(ACTIONS, "ACTIONS", "ID", IsNew, out var cmd) ? cmd : null;
        }) && (Hash = HashOf(ACTIONS)) != null;
    }
}

namespace MercatorUi.Engine.Crm.Tools
{
    public class FieldDescriptor : MercatorUi._BaseClasses.FieldDescriptor { }

    /// <summary>What a customizer is told of the action whose page it updates; no customizer here reads it.</summary>
    public class ActionDescriptor
    {
        public ActionDescriptor(string actionId, _SigEnum module, string idSig, string templ, Tuple<string, string>[] defaultValues) { }
    }
}
