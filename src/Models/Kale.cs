using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace FensaVan.Models
{
    public class Kale : DoorLockBase, IZentatorDoorLock
    {
        [DllImport(DLL_FilePath, CallingConvention = CallingConvention.StdCall)]
        public static extern short LV3_InitializeSystem(short LockType);

        private const string DLL_FilePath = "LevelLock.dll";

        [DllImport(DLL_FilePath)]
        private static extern short LV3_SetAuthCode(ref byte RegCode, short WorkSector, short ShowSectorMain, short ShowExtSector1, short ShowExtSector2, short PubDoorSector, short ExtendSector1, short ExtendSector2);

        [DllImport(DLL_FilePath)]
        public static extern short LV3_ReadCardID(byte[] CardID);

        [DllImport(DLL_FilePath)]
        public static extern short LV3_BeepOk();

        [DllImport(DLL_FilePath)]
        private static extern short LV3_ReadCardInfo(short lang, ref byte CardType, ref byte CardInfo);

        [DllImport(DLL_FilePath)]
        public static extern short LV3_IssueBlankCard();

        [DllImport(DLL_FilePath)]
        public static extern short LV3_IssueChiefCard();

        [DllImport(DLL_FilePath)]
        public static extern short LV3_IssueGuestCard(byte[] RoomPara, byte[] Suite, short[] PubDoor, byte[] OptionNO, string StartTime, string EndTime, byte[] OpPara, short ExtRoomAmt);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_InitializeSystem(short LockType);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_SetAuthCode(ref byte RegCode, short WorkSector, short ShowSectorMain, short ShowExtSector1, short ShowExtSector2, short PubDoorSector, short ExtendSector1, short ExtendSector2, short LiftExtNO1, short LiftExtNO2, short LiftExtNO3, short LiftExtNO4, short LiftExtNO5, short LiftExtNO6, short ParkSector);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_ReadRoomStructure();

        [DllImport(DLL_FilePath)]
        private static extern short LV4_CheckIssuer();

        [DllImport(DLL_FilePath)]
        private static extern short LV4_CompareRegCode(ref byte OldRegCode, ref byte NewRegCode);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_IssueChiefCard();

        [DllImport(DLL_FilePath)]
        private static extern short LV4_IssueBlankCard();

        [DllImport(DLL_FilePath)]
        private static extern short LV4_IssueGuestCard(ref byte RoomPara, ref byte Suite, ref short PubDoor, ref byte OptionNO, ref byte StartTime, ref byte EndTime, ref byte OpPara, ref byte WeekArr, short ExtRoomAmt);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_SetGuestCardExtData(ref byte RoomPara, ref byte Suite, ref byte StartTime, ref byte OpPara, short SequenceNO);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_GuestCardByName(ref byte RoomName, ref byte Suite, ref short PubDoor, ref byte OptionNO, ref byte StartTime, ref byte EndTime, ref byte OpPara, ref byte WeekArr, short ExtRoomAmt);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_SetGuestCardExtByName(ref byte RoomName, ref byte Suite, ref byte StartTime, ref byte OpPara, short SequenceNO);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_SetLift_FloorData(ref byte FloorData, ref byte DeviceNO, short TimeLimit);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_SetParkData(ref byte IssueTime, ref byte StartTime, ref byte EndTime, ref byte ParkList, ref byte OpPara, ref byte WeekArr);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_WriteData(ref byte WriteData, ref byte WriteKey, short SectorToWrite);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_WriteKey(ref byte OldKey, ref byte NewKey, short SectorToWrite);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_ReadCardInfo(short lang, ref byte CardType, ref byte CardInfo);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_ReadCard(ref byte CardType, ref byte CardInfo);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_ReadCardID(ref byte CardID);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_ReadData(ref byte ReadData, ref byte ReadKey, short SectorToRead);

        [DllImport(DLL_FilePath)]
        private static extern short LV4_BeepOk();

        [DllImport(DLL_FilePath)]
        private static extern short LV4_BeepFailure();

        [DllImport(DLL_FilePath)]
        private static extern short LV4_BeepAlarm();

        [DllImport(DLL_FilePath)]
        private static extern short LV4_FreeSystem();

        [DllImport(DLL_FilePath)]
        private static extern short LV4_FreeRoomStructure();

        /// <summary>
        /// Static, so one successful connection is shared by every Kale instance in the process.
        /// </summary>
        public static bool Baglandi { get; private set; }
        public string WaitMode { get; set; } = "";
        private string cinHour = "";
        private string cinMinute = "";
        private string cinDate = "";
        private string coutHour = "";
        private string coutMinute = "";
        private string coutDate = "";
        private string cinMonth = "";
        private string cinDay = "";
        private string cinYear = "";
        private string coutMonth = "";
        private string coutDay = "";
        private string coutYear = "";
        private string IslenecekOdano = "";
        private string KartNo = "";
        private string KartNoStr;
        private short[] Rom = new short[7];
        private short[] CardID = new short[7];
        private short[] OdaNo = new short[6];
        private char[] OdaNoChr = new char[5];
        private short[] CiDateTime = new short[4];
        private short[] CoDateTime = new short[4];
        private char[] CiDateTimeChr = new char[11];
        private char[] CoDateTimeChr = new char[11];
        private string IslenecekCiTarihi;
        private string IslenecekCoTarihi;
        public string EncoderId { get; set; }
        public string IpAdress { get; set; }
        public string Port { get; set; }
        private short i;
        private int Yil = 0;
        private int Ay = 0;
        private int Gun = 0;
        private int Saat = 0;
        private int Dakika = 0;
        private short BinaNo = 0;
        public object WriteLog { get; set; }
        public Dictionary<string, string> PostData { get; set; }
        private string RoomNo = "";
        private byte[] RoomNumber = new byte[4];
        private byte[] Suite = new byte[8];
        private byte[] OptionNo = new byte[3];
        private byte[] CiDate = new byte[11];
        private byte[] CoDate = new byte[11];
        private byte[] OpPara = new byte[8];
        private byte[] CardNumber = new byte[7];
        private short[] PubDoor = new short[7];
        private int Sn = 0;
        private int Sl = 0;
        private string CinStr = "";
        private string CoutStr = "";
        private byte[] StartTime = new byte[12];
        private byte[] EndTime = new byte[12];
        private int RtCode;

        short[] ArrSmallInt0_7 = new short[7];
        bool Klima = false;
        bool MasterKart = false;
        public bool Islogin = false;
        public Dictionary<string, string> httpHeaders { get; set; }

        /// <summary>
        /// Opens the encoder through the LV4 API: it initializes with a lock type read from the ini
        /// file, then registers the 16-character license code with fixed sector numbers. On success
        /// it sets Baglandi and beeps.
        /// </summary>
        public bool KaleKilit_L3_Baglan()
        {
            short RtCodeTemp;
            try
            {
                short s;
                short LockType;
                byte[] ArrSmallInt0_5 = new byte[7];
                char[] ArrChar0_15 = new char[16];
                byte[] Buffer9 = new byte[16];
                short[] numArray = new short[7];
                // The lock type comes from the "Com Port Number" entry, which defaults to 5.
                // Convert.ToInt16 throws on non-numeric text, and that ends in the catch with
                // Baglandi false.
                LockType = Convert.ToInt16(ReadExeIni(HotelId, "EASYPMS", "DOORLOCK", "Com Port Number", "5"));

                s = LV4_InitializeSystem(LockType);
                // A failing initialize is reported and leaves Baglandi false, so the next card
                // call tries again. A failing auth call is only translated, and the result is
                // discarded, so execution continues and Baglandi is still set to true.
                if (s != 0)
                {
                    webSocketSession?.Broadcast(HataIsle(s, "Lisans"));
                    return false;
                }
                string RegCodeStr;
                RegCodeStr = ReadExeIni(HotelId, "EASYPMS", "KaleKilit", "Lisans Kodu", "xxxx-xxxx-xxxx-xxxx");
                // The license code is stored with dashes. Once they are removed it must be exactly
                // 16 ASCII characters to fill Buffer9, e.g. "ABCD-EFGH-IJKL-MNOP" becomes 16
                // bytes.
                RegCodeStr = RegCodeStr.Replace("-", "");
                if (Encoding.ASCII.GetBytes(RegCodeStr).Length != 16)
                {
                    webSocketSession.Broadcast("Registration Code Error");
                    return false;
                }
                for (int intl = 0; intl < Encoding.ASCII.GetBytes(RegCodeStr).Length; intl++)
                    Buffer9[intl] = Encoding.ASCII.GetBytes(RegCodeStr)[intl];
                // The sector numbers passed here (work 11, main show 4, extended show 2 and 3,
                // public door 7, extend 5 and 6) must match how the cards are laid out. Lift and
                // park sectors are 0.
                s = LV4_SetAuthCode(ref Buffer9[0], Convert.ToInt16(11), Convert.ToInt16(4), Convert.ToInt16(2), Convert.ToInt16(3), Convert.ToInt16(7), Convert.ToInt16(5), Convert.ToInt16(6), 0, 0, 0, 0, 0, 0, 0);
                if (s != 0)
                    HataIsle(s, "SystemInitialization");
                Baglandi = true;
                RtCodeTemp = LV4_BeepOk();
                return true;
            }
            catch (Exception ex)
            {
                webSocketSession.Broadcast("Bağlantı hatası: " + ex.Message);
                Baglandi = false;
                return false;
            }
        }

        /// <summary>
        /// Maps an encoder library return code to an English message. Any unlisted code yields an
        /// empty string, and HataFonksiyon is ignored.
        /// </summary>
        public string HataIsle(short HataKodu, string HataFonksiyon)
        {
            string functionReturnValue = "";
            switch (HataKodu)
            {
                case 80:
                    {
                        functionReturnValue = "Error in request for the card reader";
                        break;
                    }
                case 81:
                    {
                        functionReturnValue = "Fail to read the card code!";
                        break;
                    }
                case 82:
                    {
                        functionReturnValue = "Fail to choose card!";
                        break;
                    }
                case 83:
                    {
                        functionReturnValue = "Fail to verify the key for card data. ";
                        break;
                    }
                case 84:
                    {
                        functionReturnValue = "Fail to write data into the card!";
                        break;
                    }
                case 86:
                    {
                        functionReturnValue = "Fail to read data from the card!";
                        break;
                    }
                case 89:
                    {
                        functionReturnValue = "No card exists";
                        break;
                    }
                case 90:
                    {
                        functionReturnValue = "Card reader can not be detected.";
                        break;
                    }
                case 91:
                    {
                        functionReturnValue = "Invalid card";
                        break;
                    }
                case 92:
                    {
                        functionReturnValue = "Incorrect card type";
                        break;
                    }
                case 93:
                    {
                        functionReturnValue = "Read-write error.";
                        break;
                    }
                case 94:
                    {
                        functionReturnValue = "The communication port still close.";
                        break;
                    }
                case 95:
                    {
                        functionReturnValue = "End of reading data card.(finish receiving data)";
                        break;
                    }
                case 98:
                    {
                        functionReturnValue = "Other error";
                        break;
                    }
                case 99:
                    {
                        functionReturnValue = "The port have been took up";
                        break;
                    }
                case 100:
                    {
                        functionReturnValue = "Communication error";
                        break;
                    }
                case 101:
                    {
                        functionReturnValue = "Dongle authority is not allowed to operate this function. Please redo it";
                        break;
                    }
                case 102:
                    {
                        functionReturnValue = "Fail to write data to dongle!";
                        break;
                    }
                case 103:
                    {
                        functionReturnValue = "Fail to verify the password of dongle!";
                        break;
                    }
                case 104:
                    {
                        functionReturnValue = "This dongle has been locked up and can’t be used any more!";
                        break;
                    }
                case 105:
                    {
                        functionReturnValue = "Dongle parameter Error!";
                        break;
                    }
                case 106:
                    {
                        functionReturnValue = "Error in operating this dongle!";
                        break;
                    }
                case 107:
                    {
                        functionReturnValue = "Fail to send data to this dongle!";
                        break;
                    }
                case 108:
                    {
                        functionReturnValue = "Fail to receive data from this dongle!";
                        break;
                    }
                case 109:
                    {
                        functionReturnValue = "Fail to encrypt the dongle!";
                        break;
                    }
                case 110:
                    {
                        functionReturnValue = "Fail to decrypt the dongle!";
                        break;
                    }
                case 111:
                    {
                        functionReturnValue = "Error to read data from the dongle!";
                        break;
                    }
                case 112:
                    {
                        functionReturnValue = "Dongle is running!";
                        break;
                    }
                case 113:
                    {
                        functionReturnValue = "Dongle is not running!";
                        break;
                    }
                case 114:
                    {
                        functionReturnValue = "Error in the dongle password!";
                        break;
                    }
                case 115:
                    {
                        functionReturnValue = "Can not find the dongle!";
                        break;
                    }
                case 116:
                    {
                        functionReturnValue = "Fail to run the dongle!";
                        break;
                    }
                case 117:
                    {
                        functionReturnValue = "Verifying time of dongle password is 0.";
                        break;
                    }
                case 118:
                    {
                        functionReturnValue = "Error in format of the dongle password!";
                        break;
                    }
                case 119:
                    {
                        functionReturnValue = "Data written into the dongle is too long!";
                        break;
                    }
                case 120:
                    {
                        functionReturnValue = "Error in dongle password!";
                        break;
                    }
                case 126:
                    {
                        functionReturnValue = "Some system file is missing.";
                        break;
                    }
                case 127:
                    {
                        functionReturnValue = "Fail to save file.";
                        break;
                    }
                case 128:
                    {
                        functionReturnValue = "Fail to read file.";
                        break;
                    }
                case 148:
                    {
                        functionReturnValue = "The version of backup file does not match this application!";
                        break;
                    }
                case 149:
                    {
                        functionReturnValue = "Structure of the backup file is not completed or error in verifying error!";
                        break;
                    }
                case 150:
                    {
                        functionReturnValue = "Software types do not match.";
                        break;
                    }
                case 151:
                    {
                        functionReturnValue = "The name has already existed!";
                        break;
                    }
                case 153:
                    {
                        functionReturnValue = "The data is not found or it is not the only existence.";
                        break;
                    }
                case 155:
                    {
                        functionReturnValue = "This data has associated data!";
                        break;
                    }
                case 156:
                    {
                        functionReturnValue = "Cannot find file(picture)in the specified path";
                        break;
                    }
                case 164:
                    {
                        functionReturnValue = "Dongle does not match the software.";
                        break;
                    }
                case 165:
                    {
                        functionReturnValue = "The system is expired.";
                        break;
                    }
                case 166:
                    {
                        functionReturnValue = "Please insert an initialized card from our company.";
                        break;
                    }
                case 167:
                    {
                        functionReturnValue = "Registration code will be out of use soon, please contact the dealer to renew it!";
                        break;
                    }
                case 168:
                    {
                        functionReturnValue = "Issuing time parameter is out of the valid period of the software!";
                        break;
                    }
                case 171:
                    {
                        functionReturnValue = "Error in executing initialization!";
                        break;
                    }
                case 172:
                    {
                        functionReturnValue = "Error in unknown encrypted device!";
                        break;
                    }
                case 173:
                    {
                        functionReturnValue = "Unknown error in issuing card!";
                        break;
                    }
                case 174:
                    {
                        functionReturnValue = "Error in encrypting or decrypting!";
                        break;
                    }
                case 10:
                    {
                        functionReturnValue = "Error in system initialization!";
                        break;
                    }
                case 11:
                    {
                        functionReturnValue = "Have not initialize system yet!";
                        break;
                    }
                case 12:
                    {
                        functionReturnValue = "Format error in card parameters";
                        break;
                    }
                case 13:
                    {
                        functionReturnValue = "System does not support this type of card";
                        break;
                    }
                case 14:
                    {
                        functionReturnValue = "Card-issuing parameter is out of permission";
                        break;
                    }
                case 15:
                    {
                        functionReturnValue = "System does not support this kind of port for Issuer";
                        break;
                    }
                case 16:
                    {
                        functionReturnValue = "Can not issue cards which lap over";
                        break;
                    }
                case 17:
                    {
                        functionReturnValue = "Error in card data verification";
                        break;
                    }
                case 18:
                    {
                        functionReturnValue = "Current card type is different from the card which the system read";
                        break;
                    }
                case 19:
                    {
                        functionReturnValue = "Error in card data format";
                        break;
                    }
                case 23:
                    {
                        functionReturnValue = "This card has been initialized already";
                        break;
                    }
                case 24:
                    {
                        functionReturnValue = "This card is not suit for this system!  (Different Authorization code)";
                        break;
                    }
                case 25:
                    {
                        functionReturnValue = "Password from this card is not suit for this system! （different time password）";
                        break;
                    }
                case 26:
                    {
                        functionReturnValue = "This card is the Authorization card for this system. Can not be issued as other kinds of card!";
                        break;
                    }
                case 27:
                    {
                        functionReturnValue = "Error in recognizing card type!";
                        break;
                    }
                case 28:
                    {
                        functionReturnValue = "System is not in the state of completing this action!";
                        break;
                    }
                case 30:
                    {
                        functionReturnValue = "System time is earlier than the replace time!";
                        break;
                    }
                case 31:
                    {
                        functionReturnValue = "This card is not a blank card. Please recycle it first";
                        break;
                    }
                case 32:
                    {
                        functionReturnValue = "Error in format of the card code!";
                        break;
                    }
                case 33:
                    {
                        functionReturnValue = "Error in Registration Code format";
                        break;
                    }
                case 34:
                    {
                        functionReturnValue = "Dongle language does not match the system language";
                        break;
                    }
                case 35:
                    {
                        functionReturnValue = "Error in code format in the system";
                        break;
                    }
                case 36:
                    {
                        functionReturnValue = "Unmatched Authorized Code";
                        break;
                    }
                case 37:
                    {
                        functionReturnValue = "Authorized Parameter or Authorized Parameter Format Error";
                        break;
                    }
                case 38:
                    {
                        functionReturnValue = "Card type error";
                        break;
                    }
                case 51:
                    {
                        functionReturnValue = "Parameters is out of permission";
                        break;
                    }
                case 52:
                    {
                        functionReturnValue = "Format error in parameters";
                        break;
                    }
                case 40:
                    {
                        functionReturnValue = "Fail to start encryption system";
                        break;
                    }
                case 41:
                    {
                        functionReturnValue = "Fail to locate encryption system";
                        break;
                    }
                case 42:
                    {
                        functionReturnValue = "Parameter Format Error";
                        break;
                    }
                case 43:
                    {
                        functionReturnValue = "Address for the encrypted data is incorrect";
                        break;
                    }
                case 44:
                    {
                        functionReturnValue = "Communication Error";
                        break;
                    }
                case 45:
                    {
                        functionReturnValue = "Password of encryption system is incorrect";
                        break;
                    }
                case 46:
                    {
                        functionReturnValue = "Fail to apply the access to the encryption system";
                        break;
                    }
                case 47:
                    {
                        functionReturnValue = "Already start up the encryption system";
                        break;
                    }
                case 48:
                    {
                        functionReturnValue = "Location memory block error";
                        break;
                    }
                case 49:
                    {
                        functionReturnValue = "Data of Upgrade Package is invalid";
                        break;
                    }
                case 50:
                    {
                        functionReturnValue = "Synchronous Data Error";
                        break;
                    }
                case 202:
                    {
                        functionReturnValue = "Error in registration code format";
                        break;
                    }
                case 203:
                    {
                        functionReturnValue = "Error in new registration code format";
                        break;
                    }
                case 204:
                    {
                        functionReturnValue = "The two registration code are not from the same authorization code";
                        break;
                    }
                case 205:
                    {
                        functionReturnValue = "Error in date format of old registration code";
                        break;
                    }
                case 206:
                    {
                        functionReturnValue = "Error in date format of new registration code";
                        break;
                    }
                case 207:
                    {
                        functionReturnValue = "The deadline of new registration code is earlier then old one";
                        break;
                    }
                case 208:
                    {
                        functionReturnValue = "New registration code has been out of use";
                        break;
                    }
                case 209:
                    {
                        functionReturnValue = "New registration code will be out of use in one week";
                        break;
                    }
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Builds a Turkish message for the front desk from a code and the name of the operation
        /// that failed. Several conditions can match at once, and their texts are concatenated.
        /// "Lisans", "ReadCard" and "MakeGuestCard" add text for any code.
        /// </summary>
        public string HataIsle2(short HataKodu = 999, string HataFonksiyon = null)
        {
            string functionReturnValue = "";
            if (HataFonksiyon == "MakeCardOpenPort" && HataKodu == -2)
                functionReturnValue = functionReturnValue + "Cihaza Bağlanılamadı!";
            if (HataFonksiyon == "ReadRom" && HataKodu == -3)
                functionReturnValue = functionReturnValue + "Cihazda Kart Yok!";
            // 65533 is -3 read as an unsigned 16-bit value, so it is handled the same way as the
            // "ReadRom" case above but for any caller.
            if (HataKodu == 65533)
                functionReturnValue = functionReturnValue + "Cihazda Kart Yok!";
            if (HataFonksiyon == "ReadCardInfoStr" && HataKodu == 253)
                functionReturnValue = functionReturnValue + "Cihazda Kart Yok!";
            if (HataFonksiyon == "SystemInitialization" && HataKodu == 41)
                functionReturnValue = functionReturnValue + "USB Dongle Takılı Değil!";
            if (HataFonksiyon == "Lisans")
                functionReturnValue = functionReturnValue + " Lisans Bilgisi Hatalı!";
            if (HataFonksiyon == "ReadCard")
                functionReturnValue = functionReturnValue + " Kart Numarası Okunamadı!";
            if (HataFonksiyon == "MakeGuestCard")
                functionReturnValue = functionReturnValue + " Kart Yapılamadı!";
            return functionReturnValue;
        }

        public short ReadCard(byte[] cardnumber)
        {
            return LV3_ReadCardID(cardnumber);
        }

        #region Encoders

        /// <summary>
        /// Queues an update marking command row K as processed (SUCCESS "1") with the last RtCode
        /// in RESPONSE. It is sent later from PostData, not here.
        /// </summary>
        public void Hotel_InterFace_Cmd_Update(JObject obj, int K)
        {
            string Hotel_InterFace_Cmd_RegNo;
            string Data;
            Hotel_InterFace_Cmd_RegNo = obj["ResultSets"][0][K]["ID"].ToString();
            Data = @"{
                                     ""Action"":""Update"",
                                     ""Object"":""HOTEL_INTERFACE_CMD"",
                                     ""Row"":{""ID"":""" + Hotel_InterFace_Cmd_RegNo + @""", ""SUCCESS"": """ + 1 + @""",""HOTELID"": """ + HotelId + @""",""RESPONSE"": ""Kart Hazırlanamadı. Result: " + RtCode + @"""},
                                     ""SelectAfterUpdate"": [""HOTELID""]}";
            lock (PostData) PostData.Add(Guid.NewGuid().ToString(), Data);
        }

        /// <summary>
        /// Returns false when no lock number has been resolved yet and reports it at once. That
        /// failure is posted directly instead of being queued.
        /// </summary>
        public bool LockNoControl(JObject obj, int K)
        {
            if (IslenecekOdano == null || IslenecekOdano.Length == 0 || IslenecekOdano == "")
            {
                string Hotel_InterFace_Cmd_RegNo;
                Hotel_InterFace_Cmd_RegNo = obj["ResultSets"][0][K]["ID"].ToString();
                string result = post(@"{
                                     ""Action"":""Update"",
                                     ""Object"":""HOTEL_INTERFACE_CMD"",
                                     ""Row"":{""ID"":""" + Hotel_InterFace_Cmd_RegNo + @""", ""SUCCESS"": """ + 1 + @""",""HOTELID"": """ + HotelId + @""",""RESPONSE"": ""Kart Hazırlanamadı. Result: " + RtCode + @"""},
                                     ""SelectAfterUpdate"": [""HOTELID""]}", null, "", "application/json");
                webSocketSession.Broadcast("" + obj["ResultSets"][0][K]["ROOMNO"] + " Nolu Oda Kapı Kilit Oda Tanımlarında Yok! ");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes a guest card for row K of the first result set. The CardCopy flag is not read, so
        /// copying a card issues a fresh card for the same room and stay.
        /// </summary>
        public void CardWrite(JObject obj, int K, bool CardCopy)
        {
            byte[] CiTimeBuff = new byte[4];
            byte[] CoTimeBuff = new byte[8];
            short[] PubDoorBuff0_6 = new short[7];
            byte[] OpParaBuff = new byte[3];
            byte[] StartTimeBuff = new byte[12];
            byte[] EndTimeBuff = new byte[12];
            DateTime dateInputValue;
            DateTime dataOutputValue;
            string IslenecekCiTarihi;
            string IslenecekCoTarihi;
            byte[] WeekBuff = new byte[11];
            byte[] WeekArrBuff = new byte[7];
            long iLength;
            string LiftBuff;
            string oJsonReturn;
            JObject vtKilitOdaAlanlari;
            try
            {
                // The connection is made lazily on first use. If it fails here, the card ID read
                // below still runs and returns the encoder's own error.
                if (Baglandi == false)
                {
                    Baglandi = KaleKilit_L3_Baglan();
                }
                // The card must be readable on the encoder before anything is written. A non-zero
                // code stops the write, and no HOTEL_INTERFACE_CMD update is queued in that case.
                RtCode = LV3_ReadCardID(CardNumber);
                if (RtCode != 0)
                {
                    webSocketSession.Broadcast("Encoder Error :  " + HataIsle2((short)RtCode, "ReadCard"));
                    return;
                }
                KartNo = "";
                // The card ID is built from the 7 raw bytes read from the encoder, one char per
                // byte, and is later written to RES_NAME.CARDNO.
                for (i = 0; i <= 6; i++)
                {
                    KartNo = KartNo + (char)CardNumber[i];
                }
                // Any "S" in LOCKNO is removed before the number is padded and split into digits.
                IslenecekOdano = obj["ResultSets"][0][K]["LOCKNO"].ToString().Replace("S", "");
                RoomNo = obj["ResultSets"][0][K]["ROOMNO"].ToString();
                // Checked after the "S" removal, so a LOCKNO of only "S" is also rejected here.
                if (string.IsNullOrEmpty(IslenecekOdano))
                {
                    webSocketSession.Broadcast("" + obj["ResultSets"][0][K]["ROOMNO"] + " Nolu Oda Kapı Kilit Oda Tanımlarında Yok! ");
                    return;
                }
                // Left-pads the lock number to at least four digits, so "12" becomes "0012". Each
                // digit then becomes one byte of RoomNumber.
                while (IslenecekOdano.Length < 4)
                {
                    IslenecekOdano = "0" + IslenecekOdano;
                }
                // A five-digit lock number puts its last two digits into the fourth byte, e.g.
                // "12345" gives {1, 2, 3, 45}. A four-digit one gives one digit per byte, e.g.
                // "0105" gives {0, 1, 0, 5}. A number longer than five digits drops its extra
                // digits, and a non-digit character makes int.Parse throw.
                if (IslenecekOdano.Length == 5)
                {
                    RoomNumber[0] = (byte)int.Parse(IslenecekOdano[0].ToString());
                    RoomNumber[1] = (byte)int.Parse(IslenecekOdano[1].ToString());
                    RoomNumber[2] = (byte)int.Parse(IslenecekOdano[2].ToString());
                    RoomNumber[3] = (byte)int.Parse(IslenecekOdano.Substring(3, 2));
                }
                else
                {
                    RoomNumber[0] = (byte)int.Parse(IslenecekOdano[0].ToString());
                    RoomNumber[1] = (byte)int.Parse(IslenecekOdano[1].ToString());
                    RoomNumber[2] = (byte)int.Parse(IslenecekOdano[2].ToString());
                    RoomNumber[3] = (byte)int.Parse(IslenecekOdano[3].ToString());
                }
                // DateTime.Parse uses the current culture, so the date text sent by the hotel
                // system must be in a form this machine's culture accepts; otherwise it throws and
                // the catch below reports "Card Write Error".
                CinStr = DateTime.Parse(obj["ResultSets"][0][K]["CIN"].ToString()).ToString("yyyyMMddHHmm");
                CoutStr = DateTime.Parse(obj["ResultSets"][0][K]["COUT"].ToString()).ToString("yyyyMMddHHmm");
                // Copies the 12 ASCII digits of "yyyyMMddHHmm" into the 12-byte buffer, e.g. 14:30
                // on the 5th of March 2024 becomes the bytes of "202403051430". The format always
                // yields exactly 12 characters for four-digit years, so the index never runs past
                // the encoded array.
                for (int intl = 0; intl < StartTimeBuff.Length; intl++)
                    StartTimeBuff[intl] = Encoding.ASCII.GetBytes(CinStr)[intl];
                for (int intl = 0; intl < EndTimeBuff.Length; intl++)
                    EndTimeBuff[intl] = Encoding.ASCII.GetBytes(CoutStr)[intl];
                for (i = 0; i <= 6; i++)
                {
                    Suite[i] = 0;
                }
                Suite[Suite.Count() - 1] = 0;
                for (i = 0; i <= 1; i++)
                {
                    OptionNo[i] = 0;
                }
                for (i = 0; i <= 6; i++)
                {
                    PubDoor[i] = 0;
                }
                for (i = 0; i <= 6; i++)
                {
                    OpPara[i] = 0;
                }
                OpPara[OpPara.Count() - 1] = 0;

                Boolean Control = false;
                for (i = 0; i <= 10; i++)
                {
                    // Only the first 11 of the 12 characters are taken here, and each character's
                    // code gets 48 added to it, so '2' (50) is stored as 98. Neither CiDate nor
                    // CoDate is passed to LV4_IssueGuestCard below, which uses StartTimeBuff and
                    // EndTimeBuff.
                    CiDate[i] = (byte)(Convert.ToInt32(CinStr[i]) + 48);
                }
                for (i = 0; i <= 10; i++)
                {
                    // CoDate mirrors CiDate for the check-out string and is likewise not passed to
                    // the encoder; EndTimeBuff is what carries the stay end.
                    CoDate[i] = (byte)(Convert.ToInt32(CoutStr[i]) + 48);
                }
                CinStr = DateTime.Parse(obj["ResultSets"][0][K]["CIN"].ToString()).ToString("yyyyMMddHHmm");
                CoutStr = DateTime.Parse(obj["ResultSets"][0][K]["COUT"].ToString()).ToString("yyyyMMddHHmm");
                for (int intl = 0; intl < WeekArrBuff.Length; intl++)
                    WeekArrBuff[intl] = 0;

                // Issues the guest card with the room digits and the 12-byte start and end times.
                // Suite, public-door, option, operation and week buffers are all zeroed and the
                // extra-room count is 0, so the card opens only the one room.
                RtCode = LV4_IssueGuestCard(ref RoomNumber[0],
                                            ref Suite[0],
                                            ref PubDoor[0],
                                            ref OptionNo[0],
                                            ref StartTimeBuff[0],
                                            ref EndTimeBuff[0],
                                            ref OpPara[0],
                                            ref WeekArrBuff[0],
                                            0);

                // On failure, the command row is still marked SUCCESS "1" and the return code is
                // recorded in RESPONSE, and the front desk is told.
                if (RtCode != 0)
                {
                    lock (PostData) PostData.Add(Guid.NewGuid().ToString(), Hotel_Interface_Cmd_Update(obj["ResultSets"][0][K]["ID"].ToString(), "1", HotelId, "Kart Hazırlanamadı. Result: " + RtCode, loginToken));
                    webSocketSession.Broadcast("" + obj["ResultSets"][0][K]["ROOMNO"] + " Nolu oda içinkart yapılamadı. Hata kodu = " + RtCode);
                }
                // On success, the card ID is written to the reservation first and the command is
                // then marked done. Both go into PostData under new GUID keys, so duplicate
                // entries never collide.
                if (RtCode == 0)
                {
                    LV4_BeepOk();
                    oJsonReturn = @"{
                                      ""Action"":""Update"",
                                      ""Object"":""RES_NAME"",
                                      ""Row"":{""ID"":""" + obj["ResultSets"][0][K]["RESID"].ToString() + @""", ""CARDNO"": """ + KartNo + @""",""HOTELID"": """ + HotelId + @"""},
                                      ""SelectAfterUpdate"": [""HOTELID""]}";
                    lock (PostData) PostData.Add(Guid.NewGuid().ToString(), oJsonReturn);
                    lock (PostData) PostData.Add(Guid.NewGuid().ToString(), Hotel_Interface_Cmd_Update(obj["ResultSets"][0][K]["ID"].ToString(), "1", HotelId, "Kart Hazırlandı", ""));
                    webSocketSession.Broadcast("Kart Hazırlandı! Lütfen kartı çıkartın. Oda No: " + obj["ResultSets"][0][K]["ROOMNO"].ToString());
                    return;
                }
            }
            catch (Exception Exc)
            {
                webSocketSession.Broadcast("Card Write Error: " + Exc.Message);
            }
        }

        /// <summary>
        /// Reads and broadcasts the card contents, then always queues the command as "OK". KartOku
        /// catches its own errors, so a failed read still marks the command done.
        /// </summary>
        public void CardRead(JObject obj, int K)
        {
            try
            {
                KartOku();
                string result = Hotel_Interface_Cmd_Update(obj["ResultSets"][0][K]["ID"].ToString(), "1", HotelId, "OK", loginToken);
                lock (PostData) PostData.Add(Guid.NewGuid().ToString(), result);
            }
            catch (Exception Exc)
            {
                webSocketSession.Broadcast("Card Read Error: " + Exc.Message);
            }
        }

        /// <summary>
        /// Erases the card by issuing a blank card. A library error is broadcast and the command is
        /// left untouched. An exception builds an "OK" update in the catch, but that update is not
        /// queued.
        /// </summary>
        public void CardDelete(JObject obj, int K)
        {
            short makeblankcard;
            bool error = true;
            try
            {
                // The connection result is ignored here. If connecting failed, LV3_IssueBlankCard
                // returns an error code, and the method returns after broadcasting it.
                if (Baglandi == false)
                    KaleKilit_L3_Baglan();
                makeblankcard = LV3_IssueBlankCard();
                if (makeblankcard != 0)
                {
                    webSocketSession.Broadcast(HataIsle(makeblankcard, "MakeBlankCard"));
                    return;
                }
                LV3_BeepOk();
                string result = Hotel_Interface_Cmd_Update(obj["ResultSets"][0][K]["ID"].ToString(), "1", HotelId, "OK", loginToken);
                lock (PostData) PostData.Add(Guid.NewGuid().ToString(), result);

                webSocketSession.Broadcast("Kart silindi!");
            }
            catch (Exception Exc)
            {
                string result2 = Hotel_Interface_Cmd_Update(obj["ResultSets"][0][K]["ID"].ToString(), "1", HotelId, "OK", loginToken);
                webSocketSession.Broadcast("Kart Silinirken Hata Oluştu! " + Exc.Message);
            }
        }

        public void CardCopy(JObject obj, int K)
        {
            CardWrite(obj, K, true);
        }

        public bool Connect()
        {
            return KaleKilit_L3_Baglan();
        }

        /// <summary>
        /// Reads the card through the library's text dump and broadcasts it raw, then broadcasts a
        /// summary with the times and a lock number built by joining Area, Building, Floor and Room
        /// in the order they appear.
        /// </summary>
        public void KartOku()
        {
            short i, RtCodeTemp;
            string Lockno, date, checkintime, checkouttime, d, n;
            char[] degistir = new char[16];
            string data = "", roomno = "", CheckInTime = "", CheckOutTime = "";
            byte RType;
            // The library writes its text dump into this buffer. 5000 bytes is assumed to be
            // enough. Any unused tail stays as NUL characters in the decoded string.
            byte[] RInfo = new byte[5000];
            try
            {
                if (Baglandi == false)
                {
                    KaleKilit_L3_Baglan();
                }
                if (Baglandi == false)
                    KaleKilit_L3_Baglan();
                RType = 0;

                RtCodeTemp = LV3_ReadCardInfo(0, ref RType, ref RInfo[0]);
                if (RtCodeTemp != 0)
                {
                    webSocketSession.Broadcast(HataIsle(RtCodeTemp, ""));
                    return;
                }
                LV3_BeepOk();
                // Encoding.Default is the machine's ANSI code page, so the decoded text depends on
                // the system locale.
                string _seri = Encoding.Default.GetString(RInfo);
                string[] stringSeparators = new string[] { "\r\n" };
                string[] kartBilgisiArray = _seri.Split(stringSeparators, StringSplitOptions.None);
                _seri = _seri.Replace("\r\n", "</br>");
                webSocketSession.Broadcast(_seri);
                // A blank card has no room or time fields, so only the raw dump is shown.
                if (_seri.Contains("Blank"))
                {
                    webSocketSession.Broadcast(_seri);
                    return;
                }
                Dictionary<string, string> Kayit = new Dictionary<string, string>();
                string LockNum = "";
                string StartTime = "Start Time";
                string EndTime = "End Time";

                string Area = "Area";
                string Building = "Building";
                string Floor = "Floor";
                string Room = "Room";

                for (int j = 0; j < kartBilgisiArray.Length; j++)
                {
                    if (kartBilgisiArray[j].Length > 1)
                    {
                        // Each line is one "key:value" pair. A line without ':' makes x[1] throw,
                        // and a repeated key makes ToDictionary throw. Either aborts the read into
                        // the catch. A value that itself contains ':' (such as a time) is kept
                        // whole, as only the first colon splits.
                        Kayit = (kartBilgisiArray[j]).Split(new string[] { "\r\n" }, StringSplitOptions.None)
                               .Where(x => x != null)
                               .Select(x => x.Split(new[] { ':' }, 2))
                               .ToDictionary(x => x[0], x => x[1]);

                        // Fields after the "Open Kith Room Amount" line are ignored, so room and
                        // time fields must appear before it.
                        if (kartBilgisiArray[j].Contains("Open Kith Room Amount"))
                            break;

                        foreach (KeyValuePair<string, string> item in Kayit)
                        {
                            if (item.Key == null)
                                continue;
                            if (item.Key == Area)
                                LockNum = item.Value;
                            if (item.Key == Building)
                                LockNum += item.Value;
                            if (item.Key == Floor)
                                LockNum += item.Value;
                            if (item.Key == Room)
                                LockNum += item.Value;
                            if (item.Key == StartTime)
                                CheckInTime = item.Value;
                            if (item.Key == EndTime)
                                CheckOutTime = item.Value;
                            if (item.Key.Contains("Open Kith Room Amount"))
                                break;
                        }
                    }
                }
                // roomno is never filled from the card, so "Oda No:" is always shown empty. The
                // room appears only through Lock No.
                roomno = "";
                _seri = "Oda No: " + roomno + "\r\n------------------\r\nCheckIn Time: " + CheckInTime + "\r\n------------------\r\nCheckOut Time:" + CheckOutTime + "\r\n------------------\r\nLock No: " + LockNum;
                webSocketSession.Broadcast(_seri);
                // Pauses the calling thread for one second after the summary.
                Thread.Sleep(1000);
            }
            catch (Exception Exc)
            {
                webSocketSession.Broadcast("Kart okunurken hata oluştu " + Exc.Message);
            }
        }
        #endregion
    }
}
