/*
 * Checks the program's billing requests: header init and save, PDFs, moves to another journal,
 * ticket payments and links, stock search, and the keeping, duplicating and closing of billing
 * engines. BillingTests share one instance from BillingFixture, so each test saves its own
 * document through Saved and works by the returned id. InitRequest, SaveRequest and DocRequest
 * build the requests, and the instance's Request, Send, Scalar, Exec and Log carry them and read
 * the results. BillingAutoCloseTests starts an instance of its own because it waits for an idle
 * engine to be closed.
 */
using System.Data;
using System.Text;

namespace PenguinServerMercatorInstance.Tests;

/// <summary>One instance for the billing jobs: sales journals OFF (type 1), CDE and CDE2 (3), FAC (6), TIC (5); purchases ACH; items P1 (in stock in D1) and P2.</summary>
public sealed class BillingFixture : IDisposable
{
    /// <summary>
    /// FRA is a user with LANGUE F, for the French error message, and the .VOFF CTL row puts mask
    /// 999 on REFERENCE in OFF. P1 has 4 in warehouse D1 with QV_3 1, while P2 has no DISPO row.
    /// </summary>
    public const string Seed = "insert into USERS (ID,NOM,LANGUE) values ('FRA','FRANCAIS','F');"
        + "insert into SEQUENC (JOURNAL,MODULE,TYPE,LIB,MODELEX_1) values ('OFF',1,1,'Offres','OFFRE'),('CDE',1,3,'Commandes','COMMANDE'),"
        + "('CDE2',1,3,'Commandes 2','COMMANDE'),('FAC',1,6,'Factures','FACTURE'),('TIC',1,5,'Tickets','TICKET'),('ACH',2,3,'Achats','ACHAT');"
        + "insert into CTL (MODULE,SOURCE,INPUTMASK) values ('.VOFF','REFERENCE','999');"
        + "insert into CLI (C_ID,C_NOM,C_VILLE) values ('C1','Dupont','Namur');"
        + "insert into STOCK (S_ID,S_MODELE) values ('P1','Pen'),('P2','Pencil'); insert into DISPO (ID_STOCK,ID_MAGASIN,DISPO,QV_3) values ('P1','D1',4,1);";
    public Instance Instance { get; } = new Instance(Seed);
    /// <summary>
    /// A failed start fails the fixture with the instance's output as the message.
    /// </summary>
    public BillingFixture() => Assert.True(Instance.Start(), Instance.Output);
    public void Dispose() => Instance.Dispose();
}

public class BillingTests : IClassFixture<BillingFixture>
{
    /// <summary>
    /// Used both for the licence check of jobs with lines and for closing the engines open on a
    /// device.
    /// </summary>
    private const string Device = "device-1";
    private readonly Instance instance;
    public BillingTests(BillingFixture fixture) => instance = fixture.Instance;

    /// <summary>
    /// A null billingId asks for a new document, and target names the journal it is to move to;
    /// user selects the login and with it the language of messages.
    /// </summary>
    private static BillingInitRequestForMarshalledMercator InitRequest(string journal, string id = null, string target = null, string user = "ADM") =>
        new() { billingTypeVA = "V", billingJournal = journal, billingId = id, billingTargetSequence = target, idUser = user, targetSigs = new() };

    /// <summary>
    /// Internal so that BillingAutoCloseTests can build the same save. A null hash skips the
    /// modification check, and beforeSaveAnswers and deletedLines are sent empty.
    /// </summary>
    internal static BillingSaveRequestForMarshalledMercator SaveRequest(string journal, Dictionary<string, object> data, string id = null, string hash = null, string target = null) =>
        new() { billingTypeVA = "V", billingJournal = journal, billingId = id, hashFromPenguin = hash, targetSequence = target, idUser = "ADM", data = data, beforeSaveAnswers = new(), deletedLines = new() };

    /// <summary>
    /// The idle test passes 0 here, which its log reports as 0 minute(s).
    /// </summary>
    internal static BillingDocRequestForMarshalledMercator DocRequest(string id, int autoClose = 15) =>
        new() { billingTypeVA = "V", billingId = id, uniqueIdForExtAppIn = "", autoCloseBillingEngine = autoClose };

