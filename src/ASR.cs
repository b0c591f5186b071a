/*
 * Client for a remote speech recognition service. Connect first POSTs to an HTTP endpoint to learn
 * a host and port, starts the ProcessMsg thread, then opens a TCP socket. The socket's ReceiveData
 * callback copies each received chunk into a queue guarded by m_lock. ProcessMsg drains that
 * queue, joins fragments into length-prefixed packets, parses their JSON and raises
 * RecognitionReceived with acknowledgements, results or errors. Outgoing commands and audio are
 * framed by ProtocolBuild and written by SendMsg, which drops them while no socket is connected.
 * IsRunning becomes true only when the server acknowledges START.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.IO;
using Newtonsoft.Json;

namespace TalvoTec
{
    class ASR
    {
        /// <summary>
        /// 是否正在运行识别
        /// </summary>
        public bool IsRunning { get; private set; }
        /// <summary>
        /// Keeps the ProcessMsg loop alive; it is cleared by DisConnect, by a failed Connect and by
        /// a successful STOP_ACK.
        /// </summary>
        private bool threadRunning;
        private Socket socket = null;
        private Thread thread = null;
        /// <summary>
        /// Every BeginReceive reuses this buffer, so each chunk is copied out before the next
        /// receive. A single receive reads at most 2048 bytes, so longer packets arrive in several
        /// chunks.
        /// </summary>
        private byte[] receiveBuffer = new byte[2048];
        /// <summary>
        /// The start of a packet that has not fully arrived yet; it is joined to the next receive.
        /// </summary>
        private byte[] m_Rest = new byte[0];
        /// <summary>
        /// 语音识别结果集合
        /// </summary>
        public event Result RecognitionReceived;

        /// <summary>
        /// Runs on whichever thread calls it: the ProcessMsg thread for parsed packets, and the
        /// socket callback thread when the server closes the connection.
        /// </summary>
        private void OnRecognitionReceived(RecognitionResult rResult, string error)
        {
            if (RecognitionReceived != null)
            {
                RecognitionReceived(rResult, error);
            }
        }

        /// <summary>
        /// Chunks handed from the receive callback to the ProcessMsg thread in arrival order; every
        /// access is made under m_lock.
        /// </summary>
        private Queue<byte[]> m_Quene = new Queue<byte[]>();
        private object m_lock = new object();

        public ASR()
        {
            IsRunning = false;
        }

        public bool Connect(string webUrl, out string error)
        {
            try
            {
                // GetServiceExit returns the collector value from the HTTP reply, which is split
                // below as address:port. When the HTTP call fails it returns an empty string and
                // sets error.
                string ip = GetServiceExit(webUrl, out error);
                if (string.IsNullOrEmpty(ip))
                {
                    if (string.IsNullOrEmpty(error))
                        error = "返回空地址";
                    return false;
                }
                // The processing thread starts before the socket connects. If anything below
                // throws, the catch clears threadRunning, so the thread exits at its next loop
                // check.
                thread = new Thread(new ThreadStart(ProcessMsg));
                threadRunning = true;
                this.thread.Start();
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // A value without a colon makes index 1 throw, and a non-numeric address or port
                // throws a parse exception; the catch turns either into error and returns false.
                IPAddress iPAddress = IPAddress.Parse(ip.Split(':')[0]);
                int port = int.Parse(ip.Split(':')[1]);
                IPEndPoint iPEndPoint = new IPEndPoint(iPAddress, port);
                socket.Connect(iPEndPoint);
                // Starts the receive chain; ReceiveData re-arms itself after each chunk.
                socket.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveData), socket);
                return true;
            }
            catch (Exception ex)
            {
                threadRunning = false;
                error = ex.Message;
                return false;
            }

        }

        /// <summary>
        /// Stops the processing loop and drops the socket without sending a STOP command.
        /// </summary>
        public void DisConnect()
        {
            threadRunning = false;
            if (socket != null && socket.Connected)
            {
                socket.Disconnect(false);
            }
            socket = null;
        }

        /// <summary>
        /// The channel argument is sent as chcnt, and each call uses a fresh GUID as msgId. Success
        /// is reported only later, when ProcessMsg sees START_ACK and sets IsRunning.
        /// </summary>
        public void SendStartCommand(int channel)
        {
            string s = Newtonsoft.Json.JsonConvert.SerializeObject(new ASRStartCommand()
            {
                command = "START",
                from = "2",
                modelId = "",
                vocabId = "",
                classVocabId = "",
                msgId = Guid.NewGuid().ToString(),
                chcnt = channel
            });
            byte[] data = ProtocolBuild(s, 0x0B, 0);
            SendMsg(data);
        }

        /// <summary>
        /// Frame layout: bytes 0-3 hold 3 plus the payload length, byte 4 holds the command type,
        /// bytes 5-6 hold the flag, and the payload follows. Multi-byte fields are reversed from
        /// BitConverter order, which gives big-endian on a little-endian host. The 3 counts the
        /// command byte and the flag, not the length field itself. Example: a 10-byte JSON payload
        /// gives length 13 (00 00 00 0D) and a 17-byte frame.
        /// </summary>
        private byte[] ProtocolBuild(string json, byte commandType, short flag)
        {
            byte[] b = UTF8Encoding.UTF8.GetBytes(json);

            int contentLen = b.Length;
            int packageLen = 3 + contentLen;

            byte[] packInt = BitConverter.GetBytes(packageLen);
            Array.Reverse(packInt);
            byte[] flagBytes = BitConverter.GetBytes(flag);
            Array.Reverse(flagBytes);

            byte[] result = new byte[7 + b.Length];
            result[4] = commandType;

            Array.Copy(packInt, 0, result, 0, packInt.Length);
            Array.Copy(flagBytes, 0, result, 5, flagBytes.Length);
            Array.Copy(b, 0, result, 7, b.Length);
            return result;
        }

        /// <summary>
        /// Same framing as the string overload, applied to raw bytes such as audio.
        /// </summary>
        private byte[] ProtocolBuild(byte[] bytes, byte commandType, short flag)
        {
            int contentLen = bytes.Length;
            int packageLen = 3 + contentLen;

            byte[] packInt = BitConverter.GetBytes(packageLen);
            Array.Reverse(packInt);
            byte[] flagBytes = BitConverter.GetBytes(flag);
            Array.Reverse(flagBytes);

            byte[] result = new byte[7 + bytes.Length];
            result[4] = commandType;

            Array.Copy(packInt, 0, result, 0, packInt.Length);
            Array.Copy(flagBytes, 0, result, 5, flagBytes.Length);
            Array.Copy(bytes, 0, result, 7, bytes.Length);
            return result;
        }

        /// <summary>
        /// IsRunning and threadRunning are cleared only when a successful STOP_ACK comes back, and
        /// that also ends ProcessMsg.
        /// </summary>
        public void SendStopCommand()
        {
            string s = Newtonsoft.Json.JsonConvert.SerializeObject(new ASRStopCommand()
            {
                command = "STOP",
                from = "2",
                msgId = Guid.NewGuid().ToString()
            });

            byte[] data = ProtocolBuild(s, 0x0B, 0);
            SendMsg(data);
        }

        /// <summary>
        /// Returns the byte count reported by Socket.Send. Returns 0 without sending when there is
        /// no connected socket.
        /// </summary>
        private int SendMsg(byte[] data)
        {
            if (socket != null && socket.Connected)
            {
                return socket.Send(data);
            }
            return 0;
        }

        private void ReceiveData(IAsyncResult ar)
        {
            Socket client = (Socket)ar.AsyncState;
            try
            {
                int length = client.EndReceive(ar);
                // Zero bytes means the server closed the connection. The chain is not re-armed,
                // and listeners get an empty result with a disconnect message.
                if (length < 1)
                {
                    client.Close();
                    socket = null;
                    OnRecognitionReceived(new RecognitionResult(), "服务端已断开连接");
                }
                else
                {
                    // Copied because the next receive overwrites receiveBuffer, possibly before
                    // ProcessMsg reads this chunk.
                    byte[] copy = new byte[length];
                    System.Array.Copy(receiveBuffer, 0, copy, 0, length);
                    lock (m_lock)
                    {
                        m_Quene.Enqueue(copy);
                    }
                    socket.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, ReceiveData, socket);
                }
            }
            catch (Exception)
            {
                // After a failed EndReceive, the chain continues only while the socket is still
                // connected; otherwise receiving stops without raising an event.
                if (socket != null && socket.Connected)
                {
                    socket.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, ReceiveData, socket);
                }
            }

        }

        /// <summary>
        /// Polls the queue every 10 ms. Each chunk is prefixed with any partial packet left over
        /// from the previous chunk. It is then split into whole packets by their 4-byte big-endian
        /// length, which does not count the length field itself. Each packet's first byte selects
        /// how its JSON is handled.
        /// </summary>
        private void ProcessMsg()
        {
            while (threadRunning)
            {
                byte[] temp = null;
                lock (m_lock)
                {
                    if (m_Quene.Count > 0)
                    {
                        temp = m_Quene.Dequeue();
                    }
                }

                if (temp == null)
                {
                    System.Threading.Thread.Sleep(10);
                    continue;
                }

                // Any exception from parsing, from JSON or from a listener's handler is swallowed
                // by the empty catch below, and the loop moves on to the next chunk.
                try
                {
                    // A packet cut off at the end of the previous chunk is completed here by
                    // prepending its stored start.
                    if (m_Rest.Length > 0)
                    {
                        byte[] joined = new byte[m_Rest.Length + temp.Length];
                        Array.Copy(m_Rest, 0, joined, 0, m_Rest.Length);
                        Array.Copy(temp, 0, joined, m_Rest.Length, temp.Length);
                        temp = joined;
                    }
                    m_Rest = new byte[0];
                    List<byte[]> dataSource = new List<byte[]>();
                    byte[] packInt = new byte[4];
                    Array.Copy(temp, 0, packInt, 0, Math.Min(temp.Length, packInt.Length));
                    Array.Reverse(packInt);
                    // Fast path: if the first length field plus its own 4 bytes covers exactly the
                    // whole chunk, the chunk is a single packet.
                    int packageLen = BitConverter.ToInt32(packInt, 0) + 4;
                    if (temp.Length != packageLen)
                    {
                        int j = 0;
                        // Walks packets while at least a 4-byte header remains. Example: a 30-byte
                        // chunk whose first header says 13 yields a 17-byte packet and j = 17. If
                        // the next header says 20 but only 9 bytes follow it, the loop breaks and
                        // the 13 bytes from j onward are kept in m_Rest.
                        for (; j <= temp.Length - 4;)
                        {
                            byte[] head = new byte[4];
                            Array.Copy(temp, j, head, 0, head.Length);
                            Array.Reverse(head);
                            int len = BitConverter.ToInt32(head, 0);
                            if (len < 1 || len > temp.Length - j - head.Length)
                            {
                                // A broken length drops the rest; a packet cut short waits for its remainder.
                                if (len < 1)
                                    j = temp.Length;
                                break;
                            }
                            byte[] item = new byte[len + head.Length];
                            Array.Copy(temp, j, item, 0, item.Length);
                            dataSource.Add(item);
                            j = j + len + head.Length;
                        }
                        // Everything not consumed, including fewer than 4 trailing bytes, is
                        // carried into the next chunk. It is empty when a length below 1 moved j
                        // to the end.
                        m_Rest = new byte[temp.Length - j];
                        Array.Copy(temp, j, m_Rest, 0, m_Rest.Length);
                    }
                    else
                    {
                        dataSource.Add(temp);
                    }

                    foreach (var data in dataSource)
                    {
                        byte[] len = new byte[4];
                        Array.Copy(data, 0, len, 0, len.Length);
                        Array.Reverse(len);
                        // resData is the packet after its length field: a command byte followed by
                        // UTF-8 JSON.
                        byte[] resData = new byte[BitConverter.ToInt32(len, 0)];
                        Array.Copy(data, 4, resData, 0, resData.Length);

                        byte commandType = resData[0];

                        byte[] s = new byte[resData.Length - 1];
                        Array.Copy(resData, 1, s, 0, s.Length);

                        string strResult = UTF8Encoding.UTF8.GetString(s, 0, s.Length);

                        // Command 0x0C acknowledges START or STOP. A failed acknowledgement is
                        // reported with a null result and the server's msg.
                        if (commandType == 0x0C)
                        {
                            ASRStartStopACKCommand startACK = JsonConvert.DeserializeObject<ASRStartStopACKCommand>(strResult);
                            if (startACK.success)
                            {
                                if (startACK.command == "START_ACK")
                                {
                                    IsRunning = true;
                                }
                                if (startACK.command == "STOP_ACK")
                                {
                                    // Clearing threadRunning ends this loop after the current
                                    // chunk. Packets that arrive later stay queued and are not
                                    // processed.
                                    IsRunning = false;
                                    threadRunning = false;
                                }
                            }
                            else
                            {
                                OnRecognitionReceived(null, startACK.msg);
                            }
                        }

                        // Command 0x01 carries a recognition update. Its text arrives as
                        // Base64-encoded UTF-8 and is decoded in place. When there is no result
                        // object, the status code becomes the error text.
                        if (commandType == 0x01)
                        {
                            string msg = string.Empty;
                            ASRReceiveCommand receive = JsonConvert.DeserializeObject<ASRReceiveCommand>(strResult);
                            RecognitionResult rResult = new RecognitionResult();
                            rResult.channel = receive.cno;
                            rResult.finish = receive.finish;
                            if (receive.result != null)
                            {
                                rResult.result = receive.result;
                                rResult.result.text = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(receive.result.text));
                            }
                            else
                            {
                                msg = receive.status_code.ToString();
                            }
                            OnRecognitionReceived(rResult, msg);
                        }
                    }
                }
                catch
                {

                }
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// POSTs {"lan":"0"} to url and returns the collector field of the JSON reply. On any
        /// exception it returns an empty string, and error holds the exception message.
        /// </summary>
        private string GetServiceExit(string url, out string error)
        {
            string returnMsg = string.Empty;
            try
            {
                WebRequest request = System.Net.WebRequest.Create(url);
                request.Method = "POST";
                Stream stream = request.GetRequestStream();
                string content = JsonConvert.SerializeObject(new ASRURLCommand() { lan = "0" });
                stream.Write(Encoding.UTF8.GetBytes(content), 0, Encoding.UTF8.GetBytes(content).Length);
                stream.Close();
                stream.Dispose();
                HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse();
                StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8);
                returnMsg = streamReader.ReadToEnd();
                streamReader.Close();
                httpWebResponse.Close();
                returnMsg = JsonConvert.DeserializeObject<ASRURLACKCommand>(returnMsg).collector;
                error = string.Empty;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return returnMsg;
        }

        /// <summary>
        /// Audio is framed with command type 0x00 and the channel in the 2-byte flag field. The int
        /// is cast to short, so values outside -32768..32767 wrap. Example: channel 2 gives flag
        /// bytes 00 02.
        /// </summary>
        public void SendAudioData(byte[] bytetemp, int channel)
        {
            byte[] byteData = ProtocolBuild(bytetemp, 0x00, (short)channel);
            SendMsg(byteData);
        }
    }

    /// <summary>
    /// Request body for the address lookup; GetServiceExit always sends lan as "0".
    /// </summary>
    class ASRURLCommand
    {
        public string lan { get; set; }
    }

    /// <summary>
    /// Reply to the address lookup; GetServiceExit reads only collector from it.
    /// </summary>
    class ASRURLACKCommand
    {
        public String collector { get; set; }
        public int crosstalk { get; set; }
    }

    /// <summary>
    /// START request body serialized by SendStartCommand, which leaves modelId, vocabId and
    /// classVocabId empty.
    /// </summary>
    class ASRStartCommand
    {
        public string modelId { get; set; }

        public string vocabId { get; set; }

        public string classVocabId { get; set; }

        public int chcnt { get; set; }

        public string msgId { get; set; }

        public string command { get; set; }

        public string from { get; set; }
    }

    /// <summary>
    /// Body of a 0x0C packet; command tells START_ACK apart from STOP_ACK.
    /// </summary>
    class ASRStartStopACKCommand
    {
        public string command { get; set; }
        public string msgId { get; set; }
        public bool success { get; set; }
        public string msg { get; set; }
    }

    class ASRStopCommand
    {
        public string msgId { get; set; }

        public string command { get; set; }

        public string from { get; set; }
    }

    /// <summary>
    /// Body of a 0x01 packet. cno becomes RecognitionResult.channel, and status_code is used as
    /// error text only when result is null.
    /// </summary>
    class ASRReceiveCommand
    {
        public string msgId { get; set; }

        public int cno { get; set; }

        public int status_code { get; set; }

        public int finish { get; set; }

        public ASRResult result { get; set; }
    }

    public class ASRResult
    {
        public int status_code { get; set; }

        public int begin_time { get; set; }

        public int end_time { get; set; }

        public int sentence_id { get; set; }

        /// <summary>
        /// Base64 text on the wire; ProcessMsg replaces it with the decoded string before listeners
        /// see it.
        /// </summary>
        public string text { get; set; }
    }

    class HeartCommand
    {
        public string msgId { get; set; }

        public string command { get; set; }

        public string from { get; set; }
    }

    class ErrorMsg
    {
        public string msgId { get; set; }

        public int cno { get; set; }

        public int status_code { get; set; }
    }
}
