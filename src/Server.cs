using Duplicati.Library.Main;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.IO;
using Newtonsoft.Json;
using System.Security.Cryptography;

/// <summary>
/// TCP command listener: one request per connection, handled one at a time on the listening thread,
/// including the delegates it calls.
/// </summary>
public class Server
{
    /// <summary>
    /// Delegate for a request to the server. Can contain a return value and an argument
    /// </summary>
    public delegate string RequestDataArg_d(string arg);

    /// <summary>
    /// Delegate for a request with two arguments
    /// </summary>
    public delegate void Request2Arg_d(string arg,string arg2);

    /// <summary>
    /// Delegate for a request with a single arguments
    /// </summary>
    public delegate void RequestArg_d(string arg);

    /// <summary>
    /// Delegate for a request without argument that returns a string
    /// </summary>
    public delegate string RequestData_d();

    /// <summary>
    /// Delegate for a request without a return
    /// </summary>
    public delegate void Request_d();

    private TcpListener tcpListener;
    private Thread listenThread;

    private Request_d update;
    private Request_d backup;
    private Request2Arg_d restore;
    private RequestArg_d loadbackup;
    private RequestData_d getbackupsets;
    private RequestData_d getbackupentities;
    private RequestDataArg_d getentity;

    private int port;
    private bool running;
    private long lastTicks;

    private string publicKey;

    /// <summary>
    /// Creates a new Server instance that listens on port and accepts connections
    /// </summary>
    public Server(int port)
    {
        this.running = true;
        this.port = port;

        // Listens on all network interfaces, and the thread starts at once, so a request arriving
        // before the key and delegates are set finds them null.
        tcpListener = new TcpListener(IPAddress.Any, port);
        this.listenThread = new Thread(new ThreadStart(ListenForClients));
        this.listenThread.Start();
    }

    /// <summary>
    /// Stops the Server
    /// </summary>
    public void Stop()
    {
        // The polling loop notices this within its 500 ms sleep.
        running = false;
        tcpListener.Stop();
        // Update requests run on the listening thread, which then ends by itself
        if (Thread.CurrentThread != listenThread)
            listenThread.Join();
    }


    /// <summary>
    /// The a public key of a certificate to use to verify the authenticity of incoming requests
    /// Only incoming requests will be processed whose data has been signed with the corresponding
    /// keypair of the supplied public key
    /// </summary>
    public void SetPublicKey(string key)
    {
        publicKey = key;
    }

    /// <summary>
    /// Sets the delegate that is called incoming requests for updates
    /// </summary>
    public void SetUpdateRequestedDelegate(Request_d del)
    {
        update = del;
    }

    /// <summary>
    /// Sets the delegate that is called incoming requests for backups
    /// </summary>
    public void SetBackupRequestedDelegate(Request_d del)
    {
        backup = del;
    }

    /// <summary>
    /// Sets the delegate that is called incoming requests for restores
    /// </summary>
    public void SetRestoreRequestedDelegate(Request2Arg_d del)
    {
        restore = del;
    }

    /// <summary>
    /// Sets the delegate that is called incoming requests for loading a backup
    /// </summary>
    public void SetLoadBackupDelegate(RequestArg_d del)
    {
        loadbackup = del;
    }

    public void SetBackupSetsDelegate(RequestData_d del)
    {
        getbackupsets = del;
    }

    public void SetBackupEntitiesDelegate(RequestData_d del)
    {
        getbackupentities = del;
    }

    public void SetEntityDelegate(RequestDataArg_d del)
    {
        getentity = del;
    }

    public int GetPort()
    {
        return port;
    }