    private BillingInitResponseFromMarshalledMercator Init(string journal, string id = null, string target = null, string user = "ADM") =>
        instance.Request<BillingInitResponseFromMarshalledMercator>(InitRequest(journal, id, target, user));

    private BillingSaveResponseFromMarshalledMercator Save(string journal, Dictionary<string, object> data, string id = null, string hash = null, string target = null) =>
        instance.Request<BillingSaveResponseFromMarshalledMercator>(SaveRequest(journal, data, id, hash, target));

    private BillingDocResponseFromMarshalledMercator Doc(string id) => instance.Request<BillingDocResponseFromMarshalledMercator>(DocRequest(id));

    /// <summary>
    /// Gives the first PIEDS_V row, the document's header. An "ERROR:" answer is not XML and makes
    /// ReadXml throw.
    /// </summary>
    private static DataRow Pieds(string ret)
    {
        var ds = new DataSet();
        ds.ReadXml(new StringReader(ret));
        return ds.Tables["PIEDS_V"]!.Rows[0];
    }

    private static string JournalType(string ret) => Pieds(ret)["JOURNAL"] + " " + Pieds(ret)["TYPE"];

    /// <summary>
    /// A null ret marks success, so it is checked before the id is handed back.
    /// </summary>
    private string Saved(string journal, string reference)
    {
        var saved = Save(journal, new() { ["REFERENCE"] = reference });
        Assert.Null(saved.ret);
        return saved.savedId;
    }

    [Fact]
    public void BillingInitGivesTheHeaderOfANewDocumentInItsOrTheTargetJournal()
    {
        var init = Init("OFF");
        Assert.Equal("OFF 1", JournalType(init.ret));
        Assert.False(string.IsNullOrEmpty(init.hash));
        Assert.Equal("Q", init.varQ);
        Assert.Equal("CDE 3", JournalType(Init("OFF", target: "CDE").ret));
        // An unknown target gives its message in the user's language, French for FRA, and without
        // the "Init : " prefix that an unknown source journal gets.
        Assert.Equal("ERROR:Séquence : \"XX\" : Clé introuvable !", Init("OFF", target: "XX", user: "FRA").ret);
        Assert.Equal("ERROR:Init : Sequence : \"ZZ\" : Key not found!", Init("ZZ").ret);
    }

    [Fact]
    public void BillingSaveStoresTheHeaderAndRefusesAStaleHashOrAMaskedValue()
    {
        var saved = Save("OFF", new() { ["REFERENCE"] = "123" });
        Assert.Null(saved.ret);
        var init = Init("OFF", saved.savedId);
        // The cast assumes the PIECE cell holds a boxed int; the cast to long only widens it for
        // the comparison.
        Assert.Equal(("123", saved.savedPiece), ((string)Pieds(init.ret)["REFERENCE"], (long)(int)Pieds(init.ret)["PIECE"]));
        Assert.Equal("ERROR:This document was modified during your modifications and therefore cannot be saved!",
            Save("OFF", new() { ["REFERENCE"] = "456" }, saved.savedId, "stale").ret);
        // With the current hash the save gets as far as the fields, where "abc" fails REFERENCE's
        // 999 mask; the select shows that neither refused save changed the row.
        Assert.Equal("ERROR:{[REFERENCE]}Invalid value \"abc\" (999)", Save("OFF", new() { ["REFERENCE"] = "abc" }, saved.savedId, init.hash).ret);
        Assert.Equal("123", instance.Scalar($"select REFERENCE from PIEDS_V where ID='{saved.savedId}'"));
    }

