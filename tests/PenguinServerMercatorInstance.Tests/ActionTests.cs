/*
 * Drives a running program instance through its request interface to check how actions are
 * initialised and saved against a seeded database. One Instance, built from Seed and started once
 * by the Running fixture, is shared by every test in the class. Each test therefore works on its
 * own rows, or compares counts before and after, instead of counting on a fresh database. Init and
 * Save build the marshalled requests with module CLI and actionIdSig C1. Field, DoneDate and
 * Scalar read results back, from the answer's XML or from the tables.
 */
using System.Xml.Linq;

namespace PenguinServerMercatorInstance.Tests;

/// <summary>ActionInit and ActionSave (CRM actions) through the running program.</summary>
public class ActionTests : IClassFixture<ActionTests.Running>
{
    /// <summary>
    /// CALL keeps DROITSP_FROM_TEMPL at its default 0, while VISIT sets it to 1 with rights
    /// 'SALES|'. The CTL row puts mask 9999 on USERS for CALL actions. DONE1 is done on 2020-05-01,
    /// HASH1 is undone with the 1900-01-01 date, and the FILES row is the one the file-view test
    /// deletes.
    /// </summary>
    private const string Seed =
        "alter table ACTTEMPL add DROITSP_FROM_TEMPL bit not null default 0; alter table ACTTEMPL add ID_DROITSP varchar(100) not null default '';" +
        "insert into ACTTEMPL (ID,LIB,OBJET) values ('CALL','Phone call','Call the client');" +
        "insert into ACTTEMPL (ID,LIB,DROITSP_FROM_TEMPL,ID_DROITSP) values ('VISIT','Visit',1,'SALES|');" +
        "insert into CTL (MODULE,SOURCE,INPUTMASK) values ('CALL','USERS','9999');" +
        "insert into ACTIONS (ID,MODULE,ID_SIG,ID_TEMPL,OBJET,DATE,DATE_DONE,ID_USER,USERS) values " +
        "('DONE1','CLI','C1','CALL','Done before','2020-05-01 00:00:00.000','2020-05-01 00:00:00.000','ADM','ADMIN')," +
        "('HASH1','CLI','C1','CALL','First','2020-05-01 00:00:00.000','1900-01-01 00:00:00.000','ADM','ADMIN');" +
        "insert into FILES (ID,FILEPATH,FILENAME) values ('11111111-1111-1111-1111-111111111111','ACT\\','a.txt');";

    /// <summary>
    /// xUnit builds this once for the whole class; a failed start throws with the instance's output
    /// as the message, so the cause shows in every failing test.
    /// </summary>
    public sealed class Running : IDisposable
    {
        public Instance Instance { get; } = new Instance(Seed);
        public Running()
        {
            if (!Instance.Start())
                throw new InvalidOperationException(Instance.Output);
        }
        public void Dispose() => Instance.Dispose();
    }

    private readonly Instance instance;
    public ActionTests(Running running) => instance = running.Instance;

    /// <summary>
    /// A null id asks for a new action built from templ, while an id reads that stored action; an
    /// unknown user gives the login error.
    /// </summary>
    private ActionInitResponseFromMarshalledMercator Init(string id, string templ = null, string user = "ADM") =>
        instance.Request<ActionInitResponseFromMarshalledMercator>(new ActionInitRequestForMarshalledMercator
        { actionId = id, actionModule = "CLI", actionIdSig = "C1", actionTempl = templ, idUser = user, targetSigs = new() });

    /// <summary>
    /// Returns only ret, which is "ACTIONIDENT:" plus the id on success or "ERROR:" plus the cause.
    /// A null hash means no modification check, and the default template CALL brings the 9999 mask
    /// on USERS.
    /// </summary>
    private string Save(string id, Dictionary<string, object> data, string hash = null, string templ = "CALL", string user = "ADM") =>
        instance.Request<ActionSaveResponseFromMarshalledMercator>(new ActionSaveRequestForMarshalledMercator
        { actionId = id, actionModule = "CLI", actionIdSig = "C1", actionTempl = templ, idUser = user, data = data, hashFromPenguin = hash }).ret;

    /// <summary>
    /// Only for successful answers: a missing child gives null, but an "ERROR:" answer is not XML
    /// and makes XDocument.Parse throw, and an answer without ACTIONS throws on the null element.
    /// </summary>
    private static string Field(string ret, string name) => XDocument.Parse(ret).Root!.Element("ACTIONS")!.Element(name)?.Value;

    /// <summary>
    /// Keeps the date part of the stored text, so '2020-05-01 00:00:00.000' becomes "2020-05-01",
    /// in the same form as Today.
    /// </summary>
    private string DoneDate(string id) => instance.Scalar($"select date_done from ACTIONS where id='{id}'")!.ToString()!.Substring(0, 10);

