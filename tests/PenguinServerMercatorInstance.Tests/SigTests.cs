/*
 * These tests drive sig init, sig save and target search requests through one started Instance,
 * which an xUnit class fixture builds once and shares with every test in the class. The Init, Save
 * and Search helpers send a request and return its `ret` string or the whole response. Table turns
 * a returned XML string, with its schema, into a DataTable for reading columns. All tests read and
 * write the same seeded database, so rows saved by one test stay visible to the others.
 */
using System.Data;
using MercatorUi.Sig;

namespace PenguinServerMercatorInstance.Tests;

/// <summary>One instance for the signaletics tests: clients, a user without the CLI right, CTL input masks.</summary>
public sealed class SigFixture : IDisposable
{
    /// <summary>
    /// The seed data backs specific assertions. BOB has CLI_mod 0, and the rights tests expect him
    /// to be refused. C_PAYS defaults to 'BE', which init and save read back. 'Dupont SA   '
    /// carries trailing spaces that init must trim. The CTL masks for '.CLI' C_VILLE and '.FOU'
    /// C_NOM feed the validation test.
    /// </summary>
    public Instance Instance { get; } = new Instance(
        "insert into USERS (ID,NOM,LANGUE,CLI_mod) values ('BOB','BOB','E',0);" +
        "alter table CLI add C_PAYS char(3) not null default 'BE';" +
        "insert into CLI (C_ID,C_NOM,C_VILLE) values ('DUPONT','Dupont SA   ','Liège  '),('DUPONT1','Dupont','Mons'),('DUPUIS','Dupuis','Namur')," +
        "('X1','Zorro','Paris'),('DUPONTDURA','Dupont-Durand','Gand');" +
        "insert into STOCK (S_ID,S_MODELE) values ('CH1','Chaise'),('CH10','Chaise haute');" +
        "insert into FOU (F_ID,F_NOM,F_VILLE) values ('OMEGA','Omega','Liège');" +
        "insert into CTL (MODULE,SOURCE,INPUTMASK) values ('.CLI','C_VILLE','AAAAA'),('.FOU','C_NOM','9');");

    /// <summary>
    /// Output is passed as the assertion message, so a failed start shows what the instance
    /// printed.
    /// </summary>
    public SigFixture() => Assert.True(Instance.Start(), Instance.Output);

    public void Dispose() => Instance.Dispose();
}

public class SigTests : IClassFixture<SigFixture>
{
    /// <summary>
    /// Every Entry names a CLI column; a XAML that names none of them makes init answer an error.
    /// </summary>
    private const string Xaml = "<StackLayout><Entry Source=\"C_NOM\" /><Entry Source=\"C_VILLE\" /><Entry Source=\"C_PAYS\" /></StackLayout>";
    private readonly Instance instance;

    public SigTests(SigFixture fixture) => instance = fixture.Instance;

    /// <summary>
    /// `ret` holds either XML with schema, which Table reads, or text starting "ERROR:"; targetSigs
    /// is sent empty.
    /// </summary>
    private string Init(string idSig, string idUser = "ADM", string xaml = Xaml, string smodule = "CLI") =>
        instance.Request<SigInitResponseFromMarshalledMercator>(new SigInitRequestForMarshalledMercator
        { smodule = smodule, idSig = idSig, idUser = idUser, xaml = xaml, targetSigs = new() }).ret;

    /// <summary>
    /// An empty idSig asks for a new row; `ret` is "IDSIG:" plus the id used, or "ERROR:" text.
    /// </summary>
    private string Save(Dictionary<string, object> data, string idUser = "ADM", string idSig = "", string smodule = "CLI") =>
        instance.Request<SigSaveResponseFromMarshalledMercator>(new SigSaveRequestForMarshalledMercator
        { smodule = smodule, idSig = idSig, idUser = idUser, data = data }).ret;

    /// <summary>
    /// Returns the whole response so callers can check both `error` and `ds`; the user is ADM and
    /// rows are capped at 10.
    /// </summary>
    private TargetSigSearchResponseFromMarshalledMercator Search(string key, string complWhere = null, string smodule = "CLI") =>
        instance.Request<TargetSigSearchResponseFromMarshalledMercator>(new TargetSigSearchRequestForMarshalledMercator
        { smodule = smodule, key = key, complWhere = complWhere, idUser = "ADM", maxRows = 10 });

