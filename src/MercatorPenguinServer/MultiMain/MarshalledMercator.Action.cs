/*
 * Loads and saves one CRM action record for the Penguin server client, with every failure returned
 * as a string starting with "ERROR:". ActionInit logs the user in and builds an ActionEngine for a
 * new or existing action. It copies the engine's ACTIONS table into a standalone DataSet, adds a
 * "fait" flag, empty images and target labels, and returns it as XML with the engine hash and
 * read-only flag; it also applies and then clears the shared xmlDoc field. ActionSave rebuilds the
 * engine the same way and checks the hash sent back by the client. It converts and validates the
 * posted fields, writes them, and saves; file-view rows are written inside that save by a one-shot
 * DuringSave handler.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Data;
using System.ComponentModel;
using System.Dynamic;
using System.Text.Json;
using MercatorApi;
using MercatorCryptorEngine;
using MercatorExtensions;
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
		#region Actions

		public ActionInitResponseFromMarshalledMercator ActionInit(ActionInitRequestForMarshalledMercator actionInitRequest)
		{
			string xamlToSend = null;

			// Each request logs in as its own user before any engine work; a non-null result is
			// the login error text.
			var loginError = mercatorMain.LoginForMercatorPenguinServer(actionInitRequest.idUser);
			if (loginError != null)
				return new ActionInitResponseFromMarshalledMercator { ret = $"ERROR:Login : " + loginError }; // on conserve le protocole "ERROR:"+libre pour ne pas changer le JS côté client

			// An empty module name leaves Undefined; Enum.Parse throws on a name that is not a
			// member of _SigEnum.
			MercatorUi.Sig._SigEnum actionModuleAsEnum = _SigEnum.Undefined;
			if (!string.IsNullOrEmpty(actionInitRequest.actionModule))
				actionModuleAsEnum = (_SigEnum)Enum.Parse(typeof(_SigEnum), actionInitRequest.actionModule);

			// An empty actionId creates a new action from the template; otherwise the existing
			// action is opened. The finally below disposes the engine on every return path.
			MercatorUi.Engine.Crm.ActionEngine engine = string.IsNullOrEmpty(actionInitRequest.actionId) ?
				ActionEngine.InitNew(actionModuleAsEnum, actionInitRequest.actionIdSig, actionInitRequest.actionTempl, actionInitRequest.externalDb) :
				ActionEngine.InitExisting(actionInitRequest.actionId, actionModuleAsEnum, actionInitRequest.actionIdSig, actionInitRequest.externalDb);

			try
			{
				// A null DataSet is how the engine reports a failed init; LastError holds the
				// reason.
				if (engine.DataSet == null)
					return new ActionInitResponseFromMarshalledMercator { ret = "ERROR:Init : " + engine.LastError };

				bool isReadOnly = engine.ReadOnly;
				var dsActions = new DataSet();
				// The table is copied so the returned data no longer depends on the engine, which
				// is disposed before the caller serializes nothing more from it.
				dsActions.Tables.Add(engine.ACTIONS.Table.Copy());
				dsActions.Tables[0].Columns.Add("fait", typeof(bool));
				// The client gets a boolean instead of the date: a date_done on or before 1 Jan
				// 1900 gives false, any later date gives true. This reads row 0, so the copied
				// table must hold one row.
				dsActions.Tables[0].Rows[0]["fait"] = Convert.ToDateTime(dsActions.Tables[0].Rows[0]["date_done"]) > new DateTime(1900, 1, 1);

				// remplacement des image sql null par un tableau byte de 0
				fixNullImages(dsActions.Tables[0]);

				// Ajout de décodage des champs cible de signature
				addLibTargetSig(dsActions.Tables[0], actionInitRequest.targetSigs);

				// Ajout du custo s'il a été construit
				if (engine.Customizer is IXmlDocumentUpdaterWithContextInfo && xmlDoc != null)
				{
					// xmlDoc is a field of this class; the customizer edits it with the action's
					// context, and the resulting XML is returned as xamlChanged.
					var customizerWithXmlContext = (IXmlDocumentUpdaterWithContextInfo)engine.Customizer;
					customizerWithXmlContext.XmlDocumentUpdateWithContextInfo(xmlDoc, new MercatorUi.Engine.Crm.Tools.ActionDescriptor(actionInitRequest.actionId, actionModuleAsEnum, actionInitRequest.actionIdSig, actionInitRequest.actionTempl, actionInitRequest.defaultValues));
					xamlToSend = xmlDoc.OuterXml;
				}
				// Cleared whether or not it was used, so a prepared document applies to one
				// ActionInit only.
				xmlDoc = null;


				return new ActionInitResponseFromMarshalledMercator
				{
					ret = Api.DataSetToXmlString(dsActions),
					hash = engine.Hash,
					isReadOnly = isReadOnly,
					xamlChanged = xamlToSend,
				};
			}
			finally
			{
				engine?.Dispose();
			}
		}

		public ActionSaveResponseFromMarshalledMercator ActionSave(ActionSaveRequestForMarshalledMercator actionSaveRequest)
		{
			ActionSaveResponseFromMarshalledMercator ret;

			// File-view edits are taken out of data first, so the "EditFileViews__" key is neither
			// validated nor written as a column. Bad JSON throws here instead of returning an
			// "ERROR:" string.
			List<MercatorPenguinServer.FileView.ItemDescriptor> fileViewItemDescriptors = editFileViewsInfoFromData(actionSaveRequest.data);

			string error = mercatorMain.LoginForMercatorPenguinServer(actionSaveRequest.idUser);
			if (error != null)
				return new ActionSaveResponseFromMarshalledMercator { ret = $"ERROR:Login : " + error };

			MercatorUi.Sig._SigEnum actionModuleAsEnum = _SigEnum.Undefined;
			if (!string.IsNullOrEmpty(actionSaveRequest.actionModule))
				actionModuleAsEnum = (_SigEnum)Enum.Parse(typeof(_SigEnum), actionSaveRequest.actionModule);

			using (MercatorUi.Engine.Crm.ActionEngine engine = string.IsNullOrEmpty(actionSaveRequest.actionId) ?
				ActionEngine.InitNew(actionModuleAsEnum, actionSaveRequest.actionIdSig, actionSaveRequest.actionTempl, actionSaveRequest.externalDb) :
				ActionEngine.InitExisting(actionSaveRequest.actionId, actionModuleAsEnum, actionSaveRequest.actionIdSig, actionSaveRequest.externalDb))
			{
				if (engine.DataSet == null)
					return new ActionSaveResponseFromMarshalledMercator { ret = "ERROR:Init : " + engine.LastError };
				if (engine.ReadOnly)
					return new ActionSaveResponseFromMarshalledMercator { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Record currently unmodifiable!", "Record momenteel niet wijzigbaar!", "Enregistrement temporairement non modifiable !") };
				// Concurrency check against the hash returned by ActionInit: if both hashes are
				// present and differ, the record changed since the client loaded it and the save
				// is refused. An empty hash on either side skips the check.
				if (!string.IsNullOrEmpty(engine.Hash) && !string.IsNullOrEmpty(actionSaveRequest.hashFromPenguin) && engine.Hash != actionSaveRequest.hashFromPenguin)
					return new ActionSaveResponseFromMarshalledMercator { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Diese Aktion wurde während Ihrer Änderungen geändert und kann daher nicht gespeichert werden!", "This action was modified during your modifications and therefore cannot be saved!", "Deze actie wordt tijdens uw wijzigingen gewijzigd en kan daarom niet worden opgeslagen!", "Cette action a été modifiée pendant vos modifications et ne peut donc être sauvegardée !") };


				// remplacer base64 par le byte[]
				transformVarbinaryFromData(engine.ACTIONS.Table, actionSaveRequest.data, out string strErr, new List<string> { "FAIT" });
				// "FAIT" is skipped because it is the client-side boolean, not a stored varbinary
				// column.
				if (!string.IsNullOrWhiteSpace(strErr))
					return new ActionSaveResponseFromMarshalledMercator { ret = $"ERROR:{strErr}" };

				MercatorUi.Engine.Crm.ActionEngine.PenguinServerBeforeValidateDataEventArgs beforeValidateEvent = new MercatorUi.Engine.Crm.ActionEngine.PenguinServerBeforeValidateDataEventArgs(actionSaveRequest.actionId, actionModuleAsEnum, actionSaveRequest.actionIdSig, actionSaveRequest.actionTempl, actionSaveRequest.idUser, actionSaveRequest.data);
				// Handlers of this event can block the save by setting BlockingMessage.
				engine.OnPenguinServerBeforeValidateData(beforeValidateEvent);

				if (!string.IsNullOrWhiteSpace(beforeValidateEvent.BlockingMessage))
					return new ActionSaveResponseFromMarshalledMercator { ret = "ERROR:" + beforeValidateEvent.BlockingMessage };

				// validateData may rewrite values inside data, so the loop below writes the
				// validated values.
				if ((error = validateData(actionSaveRequest.data, actionSaveRequest.actionTempl)) != null)
					return new ActionSaveResponseFromMarshalledMercator { ret = $"ERROR:{error}" };


				// The done state is read from the stored date before any field is written. "FAIT"
				// then calls MarkAsDone only when the state changes; for example, stored done with
				// FAIT true does nothing.
				bool wasDone = Convert.ToDateTime(engine.ACTIONS["date_done"]) > new DateTime(1900, 1, 1);
				foreach (var d in actionSaveRequest.data)
				{
					if (d.Key != "FAIT")
					{
						try
						{
							// The first column that rejects its value aborts the request with the
							// key and message; Save is never reached, so nothing is stored.
							engine.ACTIONS[d.Key] = d.Value;
						}
						catch (Exception ex)
						{
							return new ActionSaveResponseFromMarshalledMercator { ret = $"ERROR:" + d.Key + " " + ex.Message };
						}
					}
					else
					{
						if (wasDone != Convert.ToBoolean(d.Value))
						{
							engine.MarkAsDone(Convert.ToBoolean(d.Value));
						}
					}
				}

				if (engine.IsNew)
				{
					// A new action without ID_DROITSP keeps the template's rights when the version
					// is at least 11.0 and the template has droitsp_from_templ set with a
					// non-empty id_droitsp. Otherwise it gets a creator right string built from
					// the user id.
					if (!actionSaveRequest.data.ContainsKey("ID_DROITSP") || actionSaveRequest.data["ID_DROITSP"] == null || actionSaveRequest.data["ID_DROITSP"].ToString() == "")
					{
						if (Globals.MercatorVersion2 >= Globals.MercatorVersion_011_000 && engine.ACTTEMPL.Table.Columns.Contains("droitsp_from_templ") &&
							engine.ACTTEMPL.Value<bool>("droitsp_from_templ") && engine.ACTTEMPL.Table.Columns.Contains("id_droitsp") && engine.ACTTEMPL["id_droitsp"].ToString() != "")
						{
							// droits repris du modèle
						}
						else
						{
							// idem bouton New dans action frontale
							engine.ACTIONS["id_droitsp"] = "CREATOR_" + actionSaveRequest.idUser + "            1|";
						}
					}

					// A new action is owned by the requesting user, and "users" defaults to the
					// current user's name when not posted.
					engine.ACTIONS["id_user"] = actionSaveRequest.idUser;
					if (!actionSaveRequest.data.ContainsKey("USERS") || actionSaveRequest.data["USERS"] == null || actionSaveRequest.data["USERS"].ToString() == "")
						engine.ACTIONS["users"] = Globals.CurrentUser["nom"].ToString();
				}

				// The client's answers to before-save questions reach the save logic through this
				// extended property.
				engine.DataSet.ExtendedProperties.AddOrUpdate("PenguinBeforeSaveAnswers", actionSaveRequest.beforeSaveAnswers);

				if (fileViewItemDescriptors != null && fileViewItemDescriptors.Count > 0)
				{
					MercatorUi.Engine.Crm.ActionEngine.DuringSaveEventHandler delOneShoot = null;
					// The handler unsubscribes on its first call, so it runs once for this Save.
					// It writes the FILES rows on the engine's own SqlCommand. On failure it
					// cancels the save and sets LastError, which then appears in the "Saving"
					// error below.
					delOneShoot = (o, ev) =>
					{
						engine.DuringSave -= delOneShoot;

						var saveErr = saveInDbFileViewsInfo(ev.SqlCommand, fileViewItemDescriptors, true);
						if (saveErr != null)
						{
							ev.CancelSave = true;
							engine.LastError = saveErr;
						}
					};
					engine.DuringSave += delOneShoot;
				}

				if (!engine.Save())
					return new ActionSaveResponseFromMarshalledMercator { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Saving", "Opslaan", "Sauvegarde") + " : " + engine.LastError };

				// On success the client receives the document lock identifier after the
				// "ACTIONIDENT:" prefix.
				ret = new ActionSaveResponseFromMarshalledMercator { ret = "ACTIONIDENT:" + engine.DocLockIdent };
			}

			return ret;
		}
		#endregion
	}
}