    private void ListenForClients()
    {
        this.tcpListener.Start();

        // One buffer is reused, and a request is taken from a single Read, so at most 4096 bytes
        // of it are seen.
        byte[] buffer = new byte[4096];

        while (running)
        {

            // Polling Pending instead of blocking in Accept lets the loop see running turn false.
            if (!tcpListener.Pending())
            {
                Thread.Sleep(500);
                continue;
            }

            TcpClient client = tcpListener.AcceptTcpClient();

            try
            {
                // The read timeout surfaces as an IOException, which the catch below handles.
                NetworkStream clientStream = client.GetStream();
                // A client that sends nothing is given up, so that the next one is served
                clientStream.ReadTimeout = 10000;
                StreamWriter writer = new StreamWriter(clientStream);
            

                int bytesRead = clientStream.Read(buffer, 0, buffer.Length);
                // The finally block still closes the client on continue.
                if (bytesRead == 0)
                    continue;

                // Lines are split on this platform's NewLine: first the command, then its
                // arguments, and last a Base64 signature over the lines before it rejoined with
                // NewLine. A sender must use the server's line ending.
                string[] recv = (new ASCIIEncoding()).GetString(buffer, 0, bytesRead).Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                string retval = "";

                bool verify = false;
                if (recv.Length > 0)
                {
                    // ping alone is accepted without a signature.
                    if (recv[0] == "ping")
                    {
                        Log.Do(LogLevel.Debug, "Ping received");
                        verify = true;
                    }
                    else
                    {
                        //Check the signature to verify the request's authenticity

                        if (publicKey == null)
                        {
                            Log.Do(LogLevel.Warning, "No public key set. Cannot execute command");
                        }
                        else
                        {
                            try
                            {
                                // publicKey holds RSA key XML; VerifyData checks a PKCS#1 v1.5
                                // signature over a SHA1 hash of the ASCII bytes.
                                RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
                                RSA.FromXmlString(publicKey);
                                string data = "";
                                for (int i = 0; i < recv.Length - 1; i++)
                                {
                                    if (i > 0)
                                        data += Environment.NewLine;
                                    data += recv[i];
                                }

                                if (RSA.VerifyData(Encoding.ASCII.GetBytes(data), new SHA1CryptoServiceProvider(), Convert.FromBase64String(recv[recv.Length - 1])))
                                {
                                    verify = true;
                                }
                                else
                                {
                                    Log.Do(LogLevel.Warning, "Cannot verify signature of package " + recv[0]);
                                }

                            }
                            catch (Exception x)
                            {
                                // Bad key XML or bad Base64 lands here and leaves verify false, so
                                // the client gets an empty reply.
                                Log.Do(LogLevel.Error, "Error using RSACryptoServiceProvider: " + x.Message);
                            }
                        }
                        Log.Do(LogLevel.Debug, recv[0] + " received. " + (verify ? "Successfully verified" : "Verification error"));
                    }
                }

                //Time check: Only process one request per second to limit server load:
                long tick = DateTime.Now.Ticks;
                // lastTicks starts at 0, so the first request is never delayed; any request, pings
                // and unverified ones included, within 2 seconds of the previous one waits 1
                // second.
                TimeSpan sinceLastRequest = new TimeSpan(tick - lastTicks);
                lastTicks = tick;
                if (sinceLastRequest.TotalSeconds < 2)
                    Thread.Sleep(1000); //Sorry, client. Wait a second, will you?

                // Unverified requests still get a reply line, which is empty.
                if (verify)
                {
                    switch (recv[0])
                    {
                        case "ping":
                            break;
                        // Runs synchronously on this thread; per Stop, the handler may call Stop,
                        // which then skips joining itself.
                        case "update":
                            if (update != null)
                                update();
                            break;
                        case "backup":
                            if (backup != null)
                                backup();
                            break;
                        // restore reads two argument lines and loadbackup reads one.
                        case "restore":
                            if (restore != null)
                                restore(recv[1], recv[2]);
                            break;
                        case "loadbackup":
                            if (loadbackup != null)
                                loadbackup(recv[1]);
                            break;
                        case "getbackupsets":
                            if (getbackupsets != null)
                                retval = getbackupsets();
                            break;
                        case "getbackupentities":
                            Console.WriteLine("Getting backup entities");
                            retval = getbackupentities();
                            break;
                        case "getentity":
                            Console.WriteLine("Getting entity {0}", recv[1]);
                            retval = getentity(recv[1]);
                            break;
                        default:
                            retval = "Invalid query: " + recv[0];
                            Console.WriteLine("Invalid query: " + recv[0]);
                            break;
                    }
                }

                // The reply is the delegate's string followed by this platform's line ending.
                writer.WriteLine(retval);
                writer.Flush();

                // Closing the writer also closes the network stream beneath it.
                writer.Close();
                clientStream.Close();
            }
            catch (Exception x) when (x is IOException || x is UnauthorizedAccessException)
            {
                // A client that went away or sent nothing, or a folder that can't be read, ends only its own request
                Log.Do(LogLevel.Warning, "Error handling request: " + x.Message);
            }
            finally
            {
                // Runs on every path, including continue and unhandled exceptions.
                client.Close();
            }
        }
    }
}