    private static DataTable Table(string ret)
    {
        var ds = new DataSet();
        // ReadSchema takes column types from the schema embedded in the XML; only the first table
        // is returned.
        ds.ReadXml(new StringReader(ret), XmlReadMode.ReadSchema);
        return ds.Tables[0];
    }

    [Fact]
    public void SigInitAnswersTheRowOfTheIdTrimmed()
    {
        DataRow row = Assert.Single(Table(Init("DUPONT")).Rows.Cast<DataRow>());
        Assert.Equal("Dupont SA", row["C_NOM"]);
        Assert.Equal("Liège", row["C_VILLE"]);
        Assert.Equal("DUPONT", row["C_ID"]);
    }

    [Fact]
    public void SigSaveInsertsANewRowUnderAFreeIdAndUpdatesAnExistingOne()
    {
        var data = new Dictionary<string, object> { ["C_NOM"] = "Lambert", ["C_VILLE"] = "Wavre" };
        // BOB is refused even with the module name padded, as in "CLI ".
        Assert.Equal("ERROR:Insufficient rights!", Save(data, "BOB"));
        Assert.Equal("ERROR:Insufficient rights!", Save(data, "BOB", smodule: "CLI "));
        // The new id comes from the name in upper case: "Lambert" gives LAMBERT, and the second
        // save gets LAMBERT1 because LAMBERT is taken.
        Assert.Equal("IDSIG:LAMBERT", Save(data));
        Assert.Equal("IDSIG:LAMBERT1", Save(data));
        // C_PAYS was not in the data, so the row holds the column default 'BE'.
        Assert.Equal("Lambert|Wavre|BE", instance.Scalar("select C_NOM||'|'||C_VILLE||'|'||C_PAYS from CLI where C_ID='LAMBERT1'"));
        Assert.Equal("IDSIG:DUPUIS", Save(new() { ["C_VILLE"] = "Liege" }, idSig: "DUPUIS"));
        // Updating only C_VILLE leaves C_NOM as it was.
        Assert.Equal("Dupuis|Liege", instance.Scalar("select C_NOM||'|'||C_VILLE from CLI where C_ID='DUPUIS'"));
        // Saving to an id with no row answers an error instead of inserting it.
        Assert.Equal("ERROR:This object does not exist!", Save(new() { ["C_VILLE"] = "Liege" }, idSig: "NOBODY"));
        // edited file views that cannot be read fail the save, which stores nothing
        Assert.StartsWith("ERROR=", instance.Answer(new SigSaveRequestForMarshalledMercator { smodule = "CLI", idSig = "", idUser = "ADM", data = new() { ["C_NOM"] = "Martin", ["EditFileViews__"] = "[{" } }));
        // Answer gives the raw reply, whose error form starts "ERROR=" rather than the "ERROR:"
        // seen in `ret`.
        Assert.Equal(0L, instance.Scalar("select count(*) from CLI where C_NOM='Martin'"));
        // STOCK takes its id from S_MODELE, FOU from its name
        Assert.Equal("IDSIG:TABLE", Save(new() { ["S_MODELE"] = "Table", ["S_PRIX"] = 12.5 }, smodule: "STOCK"));
        Assert.Equal(12.5, instance.Scalar("select S_PRIX from STOCK where S_ID='TABLE'"));
        Assert.Equal("IDSIG:ACME", Save(new() { ["F_NOM"] = "Acme" }, smodule: "FOU"));
        Assert.Equal(1L, instance.Scalar("select count(*) from FOU where F_ID='ACME' and F_NOM='Acme'"));
    }

    /// <summary>The id and label of each row found, in order; the search answers no error.</summary>
    private IEnumerable<string> Found(string key, string smodule = "CLI")
    {
        var response = Search(key, smodule: smodule);
        Assert.Null(response.error);
        // Each row becomes "id|lib", for example "X1|Zorro (Paris)".
        return response.ds.Tables[0].Rows.Cast<DataRow>().Select(r => r["id"] + "|" + r["lib"]);
    }