    [Fact]
    public void BillingDocGivesAPdfAndKeepsTheEngine()
    {
        var doc = Doc(Saved("OFF", "777"));
        Assert.Null(doc.error);
        // Latin1 maps each byte to one char, so the PDF bytes can be searched as text for the
        // header and the reference.
        Assert.StartsWith("%PDF", Encoding.Latin1.GetString(doc.bytes));
        Assert.Contains("| 777 |", Encoding.Latin1.GetString(doc.bytes));
        Assert.NotNull(doc.uniqueIdForExtApp);

        // This request names only the kept engine and no billingId, and its reply carries no
        // engine id.
        var again = instance.Request<BillingDocResponseFromMarshalledMercator>(new BillingDocRequestForMarshalledMercator { billingTypeVA = "V", uniqueIdForExtAppIn = doc.uniqueIdForExtApp });
        Assert.StartsWith("%PDF", Encoding.Latin1.GetString(again.bytes));
        Assert.Null(again.uniqueIdForExtApp);
        Assert.Equal("This document is no longer being edited!", Doc("NOPE").error);
    }

    [Fact]
    public void BillingCloseDuplicatesThenClosesTheKeptEngine()
    {
        string id = Saved("OFF", "888");
        string kept = Doc(id).uniqueIdForExtApp;
        // The expected piece is one above the highest FAC piece, or 1 when FAC has none.
        long piece = (long)instance.Scalar("select ifnull(max(PIECE),0)+1 from PIEDS_V where JOURNAL='FAC'");
        Assert.Equal($"OKFAC {piece} created !", instance.Send($"BillingClose|{kept}_duplicateto_FAC"));
        Assert.Equal("888", instance.Scalar($"select REFERENCE from PIEDS_V where JOURNAL='FAC' and PIECE={piece}"));
        // The duplicate closed the engine, so the same request no longer finds it.
        Assert.Equal("Document not found !", instance.Send($"BillingClose|{kept}_duplicateto_FAC"));

        kept = Doc(id).uniqueIdForExtApp;
        // A plain BillingClose closes the engine without copying it, as the next duplicate
        // confirms.
        Assert.Equal("OK", instance.Send("BillingClose|" + kept));
        Assert.Equal("Document not found !", instance.Send($"BillingClose|{kept}_duplicateto_FAC"));
    }

    [Fact]
    public void BillingCloseAllEnginesOpenOnThisDeviceLeavesEnginesWithoutLines()
    {
        string kept = Doc(Saved("OFF", "1")).uniqueIdForExtApp;
        // The engine opened by Doc has no lines, so closing all engines on the device leaves it
        // open for the duplicate to CDE2.
        Assert.Equal("OK", instance.Send("BillingCloseAllEnginesOpenOnThisDevice|" + Device));
        Assert.StartsWith("OKCDE2 ", instance.Send($"BillingClose|{kept}_duplicateto_CDE2"));
    }

    [Fact]
    public void GetBillingDevicesInfoListsNoEngineWithLinesAndNoAuthorizedDevice()
    {
        Doc(Saved("OFF", "2"));
        // The engine from the Doc call has no lines and is not listed; the device to disable only
        // shows in the log.
        var info = instance.Request<MaintenanceResult>(new GetBillingDevicesInfoRequestForMarshalledMercator { deviceToDisable = Device });
        Assert.Empty(info.BillingEngines);
        Assert.Empty(info.AuthorizedDevices);
        Assert.Null(info.Error);
        Assert.Contains("Device disable request for " + Device, instance.Log);
    }

