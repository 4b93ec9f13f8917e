// Runs the stand-ins for a given lock brand: the PMS web API, and for the TCP brands (Brassco,
// Tesa, Makfa) the card encoder at the address that the PMS data gives for the encoder device.
// Usage: FensaVan.Stubs.exe LOCKBRAND [PMS URL, default http://127.0.0.1:8020/]
using System;
using System.IO;
using System.Threading;

namespace FensaVan.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            string brand = args[0];
            string url = args.Length > 1 ? args[1] : "http://127.0.0.1:8020/";
            var pms = new PmsServer(url, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pms-data.json"), brand);
            pms.Start();
            Console.WriteLine("PMS stand-in at " + url + ", Lock Brand " + brand);
            if (brand == "Brassco" || brand == "Tesa" || brand == "Makfa")
            {
                string address = (string)pms.Table("HOTEL_ENCODER_DEVICE")[0]["IPADRESS"];
                new EncoderStub(brand, int.Parse(address.Split(':')[1])).Start();
                Console.WriteLine(brand + " encoder stand-in at " + address);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
