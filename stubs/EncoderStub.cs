// Stand-in for the front-desk card encoder of the TCP brands (Brassco, Tesa, Makfa), a device
// that can't be had here. It listens on 127.0.0.1, holds the one card on its reader (blank at
// start), prints each frame it takes and answers in the brand's protocol, one byte a character
// (Tesa's separator '³' is 0xB3). It can be unplugged (Stop) and plugged in again (Start).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FensaVan.Stubs
{
    public class EncoderStub
    {
        private const char STX = '\u0002', ETX = '\u0003', SEPARATOR = '\u00b3';
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private readonly string brand;
        private readonly TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private int cardCount;

        /// <summary>How many connections it has taken so far.</summary>
        public int Connections { get; private set; }

        /// <summary>The frames taken so far, in order. Lock it while reading it.</summary>
        public List<string> Frames { get; } = new List<string>();

        /// <summary>The card on the reader: field name to value, or null while it is blank.</summary>
        public Dictionary<string, string> Card { get; private set; }

        public EncoderStub(string brand, int port)
        {
            this.brand = brand;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        lock (clients)
                        {
                            clients.Add(client);
                            Connections++;
                        }
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    // Stopped.
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Unplugged: it drops its connections and takes none until Start.</summary>
        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                clients.ForEach(c => c.Close());
                clients.Clear();
            }
        }

        /// <summary>Sends a frame of its own to every connection, as when a card is read on it.</summary>
        public void Send(string text)
        {
            var bytes = Latin1.GetBytes(Frame(text));
            lock (clients)
                clients.ForEach(c => c.GetStream().Write(bytes, 0, bytes.Length));
        }

        private void Serve(TcpClient client)
        {
            var stream = client.GetStream();
            var buffer = new byte[4096];
            string pending = "";
            int count;
            try
            {
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending += Latin1.GetString(buffer, 0, count);
                    foreach (string frame in TakeFrames(ref pending))
                    {
                        string answer;
                        lock (Frames)
                        {
                            Frames.Add(frame);
                            answer = Answer(frame);
                        }
                        Console.WriteLine("Encoder <- " + Printable(frame) + (answer == null ? "" : "\n        -> " + Printable(answer)));
                        if (answer != null)
                        {
                            var bytes = Latin1.GetBytes(answer);
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException)
            {
                // The service may close a connection right after it sends a command.
            }
            lock (clients)
                clients.Remove(client);
            client.Close();
        }

        /// <summary>
        /// Cuts the whole frames off the text received so far: Brassco's end with &lt;END&gt;,
        /// Tesa's with ETX and the check character; each Makfa command starts with '$'.
        /// </summary>
        private IEnumerable<string> TakeFrames(ref string pending)
        {
            var frames = new List<string>();
            if (brand == "Makfa")
            {
                frames.AddRange(pending.Split(new[] { '$' }, StringSplitOptions.RemoveEmptyEntries).Select(c => "$" + c));
                pending = "";
                return frames;
            }
            while (true)
            {
                int end = brand == "Brassco" ? pending.IndexOf("<END>") + 5 : pending.IndexOf(ETX) + 2;
                if (end < 5 || end > pending.Length)
                    return frames;
                frames.Add(pending.Substring(0, end));
                pending = pending.Substring(end);
            }
        }

        private string Answer(string frame)
        {
            switch (brand)
            {
                case "Brassco":
                    return Brassco(Regex.Matches(frame, "<([^>]*)>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray());
                case "Tesa":
                    // The check character is the XOR of the bytes from after STX through ETX.
                    string text = frame.Substring(frame.IndexOf(STX) + 1, frame.IndexOf(ETX) - frame.IndexOf(STX));
                    if (frame[frame.Length - 1] != Check(text))
                        return null;
                    return Tesa(text.TrimEnd(ETX).Split(SEPARATOR));
                default:
                    return Makfa(frame.Substring(1).Split('&'));
            }
        }

        private string WriteCard(string guest, string room, string checkIn, string checkOut)
        {
            string cardNo = (100000 + ++cardCount).ToString();
            Card = new Dictionary<string, string> { ["CARDNO"] = cardNo, ["GUEST"] = guest, ["ROOM"] = room, ["CIN"] = checkIn, ["COUT"] = checkOut };
            return cardNo;
        }

        /// <summary>fields: START, the command, its values, END.</summary>
        private string Brassco(string[] fields)
        {
            switch (fields[1])
            {
                case "CHECKIN":
                case "COPY":
                    return "<" + fields[1] + "><OK><" + WriteCard(fields[2], fields[3], fields[4], fields[5]) + ">";
                case "CHECKOUT":
                    if (Card == null)
                        return "<ERR><-20>";
                    Card = null;
                    return "<CHECKOUT><OK>";
                case "READALL":
                    if (Card == null)
                        return "<READALL><OK>";
                    return "<READALL><OK>" + string.Concat(new[] { "CARDNO", "GUEST", "ROOM", "CIN", "COUT" }.Select(k => "<" + Card[k] + ">"));
                default:
                    return null;
            }
        }

        /// <summary>
        /// fields: empty, the command, client id, E, room, ..., check-in at 10, check-out at 11,
        /// card number at 14. New cards (CN1) and copies (CC1) are answered with the same command.
        /// </summary>
        private string Tesa(string[] fields)
        {
            if (fields.Length < 15 || (fields[1] != "CN1" && fields[1] != "CC1"))
                return null;
            WriteCard("", fields[4], fields[10], fields[11]);
            Card["CARDNO"] = fields[14];
            return Frame(SEPARATOR + fields[1] + SEPARATOR + fields[4] + SEPARATOR);
        }

        private static string Frame(string text)
        {
            return STX + text + ETX + Check(text + ETX);
        }

        private static char Check(string text)
        {
            return (char)Latin1.GetBytes(text).Aggregate(0, (lrc, b) => lrc ^ b);
        }

        /// <summary>fields: the command, then name=value pairs.</summary>
        private string Makfa(string[] fields)
        {
            var values = fields.Skip(1).Select(f => f.Split('=')).ToDictionary(f => f[0], f => f.Length > 1 ? f[1] : "");
            switch (fields[0])
            {
                case "kartolustur":
                    WriteCard(values["musteriadi"], values["odaadi"], values["baslangictarihi"], values["bitistarihi"]);
                    return "KART YAZILDI";
                case "kartoku":
                    if (Card == null)
                        return "BOS KART";
                    return "Oda: " + Card["ROOM"] + " Misafir: " + Card["GUEST"] + " Giris: " + Card["CIN"] + " Cikis: " + Card["COUT"];
                case "kartsil":
                    Card = null;
                    return "KART SILINDI";
                default:
                    return "HATA";
            }
        }

        private static string Printable(string text)
        {
            return text.Replace(STX.ToString(), "<STX>").Replace(ETX.ToString(), "<ETX>");
        }
    }
}