    private static string Today => DateTime.Today.ToString("yyyy-MM-dd");

    [Fact]
    public void ActionInitOfANewActionGivesTheTemplatesRowNotDone()
    {
        var answer = Init(null, "CALL");
        Assert.Equal("", Field(answer.ret, "ID"));
        Assert.Equal("CLI", Field(answer.ret, "MODULE"));
        Assert.Equal("C1", Field(answer.ret, "ID_SIG"));
        Assert.Equal("CALL", Field(answer.ret, "ID_TEMPL"));
        Assert.Equal("Call the client", Field(answer.ret, "OBJET"));
        Assert.Equal("false", Field(answer.ret, "fait"));
        // This hash is what a later Save sends back as hashFromPenguin for the modification check.
        Assert.False(string.IsNullOrEmpty(answer.hash));
        Assert.False(answer.isReadOnly);
        Assert.Null(answer.xamlChanged);
    }

    [Fact]
    public void ActionSaveOfANewActionStoresItThenActionInitReadsItBack()
    {
        string hash = Init(null, "CALL").hash;
        string ret = Save(null, new() { ["OBJET"] = "Called about the order", ["FAIT"] = true }, hash);
        Assert.StartsWith("ACTIONIDENT:", ret);
        string id = ret.Substring("ACTIONIDENT:".Length);
        Assert.Equal(10, id.Length);

        var answer = Init(id);
        Assert.Equal(id, Field(answer.ret, "ID"));
        Assert.Equal("Called about the order", Field(answer.ret, "OBJET"));
        Assert.Equal("true", Field(answer.ret, "fait"));
        Assert.Equal("ADM", Field(answer.ret, "ID_USER"));
        Assert.Equal("ADMIN", Field(answer.ret, "USERS"));
        // CALL leaves DROITSP_FROM_TEMPL at 0, so the rights are not the template's; compare the
        // VISIT test below.
        Assert.Equal("CREATOR_ADM            1|", Field(answer.ret, "ID_DROITSP"));
        // FAIT true on a new action stamps the day of the save as its done date.
        Assert.Equal(Today, DoneDate(id));
    }

    [Fact]
    public void NewActionTakesItsRightsFromTheTemplateWhenItSaysSoAndKeepsTheUsersSent()
    {
        string ret = Save(null, new() { ["OBJET"] = "Visit", ["USERS"] = "BOB" }, templ: "VISIT");
        Assert.StartsWith("ACTIONIDENT:", ret);
        string id = ret.Substring("ACTIONIDENT:".Length);
        // VISIT has DROITSP_FROM_TEMPL 1, so its ID_DROITSP 'SALES|' is copied instead of the
        // creator rights.
        Assert.Equal("SALES|", instance.Scalar($"select id_droitsp from ACTIONS where id='{id}'"));
        Assert.Equal("BOB", instance.Scalar($"select users from ACTIONS where id='{id}'"));
        Assert.Equal("ADM", instance.Scalar($"select trim(id_user) from ACTIONS where id='{id}'"));
    }

    [Fact]
    public void ErrorsAnswerWithTheirCauseAndWriteNothing()
    {
        // The count taken first and compared at the end shows that none of the refused calls below
        // inserted an action.
        object count = instance.Scalar("select count(*) from ACTIONS");
        Assert.Equal("ERROR:Login : User not found : \"NOBODY\"", Init(null, "CALL", "NOBODY").ret);
        Assert.Equal("ERROR:Login : User not found : \"NOBODY\"", Save(null, new() { ["OBJET"] = "x" }, user: "NOBODY"));
        Assert.Equal("ERROR:Init : NOPE : This object does not exist!", Init("NOPE").ret);
        Assert.Equal("ERROR:Init : NOPE : This object does not exist!", Save("NOPE", new() { ["OBJET"] = "x" }));
        Assert.Equal("ERROR:Init : NOTEMPL : This object does not exist!", Init(null, "NOTEMPL").ret);
        // Save uses template CALL, whose CTL row gives USERS the mask 9999, so "12a" is rejected
        // with the field name in braces first.
        Assert.Equal("ERROR:{[USERS]}Invalid value \"12a\" (9999)", Save(null, new() { ["OBJET"] = "x", ["USERS"] = "12a" }));
        Assert.StartsWith("ERROR:NOCOLUMN ", Save(null, new() { ["OBJET"] = "x", ["NOCOLUMN"] = 1 }));
        Assert.Equal(count, instance.Scalar("select count(*) from ACTIONS"));
    }

