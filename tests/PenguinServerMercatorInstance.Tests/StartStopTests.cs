/*
 * Each test builds its own Instance, optionally seeded with SQL, starts it and checks its Log, its
 * exit code or the database. A start that fails returns false and leaves exit code 1. A started
 * instance stops after answering "OK" to DISPOSE, then exits with 0.
 */
namespace PenguinServerMercatorInstance.Tests;

public class StartStopTests
{
    [Fact]
    public void StartsThenDisposeAnswersOkAndEndsWithZero()
    {
        using var instance = new Instance("insert into SESSIONS (NOM) values ('ADM_1'),('ADM_2'),('ZED_1');");
        Assert.True(instance.Start(), instance.Output);
        Assert.Contains($"TCP socket is OK port on {instance.Port} !", instance.Log);
        // the start deletes the sessions of its user (ADMIN has id ADM), and finds the database's functions
        Assert.Equal("ZED_1", instance.Scalar("select group_concat(NOM) from SESSIONS"));
        Assert.Contains("Previous record of SuperUser \"ADMIN\" in table SESSIONS has been deleted!", instance.Log);
        Assert.DoesNotContain("Checking functions LIBTARGETSIG", instance.Log);
        Assert.Equal("OK", instance.Send("DISPOSE"));
        // Waits at most ten seconds for the process to end after DISPOSE.
        Assert.True(instance.Process.WaitForExit(10000));
        Assert.Equal(0, instance.Process.ExitCode);
    }

    [Fact]
    public void UnknownUserEndsWithoutListening()
    {
        using var instance = new Instance();
        Assert.False(instance.Start("NOBODY"));
        Assert.Equal(1, instance.Process.ExitCode);
        Assert.Contains("User \"NOBODY\" not found in USERS!", instance.Log);
    }

    [Fact]
    public void MissingMajuroEndsWithoutListening()
    {
        using var instance = new Instance(withMajuro: false);
        Assert.False(instance.Start());
        Assert.Equal(1, instance.Process.ExitCode);
        // The logged path is MainDir followed by the file name.
        Assert.Contains("File not found: " + instance.MainDir + "Mercator.majuro", instance.Log);
    }

    [Fact]
    public void StartsOnADossierWhoseDataFolderTheMainFoldersDossiersNames()
    {
        using var instance = new Instance("insert into CLI (C_ID,C_NOM) values ('ONLY','Only there');", withMajuro: false);
        File.WriteAllText(instance.MainDir + "Mercator.connection", "");
        // With pooling off, the connection is not kept open after the block, which leaves the file
        // free for the instance.
        using (var main = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + instance.MainDir + "mercator.db;Pooling=False"))
        {
            main.Open();
            using var command = main.CreateCommand();
            // Builds the main database from mercator.sql copied beside the tests, then maps
            // dossier D1 to this instance's DataDir.
            command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "mercator.sql")) + $"insert into DOSSIERS values ('D1','{instance.DataDir}');";
            command.ExecuteNonQuery();
        }
        // No DOSSIERS row exists for D9, so the start fails.
        Assert.False(instance.Start(dossier: "D9"));
        Assert.Equal(1, instance.Process.ExitCode);
        Assert.Contains("Getting rep_data from DOSSIERS: record not found", instance.Log);

        // The same Instance starts again with D1; reading the seeded ONLY row shows the data came
        // from the folder that DOSSIERS names.
        Assert.True(instance.Start(dossier: "D1"), instance.Output);
        var sig = instance.Request<SigInitResponseFromMarshalledMercator>(new SigInitRequestForMarshalledMercator
            { smodule = "CLI", idSig = "ONLY", idUser = "ADM", xaml = "<StackLayout><Entry Source=\"C_NOM\" /></StackLayout>", targetSigs = new() });
        Assert.Contains("<C_NOM>Only there</C_NOM>", sig.ret);
    }
}
