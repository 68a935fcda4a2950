/*
 * Tests the Pt requests, which store a named table as XML in PENGUIN_PT and read it back, along
 * with the refused DocumReport and DoInMercatorInstance, which loads a custom assembly from the
 * main folder and invokes one method on it. PtInit, Pt and Columns build init requests and read
 * the Pt table back from the answer's XML. DoIn sends its parameter as base64 of UTF-8 and reads
 * the method's result or error. One test starts a second instance because it needs different
 * PARAMS before startup.
 */
using System.Data;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

namespace PenguinServerMercatorInstance.Tests;

/// <summary>One instance for the class: CHECK_SER is 3 (serial search half on), a Dutch user NL, and DoInTry.dll in the main folder.</summary>
public sealed class PtFixture : IDisposable
{
    public Instance Instance { get; } = new Instance("update PARAMS set VALEUR='3' where ID='CHECK_SER'; insert into USERS (ID,NOM,LANGUE) values ('NL','NL','N');");

    public PtFixture()
    {
        // The dll is written before Start, so it is already in the main folder when a DoIn request
        // loads it.
        BuildDoInTry(Instance.MainDir + "DoInTry.dll");
        Assert.True(Instance.Start(), Instance.Output);
    }

    /// <summary>The assembly built for the try: DoInTry.Greeter (Hello, Nothing, Fail, Flag) and DoInTry.NoDefault (no parameterless constructor).</summary>
    private static void BuildDoInTry(string path)
    {
        // The assembly is built against the running runtime's core library, so the saved file
        // references the same System types.
        var assembly = new PersistedAssemblyBuilder(new AssemblyName("DoInTry"), typeof(object).Assembly);
        var module = assembly.DefineDynamicModule("DoInTry");
        var greeter = module.DefineType("DoInTry.Greeter", TypeAttributes.Public | TypeAttributes.Class);
        greeter.DefineDefaultConstructor(MethodAttributes.Public);
        // Defines a public instance method on Greeter that takes one string and returns a string.
        // Each pair is emitted with the Emit overload that matches its operand's type, or with no
        // operand when the operand is null.
        void Method(string name, params (OpCode op, object arg)[] body)
        {
            var il = greeter.DefineMethod(name, MethodAttributes.Public, typeof(string), new[] { typeof(string) }).GetILGenerator();
            foreach (var (op, arg) in body)
                switch (arg)
                {
                    case string s: il.Emit(op, s); break;
                    case MethodInfo m: il.Emit(op, m); break;
                    case ConstructorInfo c: il.Emit(op, c); break;
                    case Type t: il.Emit(op, t); break;
                    default: il.Emit(op); break;
                }
        }
        // Hello returns "Hello " plus its argument, Nothing returns null, and Fail throws
        // InvalidOperationException("boom").
        Method("Hello", (OpCodes.Ldstr, "Hello "), (OpCodes.Ldarg_1, null), (OpCodes.Call, typeof(string).GetMethod("Concat", new[] { typeof(string), typeof(string) })), (OpCodes.Ret, null));
        Method("Nothing", (OpCodes.Ldnull, null), (OpCodes.Ret, null));
        Method("Fail", (OpCodes.Ldstr, "boom"), (OpCodes.Newobj, typeof(InvalidOperationException).GetConstructor(new[] { typeof(string) })), (OpCodes.Throw, null));
        // Flag boxes the Globals flag and returns it through Convert.ToString(object) as "True" or
        // "False".
        Method("Flag", (OpCodes.Call, typeof(MercatorUi.Globals).GetProperty("IsMercatorPenguinServerDoInMercatorInstance")!.GetMethod),
            (OpCodes.Box, typeof(bool)), (OpCodes.Call, typeof(Convert).GetMethod("ToString", new[] { typeof(object) })), (OpCodes.Ret, null));
        greeter.CreateType();
        var noDefault = module.DefineType("DoInTry.NoDefault", TypeAttributes.Public | TypeAttributes.Class);
        // NoDefault's only constructor takes an int and just calls object's constructor, so it
        // cannot be created without arguments.
        var il = noDefault.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(int) }).GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(object).GetConstructor(Type.EmptyTypes)!);
        il.Emit(OpCodes.Ret);
        noDefault.CreateType();
        assembly.Save(path);
    }

    public void Dispose() => Instance.Dispose();
}

public class PtTests : IClassFixture<PtFixture>
{
    private readonly Instance instance;
    public PtTests(PtFixture fixture) => instance = fixture.Instance;

