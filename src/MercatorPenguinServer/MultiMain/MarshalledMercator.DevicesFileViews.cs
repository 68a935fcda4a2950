/*
 * Holds the admin maintenance view of Penguin billing and the file-view persistence.
 * GetBillingDevicesInfo lists billing engines kept for external apps, closing one on request, and
 * reads the encrypted list of authorized devices from PARAMSMEMO. When asked to, it removes
 * matching devices, notifies the REST site and writes the re-encrypted list back.
 * editFileViewsInfoFromData pulls file-view edits out of posted data, and saveInDbFileViewsInfo
 * turns them into one parameterized FILES batch on a given command. CryptorEngine.SecurityKey is
 * static state, set just before each encrypt or decrypt and cleared to "" afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Data;
using System.Dynamic;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Data.SqlClient;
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

		public MaintenanceResult GetBillingDevicesInfo(GetBillingDevicesInfoRequestForMarshalledMercator getBillingDevicesInfoRequest)
		{
			if (!string.IsNullOrEmpty(getBillingDevicesInfoRequest.billingEngineToclose))
				log("BillingEngine close request for " + getBillingDevicesInfoRequest.billingEngineToclose);
			if (!string.IsNullOrEmpty(getBillingDevicesInfoRequest.deviceToDisable))
				log("Device disable request for " + getBillingDevicesInfoRequest.deviceToDisable);

			// 1 : récupérer les BillingEngines
			MaintenanceResult maintenanceResult = new MaintenanceResult();
			maintenanceResult.BillingEngines = new List<BillingEngineDescriptor>();
			// Only billing engines whose TagString starts with "BillingEngineWithLines_" are
			// listed. ToArray snapshots the shared collection before any engine is disposed.
			foreach (MercatorUi.Engine.Gescom.BillingEngine be in Globals.EnginesUsedByExtApp.Values
				.OfType<MercatorUi.Engine.Gescom.BillingEngine>().Where(b => !string.IsNullOrEmpty(b.TagString) && b.TagString.StartsWith("BillingEngineWithLines_")).ToArray())
			{
				// The engine asked for is disposed and left out of the returned list; the others
				// are described.
				if (getBillingDevicesInfoRequest.billingEngineToclose == be.UniqueIdForExtApp)
				{
					lock (be)
					{
						// la tâche de balayage dans thread principal pourrait sinon les close au bout de 15mn pendant le transfert du résultat ci-dessous
						be.Dispose();
					}
				}
				else
				{
					maintenanceResult.BillingEngines.Add(new BillingEngineDescriptor
					{
						Journal = be.Journal,
						Piece = be.Piece,
						LastAction = be.TagDateTime,
						Tag = be.TagString,
						UniqueIdForExtApp = be.UniqueIdForExtApp,
					});
				}
			}

			// 2 : récupérer les deviceID autorisés
			List<String> allPenguinBillingDevices = null;

			// LastError is reset so that a null result can be told apart. Null with an error means
			// the select failed, while null without one means no row, which is treated as an empty
			// device list.
			Api.LastError = "";
			var o = Api.ZselectDirect(Globals.RepData, "select valeur from PARAMSMEMO (NOLOCK) where type='PENG_BILLG'");
			bool disableDeviceOnError = false;
			if (o == null && !string.IsNullOrEmpty(Api.LastError))
			{
				maintenanceResult.Error = Api.LastError;
				log("Disabling device " + getBillingDevicesInfoRequest.deviceToDisable + " (select)  : " + maintenanceResult.Error);
				disableDeviceOnError = true;
			}
			else if (o == null)
			{
				// inconsistance!
				// on doit trouver cette clé avec au moins un device par défaut, donc c'est inconsistant!
				allPenguinBillingDevices = new List<string>();
			}
			else
			{
				CryptorEngine.SecurityKey = getKey(Globals.MercatorNomUtil, Globals.MercatorNomSite);
				try
				{
					string devicesListJson = (string)CryptorEngine.Decrypt(o.ToString(), false);
					allPenguinBillingDevices = Api.JsonConvertDeserializeObject<List<string>>(devicesListJson);

					if (allPenguinBillingDevices == null)
						throw new ApplicationException("GetBillingDevicesInfoForAdminView : allPenguinBillingDevices is null!");
				}
				catch (Exception ex)
				{
					maintenanceResult.Error = ex.Message;
					log("Disabling device " + getBillingDevicesInfoRequest.deviceToDisable + " (Exception during Decrypt)  : " + maintenanceResult.Error);
					disableDeviceOnError = true;
				}
				CryptorEngine.SecurityKey = "";
			}

			// 3 : Supprimer de la liste des devices autorisés, dans la base et sur le site rest
			// INICONSISTANCE HYPOTHETIQUE SI ERREUR SUR AVANT OU APRES ET/OU DANS
			if (!disableDeviceOnError)
			{
				List<string> toRemove = new List<string>();
				// Entries are matched by prefix: each one begins with a 36-character GUID, parsed
				// below with Substring(0, 36). An empty deviceToDisable removes nothing.
				foreach (var devicesString in allPenguinBillingDevices)
				{
					if (!string.IsNullOrEmpty(getBillingDevicesInfoRequest.deviceToDisable) && devicesString.StartsWith(getBillingDevicesInfoRequest.deviceToDisable))
						toRemove.Add(devicesString);
				}

				if (toRemove.Count > 0)
				{
					foreach (var deviceString in toRemove)
					{
						allPenguinBillingDevices.Remove(deviceString);
						// Each removed device is first disabled on the REST site with true. Any
						// error there leaves the database list unchanged.
						string err = disableDeviceOnRestApi(getBillingDevicesInfoRequest.hostName, new Guid(deviceString.Substring(0, 36)), true);
						if (err != null)
						{
							maintenanceResult.Error = err;
							disableDeviceOnError = true;
							log("Disabling device (DisableDeviceOnRestApi) " + deviceString + " : " + err);
						}
						else
						{
							log("Disabling device " + deviceString);
						}
					}

					if (!disableDeviceOnError)
					{
						// The re-encrypted list is written only when every REST call succeeded.
						using (var conn = new MercatorSqlConnection(Globals.RepData, false))
						{
							using (var cmd = new SqlCommand("update PARAMSMEMO set valeur=@valeur where type='PENG_BILLG'", conn.Connection))
							{
								CryptorEngine.SecurityKey = getKey(Globals.MercatorNomUtil, Globals.MercatorNomSite);
								string jsonDeviceList = (string)CryptorEngine.Encrypt(Api.JsonConvertSerializeObject(allPenguinBillingDevices), false);
								cmd.Parameters.AddWithValue("@valeur", jsonDeviceList).SqlDbType = System.Data.SqlDbType.VarChar;
								CryptorEngine.SecurityKey = "";

								if (!Api.SqlExec(cmd))
									maintenanceResult.Error = Api.LastError;
								else
								{
									foreach (var deviceString in toRemove)
									{
										// Once the database update succeeds, each removed GUID is
										// recorded in previouslyRegisteredDevices and the REST
										// site is called again with false.
										previouslyRegisteredDevices.Add(new Guid(deviceString.Substring(0, 36)));
										string err = disableDeviceOnRestApi(getBillingDevicesInfoRequest.hostName, new Guid(deviceString.Substring(0, 36)), false);
									}
								}
							}
						}
					}
				}

				// AuthorizedDevices stays null when the list could not be read or a REST disable
				// failed.
				maintenanceResult.AuthorizedDevices = new List<DeviceDescriptor>(allPenguinBillingDevices.Select(s => new DeviceDescriptor { Id = s }));
			}

			MaintenanceResult ret = maintenanceResult;
			return ret;
		}

		/// <summary>
		/// Returns null when the key is absent. The key is removed afterwards so callers do not
		/// treat it as a field, and bad JSON is logged and rethrown.
		/// </summary>
		private List<MercatorPenguinServer.FileView.ItemDescriptor> editFileViewsInfoFromData(Dictionary<string, object> data)
		{
			List<MercatorPenguinServer.FileView.ItemDescriptor> editFileViewItemDescriptors = null;
			if (data.ContainsKey("EditFileViews__"))
			{
				try
				{
					editFileViewItemDescriptors = Api.JsonConvertDeserializeObject<List<MercatorPenguinServer.FileView.ItemDescriptor>>(data["EditFileViews__"].ToString());
				}
				catch (Exception ex)
				{
					log("EditFileViews Json Deserialize : " + ex.Message);
					throw;
				}

				data.Remove("EditFileViews__");
			}

			return editFileViewItemDescriptors;
		}

		private string saveInDbFileViewsInfo(SqlCommand cmd, List<MercatorPenguinServer.FileView.ItemDescriptor> fileViewItemDescriptors, bool fromEngine = false)
		{
			if (fileViewItemDescriptors == null || !fileViewItemDescriptors.Any())
				return null;

			cmd.Parameters.Clear();

			StringBuilder sqlSaveEditFileViews = new StringBuilder();
			int paramId = 1;
			foreach (MercatorPenguinServer.FileView.ItemDescriptor d in fileViewItemDescriptors)
			{
				if (d.IsDeleted)
				{
					sqlSaveEditFileViews.AppendLine($"delete from FILES where id=@id{paramId}");
					cmd.Parameters.AddWithValue("@id" + paramId, d.Guid);
				}
				else if (d.IsNew)
				{
					// A new file first ensures that its folder row exists, meaning a row with that
					// filepath and a null filename, then inserts the file row itself.
					sqlSaveEditFileViews.AppendLine($"if not exists(select * from FILES where (filepath=@filepath{paramId}) and (filename is null))");
					sqlSaveEditFileViews.AppendLine($"    insert into FILES (filepath) values (@filepath{paramId})");
					sqlSaveEditFileViews.AppendLine($"insert into FILES (id,filepath,filename,filecontent,modif) values (@id{paramId},@filepath{paramId},@filename{paramId},@filecontent{paramId},@modif{paramId})");
					cmd.Parameters.AddWithValue("@id" + paramId, d.Guid);
					cmd.Parameters.AddWithValue("@filepath" + paramId, d.FilePath).SqlDbType = System.Data.SqlDbType.Char;
					cmd.Parameters.AddWithValue("@filename" + paramId, d.FileName).SqlDbType = System.Data.SqlDbType.Char;
					cmd.Parameters.AddWithValue("@filecontent" + paramId, d.Content); // [[ System.Data.SqlDbType.VarBinary cause an exception during execution 
					cmd.Parameters.AddWithValue("@modif" + paramId, d.Modif);
				}

				paramId++;
			}

			cmd.CommandText = sqlSaveEditFileViews.ToString();
			if (!Api.SqlExec(cmd))
			{
				// Only a standalone call rolls back here; inside an engine save the caller cancels
				// the save instead.
				if (!fromEngine)
					Api.SafeRollback(cmd.Transaction);
				return "ERROR:Insert/Delete EditFileViews : " + Api.GetLastError();
			}

			return null; // c'est bon!!
		}
	}
}
