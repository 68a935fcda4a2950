/*
 * Serves inventory editing and device licensing to a remote client. InventoryInit and
 * InventorySave each log the user in, open a new or existing inventory through InventoryEngine,
 * and trim the line table with prepareDataTableLignesInvent. InventoryInit returns the header and
 * lines as XML along with a hash. InventorySave expects that hash back, applies header values,
 * deleted lines and added lines, then saves. checkDeviceId checks a device against an encrypted
 * list kept in PARAMSMEMO and against a disabled list fetched once from a REST service, and
 * registers new devices up to a licensed limit. disableDeviceOnRestApi reports a device as
 * disabled to that service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using MercatorApi;
using MercatorController;
using MercatorExtensions;
using MercatorPenguinServer.FileView;
using MercatorUi;

namespace MercatorPenguinServer.MultiMain {
	public partial class MarshalledMercator : IDisposable {

		#region InventoryAndDevices

		#region Inventory
		/// <summary>
		/// Returns the inventory data for editing. On success ret carries the DataSet XML; on
		/// failure ret carries an "ERROR:"-prefixed message and the other fields keep their
		/// defaults.
		/// </summary>
		public InventoryInitResponseFromMarshalledMercator InventoryInit(InventoryInitRequestForMarshalledMercator inventoryInitRequest) {
			#region InventoryInit
			string xamlOut = null;
			string hash = null;
			bool isReadOnly = false;
			bool serialsRequired = false;
			bool lotsRequired = false;

			// A non-null result from the login is an error text, so no engine is opened for a user
			// who cannot log in.
			string res = this.mercatorMain.LoginForMercatorPenguinServer(inventoryInitRequest.idUser);
			if(res != null)
				return new InventoryInitResponseFromMarshalledMercator() { ret = "ERROR:Login : " + res };

			// A null or empty inventoryId opens a new inventory of the requested type; otherwise
			// the existing one is loaded by id and piece. The using block disposes the engine on
			// every return path below.
			using(MercatorUi.Engine.Gescom.InventoryEngine inventoryEngine = string.IsNullOrEmpty(inventoryInitRequest.inventoryId) ? MercatorUi.Engine.Gescom.InventoryEngine.InitNew(inventoryInitRequest.inventoryType) : MercatorUi.Engine.Gescom.InventoryEngine.InitExisting(inventoryInitRequest.inventoryType, inventoryInitRequest.inventoryId, inventoryInitRequest.inventoryPiece)) {
				// A null DataSet means the engine failed to initialise, and LastError holds the
				// reason.
				if(inventoryEngine.DataSet == null)
					return new InventoryInitResponseFromMarshalledMercator() { ret = "ERROR:Init : " + inventoryEngine.LastError };
				// A single line with a non-empty num_serie blocks the whole inventory, whatever
				// SerialsRequired says. The Contains check keeps the row lookup from failing when
				// the column is absent.
				if(inventoryEngine.LIGNES_D.Columns.Contains("NUM_SERIE") && inventoryEngine.LIGNES_D.RowsEnumerable().Any(dr => !string.IsNullOrEmpty(dr["num_serie"].ToString())))
					return new InventoryInitResponseFromMarshalledMercator() { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "This inventory contains serial numbers. It may not be modified!", "Deze inventaris bevat serienummers. Het kan niet worden veranderd!", "Cet inventaire contient des numéros de série. Il ne peut être modifié !") };

				isReadOnly = inventoryEngine.ReadOnly;
				serialsRequired = inventoryEngine.SerialsRequired;
				lotsRequired = inventoryEngine.LotsRequired;

				// The client must send this hash back as hashFromPenguin on save, where it is
				// compared to detect concurrent changes.
				hash = inventoryEngine.Hash;

				// The tables are copies, so trimming and adding columns never alters the engine's
				// own tables. Table 0 is the header and table 1 is the lines.
				var dataSet = new DataSet();
				dataSet.Tables.Add(inventoryEngine.PIEDS_D.Table.Copy());
				dataSet.Tables.Add(inventoryEngine.LIGNES_D.Copy());

				// The lines are trimmed first, so removed columns get no LINE| counterpart in the
				// header.
				prepareDataTableLignesInvent(dataSet.Tables[1], inventoryEngine.SerialsRequired, inventoryInitRequest.reqSql2ExtraColumns);

				// Each remaining line column except ID and binary columns is mirrored in the
				// header as "LINE|name" with a neutral value. For example, a double column Q
				// becomes LINE|Q = 0, a DateTime column gets 1900-01-01, and types not listed stay
				// null. This step writes to header row 0, so that row must exist.
				foreach(DataColumn dataColumn in dataSet.Tables[1].ColumnsEnumerable(dc => ((dc.DataType != typeof(byte[])))
					&& (!dc.ColumnName.Equals("ID", StringComparison.InvariantCultureIgnoreCase)))) {
					var columnTitle = "LINE|" + dataColumn.ColumnName;
					dataSet.Tables[0].Columns.Add(columnTitle, dataColumn.DataType);
					if(dataColumn.DataType == typeof(string))
						dataSet.Tables[0].Rows[0][columnTitle] = "";
					else if((dataColumn.DataType == typeof(byte)) || (dataColumn.DataType == typeof(short)) || (dataColumn.DataType == typeof(int)) || (dataColumn.DataType == typeof(long)) || (dataColumn.DataType == typeof(double)) || (dataColumn.DataType == typeof(float)) || (dataColumn.DataType == typeof(decimal)))
						dataSet.Tables[0].Rows[0][columnTitle] = 0;
					else if(dataColumn.DataType == typeof(bool))
						dataSet.Tables[0].Rows[0][columnTitle] = false;
					else if(dataColumn.DataType == typeof(DateTime))
						dataSet.Tables[0].Rows[0][columnTitle] = new DateTime(1900, 1, 1);
				}
				fixNullImages(dataSet.Tables[0]);
				addLibTargetSig(dataSet.Tables[0], inventoryInitRequest.targetSigs);


				// A changed layout is returned only when the customizer implements the
				// context-aware updater and a pending xmlDoc exists; otherwise xamlChanged stays
				// null.
				if(inventoryEngine.Customizer is MercatorUi.ICustomizers.IXmlDocumentUpdaterWithContextInfo updaterWCI && this.xmlDoc != null) {
					updaterWCI.XmlDocumentUpdateWithContextInfo(this.xmlDoc, new MercatorUi.Engine.Gescom.Tools.InventoryDocDescriptor(inventoryInitRequest.inventoryType, inventoryInitRequest.inventoryId, inventoryInitRequest.inventoryPiece, inventoryInitRequest.defaultValues));
					xamlOut = this.xmlDoc.OuterXml;
				}
				// Clearing xmlDoc here means a pending document is applied to one init that
				// reaches this point and is not reused by the next one.
				this.xmlDoc = null;


				return new InventoryInitResponseFromMarshalledMercator() { ret = Api.DataSetToXmlString(dataSet), xamlChanged = xamlOut, isReadOnly = isReadOnly, serialsRequired = serialsRequired, lotsRequired = lotsRequired, hash = hash };
			}
			#endregion InventoryInit
		}

		/// <summary>
		/// Makes every line column writable and drops the columns the client does not edit.
		/// Columns.Remove throws when a name is absent, so the unconditional removals require those
		/// columns to exist. Only ID_LOT_ORI and CENTRALE are checked first. NUM_SERIE is kept only
		/// when serials are required.
		/// </summary>
		void prepareDataTableLignesInvent(DataTable dt_lignes, bool serialsRequired, string reqSql2ExtraColumns) {
			#region prepareDataTableLignesInvent
			dt_lignes.ColumnsEnumerable().ToList().ForEach(c => c.ReadOnly = false);
			// Constraints are cleared before removing columns, because a column that takes part in
			// a constraint cannot be removed.
			dt_lignes.Constraints.Clear();
			dt_lignes.Columns.Remove("NATURE");
			dt_lignes.Columns.Remove("ID_DEPOT");
			dt_lignes.Columns.Remove("DATE");
			dt_lignes.Columns.Remove("PIECE");
			dt_lignes.Columns.Remove("ID_DOC");
			if(!serialsRequired)
				dt_lignes.Columns.Remove("NUM_SERIE");
			dt_lignes.Columns.Remove("SERIE");
			dt_lignes.Columns.Remove("ID_USER");
			dt_lignes.Columns.Remove("HEURE");
			if(dt_lignes.Columns.Contains("ID_LOT_ORI"))
				dt_lignes.Columns.Remove("ID_LOT_ORI");
			dt_lignes.Columns.Remove("ID_DEPOT1");
			dt_lignes.Columns.Remove("ID_DEPOT2");
			dt_lignes.Columns.Remove("Q_ORI");
			dt_lignes.Columns.Remove("RECNO");
			dt_lignes.Columns.Remove("LIGNE2");
			dt_lignes.Columns.Remove("BLOQUE_D1");
			dt_lignes.Columns.Remove("BLOQUE_D2");
			dt_lignes.Columns.Remove("ID_LIGNE1");
			if(dt_lignes.Columns.Contains("CENTRALE")) //in case of STOCK sql engine
				dt_lignes.Columns.Remove("CENTRALE");
			dt_lignes.Columns.Remove("SEL");
			dt_lignes.Constraints.Clear();

			addSavedAndReqSql2ExtraColumns(dt_lignes, reqSql2ExtraColumns, "ID_ART");
			#endregion prepareDataTableLignesInvent
		}


		/// <summary>
		/// Saves a client-edited inventory. Errors come back as "ERROR:" text in ret. On success
		/// the response carries the saved id and piece, plus refreshed data when saveNoClose is
		/// set.
		/// </summary>
		public InventorySaveResponseFromMarshalledMercator InventorySave(InventorySaveRequestForMarshalledMercator inventorySaveRequest) {
			#region InventorySave
			//list of FileView.ItemDescriptor
			List<FileView.ItemDescriptor> fileViewItemDescriptors = editFileViewsInfoFromData(inventorySaveRequest.data);

			// These start as the request values and are replaced after Save, so a newly created
			// inventory reports the id and piece it was given.
			string idDoc = inventorySaveRequest.inventoryId;
			long piece = inventorySaveRequest.inventoryPiece;
			string xmlRet = null;
			string hash = null;

			string res = this.mercatorMain.LoginForMercatorPenguinServer(inventorySaveRequest.idUser);
			if(res != null)
				return new InventorySaveResponseFromMarshalledMercator() { ret = "ERROR:Login : " + res };

			using(MercatorUi.Engine.Gescom.InventoryEngine inventoryEngine = string.IsNullOrEmpty(inventorySaveRequest.inventoryId) ? MercatorUi.Engine.Gescom.InventoryEngine.InitNew(inventorySaveRequest.inventoryType) : MercatorUi.Engine.Gescom.InventoryEngine.InitExisting(inventorySaveRequest.inventoryType, inventorySaveRequest.inventoryId, inventorySaveRequest.inventoryPiece)) {
				if(inventoryEngine.DataSet == null)
					return new InventorySaveResponseFromMarshalledMercator() { ret = "ERROR:Init : " + inventoryEngine.LastError };
				// A read-only engine rejects the save before any data is applied.
				if(inventoryEngine.ReadOnly)
					return new InventorySaveResponseFromMarshalledMercator() { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Record currently unmodifiable!", "Record momenteel niet wijzigbaar!", "Enregistrement temporairement non modifiable !") };

				// The concurrency check runs only when both hashes are non-empty. A new inventory,
				// or a client that sends no hash, skips it.
				if(!string.IsNullOrEmpty(inventoryEngine.Hash) && !string.IsNullOrEmpty(inventorySaveRequest.hashFromPenguin)) {
					if(inventoryEngine.Hash != inventorySaveRequest.hashFromPenguin)
						return new InventorySaveResponseFromMarshalledMercator() { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Dieses Inventar wurde während Ihrer Änderungen geändert und kann daher nicht gespeichert werden!", "This inventory was modified during your modifications and therefore cannot be saved!", "Deze inventaris wordt tijdens uw wijzigingen gewijzigd en kan daarom niet worden opgeslagen!", "Cet inventaire a été modifié pendant vos modifications et ne peut donc être sauvegardé !") };
				}

				// Binary header values are decoded from the request first. Any parse error aborts
				// before the engine is changed.
				transformVarbinaryFromData(inventoryEngine.PIEDS_D.Table, inventorySaveRequest.data, out var varbinParseError, ignoreKey: null);
				if(!string.IsNullOrWhiteSpace(varbinParseError))
					return new InventorySaveResponseFromMarshalledMercator() { ret = "ERROR:" + varbinParseError };


				var eva = new MercatorUi.Engine.Gescom.InventoryEngine.PenguinServerBeforeValidateDataEventArgs(inventorySaveRequest.inventoryId, inventorySaveRequest.inventoryPiece, inventorySaveRequest.inventoryType, inventorySaveRequest.idUser, inventorySaveRequest.data, inventorySaveRequest.deletedLines);
				// Handlers of this event can veto the save by setting BlockingMessage; a non-blank
				// message is returned to the client as is.
				inventoryEngine.OnPenguinServerBeforeValidateData(eva);
				if(!string.IsNullOrWhiteSpace(eva.BlockingMessage))
					return new InventorySaveResponseFromMarshalledMercator() { ret = "ERROR:" + eva.BlockingMessage };


				// The validation key is built from the type, e.g. type 1 gives ".|Inv1". A
				// non-null result is an error message.
				string validateError = validateData(inventorySaveRequest.data, ".|Inv" + inventorySaveRequest.inventoryType.ToString());
				if(validateError != null)
					return new InventorySaveResponseFromMarshalledMercator() { ret = "ERROR:" + validateError };

				// Only type 1 with transformToFinalInventory set is transformed. This happens
				// before header values and lines are applied, and a failure aborts with the
				// engine's LastError.
				if(inventorySaveRequest.transformToFinalInventory && (inventorySaveRequest.inventoryType == 1)) {
					if(!inventoryEngine.TransformUp(0))
						return new InventorySaveResponseFromMarshalledMercator() { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Umwandlung in das endgültige Inventar", "Transforming to final inventory", "Omzetten naar definitieve inventaris", "Transformation en inventaire final") + " : " + inventoryEngine.LastError };
				}

				// Copies request values into the header, skipping key, depot and computed totals
				// fields and any key that is not a header column. The first assignment that throws
				// aborts the save, and its key is named in the error.
				foreach(var kv in inventorySaveRequest.data) {
					if(kv.Key != "ID_DOC" && kv.Key != "PIECE" && kv.Key != "TYPE" && kv.Key != "ID_DEPOT1" && kv.Key != "ID_DEPOT2" && !kv.Key.StartsWith("TOT_Q") && !kv.Key.StartsWith("INVENT_ZERO") && inventoryEngine.PIEDS_D.Table.Columns.Contains(kv.Key)) {
						try { inventoryEngine.PIEDS_D[kv.Key] = kv.Value; } catch
						(Exception ee) { return new InventorySaveResponseFromMarshalledMercator() { ret = "ERROR:" + kv.Key + " " + ee.Message }; }
					}
				}

				// Lines are deleted by ID. Equals compares boxed values, so an id only matches
				// when its type equals the column's type. Ids that match nothing are ignored.
				foreach(var deletedLineId in inventorySaveRequest.deletedLines) {
					var lineToDelete = inventoryEngine.LIGNES_D.RowsEnumerable().FirstOrDefault(dr => dr["ID"].Equals(deletedLineId));
					if(lineToDelete != null)
						inventoryEngine.LIGNES_D.Rows.Remove(lineToDelete);
				}

				// With the MPLACE option the two handlers are attached. The Disposed handler
				// detaches both when the using block disposes the engine.
				if(Globals.MercatorOptions.Contains("MPLACE")) {
					inventoryEngine.Disposed += InventoryEngine_Disposed_ifMplace;
					inventoryEngine.AfterInsertItem += InventoryEngine_AfterInsertItem_Mplace;
				}

				// The added-lines XML must always hold a table, even an empty one; a missing or
				// table-less DataSet rejects the save.
				var dataSet = Api.DataSetFromXmlString(inventorySaveRequest.xmlAddedLines);
				if(dataSet == null || dataSet.Tables.Count == 0)
					return new InventorySaveResponseFromMarshalledMercator() { ret = "ERROR:Invalid added lines table!" };
				foreach(DataRow drAddedLine in dataSet.Tables[0].Rows) {
					// Each added line is appended and merged from the client row twice, before and
					// after InsertItem, with different column name lists. A failed InsertItem
					// aborts before Save is called and names the article id in the error.
					int idx = inventoryEngine.AppendLine();
					Api.DataRowMerge(inventoryEngine.LIGNES_D.Rows[idx], drAddedLine, true, new[] { "ID", "ID_ART", "DESIGNATIO", "DISPO", "Q" }, false, true);

					if(!inventoryEngine.InsertItem((drAddedLine["ID_ART"].ToString()), inventoryEngine.LIGNES_D.Rows[idx], Convert.ToDouble(drAddedLine["Q"]), true)) {
						return new InventorySaveResponseFromMarshalledMercator() { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Add Line", "Lijn Bijvoegen", "Ajouter Ligne") + " = " + drAddedLine["ID_ART"].ToString() + " : " + inventoryEngine.LastError };
					}
					Api.DataRowMerge(inventoryEngine.LIGNES_D.Rows[idx], drAddedLine, true, new[] { "ID", "ID_ART", "DESIGNATIO", "ID_MPLACE" }, false, true);
				}

				if(inventorySaveRequest.doGroup)
					inventoryEngine.Group(false);

				// Amounts are recomputed after every line change and before Save, so the stored
				// totals reflect the final lines.
				inventoryEngine.UpdateAmounts();
				// The client's answers are handed to the engine through an extended property of
				// its DataSet, under the key PenguinBeforeSaveAnswers.
				inventoryEngine.DataSet.ExtendedProperties.AddOrUpdate("PenguinBeforeSaveAnswers", inventorySaveRequest.beforeSaveAnswers);

				if(fileViewItemDescriptors != null && fileViewItemDescriptors.Count > 0) {
					MercatorUi.Engine.Gescom.InventoryEngine.DuringSaveEventHandler duringSave = null;
					// The handler unsubscribes itself on its first call, so the file view data is
					// written only once. It uses the save's own SqlCommand. On error it cancels
					// the save and sets LastError, so the failure message returned after Save
					// carries that text.
					duringSave = (object o, MercatorUi.Engine.Gescom.InventoryEngine.DuringSaveEventArgs ev) => {
						inventoryEngine.DuringSave -= duringSave;
						var errMess = saveInDbFileViewsInfo(ev.SqlCommand, fileViewItemDescriptors, true);
						if(errMess != null) {
							ev.CancelSave = true;
							inventoryEngine.LastError = errMess;
						}
					};
					inventoryEngine.DuringSave += duringSave;
				}

				if(!inventoryEngine.Save())
					return new InventorySaveResponseFromMarshalledMercator() { ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Saving", "Opslaan", "Sauvegarde") + " : " + inventoryEngine.LastError };

				idDoc = inventoryEngine.IdDoc;
				piece = inventoryEngine.Piece;

				// Only with saveNoClose are a fresh hash and refreshed data returned, letting the
				// client keep editing and save again. Otherwise hash and xmlLinesIfNoClose are
				// null.
				if(inventorySaveRequest.saveNoClose) {
					hash = inventoryEngine.Hash;

					// Without withPied only the trimmed lines table is returned. With it, the
					// header and lines are returned together as the DataSet "DsInventory", after
					// addLineColumnsToPied.
					if(!inventorySaveRequest.withPied) {
						var dataTableToReturn = inventoryEngine.LIGNES_D.Copy();
						prepareDataTableLignesInvent(dataTableToReturn, inventoryEngine.SerialsRequired, inventorySaveRequest.reqSql2ExtraColumns);
						xmlRet = Api.DataTableToXmlString(dataTableToReturn);
					} else {
						var dataTablePied = inventoryEngine.PIEDS_D.Table.Copy();
						var dataTableLignes = inventoryEngine.LIGNES_D.Copy();
						prepareDataTableLignesInvent(dataTableLignes, inventoryEngine.SerialsRequired, inventorySaveRequest.reqSql2ExtraColumns);

						var ds = new DataSet("DsInventory");
						ds.Tables.AddRange([dataTablePied, dataTableLignes]);
						addLineColumnsToPied(ds);
						xmlRet = Api.DataSetToXmlString(ds);
					}
				}


				return new InventorySaveResponseFromMarshalledMercator() { hashForSaveOnly = hash, savedId = idDoc, savedPiece = piece, xmlLinesIfNoClose = xmlRet };
			}
			#endregion InventorySave
		}
		/// <summary>
		/// Detaches both MPLACE handlers, so the disposed engine keeps no reference to this
		/// instance.
		/// </summary>
		private void InventoryEngine_Disposed_ifMplace(object sender, EventArgs e) {
			MercatorUi.Engine.Gescom.InventoryEngine eng = (MercatorUi.Engine.Gescom.InventoryEngine)sender;
			eng.Disposed -= InventoryEngine_Disposed_ifMplace;
			eng.AfterInsertItem -= InventoryEngine_AfterInsertItem_Mplace;
		}
		/// <summary>
		/// When the stock row's s_mplace flag is false, the line's id_mplace is cleared.
		/// </summary>
		private void InventoryEngine_AfterInsertItem_Mplace(object sender, MercatorUi.Engine.Gescom.InventoryEngine.AfterInsertItemEventArgs e) {
			if(!Convert.ToBoolean(e.DataRowStock["s_mplace"]))
				e.DataRowLignes["id_mplace"] = "";
		}
		#endregion Inventory

		/// <summary>
		/// Returns null when the device may be used; otherwise it returns an "ERROR:"-prefixed
		/// message. With addDeviceAllowed set, an unknown device is registered if the licensed
		/// count allows it.
		/// </summary>
		private string checkDeviceId(string deviceId, bool addDeviceAllowed) {
			if(string.IsNullOrEmpty(deviceId))
				return "ERROR:deviceId is null in checkDeviceId!";

			using(MercatorSqlConnection conn = new MercatorSqlConnection(Globals.RepData, false))
			using(SqlCommand cmd = new SqlCommand("select valeur from PARAMSMEMO (NOLOCK) where type='PENG_BILLG'\r\nselect options from VOUCHER (NOLOCK)", conn.Connection)) {
				List<string> pengBillGdevices = null;
				DataSet ds = Api.Zselect(conn.Connection, cmd);
				if(ds == null) {
					log("Getting licencing information: " + Api.LastError);
					return "ERROR:Getting licencing information : " + Api.LastError;
				}

				// The stored options must match the options this instance loaded. Any difference
				// asks for a restart instead of checking against stale values. This line reads row
				// 0, so a VOUCHER row must exist.
				if(ds.Tables[1].Rows[0][0].ToString() != Globals.MercatorOptions)
					return "ERROR:Please restart instance !";

				if(ds.Tables[0].Rows.Count > 0) {
					// SecurityKey is set just for this decryption and reset afterwards. A decrypt
					// or JSON failure is swallowed and leaves the list null, which is then
					// reported as the feature being unavailable, as is a missing PARAMSMEMO row.
					MercatorCryptorEngine.CryptorEngine.SecurityKey = getKey(Globals.MercatorNomUtil, Globals.MercatorNomSite);
					try {
						string decrypted = MercatorCryptorEngine.CryptorEngine.Decrypt(ds.Tables[0].Rows[0][0].ToString(), false);
						pengBillGdevices = Api.JsonConvertDeserializeObject<List<string>>(decrypted);
					} catch { }
					MercatorCryptorEngine.CryptorEngine.SecurityKey = "";
				}

				// The disabled list is fetched once per instance; the flag is set only after a
				// successful fetch. A failure returns an error, and the next call tries again. The
				// fetch runs before the availability check below.
				if(!previouslyRegisteredDevicesFromRestApiDone) {
					try {
						var listDisabledDevicesDescriptor = new MercatorEuRestApiClient.PenguinListDisabledDevicesDescriptor() { Host = hostName, Instance = AppDomain.CurrentDomain.FriendlyName };
						var listDisabledDevicesResult = xFunctions.xCallWebServiceSync<MercatorEuRestApiClient.PenguinListDisabledDevicesResult>("https://restapi.example/api/PenguinListDisabledDevices", listDisabledDevicesDescriptor);
						if(!string.IsNullOrEmpty(MercatorEuRestApiClient.lastError))
							throw new ApplicationException(MercatorEuRestApiClient.lastError);
						if(!string.IsNullOrEmpty(listDisabledDevicesResult.Error))
							throw new ApplicationException(listDisabledDevicesResult.Error);

						previouslyRegisteredDevices.AddRange(listDisabledDevicesResult.Result);
						log("Disabled devices found on Mercator RestApi : " + listDisabledDevicesResult.Result.Count);
					} catch(Exception er1) {
						log("Getting disabled devices from Mercator RestApi : " + er1.Message);
						return "ERROR:Getting disabled devices from Mercator RestApi  : " + er1.Message;
					}
					this.previouslyRegisteredDevicesFromRestApiDone = true;
				}

				if(pengBillGdevices == null)
					return "ERROR:" + Api.Iif_langue(Globals.Langue, "Sie verfügen leider nicht über diese Funktionalität! Bitte überprüfen Sie Ihre Voucher.", "This functionality is unfortunately not available in your configuration! Please check your voucher.", "Deze functionaliteit is niet beschikbaar in uw configuratie! Gelieve uw voucher te controleren.", "Vous ne disposez malheureusement pas de cette fonctionnalité ! Veuillez vérifier votre voucher.");

				// A device whose id starts with any disabled entry is refused, ignoring case.
				if(this.previouslyRegisteredDevices.Any(g => deviceId.StartsWith(g.ToString(), StringComparison.InvariantCultureIgnoreCase)))
					return "ERROR:" + Api.Iif_langue(Globals.Langue
						, "Leider können Sie diese Funktionalität nicht verwenden! Ihr Gerät wurde bereits autorisiert, ist jedoch nicht mehr autorisiert."
						, "Unfortunately, you cannot use this functionality! Your device has already been authorized but is no longer authorized."
						, "Helaas kunt u deze functionaliteit niet gebruiken! Uw apparaat werd al geautoriseerd, maar is het niet langer."
						, "Vous ne pouvez malheureusement pas utiliser cette fonctionnalité ! Votre appareil a déjà été autorisé mais ne l'est plus.");

				// Only the first 36 characters of deviceId are compared, and a stored entry
				// matches when it starts with them. An unknown device is refused unless
				// addDeviceAllowed is set.
				if(!pengBillGdevices.Any(s => s.StartsWith(Api.Left(deviceId, 36), StringComparison.InvariantCultureIgnoreCase)) && !addDeviceAllowed)
					return "ERROR:" + Api.Iif_langue(Globals.Langue
						, "Leider können Sie diese Funktionalität nicht verwenden! Ihr Gerät ist nicht autorisiert."
						, "Unfortunately, you cannot use this functionality! Your device is not authorized."
						, "Helaas kunt u deze functionaliteit niet gebruiken! Uw apparaat is niet geautoriseerd."
						, "Vous ne pouvez malheureusement pas utiliser cette fonctionnalité ! Votre appareil n'est pas autorisé.");

				if(!pengBillGdevices.Any(s => s.StartsWith(Api.Left(deviceId, 36), StringComparison.InvariantCultureIgnoreCase))) {
					// The limit is read from "PENGUINBILLING=n/"; the appended "/" lets the option
					// be found when it is last. For example, "X/PENGUINBILLING=3" gives 3. With 3
					// devices listed, 3 - 3 < 1 refuses the new device; with 2 listed, it is
					// added.
					int limit = Api.ValSafeInt(Api.StrExtract(Globals.MercatorOptions + "/", "PENGUINBILLING=", "/"));
					if(limit - pengBillGdevices.Count < 1)
						return "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Maximum concurrent users: ", "Maximum aantal gebruikers: ", "Nombre maximum d'utilisateurs : ") + limit + "\r\n" + _Divers.Iif_langue(Globals.Langue, "Already logged:", "In dienst:", "En service :") + pengBillGdevices.Count;

					// The full deviceId is stored, not its 36-character prefix. The whole list is
					// re-encrypted and written back by reusing the same command with new text and
					// a parameter.
					pengBillGdevices.Add(deviceId);
					cmd.CommandText = "update PARAMSMEMO set valeur=@valeur where type='PENG_BILLG'";
					MercatorCryptorEngine.CryptorEngine.SecurityKey = getKey(Globals.MercatorNomUtil, Globals.MercatorNomSite);
					string encrypted = MercatorCryptorEngine.CryptorEngine.Encrypt(Api.JsonConvertSerializeObject(pengBillGdevices), false);
					cmd.Parameters.AddWithValue("@valeur", encrypted).SqlDbType= SqlDbType.VarChar;
					MercatorCryptorEngine.CryptorEngine.SecurityKey = "";
					if(!Api.SqlExec(cmd)) {
						log("Check maximum concurrent users: " + Api.LastError);
						return "ERROR:Check maximum concurrent users: " + Api.LastError;
					}

					log("Device added : " + deviceId);
				}

				return null;
			}
		}

		#endregion BulkInstance

		/// <summary>
		/// Reports a device to the REST service as disabled, or only tests the call when test is
		/// set. It returns null on success and error text otherwise; exceptions are caught and
		/// returned as their message.
		/// </summary>
		internal string disableDeviceOnRestApi(string hostName, Guid id, bool test) {
			try {
				var innerName = PenguinServerMercatorInstance.Divers.name;
				var disableDeviceDescriptor = new MercatorEuRestApiClient.PenguinDisabledDeviceDescriptor() { Host = hostName, Instance = innerName, Test = test, Id = id };
				var disableDeviceResult = xFunctions.xCallWebServiceSync<MercatorEuRestApiClient.PenguinDisabledDeviceResult>("https://restapi.example/api/PenguinDisabledDevice", disableDeviceDescriptor);
				// The client's static lastError is checked before the result's own Error field.
				if(!string.IsNullOrEmpty(MercatorEuRestApiClient.lastError))
					return MercatorEuRestApiClient.lastError;
				if(!string.IsNullOrEmpty(disableDeviceResult.Error))
					return disableDeviceResult.Error;
				if(test)
					log($"Registering device {id} as disabled on Mercator RestApi");
				else
					log($"Device {id} registered as disabled on Mercator RestApi");
			} catch(Exception er2) {
				return er2.Message;
			}
			return null;
		}
	}
}
