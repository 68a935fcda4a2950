/*
 * Serves a handheld device's picking of an existing billing document in two calls. PickingInit
 * opens the document. It can transform the document into a target sequence and merge further
 * source documents into it. It then returns the header and lines as XML, together with a hash.
 * PickingSave reopens the document, or reuses an engine already registered under the external-app
 * id. It refuses the save if the hash sent back no longer matches. Otherwise it applies header
 * values, deleted and added lines, lot/location and SSCC assignments (splitting lines where
 * needed), then saves. Both calls set the shared hostName and log in the user before touching the
 * engine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using MercatorUi;
using MercatorExtensions;
using MercatorApi;
using MercatorUi.Engine.Gescom.Tools;
using MercatorUi.Engine.Gescom.Billing;
using MercatorUi.Engine.Gescom;
using MercatorUi.Interfaces;
using MercatorUi.ICustomizers;


namespace MercatorPenguinServer.MultiMain
{
	public partial class MarshalledMercator : IDisposable
	{
		/// <summary>
		/// Every failure returns a response whose ret holds a message instead of XML. The engine is
		/// opened from the first entry of billingDocs only, so an empty list throws before any
		/// check runs.
		/// </summary>
		public PickingInitResponseFromMarshalledMercator PickingInit(PickingInitRequestForMarshalledMercator PickingInitRequest)
		{
			string xamlChanged = null;
			string uniqueIdForExtApp = null;
			string hash = null;
			bool isReadOnly = false;
			// varQ starts as "Q" and is replaced by the engine's own quantity column name before
			// the success response. isReadOnly is never changed, so every response carries false.
			string varQ = "Q";
			this.hostName = PickingInitRequest.hostName;
			// A non-null message means the device is refused. It is returned as ret unchanged,
			// unlike the login message below, which gets an "ERROR:Login" prefix.
			string msgDevice = this.checkDeviceId(PickingInitRequest.deviceId, true);
			if (msgDevice != null)
			{
				return new PickingInitResponseFromMarshalledMercator
				{
					ret = msgDevice
				};
			}
			string msgLogin = this.mercatorMain.LoginForMercatorPenguinServer(PickingInitRequest.idUser);
			if (msgLogin != null)
			{
				return new PickingInitResponseFromMarshalledMercator
				{
					ret = "ERROR:Login : " + msgLogin
				};
			}
			// Enum.Parse throws on a name that is not a TypeVAEnum member, and nothing here
			// catches it.
			TypeVAEnum typeVAEnum = (TypeVAEnum)Enum.Parse(typeof(TypeVAEnum), PickingInitRequest.billingTypeVA);
			using (BillingEngine billingEngine = BillingEngine.InitExisting(typeVAEnum, PickingInitRequest.billingType, PickingInitRequest.billingDocs[0].billingId, PickingInitRequest.billingDocs[0].billingJournal, PickingInitRequest.billingDocs[0].billingPiece))
			{
				// Engines still open for this device id are closed first, with the newly opened
				// engine passed along.
				this.BillingCloseAllEnginesOpenOnThisDevice(PickingInitRequest.deviceId, billingEngine);
				// Locking the engine instance serializes any other code that locks the same object
				// while the document is prepared.
				lock (billingEngine)
				{
					// A null DataSet means the document could not be loaded, and LastError holds
					// the reason.
					if (billingEngine.DataSet == null)
					{
						return new PickingInitResponseFromMarshalledMercator
						{
							ret = "ERROR:Init : " + billingEngine.LastError
						};
					}
					// A read-only document is accepted only when the engine reports
					// ReadOnlyButTransformUpAllowed.
					if (billingEngine.ReadOnly && !billingEngine.ReadOnlyButTransformUpAllowed)
					{
						return new PickingInitResponseFromMarshalledMercator
						{
							ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Record currently unmodifiable!", "Record momenteel niet wijzigbaar!", "Enregistrement temporairement non modifiable !")
						};
					}
					// Such a document must also come with a target sequence. Otherwise it is
					// refused, with a "(2)" marker in the French text so the two refusals can be
					// told apart.
					if (billingEngine.ReadOnlyButTransformUpAllowed && string.IsNullOrWhiteSpace(PickingInitRequest.billingTargetSequence))
					{
						return new PickingInitResponseFromMarshalledMercator
						{
							ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Record currently unmodifiable!", "Record momenteel niet wijzigbaar!", "Enregistrement temporairement non modifiable(2) !")
						};
					}
					if (!string.IsNullOrEmpty(PickingInitRequest.billingTargetSequence))
					{
						// The comparison ignores case, so a target "ab" equals journal "AB".
						// Transforming into the source's own sequence is logged and refused.
						if (PickingInitRequest.billingTargetSequence.Equals(billingEngine.Journal, StringComparison.InvariantCultureIgnoreCase))
						{
							this.log("PickingInit : BillingTargetSequence \"" + PickingInitRequest.billingTargetSequence + "\" should not be equal to source sequence!");
							return new PickingInitResponseFromMarshalledMercator
							{
								ret = "PickingInit : BillingTargetSequence \"" + PickingInitRequest.billingTargetSequence + "\" should not be equal to source sequence!"
							};
						}
						// Transform signals failure through a non-empty string. From here on, the
						// engine holds the transformed document.
						string transformError = billingEngine.Transform(PickingInitRequest.billingTargetSequence);
						if (!string.IsNullOrEmpty(transformError))
						{
							this.log("PickingInit :" + transformError);
							return new PickingInitResponseFromMarshalledMercator
							{
								ret = transformError
							};
						}
						// Only after a transform are the remaining source documents merged in. For
						// billingDocs [A, B, C], A was opened and B and C are merged into the
						// transformed A.
						if (PickingInitRequest.billingDocs.Count > 1)
						{
							List<BillingDoc> otherBillingDocs = new List<BillingDoc>();
							otherBillingDocs.AddRange(PickingInitRequest.billingDocs);
							// This removes the first element of the copy, which has the same
							// effect as the Skip(1) used in PickingSave.
							otherBillingDocs.Remove(otherBillingDocs[0]);
							string mergeError = this.transformToExistingBilling(billingEngine, PickingInitRequest.billingType, otherBillingDocs);
							if (!string.IsNullOrWhiteSpace(mergeError))
							{
								this.log("PickingInit :" + mergeError);
								return new PickingInitResponseFromMarshalledMercator
								{
									ret = mergeError
								};
							}
						}
						// Serial numbers are completed on the transformed document before its
						// lines are copied out.
						this.CompleteSerialsWithoutAsk(billingEngine);
					}
					// The order of tables matters. Table 0 is the header copy and table 1 the
					// lines copy. The helpers below use these indexes, and
					// prepareDataTableLignesPicking looks at Tables[0] of the lines' DataSet for
					// COMPICKING.
					DataSet dataSet = new DataSet();
					dataSet.Tables.Add(billingEngine.PIEDS.Table.Copy());
					hash = billingEngine.Hash;
					varQ = billingEngine.VarQ;
					dataSet.Tables.Add(billingEngine.LIGNES.Copy());
					// The first line is dropped only after a transform, when the source header
					// PIEDS2[0] has a type listed in the REF_TRAN_ parameter for this TypeVA, and
					// only if that line has an empty ID_ARTICLE.
					this.prepareDataTableLignesPicking(dataSet.Tables[1], PickingInitRequest.reqSql2ExtraColumns, !string.IsNullOrEmpty(PickingInitRequest.billingTargetSequence) && billingEngine.PIEDS2 != null && Globals.Params["REF_TRAN_" + billingEngine.TypeVA.ToString()].Contains(billingEngine.PIEDS2[0]["type"].ToString()));
					this.addLineColumnsToPied(dataSet);
					this.fixNullImages(dataSet.Tables[0]);
					this.addLibTargetSig(dataSet.Tables[0], PickingInitRequest.targetSigs);
					// The customizer can rewrite the shared xmlDoc using the document's context.
					// The changed XML is returned only then; otherwise xamlChanged stays null.
					if (billingEngine.Customizer is IXmlDocumentUpdaterWithContextInfo && this.xmlDoc != null)
					{
						((IXmlDocumentUpdaterWithContextInfo)billingEngine.Customizer).XmlDocumentUpdateWithContextInfo(this.xmlDoc, new MercatorUi.Engine.Gescom.Tools.BillingDocDescriptor(typeVAEnum, PickingInitRequest.billingType, billingEngine.Id, billingEngine.Journal, billingEngine.Piece, PickingInitRequest.defaultValues));
						xamlChanged = this.xmlDoc.OuterXml;
					}
					// The engine is stamped with this device id and the current time, and gets a
					// BeforeDisposing handler, so it is known as an engine with lines for this
					// device.
					billingEngine.TagString = "BillingEngineWithLines_" + PickingInitRequest.deviceId;
					billingEngine.TagDateTime = DateTime.Now;
					billingEngine.BeforeDisposing += new CancelEventHandler(this.BillingEngine_BeforeDisposing_if_withLines);
					uniqueIdForExtApp = billingEngine.UniqueIdForExtApp;
					// An EngineCloser is attached only if the Tag is still empty, so an engine
					// that already has one keeps it.
					if (billingEngine.Tag == null)
					{
						billingEngine.Tag = new EngineCloser(billingEngine, PickingInitRequest.autoCloseBillingEngine, new EngineCloser.GenericDelegateVoid1String(this.log));
					}
					// The hash returned here is what PickingSave expects back as hashFromPenguin.
					// A different engine hash at save time refuses the save.
					return new PickingInitResponseFromMarshalledMercator
					{
						ret = MercatorApi.Api.DataSetToXmlString(dataSet),
						hash = hash,
						isReadOnly = isReadOnly,
						uniqueIdForExtApp = uniqueIdForExtApp,
						varQ = varQ,
						xamlChanged = xamlChanged
					};
				}
			}
		}

		/// <summary>
		/// Runs only when the engine has a serial sub-engine and serials are required. The handler
		/// sets Cancel on every DuringComplete event raised during Complete. It is detached in
		/// finally, so even if Complete throws, later Complete calls on this engine do not inherit
		/// it.
		/// </summary>
		private void CompleteSerialsWithoutAsk(BillingEngine billingEngine)
		{
			if (billingEngine.SerialSubEngine != null && billingEngine.SerialsRequired)
			{
				SerialSubEngine.CompleteEventHandler completeEventHandler = null;
				try
				{
					completeEventHandler = delegate(object s, SerialSubEngine.CompleteEventArgs e)
					{
						e.Cancel = true;
					};
					billingEngine.SerialSubEngine.DuringComplete += completeEventHandler;
					billingEngine.SerialSubEngine.Complete();
				}
				finally
				{
					billingEngine.SerialSubEngine.DuringComplete -= completeEventHandler;
				}
			}
		}

		/// <summary>
		/// Builds a string literal for DataTable.Select filters by doubling single quotes, so
		/// "O'Neil" becomes "O''Neil". Null and DBNull both convert to an empty string.
		/// </summary>
		private static string filterLiteral(object value)
		{
			return Convert.ToString(value).Replace("'", "''");
		}

		/// <summary>
		/// Same device and login checks as PickingInit, then a chain of stages. Each stage either
		/// fails, undoing pending changes and returning an error, or hands over to the next. The
		/// final stage is Save, which returns the saved id, journal and piece.
		/// </summary>
		public PickingSaveResponseFromMarshalledMercator PickingSave(PickingSaveRequestForMarshalledMercator PickingSaveRequest)
		{
			string uniqueIdForExtApp = null;
			string hashForSaveOnly = null;
			this.hostName = PickingSaveRequest.hostName;
			// Passes false to checkDeviceId, where PickingInit passes true.
			string msgDevice = this.checkDeviceId(PickingSaveRequest.deviceId, false);
			if (msgDevice != null)
			{
				return new PickingSaveResponseFromMarshalledMercator
				{
					ret = msgDevice
				};
			}
			string msgLogin = this.mercatorMain.LoginForMercatorPenguinServer(PickingSaveRequest.idUser);
			if (msgLogin != null)
			{
				return new PickingSaveResponseFromMarshalledMercator
				{
					ret = "ERROR:Login : " + msgLogin
				};
			}
			TypeVAEnum typeVAEnum = (TypeVAEnum)Enum.Parse(typeof(TypeVAEnum), PickingSaveRequest.billingTypeVA);
			BillingEngine billingEngine = null;
			// When the device sends an external-app id that is registered in
			// Globals.EnginesUsedByExtApp, that engine is reused instead of reloading the
			// document. The cast throws if the registered engine is not a BillingEngine.
			if (PickingSaveRequest.uniqueIdForExtAppIn != null)
			{
				IEngine engine;
				if (Globals.EnginesUsedByExtApp.TryGetValue(PickingSaveRequest.uniqueIdForExtAppIn, out engine))
				{
					billingEngine = (BillingEngine)engine;
				}
			}
			// Assigned on every path that does not return early from inside the lock, and returned
			// once the engine has been disposed.
			PickingSaveResponseFromMarshalledMercator result;
			using (BillingEngine billingEngine2 = billingEngine ?? BillingEngine.InitExisting(typeVAEnum, PickingSaveRequest.billingType, PickingSaveRequest.billingDocs[0].billingId, PickingSaveRequest.billingDocs[0].billingJournal, PickingSaveRequest.billingDocs[0].billingPiece))
			{
				lock (billingEngine2)
				{
					if (billingEngine2.DataSet == null)
					{
						return new PickingSaveResponseFromMarshalledMercator
						{
							ret = "ERROR:Init : " + billingEngine2.LastError
						};
					}
					if (billingEngine2.ReadOnly && !billingEngine2.ReadOnlyButTransformUpAllowed)
					{
						return new PickingSaveResponseFromMarshalledMercator
						{
							ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Record currently unmodifiable!", "Record momenteel niet wijzigbaar!", "Enregistrement temporairement non modifiable !")
						};
					}
					// The check runs only when both hashes are non-empty. If the device got "abc"
					// from PickingInit and the engine now reports another hash, the document
					// changed meanwhile and the save is refused.
					if (!string.IsNullOrEmpty(billingEngine2.Hash) && !string.IsNullOrEmpty(PickingSaveRequest.hashFromPenguin) && billingEngine2.Hash != PickingSaveRequest.hashFromPenguin)
					{
						return new PickingSaveResponseFromMarshalledMercator
						{
							ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Dieses Dokument wurde während Ihrer Änderungen geändert und kann daher nicht gespeichert werden!", "This document was modified during your modifications and therefore cannot be saved!", "Dit document wordt tijdens uw wijzigingen gewijzigd en kan daarom niet worden opgeslagen!", "Ce document a été modifié pendant vos modifications et ne peut donc être sauvegardé !")
						};
					}
					if (!string.IsNullOrEmpty(PickingSaveRequest.targetSequence))
					{
						string transformError = billingEngine2.Transform(PickingSaveRequest.targetSequence);
						if (!string.IsNullOrEmpty(transformError))
						{
							this.log("PickingSave :" + transformError);
							return new PickingSaveResponseFromMarshalledMercator
							{
								ret = transformError
							};
						}
						// Further source documents are merged only when the engine was freshly
						// opened here. A reused engine skips the merge.
						if (billingEngine == null && PickingSaveRequest.billingDocs.Count > 1)
						{
							string mergeError = this.transformToExistingBilling(billingEngine2, PickingSaveRequest.billingType, PickingSaveRequest.billingDocs.Skip(1).ToList());
							if (!string.IsNullOrWhiteSpace(mergeError))
							{
								this.log("PickingSave :" + mergeError);
								return new PickingSaveResponseFromMarshalledMercator
								{
									ret = mergeError
								};
							}
						}
					}
					if (PickingSaveRequest.transformInInit && !billingEngine2.IsModified)
					{
						// This writes REFERENCE back onto itself. The value is unchanged, so its
						// only effect is through the engine's change tracking on an engine that
						// reported no modification.
						billingEngine2.PIEDS["REFERENCE"] = billingEngine2.PIEDS["REFERENCE"];
					}
					string varbinParseError;
					// Varbinary values from the request are written into the header table. A parse
					// error discards pending changes, so a reused engine is not left half-edited.
					this.transformVarbinaryFromData(billingEngine2.PIEDS.Table, PickingSaveRequest.data, out varbinParseError, null);
					if (!string.IsNullOrWhiteSpace(varbinParseError))
					{
						billingEngine2.DataSet.RejectChanges();
						result = new PickingSaveResponseFromMarshalledMercator
						{
							ret = "ERROR:" + varbinParseError
						};
					}
					else
					{
						// Customizers get the raw request data and deleted line ids before
						// validation. A non-blank BlockingMessage stops the save.
						BillingEngine.PenguinServerBeforeValidateDataEventArgs penguinServerBeforeValidateDataEventArgs = new BillingEngine.PenguinServerBeforeValidateDataEventArgs(billingEngine2.TypeVA, billingEngine2.Id, billingEngine2.Journal, billingEngine2.Piece, PickingSaveRequest.idUser, PickingSaveRequest.data, PickingSaveRequest.deletedLines);
						billingEngine2.OnPenguinServerBeforeValidateData(penguinServerBeforeValidateDataEventArgs);
						if (!string.IsNullOrWhiteSpace(penguinServerBeforeValidateDataEventArgs.BlockingMessage))
						{
							billingEngine2.DataSet.RejectChanges();
							result = new PickingSaveResponseFromMarshalledMercator
							{
								ret = "ERROR:" + penguinServerBeforeValidateDataEventArgs.BlockingMessage
							};
						}
						else
						{
							// The validation key is "." plus TypeVA plus journal; for TypeVA X and
							// journal J1 it is ".XJ1". A non-null result is the error text.
							string validationError = this.validateData(PickingSaveRequest.data, "." + billingEngine2.TypeVA.ToString() + billingEngine2.Journal);
							if (validationError != null)
							{
								billingEngine2.DataSet.RejectChanges();
								result = new PickingSaveResponseFromMarshalledMercator
								{
									ret = "ERROR:" + validationError
								};
							}
							else
							{
								string placeValuesError = this.PlaceValuesInPied(billingEngine2, PickingSaveRequest.data, true);
								if (!string.IsNullOrWhiteSpace(placeValuesError))
								{
									billingEngine2.DataSet.RejectChanges();
									result = new PickingSaveResponseFromMarshalledMercator
									{
										ret = placeValuesError
									};
								}
								else
								{
									// The snapshot is taken lazily, only when at least one line is
									// deleted. Rows.Remove takes rows out of the table entirely,
									// so RejectChanges cannot bring them back. Every later error
									// path therefore merges this copy back in and accepts it.
									DataTable lignesBeforeDeletion = null;
									foreach (string deletedLine in PickingSaveRequest.deletedLines)
									{
										if (lignesBeforeDeletion == null)
										{
											lignesBeforeDeletion = billingEngine2.LIGNES.Copy();
										}
										// Lines are matched on DL_ID. An id with no matching line
										// is skipped without error.
										DataRow deletedRow = billingEngine2.LIGNES.RowsEnumerable((DataRow dr) => dr["DL_ID"].Equals(deletedLine)).FirstOrDefault();
										if (deletedRow != null)
										{
											billingEngine2.LIGNES.Rows.Remove(deletedRow);
										}
									}
									// The MPLACE handlers are subscribed before the added lines
									// are inserted, so those insertions raise AfterInsertItem on
									// them.
									if (Globals.MercatorOptions.Contains("MPLACE"))
									{
										billingEngine2.Disposed += new EventHandler(this.BillingEngine_Disposed_ifMplace);
										billingEngine2.AfterInsertItem += new BillingEngine.AfterInsertItemEventHandler(this.BillingEngine_AfterInsertItem_Mplace);
									}
									// The added-lines XML must parse to at least one table even
									// when nothing was added. Otherwise the whole save is refused.
									DataSet addedLinesDataset = MercatorApi.Api.DataSetFromXmlString(PickingSaveRequest.xmlAddedLines);
									if (addedLinesDataset == null || addedLinesDataset.Tables.Count == 0)
									{
										billingEngine2.DataSet.RejectChanges();
										if (lignesBeforeDeletion != null)
										{
											billingEngine2.LIGNES.Merge(lignesBeforeDeletion);
										}
										// AcceptChanges after the merge leaves the restored lines
										// in the unchanged state.
										billingEngine2.LIGNES.AcceptChanges();
										result = new PickingSaveResponseFromMarshalledMercator
										{
											ret = "ERROR:Invalid added lines table!"
										};
									}
									else
									{
										foreach (DataRow drAdded in addedLinesDataset.Tables[0].Rows)
										{
											// Each added row gets a new line. The row is merged
											// into that line once before InsertItem and once
											// after, with VarQ swapped for ID_MPLACE in the second
											// column list. The device's values are thus applied
											// around the engine's own filling of the line.
											int nLigne = billingEngine2.AppendLine();
											Api.DataRowMerge(billingEngine2.LIGNES.Rows[nLigne], drAdded, true, new string[]
											{
												"ID_ARTICLE",
												billingEngine2.VarQ,
												"DL_ID"
											}, false, true);
											// Rows with an empty ID_ARTICLE stay as appended and
											// skip InsertItem. Article and quantity come from the
											// added row, and a failure restores the lines and
											// reports the article and LastError.
											if (drAdded["ID_ARTICLE"].ToString() != "" && !billingEngine2.InsertItem(drAdded["ID_ARTICLE"].ToString(), billingEngine2.LIGNES.Rows[nLigne], Convert.ToDouble(drAdded[billingEngine2.VarQ]), true, true, true, true, true, true))
											{
												billingEngine2.DataSet.RejectChanges();
												if (lignesBeforeDeletion != null)
												{
													billingEngine2.LIGNES.Merge(lignesBeforeDeletion);
												}
												billingEngine2.LIGNES.AcceptChanges();
												return new PickingSaveResponseFromMarshalledMercator
												{
													ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Add Line", "Lijn Bijvoegen", "Ajouter Ligne") + " = " + drAdded["ID_ARTICLE"].ToString() + " : " + billingEngine2.LastError
												};
											}
											Api.DataRowMerge(billingEngine2.LIGNES.Rows[nLigne], drAdded, true, new string[]
											{
												"ID_ARTICLE",
												"ID_MPLACE",
												"DL_ID"
											}, false, true);
										}
										// LOTMPLACE arrives as XML inside the request data. Each
										// of its rows hands a quantity of one article to lines
										// with a non-zero quantity that have not yet been
										// assigned, splitting a line when it holds more than is
										// left.
										if (PickingSaveRequest.data.ContainsKey("LOTMPLACE"))
										{
											DataSet lotMplaceDataset = MercatorApi.Api.DataSetFromXmlString(PickingSaveRequest.data["LOTMPLACE"].ToString());
											if (lotMplaceDataset == null || lotMplaceDataset.Tables.Count == 0)
											{
												billingEngine2.DataSet.RejectChanges();
												if (lignesBeforeDeletion != null)
												{
													billingEngine2.LIGNES.Merge(lignesBeforeDeletion);
												}
												billingEngine2.LIGNES.AcceptChanges();
												return new PickingSaveResponseFromMarshalledMercator
												{
													ret = "ERROR:Invalid lot-mplace lines table!"
												};
											}
											else
											{
												List<string> dl_idUse = new List<string>();
												List<string> lotMplaceFilters = new List<string>();
												if (Globals.MercatorOptions.Contains("LOT") && lotMplaceDataset.Tables[0].Columns.Contains("ID_LOT"))
												{
													lotMplaceFilters.Add("id_lot<>''");
												}
												if (Globals.MercatorOptions.Contains("MPLACE") && lotMplaceDataset.Tables[0].Columns.Contains("ID_MPLACE"))
												{
													lotMplaceFilters.Add("id_mplace<>''");
												}
												if (lotMplaceFilters.Count > 0)
												{
													// With both options on, both columns present and
													// VarQ "Q", the filter is "(id_lot<>'' or
													// id_mplace<>'') and Q<>0". With neither column
													// usable, the whole block is skipped.
													foreach (DataRow drLotMplace in lotMplaceDataset.Tables[0].Select(string.Format("({0}) and {1}<>0", string.Join(" or ", lotMplaceFilters), billingEngine2.VarQ)))
													{
														// Candidates are re-selected for each row, so a line
														// split off by an earlier row can be chosen here.
														// Lines listed in dl_idUse are excluded.
														DataRow[] candidateLines = (from r in billingEngine2.LIGNES.Select(string.Format("id_article='{0}' and {1}<>0", MarshalledMercator.filterLiteral(drLotMplace["id_article"]), billingEngine2.VarQ)).AsEnumerable()
														where !dl_idUse.Contains(r["dl_id"].ToString())
														select r).ToArray();
														if (candidateLines.Count() == 0)
														{
															billingEngine2.DataSet.RejectChanges();
															if (lignesBeforeDeletion != null)
															{
																billingEngine2.LIGNES.Merge(lignesBeforeDeletion);
															}
															billingEngine2.LIGNES.AcceptChanges();
															return new PickingSaveResponseFromMarshalledMercator
															{
																ret = "ERROR:Invalid lot-mplace lines table, original line not found!"
															};
														}
														double qRemaining = Convert.ToDouble(drLotMplace[billingEngine2.VarQ]);
														// Passes over the candidates repeat until the
														// remaining quantity is zero at Globals.N_DEC_Q
														// decimals.
														for (;;)
														{
															foreach (DataRow drLigne in candidateLines)
															{
																// Example: a row of 5 and candidates of 3 and 4. The
																// 3 fits, is assigned whole and leaves 2. The 4
																// exceeds 2, so it is split into 2 (assigned here)
																// and 2 (split off). The remainder is then 0 and the
																// loops end.
																if (Math.Abs(Convert.ToDouble(drLigne[billingEngine2.VarQ])).CompareTo(Math.Abs(qRemaining), Globals.N_DEC_Q) <= 0)
																{
																	qRemaining -= Convert.ToDouble(drLigne[billingEngine2.VarQ]);
																	if (Globals.MercatorOptions.Contains("LOT") && lotMplaceDataset.Tables[0].Columns.Contains("ID_LOT"))
																	{
																		drLigne["ID_LOT"] = drLotMplace["ID_LOT"].ToString();
																	}
																	if (Globals.MercatorOptions.Contains("MPLACE") && lotMplaceDataset.Tables[0].Columns.Contains("ID_MPLACE"))
																	{
																		drLigne["ID_MPLACE"] = drLotMplace["ID_MPLACE"].ToString();
																	}
																	dl_idUse.Add(drLigne["dl_id"].ToString());
																}
																else if (Math.Abs(Convert.ToDouble(drLigne[billingEngine2.VarQ])).CompareTo(Math.Abs(qRemaining), Globals.N_DEC_Q) > 0)
																{
																	// The split-off line is a copy of the candidate
																	// without its DL_ID. It keeps the candidate's
																	// earlier lot and location and is not in dl_idUse,
																	// so a later row can claim it.
																	int nLigneSplit = billingEngine2.AppendLineAt(billingEngine2.LIGNES.Rows.IndexOf(drLigne));
																	Api.DataRowMerge(billingEngine2.LIGNES.Rows[nLigneSplit], drLigne, false, new string[]
																	{
																		"DL_ID"
																	}, false);
																	drLigne[billingEngine2.VarQ] = qRemaining;
																	// The split-off line takes the excess quantity, the
																	// candidate keeps exactly the remainder, and
																	// UpdateAmounts recomputes the amounts after both
																	// quantities change.
																	billingEngine2.LIGNES.Rows[nLigneSplit][billingEngine2.VarQ] = Convert.ToDouble(billingEngine2.LIGNES.Rows[nLigneSplit][billingEngine2.VarQ]) - qRemaining;
																	billingEngine2.UpdateAmounts();
																	qRemaining = 0.0;
																	if (Globals.MercatorOptions.Contains("LOT") && lotMplaceDataset.Tables[0].Columns.Contains("ID_LOT"))
																	{
																		drLigne["ID_LOT"] = drLotMplace["ID_LOT"].ToString();
																	}
																	if (Globals.MercatorOptions.Contains("MPLACE") && lotMplaceDataset.Tables[0].Columns.Contains("ID_MPLACE"))
																	{
																		drLigne["ID_MPLACE"] = drLotMplace["ID_MPLACE"].ToString();
																	}
																	dl_idUse.Add(drLigne["dl_id"].ToString());
																}
																if (qRemaining.CompareTo(0.0, Globals.N_DEC_Q) == 0)
																{
																	break;
																}
															}
															if (qRemaining.CompareTo(0.0, Globals.N_DEC_Q) == 0)
															{
																break;
															}
														}
													}
												}
											}
										}
										// SSCC assignments come from the header field SSCCPICKING
										// after PlaceValuesInPied. They use the same greedy split
										// as lot/location, but each row must also match on serial
										// number.
										if (billingEngine2.PIEDS.Table.Columns.Contains("SSCCPICKING") && !string.IsNullOrWhiteSpace(billingEngine2.PIEDS["SSCCPICKING"].ToString()))
										{
											DataSet ssccDataset = MercatorApi.Api.DataSetFromXmlString(billingEngine2.PIEDS["SSCCPICKING"].ToString());
											if (ssccDataset == null || ssccDataset.Tables.Count == 0)
											{
												billingEngine2.DataSet.RejectChanges();
												if (lignesBeforeDeletion != null)
												{
													billingEngine2.LIGNES.Merge(lignesBeforeDeletion);
												}
												billingEngine2.LIGNES.AcceptChanges();
												return new PickingSaveResponseFromMarshalledMercator
												{
													ret = "ERROR:Invalid sscc lines table!"
												};
											}
											else
											{
												List<string> dl_idUse = new List<string>();
												foreach (DataRow drSscc in ssccDataset.Tables[0].Select("sscc<>'' and " + billingEngine2.VarQ + "<>0"))
												{
													DataTable lignes = billingEngine2.LIGNES;
													// Example with both options and columns, VarQ "Q":
													// "id_article='A1' and Q<>0 and num_serie='S1' and
													// isnull(id_lot,'')='L1' and
													// isnull(id_mplace,'')=''". Null lot or location in
													// the SSCC row compares as ''.
													string filterExpression = string.Concat(new object[]
													{
														"id_article='",
														MarshalledMercator.filterLiteral(drSscc["id_article"]),
														"' and ",
														billingEngine2.VarQ,
														"<>0 and num_serie='",
														MarshalledMercator.filterLiteral(drSscc["num_serie"]),
														"'",
														MercatorUi.Globals.MercatorOptions.Contains("LOT") && ssccDataset.Tables[0].Columns.Contains("id_lot") ? (" and isnull(id_lot,'')='" + MarshalledMercator.filterLiteral((drSscc["id_lot"] == DBNull.Value) ? "" : drSscc["id_lot"]) + "'") : "",
														MercatorUi.Globals.MercatorOptions.Contains("MPLACE") && ssccDataset.Tables[0].Columns.Contains("id_mplace") ? (" and isnull(id_mplace,'')='" + MarshalledMercator.filterLiteral((drSscc["id_mplace"] == DBNull.Value) ? "" : drSscc["id_mplace"]) + "'") : ""
													});
													DataRow[] candidateLines = (from r in lignes.Select(filterExpression).AsEnumerable()
													where !dl_idUse.Contains(r["dl_id"].ToString())
													select r).ToArray();
													if (candidateLines.Count() == 0)
													{
														billingEngine2.DataSet.RejectChanges();
														if (lignesBeforeDeletion != null)
														{
															billingEngine2.LIGNES.Merge(lignesBeforeDeletion);
														}
														billingEngine2.LIGNES.AcceptChanges();
														return new PickingSaveResponseFromMarshalledMercator
														{
															ret = "ERROR:Invalid sscc lines table, original line not found!"
														};
													}
													double qRemaining = Convert.ToDouble(drSscc[billingEngine2.VarQ]);
													for (;;)
													{
														foreach (DataRow drLigne in candidateLines)
														{
															if (Math.Abs(Convert.ToDouble(drLigne[billingEngine2.VarQ])).CompareTo(Math.Abs(qRemaining), Globals.N_DEC_Q) <= 0)
															{
																qRemaining -= Convert.ToDouble(drLigne[billingEngine2.VarQ]);
																// Every line consumed by this row, whole or after a
																// split, gets the row's SSCC and is recorded in
																// dl_idUse.
																drLigne["SSCC"] = drSscc["SSCC"].ToString();
																dl_idUse.Add(drLigne["dl_id"].ToString());
															}
															else if (Math.Abs(Convert.ToDouble(drLigne[billingEngine2.VarQ])).CompareTo(Math.Abs(qRemaining), Globals.N_DEC_Q) > 0)
															{
																int nLigneSplit = billingEngine2.AppendLineAt(billingEngine2.LIGNES.Rows.IndexOf(drLigne));
																Api.DataRowMerge(billingEngine2.LIGNES.Rows[nLigneSplit], drLigne, false, new string[]
																{
																	"DL_ID"
																}, false);
																drLigne[billingEngine2.VarQ] = qRemaining;
																billingEngine2.LIGNES.Rows[nLigneSplit][billingEngine2.VarQ] = Convert.ToDouble(billingEngine2.LIGNES.Rows[nLigneSplit][billingEngine2.VarQ]) - qRemaining;
																billingEngine2.UpdateAmounts();
																qRemaining = 0.0;
																drLigne["SSCC"] = drSscc["SSCC"].ToString();
																dl_idUse.Add(drLigne["dl_id"].ToString());
															}
															if (qRemaining.CompareTo(0.0, Globals.N_DEC_Q) == 0)
															{
																break;
															}
														}
														if (qRemaining.CompareTo(0.0, Globals.N_DEC_Q) == 0)
														{
															break;
														}
													}
												}
											}
										}
										// The temporary picking field is cleared on the header and
										// on the first source header before Save, so the stored
										// documents carry it empty.
										if (billingEngine2.PIEDS.Table.Columns.Contains("PENGUIN_PICKING_TEMP") && !string.IsNullOrWhiteSpace(billingEngine2.PIEDS["PENGUIN_PICKING_TEMP"].ToString()))
										{
											billingEngine2.PIEDS["PENGUIN_PICKING_TEMP"] = "";
										}
										if (billingEngine2.PIEDS.Table.Columns.Contains("PENGUIN_PICKING_TEMP") && billingEngine2.PIEDS2 != null && billingEngine2.PIEDS2.Count > 0 && !string.IsNullOrWhiteSpace(billingEngine2.PIEDS2[0]["PENGUIN_PICKING_TEMP"].ToString()))
										{
											billingEngine2.PIEDS2[0]["PENGUIN_PICKING_TEMP"] = "";
										}
										// The device's before-save answers are placed in the
										// DataSet's extended properties under
										// "PenguinBeforeSaveAnswers" before Save runs.
										billingEngine2.DataSet.ExtendedProperties.AddOrUpdate("PenguinBeforeSaveAnswers", PickingSaveRequest.beforeSaveAnswers);
										// A failed save undoes everything, restores deleted lines
										// and reports LastError.
										if (!billingEngine2.Save())
										{
											billingEngine2.DataSet.RejectChanges();
											if (lignesBeforeDeletion != null)
											{
												billingEngine2.LIGNES.Merge(lignesBeforeDeletion);
											}
											billingEngine2.LIGNES.AcceptChanges();
											result = new PickingSaveResponseFromMarshalledMercator
											{
												ret = "ERROR:" + _Divers.Iif_langue(Globals.Langue, "Saving", "Opslaan", "Sauvegarde") + " : " + billingEngine2.LastError
											};
										}
										else
										{
											// hashForSaveOnly and uniqueIdForExtApp are never
											// assigned in this method, so a successful response
											// carries null for both.
											result = new PickingSaveResponseFromMarshalledMercator
											{
												hashForSaveOnly = hashForSaveOnly,
												savedId = billingEngine2.Id,
												savedJournal = billingEngine2.Journal,
												savedPiece = billingEngine2.Piece,
												uniqueIdForExtApp = uniqueIdForExtApp
											};
										}
									}
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Trims a copy of the line table before it is sent. Constraints are cleared before the
		/// column removals because Columns.Remove throws on a column that a constraint uses. ID,
		/// JOURNAL, PIECE, SERIE, RECNO and SEL are removed unconditionally, so they must exist;
		/// ID_DEPOT and LIAISON are removed only if present.
		/// </summary>
		private void prepareDataTableLignesPicking(DataTable dt_lignes, string reqSql2ExtraColumns, bool removeFirstLine = false)
		{
			if (removeFirstLine && string.IsNullOrWhiteSpace(dt_lignes.Rows[0].Value<string>("ID_ARTICLE")))
			{
				dt_lignes.Rows.RemoveAt(0);
			}
			dt_lignes.ColumnsEnumerable().ToList().ForEach(delegate(DataColumn c)
			{
				c.ReadOnly = false;
			});
			dt_lignes.Constraints.Clear();
			dt_lignes.Columns.Remove("ID");
			dt_lignes.Columns.Remove("JOURNAL");
			dt_lignes.Columns.Remove("PIECE");
			if (dt_lignes.Columns.Contains("ID_DEPOT"))
			{
				dt_lignes.Columns.Remove("ID_DEPOT");
			}
			dt_lignes.Columns.Remove("SERIE");
			dt_lignes.Columns.Remove("RECNO");
			dt_lignes.Columns.Remove("SEL");
			if (dt_lignes.Columns.Contains("LIAISON"))
			{
				dt_lignes.Columns.Remove("LIAISON");
			}
			// A table outside any DataSet gives null, which GetValueOrDefault turns into false. In
			// PickingInit the header is Tables[0] of the same DataSet.
			bool? piedHasComPicking = ((dt_lignes.DataSet != null) ? dt_lignes.DataSet.Tables[0].Columns.Contains("COMPICKING") : null);
			if (piedHasComPicking.GetValueOrDefault())
			{
				dt_lignes.Columns.Add("COMPICKING");
			}
			// Lot labels are added only under the LOT option. The extra columns from
			// reqSql2ExtraColumns are then added, keyed on ID_ARTICLE.
			if (Globals.MercatorOptions.Contains("LOT"))
			{
				this.addLibLot(dt_lignes);
			}
			this.addSavedAndReqSql2ExtraColumns(dt_lignes, reqSql2ExtraColumns, "ID_ARTICLE");
		}
	}
}
