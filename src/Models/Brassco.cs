using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FensaVan.Models
{
    /// <summary>
    /// Encoder driver that speaks a bracketed text protocol over TCP: each frame is "&lt;START&gt;"
    /// + fields in angle brackets + "&lt;END&gt;", sent as ASCII. One instance keeps a single
    /// connection, a single reader task and the last command in ResId, CmdId and __obj, so replies
    /// are always matched to the most recent command and not to the one that caused them.
    /// </summary>
    class Brassco : DoorLockBase, IZentatorDoorLock
    {


        public string EncoderId { get; set; }
        public string IpAdress { get; set; }
        public string Port { get; set; }
        public object WriteLog { get; set; }
        public string icKilitDurumu { get; set; }
        private string ResId { get; set; }
        private string CmdId { get; set; } 

        public Dictionary<string, string> PostData { get; set; }
        public bool _CardCopy { get; set; }
        public bool CardIsWriting { get; set; } = false;
        Task task;


        JObject __obj;

        public Dictionary<string, string> httpHeaders { get; set; }
        /// <summary>
        /// Marks the instance as busy and in copy mode before delegating to CardWrite with the copy
        /// flag set. CardWrite sets the same fields again, so the values assigned here are
        /// overwritten.
        /// </summary>
        public void CardCopy(JObject obj, int K)
        {

            CardIsWriting = true;
           _CardCopy = true;
           ResId = obj["ResultSets"][0][K]["RESID"].ToString();
           CmdId = obj["ResultSets"][0][K]["ID"].ToString();

            __obj = obj;
            CardWrite(obj, K, true);




        }
        /// <summary>
        /// Sends a checkout (erase) frame for the room at row K. It queues a card-number clear for
        /// the reservation right away, before the encoder answers, and queues it again when
        /// "&lt;CHECKOUT&gt;&lt;OK&gt;" arrives.
        /// </summary>
        public void CardDelete(JObject obj, int K)
        {
           ResId = obj["ResultSets"][0][K]["RESID"].ToString();
           CmdId = obj["ResultSets"][0][K]["ID"].ToString();

            __obj = obj;


            // The room number is sent as given. Unlike CardWrite, this path neither replaces it
            // with LOCKNO nor strips a leading zero.
            string stringBuffer = "<START><CHECKOUT><" +  obj["ResultSets"][0][K]["ROOMNO"].ToString() + "><END>";

            SendText(Client, stringBuffer);
            UpdateResName(obj["ResultSets"][0][K]["RESID"].ToString(), "", true);
            



        }
        /// <summary>
        /// Asks the encoder to read the card now on it. The reply is parsed in BrasscoKartDurumIsle
        /// under "&lt;READALL&gt;&lt;OK&gt;".
        /// </summary>
        public void CardRead(JObject obj, int K)
        {
            try
            {

                string stringBuffer = "<START><READALL><END>";
               ResId = obj["ResultSets"][0][K]["RESID"].ToString();
               CmdId = obj["ResultSets"][0][K]["ID"].ToString();

                __obj = obj;

                // Connect() only logs in on an existing disconnected client and does not reopen
                // the socket. SendText then tries ReConnect if the client is still down.
                if (Client == null)
                {
                    Connect();
                }

                if (!Client.Connected)
                {
                    Connect();
                }
                SendText(Client, stringBuffer);
                
            }
            catch (Exception ex)
            {
                webSocketSession.Broadcast(ex.Message);
            }
        }



        /// <summary>
        /// Builds and sends a check-in or copy frame for row K of ResultSets[0]. If RESID is set,
        /// the card-count stored procedure must allow another card first. Otherwise the frame is
        /// skipped and the reason is broadcast. Any exception, such as a missing field, an
        /// unparsable date or an empty room number, is broadcast and nothing is sent.
        /// </summary>
        public void CardWrite(JObject obj, int K, bool CardCopy)
        {
            try
            {
                CardIsWriting = true;
                _CardCopy = CardCopy;
                ResId = obj["ResultSets"][0][K]["RESID"].ToString();
                CmdId = obj["ResultSets"][0][K]["ID"].ToString();
                __obj = obj;

                string stringBuffer = "";

                string guestName = obj["ResultSets"][0][K]["GUESTNAME"].ToString();
                string roomNo = obj["ResultSets"][0][K]["ROOMNO"].ToString();
                string lockNo = obj["ResultSets"][0][K]["LOCKNO"].ToString();
                // DateTime.Parse uses the current culture, so the CIN/COUT text must match the
                // machine's date format. Output is fixed, e.g. 2024-03-05T14:00 -> "2024.03.05
                // 14:00".
                DateTime CIN = DateTime.Parse(obj["ResultSets"][0][K]["CIN"].ToString());
                string cinDate = CIN.ToString("yyyy.MM.dd HH:mm");

                DateTime COUT = DateTime.Parse(obj["ResultSets"][0][K]["COUT"].ToString());
                string coutDate = COUT.ToString("yyyy.MM.dd HH:mm");


               ResId = obj["ResultSets"][0][K]["RESID"].ToString();
               CmdId = obj["ResultSets"][0][K]["ID"].ToString();


                // A non-empty LOCKNO takes the place of ROOMNO in the frame, so the encoder is
                // addressed by lock number when one is configured.
                if (!string.IsNullOrEmpty(lockNo))
                {
                    roomNo = lockNo;
                }

                if (!string.IsNullOrEmpty(ResId))
                {
                    JObject postObject = new JObject();
                    postObject["Action"] = "Execute";
                    postObject["Object"] = "SP_INTERFACE_CHECK_CARD_COUNT";
                    JObject paramObject = new JObject();
                    paramObject["RESID"] = ResId;
                    postObject["Parameters"] = paramObject;

                    var resultBody = post(postObject.ToString(),httpHeaders,"", "application/json");
                    // A JSON array reply is treated as a result set. Any other body, such as an
                    // error text, is broadcast and the write is cancelled.
                    if (resultBody.Contains("[") || resultBody.Contains("]"))
                    {

                        JArray resultObject = JArray.Parse(resultBody);
                        var _SUCCESS = resultObject[0][0]["SUCCESS"].ToString();

                        // SUCCESS "0" means the booking has reached its card limit. The broadcast
                        // text tells clients no more cards can be made for this room.
                        if (_SUCCESS == "0")
                        {

                            webSocketSession.Broadcast("Bu odaya daha fazla kart basamazsınız!");
                            return;
                        }

                    }
                    else
                    {
                        webSocketSession.Broadcast(resultBody);
                        return;
                    }

                }


                if (CardCopy)
                    stringBuffer = "<COPY>";
                else
                    stringBuffer = "<CHECKIN>";

                // Drops one leading zero only: "0105" -> "105", "00105" -> "0105". An empty room
                // number throws here and ends up in the catch.
                if (roomNo[0].ToString() == "0")
                {
                    roomNo = roomNo.Substring(1, roomNo.Length - 1);
                }

                // Only new check-in cards shorten the name. Names over 20 characters keep their
                // first 19, e.g. 25 chars -> 19. Copies send the full name.
                if (!CardCopy)
                {
                    if (guestName.Length > 20)
                    {
                        guestName = guestName.Substring(0, 19);
                    }
                }

                stringBuffer = stringBuffer + "<" + guestName + ">";
                stringBuffer = stringBuffer + "<" + roomNo + ">";
                stringBuffer = stringBuffer + "<" + cinDate + ">";
                // Final frame example: "<START><CHECKIN><Name><105><2024.03.05 14:00><2024.03.07
                // 12:00><1><1-2-3-4><END>". The trailing "<1><1-2-3-4>" fields are always sent
                // unchanged.
                stringBuffer = stringBuffer + "<" + coutDate + "><1><1-2-3-4>";

                stringBuffer = "<START>" + stringBuffer + "<END>";
                SendText(Client, stringBuffer);


            }
            catch (Exception ex)
            {
                webSocketSession.Broadcast(ex.Message);
            }
        }



        // Zentator kart okuyucuları için Socket bağlantısı kuruyor.

        public bool Connect()
        {
            try
            {
                if (Client != null)
                {
                    if (!Client.Connected)
                    {
                        // The login password comes from the hotel config, falling back to "1234".
                        // ReConnect uses a different fallback.
                        string stringBuffer = "<START><LOGIN><" + ReadExeIni(HotelId, "EASYPMS", "Kapi Kart", "Login Sifre", "1234", null) + "><END>";
                        SendText(Client, stringBuffer);
                        
                        if (task == null)
                        {
                            task = new Task(() => { ClientOnRead(Client); });
                            task.Start();
                            eventLog.WriteEntry("task başlatıldı");
                        }
                           

                        return true;
                    }
                }
                if (Client == null) // Eğer cihazla bağlantı kurulmamışsa
                {
                    // Opening the socket through the constructor connects right away. A failure is
                    // caught, logged and broadcast, and the method returns false.
                    Client = new TcpClient(IpAdress, Convert.ToInt32(Port));
                    string stringBuffer = "<START><LOGIN><" + ReadExeIni(HotelId, "EASYPMS", "Kapi Kart", "Login Sifre", "1234", null) + "><END>";
                    SendText(Client, stringBuffer);
                    if (task == null)
                    {
                        task = new Task(() => { ClientOnRead(Client); });
                        task.Start();
                        eventLog.WriteEntry("task başlatıldı 2");
                    }

                    return true;

                }
                else
                {

                    return false;
                }
            }
            catch (Exception ex)
            {
                eventLog.WriteEntry("Connect() Error: " + ex.Message);
                webSocketSession.Broadcast(ex.Message);

                return false;
            }
        }


        /// <summary>
        /// Drops the current socket and opens a new one, then logs in again. Client must not be
        /// null here or the first check throws. The result reflects whether the new socket
        /// connected.
        /// </summary>
        public bool ReConnect()
        {
            if (!Client.Connected)
            {
                try
                {
                    Client.Close();
                }
                catch { }
                try
                {
                    Client = null;
                    Client = new TcpClient();
                    Client.Connect(IpAdress, Convert.ToInt32(Port));
                    string stringBuffer = "<START><LOGIN><" + ReadExeIni(HotelId, "EASYPMS", "Kapi Kart", "Login Sifre", "9794", null) + "><END>";
                    SendText(Client, stringBuffer);
                   
                }
                catch (Exception ex)
                {
                    // The reader reconnects before any page may have opened a session.
                    webSocketSession?.Broadcast(ex.Message);
                }
            }
            return Client.Connected;

        }

        /// <summary>
        /// Sends one frame, reconnecting first if the given client is down. A message takes
        /// priority over buffer unless buffer is non-null, in which case buffer is sent. Errors are
        /// broadcast and logged, never thrown.
        /// </summary>
        void SendText(TcpClient client = null, string message = null, byte[] buffer = null, SerialPort serialPort = null)
        {
            try
            {
                if (!client.Connected)
                {
                    ReConnect();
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
                        // Login frames are logged with the password masked.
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

        // Client(Encoderlar) ile haberleşmek için yazılan fonksiyon
        //Bilgisayarlara gelen data gönderilir istemci tarafında okunur. 
        void ClientOnRead(TcpClient client = null, SerialPort SP = null)
        {

            if (SP != null)
            {
                return;
            }
            else
            {
                if (client == null)
                {
                    return;
                }
                if (!client.Connected)
                {
                    ReConnect();
                    client = Client;
                }
                try
                {
                    NetworkStream nServerStream;

                    if (client.GetStream() != null)
                    {
                        nServerStream = client.GetStream();
                    }
                    else return;

                    if (!nServerStream.CanRead) return;
                    while (true)
                    {
                        try
                        {
                            if (!client.Connected)
                            {
                                // While the encoder stays down, try again after each pause.
                                ReConnect();
                                client = Client;
                                Thread.Sleep(1000);
                                continue;
                            }

                            nServerStream = client.GetStream();
                            if (client.GetStream() != null)
                            {
                                if (client.ReceiveBufferSize > 0)
                                {
                                    Byte[] byteBuffer = new byte[client.ReceiveBufferSize];
                                    if (nServerStream.DataAvailable)
                                    {
                                        int readCount = nServerStream.Read(byteBuffer, 0, client.ReceiveBufferSize); // Feedback alınan byte dizisi (Encoderlardan) boş olmadığı anlar
                                        string asString = Encoding.ASCII.GetString(byteBuffer, 0, readCount);      // Byte stream e çevrilip  string e çevrildi.
                                        try
                                        {
                                            // Event log entries are capped at about 32766 characters,
                                            // so longer payloads are shortened before writing.
                                            if (asString.Length > (32766))
                                                eventLog.WriteEntry("Tcp Stream: " + asString.Substring(0, asString.Length - 1));
                                            else
                                                eventLog.WriteEntry("Tcp Stream: " + asString);

                                        }
                                        catch { }


                                        // Replies are paired with __obj, the last command's data, not
                                        // with the request that produced them.
                                        BrasscoKartDurumIsle(asString, __obj);  // stringe çevrilen cevap işlemesi ile birlikte 

                                    }
                                }
                            }
                        }
                        catch (Exception e) when (e is ObjectDisposedException || e is NullReferenceException)
                        {
                            // A command reconnecting closed this connection under the loop, and a
                            // closed TcpClient throws even on Connected; go on with the new one.
                            client = Client;
                        }
                    }



                }
                catch (Exception ex)
                {
                    eventLog.WriteEntry("ClientOnRead: " + ex.Message);
                }
            }

        }

        /// <summary>
        /// Dispatches one encoder reply by substring. The order matters because "-18" is checked
        /// before "-3", and a plain Contains("-3") would also match other codes containing "-3".
        /// Hotel-side logs always use row 0 of obj, not the row index the command used.
        /// </summary>
        public void BrasscoKartDurumIsle(string s, JObject obj = null)
        {
            try
            {
                if (s.Contains("<ERR>"))
                {
                    // Error -18 is handled by erasing the card and then writing it again from row
                    // 0, using ISCOPY as the copy flag, and the command is logged as OK. The
                    // success of the rewrite is reported later by its own reply.
                    if (s.Contains("-18") || s.Contains("<-18>"))
                    {
                        s = s.Replace("<", "");
                        s = s.Replace(">", "");
                        s = s.Replace("ERR", "");
                        CardDelete(obj, 0);
                        CardIsWriting = true;
                        CardWrite(obj, 0, Convert.ToBoolean(obj["ResultSets"][0][0]["ISCOPY"]));
                        CardIsWriting = false;
                        AddLog_Hotel_Interface_Cmd(obj, "OK");

                        return;
                    }
                    else if (s.Contains("-20") || s.Contains("<-20>"))
                    {
                        webSocketSession.Broadcast("Kart zaten boş! " + s);

                        return;
                    }
                    else if (s.Contains("-3") || s.Contains("<-3>"))
                    {
                        webSocketSession.Broadcast("Blank Card! " + s);

                        return;
                    }
                    else
                    {
                        webSocketSession.Broadcast("Error. Error Code: " + s);
                        //Encoderdan hata msg. gelirse bu fonksiyon aracılığı ile rapor edilecek: string s message
                        return;
                    }


                }
                else if (s.Contains("<CHECKIN><OK>"))
                {
                    CardIsWriting = false;

                    string strValue = "";
                    strValue = s.Replace("<CHECKIN><OK>", "");
                    // Removes leftover tags so only the value the encoder sent after OK remains,
                    // which is stored as the card number. For "<CHECKIN><OK><12345>" this gives
                    // "12345".
                    strValue = strValue.Replace("<CHECKIN<OK", "");
                    strValue = strValue.Replace("CHECKIN", "");
                    strValue = strValue.Replace("OK", "");
                    strValue = strValue.Replace("<", "");
                    strValue = strValue.Replace(">", "");

                    webSocketSession.Broadcast("Kart Hazırlandı!");
                    AddLog_Hotel_Interface_Cmd(obj, "OK");
                    if (strValue != "")
                    {
                        UpdateResName(ResId, strValue);
                    }

                }
                else if (s.Contains("<COPY><OK>"))
                {
                    CardIsWriting = false;

                    string strValue = "";
                    strValue = s.Replace("<COPY><OK>", "");
                    strValue = strValue.Replace("<COPY<OK", "");
                    strValue = strValue.Replace("COPY", "");
                    strValue = strValue.Replace("OK", "");
                    strValue = strValue.Replace("<", "");
                    strValue = strValue.Replace(">", "");

                    webSocketSession.Broadcast("Kart Hazırlandı!");

                    // For copies the command is logged only when a card value came back, unlike
                    // check-in, which always logs.
                    if (strValue != "")
                    {
                        try
                        {
                            AddLog_Hotel_Interface_Cmd(obj, "OK");
                            UpdateResName(ResId, strValue);
                        }
                        catch (Exception ex)
                        {

                        }
                    }

                }
                else if (s.Contains("<CHECKOUT><OK>"))
                {
                    // During a delete-then-rewrite, CardIsWriting is still true, so "Kart
                    // Silindi!" is not broadcast to clients.
                    if (!CardIsWriting)
                    {
                        webSocketSession.Broadcast("Kart Silindi!");
                    }

                    CardIsWriting = false;

                    try
                    {
                        AddLog_Hotel_Interface_Cmd(obj, "OK");
                        UpdateResName(ResId, "", true);
                    }
                    catch (Exception ex)
                    {

                    }

                }
                else if (s.Contains("<READALL><OK>"))
                {
                    string _roomno = "";
                    string guestName = "";
                    string cinDate = "";
                    string coutDate = "";
                    string roomNo = "";

                    // Splitting on '<' leaves an empty first piece, so with i starting at 1 the
                    // fields are: 2 READALL, 3 OK, 4 the card number, 5 onward the card's data;
                    // replies carry no START, as "<CHECKIN><OK><12345>" above shows. Fewer than 7
                    // pieces is reported as a blank card.
                    var arr = s.Split('<');
                    int i = 0;
                    string result = "";
                    if (arr.Count() >= 7)
                    {
                        foreach (var item in arr)
                        {
                            i++;
                            if (i == 4) { _roomno = item.Replace(">", "").Replace("<", ""); }
                            if (i == 5) { guestName = item.Replace(">", "").Replace("<", ""); }
                            if (i == 6) { roomNo = item.Replace(">", "").Replace("<", ""); }
                            if (i == 7) { cinDate = item.Replace(">", "").Replace("<", ""); }
                            if (i == 8) { coutDate = item.Replace(">", "").Replace("<", ""); }

                        }
                        result = "Oda No: " + roomNo + "Guest Name: " + guestName + "CheckIn Time: " + cinDate + "CheckOut Time:" + coutDate;
                    }
                    else
                    {
                        result = "Blank Card";
                    }

                    webSocketSession.Broadcast(result);

                    try
                    {
                        if (_roomno != "")
                        {
                            UpdateResName(ResId, _roomno);
                        }

                        AddLog_Hotel_Interface_Cmd(obj, "OK");
                    }
                    catch (Exception ex)
                    {

                    }
                }
                else
                {
                    webSocketSession.Broadcast(s.Replace("<", "").Replace(">", ""));
                    // Bilinmeyen mesaj encoderdan geldiğinde bu fonksiyon ile ekrana yazdırılcak
                }


            }
            catch (Exception ex)
            {
                try
                {
                    webSocketSession.Broadcast(ex.Message);
                    string mesaj = ex.Message;
                    if (!string.IsNullOrEmpty(mesaj))
                    {
                        // Error text stored with the command is kept under 500 characters, taking
                        // the first 499.
                        if (mesaj.Length >= 500)
                        {
                            mesaj = mesaj.Substring(0, 499);
                        }
                        AddLog_Hotel_Interface_Cmd(obj, (mesaj));
                    }
                }
                catch (Exception ex2)
                {

                }

            }

        }




        /// <summary>
        /// Builds a HOTEL_INTERFACE_CMD insert from row 0 and queues it in PostData under a new
        /// GUID instead of posting right away. PostData must not be null, and msg is not used. It
        /// hides the posting version in DoorLockBase for calls made through a Brassco reference.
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
                        // Names over 50 characters keep their first 50.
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

                JObject bodyObject = new JObject();
                bodyObject["Action"] = "Insert";
                bodyObject["Object"] = "HOTEL_INTERFACE_CMD";
                bodyObject["Row"] = rowObject;
                bodyObject["SelectAfterInsert"] = new JArray("HOTELID");

                string requestBody = bodyObject.ToString(Newtonsoft.Json.Formatting.None);

                lock (PostData) PostData.Add(Guid.NewGuid().ToString(), requestBody);
                eventLog.WriteEntry("PostData eklendi");
                return requestBody;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }



        }


        /// <summary>
        /// Queues a SP_RES_CREATEROOMCARD call linking the card number to the reservation. An empty
        /// card number is used both for deletes and to clear. The delete flag is not read. A null
        /// CardNO throws and is silently dropped.
        /// </summary>
        public void UpdateResName(string ResId, string CardNO, bool delete = false)
        {
            try
            {
                if (CardNO.Length > 50)
                {
                    CardNO = CardNO.Substring(0, 49);
                }

                JObject postObject = new JObject();
                postObject["Action"] = "Execute";
                postObject["Object"] = "SP_RES_CREATEROOMCARD";
                JObject paramObject = new JObject();
                paramObject["RESID"] = ResId;
                paramObject["CARDNO"] = CardNO;
                postObject["Parameters"] = paramObject;

                lock (PostData) PostData.Add(Guid.NewGuid().ToString(), postObject.ToString());

            }
            catch (Exception ex)
            {

            }

        }


    }
}
