/*
 * Helpers used by the request handlers of this class, each reporting failure as a string with null
 * meaning success. They add database-computed label columns for signature targets to a single-row
 * table, and validate posted values against CTL input masks. They also transform existing billing
 * documents into a billing engine, and turn base64 strings in posted data into byte arrays for
 * varbinary columns.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Data;
using System.ComponentModel;
using System.Dynamic;
using System.Text.Json;
using MercatorApi;
using MercatorCryptorEngine;
using MercatorUi;
using MercatorUi.Engine.Crm;
using MercatorUi.Engine.Gescom;
using MercatorUi.Engine.Gescom.Tools;
using MercatorUi.Forms;
using MercatorUi.ICustomizers;
using MercatorUi.Interfaces;
using MercatorUi.Sig;
using MercatorUi.Validators;
using System.Runtime.CompilerServices;

namespace MercatorPenguinServer.MultiMain
{
	public partial class MarshalledMercator
	{
		/// <summary>
		/// targetSigs maps a column of row 0 to a function suffix. An empty table only gets the
		/// label column, and an empty value gets an empty label. Any other value adds one select to
		/// a single batch, e.g. key "K", value "V" gives select
		/// dbo.[LIBTARGETSIG_V]('&lt;value&gt;','&lt;language&gt;') as [LibTargetSig_K].
		/// </summary>
		private string addLibTargetSig(DataTable dtSource, Dictionary<string, string> targetSigs)
		{
			if (targetSigs.Count == 0)
				return null;

			StringBuilder sqlLibTargetSigs = new StringBuilder();
			foreach (var targetSig in targetSigs)
			{
				if (dtSource.Rows.Count == 0)
				{
					if (!dtSource.Columns.Contains("LibTargetSig_" + targetSig.Key))
						dtSource.Columns.Add("LibTargetSig_" + targetSig.Key, typeof(string));
				}
				else if (dtSource.Rows[0][targetSig.Key].ToString() == "")
				{
					if (!dtSource.Columns.Contains("LibTargetSig_" + targetSig.Key))
						dtSource.Columns.Add("LibTargetSig_" + targetSig.Key, typeof(string));
					dtSource.Rows[0]["LibTargetSig_" + targetSig.Key] = "";
				}
				else
				{
					// Doubling "]" keeps the names valid inside bracketed SQL identifiers.
					string functionName = "LIBTARGETSIG_" + targetSig.Value.Replace("]", "]]");
					string columnAlias = "LibTargetSig_" + targetSig.Key.Replace("]", "]]");
					sqlLibTargetSigs.AppendLine($"select dbo.[{functionName}]('{Api.UnquoteSql(dtSource.Rows[0][targetSig.Key].ToString())}','{Globals.Langue}') as [{columnAlias}]");
				}
			}

			if (sqlLibTargetSigs.Length == 0)
				return null;

			// The batch returns one result table per select; each table's single column becomes a
			// column of row 0, with DBNull stored as "".
			var ds = Api.Zselect(Globals.RepData, sqlLibTargetSigs.ToString());
			if (ds == null)
				return "Select LIBTARGETSIG : " + Api.GetLastError();

			foreach (DataTable dtLib in ds.Tables)
			{
				if (!dtSource.Columns.Contains(dtLib.Columns[0].ColumnName))
					dtSource.Columns.Add(dtLib.Columns[0].ColumnName, typeof(string));
				dtSource.Rows[0][dtLib.Columns[0].ColumnName] = dtLib.Rows[0][0] == DBNull.Value ? "" : dtLib.Rows[0][0].ToString();
			}

			return null;
		}

		/// <summary>
		/// Validates every posted value against the input mask of the CTL row whose source matches
		/// the key, ignoring case; a key with no CTL row is validated with a null mask. The
		/// validator can change the value, which is written back into data. The first failure
		/// returns "{[key]}" plus the message.
		/// </summary>
		internal string validateData(Dictionary<string, object> data, string ctlModule)
		{
			DataSet ds = Api.Zselect(Globals.RepData, "select rtrim(source) as source,rtrim(inputmask) as inputmask from CTL where (module=@module) and (inputmask<>'')",
				new MercatorSqlParam("@module", ctlModule, System.Data.SqlDbType.Char));
			if (ds == null)
				return "Select from CTL : " + Api.GetLastError();

			// Iterates over a snapshot of the keys because values in data are reassigned inside
			// the loop.
			foreach (var k in data.Keys.ToArray())
			{
				string inputMask = null;
				var row = ds.Tables[0].Rows.Cast<DataRow>().Where(p => p["source"].ToString().Equals(k, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
				if (row != null)
					inputMask = row["inputmask"].ToString();

				object v = data[k];
				if (!QuickValidator.Validate(k, ref v, inputMask, out string err))
					return "{[" + k + "]}" + err;
				data[k] = v;
			}
			return null;
		}
		
		/// <summary>
		/// The direction comes from comparing document types: a higher target type transforms up,
		/// an equal one annexes and a lower one transforms down. For example, type 3 from previous
		/// type 1 is TransformUp. Each listed document is opened and transformed into billingEngine
		/// in turn, and the first failure stops the loop.
		/// </summary>
		internal string transformToExistingBilling(MercatorUi.Engine.Gescom.BillingEngine billingEngine, int previousType, List<BillingDoc> billingDocs)
		{
			MercatorUi.Engine.Gescom.BillingEngine.TransformDirection transformDirection;
			if (billingEngine.Type > previousType)
				transformDirection = MercatorUi.Engine.Gescom.BillingEngine.TransformDirection.TransformUp;
			else if (billingEngine.Type == previousType)
				transformDirection = MercatorUi.Engine.Gescom.BillingEngine.TransformDirection.Annex;
			else
				transformDirection = MercatorUi.Engine.Gescom.BillingEngine.TransformDirection.TransformDown;

			List<MercatorUi.Engine.Gescom.BillingEngine> previousEngines = new List<MercatorUi.Engine.Gescom.BillingEngine>();

			for (var i = 0; i < billingDocs.Count; i++)
			{
				var previousEngine = MercatorUi.Engine.Gescom.BillingEngine.InitExisting(billingEngine.TypeVA, previousType, billingDocs[i].billingId, billingDocs[i].billingJournal, billingDocs[i].billingPiece);
				// Added to the list before the checks, so a failing engine is disposed along with
				// the ones opened before it.
				previousEngines.Add(previousEngine);

				if (previousEngine.DataSet == null)
				{
					var error = "ERROR:Init from transform to existing billing : " + previousEngine.LastError;
					previousEngines.ForEach(be => be.Dispose());
					return error;
				}
				// A read-only document is refused unless the engine still allows transforming it
				// upward.
				if (previousEngine.ReadOnly && !previousEngine.ReadOnlyButTransformUpAllowed)
				{
					previousEngines.ForEach(be => be.Dispose());
					return "ERROR:Transform to existing billing:" + _Divers.Iif_langue(Globals.Langue,
									"Record currently unmodifiable!",
									"Record momenteel niet wijzigbaar!",
									"Enregistrement temporairement non modifiable !");
				}

				if (!previousEngine.TransformToBillingEngine(billingEngine, transformDirection))
				{
					var error = $"ERROR:Transform to existing billing:{Api.Iif_langue(Globals.Langue, "Sequenz", "Sequence", "Sequentie", "Séquence")} : \"{billingEngine.Journal}\" : {previousEngine.LastError}";
					previousEngines.ForEach(be => be.Dispose());
					return error;
				}
			}

			previousEngines?.ForEach(be => be.Dispose());
			previousEngines = null;

			return null;
		}

		// Transform the base64string to byte[] if necessary
		internal void transformVarbinaryFromData(System.Data.DataTable dtOrig, Dictionary<string, object> data, out string error, List<string> ignoreKey = null)
		{
			error = null;
			// Only keys that are not ignored, name a byte[] column, and hold a string or null are
			// converted. ToList snapshots them because data is modified in the loop. Null becomes
			// DBNull and anything else is base64-decoded; the first invalid string sets error with
			// its key and stops.
			foreach (var d in data.Where(d => ignoreKey?.Contains(d.Key) != true && dtOrig.Columns.Contains(d.Key) && (d.Value is string || d.Value == null) && dtOrig.Columns[d.Key].DataType == typeof(byte[])).ToList())
			{
				try
				{
					data.Remove(d.Key);
					data.Add(d.Key, d.Value == null ? DBNull.Value : Convert.FromBase64String((string)d.Value));
				}
				catch (Exception ex)
				{
					error = d.Key + " " + ex.Message;
					break;
				}
			}
		}
	}
}
