using System;
using System.Linq;
using FensaVan.Models;
using Newtonsoft.Json.Linq;
using Xunit;
using static FensaVan.Tests.ServiceFixture;

namespace FensaVan.Tests
{
    [Collection("Service")]
    public class BrasscoTests : IDisposable
    {
        private readonly ServiceFixture service;
        private readonly Brassco driver;
        private readonly Page page;

        public BrasscoTests(ServiceFixture service)
        {
            this.service = service;
            driver = (Brassco)service.UseStartedDriver();
            page = new Page();
        }

        public void Dispose()
        {
            page.Dispose();
        }

        private string WriteCard(string cmdType, string guest, string room = "105")
        {
            page.Send(Command(cmdType, "5001", guest, room, ""));
            page.WaitFor("Kart Hazırlandı!");
            return service.BrasscoEncoder.Card["CARDNO"];
        }

        [Fact]
        public void CheckInWritesTheCardAndRecordsItAtThePms()
        {
            string cardNo = WriteCard("CIN", "Ada Lovelace");

            // This is the same stay as at Neflock and Makfa, written as yyyy.MM.dd HH:mm.
            Assert.Contains("<START><CHECKIN><Ada Lovelace><105><2024.03.05 14:00><2024.03.07 12:00><1><1-2-3-4><END>", Frames(service.BrasscoEncoder));
            service.WaitForRows("HOTEL_INTERFACE_CMD", r => (string)r["GUESTNAME"] == "Ada Lovelace" && (string)r["CMDTYPE"] == "CIN");
            WaitUntil(() => service.Cards("5001").Contains(cardNo), "card number " + cardNo + " at the PMS");
        }

        [Fact]
        public void CopyCardWritesACopy()
        {
            string cardNo = WriteCard("COPYCARD", "Alan Turing");

            Assert.Contains("<START><COPY><Alan Turing><105><2024.03.05 14:00><2024.03.07 12:00><1><1-2-3-4><END>", Frames(service.BrasscoEncoder));
            WaitUntil(() => service.Cards("5001").Contains(cardNo), "card number " + cardNo + " at the PMS");
        }

        [Fact]
        public void ReadCardShowsTheCard()
        {
            WriteCard("CIN", "Grace Hopper", "106");

            page.Send(Command("READCARD", "5001"));

            Assert.Equal("Oda No: 106Guest Name: Grace HopperCheckIn Time: 2024.03.05 14:00CheckOut Time:2024.03.07 12:00",
                page.WaitFor(m => m.StartsWith("Oda No"), "the card's fields"));
        }

        [Fact]
        public void DeleteCardErasesTheCard()
        {
            WriteCard("CIN", "Edsger Dijkstra");

            page.Send(Command("DELETECARD", "5001"));

            page.WaitFor("Kart Silindi!");
            Assert.Null(service.BrasscoEncoder.Card);
        }

        [Fact]
        public void AReservationAtItsCardLimitGetsNoCard()
        {
            // The frame count is taken first; because the fixture is shared, earlier frames remain
            // in the list.
            int frames = Frames(service.BrasscoEncoder).Length;

            page.Send(Command("CIN", "5003", "Barbara Liskov"));

            page.WaitFor("Bu odaya daha fazla kart basamazsınız!");
            // For SP_INTERFACE_CHECK_CARD_COUNT, the stub gives SUCCESS "0" once CARDS is not
            // below CARDLIMIT. An unchanged count shows that nothing was sent to the encoder.
            Assert.Equal(frames, Frames(service.BrasscoEncoder).Length);
        }

        [Theory]
        [InlineData("<ERR><-20>", "Kart zaten boş! <ERR><-20>")]
        [InlineData("<ERR><-3>", "Blank Card! <ERR><-3>")]
        [InlineData("<ERR><-7>", "Error. Error Code: <ERR><-7>")]
        [InlineData("<STATUS><BUSY>", "STATUSBUSY")]
        public void EncoderRepliesAreReported(string reply, string expected)
        {
            driver.BrasscoKartDurumIsle(reply, Command("CIN", "5002"));

            page.WaitFor(expected);
        }

