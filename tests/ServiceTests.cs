using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FensaVan.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FensaVan.Tests
{
    [Collection("Service")]
    public class ServiceTests
    {
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void OnStartFindsTheEncoderAndBrandListensAndConnectsTheDriver()
        {
            Assert.IsType<Brassco>(service.StartedDriver);
            Assert.Equal("127.0.0.1", service.StartedDriver.IpAdress);
            Assert.Equal("9019", service.StartedDriver.Port);
            // The LOGIN frame is among those the fake Brassco encoder has received since the
            // service started.
            Assert.Contains("<START><LOGIN><4321><END>", ServiceFixture.Frames(service.BrasscoEncoder));
            using (var page = new Page())
                Assert.True(page.IsOpen);
        }

        [Fact]
        public void UnknownCommandsAndTextThatIsNotJsonGetAnErrorBack()
        {
            using (var page = new Page())
            {
                page.Send(JObject.Parse("{\"ResultSets\":[[{\"CMDTYPE\":\"FOO\",\"MODELNAME\":\"x\",\"ENCODERADDRESS\":\"y\"}]]}"));
                Assert.Equal("Invalid Action", page.Receive());
                page.Send("not json");
                // This is the start of the message Json.NET's reader gives for text that is not
                // JSON.
                Assert.StartsWith("Unexpected character", page.Receive());
            }
        }

        [Fact]
        public void QueuedRecordsReachThePmsAndLeaveTheQueue()
        {
            var driver = service.UseStartedDriver();
            string record = "{\"Action\":\"Insert\",\"Object\":\"HOTEL_INTERFACE_CMD\",\"Row\":{\"RESID\":\"queued-1\"}}";
            // The lock is held because the service's queue task reads and removes entries on
            // another thread.
            lock (driver.PostData)
                driver.PostData.Add(Guid.NewGuid().ToString(), record);

            service.WaitForRows("HOTEL_INTERFACE_CMD", r => (string)r["RESID"] == "queued-1");
            // The key is a fresh Guid, so the record is found by its value.
            ServiceFixture.WaitUntil(() => !driver.PostData.ContainsValue(record), "the queue to empty");
        }

        [Fact]
        public void ARecordThePmsCannotTakeStaysQueuedUntilItCan()
        {
            var driver = service.UseStartedDriver();
            // Stopping the listener makes every post fail. The finally block starts it again,
            // because later tests share this PMS.
            service.Pms.Stop();
            try
            {
                lock (driver.PostData)
                    driver.PostData.Add(Guid.NewGuid().ToString(), "{\"Action\":\"Insert\",\"Object\":\"HOTEL_INTERFACE_CMD\",\"Row\":{\"RESID\":\"queued-2\"}}");
                // Long enough for the queue task to try it at least once.
                Thread.Sleep(5000);
            }
            finally
            {
                service.Pms.Start();
            }

            service.WaitForRows("HOTEL_INTERFACE_CMD", r => (string)r["RESID"] == "queued-2");
        }

        [Fact]
        public void TheTimerAndTheQueueTaskPostEachRecordOnce()
        {
            var driver = service.UseStartedDriver();
            lock (driver.PostData)
                for (int i = 0; i < 3; i++)
                    driver.PostData.Add(Guid.NewGuid().ToString(), "{\"Action\":\"Insert\",\"Object\":\"HOTEL_INTERFACE_CMD\",\"Row\":{\"RESID\":\"once-" + i + "\"}}");

            // The minute's timer, firing while the queue task posts.
            service.Service.OnTimer(null, null);

            ServiceFixture.WaitUntil(() => driver.PostData.Count == 0, "the queue to empty");
            // The stub's Insert adds a row on every post, so a record posted twice would leave two
            // rows with its RESID.
            for (int i = 0; i < 3; i++)
                Assert.Single(service.Rows("HOTEL_INTERFACE_CMD", r => (string)r["RESID"] == "once-" + i));
        }

        [Fact]
        public void OnStopWritesToTheEventLog()
        {
            ServiceFixture.Call(service.Service, "OnStop");

            string log = Path.Combine(ServiceFixture.EventLogDir, "ZentatorWebDoorLockLog");
            // Sorting on the numeric value puts 10.log after 9.log, where a string sort would put
            // it first. A file name that is not an integer throws.
            var newest = Directory.GetFiles(log, "*.log").OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).Last();
            Assert.EndsWith("Servis durduruldu.", File.ReadAllText(newest).Trim());
        }

        [Fact]
        public void AnExpiredTokenLogsInAgainAndTheRecordReachesThePms()
        {
            var doorLock = new DoorLockBase
            {
                ENDPOINTURL = service.StartedDriver.ENDPOINTURL, HotelId = "1",
                UserCode = service.StartedDriver.UserCode, Password = service.StartedDriver.Password, loginToken = "expired"
            };

            string reply = doorLock.AddLog_Hotel_Interface_Cmd(ServiceFixture.Command("CIN", "relogin-1"));

            Assert.NotEqual("expired", doorLock.loginToken);
            Assert.Equal("relogin-1", (string)JObject.Parse(reply)["RESID"]);
            Assert.Single(service.Rows("HOTEL_INTERFACE_CMD", r => (string)r["RESID"] == "relogin-1"));
        }

        [Theory]
        [InlineData("Brassco")]
        [InlineData("Kale")]
        [InlineData("Makfa")]
        [InlineData("Neflock")]
        [InlineData("Tesa")]
        [InlineData("VingCard")]
        public void EachLockBrandGivesADriver(string lockBrand)
        {
            // The lookup OnStart makes from the PMS's Lock Brand.
            Type type = typeof(Service1).Assembly.GetType("FensaVan.Models." + lockBrand);

            // GetType gives null for an unknown name, and CreateInstance then throws. It also
            // needs a parameterless constructor.
            Assert.IsAssignableFrom<IZentatorDoorLock>(Activator.CreateInstance(type));
        }
    }
}
