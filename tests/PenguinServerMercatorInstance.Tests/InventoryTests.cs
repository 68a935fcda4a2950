/*
 * Runs the inventory and transfer requests of the program against one shared instance. Lines
 * writes added lines as NewDataSet XML, and Save wraps them in an InventorySaveRequest with a
 * fixed REFERENCE and the extra column stock.s_prix. Xml reads the XML in the answers back into
 * DataSets, and StoredLines reads a document's lines straight from LIGNES_D. All tests share one
 * database, so each finds its documents by the id its save returned. Between them, the tests cover
 * init of a new inventory, saving, grouping, turning a provisional inventory final, line errors,
 * the hash check on concurrent changes, transfers refused at the licence check, and the stock on a
 * past date.
 */
using System.Data;

namespace PenguinServerMercatorInstance.Tests;

/// <summary>One instance for the class, with the articles ART1 and ART2 in STOCK and the warehouse M1.</summary>
public sealed class InventoryFixture : IDisposable
{
    public Instance Instance { get; } = new Instance("insert into STOCK (S_ID,S_MODELE) values ('ART1','Blue pen'),('ART2','Red pencil');" +
        "insert into MAGASINS (ID,NOM) values ('M1','Main store');");

    public InventoryFixture() => Assert.True(Instance.Start(), Instance.Output);

    public void Dispose() => Instance.Dispose();
}

public class InventoryTests : IClassFixture<InventoryFixture>
{
    private readonly Instance instance;

    public InventoryTests(InventoryFixture fixture) => instance = fixture.Instance;

    /// <summary>
    /// Each pair becomes a LINES element with ID_ART and Q; for example, ("ART1", 3) gives
    /// &lt;LINES&gt;&lt;ID_ART&gt;ART1&lt;/ID_ART&gt;&lt;Q&gt;3&lt;/Q&gt;&lt;/LINES&gt;.
    /// </summary>
    private static string Lines(params (string idArt, double q)[] lines) =>
        "<NewDataSet>" + string.Concat(lines.Select(l => $"<LINES><ID_ART>{l.idArt}</ID_ART><Q>{l.q}</Q></LINES>")) + "</NewDataSet>";

    private static DataSet Xml(string xml)
    {
        var ds = new DataSet();
        using var reader = new StringReader(xml);
        ds.ReadXml(reader);
        return ds;
    }

    /// <summary>
    /// The defaults describe a new type 1 inventory saved by ADM without grouping or a hash.
    /// saveNoClose asks for the saved lines back in xmlLinesIfNoClose.
    /// </summary>
    private InventorySaveResponseFromMarshalledMercator Save(string xmlAddedLines, string id = null, int type = 1, bool doGroup = false,
        bool toFinal = false, bool saveNoClose = false, string hash = null) =>
        instance.Request<InventorySaveResponseFromMarshalledMercator>(new InventorySaveRequestForMarshalledMercator
        {
            inventoryId = id, inventoryType = type, idUser = "ADM", data = new Dictionary<string, object> { ["REFERENCE"] = "Shelf A" },
            deletedLines = new List<string>(), xmlAddedLines = xmlAddedLines, doGroup = doGroup, transformToFinalInventory = toFinal,
            saveNoClose = saveNoClose, hashFromPenguin = hash, reqSql2ExtraColumns = "stock.s_prix"
        });

    private Dictionary<string, double> StoredLines(string id)
    {
        var lines = new Dictionary<string, double>();
        // group_concat joins the lines in RECNO order as "ART=Q;ART=Q". Each key gets "#" and the
        // count so far, so a repeated article stays distinct: lines (ART1,3),(ART2,2),(ART1,4)
        // give ART1#0, ART2#1 and ART1#2. Q is parsed with the invariant culture because SQLite
        // prints a dot.
        foreach (string pair in instance.Scalar($"select group_concat(ID_ART || '=' || Q, ';') from (select ID_ART, Q from LIGNES_D where ID_DOC='{id}' order by RECNO)").ToString().Split(';'))
            lines.Add(pair.Split('=')[0] + "#" + lines.Count, double.Parse(pair.Split('=')[1], System.Globalization.CultureInfo.InvariantCulture));
        return lines;
    }

