// Stand-in for the master server, which commands the agents: a plain program that speaks what the
// agent expects of it (SPackup.AskServer, SPackup.SendServer, Server.ListenForClients), for one agent.
//   serve PORT SETTINGS USER PASSWORD   answers HTTP on 127.0.0.1:PORT
//   send PORT COMMAND [ARG...]          sends a signed command to the agent on 127.0.0.1:PORT
// Its own RSA key (master.xml) and the registered agent's public key (agent.xml) stay in the current folder.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class Master
{
    public static int Main(string[] args)
    {
        RSA key = RSA.Create();
        if (File.Exists("master.xml"))
            key.FromXmlString(File.ReadAllText("master.xml"));
        else
        {
            key.KeySize = 2048;
            File.WriteAllText("master.xml", key.ToXmlString(true));
        }

        if (args.Length == 5 && args[0] == "serve")
        {
            Serve(key, args[1], args[2], args[3], args[4]);
            return 0;
        }
        if (args.Length >= 3 && args[0] == "send")
        {
            string data = String.Join(Environment.NewLine, args.Skip(2));
            byte[] request = Encoding.ASCII.GetBytes(data + Environment.NewLine + Sign(key, data));
            using TcpClient client = new TcpClient("127.0.0.1", Int32.Parse(args[1]));
            NetworkStream stream = client.GetStream();
            stream.Write(request, 0, request.Length);
            Console.Write(new StreamReader(stream, Encoding.ASCII).ReadToEnd());
            return 0;
        }
        Console.Error.WriteLine("usage: serve PORT SETTINGS USER PASSWORD | send PORT COMMAND [ARG...]");
        return 2;
    }

    private static void Serve(RSA key, string port, string settingsFile, string user, string password)
    {
        string address = "http://127.0.0.1:" + port + "/";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        Console.WriteLine("Master listening on " + address);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string action = context.Request.QueryString["action"];
            NameValueCollection values = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
            string answer;
            if (action == "getsettings")
            {
                if (!File.Exists("agent.xml"))
                    answer = "This server is not registered";
                else
                {
                    JObject settings = JObject.Parse(File.ReadAllText(settingsFile));
                    settings["MasterServer"] = address;
                    settings["ServerKey"] = key.ToXmlString(false);
                    answer = EncryptForAgent(key, settings.ToString(Formatting.None));
                }
            }
            else if (action == "registerserver")
            {
                if (!Verify(values["PublicKey"], values))
                    answer = "Invalid signature";
                else if (values["User"] != user || values["Password"] != password)
                    answer = "Invalid user or password";
                else
                {
                    File.WriteAllText("agent.xml", values["PublicKey"]);
                    Console.WriteLine("registerserver: " + values["Name"] + " (" + values["Comment"] + ")");
                    answer = key.ToXmlString(false);
                }
            }
            else if ((action == "savereport" || action == "saveloadedbackup") && File.Exists("agent.xml"))
            {
                if (!Verify(File.ReadAllText("agent.xml"), values))
                    answer = "Invalid signature";
                else
                {
                    values.Remove("Signature");
                    Console.WriteLine(action + ": " + JsonConvert.SerializeObject(values.AllKeys.ToDictionary(k => k, k => values[k])));
                    answer = "";
                }
            }
            else answer = "Unknown action: " + action;

            byte[] body = Encoding.ASCII.GetBytes(answer);
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    private static string Sign(RSA key, string data)
    {
        return Convert.ToBase64String(key.SignData(Encoding.ASCII.GetBytes(data), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
    }

    /// <summary>
    /// Checks the Signature over the other values, sorted and joined, as SPackup.SendServer signs them
    /// </summary>
    private static bool Verify(string publicKey, NameValueCollection values)
    {
        try
        {
            List<string> ordered = values.AllKeys.Where(k => k != "Signature").Select(k => values[k]).ToList();
            ordered.Sort();
            RSA agent = RSA.Create();
            agent.FromXmlString(publicKey);
            return agent.VerifyData(Encoding.ASCII.GetBytes(String.Concat(ordered)), Convert.FromBase64String(values["Signature"]),
                HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        }
        catch (Exception e) when (e is CryptographicException || e is FormatException || e is ArgumentNullException)
        {
            return false;
        }
    }

    /// <summary>
    /// The message and its signature, encrypted for the agent in pieces, a line of base64 each
    /// </summary>
    private static string EncryptForAgent(RSA key, string message)
    {
        RSA agent = RSA.Create();
        agent.FromXmlString(File.ReadAllText("agent.xml"));
        byte[] payload = Encoding.ASCII.GetBytes(message + Environment.NewLine + Sign(key, message));
        List<string> lines = new List<string>();
        for (int i = 0; i < payload.Length; i += 200)
            lines.Add(Convert.ToBase64String(agent.Encrypt(payload[i..Math.Min(i + 200, payload.Length)], RSAEncryptionPadding.Pkcs1)));
        return String.Join(Environment.NewLine, lines);
    }
}
