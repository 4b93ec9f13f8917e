using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WebSocketSharp.Server;

namespace FensaVan.Models
{
    /// <summary>
    /// Shared plumbing for lock drivers: event log setup, the HTTP client for the hotel web API,
    /// config lookup, login and the TCP send.
    /// </summary>
    public  class DoorLockBase
    {

        public DoorLockBase()
        {
            const string EventSourceName = "ZentatorWebDoorLockServiceLog";
            const string LogName = "ZentatorWebDoorLockLog";
            if (eventLog == null)
            {
                eventLog = new System.Diagnostics.EventLog();
            }

            // Create the source, if it does not already exist.
            if (!System.Diagnostics.EventLog.SourceExists(EventSourceName))
            {
                System.Diagnostics.EventLog.CreateEventSource(EventSourceName, LogName);
            }
            eventLog.Source = EventSourceName;
            eventLog.Log = LogName;
        }

        public string ENDPOINTURL { get; set; } = "https://pms.example";
        public TextBox TxtBox { get; set; }
        public string ServerIp { get; private set; }
        public string ServerPort { get; private set; }
        public TcpClient Client { get; set; }
        public string HotelId { get; set; }
        public string UserCode { get; set; }
        public string Password { get; set; }
        public bool Islogin { get; private set; }

        public NotifyIcon notifyIcon { get; set; }

        public string loginToken { get; set; }

        public WebSocketSessionManager webSocketSession { get; set; }

        public EventLog eventLog { get; set; }


        public bool TcpBaglan()
        {
            try
            {
                // The IP and port come from different config sections. The fallback "0" makes
                // Connect fail, which is caught and returns false.
                ServerIp = ReadExeIni(HotelId.ToString(), "EASYPMS", "Kapı Kilit", "Server Ip Adress", "0");
                ServerPort = ReadExeIni(HotelId.ToString(), "EASYPMS", "DOORLOCK", "Com Port Number", "0");
                Client = new TcpClient();
                Client.Connect(ServerIp, Convert.ToInt32(ServerPort));

                if (Client.Connected)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
            }
            return false;
        }



        /// <summary>
        /// POSTs requestBody to ENDPOINTURL and returns the raw body, including the error body from
        /// a WebException. If a WebException has no response, e.Response is null and the using
        /// block throws. When Headers is null, the bearer login token is added. Each call waits one
        /// second first.
        /// </summary>
        public string post(string requestBody, Dictionary<string, string> Headers = null, string Url = "", string ContentType = "application/json")
        {

            string responseBody = null;
            string _ENDPOINTURL = "";

            if (Headers == null)
            {
                Headers = new Dictionary<string, string>();
                Headers.Add("Authorization", "Bearer " + this.loginToken);
            }

            if (requestBody.Contains("HOTEL_INTERFACE_CMD"))
            {
                if (requestBody.Length < (32766) && !requestBody.Contains("LoginToken"))
                    eventLog.WriteEntry("LOG: " + requestBody);
            }

            if (_ENDPOINTURL == "" || _ENDPOINTURL == null)
            {
                _ENDPOINTURL = ENDPOINTURL;
            }
            eventLog.WriteEntry("_ENDPOINTURL: " +_ENDPOINTURL);

            if (_ENDPOINTURL.StartsWith("https"))
            {
                ServicePointManager.Expect100Continue = true;
                // These ServicePointManager settings are process-wide and affect every later HTTPS
                // request, not just this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                ServicePointManager.DefaultConnectionLimit = 9999;

            }

            Thread.Sleep(1000);
            var request = WebRequest.Create(_ENDPOINTURL);
            var httpWebRequest = (HttpWebRequest)request;
            httpWebRequest.Host = _ENDPOINTURL.Replace("https://", "").Replace("http://", "").Split('/')[0];

            if (Headers != null)
            {
                foreach (var item in Headers)
                {
                    httpWebRequest.Headers.Add(item.Key, item.Value);
                }
            }
            httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip;
            httpWebRequest.AllowAutoRedirect = true;
            httpWebRequest.MaximumAutomaticRedirections = Int32.MaxValue;
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = ContentType ?? "application/json";
            httpWebRequest.Accept = "application/json";
            httpWebRequest.Timeout = 10000;
            httpWebRequest.ReadWriteTimeout = 10000;




            eventLog.WriteEntry("requestData");
            // Write JSON data to request

            var requestData = System.Text.Encoding.UTF8.GetBytes(requestBody);
            var dataStream = httpWebRequest.GetRequestStream();
            dataStream.Write(requestData, 0, requestData.Length);
            dataStream.Close();
            eventLog.WriteEntry("requestData close");

            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("utf-8");
            HttpWebResponse httpWebResponse;
            try
            {
                eventLog.WriteEntry("response");
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                responseBody =
                new System.IO.StreamReader(httpWebResponse.GetResponseStream(), enc).ReadToEnd();
                httpWebResponse.Close();
                eventLog.WriteEntry("response Close");


            }
            catch (WebException e)
            {
                using (WebResponse response = e.Response)
                {
                    using (var data = response.GetResponseStream())
                    {
                        using (var reader = new System.IO.StreamReader(data))
                        {
                            responseBody = reader.ReadToEnd();
                        }

                    }
                }
            }
            // Login and password-bearing replies are masked in the event log.
            bool hideResponse = requestBody.Contains("\"Action\":\"Login\"") || requestBody.Contains("Sifre");
            eventLog.WriteEntry("responseBody: " + (hideResponse ? "***" : responseBody));
            return responseBody;
        }




