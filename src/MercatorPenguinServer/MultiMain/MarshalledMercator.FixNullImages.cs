/*
 * Replaces null values in the byte[] columns of a table's first row with empty byte arrays; the
 * table must hold at least one row.
 */
using System;
using System.Data.Common;
using System.Linq;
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
		private void fixNullImages(System.Data.DataTable dt)
		{
			// boucler sur les colonnes images source null et les remplacer par un byte[0]
			foreach (DataColumn d in dt.Columns.Cast<DataColumn>().Where(p => p.DataType == typeof(Byte[]) && (dt.Rows[0][p] == null || dt.Rows[0][p] == System.DBNull.Value)))
			{
				// A read-only column is made writable first, since assigning to it would otherwise
				// throw.
				if (d.ReadOnly)
					d.ReadOnly = false;
				dt.Rows[0][d] = new byte[0];
			}
		}
	}
}
