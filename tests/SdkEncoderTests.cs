using System;
using System.Linq;
using FensaVan.Models;
using Xunit;
using static FensaVan.Tests.ServiceFixture;

namespace FensaVan.Tests
{
    /// <summary>
    /// Classes in the Service collection share one ServiceFixture, and xUnit runs them one at a
    /// time. The PMS stub's tables and the encoders' frames therefore carry over from test to test,
    /// so tests pick out rows by a guest name or command ID of their own, or count frames from a
    /// mark taken first.
    /// </summary>
    [Collection("Service")]
    public class NeflockTests : IDisposable
    {
        private readonly ServiceFixture service;
        private readonly Neflock driver;
        private readonly Page page;

        public NeflockTests(ServiceFixture service)
        {
            this.service = service;
            driver = service.Use<Neflock>();
            page = new Page();
        }

        public void Dispose()
        {
            page.Dispose();
        }

        private void WriteCard(string guest, string room, string lockNo)
        {
            page.Send(Command("CIN", "5002", guest, room, lockNo));
            page.WaitFor("Kart hazırlandı!");
        }

        [Fact]
        public void CheckInWritesTheCardAndRecordsItAtThePms()
        {
            WriteCard("Neflock Guest", "105", "1105");

            service.WaitForRows("HOTEL_INTERFACE_CMD", r => (string)r["GUESTNAME"] == "Neflock Guest" && (string)r["CMDTYPE"] == "CIN");
            // Waits until reservation 5002 holds an eight-character entry, as the test name and
            // wait text describe the serial. Waiting on the length, not on one value, means the
            // test needs no knowledge of the serial itself.
            WaitUntil(() => service.Cards("5002").Any(c => c.Length == 8), "the card's serial at the PMS");
        }

        [Fact]
        public void ReadCardShowsTheTimesAndFindsTheRoomByItsLockNumber()
        {
            WriteCard("Grace Hopper", "106", "1106");

            page.Send(Command("READCARD", "5002"));

            string nl = Environment.NewLine;
            // The lines are joined with Environment.NewLine, so the expected text changes with the
            // platform. These are the stay times the Brassco and Makfa tests also expect, in this
            // brand's own format.
            page.WaitFor("Cin Time: 2024-03-05 14:00:00" + nl + "Cout Time: 2024-03-07 12:00:00" + nl + "Room No: 106" + nl + "Lock No: 1106" + nl);
        }

        [Fact]
        public void DeleteCardLeavesABlankCard()
        {
            WriteCard("Alan Turing", "201", "2201");
            // An empty queue means the card records from the write have reached the PMS. Without
            // this wait, a queued record could arrive after the delete and put a card back,
            // failing the count of zero below.
            WaitUntil(() => driver.PostData.Count == 0, "the card's records at the PMS");

            page.Send(Command("DELETECARD", "5002"));
            page.WaitFor("Kart Silindi!");
            page.Send(Command("READCARD", "5002"));

            page.WaitFor("Geçersiz kart!");
            WaitUntil(() => service.Cards("5002").Length == 0, "the cancelled card to leave the reservation");
        }

        [Fact]
        public void CopyCardDoesNothing()
        {
            page.Send(Command("COPYCARD", "5002", "Neflock Copy"));

            // Null: the page got no message during the wait.
            Assert.Null(page.Receive(4));
            Assert.Empty(service.Rows("HOTEL_INTERFACE_CMD", r => (string)r["GUESTNAME"] == "Neflock Copy"));
        }

        [Fact]
        public void SdkResultsAreReportedFromTheLanguageFile()
        {
            Call(driver, "CheckErr", -1);
            Call(driver, "CheckErr", -2);
            Call(driver, "CheckErr", -99);

            Assert.Equal("Kart okuyucu bulunamadı!\nCihaz bağlantısını kontrol edin.", page.Receive());
            Assert.Equal("Bilinmeyen hata!", page.Receive());
        }
    }

