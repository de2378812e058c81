// A plain stand-in for the management server (port 11350) and the monitoring server (port 11360),
// which can't be had. It answers ManagerSvc and PCAsstSvc from a data folder and records what it
// receives. Usage: mono Server.exe [data folder]   (default: the "data" folder next to Server.exe)
//   svclist.json  the SvcInfo list answered to "svclist"
//   release/      the files served by "filelist" and "file" (one folder per service)
//   monitor.json  {"version":"v2.1.8","statuses":{"<guid>":2}}, re-read at each request
//   eqpt.json     the EqptInfo list answered to "eqpt"
//   alarm.json    the AlarmInfo list answered to "alarm"
//   received.log  written: one line per upload, "action<TAB>pc_id<TAB>result"
// Wire: TCP, UTF-8 JSON, one request and one reply per connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    internal static class Program
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        private static string data;
        private static string release;

        // monitoring server state: registrations by guid
        private static readonly Dictionary<string, JObject> regs = new Dictionary<string, JObject>();
        private static int pc_counter = 0;
        private static readonly object log_lock = new object();

        private static void Main(string[] args)
        {
            data = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            release = Path.Combine(data, "release");
            Console.WriteLine($"data folder: {data}");

            Thread manager = Listen(11350, Manager);
            Thread monitor = Listen(11360, Monitor);
            manager.Join();
            monitor.Join();
        }

        private static Thread Listen(int port, Func<JObject, Socket, byte[]> handle)
        {
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Bind(new IPEndPoint(IPAddress.Any, port));
            listener.Listen(50);
            Console.WriteLine($"listening on 0.0.0.0:{port}");
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    Socket socket = listener.Accept();
                    new Thread(() => Serve(port, socket, handle)) { IsBackground = true }.Start();
                }
            });
            thread.Start();
            return thread;
        }

        private static void Serve(int port, Socket socket, Func<JObject, Socket, byte[]> handle)
        {
            try
            {
                string text = ReadRequest(socket);
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {port} {socket.RemoteEndPoint} {text}");
                JObject request = Parse(text) as JObject;
                byte[] reply = request == null ? null : handle(request, socket);
                if (reply != null) socket.Send(reply);
                else Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {port} no reply");
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {port} error: {e.Message}");
            }
            finally { socket.Close(); }
        }

        // The client sends once and does not close its side: read until the bytes parse as JSON.
        private static string ReadRequest(Socket socket)
        {
            socket.ReceiveTimeout = 5000;
            MemoryStream received = new MemoryStream();
            byte[] buffer = new byte[65536];
            try
            {
                while (true)
                {
                    int count = socket.Receive(buffer);
                    if (count == 0) break;
                    received.Write(buffer, 0, count);
                    if (Parse(Utf8.GetString(received.ToArray())) != null) break;
                }
            }
            catch (SocketException) { }
            return Utf8.GetString(received.ToArray());
        }

        private static JToken Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try { return JsonConvert.DeserializeObject<JToken>(text, Settings); }
            catch (JsonException) { return null; }
        }

        private static string Str(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            return token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
        }

        private static byte[] Reply(JObject reply) => Utf8.GetBytes(reply.ToString(Formatting.None));

        private static byte[] Transfer(JObject request, string result) =>
            Reply(new JObject { ["pc_id"] = request["pc_id"]?.DeepClone(), ["action"] = request["action"]?.DeepClone(), ["result"] = result });

        #region Management server (11350): svclist, filelist, file

        private static byte[] Manager(JObject request, Socket socket)
        {
            switch ((Str(request["action"]) ?? "").ToLowerInvariant())
            {
                case "svclist":
                    JToken svcs = Parse(File.ReadAllText(Path.Combine(data, "svclist.json")));
                    return Reply(new JObject { ["action"] = "svclist", ["svcs"] = svcs });
                case "filelist":
                    return Transfer(request, DirInfo(release, "/", "release").ToString(Formatting.None));
                case "file":
                    string file_path = Str(Parse(Str(request["result"]))?["file_path"]) ?? "";
                    string full = Path.GetFullPath(Path.Combine(release, file_path.TrimStart('/', '\\')));
                    string root = release.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (!full.StartsWith(root, StringComparison.Ordinal) || !File.Exists(full))
                    {
                        Console.WriteLine($"refused file {file_path}");
                        return null;
                    }
                    return File.ReadAllBytes(full);
                default:
                    return null;
            }
        }

        // DirInfo {dir_name, dir_path, files:[{file_name,file_size,file_path}], dirs:[DirInfo]};
        // paths are relative to release and start with "/", as ManagerSvc writes base_directory + path.
        private static JObject DirInfo(string full, string path, string name)
        {
            string prefix = path == "/" ? "" : path;
            JArray files = new JArray();
            foreach (string file in Directory.GetFiles(full).OrderBy(f => f, StringComparer.Ordinal))
            {
                string file_name = Path.GetFileName(file);
                files.Add(new JObject { ["file_name"] = file_name, ["file_size"] = new System.IO.FileInfo(file).Length, ["file_path"] = prefix + "/" + file_name });
            }
            JArray dirs = new JArray();
            foreach (string dir in Directory.GetDirectories(full).OrderBy(d => d, StringComparer.Ordinal))
            {
                string dir_name = Path.GetFileName(dir);
                dirs.Add(DirInfo(dir, prefix + "/" + dir_name, dir_name));
            }
            return new JObject { ["dir_name"] = name, ["dir_path"] = path, ["files"] = files, ["dirs"] = dirs };
        }

        #endregion

        #region Monitoring server (11360): reginfo, register, owreg, unregister, eqpt, alarm, uploads

        private static byte[] Monitor(JObject request, Socket socket)
        {
            string action = (Str(request["action"]) ?? "").ToLowerInvariant();
            string result = Str(request["result"]);
            switch (action)
            {
                case "reginfo":
                case "register":
                case "owreg":
                case "unregister":
                    JObject reg = Parse(result) as JObject ?? new JObject();
                    lock (regs) return Transfer(request, Registration(action, reg).ToString(Formatting.None));
                case "eqpt":
                    return Transfer(request, ReadList("eqpt.json"));
                case "alarm":
                    return Transfer(request, ReadList("alarm.json"));
                default:
                    string line = $"{Str(request["action"])}\t{Str(request["pc_id"])}\t{(result ?? "").Replace("\r", "").Replace("\n", " ")}\n";
                    lock (log_lock) File.AppendAllText(Path.Combine(data, "received.log"), line, Utf8);
                    return Transfer(request, "1");
            }
        }

        private static JObject Registration(string action, JObject reg)
        {
            string guid = Str(reg["guid"]) ?? "";
            string serial = Serial(reg);
            reg["serial_number"] = serial;
            switch (action)
            {
                case "reginfo":
                    {
                        JObject reply = regs.TryGetValue(guid, out JObject stored) ? (JObject)stored.DeepClone() : reg;
                        if (!regs.ContainsKey(guid)) reply["pc_id"] = null;
                        JObject monitor = Parse(ReadText("monitor.json")) as JObject ?? new JObject();
                        if (Str(monitor["version"]) != null) reply["version"] = Str(monitor["version"]);
                        JToken status = monitor["statuses"]?[guid];
                        reply["pc_status"] = status != null ? (int)status : (int?)reply["pc_status"] ?? 0;
                        return reply;
                    }
                case "register":
                case "owreg":
                    {
                        string holder = serial == "" ? null : regs.Where(r => r.Key != guid && Serial(r.Value) == serial).Select(r => r.Key).FirstOrDefault();
                        if (holder != null && action == "register")
                        {
                            reg["result"] = 0;
                            reg["message"] = $"serial number {serial} is registered to another PC";
                            return reg;
                        }
                        if (holder != null) regs.Remove(holder);
                        reg["pc_id"] = regs.TryGetValue(guid, out JObject stored) && Str(stored["pc_id"]) != null ? stored["pc_id"] : "PC" + (++pc_counter);
                        reg["result"] = 1;
                        reg["message"] = holder != null ? $"serial number {serial} taken over from another PC" : $"serial number {serial} registered";
                        regs[guid] = (JObject)reg.DeepClone();
                        return reg;
                    }
                default: // unregister
                    regs.Remove(guid);
                    reg["pc_id"] = null;
                    return reg;
            }
        }

        private static string Serial(JObject reg) => Str(reg["company_number"]) + Str(reg["pc_number"]);

        private static string ReadText(string name)
        {
            string path = Path.Combine(data, name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        private static string ReadList(string name) => (Parse(ReadText(name)) ?? new JArray()).ToString(Formatting.None);

        #endregion
    }
}