    [Fact]
    public void TargetSigSearchAnswersTheIdsAndLabelsOfTheRowsFound()
    {
        var none = Search("ZZZ");
        Assert.Null(none.error);
        // A key that matches nothing still gives exactly one table, with no rows and no error.
        Assert.Empty(Assert.Single(none.ds.Tables.Cast<DataTable>()).Rows);
        // by id or by name; the label is name (city) of LIBTARGETSIG_CLI, trimmed
        Assert.Equal(new[] { "DUPONT|Dupont SA (Liège)", "DUPONT1|Dupont (Mons)", "DUPONTDURA|Dupont-Durand (Gand)" }, Found("DUPONT"));
        // "zor" matches only by name (X1 does not contain it), so the match ignores case.
        Assert.Equal(new[] { "X1|Zorro (Paris)" }, Found("zor"));
        Assert.Equal(new[] { "OMEGA|Omega (Liège)" }, Found("OM", "FOU"));
        // complWhere leaves none of the rows that the key matches
        Assert.Empty(Search("DUP", "c_ville='Paris'").ds.Tables[0].Rows);
        // STOCK: the label is the designation; a key that is an item's id gives that item only (RECH_S_ID's if exists … select top 1)
        Assert.Equal(new[] { "CH1|Chaise", "CH10|Chaise haute" }, Found("Chai", "STOCK"));
        // CH10 also starts with CH1, yet an exact id gives that item alone.
        Assert.Equal(new[] { "CH1|Chaise" }, Found("CH1", "STOCK"));
        Assert.DoesNotContain("PreSelect RECH_S_ID", instance.Log);
    }

    [Fact]
    public void SigInitOnAnIdNotInTheTableGivesOneRowOfTheTableDefaults()
    {
        // C_ID is set to the requested id, other columns take their defaults (empty C_NOM, 'BE'
        // for C_PAYS), and no row is stored.
        DataRow row = Assert.Single(Table(Init("NEWCLI")).Rows.Cast<DataRow>());
        Assert.Equal("NEWCLI", row["C_ID"]);
        Assert.Equal("", row["C_NOM"]);
        Assert.Equal("BE", row["C_PAYS"]);
        Assert.Equal(0L, instance.Scalar("select count(*) from CLI where C_ID='NEWCLI'"));
    }

    [Fact]
    public void SigInitRefusesXamlWithoutColumnUserWithoutRightAndUnknownUser()
    {
        Assert.Equal("ERROR:no column of CLI found in the XAML definition!", Init("DUPONT", xaml: "<StackLayout><Entry Source=\"F_NOM\" /></StackLayout>"));
        Assert.Equal("ERROR:Insufficient rights!", Init("DUPONT", "BOB"));
        // the module name as Enum.Parse reads it, padded, is still checked against the user's rights
        Assert.Equal("ERROR:Insufficient rights!", Init("DUPONT", "BOB", smodule: " CLI"));
        // The unknown user's id appears quoted in the error text.
        Assert.Equal("ERROR:Login : User not found : \"NOBODY\"", Init("DUPONT", "NOBODY"));
    }

    [Fact]
    public void ValidateDataRefusesAValueNotFittingTheCtlMaskOfItsModule()
    {
        // The error names the field as sent, the rejected value and the mask; the lower-case key
        // "c_ville" is still checked and echoed in lower case.
        Assert.Equal("ERROR:{[C_VILLE]}Invalid value \"Mons2\" (AAAAA)", Save(new() { ["C_NOM"] = "Martin", ["C_VILLE"] = "Mons2" }));
        Assert.Equal("ERROR:{[c_ville]}Invalid value \"Bruxelles\" (AAAAA)", Save(new() { ["c_ville"] = "Bruxelles" }));
        // the mask that CTL gives C_NOM in .FOU does not apply to a CLI save
        Assert.Equal("IDSIG:MARTIN", Save(new() { ["C_NOM"] = "Martin" }));
    }
}
