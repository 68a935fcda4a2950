/*
 * Builds the edit-form XAML returned to the client from the caller's XAML and the module name. The
 * caller's XAML is spliced into an embedded template and parsed into the instance field xmlDoc.
 * Successive passes then enrich the nodes that carry a Source attribute: TargetSig and MaxLength
 * attributes, picker item lists from inline lists or SQL results, hierarchical category lists for
 * Sig modules, directory and OneDrive settings for file-view controls, and Base64 JSON rights
 * trees. The passes share xmlDoc and values computed at the top (achatVente, sigModuleEnum,
 * moduleInternalName). PtItems and PtSerials return after the first pass, and an unknown module
 * throws. The result is xmlDoc.OuterXml, or the bare template when parsing fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using MercatorApi;
using MercatorUi;
using MercatorUi.Forms;
using MercatorUi.Sig;
using MercatorUi.Engine.Gescom;
using MercatorUi.Engine.Crm;
using MercatorUi.MovableControls;
using MercatorUi.Entrepots;
using MercatorUi.Validators;
using System.Xml;
using System.IO;
using System.Reflection;
using MercatorExtensions;
using Microsoft.Data.SqlClient;
using MercatorPenguinServer.FileView;
using MercatorOutlook;
using MercatorUi._BaseClasses;

namespace MercatorPenguinServer.MultiMain
{
    public partial class MarshalledMercator : IDisposable
    {
        // Générer le fichier de code XAML d'édition
        public string ChangeXaml(string xaml,
                                string id_user,
                                string module,
                                string sqlFileViewDir,
                                string actionIdUser,
                                out Dictionary<string, string> dicoTargetSigs,
                                out string reqSql2ExtraColumns)
        {
            // Both out parameters are set before any return path. Callers therefore get an empty
            // dictionary and a null extra-columns value even when parsing fails or no node
            // qualifies.
            dicoTargetSigs = new Dictionary<string, string>();
            reqSql2ExtraColumns = null;

            // Champ du pavé numérique
            string targetPadFieldName;
            // The keypad target is a field name chosen by module prefix. For any other module it
            // stays null, and the uppercased Source names compared against it later are never
            // null, so no node can match.
            if (module.StartsWith("Billing") || module.StartsWith("Picking"))
                targetPadFieldName = "LINE|ID_ARTICLE";
            else if (module.StartsWith("Inventory") || module.StartsWith("Transfer"))
                targetPadFieldName = "LINE|ID_ART";
            else if (module == "PtItems" || module == "PtSerials")
                targetPadFieldName = "ID_ART";
            else
                targetPadFieldName = null;

            // Achats ou ventes ?
            string achatVente = null;
            // "Billing" and "Picking" are both seven characters, so this takes the single
            // character right after the prefix: "BillingV" gives "V" and "PickingA" gives "A".
            // Only "A" and "V" later select a billing engine. A module named exactly "Billing" or
            // "Picking" makes Substring throw ArgumentOutOfRangeException.
            if (module.StartsWith("Billing") || module.StartsWith("Picking")) achatVente = module.Substring(7, 1);

            // Charger le XAML d'édition
            using (Stream st = GetType().GetTypeInfo().Assembly.GetManifestResourceStream("PenguinServerMercatorInstance.Resources.EditTemplate.xaml"))
            {
                // GetManifestResourceStream returns null when the resource name is not in the
                // assembly, and the StreamReader constructor then throws instead of reaching the
                // parse handlers below.
                using (StreamReader sr = new StreamReader(st))
                {
                    string editXamlTemplate = sr.ReadToEnd(); // Obtenir le gabarit XAML
                    // xmlDoc is an instance field, not a local. Each call replaces it, and the
                    // parsed document stays on the instance after the method returns.
                    xmlDoc = new XmlDocument(); // Le charger comme un objet XML
                    try
                    {
                        // The caller's XAML is inserted by plain text replacement of every
                        // "<StackLayout />" occurrence in the template before parsing. If the
                        // template lacked that exact text, the caller's XAML would be silently
                        // dropped.
                        xmlDoc.LoadXml(editXamlTemplate.Replace("<StackLayout />", xaml));
                    }
                    catch (XmlException xmlex)
                    {
                        // For malformed XML, the message and any inner message are logged and
                        // xmlDoc is cleared. The unmodified template is returned, without the
                        // caller's XAML. The out parameters keep their initial empty values.
                        log("Parsing xaml : " + xmlex.Message + (xmlex.InnerException != null ? "\r\n" + xmlex.InnerException.Message : ""));
                        xmlDoc = null;
                        return editXamlTemplate;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception from LoadXml gets the same treatment: logged, xmlDoc
                        // cleared, bare template returned.
                        log("Parsing xaml : " + ex.Message + (ex.InnerException != null ? "\r\n" + ex.InnerException.Message : ""));
                        xmlDoc = null;
                        return editXamlTemplate;
                    }
                }
            }

            // Only "Sig" modules get a concrete enum value, parsed from the text after the
            // three-letter prefix: "SigSTOCK" gives _SigEnum.STOCK. Enum.Parse is case-sensitive
            // here and throws ArgumentException for an unknown name. Undefined later disables the
            // category pass.
            _SigEnum sigModuleEnum = _SigEnum.Undefined;
            if ( module.StartsWith("Sig") )
                sigModuleEnum = (_SigEnum) Enum.Parse(typeof(_SigEnum), module.Substring(3));

            // Chercher tous les champs
            foreach (XmlNode xn in xmlDoc.FindNodesRecursive((XmlNode node) =>
            {
                // First pass: every node whose Source attribute is present and not blank, wherever
                // it sits in the tree.
                return (node.Attributes["Source"]?.Value != null && !string.IsNullOrWhiteSpace(node.Attributes["Source"].Value));
            }))
            {
                if (xn.Attributes["Source"]?.Value == null || string.IsNullOrWhiteSpace(xn.Attributes["Source"].Value)) continue;

                // Source values are uppercased before any lookup. The keypad name, QuickValidator
                // and the field dictionaries all see the uppercase form. If several nodes match
                // the keypad field with a non-blank ReqSql2ExtraColumns, the last one visited sets
                // the out value.
                string fieldName = xn.Attributes["Source"].Value.ToUpper();
                // Colonnes supplémentaires de la requête du champ du pavé numérique
                if (fieldName == targetPadFieldName
                        && xn.Attributes["ReqSql2ExtraColumns"]?.Value != null
                        && !string.IsNullOrWhiteSpace(xn.Attributes["ReqSql2ExtraColumns"].Value))
                    reqSql2ExtraColumns = xn.Attributes["ReqSql2ExtraColumns"].Value;

                // Module cible du contrôle
                _SigEnum targetSigModule = QuickValidator.TargetModuleByControl(fieldName);
                // SetNamedItem replaces an existing TargetSig attribute of the same name, so
                // XAML-supplied values are overwritten. Only the first occurrence of a field name
                // is added to dicoTargetSigs. The ContainsKey test keeps Dictionary.Add from
                // throwing on duplicate Sources.
                if (targetSigModule != _SigEnum.Undefined)
                {
                    XmlAttribute xmlTargetSigModule = xmlDoc.CreateAttribute("TargetSig");
                    xmlTargetSigModule.Value = targetSigModule.ToString();
                    xn.Attributes.SetNamedItem(xmlTargetSigModule);
                    if (!dicoTargetSigs.ContainsKey(fieldName))
                        dicoTargetSigs.Add(fieldName, targetSigModule.ToString());
                }

                // Définir la limite de caractères des champs texte
                if (module.StartsWith("Action"))
                {
                    // MaxLength is added only for string fields with a positive length in the
                    // module's field list. For example, a descriptor with Length 30 yields
                    // MaxLength="30"; numeric fields and zero-length strings get no attribute.
                    Dictionary<string, MercatorUi.Engine.Crm.Tools.FieldDescriptor> dico = Globals.EngineCrm.FieldListActions;
                    if (dico.ContainsKey(fieldName) && dico[fieldName].IsString && dico[fieldName].Length > 0)
                    {
                        XmlAttribute xa = xmlDoc.CreateAttribute("MaxLength");
                        xa.Value = dico[fieldName].Length.ToString();
                        xn.Attributes.SetNamedItem(xa);
                    }
                }
                else if (module.StartsWith("Billing") || module.StartsWith("Picking"))
                {
                    Dictionary<string, MercatorUi.Engine.Gescom.Tools.FieldDescriptor> dico = null;
                    // dico stays null when achatVente is neither "A" nor "V" or when the matching
                    // engine is not loaded. In that case no MaxLength is written for Billing or
                    // Picking fields.
                    if (achatVente == "A" && Globals.EngineBillingA != null) dico = Globals.EngineBillingA.FieldListPieds;
                    else if (achatVente == "V" && Globals.EngineBillingV != null) dico = Globals.EngineBillingV.FieldListPieds;
                    if (dico != null && dico.ContainsKey(fieldName) && dico[fieldName].IsString && dico[fieldName].Length > 0)
                    {
                        XmlAttribute xa = xmlDoc.CreateAttribute("MaxLength");
                        xa.Value = dico[fieldName].Length.ToString();
                        xn.Attributes.SetNamedItem(xa);
                    }
                }
                else if (module.StartsWith("Inventory") || module.StartsWith("Transfer"))
                {
                    // Inventory and Transfer share the same engine's field list, with no null
                    // check on the engine.
                    Dictionary<string, MercatorUi.Engine.Gescom.Tools.FieldDescriptor> dico = Globals.EngineDiverse.FieldListPieds;
                    if (dico.ContainsKey(fieldName) && dico[fieldName].IsString && dico[fieldName].Length > 0)
                    {
                        XmlAttribute xa = xmlDoc.CreateAttribute("MaxLength");
                        xa.Value = dico[fieldName].Length.ToString();
                        xn.Attributes.SetNamedItem(xa);
                    }
                }
                else if (module.StartsWith("Sig"))
                {
                    // Uses the enum parsed before the loop. The object returned by SigByModule is
                    // dereferenced directly.
                    Dictionary<string, MercatorUi.Sig.Tools.FieldDescriptor> dico = 
                                _SigsStatic.SigByModule(sigModuleEnum).FieldList;

                    if (dico.ContainsKey(fieldName) && dico[fieldName].IsString && dico[fieldName].Length > 0)
                    {
                        XmlAttribute xa = xmlDoc.CreateAttribute("MaxLength");
                        xa.Value = dico[fieldName].Length.ToString();
                        xn.Attributes.SetNamedItem(xa);
                    }
                }
            }

            // Définir le nom interne du module
            string moduleInternalName;
            // Strips the known prefix to get the internal name: 3 characters for Sig, 6 for
            // Action, 7 for Billing and Picking, 9 for Inventory, 8 for Transfer, so "ActionX"
            // becomes "X". PtItems and PtSerials return here with only first-pass changes. Any
            // other module throws after xmlDoc has already been modified.
            if (module.StartsWith("Sig"))
                moduleInternalName = module.Substring(3);
            else if (module.StartsWith("Action"))
                moduleInternalName = module.Substring(6);
            else if (module.StartsWith("Billing") || module.StartsWith("Picking"))
                moduleInternalName = module.Substring(7);
            else if (module.StartsWith("Inventory"))
                moduleInternalName = module.Substring(9);
            else if (module.StartsWith("Transfer"))
                moduleInternalName = module.Substring(8);
            else if (module == "PtItems" || module == "PtSerials")
                return xmlDoc.OuterXml;
            else
                throw new ApplicationException("Unknown module in ChangeXaml! \"" + module + "\"");

            // Chercher tous les champs de la liste déroulante
            foreach (XmlNode xn in xmlDoc.FindNodesRecursive((XmlNode node) =>
            {
                // Second pass: nodes with a non-blank Source, excluding the item-quantity
                // provider's column. That column never receives a generated picker list here.
                // Unlike the first pass, this comparison uses the Source text as written, not
                // uppercased.
                return (node.Attributes["Source"]?.Value != null && string.IsNullOrWhiteSpace(node.Attributes["Source"].Value) == false &&
                        node.Attributes["Source"].Value != _ItemQtyArtProvider.SourceColumn);
            }))
            {
                string sqlQuery = null;
                // A non-blank ReqSql supplies a custom SQL query. It is read and removed from
                // element nodes before the existing-list check, so it is stripped even from nodes
                // whose picker list is already defined and does not appear in the returned XML.
                if (xn.Attributes["ReqSql"]?.Value != null && string.IsNullOrWhiteSpace(xn.Attributes["ReqSql"].Value) == false)
                {
                    if (xn is XmlElement)
                    {
                        sqlQuery = xn.Attributes["ReqSql"].Value;
                        ((XmlElement) xn).RemoveAttribute("ReqSql");
                    }
                }

                // S'il y a déjà une liste affectée, ne rien ajouter
                if (xn.Attributes["Source"]?.Value != null && string.IsNullOrWhiteSpace(xn.Attributes["Source"].Value) == false 
                    && xn.ChildNodes.Cast<XmlNode>().Where(x => x.Name == "Picker.ItemsSource").Any() == false)
                {
                    // Reached only when the node has no direct child named exactly
                    // "Picker.ItemsSource". A list written in the XAML is therefore kept untouched
                    // and never duplicated.
                    string fieldName = xn.Attributes["Source"].Value.ToUpper();

                    // Préparer la requête de la liste déroulante
                    string query;

                    // Links a cascading list to the field that filters it. It is set by the quick
                    // article-entry cases below or taken from a ParentSource attribute already
                    // present in the XAML.
                    string parentFieldName = null;

                    // The first element of Globals.OrdreInRayons chooses ordering by the "ordre"
                    // column rather than by "nom". The families and sub-families cases below
                    // follow the same rule.
                    if (fieldName == "S_ID_RAYON") // Saisie rapide des articles
                    {
                        query = "select nom,id from RAYONS order by " + (Globals.OrdreInRayons[0] ? "ordre" : "nom");
                    }
                    else if (fieldName == "S_ID_FAMIL") // Saisie rapide des articles
                    {
                        // Column order matters: the SQL branch reads column 0 as the label, column
                        // 1 as the id and column 2 as the parent id. id_rayon is aliased to
                        // id_parent so blank rows and IdParent attributes can be built from it.
                        query = "select nom,id,id_rayon as id_parent from FAMILLES order by " + (Globals.OrdreInFamilles[0] ? "ordre" : "nom");
                        parentFieldName = "S_ID_RAYON";
                    }
                    else if (fieldName == "S_ID_SSFAM") // Saisie rapide des articles
                    {
                        query = "select nom,id,id_famille as id_parent from SS_FAMIL order by " + (Globals.OrdreInSsFamilles[0] ? "ordre" : "nom");
                        parentFieldName = "S_ID_FAMIL";
                    }
                    else if (fieldName.StartsWith("S_GAMENUM") && fieldName.Length == "S_GAMENUM".Length + 1
                                && "123456789".Contains(Api.Right(fieldName, 1)))
                    {
                        // Matches "S_GAMENUM" followed by exactly one digit from 1 to 9. The same
                        // digit names the parent, so S_GAMENUM3 is filtered by S_GAMTYP3.
                        query = "select lib as nom,id,id_type as id_parent from GAMENUM order by lib_b";
                        parentFieldName = "S_GAMTYP" + Api.Right(fieldName, 1);
                    }
                    else if (fieldName == Api.Left(moduleInternalName, 1) + "_CONDIT" || fieldName == "CONDIT")
                    {
                        // Matches a bare "CONDIT" or one prefixed by the internal module name's
                        // first character plus "_". Globals.Langue picks the libelle_ column
                        // suffix.
                        query = $"select libelle_{Globals.Langue},numero from CONDIT order by numero";
                    }
                    else if ((fieldName == "LINE|ID_DEPOT1" || fieldName == "LINE|ID_DEPOT2") && moduleInternalName.StartsWith("|Tran"))
                    {
                        // For the two depot line fields, the five-character "LINE|" prefix is
                        // removed before asking for the list, so "LINE|ID_DEPOT1" is looked up as
                        // "ID_DEPOT1".
                        query = ComboBoxSatic.QueryForList(moduleInternalName, fieldName.Substring(5));
                    }
                    else
                    {
                        // ComboBoxSatic.QueryForList returns either a SQL text starting with
                        // "select" or an inline list wrapped in "<items>". The branches below tell
                        // these apart by prefix.
                        query = ComboBoxSatic.QueryForList(moduleInternalName, fieldName);
                    }

                    // A field is left without a list when there is neither a generated query nor a
                    // ReqSql, or when the inline list is the empty "<items></items>".
                    if ((string.IsNullOrEmpty(query) && sqlQuery == null) || query == "<items></items>") // Query is invalid
                    {
                        continue;
                    }

                    // Les éléments sont-ils numériques ?
                    bool isTypeNumeric = false;
                    // isTypeNumeric comes from the module's own field dictionary and stays false
                    // when the dictionary is null or lacks the field. It only chooses between the
                    // two plain inline-list forms below.
                    if (module.StartsWith("Action"))
                    {
                        Dictionary<string, MercatorUi.Engine.Crm.Tools.FieldDescriptor> dico = Globals.EngineCrm.FieldListActions;
                        if (dico?.ContainsKey(fieldName) ?? false) isTypeNumeric = dico[fieldName].IsNumeric;
                    }
                    else if (module.StartsWith("Billing") || module.StartsWith("Picking"))
                    {
                        Dictionary<string, MercatorUi.Engine.Gescom.Tools.FieldDescriptor> dico = null;
                        if (achatVente == "A" && Globals.EngineBillingA != null) dico = Globals.EngineBillingA.FieldListPieds; 
                        else if (achatVente == "V" && Globals.EngineBillingV != null) dico = Globals.EngineBillingV.FieldListPieds;
                        if (dico?.ContainsKey(fieldName) ?? false) isTypeNumeric = dico[fieldName].IsNumeric;
                    }
                    else if (module.StartsWith("Inventory") || module.StartsWith("Transfer"))
                    {
                        Dictionary<string, MercatorUi.Engine.Gescom.Tools.FieldDescriptor> dico = Globals.EngineDiverse.FieldListPieds;
                        if (dico?.ContainsKey(fieldName) ?? false) isTypeNumeric = dico[fieldName].IsNumeric;
                    }
                    else if (module.StartsWith("Sig"))
                    {
                        Dictionary<string, MercatorUi.Sig.Tools.FieldDescriptor> dico = _SigsStatic.SigByModule(sigModuleEnum).FieldList;
                        if (dico?.ContainsKey(fieldName) ?? false) isTypeNumeric = dico[fieldName].IsNumeric;
                    }

                    // A parent set by the quick-entry cases overwrites any ParentSource in the
                    // XAML. Either way, a non-null parent later switches the SQL branch to one
                    // blank row per parent and adds an IdParent from column 2.
                    if (parentFieldName != null)
                    {
                        XmlAttribute xmlAttrParentSource = xmlDoc.CreateAttribute("ParentSource");
                        xmlAttrParentSource.Value = parentFieldName;
                        xn.Attributes.SetNamedItem(xmlAttrParentSource);
                    }
                    else
                    {
                        // Only a non-blank ParentSource already in the XAML is adopted; a blank
                        // one leaves parentFieldName null.
                        string s = xn.Attributes["ParentSource"]?.Value; // Déjà définie dans le XAML
                        if (string.IsNullOrWhiteSpace(s) == false) parentFieldName = s;
                    }

                    // Enregistrer tous les éléments de la liste déroulante dans le XAML
                    if (query.StartsWith("<items>") && query.Contains("<item1>") == false && isTypeNumeric == false) // Texte
                    {
                        // Ajouter le node du <Picker.ItemsSource>
                        XmlNode xmlp = xmlDoc.CreateNode(XmlNodeType.Element, "Picker.ItemsSource", null);
                        // Plain text inline list: the text between "<items>" and "</items>" is
                        // split on commas, one x:String per piece. "<items>Red,Blue</items>" gives
                        // "Red" and "Blue". A label containing a comma would become two entries.
                        xn.AppendChild(xmlp);

                        // Ajouter le node du <x:Array... sous le <Picker.ItemsSource>
                        XmlNode xmlxa = xmlDoc.CreateNode(XmlNodeType.Element, "x", "Array", "http://schemas.microsoft.com/winfx/2009/xaml");
                        // The Type attribute has no namespace; its value is a XAML markup
                        // extension naming the array's element type.
                        XmlAttribute xmlTypeAttribute = xmlDoc.CreateAttribute("Type");
                        xmlTypeAttribute.Value = "{x:Type x:String}";
                        xmlxa.Attributes.SetNamedItem(xmlTypeAttribute);
                        xmlp.AppendChild(xmlxa);

                        // Ajouter le node des <x:String> sous le <x:Array
                        foreach (string s in Api.StrExtract(query, "<items>", "</items>").Split(','))
                        {
                            // InnerText escapes any markup characters in the label rather than
                            // parsing them.
                            XmlNode xmlxs = xmlDoc.CreateNode(XmlNodeType.Element, "x", "String", "http://schemas.microsoft.com/winfx/2009/xaml");
                            xmlxs.InnerText = s;
                            xmlxa.AppendChild(xmlxs);
                        }
                    }
                    else if (query.StartsWith("<items>") && query.Contains("<item1>") == false && isTypeNumeric) // Type numérique
                    {
                        // Ajouter le node du <Picker.ItemsSource>
                        XmlNode xmlp = xmlDoc.CreateNode(XmlNodeType.Element, "Picker.ItemsSource", null);
                        // Numeric inline list: labels become ItemInt entries whose Id is the
                        // 1-based position. "<items>Low,High</items>" gives Id 1 "Low" and Id 2
                        // "High", so the stored value is the position, not the label.
                        xn.AppendChild(xmlp);

                        // Ajouter le node du <x:Array... sous le <Picker.ItemsSource>
                        XmlNode xmlxa = xmlDoc.CreateNode(XmlNodeType.Element, "x", "Array", "http://schemas.microsoft.com/winfx/2009/xaml");
                        XmlAttribute xmlTypeAttribute = xmlDoc.CreateAttribute("Type");
                        xmlTypeAttribute.Value = "{x:Type m:ItemInt}";
                        xmlxa.Attributes.SetNamedItem(xmlTypeAttribute);
                        xmlp.AppendChild(xmlxa);

                        // Traiter les valeurs
                        int id = 1;
                        foreach (string s in Api.StrExtract(query, "<items>", "</items>").Split(','))
                        {
                            // The "m" prefix is bound to the client assembly's edit-controls CLR
                            // namespace. Every m: element in this method uses the same URI string.
                            XmlNode xmlItemInt = xmlDoc.CreateNode(XmlNodeType.Element, "m", "ItemInt", "clr-namespace:MercatorPenguin.Controls.Edit;assembly=MercatorPenguin.dll");
                            XmlAttribute xmlIdAttribute = xmlDoc.CreateAttribute("Id");
                            xmlIdAttribute.Value = id.ToString();
                            xmlItemInt.Attributes.SetNamedItem(xmlIdAttribute);
                            XmlAttribute xmlLibAttribute = xmlDoc.CreateAttribute("Lib");
                            xmlLibAttribute.Value = s;
                            xmlItemInt.Attributes.SetNamedItem(xmlLibAttribute);
                            xmlxa.AppendChild(xmlItemInt);
                            id++;
                        }
                    }
                    else if (query.StartsWith("<items>") && query.Contains("<item1>") && query.Contains("<item2>"))
                    {
                        // Ajouter le node du <Picker.ItemsSource>
                        XmlNode xmlp = xmlDoc.CreateNode(XmlNodeType.Element, "Picker.ItemsSource", null);
                        // Paired inline list: each nth <item1> value becomes the Id and the nth
                        // <item2> value the Lib of an ItemString. The numeric flag is not
                        // consulted here.
                        xn.AppendChild(xmlp);

                        // Ajouter le node du <x:Array... sous le <Picker.ItemsSource>
                        XmlNode xmlxa = xmlDoc.CreateNode(XmlNodeType.Element, "x", "Array", "http://schemas.microsoft.com/winfx/2009/xaml");
                        XmlAttribute xmlTA = xmlDoc.CreateAttribute("Type");
                        xmlTA.Value = "{x:Type m:ItemString}";
                        xmlxa.Attributes.SetNamedItem(xmlTA);
                        xmlp.AppendChild(xmlxa);

                        // Ajouter le node des <m:ItemString> sous le <x:Array
                        int occurrence = 1;
                        // Pairs are read by occurrence number, starting at 1.
                        // "<items><item1>A</item1><item2>Alpha</item2><item1>B</item1><item2>Beta</item2></items>"
                        // yields (A, Alpha), then (B, Beta), and stops at occurrence 3 when the
                        // extract comes back empty.
                        string itemId = Api.StrExtract(query, "<item1>", "</item1>", occurrence);
                        string itemLib = Api.StrExtract(query, "<item2>", "</item2>", occurrence);
                        // The loop ends at the first empty <item1>, so an empty id in the middle
                        // truncates the list. A missing <item2> only gives an empty Lib.
                        while (itemId != "")
                        {
                            XmlNode xmls = xmlDoc.CreateNode(XmlNodeType.Element, "m", "ItemString", "clr-namespace:MercatorPenguin.Controls.Edit;assembly=MercatorPenguin.dll");
                            XmlAttribute xar = xmlDoc.CreateAttribute("Id");
                            xar.Value = itemId;
                            xmls.Attributes.SetNamedItem(xar);
                            XmlAttribute xal = xmlDoc.CreateAttribute("Lib");
                            xal.Value = itemLib;
                            xmls.Attributes.SetNamedItem(xal);
                            xmlxa.AppendChild(xmls);

                            occurrence++;
                            itemId = Api.StrExtract(query, "<item1>", "</item1>", occurrence);
                            itemLib = Api.StrExtract(query, "<item2>", "</item2>", occurrence);
                        }
                    }
                    else if (query.StartsWith("select") || sqlQuery != null) // SQL query results
                    {
                        // A ReqSql query takes precedence over the generated one. Both run with
                        // @id_user bound as a Char parameter, so custom queries may reference it.
                        // When Zselect returns null, the last API error is logged and the field
                        // gets no list.
                        DataSet ds = Api.Zselect(Globals.RepData, sqlQuery ?? query, new MercatorSqlParam("@id_user", id_user, SqlDbType.Char));
                        if (ds == null)
                        {
                            log("PickerItems for " + fieldName + " : " + Api.GetLastError());
                            continue;
                        }
                        // Values are trimmed by Api.TrimEndDataTable before they become labels,
                        // ids and parent ids.
                        Api.TrimEndDataTable(ds.Tables[0]);

                        // Ajouter un élément blanc en tête de liste
                        if (fieldName.Contains("ID_DEV") == false && parentFieldName == null && ds.Tables[0].Columns.Contains("cat_id") == false) {
                            // A single blank choice is put first for ordinary lists, not for
                            // ID_DEV fields, cascading lists or category tables. The reset row
                            // goes at index 0, or is appended when the table is empty.
                            DataRow dr = ds.Tables[0].NewRow();
                            Api.DataRowResetContent(dr);
                            if (ds.Tables[0].Rows.Count == 0) ds.Tables[0].Rows.Add(dr);
                            else ds.Tables[0].Rows.InsertAt(dr, 0);
                            // With two or more columns the label column shows "-". A one-column
                            // table keeps whatever DataRowResetContent left in its only cell. For
                            // the two unprefixed depot fields of a "|Tran" module, a
                            // language-dependent "all" entry with id "___ALL____" is also appended
                            // after the last row.
                            if (ds.Tables[0].Columns.Count > 1)
                                dr[0] = "-"; // Met un "-" dans le 1er champ

                            // Ajouter un choix "Tous" pour les dépôts des transferts
                            if ((fieldName == "ID_DEPOT1" || fieldName == "ID_DEPOT2") && moduleInternalName.StartsWith("|Tran"))
                                ds.Tables[0].Rows.Add(Api.Iif_langue(Globals.Langue, "<ALLES>", " <ALL>", "<ALLEN>", "<TOUS>"), "___ALL____");
                        }
                        else if (parentFieldName != null || ds.Tables[0].Columns.Contains("cat_id"))
                        { // Pour la saisie rapide des articles et les catégories
                            // ToTable(true, "id_parent") returns the distinct parent ids. One
                            // blank row is inserted per parent, so each filtered child list gets
                            // its own "-" entry. With parents 1 then 2, the blank row for 2 ends
                            // up first, since each insert goes to index 0.
                            DataTable dt = new DataView(ds.Tables[0], "", "", DataViewRowState.CurrentRows).ToTable(true, "id_parent");
                            foreach (DataRow row in dt.Rows) // On ajoute autant d'éléments blancs que de clés parent
                            {
                                DataRow dr = ds.Tables[0].NewRow();
                                Api.DataRowResetContent(dr);
                                dr[0] = "-";
                                // Index 2 must be the parent column. The generated quick-entry
                                // queries put id_parent third for this reason.
                                dr[2] = row["id_parent"]; // Met l'id_parent dans le 3e champ
                                if (ds.Tables[0].Rows.Count == 0) ds.Tables[0].Rows.Add(dr);
                                else ds.Tables[0].Rows.InsertAt(dr, 0);
                            }
                        }

                        // Category tables are recognised by a "cat_id" column. The level is read
                        // from the sixth character of the field name: a Source like "S_CAT3" gives
                        // 3. A non-digit there yields whatever Api.ValSafeInt returns, and a name
                        // shorter than six characters throws.
                        if (ds.Tables[0].Columns.Contains("cat_id"))
                        {
                            // Extraire le type de catégorie
                            int catType = Api.ValSafeInt(fieldName.Substring(5, 1));

                            // Levels above 1 are filtered by the level just below. ParentSource
                            // keeps the first five characters and appends the decremented level,
                            // so "S_CAT3" points to "S_CAT2" and anything after the digit is
                            // dropped.
                            if (catType > 1) // La catégorie dépend de la catégorie de niveau inférieur
                            {
                                XmlAttribute xmlParentSource = xmlDoc.CreateAttribute("ParentSource");
                                xmlParentSource.Value = fieldName.Substring(0, 5) + (catType - 1).ToString();
                                xn.Attributes.SetNamedItem(xmlParentSource);
                            }

                            // Marquer le champ comme catégorie multi-niveaux
                            XmlAttribute xmlCatMulti = xmlDoc.CreateAttribute("IsCatMulti");
                            // IsCatMulti is set on every cat_id list, whatever its level.
                            xmlCatMulti.Value = "true";
                            xn.Attributes.SetNamedItem(xmlCatMulti);

                            // Ajouter le node du <Picker.ItemsSource>
                            XmlNode xmlp = xmlDoc.CreateNode(XmlNodeType.Element, "Picker.ItemsSource", null);
                            xn.AppendChild(xmlp);

                            // Ajouter le node du <x:Array... sous le <Picker.ItemsSource>
                            XmlNode xmlxa = xmlDoc.CreateNode(XmlNodeType.Element, "x", "Array", "http://schemas.microsoft.com/winfx/2009/xaml");
                            XmlAttribute xmlTA = xmlDoc.CreateAttribute("Type");
                            xmlTA.Value = "{x:Type m:ItemString}";
                            xmlxa.Attributes.SetNamedItem(xmlTA);
                            xmlp.AppendChild(xmlxa);

                            // Each row, including the blank rows added above, needs "cat_id",
                            // "nom" and "id_parent" columns. A missing one throws
                            // ArgumentException from the DataRow indexer.
                            foreach (DataRow dr in ds.Tables[0].Rows)
                            {
                                XmlNode xmls = xmlDoc.CreateNode(XmlNodeType.Element, "m", "ItemString", "clr-namespace:MercatorPenguin.Controls.Edit;assembly=MercatorPenguin.dll");
                                XmlAttribute xar = xmlDoc.CreateAttribute("Id");
                                xar.Value = dr["cat_id"].ToString();
                                xmls.Attributes.SetNamedItem(xar);
                                XmlAttribute xal = xmlDoc.CreateAttribute("Lib");
                                xal.Value = dr["nom"].ToString();
                                xmls.Attributes.SetNamedItem(xal);
                                XmlAttribute xaip = xmlDoc.CreateAttribute("IdParent");
                                xaip.Value = dr["id_parent"].ToString();
                                xmls.Attributes.SetNamedItem(xaip);
                                xmlxa.AppendChild(xmls);
                            }
                        }
                        else if (ds.Tables[0].Columns.Count == 1) // TEXTE
                        {
                            // Ajouter le node du <Picker.ItemsSource>
                            XmlNode xmlp = xmlDoc.CreateNode(XmlNodeType.Element, "Picker.ItemsSource", null);
                            xn.AppendChild(xmlp);

                            // Ajouter le node du <x:Array... sous le <Picker.ItemsSource>
                            XmlNode xmlxa = xmlDoc.CreateNode(XmlNodeType.Element, "x", "Array", "http://schemas.microsoft.com/winfx/2009/xaml");
                            XmlAttribute xmlTA = xmlDoc.CreateAttribute("Type");
                            xmlTA.Value = "{x:Type x:String}";
                            xmlxa.Attributes.SetNamedItem(xmlTA);
                            xmlp.AppendChild(xmlxa);

                            // One-column results: each value becomes an x:String, and the blank
                            // row added above becomes the first entry.
                            foreach (DataRow dr in ds.Tables[0].Rows)
                            {
                                XmlNode xmlxs = xmlDoc.CreateNode(XmlNodeType.Element, "x", "String", "http://schemas.microsoft.com/winfx/2009/xaml");
                                xmlxs.InnerText = dr[0].ToString();
                                xmlxa.AppendChild(xmlxs);
                            }
                        }
                        else
                        {
                            // Ajouter le node du <Picker.ItemsSource>
                            XmlNode xmlp = xmlDoc.CreateNode(XmlNodeType.Element, "Picker.ItemsSource", null);
                            xn.AppendChild(xmlp);

                            // Ajouter le node du <x:Array... sous le <Picker.ItemsSource>
                            XmlNode xmlxa = xmlDoc.CreateNode(XmlNodeType.Element, "x", "Array", "http://schemas.microsoft.com/winfx/2009/xaml");
                            XmlAttribute xmlTA = xmlDoc.CreateAttribute("Type");
                            string strType;
                            // The id column's data type decides the element type: numeric gives
                            // ItemInt, anything else ItemString. Column 0 is always the label and
                            // column 1 the id.
                            if (Api.TypeIsNumeric(ds.Tables[0].Columns[1].DataType))
                            {
                                xmlTA.Value = "{x:Type m:ItemInt}";
                                strType = "ItemInt";
                            }
                            else
                            {
                                xmlTA.Value = "{x:Type m:ItemString}";
                                strType = "ItemString";
                            }
                            xmlxa.Attributes.SetNamedItem(xmlTA);
                            xmlp.AppendChild(xmlxa);

                            foreach (DataRow dr in ds.Tables[0].Rows)
                            {
                                XmlNode xmlxb = xmlDoc.CreateNode(XmlNodeType.Element, "m", strType, "clr-namespace:MercatorPenguin.Controls.Edit;assembly=MercatorPenguin.dll");
                                XmlAttribute xmlAttr = xmlDoc.CreateAttribute("Id");
                                xmlAttr.Value = dr[1].ToString();
                                xmlxb.Attributes.SetNamedItem(xmlAttr);
                                XmlAttribute xmlAttr2 = xmlDoc.CreateAttribute("Lib");
                                xmlAttr2.Value = dr[0].ToString();
                                xmlxb.Attributes.SetNamedItem(xmlAttr2);
                                // IdParent is read from column 2 only when a parent field is
                                // known, so cascading queries must return at least three columns.
                                if (parentFieldName != null)
                                {
                                    xmlAttr = xmlDoc.CreateAttribute("IdParent");
                                    xmlAttr.Value = dr[2].ToString();
                                    xmlxb.Attributes.SetNamedItem(xmlAttr);
                                }
                                xmlxa.AppendChild(xmlxb);
                            }
                        }
                    }
                }
            }

            // TRAITER LES CATÉGORIES
            if (sigModuleEnum != _SigEnum.Undefined)
            {
                // Category lists are built only for Sig modules and only when
                // Globals.MercatorVersion is at least 1080.
                if ( Globals.MercatorVersion >= 1080 )
                {
                    // Fields are picked from the module's field list by the pattern Letter1 +
                    // "_CAT" + one digit + "_MULTI". With a Letter1 of "S", "S_CAT2_MULTI"
                    // qualifies, while "S_CAT10_MULTI" does not.
                    var sig = _SigsStatic.SigByModule(sigModuleEnum);

                    // Chercher toutes les catégories multi-niveaux
                    string[] catMultiFields = sig.FieldList.Keys.Where(x => x.IsMatch("^" + sig.Letter1 + @"_CAT\d" + @"_MULTI$")).ToArray();
                    for (int j = 0; j < catMultiFields.Length; j++)
                    {
                        string catMultiField = catMultiFields[j];
                        // The level is the text between the prefix and "_MULTI": "S_CAT2_MULTI"
                        // gives 2.
                        int catMultiIdx = int.Parse(Api.StrExtract(catMultiField, sig.Letter1 + "_CAT", "_MULTI"));

                        // Chercher tous les champs de la liste déroulante
                        foreach (XmlNode xn in xmlDoc.FindNodesRecursive((XmlNode node) =>
                        {
                            // Here Source must equal the field-list key exactly, case-sensitive,
                            // unlike the uppercased comparisons of the first pass. Each matching
                            // node gets its own query and list.
                            return (node.Attributes["Source"] != null && node.Attributes["Source"].Value != null && node.Attributes["Source"].Value != "" &&
                                    node.Attributes["Source"].Value == catMultiField);
                        }))
                        {
                            // The query is chosen three ways: a ReqSql attribute if present; a
                            // hierarchical join for levels 2 up to sig.MaxCatTypeWithParent;
                            // otherwise a flat list of the requested level.
                            string sqlCatMultiQuery; // Préparer la requête sql de la liste déroulante
                            if (xn.Attributes["ReqSql"] != null && xn.Attributes["ReqSql"].Value != null)
                            {
                                sqlCatMultiQuery = xn.Attributes["ReqSql"].Value;
                            }
                            else if (catMultiIdx > 1 && catMultiIdx <= sig.MaxCatTypeWithParent)
                            {
                                // Category tables are named "CAT_" plus a suffix: STOCK uses
                                // "STCK", every other module uses its enum name.
                                string catTableSuffix = sig.Module == _SigEnum.STOCK ? "STCK" : sig.Module.ToString();

                                // Builds the ancestor path label from level 1 down to the level
                                // just above the target. For level 3 this gives
                                // "rtrim(cat_parents1.nom)+' / '+rtrim(cat_parents2.nom)"; for
                                // level 2 it is just "rtrim(cat_parents1.nom)".
                                StringBuilder parentNames = new StringBuilder(); // Ex: "rtrim(cat_parents1.nom)+' / '+rtrim(cat_parents2.nom)"
                                for (int i = catMultiIdx - 1; i >= 1; i--)
                                {
                                    parentNames.Insert(0, $"{(i > 1 ? "+' / '+" : "")}rtrim(cat_parents{i}.nom)");
                                }

                                // Each cat_parentsN alias is one level deeper than the previous
                                // one, joined on id_parent with a type exactly one higher.
                                // cat_enfants is the target level, joined to the last ancestor.
                                // For level 3 this chains cat_parents1, then cat_parents2, then
                                // cat_enfants.
                                StringBuilder fromClause = new StringBuilder(); // Ex: "CAT_STCK cat_parents1
                                fromClause.AppendFormat("CAT_{0} cat_parents1 (NOLOCK)", catTableSuffix);
                                for (int i = 2; i < catMultiIdx; i++)
                                {
                                    fromClause.AppendFormat(" left join CAT_{0} cat_parents{1} (NOLOCK) on (cat_parents{1}.id_parent=cat_parents{2}.id) and (cat_parents{2}.type=cat_parents{1}.type-1)", catTableSuffix, i, i - 1);
                                }
                                fromClause.AppendFormat(" left join CAT_{0} cat_enfants (NOLOCK) on (cat_enfants.id_parent=cat_parents{1}.id) and (cat_parents{1}.type=cat_enfants.type-1)", catTableSuffix, catMultiIdx - 1);

                                // Orders by each ancestor and finally by the child, using "nom" or
                                // "ordre" per Globals.OrdreInCat. For level 3 by name this gives
                                // "cat_parents1.nom,cat_parents2.nom,cat_enfants.nom". The branch
                                // condition guarantees at least one term.
                                StringBuilder orderByClause = new StringBuilder(); // Ex: "cat_parents1.nom,cat_enfants.nom"
                                for (int i = 1; i < catMultiIdx; i++)
                                {
                                    if (i < catMultiIdx - 1)
                                    {
                                        orderByClause.Append(MercatorUi.Globals.OrdreInCat[sig.Module] != true ? $"cat_parents{i}.nom," : $"cat_parents{i}.ordre,");
                                    }
                                    else
                                    {
                                        orderByClause.Append(MercatorUi.Globals.OrdreInCat[sig.Module] != true ? $"cat_parents{i}.nom,cat_enfants.nom" : $"cat_parents{i}.ordre,cat_enfants.ordre");
                                    }
                                }

                                // cat_parents1 is anchored at type 1, and rows whose built parent
                                // path is null are excluded. The output columns are parent,
                                // id_parent, id and nom, which the header grouping below relies
                                // on.
                                sqlCatMultiQuery = $"select {parentNames} as parent,rtrim(cat_enfants.id_parent) as id_parent,rtrim(cat_enfants.id) as id,rtrim(cat_enfants.nom) as nom from {fromClause} where (cat_parents1.type=1) and ({parentNames} is not null) order by {orderByClause}";
                            }
                            else
                            {
                                // Flat list for level 1 and for levels above MaxCatTypeWithParent.
                                // It returns only id and nom, so its items carry no IdParent and
                                // get no group headers.
                                sqlCatMultiQuery = $"select id,nom from {sig.CatTableName} (NOLOCK) where type={catMultiIdx} order by {(Globals.OrdreInCat[sigModuleEnum] ? "ordre" : "nom")}";
                            }

                            // Unlike the picker pass, no @id_user parameter is passed to category
                            // queries.
                            DataSet ds = Api.Zselect(Globals.RepData, sqlCatMultiQuery); // Charger le résultat sql
                            if (ds == null)
                            {
                                log("EditMultiPicker for " + catMultiField + " : " + Api.GetLastError());
                                continue;
                            }
                            else if (ds.Tables.Count == 0 || ds.Tables[0].Columns.Contains("id") == false || ds.Tables[0].Columns.Contains("nom") == false)
                            {
                                // Custom queries must return a first table with "id" and "nom"
                                // columns. Otherwise the node is skipped, and an empty result is
                                // also skipped with a log line below.
                                log("EditMultiPicker for " + catMultiField + " : custom SQL query should return 1 table with \"id\" and \"nom\" columns !");
                                continue;
                            }
                            else if (ds.Tables[0].Rows.Count == 0)
                            {
                                log("EditMultiPicker for " + catMultiField + " : no record for items !");
                                continue;
                            }
                            // Trimming happens after the guards, so a table with only blank values
                            // still passes the row-count check.
                            Api.TrimEndDataTable(ds.Tables[0]);

                            // Pour une catégorie de type >= 2, définir la source parent et compléter l'id_parent des lignes vides
                            if (catMultiIdx > 1 && catMultiIdx <= sig.MaxCatTypeWithParent)
                            {
                                // Levels 2 and above point to the level below, keeping the
                                // remainder of the name: "S_CAT3_MULTI" becomes "S_CAT2_MULTI".
                                // This assumes the level digit sits at index 5, i.e. a
                                // one-character Letter1.
                                XmlAttribute xmlIdParentCat = xmlDoc.CreateAttribute("ParentSource");
                                xmlIdParentCat.Value = catMultiField.Substring(0, 5) + (catMultiIdx - 1).ToString() + catMultiField.Substring(6);
                                xn.Attributes.SetNamedItem(xmlIdParentCat);

                                // Rows with a DBNull first column are collected before any change.
                                // Each takes id_parent from the row right after it, and a match in
                                // the last row keeps its own value.
                                foreach (DataRow dr in ds.Tables[0].RowsEnumerable((DataRow row) => { return row[0] is DBNull; }).ToArray())
                                {
                                    int index = Api.DataRowIndexInDataTable(dr);
                                    if (index < ds.Tables[0].Rows.Count - 1)
                                        dr["id_parent"] = ds.Tables[0].Rows[index + 1]["id_parent"];
                                }
                            }

                            // IsCatMulti marks every level up to MaxCatTypeWithParent, including
                            // level 1, but not the flat lists above that limit.
                            if (catMultiIdx <= sig.MaxCatTypeWithParent)
                            {
                                XmlAttribute xmlCatMulti = xmlDoc.CreateAttribute("IsCatMulti");
                                xmlCatMulti.Value = "true";
                                xn.Attributes.SetNamedItem(xmlCatMulti);
                            }


                            // Ajouter le node du <Picker.ItemsSource>
                            XmlNode xmlp = xmlDoc.CreateNode(XmlNodeType.Element, "m", "EditMultiPicker.ItemsSource", "clr-namespace:MercatorPenguin.Controls.Edit;assembly=MercatorPenguin.dll");
                            // Category lists go under m:EditMultiPicker.ItemsSource rather than
                            // Picker.ItemsSource, and can be added alongside any list the picker
                            // pass attached.
                            xn.AppendChild(xmlp);

                            // Ajouter le node du <x:Array... sous le <Picker.ItemsSource>
                            XmlNode xmlxa = xmlDoc.CreateNode(XmlNodeType.Element, "x", "Array", "http://schemas.microsoft.com/winfx/2009/xaml");
                            XmlAttribute xmlTA = xmlDoc.CreateAttribute("Type");
                            xmlTA.Value = "{x:Type m:ItemString}";
                            xmlxa.Attributes.SetNamedItem(xmlTA);
                            xmlp.AppendChild(xmlxa);

                            // Ajouter le node des <m:ItemString> sous le <x:Array
                            string lastParentFullName = null;
                            // When the table has "parent" and "id_parent" columns, a header
                            // ItemString with IdParent and Lib but no Id is emitted whenever the
                            // parent text differs from the previous row. The first row always gets
                            // one. Rows "A / B", "A / B", "A / C" produce headers before the first
                            // and third items.
                            foreach (DataRow dr in ds.Tables[0].Rows)
                            {
                                if (ds.Tables[0].Columns.Contains("parent") && ds.Tables[0].Columns.Contains("id_parent")
                                    && lastParentFullName != dr["parent"].ToString())
                                {
                                    XmlNode xmls2 = xmlDoc.CreateNode(XmlNodeType.Element, "m", "ItemString", "clr-namespace:MercatorPenguin.Controls.Edit;assembly=MercatorPenguin.dll");
                                    XmlAttribute xar2 = xmlDoc.CreateAttribute("IdParent");
                                    xar2.Value = dr["id_parent"].ToString();
                                    xmls2.Attributes.SetNamedItem(xar2);
                                    XmlAttribute xal2 = xmlDoc.CreateAttribute("Lib");
                                    xal2.Value = dr["parent"].ToString();
                                    xmls2.Attributes.SetNamedItem(xal2);
                                    lastParentFullName = dr["parent"].ToString();
                                    xmlxa.AppendChild(xmls2);
                                }

                                XmlNode xmls = xmlDoc.CreateNode(XmlNodeType.Element, "m", "ItemString", "clr-namespace:MercatorPenguin.Controls.Edit;assembly=MercatorPenguin.dll");
                                XmlAttribute xar = xmlDoc.CreateAttribute("Id");
                                xar.Value = dr["id"].ToString();
                                xmls.Attributes.SetNamedItem(xar);
                                XmlAttribute xal = xmlDoc.CreateAttribute("Lib");
                                xal.Value = dr["nom"].ToString();
                                xmls.Attributes.SetNamedItem(xal);
                                // Every item also carries its IdParent when the result has an
                                // id_parent column, so the client can filter items by the selected
                                // parent.
                                if (ds.Tables[0].Columns.Contains("id_parent"))
                                {
                                    XmlAttribute xaip = xmlDoc.CreateAttribute("IdParent");
                                    xaip.Value = dr["id_parent"].ToString();
                                    xmls.Attributes.SetNamedItem(xaip);
                                }
                                xmlxa.AppendChild(xmls);
                            }
                        }
                    }
                }
            }

            // TRAITER LES LISTES DE FICHIERS
            foreach (XmlNode xn in xmlDoc.FindNodesRecursive((XmlNode node) => node.Name == "EditFileView"))
            {
                // A non-empty Directory attribute on the node overrides sqlFileViewDir. When both
                // are empty the node is left untouched.
                string fileViewDirectory = sqlFileViewDir;
                if (xn.Attributes["Directory"] != null && !string.IsNullOrEmpty(xn.Attributes["Directory"].Value)) fileViewDirectory = xn.Attributes["Directory"].Value;

                // Pas de répertoire : rien à lister
                if (string.IsNullOrEmpty(fileViewDirectory)) continue;

                // The directory is written back only when the attribute is absent. An empty
                // attribute stays empty even though sqlFileViewDir was used for the listing.
                if (xn.Attributes["Directory"] == null)
                {
                    XmlAttribute xmlAttrDirectory = xmlDoc.CreateAttribute("Directory");
                    xmlAttrDirectory.Value = fileViewDirectory;
                    xn.Attributes.SetNamedItem(xmlAttrDirectory);
                }

                // The directory, passed through Api.AddBS, is serialized to JSON by
                // ItemDescriptor.SerializeDirectory. A null result leaves the node without
                // JsonItems.
                string listeJson = ItemDescriptor.SerializeDirectory(Globals.RepData, Api.AddBS(fileViewDirectory));
                if (listeJson == null) continue;

                XmlAttribute xmlAttrJsonItems = xmlDoc.CreateAttribute("JsonItems");
                xmlAttrJsonItems.Value = listeJson;
                xn.Attributes.SetNamedItem(xmlAttrJsonItems);
            }

            //			TRAITER LES LISTES DE FICHIERS SHAREPOINT/ONEDRIVE
            foreach (XmlNode xn in xmlDoc.FindNodesRecursive((XmlNode node) => node.Name == "EditOneDriveFileView"))
            {
                // OneDrive views choose their directory by the same rules as EditFileView.
                string fileViewDirectory = sqlFileViewDir;
                if (xn.Attributes["Directory"] != null && !string.IsNullOrEmpty(xn.Attributes["Directory"].Value)) fileViewDirectory = xn.Attributes["Directory"].Value;

                // Pas de répertoire : rien à lister
                if (string.IsNullOrEmpty(fileViewDirectory)) continue;

                if (xn.Attributes["Directory"] == null)
                {
                    XmlAttribute xmlAttrDirectory = xmlDoc.CreateAttribute("Directory");
                    // When no attribute exists, the first character of the directory is replaced
                    // by "«": "xdocs" becomes "«docs". The empty check above keeps Substring(1)
                    // from throwing on a zero-length path.
                    xmlAttrDirectory.Value = "«" + fileViewDirectory.Substring(1);
                    xn.Attributes.SetNamedItem(xmlAttrDirectory);
                }

                // The Office 365 Graph parameters are JSON-serialized, then passed through
                // Api.EncodeTo64. When they are missing, the node is still returned and only a log
                // line records it.
                if (OutlookStatic.Office365GraphParams != null)
                {
                    XmlAttribute xmlAttrJsonOffice365GraphParams = xmlDoc.CreateAttribute("JsonOffice365GraphParams");
                    xmlAttrJsonOffice365GraphParams.Value = Api.EncodeTo64(Api.JsonConvertSerializeObject(OutlookStatic.Office365GraphParams));
                    xn.Attributes.SetNamedItem(xmlAttrJsonOffice365GraphParams);
                }
                else log("EditOneDriveFileView : Office365GraphParams settings are not defined!");

                // The OneDrive descriptor is attached only when it exists and has a non-empty
                // IdDrive, encoded the same way as the Graph parameters.
                if (Api.OneDriveIdDescriptor != null && !string.IsNullOrEmpty(Api.OneDriveIdDescriptor.IdDrive))
                {
                    XmlAttribute xmlAttrJsonOneDriveIdDescriptor = xmlDoc.CreateAttribute("JsonOneDriveIdDescriptor");
                    xmlAttrJsonOneDriveIdDescriptor.Value = Api.EncodeTo64(Api.JsonConvertSerializeObject(Api.OneDriveIdDescriptor));
                    xn.Attributes.SetNamedItem(xmlAttrJsonOneDriveIdDescriptor);
                }
                else
                {
                    // The log names the cause: a null descriptor adds Api.LastError, a null
                    // IdDrive is named explicitly, and an empty IdDrive falls through to "Unknown
                    // error".
                    string lastError;
                    if (Api.OneDriveIdDescriptor == null) lastError = "(null) " + Api.LastError;
                    else if (Api.OneDriveIdDescriptor != null && Api.OneDriveIdDescriptor.IdDrive == null) lastError = "IdDrive is null";
                    else lastError = "Unknown error";

                    log("EditOneDriveFileView : OneDrive settings are not defined! " + lastError);
                }
            }

            //			TRAITER LES SECURITÉS
            foreach (XmlNode xn in xmlDoc.FindNodesRecursive((XmlNode node) =>
            {
                // Rights nodes are matched on Source ignoring case. Each gets its own
                // DroitsStandAlone, disposed when the using block ends.
                return (node.Attributes["Source"]?.Value != null && node.Attributes["Source"].Value.Equals("ID_DROITSEVEN", StringComparison.InvariantCultureIgnoreCase));
            }))
            {
                using (DroitsStandAlone ds = new DroitsStandAlone())
                {
                    // The tree is tagged with the user ids gathered by the DroitsStandAlone
                    // constructor, and the requesting user becomes the current user before
                    // serialization.
                    ds.Tree.TagString = ds.AllUsersIdInConstructor;
                    ds.CurrentUserId = id_user;
                    if (xn.Attributes["Source"] != null && xn.Attributes["Source"].Value.Equals("ID_DROITSP", StringComparison.InvariantCultureIgnoreCase)) ds.IdProprio = actionIdUser ?? Globals.UserId;

                    XmlAttribute xmlAttrJson64 = xmlDoc.CreateAttribute("Json64");
                    // The ",\"Expanded\":false" and ",\"Visible\":true" fragments are removed by
                    // text replacement to shorten the JSON. Only occurrences preceded by a comma
                    // are removed. The result goes to Json64.
                    string json = Api.JsonConvertSerializeObject(ds.Tree, true).Replace(",\"Expanded\":false", "").Replace(",\"Visible\":true", "");
                    xmlAttrJson64.Value = Api.EncodeTo64(json);
                    xn.Attributes.SetNamedItem(xmlAttrJson64);
                }
            }
            // ID_DROITSP nodes get the same tree, plus an owner: actionIdUser when supplied,
            // otherwise Globals.UserId.
            foreach (XmlNode xn in xmlDoc.FindNodesRecursive((XmlNode node) =>
            {
                return (node.Attributes["Source"]?.Value != null && node.Attributes["Source"].Value.Equals("ID_DROITSP", StringComparison.InvariantCultureIgnoreCase));
            }))
            {
                using (DroitsStandAlone ds = new DroitsStandAlone())
                {
                    ds.Tree.TagString = ds.AllUsersIdInConstructor;
                    ds.CurrentUserId = id_user;
                    ds.IdProprio = actionIdUser ?? Globals.UserId;

                    XmlAttribute xmlAttrJson64 = xmlDoc.CreateAttribute("Json64");
                    string json = Api.JsonConvertSerializeObject(ds.Tree, true).Replace(",\"Expanded\":false", "").Replace(",\"Visible\":true", "");
                    xmlAttrJson64.Value = Api.EncodeTo64(json);
                    xn.Attributes.SetNamedItem(xmlAttrJson64);
                }
            }

            // Returns the whole template with all additions; xmlDoc keeps the same document after
            // the call.
            return xmlDoc.OuterXml;
        } // changeXaml
    } // MarshalledMercator
} // MercatorPenguinServer
