/*
 * Runs a Windows service that connects a local WebSocket endpoint to a door-lock driver and a
 * remote HTTP API. OnStart reads credentials from a text file and asks the API for the encoder's
 * address. It then starts a WebSocket server on the loopback interface and loads the driver class
 * named in configuration, handing it the connection details and a shared PostData dictionary.
 * Incoming WebSocket messages are routed to the driver's card commands through the static
 * zentatorDoorLock. Entries the driver puts in PostData are posted to the API by a background loop
 * every two seconds and by a timer every minute; both hold postLock, so they never post at the
 * same time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using FensaVan.Models;
using System.Net;
using System.IO;
using FensaVan;
using WebSocketSharp.Server;
using WebSocketSharp;
using System.Net.Sockets;
using System.Timers;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace FensaVan
{
    public class Service1 : ServiceBase
    {
        public string Path;
        /// <summary>
        /// Event source name; the constructor registers it under LogName if it does not exist yet.
        /// </summary>
        public string EventLogName = "ZentatorWebDoorLockServiceLog";
        public string LogName = "ZentatorWebDoorLockLog";
        private EventLog eventLog;
        /// <summary>
        /// Event id for the entries that pass one; it is incremented after each use.
        /// </summary>
        private int eventId = 1;
        public Socket listen;
        /// <summary>
        /// Default API base URL, replaced in the constructor when the ENDPOINTURL app setting is
        /// present.
        /// </summary>
        public string ENDPOINTURL { get; set; } = "https://api.pmsservice.example";
        public string  CREDENTIALSPATH { get; private set; } = @"C:\ZentatorWebDoorlockService\Credentials.txt";
        DoorLockBase DoorLockBase;
        /// <summary>
        /// Static so that each WsDoorLock instance, which websocket-sharp creates per connection,
        /// reaches the same driver that OnStart built.
        /// </summary>
        public static IZentatorDoorLock zentatorDoorLock;
        private string HotelId;
        private string UserCode;
        private string Password;
        private string loginToken;
        private string deviceId;
        private string ClassName;
        private string Ip;
        private string Port;
        private string encoderAdress;
        public bool ServiceStart = false;
        /// <summary>
        /// Pending API request bodies keyed by whatever the driver chooses; the driver receives
        /// this same dictionary, and entries are removed only after a successful post.
        /// </summary>
        public Dictionary<string, string> PostData;
        // Held while PostData is posted, so that OnTimer and AddLog never post the same entry.
        private readonly object postLock = new object();
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent runs first so that ServiceName and the container exist before the
        /// settings and the event log are set up.
        /// </summary>
        public Service1()
        {
            InitializeComponent();
            // AppSettings returns null for a missing key, so the ?? keeps the default; a key
            // present with an empty value replaces it with "".
            ENDPOINTURL = System.Configuration.ConfigurationManager.AppSettings["ENDPOINTURL"] ?? ENDPOINTURL;
            CREDENTIALSPATH = System.Configuration.ConfigurationManager.AppSettings["CREDENTIALSPATH"] ?? CREDENTIALSPATH;

            eventLog = new System.Diagnostics.EventLog();
            // The source is created only once per machine. Creating one needs administrative
            // rights, which the installer gives by running the service as LocalSystem.
            if (!System.Diagnostics.EventLog.SourceExists(EventLogName))
            {
                System.Diagnostics.EventLog.CreateEventSource(EventLogName, LogName);
            }
            eventLog.Source = EventLogName;
            eventLog.Log = LogName;
        }

        /// <summary>
        /// Reads the stored credentials without contacting the server. It returns true when the
        /// file exists and can be read, and false when the file is missing or reading throws. It
        /// always creates DoorLockBase first, which later code relies on.
        /// </summary>
        public bool login()
        {
            try
            {
                if (DoorLockBase == null)
                {
                    DoorLockBase = new DoorLockBase();
                }

                DoorLockBase.eventLog = this.eventLog;
                if (File.Exists(CREDENTIALSPATH))
                {
                    // Splitting on '\n' leaves a trailing '\r' on CRLF lines, which the Replace
                    // calls below strip.
                    string[] allLines = File.ReadAllText(CREDENTIALSPATH).Split('\n');
                    // A missing line becomes "" through FirstOrDefault. For example, the file
                    // "H1\r\nU 1\r\n" gives HotelId "H1", UserCode "U1" and empty Password and
                    // deviceId.
                    HotelId = (allLines.FirstOrDefault() ?? "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
                    UserCode = (allLines.Skip(1).FirstOrDefault() ?? "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
                    Password = (allLines.Skip(2).FirstOrDefault() ?? "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
                    deviceId = (allLines.Skip(3).FirstOrDefault() ?? "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
                    loginToken = (allLines.Skip(6).FirstOrDefault() ?? "").Replace("\n", "").Replace("\r", "");
                }
                else
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                eventLog.WriteEntry("Login olurken bir hata oluştu. Lütfen bildiriniz. Hata detayı: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The order matters here: credentials first, then the encoder lookup (which needs the
        /// token), then the lock class name, the WebSocket server, the timer, the driver, and
        /// finally the posting loop. Any failure logs an entry and stops the remaining steps.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                //Sistemde servisin çalıştığına dair log ekleniyor
                eventLog.WriteEntry("Servis başlatıldı.");

                bool checkLogin = login();
                eventLog.WriteEntry("Login: " + checkLogin.ToString());

                // login has created DoorLockBase even when the credentials file is missing, so
                // this assignment does not see a null.
                DoorLockBase.loginToken = this.loginToken;
                // Only whether a token exists is logged, never its value.
                eventLog.WriteEntry("Token: " + (string.IsNullOrEmpty(loginToken) ? "" : "***"));

                DoorLockBase.ENDPOINTURL = ENDPOINTURL;

                eventLog.WriteEntry("deviceId: " + deviceId);
                // When the credentials file is missing, nothing is started and the service stays
                // running but idle.
                if (checkLogin)
                {
                    if (!string.IsNullOrEmpty(deviceId))
                        encoderAdress = GetEncoderIp(deviceId);

                    if (!string.IsNullOrEmpty(encoderAdress))
                    {
                        var resultEncoderAdressSplit = encoderAdress.Split(':');
                        if (resultEncoderAdressSplit != null)
                        {
                            if (resultEncoderAdressSplit.Count() > 1)
                                if (!string.IsNullOrEmpty(resultEncoderAdressSplit[0]) && !string.IsNullOrEmpty(resultEncoderAdressSplit[1]))
                                {
                                    Ip = resultEncoderAdressSplit[0];
                                    Port = resultEncoderAdressSplit[1];
                                }
                        }
                    }

                    eventLog.WriteEntry("DeviceId: " + deviceId + " Ip: " + Ip + " Port: " + Port);

                    // The lock brand is looked up by HotelId; a null result stops startup before
                    // the server or driver exist.
                    ClassName = DoorLockBase.ReadExeIni(HotelId, "EASYPMS", "DOORLOCK", "Lock Brand", "", null);
                    eventLog.WriteEntry("Class Name: " + ClassName);
                    if (ClassName == null)
                    {
                        eventLog.WriteEntry("ClassName dolu olmalıdır!!!");
                        return;
                    }

                    // The server runs before the driver is created below, so OnOpen and OnMessage
                    // depend on zentatorDoorLock having been assigned by the time a client uses
                    // it.
                    bool serverStart = DoorLockWebSocketServerStart();
                    if (!serverStart)
                    {
                        eventLog.WriteEntry("Server başlatılamadı!");
                        return;
                    }

                    var t = new System.Timers.Timer();
                    // 60000 ms, so OnTimer runs once a minute. The timer is held only by this
                    // local variable.
                    t.Interval = (60000);
                    t.Elapsed += new ElapsedEventHandler(this.OnTimer);
                    t.Start();

                    // Created after the timer starts; OnTimer checks PostData for null, so a tick
                    // before this line does nothing.
                    PostData = new Dictionary<string, string>();

                    // Type.GetType searches this assembly and mscorlib for the name. An unknown
                    // brand gives null, CreateInstance then throws, and the catch below logs it
                    // after the server and timer are already running.
                    Type type = Type.GetType("FensaVan.Models." + ClassName);
                    zentatorDoorLock = (IZentatorDoorLock)Activator.CreateInstance(type);
                    zentatorDoorLock.EncoderId = deviceId;
                    zentatorDoorLock.IpAdress = Ip;
                    zentatorDoorLock.Port = Port;

                    zentatorDoorLock.HotelId = HotelId;
                    zentatorDoorLock.UserCode = UserCode;
                    zentatorDoorLock.Password = Password;
                    zentatorDoorLock.ENDPOINTURL = ENDPOINTURL;
                    zentatorDoorLock.loginToken = loginToken;
                    // The driver and this service share one dictionary instance, which is how the
                    // driver's results reach the posting loops.
                    zentatorDoorLock.PostData = PostData;
                    zentatorDoorLock.Connect();

                    // Password and token are masked in the log.
                    eventLog.WriteEntry("EncoderId: " + zentatorDoorLock.EncoderId + "\r\nIpAdress: " + zentatorDoorLock.IpAdress +
                       "\r\nPort: " + zentatorDoorLock.Port + "\r\nHotelId: "+ zentatorDoorLock.HotelId + "\r\nUserCode: " +
                       zentatorDoorLock.UserCode + "\r\nPassword: ***" + "\r\nENDPOINTURL: " +
                       zentatorDoorLock.ENDPOINTURL + "\r\nloginToken: ***" + "\r\n");

                    Dictionary<string, string> httpHeaders = new Dictionary<string, string>();
                    httpHeaders.Add("Authorization", "Bearer " + loginToken);
                    zentatorDoorLock.httpHeaders = httpHeaders;


                    // AddLog never returns, so this task occupies a thread-pool thread for the
                    // life of the process.
                    var addLogTask = new Task(() => { AddLog(); });
                    addLogTask.Start();
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the service is not stopped, so it keeps running in
                // whatever state it reached.
                eventLog.WriteEntry("OnStart Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles the /WsDoorLock path. Each connection gets its own instance, so all real work
        /// goes through the static Service1.zentatorDoorLock; the instance's own fields keep
        /// nothing between messages.
        /// </summary>
        public class WsDoorLock : WebSocketBehavior
        {
            private TcpClient client;
            private string EventLogName = "ZentatorWebDoorLockServiceLog";
            private string LogName = "ZentatorWebDoorLockLog";
            private object txtLog;
            private string loginToken;
            private EventLog doorLockeventLog;
            private string userName;
            public string ENDPOINTURL { get;private set; } = "https://api.pmsservice.example";
            public string CREDENTIALSPATH { get; private set; } = @"C:\ZentatorWebDoorlockService\Credentials.txt";
            public string DeviceId { get; private set; }
            public string ServerIp { get; private set; }
            public string ServerPort { get; private set; }
            public string HotelId { get; private set; }
            public string UserCode { get; private set; }
            public string Password { get; private set; }
            public string userPassword { get; set; }
            public string deviceId { get; set; }
            public string EndPointUrl { get; set; }
            public string exeFileName { get; set; }

            DoorLockBase DoorLockBase;

            protected override void OnMessage(MessageEventArgs e)
            {
                JObject resultObj = null;
                
                try
                {
                    // The session manager is handed to the driver on every message, so the driver
                    // can reply to clients; Broadcast sends to every connected session, not only
                    // the sender.
                    Service1.zentatorDoorLock.webSocketSession = this.Sessions;
                    if (!string.IsNullOrEmpty(e.Data))
                    {                        
                        string resRoomNo = "", cmdType = ""; int rowIndex = 0;
                        var mydata = e.Data;
                        if (mydata.Count() == 0)
                        {
                            Sessions.Broadcast("Invalid Request");
                            return;
                        }
                        else
                        {
                            if (resultObj == null)
                            {
                                resultObj = new JObject();
                            }

                            // JObject.Parse throws on invalid JSON or a top-level array, and the
                            // catch broadcasts the parser's message.
                            resultObj = JObject.Parse(mydata);
                        }
                        
                        if (resultObj == null)
                        {
                            Sessions.Broadcast("Invalid Request");
                            return;
                        }
                        else
                        {
                            if (resultObj.Count == 0)
                            {
                                Sessions.Broadcast("Invalid Request");
                                return;
                            }
                        }

                        // The command is expected in the first row of the first result set, for
                        // example
                        // {"ResultSets":[[{"CMDTYPE":"CIN","MODELNAME":"101","ENCODERADDRESS":"..."}]]}.
                        // A missing field makes the indexer return null, and the resulting
                        // ToString call throws into the catch.
                        cmdType = resultObj["ResultSets"][0][0]["CMDTYPE"].ToString();
                        resRoomNo = resultObj["ResultSets"][0][0]["MODELNAME"].ToString();
                        string MyWSAddress = resultObj["ResultSets"][0][0]["ENCODERADDRESS"].ToString();

                        // rowIndex is always 0 here, so only the first row is passed on as the one
                        // to act on.
                        if (cmdType == "CIN")
                        {
                            Service1.zentatorDoorLock.CardWrite(resultObj, rowIndex, false);
                        }

                        else if (cmdType == "COPYCARD")
                        {
                            Service1.zentatorDoorLock.CardCopy(resultObj, rowIndex);
                        }

                        else if (cmdType == "READCARD")
                        {
                            Service1.zentatorDoorLock.CardRead(resultObj, rowIndex);
                        }

                        else if (cmdType == "DELETECARD")
                        {
                            Service1.zentatorDoorLock.CardDelete(resultObj, rowIndex);
                        }

                        else
                        {
                            Sessions.Broadcast("Invalid Action");
                        }
                    }
                    else
                    {
                        // An empty frame ends up here, since the IsNullOrEmpty check comes first.
                        Sessions.Broadcast("Invalid Command");
                    }

                }
                catch (Exception er)
                {
                    // Any exception, including one from the driver, is sent to all clients as
                    // plain text instead of a JSON reply.
                    Sessions.Broadcast(er.Message);
                }
            }

            protected override void OnClose(CloseEventArgs e)
            {
            }

            /// <summary>
            /// The session manager is passed on connect as well, so the driver can broadcast before
            /// the first message arrives.
            /// </summary>
            protected override void OnOpen()
            {
                Service1.zentatorDoorLock.webSocketSession = this.Sessions;
            }
        }


        public bool DoorLockWebSocketServerStart()
        {
            string ipAddress = "127.0.0.1";
            string port = "8019";
            string url = "ws://" + ipAddress + ":" + port;
            WebSocketServer wssv = null;

            try
            {
                wssv = new WebSocketServer(url);
                wssv.AddWebSocketService<WsDoorLock>("/WsDoorLock");
                wssv.Start();

                eventLog.WriteEntry("WebSocket Server Başlatıldı. Port: " + port + " WsUrl : " + url, EventLogEntryType.Information, eventId++);
                return true;
            }
            catch (Exception exception)
            {
                eventLog.WriteEntry("WebSocket server başlatılırken hata ile karşılaşıldı. Hata detayı: " + exception.Message + " WebSocket Url: " + url, EventLogEntryType.Error, eventId++);
                return false;
            }
        }

        /// <summary>
        /// Asks the API for the HOTEL_ENCODER_DEVICE row matching HotelId and encoderId and returns
        /// its IPADRESS value, or null when the id is empty or TotalCount is 0. Exceptions from the
        /// post or from parsing propagate to OnStart.
        /// </summary>
        public string GetEncoderIp(string encoderId)
        {
            if (string.IsNullOrEmpty(encoderId))
            {
                return null;
            }

            string encoderIpAddress = "";
            if (DoorLockBase == null)
            {
                DoorLockBase = new DoorLockBase();
                DoorLockBase.ENDPOINTURL = this.ENDPOINTURL;
                DoorLockBase.loginToken = this.loginToken;
                DoorLockBase.eventLog = eventLog;
            }

            // The token and URL are copied again on every call, because DoorLockBase may have been
            // created earlier with different values.
            DoorLockBase.ENDPOINTURL = this.ENDPOINTURL;
            DoorLockBase.loginToken = this.loginToken;
            DoorLockBase.eventLog = eventLog;
            eventLog.WriteEntry("Post atılıyor...  HotelId: " + this.HotelId + " ENDPOINTURL: " + ENDPOINTURL);
            Dictionary<string, string> httpHeaders = new Dictionary<string, string>();
            httpHeaders.Add("Authorization", "Bearer " + this.loginToken);
            // JsonConvert.ToString quotes and escapes both values, so they are inserted into the
            // request body as JSON string literals.
            string result = DoorLockBase.post(@"{
              ""Action"":""Select"",
              ""Object"":""HOTEL_ENCODER_DEVICE"",
              ""Select"":[""ID"",""IPADRESS""],
              ""Where"": [{ ""Column"":""HOTELID"", ""Operator"":""="" , ""Value"": " + JsonConvert.ToString(this.HotelId.ToString()) + @" },{ ""Column"":""ENCODERID"", ""Operator"":""="" , ""Value"": " + JsonConvert.ToString(encoderId) + @" }],
              ""Paging"":{""Current"":1,""ItemsPerPage"":50},
              ""TotalCount"": true}", httpHeaders, "", "application/json");

            eventLog.WriteEntry("device result: " + result);

            JObject realresult = JObject.Parse(result);
            if (realresult == null)
            {
                return null;
            }
            else
            {
                if (realresult.Count == 0)
                {
                    return null;
                }
                else
                {
                    var total = realresult["TotalCount"];
                    // A missing TotalCount makes this cast throw instead of returning null.
                    if ((int)total == 0)
                    {
                        return null;
                    }
                    else
                    {
                        // Only the first match is used; for example, TotalCount 2 still returns
                        // the IPADRESS of row [0][0].
                        encoderIpAddress = realresult["ResultSets"][0][0]["IPADRESS"].ToString();
                        return encoderIpAddress;
                    }
                }
            }
        }

        /// <summary>
        /// A once-a-minute retry pass over PostData that also writes a status entry on every tick,
        /// even if posting failed.
        /// </summary>
        public void OnTimer(object sender, ElapsedEventArgs args)
        {
            Dictionary<string, string> httpHeaders = new Dictionary<string, string>();
            httpHeaders.Add("Authorization", "Bearer " + this.loginToken);
            try
            {
                try
                {
                    if (PostData != null)
                    {
                        if (PostData.Count() > 0)
                        {
                            // OnStart's login normally creates DoorLockBase already; this branch
                            // covers the case where it is still null and fills it from the stored
                            // credentials.
                            if (DoorLockBase == null)
                            {
                                DoorLockBase = new DoorLockBase();
                                DoorLockBase.loginToken = this.loginToken;
                                if (string.IsNullOrEmpty(DoorLockBase.loginToken))
                                {
                                    DoorLockBase.HotelId = this.HotelId;
                                    DoorLockBase.UserCode = this.UserCode;
                                    DoorLockBase.Password = this.Password;
                                    DoorLockBase.ENDPOINTURL = this.ENDPOINTURL;
                                    login();
                                    DoorLockBase.loginToken = this.loginToken;
                                }
                            }

                            // Holding postLock while AddLog runs its pass prevents both loops from
                            // posting the same entry twice.
                            lock (postLock)
                            foreach (var pos in Pending())
                            {
                                try
                                {
                                    DoorLockBase.post(pos.Value, httpHeaders, "", "application/json");
                                    // Each post is followed by a 100 ms pause, so posting 10
                                    // entries takes at least one second while postLock is held.
                                    Thread.Sleep(100);
                                    // An entry is removed only after post returns; if post throws,
                                    // this line is skipped and the entry stays for the next pass.
                                    lock (PostData) PostData.Remove(pos.Key);
                                }
                                catch (Exception er)
                                {
                                    // Not posted: it stays in PostData for the next pass.
                                }
                            }
                        }
                    }
                }
                catch (Exception er)
                {
                }

                eventLog.WriteEntry("Servis durumu: Aktif.", EventLogEntryType.Information, eventId++);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Runs forever on the task started by OnStart. Each pass posts whatever is pending, then
        /// waits two seconds; exceptions inside a pass are swallowed so that the loop continues.
        /// </summary>
        public void AddLog()
        {
            eventLog.WriteEntry("AddLog Start");
            Dictionary<string, string> httpHeaders = new Dictionary<string, string>();
            httpHeaders.Add("Authorization", "Bearer " + this.loginToken);
            try
            {
                while (true)
                {
                    try
                    {
                        // PostData is taken again from the driver on every pass, so a dictionary
                        // the driver replaces is picked up here and by OnTimer.
                        PostData = zentatorDoorLock.PostData;

                        
                        if (PostData != null)
                        {
                            if (PostData.Count() > 0)
                            {
                                if (DoorLockBase == null)
                                {
                                    DoorLockBase = new DoorLockBase();
                                    DoorLockBase.loginToken = this.loginToken;
                                    if (string.IsNullOrEmpty(DoorLockBase.loginToken))
                                    {
                                        DoorLockBase.HotelId = this.HotelId;
                                        DoorLockBase.UserCode = this.UserCode;
                                        DoorLockBase.Password = this.Password;
                                        DoorLockBase.ENDPOINTURL = this.ENDPOINTURL;
                                        login();
                                        DoorLockBase.loginToken = this.loginToken;
                                    }
                                }

                                // The same lock as in OnTimer; whichever loop arrives second
                                // waits, then sees only the entries that are still left.
                                lock (postLock)
                                foreach (var pos in Pending())
                                {
                                    try
                                    {
                                        DoorLockBase.post(pos.Value, httpHeaders, "", "application/json");
                                        Thread.Sleep(100);
                                        lock (PostData) PostData.Remove(pos.Key);
                                        eventLog.WriteEntry("Post successfully.");
                                    }
                                    catch (Exception er)
                                    {
                                        // Not posted: it stays in PostData for the next pass.
                                    }
                                }
                            }
                        }
                        // The two-second wait happens after every pass, whether or not anything
                        // was posted.
                        Thread.Sleep(2000);
                    }
                    catch (Exception er)
                    {
                    }
                }
            }
            catch (Exception er)
            {
            }
        }

        /// <summary>
        /// PostData's entries as they stand, read under its lock, which the drivers also take when
        /// they add to it.
        /// </summary>
        private List<KeyValuePair<string, string>> Pending()
        {
            // The copy lets the caller's foreach remove entries from PostData without invalidating
            // the enumerator. Callers check PostData for null first, since lock throws on null.
            lock (PostData)
                return PostData.ToList();
        }

        /// <summary>
        /// Only writes an event-log entry.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                //Servis kapatıldığında sistemde loglanıyor
                eventLog.WriteEntry("Servis durduruldu.");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Releases the component container created in InitializeComponent before the base class
        /// disposes itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the in-process ServiceName that ServiceBase uses, and creates the container that
        /// Dispose releases.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
