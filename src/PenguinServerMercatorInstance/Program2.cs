/*
 * Hosts one MarshalledMercator instance in its own process and serves it over TCP. Do copies the
 * positional arguments into Divers and initializes the instance. It then starts TcpServer and
 * waits until a DISPOSE command cancels the shared token; if either step fails, it disposes
 * everything and kills the process. A request names a memory-mapped file and a request type.
 * OnRead deserializes the JSON in that file to the matching method's parameter type, invokes the
 * method, writes the serialized result into a new memory-mapped file and replies with that file's
 * name. TimerKill kills the process 2500 ms after DISPOSE.
 */
using MercatorPenguinServer.MultiMain;
using MercatorClientServer;
using MercatorUi;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace PenguinServerMercatorInstance
{
    [Obfuscation(ApplyToMembers = true, Exclude = true)]
    public static class Program2
    {
        /// <summary>
        /// Assigned only when a DISPOSE command arrives; the timer it holds kills the process once
        /// it elapses.
        /// </summary>
        internal static TimerKill killTimer;
        /// <summary>
        /// Expects seven arguments: name, base path, TCP port, main directory, dossier or
        /// "no_dossier", user and password. A missing argument throws before the try block, and a
        /// non-numeric port throws FormatException from int.Parse.
        /// </summary>
        public static async Task Do(string[] args)
        {
            Divers.name = args[0];
            Divers.basePath = args[1];
            // Plain concatenation, so basePath must already end with a backslash for the log
            // folder to sit inside it.
            Divers.logDir = Divers.basePath + @"LogFiles\";
            Divers.tcpPort = int.Parse(args[2]);
            Divers.mainDir = args[3];
            // The literal "no_dossier" becomes null before it is passed to Init.
            Divers.dossier = (args[4] == "no_dossier" ? null : args[4]);
            // Fills the lookup that OnRead uses to map a request type name to a method, so it must
            // run before any client request is served.
            Divers.PopulateAllMethodsOfMarshalledMercatorWith1Parameter();

            string mercatorUser = args[5];
            string mercatorPassword = args[6];

            //Start
            bool instanceInitOk = false;
            Exception? initException = null;
            try
            {
                //Encoding (needed for some non-Us windows machines)
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                //Create instance
                Divers.mercatorInstance = new MarshalledMercator(Divers.mainDir);
                // A false return is turned into an exception so that both failure modes reach the
                // same catch block and leave instanceInitOk false.
                if (!Divers.mercatorInstance.Init(mercatorUser, mercatorPassword, Divers.dossier))
                    throw new ApplicationException("Init returned false!");

                instanceInitOk = true;
            }
            catch (Exception ex)
            {
                initException = ex;
                Divers.WebLog("Exception during Mercator instance init : " + initException.ToString());
            }

            TcpServer tcpServer = null;
            if (instanceInitOk)
                tcpServer = new TcpServer();

            // Task.Delay(-1) waits until OnRead cancels cancellationTokenSourceForClose;
            // SuppressThrowing lets Do return normally instead of throwing
            // OperationCanceledException. A failed Start also leads to the else branch, even
            // though the instance is initialized.
            if (instanceInitOk && tcpServer?.Start(Divers.tcpPort) == true)
            {
                //Wait forever
                await Task.Delay(-1, cancellationTokenSourceForClose.Token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
            else
            {
                // Each cleanup step has its own try so one failure does not skip the rest; Exit(1)
                // is reached only if Kill(true) did not end the process.
                try { Divers.mercatorInstance?.Dispose(); } catch { }
                try { Globals.Main?.Dispose(); } catch { }
                try { Process.GetCurrentProcess().Kill(true); } catch { }

                Environment.Exit(1);
            }
        }
        /// <summary>
        /// Shared by Do, which waits on it, and the DISPOSE branch of OnRead, which cancels it.
        /// </summary>
        internal static CancellationTokenSource cancellationTokenSourceForClose = new CancellationTokenSource();
    }
    internal class TcpServer
    {
        /// <summary>
        /// Result files are disposed 5000 ms after they are replaced or after the client closes;
        /// 1000 ms is the send timeout in milliseconds for the server socket.
        /// </summary>
        private const Int32 timeOutDispose = 5000, timeOutSocketSend = 1000;
        /// <summary>
        /// Stays null until Start succeeds; the DISPOSE command closes it.
        /// </summary>
        MercatorClientServer.Server? ox_server = null;
        internal Boolean Start(Int32 port)
        {
            //Start TCP server
            try
            {
                ox_server = new MercatorClientServer.Server(port, new MercatorClientServer.ClientEvent(ClientConnect));
                //Socket timeout (in milliseconds)
                ox_server.ServerSocket.SendTimeout = timeOutSocketSend;

                Divers.WebLog($"TCP socket is OK port on {port} !");
                Console.WriteLine($"TCP socket is OK port on {port} !");
                return true;
            }
            catch (Exception ex)
            {
                // Only the message is logged; the false result makes Do kill the process.
                Divers.WebLog($"TCP error on {port} : {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// Gère la connection au socket
        /// </summary>
        private Boolean ClientConnect(Server serv, ClientInfo new_client)
        {
            // Assumes an IP endpoint; any other endpoint type makes the cast throw.
            String new_clientIpAdress = ((System.Net.IPEndPoint)new_client.Socket.RemoteEndPoint!).Address.ToString();
            debugLog("Client connected from " + new_clientIpAdress + "(" + new_client.ID + ")");
            //Delimiter
            new_client.Delimiter = "!";
            new_client.OnClose += new ConnectionClosed(OnClose);
            new_client.OnRead += new ConnectionRead(OnRead);
            return true;
        }
        private void OnClose(ClientInfo ci)
        {
            // Removes the handlers added in ClientConnect; delegates with the same target and
            // method compare equal, so new delegate instances still remove them.
            ci.OnRead -= new ConnectionRead(OnRead);
            ci.OnClose -= new ConnectionClosed(OnClose);
            object previousResult = ci.Tag;
            // Tag holds this client's last result file, so disposing it is delayed rather than
            // done at once.
            if (previousResult is MemoryMappedFile mmfOut)
                Task.Delay(timeOutDispose).ContinueWith(t => { mmfOut?.Dispose(); });
            ci.Tag = null;
            debugLog("Closing client " + ci.ID);
        }
        private void OnRead(ClientInfo ci, String inInfo)
        {
            debugLog($"Socket command received for {ci.ID} : \"{inInfo}\" ");
            // DISPOSE releases Main, replies OK, closes the listener, arms the kill timer and then
            // releases the wait in Do.
            if (inInfo == "DISPOSE")
            {
                Globals.Main?.Dispose();
                Divers.WebLog("Instance has disposed MercatorUi.Main.");
                try { ci.Send("OK"); } catch {}
                //Stop TCP server
                try { ox_server?.Close(); } catch {}
                try { ox_server?.ServerSocket?.Dispose(); } catch { }
                //Kill timer
                Program2.killTimer = new TimerKill();
                Program2.cancellationTokenSourceForClose.Cancel();

            }
            else
            {
                // 13 is the length of "BillingClose|"; for example, "BillingClose|abc" yields
                // "abc". "BillingCloseAll..." does not match here because its thirteenth character
                // is 'A'.
                if (inInfo.StartsWith("BillingClose|"))
                {
                    string uniqueIdForExtApp = inInfo.Substring(13);
                    ci.Send(Divers.mercatorInstance!.BillingClose(uniqueIdForExtApp));
                }
                else if (inInfo.StartsWith("BillingCloseAllEnginesOpenOnThisDevice|"))
                {
                    // 39 is the length of "BillingCloseAllEnginesOpenOnThisDevice|".
                    string deviceId = inInfo.Substring(39);

                    Divers.mercatorInstance!.BillingCloseAllEnginesOpenOnThisDevice(deviceId);

                    ci.Send("OK");
                }
                else if (!inInfo.Contains("|"))
                    ci.Send("ERROR=" + "Received message does not contains a pipe !");
                else
                {
                    // Generic form is "mmfName|TypeName"; any further pipe-separated fields are
                    // ignored.
                    string mmfName = inInfo.Split('|')[0], requestTypeName = inInfo.Split('|')[1];
                    try
                    {
                        //Get inObjectJson from memory
                        string inObjectJson;
                        // The client must create the named file before sending; otherwise
                        // OpenExisting throws and the catch replies with ERROR=.
                        using (MemoryMappedFile mmfIn = MemoryMappedFile.OpenExisting(mmfName))
                        using (MemoryMappedViewStream accessorIn = mmfIn.CreateViewStream())
                        using (BinaryReader readerIn = new BinaryReader(accessorIn))
                        {
                            Byte[] buffer = readerIn.ReadBytes((Int32)accessorIn.Length);
                            inObjectJson = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
                        }

                        //Method infos
                        if (!Divers.allMethodsOfMarshalledMercatorWith1Parameter.ContainsKey(requestTypeName))
                        {
                            ci.Send("ERROR=" + "Method not found in MarshalledMercator for type \"" + requestTypeName + @""" !");
                            return;
                        }

                        MethodInfo mi = Divers.allMethodsOfMarshalledMercatorWith1Parameter[requestTypeName];

                        //Invoke command
                        object inObject = MercatorApi.Api.JsonConvertDeserializeObject(inObjectJson, mi.GetParameters().Select(p => p.ParameterType).First())!;
                        // Exceptions thrown by the method arrive wrapped by Invoke, which is why
                        // the catch also reports InnerException.
                        Object returnObject = mi.Invoke(Divers.mercatorInstance, new[] { inObject })!;

                        //Return result to memory
                        string mmfOutName = System.Guid.NewGuid().ToString();
                        Byte[] returnByteArray = Encoding.UTF8.GetBytes(MercatorApi.Api.JsonConvertSerializeObject(returnObject)!);
                        // Capacity equals the payload byte count, so the client gets the exact
                        // serialized length.
                        MemoryMappedFile mmfOut = MemoryMappedFile.CreateNew(mmfOutName, returnByteArray.Length);
                        object? previousResult = ci.Tag;
                        // Only one result per client is kept; the replaced file is disposed after
                        // timeOutDispose.
                        if (previousResult is MemoryMappedFile mmfOutPrevious)
                            Task.Delay(timeOutDispose).ContinueWith(t => { mmfOutPrevious?.Dispose(); });
                        ci.Tag = mmfOut;
                        using (MemoryMappedViewStream accessor = mmfOut.CreateViewStream())
                        using (BinaryWriter writer = new BinaryWriter(accessor))
                        {
                            writer.Write(returnByteArray);
                        }

                        debugLog(@"TcpServer sends : OK=" + mmfOutName + "|" + returnObject.GetType());
                        // The reply has the form "OK=<guid>|<full type name>" and tells the client
                        // which file to open and what type to read.
                        ci.Send("OK=" + mmfOutName + "|" + returnObject.GetType());
                    }
                    catch (Exception ex)
                    {
                        debugLog(@"TcpServer : " + ex.ToString() + (ex.InnerException != null ? "\r\n" + ex.InnerException?.ToString() : ""));
                        // The send is not wrapped in its own try, so a failed send propagates out
                        // of OnRead.
                        ci.Send("ERROR=" + ex.Message + (ex.InnerException != null ? "\r\n" + ex.InnerException.Message : ""));
                    }
                }
            }
        }
        /// <summary>
        /// The body is empty, so every debugLog call produces no output.
        /// </summary>
        private void debugLog(string msg)
        {
        }
    }
    internal class TimerKill : System.Timers.Timer
    {
        internal TimerKill()
        {
            // With AutoReset false it fires once, and Start in the constructor means that creating
            // a TimerKill arms it.
            this.AutoReset = false;
            this.Elapsed += TimerKill_Elapsed;
            this.Interval = 2500;
            this.Start();
        }

        private void TimerKill_Elapsed(object sender, ElapsedEventArgs e)
        {
            //Kill process
            try { Divers.WebLog("Killing hanged process..."); } catch { }
            try { System.Diagnostics.Process.GetCurrentProcess().Kill(true); } catch { }
        }
    }
}