    [Fact]
    public void InventoryInitOfNewTypeOneGivesThePiedAndItsLineColumns()
    {
        var response = instance.Request<InventoryInitResponseFromMarshalledMercator>(new InventoryInitRequestForMarshalledMercator
            { inventoryType = 1, idUser = "ADM", targetSigs = new Dictionary<string, string>() });

        // ret is a DataSet in XML whose PIEDS_D row is the header; it also carries the line
        // columns, prefixed LINE|, without ID_DOC.
        DataTable pied = Xml(response.ret).Tables["PIEDS_D"];
        Assert.Equal("I", pied.Rows[0]["NATURE"]);
        Assert.Equal("1", pied.Rows[0]["TYPE"].ToString());
        Assert.Equal("ADM", pied.Rows[0]["ID_USER"]);
        Assert.Contains("LINE|ID_ART", pied.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Contains("LINE|Q", pied.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.DoesNotContain("LINE|ID_DOC", pied.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.False(string.IsNullOrEmpty(response.hash));
        Assert.False(response.isReadOnly);
    }

    [Fact]
    public void InventorySaveOfTwoArticlesStoresThemAndInitShowsThem()
    {
        var saved = Save(Lines(("ART1", 3), ("ART2", 2)), saveNoClose: true);

        // A null ret means the save succeeded; savedPiece is the document's number.
        Assert.Null(saved.ret);
        Assert.True(saved.savedPiece > 0);
        DataTable returned = Xml(saved.xmlLinesIfNoClose).Tables[0];
        // The returned lines carry the STOCK designations and the S_PRIX column asked for through
        // reqSql2ExtraColumns.
        Assert.Equal(new[] { "Blue pen", "Red pencil" }, returned.Rows.Cast<DataRow>().Select(r => r["DESIGNATIO"].ToString()));
        Assert.True(returned.Columns.Contains("S_PRIX"));
        Assert.Equal("Shelf A", instance.Scalar($"select REFERENCE from PIEDS_D where ID_DOC='{saved.savedId}' and NATURE='I'"));
        // TOT_Q is the sum of the quantities: 3 + 2 = 5.
        Assert.Equal(5.0, instance.Scalar($"select TOT_Q from PIEDS_D where ID_DOC='{saved.savedId}'"));

        var init = instance.Request<InventoryInitResponseFromMarshalledMercator>(new InventoryInitRequestForMarshalledMercator
            { inventoryId = saved.savedId, inventoryPiece = saved.savedPiece, inventoryType = 1, idUser = "ADM", targetSigs = new Dictionary<string, string>() });
        DataSet ds = Xml(init.ret);
        Assert.Equal(saved.savedPiece.ToString(), ds.Tables["PIEDS_D"].Rows[0]["PIECE"].ToString());
        Assert.Equal(new[] { "ART1:3", "ART2:2" }, ds.Tables["LIGNES_D"].Rows.Cast<DataRow>().Select(r => r["ID_ART"] + ":" + r["Q"]));
        // The save's hashForSaveOnly matches the hash that init gives for the stored document, so
        // either can be sent with the next save.
        Assert.Equal(saved.hashForSaveOnly, init.hash);
    }

    [Fact]
    public void TransferInitStopsAtTheDeviceLicenceCheck()
    {
        // With a deviceId, the check reaches the licence service, which refuses in this run;
        // without a deviceId the check stops earlier with its own message.
        var refused = instance.Request<TransferInitResponseFromMarshalledMercator>(new TransferInitRequestForMarshalledMercator
            { transferType = 1, idUser = "ADM", deviceId = "device-1", hostName = "host", targetSigs = new Dictionary<string, string>() });
        Assert.StartsWith("ERROR:Getting disabled devices from Mercator RestApi  : The Mercator licence service refuses", refused.ret);

        var noDevice = instance.Request<TransferInitResponseFromMarshalledMercator>(new TransferInitRequestForMarshalledMercator
            { transferType = 1, idUser = "ADM", hostName = "host", targetSigs = new Dictionary<string, string>() });
        Assert.Equal("ERROR:deviceId is null in checkDeviceId!", noDevice.ret);
    }

    [Fact]
    public void TransferSaveStopsAtTheDeviceLicenceCheckAndStoresNothing()
    {
        var refused = instance.Request<TransferSaveResponseFromMarshalledMercator>(new TransferSaveRequestForMarshalledMercator
        {
            transferType = 1, targetType = 1, idUser = "ADM", deviceId = "device-1", hostName = "host", data = new Dictionary<string, object>(),
            deletedLines = new List<string>(), xmlAddedLines = Lines(("ART1", 1))
        });
        // Checking savedId and the count of NATURE='T' headers shows the refusal left no transfer
        // stored.
        Assert.StartsWith("ERROR:Getting disabled devices from Mercator RestApi  : The Mercator licence service refuses", refused.ret);
        Assert.Null(refused.savedId);
        Assert.Equal(0L, instance.Scalar("select count(*) from PIEDS_D where NATURE='T'"));
    }

    [Fact]
    public void DoGroupMergesTheLinesOfOneArticleSummingQuantities()
    {
        // Without doGroup, the three lines are stored as three, ART1 twice.
        var ungrouped = Save(Lines(("ART1", 3), ("ART2", 2), ("ART1", 4)));
        Assert.Null(ungrouped.ret);
        Assert.Equal(3, StoredLines(ungrouped.savedId).Count);

        // Saving ART2 1 on the same id with doGroup merges by article: ART1 3+4=7 and ART2 2+1=3,
        // kept in RECNO order, so TOT_Q becomes 10.
        var grouped = Save(Lines(("ART2", 1)), id: ungrouped.savedId, doGroup: true);
        Assert.Null(grouped.ret);
        Assert.Equal(new Dictionary<string, double> { ["ART1#0"] = 7, ["ART2#1"] = 3 }, StoredLines(ungrouped.savedId));
        Assert.Equal(10.0, instance.Scalar($"select TOT_Q from PIEDS_D where ID_DOC='{ungrouped.savedId}'"));
    }

    [Fact]
    public void TransformToFinalTurnsOnlyAProvisionalTypeOneInventoryFinal()
    {
        string TypeOf(string id) => instance.Scalar($"select TYPE from PIEDS_D where ID_DOC='{id}'").ToString();

        var provisional = Save(Lines(("ART1", 1)));
        Assert.Equal("1", TypeOf(provisional.savedId));
        // A type 1 inventory saved with toFinal becomes type 0; below, a type 2 inventory with
        // toFinal is accepted but keeps type 2.
        Assert.Null(Save(Lines(("ART2", 1)), id: provisional.savedId, toFinal: true).ret);
        Assert.Equal("0", TypeOf(provisional.savedId));

        var typeTwo = Save(Lines(("ART1", 1)), type: 2, toFinal: true);
        Assert.Null(typeTwo.ret);
        Assert.Equal("2", TypeOf(typeTwo.savedId));
    }

    [Fact]
    public void AddedLineErrorsAnswerAndSaveNothing()
    {
        long before = (long)instance.Scalar("select count(*) from PIEDS_D");

        // NOPE is not in STOCK, so the whole save fails even though a valid ART1 line comes first.
        // Non-XML text and an empty NewDataSet both give the invalid table message, and the header
        // count staying the same shows none of the three stored anything.
        Assert.Equal("ERROR:Add Line = NOPE : \"NOPE\" : Key not found!", Save(Lines(("ART1", 1), ("NOPE", 1))).ret);
        Assert.Equal("ERROR:Invalid added lines table!", Save("not xml").ret);
        Assert.Equal("ERROR:Invalid added lines table!", Save("<NewDataSet />").ret);
        Assert.Equal(before, instance.Scalar("select count(*) from PIEDS_D"));
    }

    [Fact]
    public void SaveWithTheHashOfTheLastSaveGoesThroughAndAStaleHashIsRefused()
    {
        var first = Save(Lines(("ART1", 1)), saveNoClose: true);
        // The first save's hash still matches because nothing changed since; the second save
        // changes the document, so the same hash is stale afterwards.
        var second = Save(Lines(("ART2", 1)), id: first.savedId, saveNoClose: true, hash: first.hashForSaveOnly);
        Assert.Null(second.ret);

        var stale = Save(Lines(("ART2", 5)), id: first.savedId, hash: first.hashForSaveOnly);
        Assert.Equal("ERROR:This inventory was modified during your modifications and therefore cannot be saved!", stale.ret);
        // Two lines remain, the ones from the first two saves; the refused ART2 5 was not added.
        Assert.Equal(2, StoredLines(first.savedId).Count);
    }

    [Fact]
    public void TargetSigSearchForAnInventoryLineGivesTheItemsDesignationAndStockOnTheDate()
    {
        DateTime delivered = DateTime.Today.AddDays(-5);
        // ART1 has 10 in stock at M2, and a delivery of 3 to M2 is dated five days ago.
        instance.Exec("insert into DISPO (ID_STOCK,ID_MAGASIN,DISPO) values ('ART1','M2',10);" +
            $"insert into PIEDS_V (ID,JOURNAL,PIECE,TYPE,DATE,ID_DEPOT) values ('LIV1','LIV',1,2,'{delivered:yyyy-MM-dd} 00:00:00.000','M2');" +
            "insert into LIGNES_V (ID,JOURNAL,PIECE,DL_ID,ID_ARTICLE,Q) values ('LIV1','LIV',1,'L1','ART1',3);");
        DataRow Line(DateTime date)
        {
            // This searches STOCK for ART1 with the InventoryInsertItem query at warehouse M2 on
            // the given date. Table 0 holds the id and label, table 1 the single line with
            // designation and stock.
            var response = instance.Request<TargetSigSearchResponseFromMarshalledMercator>(new TargetSigSearchRequestForMarshalledMercator
            {
                smodule = "STOCK", key = "ART1", complWhere = "(s_sommeil=0) and (S_SERIE=0)", reqSql2 = "InventoryInsertItem", idUser = "ADM", maxRows = 10,
                params2 = new() { ["@id_depot"] = "M2", ["@date"] = date }
            });
            Assert.Null(response.error);
            Assert.Equal("ART1|Blue pen", response.ds.Tables[0].Rows[0]["id"] + "|" + response.ds.Tables[0].Rows[0]["lib"]);
            return Assert.Single(response.ds.Tables[1].Rows.Cast<DataRow>());
        }
        // today: the stock of DISPO; on an earlier date, the quantities delivered since then are added back
        Assert.Equal(("Blue pen", 10.0), ((string)Line(DateTime.Today)["designatio"], Convert.ToDouble(Line(DateTime.Today)["dispo"])));
        // Nine days ago, before the delivery, the stock is 10 + 3 = 13; on the delivery day itself
        // the 3 are not added back, so it stays 10.
        Assert.Equal(13.0, Convert.ToDouble(Line(delivered.AddDays(-4))["dispo"]));
        Assert.Equal(10.0, Convert.ToDouble(Line(delivered)["dispo"]));
    }
}
