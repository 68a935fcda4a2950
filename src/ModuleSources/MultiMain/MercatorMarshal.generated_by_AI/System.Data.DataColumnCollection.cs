using System;
using System.Data.Common;
using System.Linq;
using System.Data;
using System.Windows;
using System.ComponentModel;
using System.Dynamic;
using System.Windows.Controls;
using System.Web;
using System.Text.Json;
using MercatorApi;
using MercatorApi.ValueObjects;
using MercatorCryptorEngine;
using MercatorApi.QueryBuilding;
using MercatorApi.Logging;
using MercatorUi;
using MercatorUi.Agenda;
using MercatorUi.Catalog;
using MercatorUi.Drivers;
using MercatorUi.Engine.Crm;
using MercatorUi.Engine.Gescom;
using MercatorUi.Engine.Gescom.Tools;
using MercatorUi.Engine.Interfaces.Schemas;
using MercatorUi.Engine.Interfaces.Schemas.BaseDocumentLineForCatalogue;
using MercatorUi.Engine.Interfaces.Tools;
using MercatorUi.Engine.Services;
using MercatorUi.Engine.Services.ActionPagerProviders;
using MercatorUi.Engine.Tool;
using MercatorUi.ExtendedComponents;
using MercatorUi.Forms;
using MercatorUi.ICustomizers;
using MercatorUi.Interfaces;
using MercatorUi.Managers.Sig;
using MercatorUi.QuickReports;
using MercatorUi.Resources;
using MercatorUi.Sig;
using MercatorUi.Tools;
using MercatorUi.Validators;
using MercatorUi.Xaml;
using System.Runtime.CompilerServices;

namespace MercatorPenguinServer.MultiMain
{
	public partial class MarshalledMercator
	{
		private void fixNullImages(System.Data.DataTable dt)
		{
			// boucler sur les colonnes images source null et les remplacer par un byte[0]
			foreach (DataColumn d in dt.Columns.Cast<DataColumn>().Where(p => p.DataType == typeof(Byte[]) && (dt.Rows[0][p] == null || dt.Rows[0][p] == System.DBNull.Value)))
			{
				if (d.ReadOnly)
					d.ReadOnly = false;
				dt.Rows[0][d] = new byte[0];
			}
		}
	}
}
