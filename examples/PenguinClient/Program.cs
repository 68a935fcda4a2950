// Does the Penguin server's part for one request: writes the request's JSON into a named map, sends "<map>|<type>!"
// to the instance, prints the answer line and, after "OK=", the response JSON read from the answer's map.
// Usage: dotnet run --project examples/PenguinClient -- <port> <request type full name> <json file>
using System.Net.Sockets;
using System.Text;
using PenguinServerMercatorInstance;

if (args.Length != 3)
{
    Console.Error.WriteLine("Usage: PenguinClient <port> <request type full name> <json file>");
    return 2;
}
byte[] request = File.ReadAllBytes(args[2]);
string mapName = Guid.NewGuid().ToString();
using var mapIn = MemoryMappedFile.CreateNew(mapName, request.Length);
using (var stream = mapIn.CreateViewStream())
    stream.Write(request);

using var client = new TcpClient("127.0.0.1", int.Parse(args[0]));
var socket = client.Client;
socket.Send(Encoding.UTF8.GetBytes(mapName + "|" + args[1] + "!"));
var buffer = new byte[65536];
string answer = Encoding.UTF8.GetString(buffer, 0, socket.Receive(buffer));
Console.WriteLine(answer);
if (!answer.StartsWith("OK="))
    return 1;

using var mapOut = MemoryMappedFile.OpenExisting(answer.Substring(3, answer.IndexOf('|') - 3));
using var reader = new StreamReader(mapOut.CreateViewStream(), Encoding.UTF8);
Console.WriteLine(reader.ReadToEnd().TrimEnd('\0'));
return 0;
