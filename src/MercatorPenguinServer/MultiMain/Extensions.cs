/*
 * Extension helpers: one keeps a PropertyCollection in step with a value, the other moves a
 * billing document to another journal. Transform looks up the target journal's type in SEQUENC and
 * compares it with the document's current type to choose TransformUp, TransformEqual or
 * TransformDown. It returns null on success and an "ERROR:"-prefixed message otherwise.
 */
using MercatorUi.Engine.Gescom;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Data;
using MercatorApi;
using MercatorUi.Engine;
using MercatorUi;
using MercatorUi.Engine.Gescom.Billing;

namespace MercatorPenguinServer.MultiMain
{
	public static class Extensions
	{
		/// <summary>
		/// Dico par extension de méthode
		/// </summary>
		/// <param name="propertyCollection"></param>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public static void AddOrUpdate(this PropertyCollection propertyCollection, object key, object value)
		{
			// A null value removes the key if it is present and otherwise does nothing. A non-null
			// value overwrites an existing entry or adds a new one, so this method never stores
			// null under a key.
			if (value == null)
				if (propertyCollection.ContainsKey(key))
					propertyCollection.Remove(key);
				else;
			else
				if (propertyCollection.ContainsKey(key))
				propertyCollection[key] = value;
			else
				if (!propertyCollection.ContainsKey(key))
				propertyCollection.Add(key, value);
		}

		/// <summary>
		/// Transform with errors
		/// </summary>
		/// <param name="billingEngine"></param>
		/// <param name="billingTargetSequence"></param>
		/// <returns></returns>
		public static string Transform(this BillingEngine billingEngine, string billingTargetSequence)
		{
			// Targeting the document's own journal, compared without regard to case, does nothing
			// and is reported as success.
			if (string.Compare(billingEngine.Journal, billingTargetSequence, StringComparison.InvariantCultureIgnoreCase) == 0)
				return null;
			if (billingEngine.ReadOnly && !(billingEngine.ReadOnlyButTransformUpAllowed))
				return "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Record currently unmodifiable!", "Record momenteel niet wijzigbaar!", "Enregistrement temporairement non modifiable !");

			// The case-sensitive collation makes the journal match exact in SQL. The module
			// parameter is 1 when TypeVA is V and 2 otherwise.
			string sql = "select type from SEQUENC where (journal=@journal COLLATE SQL_Latin1_General_CP1_CS_AS) and (module=@module)";
			if (Globals.MercatorOptions.Contains("PROD") && billingEngine.TypeVAP == MercatorUi.Engine.Gescom.Billing.TypeVAPEnum.BonLivraison_Prod)
				sql += " and (prod=1)";

			// LastError is cleared so a null result can be told apart: with an error text the
			// query failed, and without one the sequence does not exist.
			Api.LastError = "";
			object o = Api.ZselectDirect(Globals.RepData, sql,
				new MercatorApi.MercatorSqlParam("@journal", billingTargetSequence, SqlDbType.Char),
				new MercatorApi.MercatorSqlParam("@module", billingEngine.TypeVA == MercatorUi.Engine.Gescom.Billing.TypeVAEnum.V ? 1 : 2));
			if (o == null && !string.IsNullOrEmpty(Api.LastError))
				return "ERROR:Select TargetSequence : " + Api.LastError;
			if (o == null)
				return "ERROR:" + Api.Iif_langue(Globals.Langue, "Sequenz", "Sequence", "Sequentie", "Séquence") + " : \"" + billingTargetSequence + "\" : " + Api.Iif_langue(Globals.Langue, MercatorApi.IifLangueEnum.WontFindKey);
			int typeTarget = Convert.ToInt32(o);
			int typeSource = billingEngine.Type;
			// Example: a document of type 3 sent to a sequence of type 1 goes through TransformUp.
			// If the chosen call returns false, the engine's LastError is returned.
			if (typeTarget < typeSource && !billingEngine.TransformUp(billingTargetSequence)
				|| typeTarget == typeSource && !billingEngine.TransformEqual(billingTargetSequence)
				|| typeTarget > typeSource && !billingEngine.TransformDown(billingTargetSequence))
				return "ERROR:" + Api.Iif_langue(Globals.Langue, "Sequenz", "Sequence", "Sequentie", "Séquence") + " : \"" + billingTargetSequence + "\" : " + billingEngine.LastError;
			// After a successful transform, the DataSet's rows are marked unchanged.
			billingEngine.DataSet.AcceptChanges();
			return null;
		}
	}
}
