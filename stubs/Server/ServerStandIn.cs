// Stand-in for the monitoring server that SylaRen reports to (wsdl_url = http://127.0.0.1:PORT/service.json/).
// It answers the JSON actions the client posts (BravilorAPI, BravilorAPIShared, Alerts, WhatsUpper), hands out
// whatsUp tasks from a queue and always refuses licences. Bound to 127.0.0.1 only.
// Usage: mono ServerStandIn.exe <port> <dataFile> <requestLogFile>
//   POST /admin/task    body: a WhatsUpResponse-shaped JSON; queued for whatsUp, answered with its taskId
//   GET  /download/<f>  serves file f from the data file's folder (the installer that updateClient names)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerStandIn
{
    static class Program
    {
        static JObject data;
        static string logFile, dataDir;
        static readonly Queue<JObject> tasks = new Queue<JObject>();
        static readonly Dictionary<string, JToken> registered = new Dictionary<string, JToken>();
        static int nextTaskId = 1;

        static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: ServerStandIn.exe <port> <dataFile> <requestLogFile>");
                Environment.Exit(2);
            }
            data = JObject.Parse(File.ReadAllText(args[1]));
            dataDir = Path.GetDirectoryName(Path.GetFullPath(args[1]));
            logFile = args[2];
            foreach (JObject t in data["tasks"] ?? new JArray())
                Enqueue(t);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Server stand-in listening on http://127.0.0.1:" + args[0] + "/service.json/");
            while (true)
            {
                var ctx = listener.GetContext();
                try { Handle(ctx); }
                catch (Exception ex) { Console.Error.WriteLine(ex); try { Send(ctx, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); } catch { } }
            }
        }

        static string Enqueue(JObject task)
        {
            task["taskId"] = (nextTaskId++).ToString();
            if (task["result"] == null) task["result"] = "OK";
            tasks.Enqueue(task);
            return (string)task["taskId"];
        }

        static void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath, method = ctx.Request.HttpMethod;
            string text = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            JToken body = null;
            try { body = text.Length > 0 ? JToken.Parse(text) : null; } catch (JsonException) { body = text; }
            string action = path.StartsWith("/service.json") ? path.Substring("/service.json".Length).Trim('/') : path;
            File.AppendAllText(logFile, new JObject { ["action"] = method == "GET" ? "GET " + path : action, ["body"] = body }.ToString(Formatting.None) + "\n");

            if (method == "GET" && path.StartsWith("/download/"))
            {
                string file = Path.Combine(dataDir, Path.GetFileName(path));
                if (File.Exists(file)) Send(ctx, 200, "application/octet-stream", File.ReadAllBytes(file));
                else Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                return;
            }
            if (method == "POST" && path == "/admin/task" && body is JObject task)
            {
                Json(ctx, new JObject { ["result"] = "OK", ["taskId"] = Enqueue(task) });
                return;
            }
            if (!path.StartsWith("/service.json"))
            {
                Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                return;
            }
            if (method == "GET" && action == "")
            {
                Send(ctx, 200, "text/plain", Encoding.UTF8.GetBytes("SylaRen server stand-in"));
                return;
            }
            JObject req = body as JObject ?? new JObject();
            string pwd = (string)req["password"]?["password"];
            if (string.IsNullOrEmpty(pwd))
                Json(ctx, new JObject { ["result"] = "NOPASSWORD" });
            else if (pwd != (string)data["password"])
                Json(ctx, new JObject { ["result"] = "Authentication error: wrong password" });
            else
            {
                JObject answer = Answer(action, req);
                if (answer == null) Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("unknown action"));
                else Json(ctx, answer);
            }
        }

        static string Mac(JToken device) => ((string)device["macAddress"] ?? "").Replace("-", "");

        /// <summary>Every licence is refused: status 0 for each device sent.</summary>
        static JObject Licenses(JArray devices)
        {
            var lic = new JObject();
            foreach (var d in devices)
                lic[Mac(d)] = new JObject { ["macAddress"] = d["macAddress"], ["ipAddress"] = d["ipAddress"], ["name"] = d["name"], ["status"] = 0, ["licenseTypesName"] = "Nincs licenc" };
            return lic;
        }

        static JObject Answer(string action, JObject req)
        {
            var ok = new JObject { ["result"] = "OK" };
            var devices = req["devices"] as JArray ?? new JArray();
            switch (action)
            {
                case "getDevices":
                {
                    foreach (var d in devices) registered[Mac(d)] = d;
                    var groupIds = new HashSet<long>();
                    var connections = new JArray();
                    foreach (string name in devices.Select(d => (string)d["name"]).Distinct())
                        if (data["connections"]?[name] is JArray ids)
                        {
                            connections.Add(new JObject { ["name"] = name, ["groupIds"] = ids });
                            foreach (long id in ids) groupIds.Add(id);
                        }
                    var dictionary = new JArray(data["dictionary"].Where(e => groupIds.Contains((long)e["oidGroupsId"])));
                    var typeIds = new HashSet<long>(dictionary.Select(e => (long)e["oidTypesId"]));
                    ok["groups"] = new JArray(data["groups"].Where(g => groupIds.Contains((long)g["id"])));
                    ok["dictionary"] = dictionary;
                    ok["types"] = new JArray(data["types"].Where(t => typeIds.Contains((long)t["id"])));
                    ok["connections"] = connections;
                    ok["deviceLicenses"] = Licenses(devices);
                    return ok;
                }
                case "syncDevices":
                    foreach (var d in devices) registered[Mac(d)] = d;
                    ok["macAddresses"] = new JArray(devices.Select(Mac));
                    ok["activeDevices"] = new JArray();
                    ok["deviceLicenses"] = Licenses(devices);
                    return ok;
                case "deviceToggle":
                    if ((bool?)req["monitored"] == true)
                        return new JObject { ["result"] = "LICENSE_REFUSED", ["error"] = "A szerver nem adott licencet az eszköz figyeléséhez." };
                    return ok;
                case "deviceDelete":
                    return registered.Remove(((string)req["macAddress"] ?? "").Replace("-", "")) ? ok : new JObject { ["result"] = "Error! Device not found!" };
                case "whatsUp":
                    return tasks.Count > 0 ? tasks.Dequeue() : new JObject { ["result"] = "OK", ["soapRequest"] = "none" };
                case "report":
                case "log":
                {
                    // The ids of the entries received, from whichever list the body carries them in.
                    var ids = req.Properties().Where(p => p.Name != "password" && p.Value is JArray)
                        .SelectMany(p => p.Value.OfType<JObject>()).Where(e => e["id"] != null).Select(e => e["id"]).ToList();
                    ok["saved"] = ids.Count;
                    ok["savedIds"] = new JArray(ids);
                    return ok;
                }
                case "updateClient":
                    ok["update"] = data["update"]["update"];
                    ok["version"] = data["update"]["version"];
                    ok["downloadUrl"] = data["update"]["downloadUrl"];
                    return ok;
                case "controllerData":
                case "alertReport":
                case "fullDump":
                case "notificationFromController":
                case "sayRoger":
                case "sayNegative":
                    return ok;
            }
            return null;
        }

        static void Json(HttpListenerContext ctx, JObject o) => Send(ctx, 200, "application/json", new UTF8Encoding(false).GetBytes(o.ToString(Formatting.None)));

        static void Send(HttpListenerContext ctx, int status, string type, byte[] bytes)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