    [Fact]
    public void JobsWithLinesAreRefusedByTheDeviceLicenceCheck()
    {
        // The licence service refuses the request for disabled devices, so every job with lines
        // and a device answers with this same error.
        const string refused = "ERROR:Getting disabled devices from Mercator RestApi  : The Mercator licence service refuses the request (https://restapi.example/api/PenguinListDisabledDevices)";
        var init = InitRequest("OFF");
        (init.withLines, init.deviceId) = (true, Device);
        Assert.Equal(refused, instance.Request<BillingInitResponseFromMarshalledMercator>(init).ret);
        var save = SaveRequest("OFF", new());
        (save.withLines, save.deviceId) = (true, Device);
        Assert.Equal(refused, instance.Request<BillingSaveResponseFromMarshalledMercator>(save).ret);
        var docs = new List<BillingDoc> { new() { billingId = Saved("CDE", "3") } };
        Assert.Equal(refused, instance.Request<BillingCompareResponseFromMarshalledMercator>(new BillingCompareRequestForMarshalledMercator { billingTypeVA = "V", billingDocs = docs, idUser = "ADM", deviceId = Device }).ret);
        Assert.Equal(refused, instance.Request<PickingInitResponseFromMarshalledMercator>(new PickingInitRequestForMarshalledMercator { billingTypeVA = "V", billingDocs = docs, idUser = "ADM", deviceId = Device, targetSigs = new() }).ret);
        Assert.Equal(refused, instance.Request<PickingSaveResponseFromMarshalledMercator>(new PickingSaveRequestForMarshalledMercator { billingTypeVA = "V", billingDocs = docs, idUser = "ADM", deviceId = Device }).ret);
        // Without a deviceId the check stops earlier with its own message.
        Assert.Equal("ERROR:deviceId is null in checkDeviceId!", instance.Request<PickingInitResponseFromMarshalledMercator>(new PickingInitRequestForMarshalledMercator { billingTypeVA = "V", billingDocs = docs, idUser = "ADM" }).ret);
        // The refused jobs leave no engine with lines and write nothing to PARAMSMEMO.
        Assert.Empty(instance.Request<MaintenanceResult>(new GetBillingDevicesInfoRequestForMarshalledMercator()).BillingEngines);
        Assert.Equal(0L, instance.Scalar("select count(*) from PARAMSMEMO"));
    }

    [Fact]
    public void TransformMovesTheDocumentToATargetOfAnyTypeOfItsModuleOnly()
    {
        string id = Saved("CDE", "4");
        // A sales order may move to any journal of module 1, whether offer, another order journal
        // or invoice, and it keeps its ID.
        foreach (string target in new[] { "OFF 1", "CDE2 3", "FAC 6" })
        {
            string ret = Init("CDE", id, target.Split(' ')[0]).ret;
            Assert.Equal((target, id), (JournalType(ret), (string)Pieds(ret)["ID"]));
        }
        // "cde" gives the document's own journal, while "cde2" is not found, and ACH, a purchase
        // journal of module 2, is refused.
        Assert.Equal("CDE 3", JournalType(Init("CDE", id, "cde").ret));
        Assert.Equal("ERROR:Sequence : \"cde2\" : Key not found!", Init("CDE", id, "cde2").ret);
        Assert.Equal("ERROR:Sequence : \"ACH\" : Key not found!", Init("CDE", id, "ACH").ret);

        // The Init calls moved nothing. The save with target FAC gives the document the next FAC
        // piece and stores it as FAC 6 under the same ID.
        long piece = (long)instance.Scalar("select ifnull(max(PIECE),0)+1 from PIEDS_V where JOURNAL='FAC'");
        var saved = Save("CDE", new(), id, target: "FAC");
        Assert.Equal((id, piece), (saved.savedId, saved.savedPiece));
        Assert.Equal("FAC 6", instance.Scalar($"select JOURNAL||' '||TYPE from PIEDS_V where ID='{id}'"));
    }

    [Fact]
    public void BillingCloseDuplicateNeedsAJournalOfTheModuleAndKeepsTheEngineOnError()
    {
        string kept = Doc(Saved("OFF", "5")).uniqueIdForExtApp;
        // An empty journal and ACH of the other module are both refused, without the "ERROR:"
        // prefix, and the engine survives for the CDE duplicate.
        Assert.Equal("Journal for duplication is empty !", instance.Send($"BillingClose|{kept}_duplicateto_"));
        Assert.Equal("Sequence : \"ACH\" : Key not found!", instance.Send($"BillingClose|{kept}_duplicateto_ACH"));
        Assert.StartsWith("OKCDE ", instance.Send($"BillingClose|{kept}_duplicateto_CDE"));
        Assert.Equal("OK", instance.Send("BillingClose|unknown"));
    }

