/*
 * Plain data carriers passed between a Penguin-side server and a Mercator instance. Nearly every
 * type holds only public auto-properties, and most are paired by name: a
 * ...RequestForMarshalledMercator input and a ...ResponseFromMarshalledMercator output for one
 * call. The calls cover Sig, Action, Billing, Picking, Transfer, Inventory and Pt init and save,
 * as well as compare, search, document, report, maintenance and instance calls. BillingDoc is
 * nested as a list in several requests, and the maintenance descriptors are nested in
 * MaintenanceResult. DeviceDescriptor is the one type with computed members, deriving Guid and Lib
 * from Id. Nothing has a constructor with arguments, so unset strings and collections stay null
 * and unset numbers and flags stay zero or false; readers must handle both.
 */
using MercatorUi;
using MercatorApi;
using System.Reflection;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System;
using System.Security.Cryptography;
using System.IO.MemoryMappedFiles;
using System.Reflection.Emit;

namespace MercatorPenguinServer
{
  /// <summary>
  /// Input for a xaml change; all members are strings, so any may arrive null or empty. The user
  /// member is spelled id_user here but idUser in the other requests, so code that reads members by
  /// name must use both forms.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class ChangeXamlRequestForMarshalledMercator
  {
    public string xaml
    {
      get; set;
    }
    public string id_user
    {
      get; set;
    }
    public string module
    {
      get; set;
    }
    public string sqlFileViewDir
    {
      get; set;
    }
    public string actionIdUser
    {
      get; set;
    }
  }

  /// <summary>
  /// Output of the xaml change: targetSigs and reqSql2ExtraColumns have the same names and types as
  /// members of several Init requests below, so they can be copied across directly.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class ChangeXamlResponseFromMarshalledMercator
  {
    public string xaml
    {
      get; set;
    }
    /// <summary>
    /// Dictionary keys are unique, so a duplicate key cannot be represented; a null map is a
    /// different case from an empty one.
    /// </summary>
    public Dictionary<string, string> targetSigs
    {
      get; set;
    }
    public string reqSql2ExtraColumns
    {
      get; set;
    }
  }

  /// <summary>
  /// Sig init input: smodule, idSig and idUser are plain strings, and xaml plus targetSigs have the
  /// same shapes the xaml change response returns.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class SigInitRequestForMarshalledMercator
  {
    public string smodule
    {
      get; set;
    }
    public string idSig
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    /// <summary>
    /// An array of string pairs rather than a dictionary: order is kept and the same Item1 may
    /// appear twice, so a consumer that builds a map from it must decide which duplicate wins.
    /// </summary>
    public Tuple<string, string>[] defaultValues
    {
      get; set;
    }
    public string xaml
    {
      get; set;
    }
    public Dictionary<string, string> targetSigs
    {
      get; set;
    }
  }

