/*
 * Runs TalvoTec.YJASR end to end against the RecognitionServer from AsrServer. Each test builds a
 * temporary room folder with Room, subscribes DataReceived or DeviceErrorInfo into a
 * BlockingCollection, calls Init before Start, and always calls Stop in a finally block. Callbacks
 * are read back with Take, so a result that never arrives fails the test after 30 seconds instead
 * of hanging it. KeepsAResultLongerThanOneReceive sets up its own discovery listener and collector
 * and uses Session only to frame one hand-made packet.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AsrServer;
using TalvoTec;
using Xunit;

// Every session listens on the fixed port 8877, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YJASR.Tests
{
    public class YJASRTests
    {
        /// <summary>
        /// Static field initializers run before the static constructor body, so the shared server
        /// is already listening when SetMinThreads runs. Every test that passes Url to Init shares
        /// this one server for the whole run.
        /// </summary>
        static readonly string Url = RecognitionServer.Start(FreePort());

        static YJASRTests()
        {
            // The test host keeps pool threads blocked (its message loop, these tests' waits). PandoraServer takes
            // each receive as one message, so a socket callback left waiting for a new pool thread merges the
            // device's frames and audio is lost.
            ThreadPool.SetMinThreads(16, 16);
        }

        [Fact]
        public void RecognizesEachChannelAndStartsAgainAfterStop()
        {
            // Both speakers play in one room. The assertions below expect the speaker at 45 to
            // come out on channel 1 and the one at 200 on channel 0.
            string room = Room((45, "hello world"), (200, "good morning"));
            var results = new BlockingCollection<(RecognitionResult result, string error)>();
            TalvoTec.YJASR asr = new TalvoTec.YJASR();
            asr.DataReceived += (result, error) => results.Add((result, error));
            asr.Init(Url, room);
            for (int round = 0; round < 2; round++)
            {
                // Drains results left from the previous round so that round 2 reads only its own.
                // TryTake without a timeout returns false at once when the collection is empty.
                while (results.TryTake(out _)) { }
                try
                {
                    asr.Start(2, out string error);
                    Assert.Equal("", error);
                    var texts = new Dictionary<int, string>();
                    // Runs until both channels have delivered a text. A second result on the same
                    // channel overwrites its entry and does not count twice.
                    while (texts.Count < 2)
                    {
                        var (result, resultError) = Take(results);
                        Assert.Equal("", resultError);
                        Assert.Equal(1, result.finish);
                        texts[result.channel] = result.result.text;
                    }
                    Assert.Equal("hello world", texts[1]);
                    Assert.Equal("good morning", texts[0]);
                }
                finally
                {
                    // Stop runs at the end of each round, so round 2 proves that Start works again
                    // on the same instance after Stop.
                    asr.Stop();
                }
            }
        }

        [Fact]
        public void ServesTheDeviceAgainWhenItReconnects()
        {
            string room = Room((90, "hello world"));
            var results = new BlockingCollection<(RecognitionResult result, string error)>();
            TalvoTec.YJASR asr = new TalvoTec.YJASR();
            asr.DataReceived += (result, error) => results.Add((result, error));
            asr.Init(Url, room);
            try
            {
                asr.Start(1, out _);
                Assert.Equal("hello world", Take(results).result.result.text);
                foreach (Process device in Process.GetProcessesByName("PandoraAP.exe"))
                    device.Kill();
                // Launches a fresh PandoraAP.exe from the room, with the room as working
                // directory. The next Take expects the same sentence again with no new call to
                // Start.
                Process.Start(new ProcessStartInfo(Path.Combine(room, "PandoraAP.exe")) { WorkingDirectory = room });
                Assert.Equal("hello world", Take(results).result.result.text);
            }
            finally
            {
                asr.Stop();
            }
        }

        /// <summary>The service's packet is bigger than the library's 2048-byte receive buffer, so it arrives in pieces.</summary>
        [Fact]
        public void KeepsAResultLongerThanOneReceive()
        {
            TcpListener collector = new TcpListener(IPAddress.Loopback, 0);
            collector.Start();
            string url = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener discovery = new HttpListener();
            discovery.Prefixes.Add(url);
            discovery.Start();
            discovery.GetContextAsync().ContinueWith(context =>
            {
                context.Result.Response.OutputStream.Write(Encoding.UTF8.GetBytes("{\"collector\":\"" + collector.LocalEndpoint + "\"}"));
                context.Result.Response.Close();
            });
            // That is 300 × 11 characters plus 299 spaces, which gives 3599 bytes. In Base64 that
            // becomes 1200 groups × 4 = 4800 characters, far beyond 2048.
            string text = string.Join(" ", Enumerable.Repeat("hello world", 300));
            var results = new BlockingCollection<(RecognitionResult result, string error)>();
            TalvoTec.YJASR asr = new TalvoTec.YJASR();
            asr.DataReceived += (result, error) => results.Add((result, error));
            asr.Init(url, Room());
            try
            {
                asr.Start(1, out string error);
                Assert.Equal("", error);
                using TcpClient service = collector.AcceptTcpClient();
                // Only Session's framing is used here: a 4-byte length, type 0x01 and the JSON.
                // Run is never called, so nothing reads what the library sends on this socket.
                new Session(service).Send(0x01, new { cno = 0, finish = 1, result = new { text = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) } });
                Assert.Equal(text, Take(results).result.result.text);
            }
            finally
            {
                asr.Stop();
                discovery.Stop();
                collector.Stop();
            }
        }

        [Fact]
        public void DeviceWithoutSpeakersFailsItsCheck()
        {
            var errors = new BlockingCollection<string>();
            TalvoTec.YJASR asr = new TalvoTec.YJASR();
            asr.DeviceErrorInfo += errors.Add;
            asr.Init(Url, Room());
            try
            {
                asr.Start(2, out string error);
                Assert.Equal("", error);
                // Room() holds no wav files. Start still reports no error, and the failure arrives
                // later through DeviceErrorInfo.
                Assert.Equal("检查硬件失败", Take(errors));
            }
            finally
            {
                asr.Stop();
            }
        }

        [Fact]
        public void StartReportsItsErrors()
        {
            TalvoTec.YJASR asr = new TalvoTec.YJASR();
            asr.Init("", "");
            asr.Start(1, out string error);
            Assert.Equal("webUrl或潘多拉AP路径空地址", error);

            string room = Room();
            // Nothing listens on a freshly freed port, so any non-empty error is accepted here.
            asr.Init("http://127.0.0.1:" + FreePort() + "/", room);
            asr.Start(1, out error);
            Assert.NotEqual("", error);
            try
            {
                // Init can be called again on the same instance to replace the URL and folder
                // before a successful Start.
                asr.Init(Url, room);
                asr.Start(1, out error);
                Assert.Equal("", error);
                // A second Start without Stop gives its own distinct error rather than starting
                // again.
                asr.Start(1, out error);
                Assert.Equal("已启动", error);
            }
            finally
            {
                asr.Stop();
            }

            TalvoTec.YJASR withoutAP = new TalvoTec.YJASR();
            // An empty temporary folder has no PandoraAP.exe to launch.
            withoutAP.Init(Url, Directory.CreateTempSubdirectory().FullName);
            try
            {
                withoutAP.Start(1, out error);
                Assert.Equal("启动AP失败", error);
            }
            finally
            {
                withoutAP.Stop();
            }
        }

        [Fact]
        public void ServiceRefusesFiveChannels()
        {
            var results = new BlockingCollection<(RecognitionResult result, string error)>();
            TalvoTec.YJASR asr = new TalvoTec.YJASR();
            asr.DataReceived += (result, error) => results.Add((result, error));
            asr.Init(Url, Room());
            try
            {
                // The server's Command accepts only 1 to 4 channels. It answers with success
                // false, and the test expects a null result carrying that server message as the
                // error.
                asr.Start(5, out string error);
                var (result, resultError) = Take(results);
                Assert.Null(result);
                Assert.Equal("chcnt must be 1 to 4", resultError);
            }
            finally
            {
                asr.Stop();
            }
        }

        [Fact]
        public void UtteranceWithoutWordsGivesTheStatusCode()
        {
            var results = new BlockingCollection<(RecognitionResult result, string error)>();
            TalvoTec.YJASR asr = new TalvoTec.YJASR();
            asr.DataReceived += (result, error) => results.Add((result, error));
            // A null text makes Room write a 1-second 440 Hz tone. Its utterance yields no words,
            // so the server's Finish sends NoWordsStatus with no result, and the library is
            // expected to pass it on as the error string "1".
            asr.Init(Url, Room((90, null)));
            try
            {
                asr.Start(1, out string error);
                Assert.Equal("", error);
                var (result, resultError) = Take(results);
                Assert.Equal(0, result.channel);
                Assert.Null(result.result);
                Assert.Equal(RecognitionServer.NoWordsStatus.ToString(), resultError);
            }
            finally
            {
                asr.Stop();
            }
        }

        static T Take<T>(BlockingCollection<T> items)
        {
            // On timeout the assertion fails with its message, so this method never returns a
            // default value.
            Assert.True(items.TryTake(out T item, TimeSpan.FromSeconds(30)), "nothing came within 30 s");
            return item;
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port. It is read back and the listener is
            // released so the caller can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A folder holding PandoraAP.exe and one speaker a pair: flite's voice, or a tone when the text is null.</summary>
        static string Room(params (int angle, string text)[] speakers)
        {
            string room = Directory.CreateTempSubdirectory().FullName;
            // Copies the PandoraAP.exe from the stubs folder under the test output directory. With
            // no speakers the room holds only this file.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "PandoraAP.exe"), Path.Combine(room, "PandoraAP.exe"));
            foreach (var (angle, text) in speakers)
            {
                // Each wav is named after its angle; for example, (45, "hello world") becomes
                // 45.wav.
                string wav = Path.Combine(room, angle + ".wav");
                // sox's -n null input synthesizes 16 kHz, mono, 16-bit audio: 1 second of a 440 Hz
                // sine. flite speaks the text with the slt voice.
                string[] args = text == null
                    ? new[] { "-n", "-r", "16000", "-c", "1", "-b", "16", wav, "synth", "1", "sine", "440" }
                    : new[] { "-voice", "slt", "-t", text, "-o", wav };
                // Waits for each tool to exit so that every wav file is complete before the room
                // is handed to Init.
                Process.Start(new ProcessStartInfo(text == null ? "sox" : "flite", args)).WaitForExit();
            }
            return room;
        }
    }
}
