/*
 * Sends ChangeXaml requests to one running instance and checks how it rewrites a XAML layout for a
 * module. The rewrite adds field lengths, fills pickers from a SQL query or from CTL rows, lists a
 * directory's files, encodes rights and assigns target signatures. The Running fixture seeds the
 * rows these rules read and starts the program once for the whole class. Each test goes through
 * changeXaml, which wraps Instance.Request for user ADM. Other tests check the error answers for
 * bad XAML, unknown modules and malformed messages, and call ItemDescriptor.SerializeDirectory
 * directly on the data folder.
 */
using MercatorPenguinServer.FileView;
using Newtonsoft.Json;

namespace PenguinServerMercatorInstance.Tests;

public class ChangeXamlTests : IClassFixture<ChangeXamlTests.Running>
{
    /// <summary>
    /// Shared by every test of the class through IClassFixture. If Start returns false, the
    /// constructor fails with the program's output, and Dispose stops the program and deletes its
    /// folder.
    /// </summary>
    public sealed class Running : IDisposable
    {
        /// <summary>
        /// The CTL row gives the C_VILLE picker of module .CLI its two items. The FILES row has a
        /// null FILENAME, so it stands for the "&lt;Docs" directory that the EditFileView lists.
        /// </summary>
        public Instance Instance { get; } = new Instance(@"
            insert into CTL (MODULE,SOURCE,ROWSOURCE) values ('.CLI','C_VILLE','<items>Namur,Liège</items>');
            insert into FILES (ID,FILEPATH,FILENAME) values ('0c4f5a52-7d5e-4c51-9d0e-1a2b3c4d5e6f','<Docs\',null);");
        public Running() => Assert.True(Instance.Start(), Instance.Output);
        public void Dispose() => Instance.Dispose();
    }

    private readonly Instance instance;
    public ChangeXamlTests(Running running) => instance = running.Instance;

    /// <summary>
    /// The response carries the rewritten xaml, the targetSigs map from field to signature, and
    /// reqSql2ExtraColumns.
    /// </summary>
    private ChangeXamlResponseFromMarshalledMercator changeXaml(string module, string xaml) =>
        instance.Request<ChangeXamlResponseFromMarshalledMercator>(new ChangeXamlRequestForMarshalledMercator { module = module, xaml = xaml, id_user = "ADM" });

    [Fact]
    public void SigFieldsGetLengthsListsFilesAndRights()
    {
        var response = changeXaml("SigCLI", "<StackLayout><Entry Source=\"C_NOM\" /><Picker Source=\"C_ID\" ReqSql=\"select nom from USERS\" />"
            + "<Picker Source=\"C_VILLE\" /><EditFileView Directory=\"&lt;Docs\" /><Entry Source=\"ID_DROITSP\" /></StackLayout>");
        Assert.Contains("<Entry Source=\"C_NOM\" MaxLength=\"40\" />", response.xaml);
        // The picker's items come from the rows of its ReqSql query, led by an empty string; ADMIN
        // is the user added by the Instance constructor.
        Assert.Contains("<Picker Source=\"C_ID\" MaxLength=\"10\"><Picker.ItemsSource><x:Array Type=\"{x:Type x:String}\"><x:String></x:String><x:String>ADMIN</x:String>", response.xaml);
        Assert.DoesNotContain("ReqSql", response.xaml);
        Assert.Contains("<x:String>Namur</x:String><x:String>Liège</x:String>", response.xaml);
        Assert.Contains("JsonItems=\"[{&quot;Guid&quot;:&quot;0c4f5a52-7d5e-4c51-9d0e-1a2b3c4d5e6f&quot;", response.xaml);
        // Only the shape of the Json64 value is checked, as base64 characters.
        Assert.Matches("<Entry Source=\"ID_DROITSP\" Json64=\"[A-Za-z0-9+/=]+\" />", response.xaml);
        Assert.Empty(response.targetSigs);
    }

    [Fact]
    public void BillingFieldsGetTheirTargetSigAndExtraColumns()
    {
        // The LINE| prefix marks a line field; its ReqSql2ExtraColumns attribute is answered in
        // reqSql2ExtraColumns.
        var response = changeXaml("BillingVFAC", "<StackLayout><Entry Source=\"ID_CLI\" /><Entry Source=\"LINE|ID_ARTICLE\" ReqSql2ExtraColumns=\"s_prix\" /></StackLayout>");
        Assert.Contains("<Entry Source=\"ID_CLI\" TargetSig=\"CLI\" MaxLength=\"10\" />", response.xaml);
        Assert.Equal("CLI", response.targetSigs["ID_CLI"]);
        Assert.Equal("STOCK", response.targetSigs["LINE|ID_ARTICLE"]);
        Assert.Equal("s_prix", response.reqSql2ExtraColumns);
    }

    [Fact]
    public void BadXamlUnknownModuleAndBadMessagesAreAnswered()
    {
        // An unclosed StackLayout is answered with the EditTemplate.xaml resource, read from the
        // source tree five folders above the test output folder.
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../../src/Resources/EditTemplate.xaml")),
            changeXaml("SigCLI", "<StackLayout>").xaml);
        string answer = instance.Answer(new ChangeXamlRequestForMarshalledMercator { module = "Foo", xaml = "<StackLayout />" });
        Assert.StartsWith("ERROR=", answer);
        Assert.Contains("Unknown module in ChangeXaml! \"Foo\"", answer);
        // The typeName "Foo.Bar" names a type with no handler, and a message without a pipe is
        // refused before any map is opened.
        Assert.Equal("ERROR=Method not found in MarshalledMercator for type \"Foo.Bar\" !", instance.Answer(new object(), "Foo.Bar"));
        Assert.Equal("ERROR=Received message does not contains a pipe !", instance.Send("hello"));
    }

    [Fact]
    public void SerializeDirectoryGivesLevelsAndVisibility()
    {
        instance.Exec(@"insert into FILES (ID,FILEPATH,FILENAME) values
            ('6b1f2b8e-0000-4000-8000-000000000002','<Root\Sub\',null), ('6b1f2b8e-0000-4000-8000-000000000001','<Root\',null),
            ('6b1f2b8e-0000-4000-8000-000000000003','<Root\','a.txt'), ('6b1f2b8e-0000-4000-8000-000000000004','<Root\Sub\','b.txt')");
        // The rows are stored children first, yet the answer lists the root, then Sub at level 1,
        // b.txt at level 2 and a.txt at level 1. Only the root is expanded, and b.txt under the
        // collapsed Sub is hidden.
        var items = JsonConvert.DeserializeObject<List<ItemDescriptor>>(ItemDescriptor.SerializeDirectory(instance.DataDir, "<Root"));
        // ordered by path and name joined: the root comes first, whatever the order in which the rows were stored
        Assert.Equal(new[] { ("", 0, true, true), ("Sub", 1, true, false), ("b.txt", 2, false, false), ("a.txt", 1, true, false) },
            items.Select(i => (i.Text, i.Level, i.IsVisible, i.IsExpanded)).ToArray());

        var empty = JsonConvert.DeserializeObject<List<ItemDescriptor>>(ItemDescriptor.SerializeDirectory(instance.DataDir, "<Nothing"));
        // A path with no rows is still answered with one item, which carries the path itself.
        Assert.Equal("<Nothing", Assert.Single(empty).FilePath);
    }
}