    [Fact]
    public void BillingSaveOfATicketTakesTheCustomerFromCli()
    {
        // The ticket is first saved with no customer; setting ID_CLI C1 then copies NOM and VILLE
        // from CLI.
        string id = Saved("TIC", "6");
        var saved = Save("TIC", new() { ["ID_CLI"] = "C1" }, id);
        Assert.Equal((null, id), (saved.ret, saved.savedId));
        Assert.Equal("C1 Dupont Namur", instance.Scalar($"select ID_CLI||' '||NOM||' '||VILLE from PIEDS_V where ID='{id}'"));
        Assert.Equal("ERROR:Customer is empty !", Save("TIC", new() { ["ID_CLI"] = "" }, id).ret);
        Assert.Equal("ERROR:Customer selection error!\r\nCLI \"ZZ\" : Key not found!", Save("TIC", new() { ["ID_CLI"] = "ZZ" }, id).ret);
    }

    [Fact]
    public void BillingSaveOfATicketStoresItsPaymentsAndChecksItsLinkToAnOrderThatThePickerOffers()
    {
        // Both payments are stored as sent, and NET_DV holds their sum, 12.5 + 7.5 = 20.0.
        var ticket = Save("TIC", new() { ["ID_CLI"] = "C1", ["TYP_PAIEM1"] = 1, ["TOT_PAIEM1"] = 12.5, ["TYP_PAIEM2"] = 2, ["TOT_PAIEM2"] = 7.5 });
        Assert.Null(ticket.ret);
        Assert.Equal("1|12.5|2|7.5|20.0", instance.Scalar($"select TYP_PAIEM1||'|'||TOT_PAIEM1||'|'||TYP_PAIEM2||'|'||TOT_PAIEM2||'|'||NET_DV from PIEDS_V where ID='{ticket.savedId}'"));
        // PIECE_LIEE: type, journal in 5 characters, piece in 10, of an order of the ticket's customer
        var order = Save("CDE", new() { ["REFERENCE"] = "Order 1" });
        // The order was saved with no customer, so it is given the ticket's customer C1 directly.
        instance.Exec($"update PIEDS_V set ID_CLI='C1' where ID='{order.savedId}'");
        // For piece 5 this gives "3CDE  0000000005 ": type 3, CDE padded to five characters, the
        // piece on ten digits and a trailing space.
        Dictionary<string, object> Linked(long piece) => new() { ["ID_CLI"] = "C1", ["TYP_PAIEM1"] = 1, ["TOT_PAIEM1"] = 5, ["PIECE_LIEE"] = $"3CDE  {piece:D10} " };
        var linked = Save("TIC", Linked(order.savedPiece));
        Assert.Null(linked.ret);
        Assert.Equal(1L, instance.Scalar($"select N_LIEES from PIEDS_V where ID='{linked.savedId}'"));
        // A piece 1000 above the order's names no order, so the save is refused.
        Assert.Equal("ERROR:The currently linked order is not found!", Save("TIC", Linked(order.savedPiece + 1000)).ret);
        // a screen with the order picker: BillingInit of the ticket offers the customer's orders
        instance.Request<ChangeXamlResponseFromMarshalledMercator>(new ChangeXamlRequestForMarshalledMercator
            { module = "BillingVTIC", xaml = "<StackLayout><m:EditLinkToOrderPicker Source=\"PIECE_LIEE\" /></StackLayout>", id_user = "ADM" });
        // The pattern allows any run of spaces before the piece in the item's Id, and any text
        // between the piece and the reference in its label.
        Assert.Matches($"<m:ItemString Id=\"3CDE *{order.savedPiece}/\" Lib=\"CDE {order.savedPiece} [^\"]+ Order 1\" />", Init("TIC", ticket.savedId).xamlChanged);
        Assert.DoesNotContain("PlacePickerPieceLiee", instance.Log);
    }