        [Fact]
        public void TheReaderReconnectsOnceTheEncoderIsBack()
        {
            // The LOGIN frames are counted before the outage, so a higher count afterwards can
            // only come from a new login.
            int logins = Frames(service.BrasscoEncoder).Count(f => f.Contains("<LOGIN>"));
            Outage(service.BrasscoEncoder, page, Command("READCARD", "5001"), m => m.StartsWith("SendText Err"));

            WaitUntil(() => Frames(service.BrasscoEncoder).Count(f => f.Contains("<LOGIN>")) > logins, "the reader to log in again");
            // A full write after the outage shows the new connection works.
            WriteCard("CIN", "Ada Lovelace");
        }

        [Fact]
        public void ACardToEraseFirstIsErasedAndWrittenAgain()
        {
            int frames = Frames(service.BrasscoEncoder).Length;

            // The -18 reply makes the driver send two frames: first CHECKOUT for the room, then
            // the same CHECKIN again.
            driver.BrasscoKartDurumIsle("<ERR><-18>", Command("CIN", "5002", "Donald Knuth", "201", ""));

            WaitUntil(() => Frames(service.BrasscoEncoder).Length >= frames + 2, "the erase and the write");
            // Only the two frames after the mark are compared, so frames sent earlier in the run
            // don't matter.
            Assert.Equal(new[] { "<START><CHECKOUT><201><END>", "<START><CHECKIN><Donald Knuth><201><2024.03.05 14:00><2024.03.07 12:00><1><1-2-3-4><END>" },
                Frames(service.BrasscoEncoder).Skip(frames).Take(2));
        }
    }

    [Collection("Service")]
    public class TesaTests : IDisposable
    {
        private readonly ServiceFixture service;
        private readonly Tesa driver;
        private readonly Page page;

        public TesaTests(ServiceFixture service)
        {
            this.service = service;
            driver = service.Use<Tesa>("9020");
            page = new Page();
        }

        public void Dispose()
        {
            page.Dispose();
        }

        [Fact]
        public void CheckInSendsANewCardFrame()
        {
            page.Send(Command("CIN", "5001", "Tesa Guest"));
            // The encoder answers only a frame whose check character fits its bytes.
            page.WaitFor("Kart Hazırlandı!");

            service.WaitForRows("HOTEL_INTERFACE_CMD", r => (string)r["GUESTNAME"] == "Tesa Guest" && (string)r["CMDTYPE"] == "CIN");
            string frame = Frames(service.TesaEncoder).Last();
            // The frame's first character and everything from the first U+0003 on are left out.
            // Dates read HHddMMyy: "14050324" is 14:00 on 05.03.24, and "12070324" is 12:00 on
            // 07.03.24.
            Assert.Equal("³CN1³1³E³105³ ³ ³ ³³³14050324³12070324³³³0001010500005001³", frame.Substring(1, frame.IndexOf('\u0003') - 1));
        }

        [Fact]
        public void CopyCardSendsACopyFrame()
        {
            page.Send(Command("COPYCARD", "5001"));

            page.WaitFor("Kart Hazırlandı!");
            Assert.StartsWith("³CC1³1³E³105³", Frames(service.TesaEncoder).Last().Substring(1));
        }

        [Fact]
        public void ACardReadOnTheEncoderIsShown()
        {
            service.TesaEncoder.Send("³LT|³1³105³³³³³³³³ 12070324³");

            // "12070324" splits into hour 12, day 07, month 03 and year 24, giving "12" and
            // "07.03.2024".
            page.WaitFor("Kart Bilgileri: </br>Oda No: 105 </br>Çıkış Saati: 12 </br>Çıkış Tarihi: 07.03.2024 </br>");
        }

        [Fact]
        public void TheReaderReconnectsOnceTheEncoderIsBack()
        {
            // Connecting first makes the count start from an open connection, so a higher count
            // afterwards means a reconnect.
            Assert.True(driver.Connect());
            int connections = service.TesaEncoder.Connections;
            Outage(service.TesaEncoder, page, Command("CIN", "5001"), m => !m.Contains("refused"));

            WaitUntil(() => service.TesaEncoder.Connections > connections, "the reader to connect again");
            page.Send(Command("CIN", "5001"));
            page.WaitFor("Kart Hazırlandı!");
        }

        [Theory]
        [InlineData("READCARD")]
        [InlineData("DELETECARD")]
        public void ReadAndDeleteAnswerOk(string cmdType)
        {
            page.Send(Command(cmdType, "5001"));

            page.WaitFor("OK");
        }
    }

