/*
 * Bridges a local audio-capture helper process and a speech recognizer. Start first connects the
 * recognizer to the web URL, then starts a PandoraServer and launches PandoraAP.exe from the
 * configured folder. Feedback messages from the helper drive a handshake: a successful Check sends
 * a Config with per-channel angle ranges, and a successful Config sends Start. After that,
 * AsrRequest messages carry audio per channel to the recognizer, whose results surface through
 * DataReceived, while server and command errors surface through DeviceErrorInfo. Outgoing commands
 * are packed natively with protobuf-c and sent with a varint length prefix. Stop shuts the helper
 * down, stops the server and kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;

namespace TalvoTec
{
    public class YJASR
    {
        /// <summary>
        /// Created in InitPandora; while it is null PandoraBaseCommand drops every command without
        /// reporting anything.
        /// </summary>
        PandoraServer server;
        ASR asr;
        /// <summary>
        /// Set by Start; chooses the angle layout in PandoraConfig and caps which channel ids
        /// ReceiveAudioData forwards.
        /// </summary>
        int m_channelCount = 0;
        Thread thread;

        //语音识别数据结果回调
        public event DataCallBack DataReceived;
        protected virtual void OnDataReceived(RecognitionResult rResult, string error)
        {
            if (this.DataReceived != null)
            {
                this.DataReceived(rResult, error);
            }
        }

        private bool isStart = false;//已启动

        //Device信息回调
        public event DeviceErrorInfoHandle DeviceErrorInfo;
        protected virtual void OnDeviceErrorInfo(string error)
        {
            if (this.DeviceErrorInfo != null)
            {
                this.DeviceErrorInfo(error);
            }
        }

        private string m_Url = string.Empty;
        private string m_Path = string.Empty;

        public YJASR() { }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="url">连接Web服务器地址</param>
        /// <param name="path">启动AP执行文件的目录</param>
        public void Init(string url, string path)
        {
            // Only stores the values; nothing connects or launches until Start.
            m_Url = url;
            m_Path = path;
        }

        /// <summary>
        /// 启动SDK
        /// </summary>
        /// <param name="channelCount">硬件通道数，和硬件设置一致，可选值（1/2/3/4）</param>
        public void Start(int channelCount, out string error)
        {
            if (!isStart)
            {
                // Start is rejected only when both url and path are empty; either one alone lets
                // startup proceed.
                if (string.IsNullOrEmpty(m_Url) && string.IsNullOrEmpty(m_Path))
                {
                    error = "webUrl或潘多拉AP路径空地址";
                    return;
                }
                m_channelCount = channelCount;
                // A non-empty error here returns before any server or process is created and
                // leaves isStart false.
                InitASR(channelCount, out error);
                if (error != "")
                    return;
                error = InitPandora(channelCount);
                // Set even when InitPandora returned an error text, so another Start attempt needs
                // Stop first; that text is still passed back as error.
                isStart = true;
            }
            else
                error = "已启动";
        }
        private void InitASR(int channelCount, out string error)
        {

            asr = new ASR();
            asr.RecognitionReceived += new Result(Asr_RecognitionReceived);
            asr.Connect(m_Url, out error);
            // The start command is sent right after Connect whatever error Connect set; Start
            // checks that error only after this returns.
            asr.SendStartCommand(channelCount);
        }
        private void Asr_RecognitionReceived(RecognitionResult rResult, string error)
        {
            OnDataReceived(rResult, error);
        }

        private string InitPandora(int channel)
        {
            string str = string.Empty;
            server = new PandoraServer();
            server.DataReceived += Client_DataReceived;

            server.ErrorReceived += Client_ErrorReceived;
            // The helper executable is launched only after the server starts successfully;
            // otherwise the server's own error text is returned. An empty string means success.
            if (server.Start(out str))
            {
                str = RunPandoraDevice();
            }
            return str;
        }
        /// <summary>
        /// Dispatches by method name: Feedback drives the startup handshake and AsrRequest carries
        /// audio; null messages and other methods are ignored.
        /// </summary>
        private void Client_DataReceived(PanMessage message)
        {
            if (message != null)
            {
                switch (message.Method)
                {
                    case "Feedback":
                        ReceiveFeedback(message.Args);
                        break;
                    case "AsrRequest":
                        ReceiveAudioData(message.Persons);
                        break;
                    default:
                        break;
                }
            }
        }
        private void Client_ErrorReceived(string error)
        {
            OnDeviceErrorInfo(error);
        }

        /// <summary>
        /// args[0] names the step being acknowledged and args[1] equals "1" on success, so at least
        /// two entries are expected. Check and Config form a chain: a successful Check sends the
        /// channel layout, and a successful Config sends Start.
        /// </summary>
        private void ReceiveFeedback(List<string> args)
        {
            switch (args[0])
            {
                case "Check":
                    if (args[1].Equals("1"))
                        PandoraConfig(m_channelCount);
                    else
                        OnDeviceErrorInfo("检查硬件失败");
                    break;
                case "Config":
                    if (args[1].Equals("1"))
                        PandoraStart();
                    break;
                case "Volume":
                    if (args[1].Equals("1"))
                    { }
                    break;
                case "Start":
                    if (args[1].Equals("1"))
                    { }
                    break;
                case "Stop":
                    if (args[1].Equals("1"))
                    { }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 启动音频接收
        /// </summary>
        private void PandoraStart()
        {
            PanMessage message = new PanMessage() { Method = "Start" };
            PandoraBaseCommand(message);
        }

        /// <summary>
        /// Frames a message for the helper as a varint length prefix plus a protobuf-c packed body.
        /// All unmanaged memory is freed in finally, and any failure is reported through DeviceErrorInfo.
        /// </summary>
        private void PandoraBaseCommand(PanMessage message)
        {
            // Without a server there is no client to send to, so the command is dropped.
            if (server == null)
                return;
            Pandora__PanMessage nativeMessage = new Pandora__PanMessage();
            IntPtr[] nativeArrayPtr = null;
            IntPtr[] nativePersonPtr = null;
            IntPtr[] nativePersonIdPtr = null;

            try
            {
                // Runs before any field is filled, so the assignments below override whatever the
                // native init set.
                Proto3.pandora__pan_message__init(ref nativeMessage);

                //设置Method
                nativeMessage.method = Marshal.StringToHGlobalAnsi(message.Method);

                if (message.Args != null)
                {
                    //设置Args
                    nativeMessage.n_args = (uint)message.Args.Count;
                    // Each argument is copied to its own ANSI string in unmanaged memory; this
                    // array keeps the addresses so finally can free them once packing is done.
                    nativeArrayPtr = new IntPtr[message.Args.Count];
                    for (int i = 0; i < message.Args.Count; i++)
                    {
                        nativeArrayPtr[i] = Marshal.StringToHGlobalAnsi(message.Args[i]);
                    }
                    //ptr为C++中指针列表的起始地址
                    nativeMessage.args = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)) * message.Args.Count);
                    for (int i = 0; i < message.Args.Count; i++)
                    {
                        // Writes the i-th string address into the contiguous pointer table at
                        // offset i times the pointer size, e.g. 8 bytes per slot in a 64-bit
                        // process.
                        Marshal.StructureToPtr(nativeArrayPtr[i], nativeMessage.args + i * Marshal.SizeOf(typeof(IntPtr)), true);
                    }
                }
                if (message.Persons != null)
                {
                    //设置persons
                    nativeMessage.n_persons = (uint)message.Persons.Count;
                    nativePersonPtr = new IntPtr[message.Persons.Count];
                    nativePersonIdPtr = new IntPtr[message.Persons.Count];
                    for (int i = 0; i < message.Persons.Count; i++)
                    {
                        // Each person's audio is copied into a fresh unmanaged buffer and their id
                        // into an ANSI string; both address arrays are kept for release in
                        // finally.
                        nativePersonPtr[i] = Marshal.AllocHGlobal(message.Persons[i].AudioData.Length);
                        nativePersonIdPtr[i] = Marshal.StringToHGlobalAnsi(message.Persons[i].Id);
                        Marshal.Copy(message.Persons[i].AudioData, 0, nativePersonPtr[i], message.Persons[i].AudioData.Length);
                    }
                    //ptr为C++中指针列表的起始地址
                    nativeMessage.persons = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)) * message.Persons.Count);
                    for (int i = 0; i < message.Persons.Count; i++)
                    {
                        // Each pointer-sized slot of the persons table receives the address of the
                        // matching copied audio buffer.
                        Marshal.StructureToPtr(nativePersonPtr[i], nativeMessage.persons + i * Marshal.SizeOf(typeof(IntPtr)), true);
                    }

                }
                // The packed size is queried first so the output buffer matches exactly what pack
                // writes.
                UInt32 messageSize = Proto3.pandora__pan_message__get_packed_size(ref nativeMessage);
                IntPtr temp = Marshal.AllocHGlobal((int)messageSize);
                Proto3.pandora__pan_message__pack(ref nativeMessage, temp);
                byte[] packedMessage = new byte[messageSize];
                if (temp != IntPtr.Zero)
                {
                    Marshal.Copy(temp, packedMessage, 0, (int)messageSize);
                    Marshal.FreeHGlobal(temp);
                }

                // The receiver gets a varint byte count before each body; a 300-byte body, for
                // example, goes out as 0xAC 0x02 followed by the 300 bytes.
                byte[] varintedMessageLength = VarintLength(packedMessage.Length);

                byte[] data = new byte[packedMessage.Length + varintedMessageLength.Length];
                Array.Copy(varintedMessageLength, 0, data, 0, varintedMessageLength.Length);
                Array.Copy(packedMessage, 0, data, varintedMessageLength.Length, packedMessage.Length);

                // If no client has connected yet, the framed bytes are discarded.
                if (server.Client != null)
                    server.Client.Send(data);
            }
            catch (Exception ex)
            {
                // Exceptions from marshalling, packing or sending are reported as device errors
                // instead of propagating; finally still runs afterwards.
                OnDeviceErrorInfo(ex.Message);
                return;
            }
            finally
            {
                Marshal.FreeHGlobal(nativeMessage.method);
                // Entries that were never filled remain IntPtr.Zero, which FreeHGlobal ignores.
                if (nativeMessage.n_args > 0)
                {
                    foreach (IntPtr ptr in nativeArrayPtr)
                    {
                        Marshal.FreeHGlobal(ptr);
                    }
                    Marshal.FreeHGlobal(nativeMessage.args);
                }

                if (nativeMessage.n_persons > 0)
                {
                    foreach (IntPtr ptr in nativePersonPtr)
                    {
                        Marshal.FreeHGlobal(ptr);
                    }
                    foreach (IntPtr ptr in nativePersonIdPtr)
                    {
                        Marshal.FreeHGlobal(ptr);
                    }
                    Marshal.FreeHGlobal(nativeMessage.persons);
                }
            }
        }
        /// <summary>
        /// Encodes a non-negative length as a base-128 varint: low seven bits first, with the top
        /// bit set on every byte except the last. For 300, 300|0x80 truncates to 0xAC and
        /// 300&gt;&gt;7 is 2, giving {0xAC, 0x02}. Lengths under 128 give one byte, and an int
        /// needs at most five, matching the list capacity.
        /// </summary>
        private byte[] VarintLength(int length)
        {
            List<byte> list = new List<byte>(5);
            while (length >= 0x80)
            {
                list.Add((byte)(length | 0x80));
                length = length >> 7;
            }
            list.Add((byte)length);
            return list.ToArray();
        }

        private void ReceiveAudioData(List<Person> persons)
        {
            foreach (var m in persons)
            {
                // Audio is dropped while the recognizer is missing or not running.
                if (asr != null && asr.IsRunning)
                {
                    // A person's id is the channel index as decimal text; indices at or beyond the
                    // configured count are skipped, so a 2-channel setup forwards only ids 0 and
                    // 1.
                    int channel = int.Parse(m.Id);
                    if (channel >= m_channelCount)
                        continue;
                    if (m.AudioData != null)
                        asr.SendAudioData(m.AudioData, channel);
                }
            }
        }

        /// <summary>
        /// 设置通道角度
        /// </summary>
        /// <param name="channel"></param>
        private void PandoraConfig(int channel)
        {
            PanMessage message = null;
            // Splits 360 degrees evenly: each argument is "a-start-width" with width 360/N, listed
            // from the highest start down to 0. For 3 channels that gives a-240-120, a-120-120 and
            // a-0-120. Counts outside 1 to 4 send nothing, so the handshake never reaches Start.
            switch (channel)
            {
                case 1:
                    message = new PanMessage() { Method = "Config" };
                    message.Args = new List<string>();
                    message.Args.Add(string.Format("a-{0}-{1}", 0, 360));
                    break;
                case 2:
                    message = new PanMessage() { Method = "Config" };
                    message.Args = new List<string>();
                    message.Args.Add(string.Format("a-{0}-{1}", 180, 180));
                    message.Args.Add(string.Format("a-{0}-{1}", 0, 180));
                    break;
                case 3:
                    message = new PanMessage() { Method = "Config" };
                    message.Args = new List<string>();
                    message.Args.Add(string.Format("a-{0}-{1}", 240, 120));
                    message.Args.Add(string.Format("a-{0}-{1}", 120, 120));
                    message.Args.Add(string.Format("a-{0}-{1}", 0, 120));
                    break;
                case 4:
                    message = new PanMessage() { Method = "Config" };
                    message.Args = new List<string>();
                    message.Args.Add(string.Format("a-{0}-{1}", 270, 90));
                    message.Args.Add(string.Format("a-{0}-{1}", 180, 90));
                    message.Args.Add(string.Format("a-{0}-{1}", 90, 90));
                    message.Args.Add(string.Format("a-{0}-{1}", 0, 90));
                    break;
                default:
                    return;
            }
            PandoraBaseCommand(message);
        }

        private string RunPandoraDevice()
        {
            // Gives the just-started server a short pause before the helper process is launched.
            Thread.Sleep(200);
            ProcessStartInfo info = new ProcessStartInfo();
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.WorkingDirectory = m_Path;
            info.FileName = "PandoraAP.exe";
            // With shell execution, WorkingDirectory is the folder that holds the program being
            // started, so m_Path must contain PandoraAP.exe.
            info.UseShellExecute = true;
            try
            {
                Process.Start(info);
                return "";
            }
            catch
            {
                // Any launch failure is reduced to this message, which Start returns as its error.
                return "启动AP失败";
            }
        }
        public void Stop()
        {
            if (isStart)
            {
                // Teardown order: recognizer first, then a Shutdown command with a 1.5-second
                // pause for the helper to act, then the server, then a forced kill.
                if (asr != null)
                    asr.DisConnect();
                if (server != null)
                {
                    PandoraShutdown();
                    Thread.Sleep(1500);
                    server.Stop();
                    Thread.Sleep(500);
                }
                try
                {
                    // Kills every process named PandoraAP, not only the one Start launched;
                    // exceptions here are swallowed so teardown still reaches the reset of
                    // isStart.
                    Process[] processes = Process.GetProcesses();
                    foreach (Process p in processes)
                    {
                        if (p.ProcessName == "PandoraAP")
                            p.Kill();
                    }
                }
                catch (Exception)
                { }
                isStart = false;
            }
        }

        private void PandoraStop()
        {

        }
        /// <summary>
        /// 关闭服务
        /// </summary>
        private void PandoraShutdown()
        {
            // Uses the same framing as every other command; if the server has no client it is
            // dropped and Stop goes on after its pause.
            PanMessage message = new PanMessage() { Method = "Shutdown" };
            PandoraBaseCommand(message);
        }
    }
}
