/*
 * Builds a throwaway Mercator folder with a SQLite database, runs the built program on it the way
 * the Penguin server does, and talks to it over a loopback TCP socket. The constructor writes the
 * settings file, the schema and the seed, and reserves a port. Start launches the program on that
 * port and waits for its ready line. Answer puts a request's JSON in a named memory map and sends
 * the map name with a type name. Request reads the response back from the map that the OK answer
 * names. Dispose asks the program to end, kills it after ten seconds and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using MemoryMappedFile = PenguinServerMercatorInstance.MemoryMappedFile;

namespace PenguinServerMercatorInstance.Tests;

/// <summary>A Mercator folder in a temporary directory, and the built program running on it as the Penguin server starts it.</summary>
public sealed class Instance : IDisposable
{
    /// <summary>
    /// The trailing slash matters because every other path is built by plain concatenation onto
    /// Root.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("mercator").FullName + "/";
    public string MainDir => Root + "main/";
    public string DataDir => Root + "data/";
    /// <summary>
    /// The log file is named after the current day as yyyyMMdd, under LogFiles in Root.
    /// </summary>
    public string LogFile => Root + "LogFiles\\" + DateTime.Now.ToString("yyyyMMdd") + ".ilog";
    public string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
    public int Port { get; }
    public Process Process { get; private set; }
    public string Output => output.ToString();
    private readonly StringBuilder output = new();
    private Socket socket;

    /// <summary>Makes the folder: Mercator.majuro, the database from mercator.sql with the user ADM (ADMIN), and seed's own rows.</summary>
    public Instance(string seed = "", bool withMajuro = true)
    {
        Directory.CreateDirectory(MainDir);
        Directory.CreateDirectory(DataDir);
        if (withMajuro)
            File.WriteAllText(MainDir + "Mercator.majuro", $"[Mercator]\nrep_data={DataDir}\n");
        // The schema, user ADM named ADMIN with language E, and the seed run as one batch, so seed
        // rows can rely on both.
        Exec(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "mercator.sql")) + "insert into USERS (ID,NOM,LANGUE) values ('ADM','ADMIN','E');" + seed);
        // Port 0 lets the system pick a free loopback port. The listener is stopped at once so
        // that the program started in Start can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
    }

    public void Exec(string sql) => run(sql, command => command.ExecuteNonQuery());
    public object Scalar(string sql) => run(sql, command => command.ExecuteScalar());

    private T run<T>(string sql, Func<SqliteCommand, T> work)
    {
        // With pooling off, each call really closes the database file, which the program opens as
        // well.
        using var connection = new SqliteConnection("Data Source=" + DataDir + "mercator.db;Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return work(command);
    }

    /// <summary>Starts the program; true once it prints its OK line, false when it ends before.</summary>
    public bool Start(string user = "ADMIN", string dossier = "no_dossier")
    {
        // The arguments are passed in this order: mode "test", root, port, main folder, dossier,
        // user and password.
        var info = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "PenguinServerMercatorInstance.dll"),
            "test", Root, Port.ToString(), MainDir, dossier, user, "password" }) { RedirectStandardOutput = true };
        Process = Process.Start(info)!;
        // Every stdout line is kept in output so a failed Start can be reported with it. The loop
        // returns at the ready line and leaves the rest of stdout unread.
        for (string line; (line = Process.StandardOutput.ReadLine()) != null;)
        {
            output.AppendLine(line);
            if (line == $"TCP socket is OK port on {Port} !")
                return true;
        }
        // Stdout ended before the ready line, so the process is ending; this waits for it to
        // finish.
        Process.WaitForExit();
        return false;
    }

    /// <summary>Sends one message ended by "!" and returns the answer.</summary>
    public string Send(string message)
    {
        // One connection is opened on the first message and reused for every later message of this
        // instance.
        if (socket == null)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 60000 };
            socket.Connect(IPAddress.Loopback, Port);
        }
        // "!" ends a message. The answer is whatever a single Receive returns, at most 65536
        // bytes.
        socket.Send(Encoding.UTF8.GetBytes(message + "!"));
        var buffer = new byte[65536];
        return Encoding.UTF8.GetString(buffer, 0, socket.Receive(buffer));
    }

    /// <summary>The answer to a request whose JSON goes in a map, as the Penguin server sends it.</summary>
    public string Answer(object request, string typeName = null)
    {
        byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request));
        string mapName = Guid.NewGuid().ToString();
        // The map is sized exactly to the JSON and stays open until Send has returned the answer.
        using var map = MemoryMappedFile.CreateNew(mapName, json.Length);
        using (var stream = map.CreateViewStream())
            stream.Write(json);
        // The message is the map name, a pipe, then the type's full name; typeName replaces the
        // type name when a test needs an unknown one.
        return Send(mapName + "|" + (typeName ?? request.GetType().FullName));
    }

    /// <summary>The response object of a request, read from the answer's map.</summary>
    public T Request<T>(object request)
    {
        string answer = Answer(request);
        Assert.StartsWith("OK=", answer);
        // An answer reads "OK=", then the response map's name, then a pipe; the substring from
        // index 3 to the pipe is that name.
        using var map = MemoryMappedFile.OpenExisting(answer.Substring(3, answer.IndexOf('|') - 3));
        using var reader = new StreamReader(map.CreateViewStream(), Encoding.UTF8);
        // Trailing NUL characters are trimmed because the view can be longer than the JSON written
        // into it.
        return JsonConvert.DeserializeObject<T>(reader.ReadToEnd().TrimEnd('\0'))!;
    }

    public void Dispose()
    {
        if (Process != null && !Process.HasExited)
        {
            // DISPOSE asks the program to end. A failed send is ignored because the process is
            // killed anyway if it is still running after ten seconds.
            try { Send("DISPOSE"); } catch (Exception) { }
            if (!Process.WaitForExit(10000))
                Process.Kill(true);
        }
        socket?.Dispose();
        // Errors while deleting the folder are ignored.
        try { Directory.Delete(Root, true); } catch (Exception) { }
    }
}
