// Stand-in for the hotel's PMS web API, which can't be had here. A small HTTP server on
// 127.0.0.1 that takes the JSON the service posts and answers in the shapes its callers parse,
// from tables that it loads from pms-data.json and then keeps in memory. It prints one line for
// each request it took.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FensaVan.Stubs
{
    public class PmsServer
    {
        private readonly HttpListener listener = new HttpListener();
        private int nextId = 1;

        /// <summary>
        /// Users, Tokens, Config, Reservations and Tables, as loaded and as changed since.
        /// Lock it while reading it from another thread.
        /// </summary>
        public JObject Data { get; }

        public PmsServer(string url, string dataFile, string lockBrand)
        {
            Data = JObject.Parse(File.ReadAllText(dataFile));
            Data["Config"].First(c => (string)c["KEYSTR"] == "Lock Brand")["CURRENTVALUE"] = lockBrand;
            listener.Prefixes.Add(url);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (listener.IsListening)
                    {
                        var context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    // Stopped.
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Out of reach: it takes no requests until Start.</summary>
        public void Stop()
        {
            listener.Stop();
        }

        public JArray Table(string name)
        {
            var tables = (JObject)Data["Tables"];
            if (tables[name] == null)
                tables[name] = new JArray();
            return (JArray)tables[name];
        }

        private void Handle(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string token = (context.Request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
            int status = 200;
            string answer;
            lock (Data)
            {
                try
                {
                    JObject request = JObject.Parse(body);
                    if ((string)request["Action"] == "Login")
                        answer = Login(request);
                    else if (!Data["Tokens"].Any(t => (string)t == token))
                    {
                        status = 401;
                        answer = "LoginToken is invalid";
                    }
                    else
                        answer = Answer(request);
                }
                catch (JsonReaderException ex)
                {
                    status = 400;
                    answer = ex.Message;
                }
                catch (ArgumentException ex)
                {
                    status = 400;
                    answer = ex.Message;
                }
            }
            Console.WriteLine("PMS <- " + body.Replace("\r", "").Replace("\n", " ") + "\n    -> " + status + " " + answer);
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string Login(JObject request)
        {
            bool known = Data["Users"].Any(u => (string)u["Tenant"] == (string)request["Tenant"]
                && (string)u["Usercode"] == (string)request["Usercode"] && (string)u["Password"] == (string)request["Password"]);
            if (!known)
                return "{\"Success\":false}";
            string token = Guid.NewGuid().ToString("N");
            ((JArray)Data["Tokens"]).Add(token);
            return new JObject { ["Success"] = true, ["LoginToken"] = token }.ToString(Formatting.None);
        }

        private string Answer(JObject request)
        {
            string name = (string)request["Object"];
            switch ((string)request["Action"])
            {
                case "Select":
                    return Select(Table(name), request);
                case "Execute":
                    return Execute(name, (JObject)request["Parameters"]);
                case "Insert":
                    var row = (JObject)request["Row"].DeepClone();
                    row["ID"] = (nextId++).ToString();
                    Table(name).Add(row);
                    return row.ToString(Formatting.None);
                case "Update":
                    var changes = (JObject)request["Row"];
                    var stored = Table(name).FirstOrDefault(r => (string)r["ID"] == (string)changes["ID"]) as JObject;
                    if (stored == null)
                    {
                        stored = new JObject();
                        Table(name).Add(stored);
                    }
                    stored.Merge(changes);
                    return stored.ToString(Formatting.None);
                default:
                    throw new ArgumentException("Unknown Action: " + request["Action"]);
            }
        }

        private static string Select(JArray table, JObject request)
        {
            var rows = table.Where(r => request["Where"].All(w => (string)w["Operator"] == "="
                && (string)r[(string)w["Column"]] == (string)w["Value"])).ToList();
            int perPage = (int?)request["Paging"]?["ItemsPerPage"] ?? rows.Count;
            int page = (int?)request["Paging"]?["Current"] ?? 1;
            var resultSet = new JArray(rows.Skip((page - 1) * perPage).Take(perPage).Select(r =>
                new JObject(request["Select"].Select(c => new JProperty((string)c, r[(string)c])))));
            return new JObject { ["TotalCount"] = rows.Count, ["ResultSets"] = new JArray { resultSet } }.ToString(Formatting.None);
        }

        private string Execute(string procedure, JObject parameters)
        {
            JObject result;
            switch (procedure)
            {
                case "SP_READHOTELCONFIG":
                    var config = Data["Config"].FirstOrDefault(c => new[] { "HOTELID", "PROGNAME", "SECTIONSTR", "KEYSTR" }
                        .All(k => (string)c[k] == (string)parameters[k]));
                    result = new JObject { ["CURRENTVALUE"] = (string)config?["CURRENTVALUE"] ?? "" };
                    break;
                case "SP_RES_CREATEROOMCARD":
                    var cards = (JArray)Reservation((string)parameters["RESID"])["CARDS"];
                    if ((string)parameters["CARDNO"] == "")
                        cards.Clear();
                    else
                        cards.Add((string)parameters["CARDNO"]);
                    result = new JObject { ["SUCCESS"] = "1" };
                    break;
                case "SP_INTERFACE_CHECK_CARD_COUNT":
                    var reservation = Reservation((string)parameters["RESID"]);
                    bool allowed = reservation["CARDS"].Count() < (int)reservation["CARDLIMIT"];
                    result = new JObject { ["SUCCESS"] = allowed ? "1" : "0" };
                    break;
                default:
                    throw new ArgumentException("Unknown Object: " + procedure);
            }
            return new JArray { new JArray(result) }.ToString(Formatting.None);
        }

        /// <summary>
        /// A reservation that is not in the data has no cards and a limit of none.
        /// </summary>
        private JObject Reservation(string resId)
        {
            var reservations = (JObject)Data["Reservations"];
            if (reservations[resId] == null)
                reservations[resId] = new JObject { ["CARDLIMIT"] = 0, ["CARDS"] = new JArray() };
            return (JObject)reservations[resId];
        }
    }
}
