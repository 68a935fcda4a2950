using System.Data;
using MercatorUi.Sig;

namespace PenguinServerMercatorInstance.Tests;

/// <summary>One instance for the signaletics tests: clients, a user without the CLI right, CTL input masks.</summary>
public sealed class SigFixture : IDisposable
{
    public Instance Instance { get; } = new Instance(
        "insert into USERS (ID,NOM,LANGUE,CLI_mod) values ('BOB','BOB','E',0);" +
        "alter table CLI add C_PAYS char(3) not null default 'BE';" +
        "insert into CLI (C_ID,C_NOM,C_VILLE) values ('DUPONT','Dupont SA   ','Liège  '),('DUPONT1','Dupont','Mons'),('DUPUIS','Dupuis','Namur')," +
        "('X1','Zorro','Paris'),('DUPONTDURA','Dupont-Durand','Gand');" +
        "insert into STOCK (S_ID,S_MODELE) values ('CH1','Chaise');" +
        "insert into CTL (MODULE,SOURCE,INPUTMASK) values ('.CLI','C_VILLE','AAAAA'),('.FOU','C_NOM','9');");

    public SigFixture() => Assert.True(Instance.Start(), Instance.Output);

    public void Dispose() => Instance.Dispose();
}

public class SigTests : IClassFixture<SigFixture>
{
    private const string Xaml = "<StackLayout><Entry Source=\"C_NOM\" /><Entry Source=\"C_VILLE\" /><Entry Source=\"C_PAYS\" /></StackLayout>";
    private const string NoSqlServer = "ERROR:MercatorSqlConnection : No SQL Server reachable";
    private readonly Instance instance;

    public SigTests(SigFixture fixture) => instance = fixture.Instance;

    private string Init(string idSig, string idUser = "ADM", string xaml = Xaml) =>
        instance.Request<SigInitResponseFromMarshalledMercator>(new SigInitRequestForMarshalledMercator
        { smodule = "CLI", idSig = idSig, idUser = idUser, xaml = xaml, targetSigs = new() }).ret;

    private string Save(Dictionary<string, object> data, string idUser = "ADM") =>
        instance.Request<SigSaveResponseFromMarshalledMercator>(new SigSaveRequestForMarshalledMercator
        { smodule = "CLI", idSig = "", idUser = idUser, data = data }).ret;

    private TargetSigSearchResponseFromMarshalledMercator Search(string key, string complWhere = null, string smodule = "CLI") =>
        instance.Request<TargetSigSearchResponseFromMarshalledMercator>(new TargetSigSearchRequestForMarshalledMercator
        { smodule = smodule, key = key, complWhere = complWhere, idUser = "ADM", maxRows = 10 });

    private static DataTable Table(string ret)
    {
        var ds = new DataSet();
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
    public void SigSaveRunsThroughRightsAndValidationUpToTheSqlConnection()
    {
        var data = new Dictionary<string, object> { ["C_NOM"] = "Martin", ["C_VILLE"] = "Mons" };
        Assert.Equal("ERROR:Insufficient rights!", Save(data, "BOB"));
        Assert.StartsWith(NoSqlServer, Save(data));
        Assert.Equal(0L, instance.Scalar("select count(*) from CLI where C_NOM='Martin'"));
    }

    [Fact]
    public void TargetSigSearchFindsIdsOrNamesBeginningWithTheKeyWithinComplWhere()
    {
        var none = Search("ZZZ");
        Assert.Null(none.error);
        Assert.Empty(Assert.Single(none.ds.Tables.Cast<DataTable>()).Rows);
        // rows found by id, by name: the search goes on to the SQL Server connection
        Assert.StartsWith("No SQL Server reachable", Search("DUP").error);
        Assert.StartsWith("No SQL Server reachable", Search("zor").error);
        // complWhere leaves none of the rows that the key matches
        Assert.Empty(Search("DUP", "c_ville='Paris'").ds.Tables[0].Rows);
        // STOCK: its own branch, over the columns of STOCK (bit columns with defaults)
        Assert.StartsWith("No SQL Server reachable", Search("Chai", smodule: "STOCK").error);
    }

    [Fact]
    public void SigInitOnAnIdNotInTheTableGivesOneRowOfTheTableDefaults()
    {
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
        Assert.Equal("ERROR:Login : User not found : \"NOBODY\"", Init("DUPONT", "NOBODY"));
    }

    [Fact]
    public void ValidateDataRefusesAValueNotFittingTheCtlMaskOfItsModule()
    {
        Assert.Equal("ERROR:{[C_VILLE]}Invalid value \"Mons2\" (AAAAA)", Save(new() { ["C_NOM"] = "Martin", ["C_VILLE"] = "Mons2" }));
        Assert.Equal("ERROR:{[c_ville]}Invalid value \"Bruxelles\" (AAAAA)", Save(new() { ["c_ville"] = "Bruxelles" }));
        // the mask that CTL gives C_NOM in .FOU does not apply to a CLI save
        Assert.StartsWith(NoSqlServer, Save(new() { ["C_NOM"] = "Martin" }));
    }
}
