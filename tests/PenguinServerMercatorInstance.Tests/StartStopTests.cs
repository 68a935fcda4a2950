namespace PenguinServerMercatorInstance.Tests;

public class StartStopTests
{
    [Fact]
    public void StartsThenDisposeAnswersOkAndEndsWithZero()
    {
        using var instance = new Instance();
        Assert.True(instance.Start(), instance.Output);
        Assert.Contains($"TCP socket is OK port on {instance.Port} !", instance.Log);
        Assert.Equal("OK", instance.Send("DISPOSE"));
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
        Assert.Contains("File not found: " + instance.MainDir + "Mercator.majuro", instance.Log);
    }
}