    [Collection("Service")]
    public class KaleTests : IDisposable
    {
        private readonly ServiceFixture service;
        private readonly Kale driver;
        private readonly Page page;

        public KaleTests(ServiceFixture service)
        {
            this.service = service;
            driver = service.Use<Kale>();
            page = new Page();
        }

        public void Dispose()
        {
            page.Dispose();
        }

        /// <summary>No update for the command reaches the PMS while the queue is polled.</summary>
        private void AssertNothingQueued(string commandId)
        {
            System.Threading.Thread.Sleep(4000);
            // The stub's Update adds a row when the ID is not stored, so any update for this
            // command would leave a row with its ID.
            Assert.Empty(service.Rows("HOTEL_INTERFACE_CMD", r => (string)r["ID"] == commandId));
        }

        [Fact]
        public void CheckInStopsAtTheRefusedLicence()
        {
            var command = Command("CIN", "5001");
            page.Send(command);

            // HataIsle2 gives " Kart Numarası Okunamadı!" for ReadCard, with a leading space,
            // which accounts for the three spaces after the colon.
            page.WaitFor("Encoder Error :   Kart Numarası Okunamadı!");
            AssertNothingQueued(Id(command));
        }

        [Fact]
        public void ReadCardReportsTheRefusalAndMarksTheCommandDone()
        {
            var command = Command("READCARD", "5001");
            page.Send(command);

            page.WaitFor("Unmatched Authorized Code");
            var row = service.WaitForRows("HOTEL_INTERFACE_CMD", r => (string)r["ID"] == Id(command)).Single();
            // The refusal still ends with RESPONSE "OK".
            Assert.Equal("OK", (string)row["RESPONSE"]);
        }

        [Fact]
        public void DeleteCardReportsTheRefusal()
        {
            var command = Command("DELETECARD", "5001");
            page.Send(command);

            page.WaitFor("Unmatched Authorized Code");
            AssertNothingQueued(Id(command));
        }

        [Fact]
        public void ACommandWithNoLockNumberIsMarkedAtThePms()
        {
            var command = Command("CIN", "5001");

            Assert.False(driver.LockNoControl(command, 0));
            Assert.Single(service.Rows("HOTEL_INTERFACE_CMD", r => (string)r["ID"] == Id(command)));
        }

        /// <summary>
        /// The message depends on the operation as well as the code. For example, 36 gives "" for
        /// SystemInitialization but the licence message for Lisans. Leading spaces are part of the
        /// expected text.
        /// </summary>
        [Theory]
        [InlineData(-2, "MakeCardOpenPort", "Cihaza Bağlanılamadı!")]
        [InlineData(-3, "ReadRom", "Cihazda Kart Yok!")]
        [InlineData(253, "ReadCardInfoStr", "Cihazda Kart Yok!")]
        [InlineData(41, "SystemInitialization", "USB Dongle Takılı Değil!")]
        [InlineData(36, "SystemInitialization", "")]
        [InlineData(36, "Lisans", " Lisans Bilgisi Hatalı!")]
        [InlineData(-2, "ReadCard", " Kart Numarası Okunamadı!")]
        [InlineData(0, "MakeGuestCard", " Kart Yapılamadı!")]
        public void FrontDeskMessagesFollowTheCodeAndTheOperation(short code, string operation, string expected)
        {
            Assert.Equal(expected, driver.HataIsle2(code, operation));
        }
    }

    [Collection("Service")]
    public class LanguageTests
    {
        [Fact]
        public void MissingKeysAndNewlinesInTheLanguageFile()
        {
            Assert.Equal("Not found", Language.g_LoadString_Ex("IDS_STRING_NONE"));
            Assert.Equal("Kart okuyucu bulunamadı!\nCihaz bağlantısını kontrol edin.", Language.g_LoadString_Ex("IDS_STRING_ERROR_NOREADE"));
        }
    }
}