    [Collection("Service")]
    public class MakfaTests : IDisposable
    {
        private readonly ServiceFixture service;
        private readonly Makfa driver;
        private readonly Page page;

        public MakfaTests(ServiceFixture service)
        {
            this.service = service;
            driver = service.Use<Makfa>("9021");
            page = new Page();
        }

        public void Dispose()
        {
            page.Dispose();
        }

        private JObject Send(string cmdType, string guest = "Ada Lovelace", string room = "105")
        {
            var command = Command(cmdType, "5001", guest, room);
            page.Send(command);
            return command;
        }

        private void WaitForDone(JObject command, string response)
        {
            service.WaitForRows("HOTEL_INTERFACE_CMD", r => (string)r["ID"] == Id(command) && (string)r["SUCCESS"] == "1" && (string)r["RESPONSE"] == response);
        }

        [Fact]
        public void TwoCheckInsInARowBothWriteTheCard()
        {
            var first = Send("CIN", "Ada Lovelace", "105");
            page.WaitFor("Kart Hazırlandı!");
            var second = Send("CIN", "Grace Hopper", "106");
            page.WaitFor("Kart Hazırlandı!");

            WaitForDone(first, "Kart Hazırlandı!");
            WaitForDone(second, "Kart Hazırlandı!");
            Assert.Contains("$kartolustur&odayaekkartmi=0&odaadi=105&musteriadi=Ada Lovelace&baslangictarihi=05.03.2024 14:00 :00&bitistarihi=07.03.2024 12:00 :00", Frames(service.MakfaEncoder));
            // The encoder keeps only the last card written, so the second guest is the one on it.
            Assert.Equal("Grace Hopper", service.MakfaEncoder.Card["GUEST"]);
        }

        [Fact]
        public void CopyCardOfOneRowWritesAnExtraCard()
        {
            var command = Send("COPYCARD");

            page.WaitFor("Kart Hazırlandı!");
            WaitUntil(() => Frames(service.MakfaEncoder).Last().StartsWith("$kartolustur&odayaekkartmi=1&odaadi=105&"), "the copy at the encoder");
            WaitForDone(command, "Kart Hazırlandı!");
        }

        [Fact]
        public void ReadCardRelaysTheCard()
        {
            Send("CIN", "Alan Turing", "201");
            page.WaitFor("Kart Hazırlandı!");

            var command = Send("READCARD");

            page.WaitFor("Oda: 201 Misafir: Alan Turing Giris: 05.03.2024 14:00 :00 Cikis: 07.03.2024 12:00 :00");
            WaitForDone(command, "OK");
        }

        [Fact]
        public void DeleteCardErasesTheCard()
        {
            Send("CIN");
            page.WaitFor("Kart Hazırlandı!");

            var command = Send("DELETECARD");

            WaitForDone(command, "OK");
            Assert.Equal("$kartsil", Frames(service.MakfaEncoder).Last());
            Assert.Null(service.MakfaEncoder.Card);
        }

        [Fact]
        public void AMessageWithNoClientGoesOutOnTheDriversConnection()
        {
            int frames = Frames(service.MakfaEncoder).Length;
            // The driver is given its own connection, which is where the message goes when no
            // client is passed.
            driver.Connect();

            driver.SendText(message: "$kartoku");

            // The frames before the mark are skipped, so a "$kartoku" from an earlier test can't
            // satisfy the wait.
            WaitUntil(() => Frames(service.MakfaEncoder).Skip(frames).Contains("$kartoku"), "the command at the encoder");
        }
    }

    [Collection("Service")]
    public class VingCardTests
    {
        private readonly ServiceFixture service;

        public VingCardTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void CheckInQueuesItsCommandsUpdate()
        {
            service.Use<VingCard>();
            var command = Command("CIN", "5001");
            using (var page = new Page())
                page.Send(command);

            // The vendor's desktop tool can't be started here, so the update carries the error.
            var row = service.WaitForRows("HOTEL_INTERFACE_CMD", r => (string)r["ID"] == Id(command)).Single();
            // The command is still marked done, with SUCCESS "1", even though its response is not
            // "OK".
            Assert.Equal("1", (string)row["SUCCESS"]);
            Assert.NotEqual("OK", (string)row["RESPONSE"]);
        }
    }
}
