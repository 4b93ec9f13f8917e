using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace FensaVan.Models
{
    /// <summary>
    /// Drives a lock whose encoder listens on IpAdress:Port; each card command opens a TCP
    /// connection, or reuses a live one, and sends one text command; write and delete then close
    /// it, a read leaves it open for the answer. A background task relays whatever the encoder
    /// sends back.
    /// </summary>
    public class Makfa : DoorLockBase, IZentatorDoorLock
    {
        System.Threading.Tasks.Task task;
        public string EncoderId { get; set; }
        public string IpAdress { get; set; }
        public string Port { get; set; }
        public object WriteLog { get; set; }
        private JObject __obj;

        public System.Collections.Generic.Dictionary<string, string> PostData { get; set; }

        public System.Collections.Generic.Dictionary<string, string> httpHeaders { get; set; }

        /// <summary>
        /// A copy is a normal write of row K with the extra-card flag set.
        /// </summary>
        public void CardCopy(JObject obj, int K)
        {
            __obj = obj;
            CardWrite(obj, K, true);
        }

        /// <summary>
        /// The "$kartsil" command carries no card or room data, so the encoder acts on whatever
        /// card is on it; the row K only supplies the ID reported back as done.
        /// </summary>
        public void CardDelete(JObject obj, int K)
        {
            try
            {
                __obj = obj;
                Connect();
                // Read before sending, so a missing row throws before the encoder receives
                // anything.
                string ID = obj["ResultSets"][0][K]["ID"].ToString();
                SendText(Client, "$kartsil", null, null);
                lock (PostData) PostData.Add(Guid.NewGuid().ToString(), Hotel_Interface_Cmd_Update(ID, "1", HotelId, "OK", loginToken));
                Client.GetStream().Close();
                Client.Close();
                Client = null;
            }
            catch (Exception ex)
            {
                try
                {
                    Client.GetStream().Close();
                    Client.Close();
                    Client = null;
                }
                catch (Exception)
                {
                }
                webSocketSession.Broadcast("Kart Delete Error: " + ex.Message);
            }
        }

        /// <summary>
        /// The reply to "$kartoku" is not read here; the connection stays open, and the reply
        /// arrives through ClientOnRead and is broadcast as raw text.
        /// </summary>
        public void CardRead(JObject obj, int K)
        {
            try
            {
                __obj = obj;
                Connect();
                string ID = obj["ResultSets"][0][K]["ID"].ToString();
                SendText(Client, "$kartoku", null, null);
                // The command is marked "OK" once the request is sent, not once the card is read.
                lock (PostData) PostData.Add(Guid.NewGuid().ToString(), Hotel_Interface_Cmd_Update(ID, "1", HotelId, "OK", loginToken));
            }
            catch (Exception ex)
            {
                webSocketSession.Broadcast("Kart Read Error: " + ex.Message);
            }
        }

        public void CardWrite(JObject obj, int K, bool CardCopy)
        {
            try
            {
                __obj = obj;
                Connect();
                // CIN and COUT are parsed with the service's current culture, so the stored text
                // must match that culture's date format.
                DateTime CIN = DateTime.Parse(obj["ResultSets"][0][K]["CIN"].ToString());
                DateTime COUT = DateTime.Parse(obj["ResultSets"][0][K]["COUT"].ToString());
                string ID = obj["ResultSets"][0][K]["ID"].ToString();
                string snd = "";

                snd = "$kartolustur&odayaekkartmi=0";
                snd += "&odaadi=" + obj["ResultSets"][0][K]["ROOMNO"].ToString();
                string guestName = obj["ResultSets"][0][K]["GUESTNAME"].ToString();
                // The guest name is cut to its first 20 characters, e.g. a 26-character name loses
                // its last 6.
                snd += "&musteriadi=" + (guestName.Length > 20 ? guestName.Substring(0, 20) : guestName);
                // Example: 5 March 2024 14:30 goes out as "05.03.2024 14:30 :00"; the space before
                // ":00" is part of the string as sent.
                snd += "&baslangictarihi=" + CIN.ToString("dd.MM.yyyy HH:mm") + " :00";
                snd += "&bitistarihi=" + COUT.ToString("dd.MM.yyyy HH:mm") + " :00";

                // Swapping the flag after the string is built keeps one construction path for both
                // new cards and copies.
                if (CardCopy) { snd = snd.Replace("&odayaekkartmi=0", "&odayaekkartmi=1"); }

                SendText(Client, snd, null, null);


                // Reported as prepared as soon as the command is sent; the encoder's own answer
                // only reaches the screens through ClientOnRead.
                lock (PostData) PostData.Add(Guid.NewGuid().ToString(), Hotel_Interface_Cmd_Update(ID, "1", HotelId, "Kart Hazırlandı!", loginToken));
                Client.GetStream().Close();
                Client.Close();
                Client = null;
                webSocketSession.Broadcast("Kart Hazırlandı!");
            }
            catch (Exception ex)
            {
                try
                {
                    Client.GetStream().Close();
                    Client.Close();
                    Client = null;
                }
                catch (Exception)
                {
                }
                webSocketSession.Broadcast("Kart Write Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true if a live connection exists or one was made; on failure it logs, broadcasts
        /// the message and returns false.
        /// </summary>
        public bool Connect()
        {
            try
            {
                if (Client != null)
                {
                    if (Client.Connected == false)
                    {
                        try
                        {
                            Client.GetStream().Close();
                            Client.Close();
                        }
                        catch (Exception)
                        {
                        }
                        Client = null;
                        // A reconnect here does not start a reader task; the existing task picks
                        // up the new Client because its loop rereads this.Client.
                        Client = new TcpClient(IpAdress, Convert.ToInt32(Port));
                        return Client.Connected;
                    }
                    else
                        return true;
                }
                else
                {
                    Client = null;
                    Client = new TcpClient(IpAdress, Convert.ToInt32(Port));
                    // One reader task at a time follows every connection; another starts only
                    // once it has ended, e.g. when it found no Client at its start.
                    if (task == null || task.IsCompleted)
                    {
                        task = new System.Threading.Tasks.Task(delegate
                        {
                            ClientOnRead(Client, null);
                        });
                        task.Start();
                        eventLog.WriteEntry("task başlatıldı 2");
                    }
                    return true;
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
        /// Runs for the lifetime of the reader task; the serial-port branch does nothing.
        /// </summary>
        private void ClientOnRead(TcpClient client = null, SerialPort SP = null)
        {
            if (SP != null)
            {

            }
            else
            {
                if (client == null)
                    return;
                if (client.Connected == false)
                    client = this.Client;
                try
                {
                    NetworkStream networkStream;
                    if (client.GetStream() != null)
                        networkStream = client.GetStream();
                    else
                        return;
                    if (!networkStream.CanRead)
                        return;
                    // This loop never sleeps, so while Client is null, disconnected or quiet it
                    // spins continuously.
                    while (true)
                    {
                        try
                        {
                            // Rereading the field each pass lets the loop follow reconnections, since
                            // the command methods replace Client after every command.
                            client = this.Client;
                            if (client == null)
                                continue;
                            else
                            {
                                if (client.Connected == false)
                                    continue;
                                networkStream = client.GetStream();
                                if (client.GetStream() != null && client.ReceiveBufferSize > 0)
                                {
                                    byte[] buffer = new byte[client.ReceiveBufferSize];
                                    if (networkStream.DataAvailable == true)
                                    {
                                        int count = networkStream.Read(buffer, 0, client.ReceiveBufferSize);
                                        string s = System.Text.Encoding.ASCII.GetString(buffer, 0, count);
                                        try
                                        {
                                            // Long messages are trimmed before logging so the entry
                                            // stays under the event log's size limit.
                                            if (s.Length > 32766)
                                                eventLog.WriteEntry("Tcp Stream: " + s.Substring(0, s.Length - 1));
                                            else
                                                eventLog.WriteEntry("Tcp Stream: " + s);
                                        }
                                        catch { }
                                        // __obj is the JSON of the last command sent, the only link
                                        // between a reply and its request.
                                        MakfaKartDurumIsle(s, this.__obj);
                                    }
                                }
                            }
                        }
                        catch (ObjectDisposedException)
                        {
                            // A command closed the connection under the loop; the next pass
                            // reads Client again.
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception ends the loop and the task; the next Connect starts
                    // another one. Only the connection the loop was reading is closed and
                    // cleared: one that a command already closed throws here, and Client, maybe a
                    // newer one, stays.
                    eventLog.WriteEntry("ClientOnRead: " + ex.Message);
                    try
                    {
                        client.GetStream().Close();
                        client.Close();
                        Client = null;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public void MakfaKartDurumIsle(string s, JObject obj = null)
        {
            try
            {
                webSocketSession.Broadcast(s);
            }
            catch (Exception ex)
            {
                Client.GetStream().Close();
                Client.Close();
                Client = null;
                webSocketSession.Broadcast("MakfaKartDurumIsle: " + ex.Message);
            }
        }
    }
}