        /// <summary>
        /// On Success, stores the token, tenant and logged-in flag. A reply that is not a JSON
        /// object, or has no Success field, throws to the caller.
        /// </summary>
        public bool login(string _hotelid, string user, string password)
        {
            JObject loginObject = new JObject();
            loginObject["Action"] = "Login";
            loginObject["Tenant"] = _hotelid ?? "";
            loginObject["Usercode"] = user ?? "";
            loginObject["Password"] = password ?? "";
            var responseBody = post(loginObject.ToString(Newtonsoft.Json.Formatting.None));
            JObject responseObject = JObject.Parse(responseBody);
            if ((bool)responseObject["Success"])
            {
                this.loginToken = (string)responseObject["LoginToken"];
                this.HotelId = _hotelid;
                this.Islogin = true;
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Reads one config value through SP_READHOTELCONFIG. An empty CURRENTVALUE returns
        /// DEFAULTVALUE. Any failure, such as a network error, non-array reply or empty result,
        /// returns null, so callers end up with null rather than the default.
        /// </summary>
        public string ReadExeIni(string HOTELID, string PROGNAME, string SECTIONSTR, string KEYSTR = null, string DEFAULTVALUE = null, Dictionary<string, string> httpHeaders = null)
        {
            string responseBody = "";

            try
            {
                JObject paramObject = new JObject();
                paramObject["HOTELID"] = HOTELID ?? "";
                paramObject["PROGNAME"] = PROGNAME ?? "";
                paramObject["SECTIONSTR"] = SECTIONSTR ?? "";
                paramObject["KEYSTR"] = KEYSTR ?? "";
                paramObject["DEFAULTVALUE"] = DEFAULTVALUE ?? "";
                paramObject["CURRENTVALUE"] = "";
                paramObject["SELECT"] = "1";

                JObject pagingObject = new JObject();
                pagingObject["Current"] = 1;
                pagingObject["ItemsPerPage"] = 10;

                JObject postObject = new JObject();
                postObject["Action"] = "Execute";
                postObject["Object"] = "SP_READHOTELCONFIG";
                postObject["Parameters"] = paramObject;
                postObject["Paging"] = pagingObject;

                responseBody = post(postObject.ToString(Newtonsoft.Json.Formatting.None), httpHeaders);
                JArray responseObject = JArray.Parse(responseBody);
                if (responseObject[0][0]["CURRENTVALUE"].ToString() == "")
                {
                    return DEFAULTVALUE;
                }
                return responseObject[0][0]["CURRENTVALUE"].ToString();
            }
            catch (Exception ex)
            {
                return null;
            }


        }

        public void AddLog(string txt, TextBox textBox)
        {
            textBox.Text += DateTime.Now.ToString() + "--> " + txt + "\r\n";

            textBox.SelectionStart = textBox.Text.Length;
            textBox.ScrollToCaret();
        }
        public string Hotel_Interface_Cmd_Update(string Id, string success, string HotelId, string message, string LoginToken)
        {
            JObject rowObject = new JObject();
            rowObject["ID"] = Id ?? "";
            rowObject["SUCCESS"] = success ?? "";
            rowObject["HOTELID"] = HotelId ?? "";
            rowObject["RESPONSE"] = message ?? "";

            JObject bodyObject = new JObject();
            bodyObject["Action"] = "Update";
            bodyObject["Object"] = "HOTEL_INTERFACE_CMD";
            bodyObject["Row"] = rowObject;
            bodyObject["SelectAfterUpdate"] = new JArray("HOTELID");

            return bodyObject.ToString(Newtonsoft.Json.Formatting.None);
        }

        private string InterfaceCmdInsertBody(JObject row)
        {
            JObject bodyObject = new JObject();
            bodyObject["Action"] = "Insert";
            bodyObject["Object"] = "HOTEL_INTERFACE_CMD";
            bodyObject["Row"] = row;
            bodyObject["SelectAfterInsert"] = new JArray("HOTELID");
            bodyObject["LoginToken"] = this.loginToken ?? "";
            return bodyObject.ToString(Newtonsoft.Json.Formatting.None);
        }
        /// <summary>
        /// Posts the command log right away. If the reply looks like an auth failure or is not a
        /// JSON object, it logs in again with the stored credentials and retries once, using a body
        /// with the new token.
        /// </summary>
        public string AddLog_Hotel_Interface_Cmd(JObject obj, string msg = "OK")
        {
            try
            {
                string guestName = obj["ResultSets"][0][0]["GUESTNAME"].ToString();
                string roomNo = obj["ResultSets"][0][0]["ROOMNO"].ToString();
                string cin = obj["ResultSets"][0][0]["CIN"].ToString();
                string cout = obj["ResultSets"][0][0]["COUT"].ToString();
                string resid = obj["ResultSets"][0][0]["RESID"].ToString();
                string cmdtype = obj["ResultSets"][0][0]["CMDTYPE"].ToString();

                if (guestName != null)
                {
                    if (guestName.Length > 50)
                    {
                        guestName = guestName.Substring(0, 50);
                    }

                }
                string cmddate = obj["ResultSets"][0][0]["CMDDATE"].ToString();

                JObject rowObject = new JObject();
                rowObject["GUESTNAME"] = guestName;
                rowObject["ROOMNO"] = roomNo;
                rowObject["HOTELID"] = HotelId ?? "";
                rowObject["CIN"] = cin;
                rowObject["COUT"] = cout;
                rowObject["RESID"] = resid;
                rowObject["CMDTYPE"] = cmdtype;
                rowObject["CMDDATE"] = cmddate;

                string requestBody = InterfaceCmdInsertBody(rowObject);


                string resultBody = post(requestBody);
                bool isHTMLpage = resultBody == "401" ||
                                    resultBody.Contains("not found") ||
                                    resultBody.Contains("LoginToken") ||
                                    !(resultBody.StartsWith("{") && resultBody.EndsWith("}")) ||
                                    resultBody == "LoginToken is invalid";
                if (isHTMLpage)
                {
                    login(HotelId, UserCode, Password);

                    rowObject["HOTELID"] = HotelId ?? "";
                    resultBody = post(InterfaceCmdInsertBody(rowObject));
                }



                return resultBody;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }



        }



        /// <summary>
        /// Base sending version. Unlike the Brassco one, it does not reconnect and only falls back
        /// to the Client property.
        /// </summary>
        public void SendText(TcpClient client = null, string message = null, byte[] buffer = null, System.IO.Ports.SerialPort serialPort = null)
        {
            try
            {
                if (client == null || !client.Connected)
                {
                    client = Client;
                }

                if (client.Connected)
                {
                    byte[] sendData;

                    if (message != null) sendData = Encoding.ASCII.GetBytes(message);
                    else sendData = buffer;

                    
                    NetworkStream networkStream = client.GetStream();

                    if (buffer != null) { sendData = buffer; };

                    networkStream.Write(sendData, 0, sendData.Length);

                    try
                    {
                        string logMessage = message != null && message.Contains("<LOGIN>") ? "<START><LOGIN><***><END>" : message;
                        eventLog.WriteEntry("send msg: " + logMessage); 
                    }
                    catch { }
                }
                else
                {
                    eventLog.WriteEntry("Tcp bağlantısı başarısız. SendText");
                }
            }
            catch (Exception ex)
            {
                webSocketSession.Broadcast("SendText Err: " + ex.Message);
                eventLog.WriteEntry("SendText Err: " + ex.Message);

            }


        }
        /// <summary>
        /// XOR of all bytes, e.g. {0x01,0x02,0x04} -&gt; 0x07. An empty array gives 0.
        /// </summary>
        public byte Lrc(byte[] S) // Checksum hesaplama
        {
            int i;
            int result = 0;
            for (i = 0; i <= S.Length - 1; i++)
            {
                result ^= S[i];
            }
            return (byte)result;
        }
    }
}