    /// <summary>
    /// The defaults ask for a new Pt (empty Guid) with num 1 for user ADM.
    /// </summary>
    private PtInitResponseFromMarshalledMercator PtInit(string type, Guid id = default, int num = 1, string user = "ADM") =>
        instance.Request<PtInitResponseFromMarshalledMercator>(new PtInitRequestForMarshalledMercator
            { ptId = id, ptType = type, ptNum = num, idUser = user, targetSigs = new Dictionary<string, string>() });

    private static DataTable Pt(string ret)
    {
        var ds = new DataSet();
        ds.ReadXml(new StringReader(ret));
        return ds.Tables["Pt"]!;
    }

    private static string Columns(DataTable dt) => string.Join(",", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));

    private DoInMercatorInstanceResult DoIn(string className, string method, string parameter = "Penguin") =>
        instance.Request<DoInMercatorInstanceResult>(new DoInMercatorInstanceDescriptor
            { Assembly = "DoInTry", ClassName = className, MethodName = method, Parameter = Convert.ToBase64String(Encoding.UTF8.GetBytes(parameter)) });

    [Fact]
    public void PtInitOfANewItemsPtAnswersAnEmptyPtTable()
    {
        var response = PtInit("Items");
        DataTable pt = Pt(response.ret);
        Assert.Equal("CLE,ID_ART,DESIGNATIO,Q", Columns(pt));
        // Q is typed double in the answered schema, while the other columns carry no such check.
        Assert.Equal(typeof(double), pt.Columns["Q"]!.DataType);
        Assert.Empty(pt.Rows);
        Assert.Equal("New", response.lib);
    }

    [Fact]
    public void PtInitOfAnExistingPtAnswersItsRowsAndLibElseObjectDoesNotExist()
    {
        var id = Guid.NewGuid();
        // LIB is stored with trailing spaces and answered trimmed.
        instance.Exec($"insert into PENGUIN_PT (ID,TYPE,NUM,LIB,XML) values ('{id}','Items',1,'Shelf 4   ','<PtDs><Pt><ID_ART>A1</ID_ART><Q>2</Q></Pt><Pt><ID_ART>B2</ID_ART><Q>5</Q></Pt></PtDs>')");
        var response = PtInit("Items", id);
        Assert.Equal(new[] { "A1|2", "B2|5" }, Pt(response.ret).Rows.Cast<DataRow>().Select(r => r["ID_ART"] + "|" + r["Q"]));
        Assert.Equal("Shelf 4", response.lib);
        // the row is found by id, type and num together
        Assert.Equal("ERROR:Init : This object does not exist!", PtInit("Items", Guid.NewGuid()).ret);
        Assert.Equal("ERROR:Init : This object does not exist!", PtInit("Serials", id).ret);
        Assert.Equal("ERROR:Init : This object does not exist!", PtInit("Items", id, 2).ret);
        // An unknown user fails at login, before any lookup of the Pt.
        Assert.StartsWith("ERROR:Login : User not found", PtInit("Items", id, user: "NOBODY").ret);
    }

    [Fact]
    public void PtInitNewTypeBranches()
    {
        // Serials: one column NUM_SERIE, lib in the language of the user of the request, not of the one before
        Assert.Equal("New", PtInit("Items").lib);
        // ADM's request gets "New" and NL's gets "Nieuw", so the language follows the user of each
        // request.
        var serials = PtInit("Serials", user: "NL");
        Assert.Equal("NUM_SERIE", Columns(Pt(serials.ret)));
        Assert.Equal("Nieuw", serials.lib);
        // a new Pt of another type is looked up, and found nowhere
        Assert.Equal("ERROR:Init : This object does not exist!", PtInit("Other").ret);
        // Items gets NUM_SERIE when CHECK_SER is 3 and SEARCH_SER is OUI (CHECK_SER alone is not enough: see the Items test)
        using var searching = new Instance("update PARAMS set VALEUR='3' where ID='CHECK_SER'; update PARAMS set VALEUR='OUI' where ID='SEARCH_SER';");
        Assert.True(searching.Start(), searching.Output);
        var items = searching.Request<PtInitResponseFromMarshalledMercator>(new PtInitRequestForMarshalledMercator
            { ptType = "Items", ptNum = 1, idUser = "ADM", targetSigs = new Dictionary<string, string>() });
        Assert.Equal("CLE,ID_ART,DESIGNATIO,Q,NUM_SERIE", Columns(Pt(items.ret)));
    }

    [Fact]
    public void PtSaveInsertsANewPtThenUpdatesItAndPtInitReadsItBack()
    {
        string xml = "<PtDs><Pt><ID_ART>A1</ID_ART><Q>2</Q></Pt></PtDs>";
        // PENGUIN_PT has no ID_USER column yet. The save below fills it with ADM, and after that
        // rows are read by id_user.
        Assert.Equal(0L, instance.Scalar("select count(*) from pragma_table_info('PENGUIN_PT') where name='ID_USER'"));
        PtSaveResponseFromMarshalledMercator Save(Guid id, string lib) => instance.Request<PtSaveResponseFromMarshalledMercator>(
            new PtSaveRequestForMarshalledMercator { ptId = id, ptType = "Items", ptNum = 2, idUser = "ADM", lib = lib, xml = xml });
        // An empty Guid makes the save insert a row under a freshly generated id.
        var saved = Save(Guid.Empty, "Palette 4");
        Assert.Null(saved.ret);
        Assert.NotEqual(Guid.Empty, saved.savedId);
        Assert.Equal($"{saved.savedId}|Items|2|Palette 4|{xml}|ADM", instance.Scalar("select id||'|'||type||'|'||num||'|'||lib||'|'||xml||'|'||id_user from PENGUIN_PT where id_user='ADM'"));
        // the saved id: the batch's else branch updates the row
        Assert.Equal(saved.savedId, Save(saved.savedId, "Palette 5").savedId);
        Assert.Equal("Palette 5", instance.Scalar("select group_concat(lib) from PENGUIN_PT where id_user='ADM'"));
        var init = PtInit("Items", saved.savedId, 2);
        Assert.Equal(new[] { "A1|2" }, Pt(init.ret).Rows.Cast<DataRow>().Select(r => r["ID_ART"] + "|" + r["Q"]));
        Assert.Equal("Palette 5", init.lib);
        // an id that is not stored: the row is inserted under a new id
        var unknown = Guid.NewGuid();
        // An id that has no stored row is not reused: the row is inserted under a new id.
        var inserted = Save(unknown, "Palette 6").savedId;
        Assert.NotEqual(unknown, inserted);
        Assert.Equal("Palette 6", instance.Scalar($"select lib from PENGUIN_PT where id='{inserted}'"));
        // ADM now has two rows: the updated Palette 5 and the new Palette 6.
        Assert.Equal(2L, instance.Scalar("select count(*) from PENGUIN_PT where id_user='ADM'"));
    }

    [Fact]
    public void RunDocumReportIsRefusedWithoutThePdfOption()
    {
        var response = instance.Request<RunDocumReportResponseFromMarshalledMercator>(new RunDocumReportRequestForMarshalledMercator
            { idDocum = "DOC1", idUser = "ADM", xmlListSqlParams = "" });
        // The request is refused with no PDF returned.
        Assert.Equal("ERROR:PDF option is missing in the voucher!", response.ret);
        Assert.Null(response.documPdf);
    }

    [Fact]
    public void DoInMercatorInstanceAnswersTheMethodsReturnForTheDecodedParameter()
    {
        var result = DoIn("DoInTry.Greeter", "Hello");
        Assert.Null(result.Error);
        Assert.Equal("Hello Penguin", result.Result);
        // Loading the dll writes its full path to the day's log.
        Assert.Contains("Assembly " + instance.MainDir + "DoInTry.dll loaded !", instance.Log);
        // the custom code runs knowing it is in DoInMercatorInstance
        Assert.Equal("True", DoIn("DoInTry.Greeter", "Flag").Result);
    }

    [Fact]
    public void DoInMercatorInstanceErrorBranches()
    {
        // The empty Parameter is empty base64.
        var missingAssembly = instance.Request<DoInMercatorInstanceResult>(new DoInMercatorInstanceDescriptor
            { Assembly = "NoSuch", ClassName = "DoInTry.Greeter", MethodName = "Hello", Parameter = "" });
        // Each failure is answered in Error, in this order: missing assembly, unknown type, a type
        // with no parameterless constructor, no method taking one string, a method returning null,
        // and a method that throws.
        Assert.StartsWith("Loading assembly \"NoSuch\" : ", missingAssembly.Error);
        Assert.Equal("Type \"DoInTry.Nope\" not found in \"DoInTry\"!", DoIn("DoInTry.Nope", "Hello").Error);
        Assert.StartsWith("Creating instance of \"DoInTry.NoDefault\"  : ", DoIn("DoInTry.NoDefault", "Hello").Error);
        Assert.Equal("Method \"Nope\" with 1 string parameter not found in \"DoInTry.Greeter\"!", DoIn("DoInTry.Greeter", "Nope").Error);
        Assert.Equal("Method \"Nothing\" returned a null value!", DoIn("DoInTry.Greeter", "Nothing").Error);
        var failed = DoIn("DoInTry.Greeter", "Fail");
        Assert.StartsWith("Invoking method \"Fail\"  : ", failed.Error);
        // For a thrown exception, Error ends with a new line and the exception's message, and no
        // Result is set.
        Assert.EndsWith(Environment.NewLine + "boom", failed.Error);
        Assert.Null(failed.Result);
    }
}