  /// <summary>
  /// Init output: ret and xamlChanged are both strings, so success or failure has to be read from
  /// their content; there is no flag member.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class SigInitResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
    public string xamlChanged
    {
      get; set;
    }
  }

  /// <summary>
  /// Sig save input: data maps names to untyped object values, so the receiver must cast or convert
  /// each value.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class SigSaveRequestForMarshalledMercator
  {
    public string smodule
    {
      get; set;
    }
    public string idSig
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    public Dictionary<string, object> data
    {
      get; set;
    }
    /// <summary>
    /// Keyed by int, so answers are matched by number rather than by name; a missing key and a
    /// present key with a null value are different cases for a reader using TryGetValue.
    /// </summary>
    public Dictionary<int, object> beforeSaveAnswers
    {
      get; set;
    }
  }

  /// <summary>
  /// Save output holds only ret.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class SigSaveResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
  }

  /// <summary>
  /// Action init input: the same idUser, defaultValues, xaml and targetSigs as the Sig init, with
  /// actionId, actionModule, actionIdSig, actionTempl and externalDb in place of smodule and idSig.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class ActionInitRequestForMarshalledMercator
  {
    public string actionId
    {
      get; set;
    }
    public string actionModule
    {
      get; set;
    }
    public string actionIdSig
    {
      get; set;
    }
    public string actionTempl
    {
      get; set;
    }
    public string externalDb
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    public Tuple<string, string>[] defaultValues
    {
      get; set;
    }
    public string xaml
    {
      get; set;
    }
    public Dictionary<string, string> targetSigs
    {
      get; set;
    }
  }

  /// <summary>
  /// Action init output adds isReadOnly, which reads false when the sender leaves it unset, and a
  /// hash string.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class ActionInitResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
    public string xamlChanged
    {
      get; set;
    }
    public bool isReadOnly
    {
      get; set;
    }
    public string hash
    {
      get; set;
    }
  }

  /// <summary>
  /// Action save input repeats the action init identifiers and adds data, beforeSaveAnswers and
  /// hashFromPenguin. That member is a separate string from the init response's hash, and these
  /// classes do not compare the two.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class ActionSaveRequestForMarshalledMercator
  {
    public string actionId
    {
      get; set;
    }
    public string actionModule
    {
      get; set;
    }
    public string actionIdSig
    {
      get; set;
    }
    public string actionTempl
    {
      get; set;
    }
    public string externalDb
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    public Dictionary<string, object> data
    {
      get; set;
    }
    public Dictionary<int, object> beforeSaveAnswers
    {
      get; set;
    }
    public string hashFromPenguin
    {
      get; set;
    }
  }

  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class ActionSaveResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
  }

  /// <summary>
  /// Billing init input: a document is given by billingId, billingJournal, billingPiece and
  /// billingType, together with billingTypeVA. billingPiece is a long and billingType an int, so
  /// both read 0, not null, when not supplied.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class BillingInitRequestForMarshalledMercator
  {
    public string billingTypeVA
    {
      get; set;
    }
    public string billingId
    {
      get; set;
    }
    public string billingJournal
    {
      get; set;
    }
    public long billingPiece
    {
      get; set;
    }
    public int billingType
    {
      get; set;
    }
    public bool withLines
    {
      get; set;
    }
    /// <summary>
    /// An int rather than a bool, so it can carry more than two values; what each value means is
    /// not set here.
    /// </summary>
    public int autoCloseBillingEngine
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    public string billingTargetSequence
    {
      get; set;
    }
    public string deviceId
    {
      get; set;
    }
    public Tuple<string, string>[] defaultValues
    {
      get; set;
    }
    public Dictionary<string, string> targetSigs
    {
      get; set;
    }
    public string reqSql2ExtraColumns
    {
      get; set;
    }
    public string hostName
    {
      get; set;
    }
  }

  /// <summary>
  /// Billing init output: adds uniqueIdForExtApp, hash and varQ to the ret, xamlChanged and
  /// isReadOnly seen in other init outputs.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class BillingInitResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
    public string xamlChanged
    {
      get; set;
    }
    public bool isReadOnly
    {
      get; set;
    }
    public string uniqueIdForExtApp
    {
      get; set;
    }
    public string hash
    {
      get; set;
    }
    public string varQ
    {
      get; set;
    }
  }

  /// <summary>
  /// Billing save input: deletedLines carries removed lines as a list of strings, while
  /// xmlAddedLines carries added lines as one XML string. uniqueIdForExtAppIn uses the In suffix to
  /// keep it apart from uniqueIdForExtApp in the responses.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class BillingSaveRequestForMarshalledMercator
  {
    public string billingTypeVA
    {
      get; set;
    }
    public string billingId
    {
      get; set;
    }
    public string billingJournal
    {
      get; set;
    }
    public long billingPiece
    {
      get; set;
    }
    public int billingType
    {
      get; set;
    }
    public bool withLines
    {
      get; set;
    }
    public int autoCloseBillingEngine
    {
      get; set;
    }
    public string uniqueIdForExtAppIn
    {
      get; set;
    }
    public string targetSequence
    {
      get; set;
    }
    public bool transformInInit
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    public string deviceId
    {
      get; set;
    }
    public Dictionary<string, object> data
    {
      get; set;
    }
    public Dictionary<int, object> beforeSaveAnswers
    {
      get; set;
    }
    public string reqSql2ExtraColumns
    {
      get; set;
    }
    /// <summary>
    /// A list may be null, empty or hold the same string twice; a reader that treats null and empty
    /// alike has to check for both.
    /// </summary>
    public List<string> deletedLines
    {
      get; set;
    }
    public string xmlAddedLines
    {
      get; set;
    }
    public bool saveNoClose
    {
      get; set;
    }
    public string hostName
    {
      get; set;
    }
    public string hashFromPenguin
    {
      get; set;
    }
  }

  /// <summary>
  /// Billing save output: savedId and a long savedPiece, plus xmlIfNoClose, uniqueIdForExtApp and
  /// hashForSaveOnly.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class BillingSaveResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
    public string savedId
    {
      get; set;
    }
    public long savedPiece
    {
      get; set;
    }
    public string xmlIfNoClose
    {
      get; set;
    }
    public string uniqueIdForExtApp
    {
      get; set;
    }
    public string hashForSaveOnly
    {
      get; set;
    }
  }

  /// <summary>
  /// Compare input: two XML line sets, xmlLinesBase and xmlLinesCompare, plus ignoreLot and
  /// ignoreMplace flags that default to false. Besides the single billingId, billingJournal and
  /// billingPiece, it can also carry a billingDocs list.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class BillingCompareRequestForMarshalledMercator
  {
    public string billingTypeVA
    {
      get; set;
    }
    public string billingId
    {
      get; set;
    }
    public string billingJournal
    {
      get; set;
    }
    public long billingPiece
    {
      get; set;
    }
    public int billingType
    {
      get; set;
    }
    public int autoCloseBillingEngine
    {
      get; set;
    }
    public string uniqueIdForExtAppIn
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    public string billingTargetSequence
    {
      get; set;
    }
    public string deviceId
    {
      get; set;
    }
    public Dictionary<string, object> data
    {
      get; set;
    }
    public string xmlLinesBase
    {
      get; set;
    }
    public string xmlLinesCompare
    {
      get; set;
    }
    public string hostName
    {
      get; set;
    }
    public bool ignoreLot
    {
      get; set;
    }
    public bool ignoreMplace
    {
      get; set;
    }
    public List<BillingDoc> billingDocs
    {
      get; set;
    }
  }

  /// <summary>
  /// Compare output: a list of BillingCompareDescriptor from the MercatorPenguin namespace,
  /// together with uniqueIdForExtApp and the KEEP_COMP0 and cle1Lib strings.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class BillingCompareResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
    public List<MercatorPenguin.BillingCompareDescriptor> compareDescriptors
    {
      get; set;
    }
    public string uniqueIdForExtApp
    {
      get; set;
    }
    public string KEEP_COMP0
    {
      get; set;
    }
    public string cle1Lib
    {
      get; set;
    }
  }

  /// <summary>
  /// Picking init input: the same members as the billing init request, except that a billingDocs
  /// list replaces the single billingId, billingJournal and billingPiece.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class PickingInitRequestForMarshalledMercator
  {
    public string billingTypeVA
    {
      get; set;
    }
    public int billingType
    {
      get; set;
    }
    public List<BillingDoc> billingDocs
    {
      get; set;
    }
    public bool withLines
    {
      get; set;
    }
    public int autoCloseBillingEngine
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    public string billingTargetSequence
    {
      get; set;
    }
    public string deviceId
    {
      get; set;
    }
    public Tuple<string, string>[] defaultValues
    {
      get; set;
    }
    public Dictionary<string, string> targetSigs
    {
      get; set;
    }
    public string reqSql2ExtraColumns
    {
      get; set;
    }
    public string hostName
    {
      get; set;
    }
  }

  /// <summary>
  /// One document reference, the billingId, billingJournal and billingPiece triple. The compare,
  /// picking and search requests use it inside their billingDocs lists; billingPiece reads 0 when
  /// unset.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class BillingDoc
  {
    public string billingId
    {
      get; set;
    }
    public string billingJournal
    {
      get; set;
    }
    public long billingPiece
    {
      get; set;
    }
  }

  /// <summary>
  /// Picking init output has exactly the same members as the billing init output.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class PickingInitResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
    public string xamlChanged
    {
      get; set;
    }
    public bool isReadOnly
    {
      get; set;
    }
    public string uniqueIdForExtApp
    {
      get; set;
    }
    public string hash
    {
      get; set;
    }
    public string varQ
    {
      get; set;
    }
  }

  /// <summary>
  /// Picking save input: like the billing save input, with billingDocs in place of the single
  /// document fields and without withLines or saveNoClose. Here and in the billing save the member
  /// is named targetSequence, while the init requests use billingTargetSequence.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class PickingSaveRequestForMarshalledMercator
  {
    public string billingTypeVA
    {
      get; set;
    }
    public int billingType
    {
      get; set;
    }
    public List<BillingDoc> billingDocs
    {
      get; set;
    }
    public int autoCloseBillingEngine
    {
      get; set;
    }
    public string uniqueIdForExtAppIn
    {
      get; set;
    }
    public string targetSequence
    {
      get; set;
    }
    public bool transformInInit
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    public string deviceId
    {
      get; set;
    }
    public Dictionary<string, object> data
    {
      get; set;
    }
    public Dictionary<int, object> beforeSaveAnswers
    {
      get; set;
    }
    public string reqSql2ExtraColumns
    {
      get; set;
    }
    public List<string> deletedLines
    {
      get; set;
    }
    public string xmlAddedLines
    {
      get; set;
    }
    public string hostName
    {
      get; set;
    }
    public string hashFromPenguin
    {
      get; set;
    }
  }

  /// <summary>
  /// Picking save output: compared with the billing save output it adds savedJournal and has no
  /// xmlIfNoClose.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class PickingSaveResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
    public string savedId
    {
      get; set;
    }
    public string savedJournal
    {
      get; set;
    }
    public long savedPiece
    {
      get; set;
    }
    public string uniqueIdForExtApp
    {
      get; set;
    }
    public string hashForSaveOnly
    {
      get; set;
    }
  }

  /// <summary>
  /// Search input: combines the search members smodule, source, key, complWhere, reqSql2 and
  /// params2 with the single-document billing fields and a billingDocs list, so one type can carry
  /// either form.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class TargetSigSearchRequestForMarshalledMercator
  {
    public string smodule
    {
      get; set;
    }
    public string source
    {
      get; set;
    }
    public string key
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    public string complWhere
    {
      get; set;
    }
    public string reqSql2
    {
      get; set;
    }
    /// <summary>
    /// params2 and paramsForBillingEngine are separate untyped maps; each value's runtime type
    /// depends on how the sender filled it.
    /// </summary>
    public Dictionary<string, object> params2
    {
      get; set;
    }
    public Tuple<string, string>[] defaultValues
    {
      get; set;
    }
    public string uniqueIdForExtAppIn
    {
      get; set;
    }
    public string billingTypeVA
    {
      get; set;
    }
    public string billingId
    {
      get; set;
    }
    public string billingJournal
    {
      get; set;
    }
    public long billingPiece
    {
      get; set;
    }
    public int billingType
    {
      get; set;
    }
    public string billingTargetSequence
    {
      get; set;
    }
    public Dictionary<string, object> paramsForBillingEngine
    {
      get; set;
    }
    public int autoCloseBillingEngine
    {
      get; set;
    }
    /// <summary>
    /// Reads 0 when not set, since an int cannot be null; these classes do not decide how 0 is
    /// treated.
    /// </summary>
    public int maxRows
    {
      get; set;
    }
    public List<BillingDoc> billingDocs
    {
      get; set;
    }
  }

  /// <summary>
  /// Search output: rows come back as a DataSet, which can hold several tables, and problems come
  /// back in the error string. A reader should check both error and a null ds.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class TargetSigSearchResponseFromMarshalledMercator
  {
    public DataSet ds
    {
      get; set;
    }
    public string error
    {
      get; set;
    }
    public string uniqueIdForExtApp
    {
      get; set;
    }
  }

  /// <summary>
  /// Document fetch input: the single-document billing fields plus uniqueIdForExtAppIn and
  /// billingTargetSequence.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class BillingDocRequestForMarshalledMercator
  {
    public string billingTypeVA
    {
      get; set;
    }
    public string billingId
    {
      get; set;
    }
    public string billingJournal
    {
      get; set;
    }
    public long billingPiece
    {
      get; set;
    }
    public int billingType
    {
      get; set;
    }
    public int autoCloseBillingEngine
    {
      get; set;
    }
    public string uniqueIdForExtAppIn
    {
      get; set;
    }
    public string billingTargetSequence
    {
      get; set;
    }
  }

  /// <summary>
  /// Document fetch output: raw bytes beside an error string; the byte array can be null or empty
  /// and should be checked before use.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class BillingDocResponseFromMarshalledMercator
  {
    public byte[] bytes
    {
      get; set;
    }
    public string error
    {
      get; set;
    }
    public string uniqueIdForExtApp
    {
      get; set;
    }
  }

  /// <summary>
  /// Transfer init input: transferId with a long transferPiece and an int transferType, plus the
  /// user, device, defaults, targetSigs, extra columns and host members.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class TransferInitRequestForMarshalledMercator
  {
    public string transferId
    {
      get; set;
    }
    public long transferPiece
    {
      get; set;
    }
    public int transferType
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    public string deviceId
    {
      get; set;
    }
    public Tuple<string, string>[] defaultValues
    {
      get; set;
    }
    public Dictionary<string, string> targetSigs
    {
      get; set;
    }
    public string reqSql2ExtraColumns
    {
      get; set;
    }
    public string hostName
    {
      get; set;
    }
  }

  /// <summary>
  /// Transfer init output adds lotsRequired and serialsRequired, both false when unset.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class TransferInitResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
    public string xamlChanged
    {
      get; set;
    }
    public bool isReadOnly
    {
      get; set;
    }
    public bool lotsRequired
    {
      get; set;
    }
    public bool serialsRequired
    {
      get; set;
    }
    public string hash
    {
      get; set;
    }
  }

  /// <summary>
  /// Transfer save input adds targetType and withPied. Like the billing save, it carries line edits
  /// as deletedLines plus xmlAddedLines.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class TransferSaveRequestForMarshalledMercator
  {
    public string transferId
    {
      get; set;
    }
    public long transferPiece
    {
      get; set;
    }
    public int transferType
    {
      get; set;
    }
    public int targetType
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    public bool withPied
    {
      get; set;
    }
    public string deviceId
    {
      get; set;
    }
    public Dictionary<string, object> data
    {
      get; set;
    }
    public Dictionary<int, object> beforeSaveAnswers
    {
      get; set;
    }
    public string reqSql2ExtraColumns
    {
      get; set;
    }
    public List<string> deletedLines
    {
      get; set;
    }
    public string xmlAddedLines
    {
      get; set;
    }
    public bool saveNoClose
    {
      get; set;
    }
    public string hostName
    {
      get; set;
    }
    public string hashFromPenguin
    {
      get; set;
    }
  }

  /// <summary>
  /// Transfer save output names its XML member xmlLinesIfNoClose, not xmlIfNoClose as in the
  /// billing save output, so code that maps one to the other must use each name.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class TransferSaveResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
    public string savedId
    {
      get; set;
    }
    public long savedPiece
    {
      get; set;
    }
    public string xmlLinesIfNoClose
    {
      get; set;
    }
    public string hashForSaveOnly
    {
      get; set;
    }
  }

  /// <summary>
  /// Inventory init input: like the transfer init input, with inventory identifiers and without
  /// deviceId or hostName.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class InventoryInitRequestForMarshalledMercator
  {
    public string inventoryId
    {
      get; set;
    }
    public long inventoryPiece
    {
      get; set;
    }
    public int inventoryType
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    public Tuple<string, string>[] defaultValues
    {
      get; set;
    }
    public Dictionary<string, string> targetSigs
    {
      get; set;
    }
    public string reqSql2ExtraColumns
    {
      get; set;
    }
  }

  /// <summary>
  /// Inventory init output has the same members as the transfer init output, with serialsRequired
  /// and lotsRequired listed in the other order; the order does not matter for access by name.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class InventoryInitResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
    public string xamlChanged
    {
      get; set;
    }
    public bool isReadOnly
    {
      get; set;
    }
    public bool serialsRequired
    {
      get; set;
    }
    public bool lotsRequired
    {
      get; set;
    }
    public string hash
    {
      get; set;
    }
  }

  /// <summary>
  /// Inventory save input: adds doGroup and transformToFinalInventory flags, both false when unset,
  /// and has no deviceId, hostName or targetType.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class InventorySaveRequestForMarshalledMercator
  {
    public string inventoryId
    {
      get; set;
    }
    public long inventoryPiece
    {
      get; set;
    }
    public int inventoryType
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    public bool withPied
    {
      get; set;
    }
    public Dictionary<string, object> data
    {
      get; set;
    }
    public Dictionary<int, object> beforeSaveAnswers
    {
      get; set;
    }
    public string reqSql2ExtraColumns
    {
      get; set;
    }
    public List<string> deletedLines
    {
      get; set;
    }
    public string xmlAddedLines
    {
      get; set;
    }
    public bool saveNoClose
    {
      get; set;
    }
    public bool doGroup
    {
      get; set;
    }
    public bool transformToFinalInventory
    {
      get; set;
    }
    public string hashFromPenguin
    {
      get; set;
    }
  }

  /// <summary>
  /// Inventory save output has the same members as the transfer save output.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class InventorySaveResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
    public string savedId
    {
      get; set;
    }
    public long savedPiece
    {
      get; set;
    }
    public string xmlLinesIfNoClose
    {
      get; set;
    }
    public string hashForSaveOnly
    {
      get; set;
    }
  }

  /// <summary>
  /// Pt init input: a Guid ptId with a string ptType and an int ptNum, plus xaml, defaults,
  /// targetSigs and reqSql2ExtraColumns.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class PtInitRequestForMarshalledMercator
  {
    public Guid ptId
    {
      get; set;
    }
    public string ptType
    {
      get; set;
    }
    public int ptNum
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    public Tuple<string, string>[] defaultValues
    {
      get; set;
    }
    public string xaml
    {
      get; set;
    }
    public Dictionary<string, string> targetSigs
    {
      get; set;
    }
    public string reqSql2ExtraColumns
    {
      get; set;
    }
  }

  /// <summary>
  /// Pt init output returns lib alongside ret and xamlChanged; the Pt save request has a lib member
  /// of the same type.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class PtInitResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
    public string xamlChanged
    {
      get; set;
    }
    public string lib
    {
      get; set;
    }
  }

  /// <summary>
  /// Pt save input carries its content as one xml string rather than a data dictionary; forSaveOnly
  /// is false unless set.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class PtSaveRequestForMarshalledMercator
  {
    public Guid ptId
    {
      get; set;
    }
    public string ptType
    {
      get; set;
    }
    public int ptNum
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
    public string lib
    {
      get; set;
    }
    public bool forSaveOnly
    {
      get; set;
    }
    public string xml
    {
      get; set;
    }
    public Dictionary<int, object> beforeSaveAnswers
    {
      get; set;
    }
  }

  /// <summary>
  /// Pt save output returns savedId as a Guid, unlike the other save outputs, which return it as a
  /// string.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class PtSaveResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
    public Guid savedId
    {
      get; set;
    }
  }

  /// <summary>
  /// Report input: idDocum and idUser, with the parameters packed into one XML string,
  /// xmlListSqlParams.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class RunDocumReportRequestForMarshalledMercator
  {
    public string idDocum
    {
      get; set;
    }
    public string xmlListSqlParams
    {
      get; set;
    }
    public string idUser
    {
      get; set;
    }
  }

  /// <summary>
  /// Report output: documPdf holds the document bytes and can be null, so check it before writing
  /// it out.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class RunDocumReportResponseFromMarshalledMercator
  {
    public string ret
    {
      get; set;
    }
    public byte[] documPdf
    {
      get; set;
    }
  }

  /// <summary>
  /// Maintenance input made of three strings: billingEngineToclose, deviceToDisable and hostName.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class GetBillingDevicesInfoRequestForMarshalledMercator
  {
    public string billingEngineToclose
    {
      get; set;
    }
    public string deviceToDisable
    {
      get; set;
    }
    public string hostName
    {
      get; set;
    }
  }

  /// <summary>
  /// Maintenance output: Name, an optional Instanciated time, the lists of billing engines and
  /// authorized devices, and an Error string.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class MaintenanceResult
  {
    public string Name
    {
      get; set;
    }
    /// <summary>
    /// Nullable, so it stays null until set; a reader cannot assume a time is present.
    /// </summary>
    public DateTime? Instanciated
    {
      get; set;
    }
    public List<BillingEngineDescriptor> BillingEngines
    {
      get; set;
    }
    public List<DeviceDescriptor> AuthorizedDevices
    {
      get; set;
    }
    public string Error
    {
      get; set;
    }
  }

  /// <summary>
  /// One billing engine entry: Journal and a long Piece, the time of its last action, plus Device,
  /// Tag and UniqueIdForExtApp strings.
  /// </summary>
  public class BillingEngineDescriptor
  {
    public string Journal
    {
      get; set;
    }
    public long Piece
    {
      get; set;
    }
    /// <summary>
    /// A non-nullable DateTime: when never set it holds DateTime.MinValue rather than null.
    /// </summary>
    public DateTime LastAction
    {
      get; set;
    }
    public string Device
    {
      get; set;
    }
    public string Tag
    {
      get; set;
    }
    public string UniqueIdForExtApp
    {
      get; set;
    }
  }

  /// <summary>
  /// Device entry in which only Id is stored. Guid and Lib have no setters and are recomputed from
  /// Id on every read.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class DeviceDescriptor
  {
    public string Id
    {
      get; set;
    }
    public string Guid
    {
      // Asks Api.Left for 36 characters, while Lib asks Api.Right for Id.Length - 36, so the two
      // counts always add up to Id.Length. For example, a 40-character Id gives counts of 36 and
      // 4.
      get => Api.Left(Id, 36);
    }
    public string Lib
    {
      // Reads Id.Length, so a null Id throws NullReferenceException, and an Id shorter than 36
      // characters passes a negative count. When the Api.Right result is null, empty or
      // whitespace, the HTML entity "&nbsp;" is returned, so an HTML cell still has content.
      get => string.IsNullOrWhiteSpace(Api.Right(Id, Id.Length - 36)) ? "&nbsp;" : Api.Right(Id, Id.Length - 36);
    }
  }

  /// <summary>
  /// Names a call target only by strings: Assembly, ClassName, MethodName and one string Parameter.
  /// Nothing here checks that they exist, so a bad name only shows up where the descriptor is
  /// resolved.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class DoInMercatorInstanceDescriptor
  {
    public string Assembly
    {
      get; set;
    }
    public string ClassName
    {
      get; set;
    }
    public string MethodName
    {
      get; set;
    }
    public string Parameter
    {
      get; set;
    }
  }

  /// <summary>
  /// Outcome of that call: Error and Result are both strings, so a caller should look at Error
  /// before relying on Result.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class DoInMercatorInstanceResult
  {
    public string Error
    {
      get; set;
    }
    public string Result
    {
      get; set;
    }
  }
}