    [Fact]
    public void TargetSigSearchInABillingContextGivesTheItemsStockAndLinksAndBillingInitTheLabelsOfTargetSigs()
    {
        // Only P2 gets an S_MODIF date, so the reqSql2 column stays empty for P1.
        instance.Exec("update STOCK set S_MODIF='2026-12-01' where S_ID='P2'");
        var found = instance.Request<TargetSigSearchResponseFromMarshalledMercator>(new TargetSigSearchRequestForMarshalledMercator
        {
            smodule = "STOCK", key = "P", idUser = "ADM", maxRows = 10, uniqueIdForExtAppIn = "", billingTypeVA = "V", billingJournal = "OFF", reqSql2 = "S_MODIF as MODIF", autoCloseBillingEngine = 15,
            paramsForBillingEngine = new() { ["ID_DEPOT"] = "D1", ["ID_TIERS"] = "C1", ["NOM"] = "Dupont & fils" }
        });
        Assert.Null(found.error);
        // P1 has DISPO 4 and QV_3 1 in D1, giving the 3.0 checked below; P2, with no row, gives
        // 9999999999.
        Assert.Equal(new[] { "P1|Pen", "P2|Pencil" }, found.ds.Tables[0].Rows.Cast<DataRow>().Select(r => r["id"] + "|" + r["lib"]));
        // the stock in the document's warehouse, less what is reserved; none known without a DISPO row
        Assert.Equal(new[] { 3.0, 9999999999.0 }, found.ds.Tables["InfosLignes"]!.Rows.Cast<DataRow>().Select(r => Convert.ToDouble(r["dispo__"])));
        // an extra column of reqSql2, empty on the first item
        Assert.Equal(new[] { "", "12/01/2026 00:00:00" }, found.ds.Tables["InfosLignes"]!.Rows.Cast<DataRow>().Select(r => r["MODIF"].ToString()));
        Assert.Empty(found.ds.Tables["ARTLIENS"]!.Rows);
        // the same customer again leaves the document's header as it was edited
        Assert.Null(instance.Request<TargetSigSearchResponseFromMarshalledMercator>(new TargetSigSearchRequestForMarshalledMercator
        {
            smodule = "STOCK", key = "P", idUser = "ADM", maxRows = 10, uniqueIdForExtAppIn = found.uniqueIdForExtApp, billingTypeVA = "V", billingJournal = "OFF",
            paramsForBillingEngine = new() { ["ID_TIERS"] = "C1" }
        }).error);
        // The save names the search's engine, so the stored header keeps the NOM sent through
        // paramsForBillingEngine rather than CLI's Dupont.
        var save = SaveRequest("OFF", new() { ["REFERENCE"] = "8" });
        save.uniqueIdForExtAppIn = found.uniqueIdForExtApp;
        Assert.Equal("Dupont & fils", instance.Scalar($"select trim(NOM) from PIEDS_V where ID='{instance.Request<BillingSaveResponseFromMarshalledMercator>(save).savedId}'"));

        // The offer is given customer C1 in the table, and targetSigs then asks BillingInit for
        // the CLI label of ID_CLI, built from the name and the city in brackets.
        var request = InitRequest("OFF", Saved("OFF", "7"));
        instance.Exec($"update PIEDS_V set ID_CLI='C1' where ID='{request.billingId}'");
        request.targetSigs = new() { ["ID_CLI"] = "CLI" };
        Assert.Equal("Dupont (Namur)", Pieds(instance.Request<BillingInitResponseFromMarshalledMercator>(request).ret)["LibTargetSig_ID_CLI"]);
        Assert.DoesNotContain("Checking functions LIBTARGETSIG", instance.Log);
    }
}

public class BillingAutoCloseTests
{
    [Fact]
    public void AnIdleEngineIsClosedByItsEngineCloser()
    {
        // A separate instance from the same seed keeps this slow wait and its engine away from the
        // shared fixture.
        using var instance = new Instance(BillingFixture.Seed);
        Assert.True(instance.Start(), instance.Output);
        var saved = instance.Request<BillingSaveResponseFromMarshalledMercator>(BillingTests.SaveRequest("OFF", new() { ["REFERENCE"] = "9" }));
        string kept = instance.Request<BillingDocResponseFromMarshalledMercator>(BillingTests.DocRequest(saved.savedId, 0)).uniqueIdForExtApp;
        // Polls the log once a second, at most 90 times, until the engine closer has run.
        for (int i = 0; i < 90 && !instance.Log.Contains("because inactive"); i++)
            Thread.Sleep(1000);
        Assert.Contains($"Closing Engine VOFF{saved.savedPiece} because inactive for more than 0 minute(s)!", instance.Log);
        Assert.Equal("Document not found !", instance.Send($"BillingClose|{kept}_duplicateto_CDE"));
    }
}
