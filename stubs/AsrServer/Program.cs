// Stand-in for the recognition service that src/ASR.cs talks to: HTTP discovery on
// http://127.0.0.1:<port>/, then a TCP collector on a free loopback port. Each channel's audio is
// recognized for real by Debian's pocketsphinx_continuous.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AsrServer
{
    public static class RecognitionServer
    {
        /// <summary>status_code of an utterance in which pocketsphinx found no words.</summary>
        public const int NoWordsStatus = 1;

        public static void Main(string[] args)
        {
            Console.WriteLine(Start(int.Parse(args[0])));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts serving and returns the URL to give to YJASR.Init.</summary>
        public static string Start(int port)
        {
            TcpListener collector = new TcpListener(IPAddress.Loopback, 0);
            collector.Start();
            string address = "127.0.0.1:" + ((IPEndPoint)collector.LocalEndpoint).Port;
            string url = "http://127.0.0.1:" + port + "/";
            HttpListener http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            Background(() =>
            {
                while (true)
                {
                    HttpListenerContext context = http.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { collector = address, crosstalk = 0 }));
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            Background(() =>
            {
                while (true)
                {
                    TcpClient client = collector.AcceptTcpClient();
                    Background(() => new Session(client).Run());
                }
            });
            return url;
        }

        static void Background(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }
    }

    /// <summary>One client: packets of a 4-byte big-endian length, a type byte, a 2-byte flag and the payload.</summary>
    public class Session
    {
        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly object sendLock = new object();
        readonly List<Recognizer> recognizers = new List<Recognizer>();

        public Session(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte[] head = new byte[4];
                while (true)
                {
                    stream.ReadExactly(head);
                    byte[] packet = new byte[BinaryPrimitives.ReadInt32BigEndian(head)];
                    stream.ReadExactly(packet);
                    int flag = packet[1] << 8 | packet[2];
                    if (packet[0] == 0x0B)
                        Command(JObject.Parse(Encoding.UTF8.GetString(packet, 3, packet.Length - 3)));
                    else if (packet[0] == 0x00 && flag < recognizers.Count)
                        recognizers[flag].Feed(packet, 3, packet.Length - 3);
                }
            }
            catch (IOException) { } // EndOfStreamException too: the client has gone
            finally
            {
                foreach (Recognizer recognizer in recognizers)
                    recognizer.End();
                client.Close();
            }
        }

        void Command(JObject command)
        {
            if ((string)command["command"] != "START")
                return;
            int channels = (int)command["chcnt"];
            bool success = channels >= 1 && channels <= 4;
            for (int c = 0; success && c < channels; c++)
                recognizers.Add(new Recognizer(c, this));
            Send(0x0C, new { command = "START_ACK", msgId = (string)command["msgId"], success, msg = success ? "" : "chcnt must be 1 to 4" });
        }

        /// <summary>Each packet goes out in one write: a 4-byte big-endian length, the type byte and the JSON.</summary>
        public void Send(byte type, object body)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            byte[] packet = new byte[5 + json.Length];
            BinaryPrimitives.WriteInt32BigEndian(packet, 1 + json.Length);
            packet[4] = type;
            json.CopyTo(packet, 5);
            lock (sendLock)
            {
                try { stream.Write(packet, 0, packet.Length); }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            }
        }
    }

    /// <summary>One channel's pocketsphinx_continuous, fed on standard input; it ends each utterance by itself.</summary>
    class Recognizer
    {
        readonly int channel;
        readonly Session session;
        readonly Process process;
        readonly List<(string word, double start, double end)> words = new List<(string, double, double)>();
        int sentenceId;

        public Recognizer(int channel, Session session)
        {
            this.channel = channel;
            this.session = session;
            process = Process.Start(new ProcessStartInfo("pocketsphinx_continuous", "-infile /dev/stdin -time yes -logfn /dev/null")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) Line(e.Data); };
            process.BeginOutputReadLine();
        }

        public void Feed(byte[] audio, int offset, int count)
        {
            process.StandardInput.BaseStream.Write(audio, offset, count);
            process.StandardInput.BaseStream.Flush();
        }

        public void End()
        {
            try { process.Kill(); }
            catch (InvalidOperationException) { }
        }

        /// <summary>The hypothesis line, then one line "word start end prob" a word from &lt;s&gt; to &lt;/s&gt;.</summary>
        void Line(string line)
        {
            string[] parts = line.Split(' ');
            if (parts.Length != 4
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double start)
                || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double end))
                return;
            string word = parts[0];
            if (word == "</s>")
                Finish();
            else if (!word.StartsWith("<") && !word.StartsWith("["))
            {
                int mark = word.IndexOf('(');
                words.Add((mark > 0 ? word.Substring(0, mark) : word, start, end));
            }
        }

        void Finish()
        {
            sentenceId++;
            string msgId = Guid.NewGuid().ToString();
            if (words.Count == 0)
                session.Send(0x01, new { msgId, cno = channel, status_code = RecognitionServer.NoWordsStatus, finish = 1 });
            else
                session.Send(0x01, new
                {
                    msgId,
                    cno = channel,
                    status_code = 0,
                    finish = 1,
                    result = new
                    {
                        status_code = 0,
                        begin_time = (int)Math.Round(words[0].start * 1000),
                        end_time = (int)Math.Round(words.Last().end * 1000),
                        sentence_id = sentenceId,
                        text = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join(" ", words.Select(w => w.word))))
                    }
                });
            words.Clear();
        }
    }
}
