// Stand-in for the plant's MES server, which can't be had here. It listens on 127.0.0.1, takes one
// connection at a time, cuts what it reads into messages at _END_, and answers each with status 200 when
// the message is a JSON object with a device_id, a type of M, S, E or P and an info object, else 403.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class MesServer
    {
        private const string Ending = "_END_";
        private readonly TcpListener _Listener;
        private readonly List<string> _Messages = new List<string>();
        private System.Net.Sockets.TcpClient _Client;

        public MesServer(int port)
        {
            _Listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_Listener.LocalEndpoint).Port;
        public int Connections { get; private set; }
        public int Closed { get; private set; }

        public string[] Messages
        {
            get
            {
                lock (_Messages)
                {
                    return _Messages.ToArray();
                }
            }
        }

        public void Start()
        {
            _Listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _Listener.Stop();
            _Client?.Close();
        }

        private static int Check(string message)
        {
            try
            {
                var obj = JToken.Parse(message) as JObject;
                var type = obj?["type"]?.Type == JTokenType.String ? (string)obj["type"] : "";
                return obj?["device_id"] != null && type.Length == 1 && "MSEP".Contains(type) && obj["info"] is JObject ? 200 : 403;
            }
            catch (JsonException)
            {
                return 403;
            }
        }

        private void Listen()
        {
            while (true)
            {
                try
                {
                    _Client = _Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Connections++;
                Console.WriteLine("connected");
                try
                {
                    Serve(_Client.GetStream());
                }
                catch (Exception)
                {
                }
                _Client.Close();
                Closed++;
                Console.WriteLine("closed");
            }
        }

        private void Serve(NetworkStream stream)
        {
            var decoder = Encoding.UTF8.GetDecoder();
            var bytes = new byte[4096];
            var chars = new char[4096];
            var text = new StringBuilder();
            int count;
            while ((count = stream.Read(bytes, 0, bytes.Length)) > 0)
            {
                text.Append(chars, 0, decoder.GetChars(bytes, 0, count, chars, 0));
                int end;
                while ((end = text.ToString().IndexOf(Ending)) >= 0)
                {
                    var message = text.ToString(0, end);
                    text.Remove(0, end + Ending.Length);
                    var status = Check(message);
                    lock (_Messages)
                    {
                        _Messages.Add(message);
                    }
                    Console.WriteLine($"{status} {message}");
                    var reply = Encoding.UTF8.GetBytes("{\"status\":" + status + "}" + Ending);
                    stream.Write(reply, 0, reply.Length);
                }
            }
        }

        private static void Main(string[] args)
        {
            var server = new MesServer(int.Parse(args[0]));
            server.Start();
            Console.WriteLine($"listening on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
