using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace FensaVan.Models
{
    /// <summary>
    /// Drives a lock through LockSDK.dll on this machine; IpAdress, Port and ENDPOINTURL are not
    /// used by the card methods.
    /// </summary>
    public class Neflock : DoorLockBase, IZentatorDoorLock
    {
        private string cinYear;
        private string cinMonth;
        private string cinDay;
        private string cinHour;
        private string cinMinute;
        private string coutHour;
        private string coutMinute;
        private string coutYear;
        private string coutMonth;
        private string coutDay;

        [DllImport("LockSDK.dll", EntryPoint = "TP_Configuration")]
        public static extern int TP_Configuration(short LockType);
        [DllImport("LockSDK.dll", EntryPoint = "TP_MakeGuestCard")]
        public static extern int TP_MakeGuestCard(StringBuilder card_snr, string room_no, string checkin_time, string checkout_time, short iflags);
        [DllImport("LockSDK.dll", EntryPoint = "TP_ReadGuestCard")]
        public static extern int TP_ReadGuestCard(StringBuilder card_snr, StringBuilder room_no, StringBuilder checkin_time, StringBuilder checkout_time);
        [DllImport("LockSDK.dll", EntryPoint = "TP_CancelCard")]
        public static extern int TP_CancelCard(StringBuilder card_snr);
        [DllImport("LockSDK.dll", EntryPoint = "TP_GetCardSnr")]
        public static extern int TP_GetCardSnr(StringBuilder card_snr);

        public string EncoderId { get; set; }
        public string IpAdress { get; set; }
        public string Port { get; set; }
        public object WriteLog { get; set; }

        private string ENDPOINTURL = "https://4001.lockservice.example";


        public string CoutStr { get; private set; }
        public int Result { get; private set; }
        public string CinStr { get; private set; }
        public bool LoginOl { get; private set; }
        public System.Collections.Generic.Dictionary<string, string> PostData { get; set; }
        public System.Collections.Generic.Dictionary<string, string> httpHeaders { get; set; }

        /// <summary>
        /// The card is tied to LOCKNO, not ROOMNO, and only a result of 1 from the SDK counts as
        /// success.
        /// </summary>
        public void CardWrite(JObject obj, int K, bool CardCopy = false)
        {
            try
            {
                DateTime CIN = DateTime.Parse(obj["ResultSets"][0][K]["CIN"].ToString());
                string id = "";
                DateTime COUT = DateTime.Parse(obj["ResultSets"][0][K]["COUT"].ToString());


                id = obj["ResultSets"][0][K]["LOCKNO"].ToString();


                StringBuilder card_snr = new StringBuilder();

                // The padded date parts fill fields no shown code reads; the SDK only gets CinStr
                // and CoutStr.
                cinYear = CIN.Year.ToString();
                cinMonth = CIN.Month.ToString();
                cinHour = CIN.Hour.ToString();
                cinMinute = CIN.Minute.ToString();
                if (cinMonth.Length == 1)
                {
                    cinMonth = "0" + cinMonth;
                }
                if (cinMinute.Length == 1)
                {
                    cinMinute = "0" + cinMinute;
                }

                if (cinHour.Length == 1)
                {
                    cinHour = "0" + cinHour;
                }


                // The SDK takes times as "yyyy-MM-dd HH:mm:ss", e.g. "2024-03-05 14:30:00".
                CinStr = CIN.ToString("yyyy-MM-dd HH:mm:ss");

                coutYear = COUT.Year.ToString();
                coutMonth = COUT.Month.ToString();
                coutHour = COUT.Hour.ToString();
                coutMinute = COUT.Minute.ToString();
                if (coutMonth.Length == 1)
                {
                    coutMonth = "0" + coutMonth;
                }
                if (coutMinute.Length == 1)
                {
                    coutMinute = "0" + coutMinute;
                }

                if (coutHour.Length == 1)
                {
                    coutHour = "0" + coutHour;
                }

                // Raising a morning checkout hour to 12 only changes coutHour; CoutStr is built
                // from COUT, so the card keeps the original time.
                if (Convert.ToInt32(coutHour) < 12)
                {
                    coutHour = "12";
                }

                CoutStr = COUT.ToString("yyyy-MM-dd HH:mm:ss");
                Result = TP_MakeGuestCard(card_snr, id, CinStr, CoutStr, 0);
                if (Result == 1)
                {
                    this.AddLog_Hotel_Interface_Cmd(obj, "OK");

                    // On a write the record is keyed by RESID and carries the serial filled in by
                    // the SDK.
                    this.UpdateResName(obj["ResultSets"][0][K]["RESID"].ToString(), card_snr.ToString(), false);
                    webSocketSession.Broadcast("Kart hazırlandı!");
                }
                else
                {
                    AddLog_Hotel_Interface_Cmd(obj, "Kart Hazırlanamadı");
                    try
                    {
                        CheckErr(Result);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // A partly built service can have no session yet, so the broadcast is guarded.
                if (webSocketSession != null)
                {
                    webSocketSession.Broadcast("CardWrite Error: " + ex.Message);
                }
            }
        }


        /// <summary>
        /// Queues a stored-procedure call that links a reservation to a card number; nothing is
        /// sent here.
        /// </summary>
        public void UpdateResName(string ResId, string CardNO, bool delete = false)
        {
            try
            {
                // snd1 and snd2 are set but never go into the queued request.
                string snd1 = "", snd2 = "";
                if (delete == false)
                {
                    snd1 = "RESID"; snd2 = ResId;
                }
                else
                {
                    snd1 = "CARDNO"; snd2 = CardNO;
                    // A cancelled card is unlinked: an empty number clears the reservation's cards.
                    CardNO = "";
                }

                // Any card number over 50 characters is cut to 49.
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
                if (PostData != null)
                    lock (PostData) PostData.Add(Guid.NewGuid().ToString(), postObject.ToString());
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Always logs row 0 of the first result set whatever row was processed, and msg is not
        /// written into the row.
        /// </summary>
        public string AddLog_Hotel_Interface_Cmd(JObject obj, string msg = "OK")
        {
            try
            {
                string guestname = obj["ResultSets"][0][0]["GUESTNAME"].ToString(), roomno = obj["ResultSets"][0][0]["ROOMNO"].ToString(), cin = obj["ResultSets"][0][0]["CIN"].ToString();
                string cout = obj["ResultSets"][0][0]["COUT"].ToString(), resid = obj["ResultSets"][0][0]["RESID"].ToString(), cmdtype = obj["ResultSets"][0][0]["CMDTYPE"].ToString();
                if (guestname != null)
                {
                    if (guestname.Length > 50)
                    {
                        // A guest name over 50 characters is cut to 50.
                        guestname = guestname.Substring(0, 50);
                    }
                }

                string cmddate = obj["ResultSets"][0][0]["CMDDATE"].ToString();
                JObject row = new JObject();
                row["GUESTNAME"] = guestname;
                row["ROOMNO"] = roomno;
                row["HOTELID"] = Convert.ToString(HotelId);
                row["CIN"] = cin;
                row["COUT"] = cout;
                row["RESID"] = resid;
                row["CMDTYPE"] = cmdtype;
                row["CMDDATE"] = cmddate;
                JObject insert = new JObject();
                insert["Action"] = "Insert";
                insert["Object"] = "HOTEL_INTERFACE_CMD";
                insert["Row"] = row;
                insert["SelectAfterInsert"] = new JArray("HOTELID");
                string requestBody = insert.ToString();


                // PostData is keyed by a new GUID each time, so identical records queue twice
                // rather than overwrite.
                if (PostData != null)
                    lock (PostData) PostData.Add(Guid.NewGuid().ToString(), requestBody);
                eventLog.WriteEntry("PostData eklendi");

                return requestBody;
            }

            catch (Exception ex)
            {
                // Errors come back as the message text in place of the request JSON, so callers
                // cannot tell them apart by type.
                return ex.Message;
            }
        }

        /// <summary>
        /// The room lookup posts even when the card read fails, and it filters on the lock number
        /// on the card (room_no) as LOCKNO.
        /// </summary>
        public void CardRead(JObject obj, int K)
        {
            try
            {
                StringBuilder card_snr = new StringBuilder();
                StringBuilder room_no = new StringBuilder();
                // The SDK writes the times in full, "yyyy-MM-dd HH:mm:ss" and its NUL.
                StringBuilder checkin_time = new StringBuilder(32);
                StringBuilder checkout_time = new StringBuilder(32);

                int iret = TP_ReadGuestCard(card_snr, room_no, checkin_time, checkout_time);
                JObject where = new JObject();
                where["Column"] = "LOCKNO";
                where["Operator"] = "=";
                where["Value"] = room_no.ToString().Replace(" ", "");
                JObject paging = new JObject();
                paging["Current"] = 1;
                paging["ItemsPerPage"] = 9999;
                JObject query = new JObject();
                query["Action"] = "Select";
                query["Object"] = "HOTEL_ROOM";
                query["Select"] = new JArray("HOTELID", "LOCKNO", "ROOMNO");
                query["Where"] = new JArray(where);
                query["Paging"] = paging;
                query["TotalCount"] = true;
                // A reply that is not JSON throws here and is reported as a CardWrite error.
                string responseBody = post(query.ToString(), null, "", "application/json");
                JObject reply = JObject.Parse(responseBody);
                string roomnm = "";
                JToken roomToken = reply.SelectToken("ResultSets[0][0].ROOMNO");
                if (roomToken != null)
                {
                    roomnm = roomToken.ToString();
                }

                if (iret == 1)
                {
                    webSocketSession.Broadcast("Cin Time: " + checkin_time.ToString() + Environment.NewLine +
                                               "Cout Time: " + checkout_time.ToString() + Environment.NewLine +
                                               "Room No: " + roomnm + Environment.NewLine +
                                               "Lock No: " + room_no.ToString().Replace(" ", "") + Environment.NewLine);
                    AddLog_Hotel_Interface_Cmd(obj, "OK");
                }
                else
                {
                    try
                    {
                        CheckErr(iret);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                if (webSocketSession != null)
                {
                    webSocketSession.Broadcast("CardWrite Error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The SDK cancels whatever card is on the reader; the serial it returns is logged against
        /// row K's RESID.
        /// </summary>
        public void CardDelete(JObject obj, int K)
        {
            try
            {
                StringBuilder card_snr = new StringBuilder();
                int iret = TP_CancelCard(card_snr);

                if (iret == 1)
                {
                    AddLog_Hotel_Interface_Cmd(obj, "OK");
                    webSocketSession.Broadcast("Kart Silindi!");
                    this.UpdateResName(obj["ResultSets"][0][K]["RESID"].ToString(), card_snr.ToString(), true);
                }
                else
                {
                    AddLog_Hotel_Interface_Cmd(obj, iret.ToString());
                    // Unlike write and read, a CheckErr failure here goes to the outer catch.
                    CheckErr(iret);
                }
            }
            catch (Exception ex)
            {
                if (webSocketSession != null)
                {
                    webSocketSession.Broadcast("Card Delete Error: " + ex.Message);
                }
            }
        }

        public void CardCopy(JObject obj, int K)
        {
            //Neflocke kart çoğaltma ile ekstra kart basılamıyor
        }

        /// <summary>
        /// ServerPort carries the SDK lock type, not a network port; with none set, 5 is used.
        /// </summary>
        public bool Connect()
        {
            bool lResult = false;
            try
            {
                short lockType = 5;
                if (!string.IsNullOrEmpty(ServerPort))
                {
                    lockType = Convert.ToInt16(this.ServerPort);
                }
                int configResult = TP_Configuration(lockType);
                lResult = configResult == 1;
                if (webSocketSession != null)
                {
                    if (!lResult)
                    {
                        webSocketSession.Broadcast("Cihaz bağlantısı sağlanamadı!");
                        return false;
                    }
                }
                return lResult;
            }
            catch (Exception ex)
            {
                try
                {
                    if (webSocketSession != null)
                    {
                        webSocketSession.Broadcast("Card Connect Error: " + ex.Message);
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }
        /// <summary>
        /// Turns an SDK result into a localized text for the screens; -1 is reported as nothing,
        /// and unknown codes get the generic error.
        /// </summary>
        private void CheckErr(int iret)
        {
            switch (iret)
            {

                case 1:
                    webSocketSession.Broadcast(Language.g_LoadString_Ex("IDS_STRING_SUCCESS"));
                    break;

                case -1:
                    break;


                case -2:
                    webSocketSession.Broadcast(Language.g_LoadString_Ex("IDS_STRING_ERROR_NOREADE"));
                    break;


                case -3:
                    webSocketSession.Broadcast(Language.g_LoadString_Ex("IDS_STRING_ERROR_INVALIDCARD"));
                    break;


                case -4:
                    webSocketSession.Broadcast(Language.g_LoadString_Ex("IDS_STRING_ERROR_CARDTYPE"));
                    break;


                case -5:
                    webSocketSession.Broadcast(Language.g_LoadString_Ex("IDS_STRING_ERROR_READCARD"));
                    break;

                case -29:
                    webSocketSession.Broadcast(Language.g_LoadString_Ex("IDS_STRING_ERROR_REG"));
                    break;


                case -8:
                    webSocketSession.Broadcast(Language.g_LoadString_Ex("IDS_STRING_ERROR_INPUT"));
                    break;


                default:
                    webSocketSession.Broadcast(Language.g_LoadString_Ex("IDS_STRING_ERROR"));

                    break;
            }
        }
        public void Dispose()
        {
        }
    }
}