    [Fact]
    public void SaveIsRefusedWhenTheStoredActionChangedSinceItsInit()
    {
        const string modified = "ERROR:This action was modified during your modifications and therefore cannot be saved!";
        // The hash is taken before another write changes HASH1, so it describes the old content.
        string first = Init("HASH1").hash;
        instance.Exec("update ACTIONS set OBJET='Changed by someone else' where ID='HASH1'");
        // The stored row no longer matches the first hash, so the save is refused and OBJET keeps
        // the other writer's value.
        Assert.Equal(modified, Save("HASH1", new() { ["OBJET"] = "Mine" }, first));
        Assert.Equal("Changed by someone else", instance.Scalar("select objet from ACTIONS where id='HASH1'"));

        string second = Init("HASH1").hash;
        Assert.NotEqual(first, second);
        Assert.Equal("ACTIONIDENT:HASH1", Save("HASH1", new() { ["OBJET"] = "Mine" }, second));
        Assert.Equal("Mine", instance.Scalar("select objet from ACTIONS where id='HASH1'"));
        // the save itself changed the stored row: the same hash no longer matches
        Assert.Equal(modified, Save("HASH1", new() { ["OBJET"] = "Again" }, second));
        // no hash from Penguin: no check
        Assert.Equal("ACTIONIDENT:HASH1", Save("HASH1", new() { ["OBJET"] = "No hash" }));
        Assert.Equal("No hash", instance.Scalar("select objet from ACTIONS where id='HASH1'"));
    }

    [Fact]
    public void FaitMarksAsDoneOrNotOnlyWhenItChanges()
    {
        Assert.Equal("true", Field(Init("DONE1").ret, "fait"));
        // FAIT true on DONE1, which is already done, leaves its 2020-05-01 date as it was.
        Assert.Equal("ACTIONIDENT:DONE1", Save("DONE1", new() { ["FAIT"] = true }));
        Assert.Equal("2020-05-01", DoneDate("DONE1"));

        // FAIT false resets the date to 1900-01-01, the same value the seed uses for the undone
        // HASH1.
        Assert.Equal("ACTIONIDENT:DONE1", Save("DONE1", new() { ["FAIT"] = false }));
        Assert.Equal("1900-01-01", DoneDate("DONE1"));
        Assert.Equal("false", Field(Init("DONE1").ret, "fait"));

        // Marking it done again stamps today's date, not the old 2020 one.
        Assert.Equal("ACTIONIDENT:DONE1", Save("DONE1", new() { ["FAIT"] = true }));
        Assert.Equal(Today, DoneDate("DONE1"));
        Assert.Equal("true", Field(Init("DONE1").ret, "fait"));
    }

    [Fact]
    public void FileViewsAreSavedInsideTheActionsSaveAndTheirFailureCancelsIt()
    {
        // IsDeleted on the seeded guid removes the a.txt row as part of saving a new action.
        string deleted = "[{\"Guid\":\"11111111-1111-1111-1111-111111111111\",\"IsDeleted\":true}]";
        Assert.StartsWith("ACTIONIDENT:", Save(null, new() { ["OBJET"] = "With files", ["EditFileViews__"] = deleted }));
        Assert.Equal(0L, instance.Scalar("select count(*) from FILES where filename='a.txt'"));
        Assert.Equal(1L, instance.Scalar("select count(*) from ACTIONS where objet='With files'"));

        // a new file: its folder row is inserted when missing, then the file row
        string added = "[{\"Guid\":\"22222222-1111-1111-1111-111111111111\",\"IsNew\":true,\"FilePath\":\"ACT\\\\\",\"FileName\":\"b.txt\"}]";
        // In C# the text "ACT\\\\" is the JSON "ACT\\", that is the value ACT\ of the seeded row.
        Assert.StartsWith("ACTIONIDENT:", Save(null, new() { ["OBJET"] = "With new file", ["EditFileViews__"] = added }));
        // SQLite sorts the folder row's null FILENAME first; that row has no id, which shows as
        // the empty text after the last bar. a.txt is absent because it was deleted above.
        Assert.Equal("ACT\\|null|,ACT\\|b.txt|22222222-1111-1111-1111-111111111111", instance.Scalar(
            "select group_concat(filepath||'|'||ifnull(filename,'null')||'|'||ifnull(id,'')) from (select * from FILES where filepath='ACT\\' order by filename)"));
        // a new file without a path cannot be stored: the action's save is rolled back
        Assert.StartsWith("ERROR:Saving : ERROR:Insert/Delete EditFileViews : SQLite Error 19: 'NOT NULL constraint failed: FILES.FILEPATH'",
            Save(null, new() { ["OBJET"] = "With bad file", ["EditFileViews__"] = "[{\"Guid\":\"33333333-1111-1111-1111-111111111111\",\"IsNew\":true,\"FileName\":\"c.txt\"}]" }));
        Assert.Equal(1L, instance.Scalar("select count(*) from ACTIONS where objet='With new file'"));
        Assert.Equal(0L, instance.Scalar("select count(*) from ACTIONS where objet='With bad file'"));
    }
}
