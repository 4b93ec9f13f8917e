using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FensaVan.Models;
using FensaVan.Stubs;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace FensaVan.Tests
{
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>
    /// The service started as the service manager starts it, against the PMS stand-in and the
    /// Brassco encoder stand-in. Its WebSocket server is never stopped, so there is one OnStart a
    /// process and every test that talks to it is in this collection.
    /// </summary>
    public class ServiceFixture
    {
        public static readonly string EventLogDir = Path.Combine(Path.GetTempPath(), "fensavan-test-eventlog");
        private static int commandId = 70000;
        private readonly Dictionary<Type, IZentatorDoorLock> drivers = new Dictionary<Type, IZentatorDoorLock>();

        public PmsServer Pms { get; }
        public EncoderStub BrasscoEncoder { get; }
        public EncoderStub TesaEncoder { get; }
        public EncoderStub MakfaEncoder { get; }
        public Service1 Service { get; }
        public IZentatorDoorLock StartedDriver { get; }

        public ServiceFixture()
        {
            if (Directory.Exists(EventLogDir))
                Directory.Delete(EventLogDir, true);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogDir);
            // Installed where Language.GetLanguagePath_Ex looks for it, the root.
            File.Copy("ToolsLanguage.ini", "/ToolsLanguage.ini", true);
            Pms = new PmsServer("http://127.0.0.1:8020/", "pms-data.json", "Brassco");
            Pms.Start();
            BrasscoEncoder = new EncoderStub("Brassco", 9019);
            BrasscoEncoder.Start();
            TesaEncoder = new EncoderStub("Tesa", 9020);
            TesaEncoder.Start();
            MakfaEncoder = new EncoderStub("Makfa", 9021);
            MakfaEncoder.Start();
            Service = new Service1();
            Call(Service, "OnStart", new object[] { new string[0] });
            StartedDriver = Service1.zentatorDoorLock;
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);
        }

        /// <summary>
        /// Hands the service the brand's driver, made once and set up as OnStart sets up the
        /// driver it makes; port is where that brand's encoder listens.
        /// </summary>
        public T Use<T>(string port = null) where T : IZentatorDoorLock, new()
        {
            if (!drivers.ContainsKey(typeof(T)))
            {
                var driver = new T();
                driver.EncoderId = StartedDriver.EncoderId;
                driver.IpAdress = StartedDriver.IpAdress;
                driver.Port = port ?? StartedDriver.Port;
                driver.HotelId = StartedDriver.HotelId;
                driver.UserCode = StartedDriver.UserCode;
                driver.Password = StartedDriver.Password;
                driver.ENDPOINTURL = StartedDriver.ENDPOINTURL;
                driver.loginToken = StartedDriver.loginToken;
                driver.PostData = new Dictionary<string, string>();
                driver.Connect();
                driver.httpHeaders = StartedDriver.httpHeaders;
                drivers[typeof(T)] = driver;
            }
            Service1.zentatorDoorLock = drivers[typeof(T)];
            return (T)drivers[typeof(T)];
        }

        public IZentatorDoorLock UseStartedDriver()
        {
            return Service1.zentatorDoorLock = StartedDriver;
        }

        /// <summary>A command as the PMS page sends it, with a new ID.</summary>
        public static JObject Command(string cmdType, string resId, string guest = "Ada Lovelace", string room = "105", string lockNo = "1105")
        {
            var row = new JObject
            {
                ["ID"] = (++commandId).ToString(), ["CMDTYPE"] = cmdType, ["MODELNAME"] = "x", ["ENCODERADDRESS"] = "",
                ["RESID"] = resId, ["GUESTNAME"] = guest, ["ROOMNO"] = room, ["LOCKNO"] = lockNo,
                ["CIN"] = "2024-03-05 14:00", ["COUT"] = "2024-03-07 12:00", ["CMDDATE"] = "2024-03-05 13:55",
                ["KEYCOUNT"] = "1", ["CLIENTID"] = "1", ["INTERFACENAME"] = "Standart"
            };
            return new JObject { ["ResultSets"] = new JArray { new JArray { row } } };
        }

        public static string Id(JObject command)
        {
            return (string)command["ResultSets"][0][0]["ID"];
        }

        /// <summary>The rows of a PMS table that match, once there are any.</summary>
        public JObject[] WaitForRows(string table, Func<JObject, bool> match)
        {
            JObject[] rows = null;
            WaitUntil(() => (rows = Rows(table, match)).Length > 0, "a " + table + " row at the PMS");
            return rows;
        }

        public JObject[] Rows(string table, Func<JObject, bool> match)
        {
            lock (Pms.Data)
                return Pms.Table(table).Cast<JObject>().Where(match).Select(r => (JObject)r.DeepClone()).ToArray();
        }

        public string[] Cards(string resId)
        {
            lock (Pms.Data)
                return Pms.Data["Reservations"][resId]["CARDS"].Select(c => (string)c).ToArray();
        }

        public static string[] Frames(EncoderStub encoder)
        {
            lock (encoder.Frames)
                return encoder.Frames.ToArray();
        }

        public static void WaitUntil(Func<bool> condition, string what, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Unplugs the encoder and sends the command until the page is told that it failed, sends
        /// it once more and waits while the driver's reader finds the encoder still down, then plugs
        /// the encoder in again.
        /// </summary>
        public static void Outage(EncoderStub encoder, Page page, JObject command, Func<string, bool> failed)
        {
            encoder.Stop();
            try
            {
                bool told = false;
                for (int i = 0; i < 10 && !told; i++)
                {
                    page.Send(command);
                    for (string message; !told && (message = page.Receive(1)) != null; )
                        told = failed(message);
                }
                Assert.True(told, "no failure reported while the encoder was down");
                page.Send(command);
                Thread.Sleep(1500);
            }
            finally
            {
                encoder.Start();
            }
        }
    }

    /// <summary>A PMS page's WebSocket connection to the service.</summary>
    public sealed class Page : IDisposable
    {
        private readonly WebSocket socket = new WebSocket("ws://127.0.0.1:8019/WsDoorLock");
        private readonly BlockingCollection<string> messages = new BlockingCollection<string>();

        public Page()
        {
            socket.OnMessage += (sender, e) => messages.Add(e.Data);
            socket.Connect();
            // The service adds a session to those it broadcasts to only after the handshake:
            // once an answer comes back, this page gets every broadcast.
            socket.Send("{}");
            WaitFor("Invalid Request");
        }

        public bool IsOpen => socket.ReadyState == WebSocketState.Open;

        public void Send(object command)
        {
            socket.Send(command.ToString());
        }

        /// <summary>The next message the service broadcasts, or null when none comes in time.</summary>
        public string Receive(int seconds = 30)
        {
            string message;
            return messages.TryTake(out message, seconds * 1000) ? message : null;
        }

        /// <summary>Waits for a message that fits, passing over others.</summary>
        public string WaitFor(Func<string, bool> fits, string what)
        {
            var passed = new List<string>();
            string message;
            while ((message = Receive()) != null && !fits(message))
                passed.Add(message);
            Assert.True(message != null, "no message over the WebSocket: " + what + "; came: " + string.Join(" | ", passed));
            return message;
        }

        public void WaitFor(string expected)
        {
            WaitFor(m => m == expected, expected);
        }

        public void Dispose()
        {
            socket.Close();
        }
    }
}
