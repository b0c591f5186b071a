/*
 * TCP server on port 8877 that receives encoded messages from a device and turns them into
 * PanMessage objects. Start binds on all IPv4 interfaces, starts the ProcessData thread and begins
 * accepting. Each accepted socket becomes Client, and its ReceiveCallback queues copies of
 * received chunks under m_lock. ProcessData takes chunks from that queue and reads a varint length
 * prefix. It hands the message bytes to the native unpack function in Proto3, copies strings and
 * audio out of the result and raises DataReceived. Failures are reported through ErrorReceived,
 * and Stop ends the loop and closes both sockets.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

namespace TalvoTec
{    
    class PandoraServer
    {
        private const int port = 8877;
        private Socket server;
        private Thread thread;
        private bool isRunning;
        /// <summary>
        /// Every accepted connection replaces this value, so only the most recent client is kept;
        /// Stop closes and clears it.
        /// </summary>
        public Socket Client { get; set; }

        public event ConnectErrorHandler ErrorReceived;

        public event Action<PanMessage> DataReceived; //收到客户端发送过来的消息

        private void OnErrorReceived(string error)
        {
            if (ErrorReceived != null)
            {
                ErrorReceived(error);
            }
        }

        private void OnDataReceived(PanMessage message)
        {
            if (DataReceived != null)
            {
                DataReceived(message);
            }
        }

        public PandoraServer()
        {
        }

        /// <summary>
        /// Any exception while binding, listening or starting the thread makes Start return false
        /// with a fixed error message; the exception text is discarded.
        /// </summary>
        public bool Start(out string error)
        {
            try
            {
                server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint iPEndPoint = new IPEndPoint(IPAddress.Any, port);
                server.Bind(iPEndPoint);
                server.Listen(0);
                isRunning = true;
                thread = new Thread(new ThreadStart(ProcessData));
                thread.Start();
                server.BeginAccept(new AsyncCallback(AcceptCallback), server);
                error = "";
                return true;
            }
            catch
            {
                error = "潘多拉服务启动失败";
                return false;
            }
        }

        /// <summary>
        /// Clearing isRunning ends ProcessData after its current pass. Closing server makes the
        /// pending accept callback throw inside its empty catch, which ends the accept chain.
        /// </summary>
        public void Stop()
        {
            isRunning = false;
            if (server != null)
            {
                try
                {
                    if (Client != null)
                        Client.Close();
                    Client = null;
                    server.Close();
                    server = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// One receive reads at most 20480 bytes. Each chunk is copied out before the next receive
        /// reuses the buffer.
        /// </summary>
        private byte[] receiveBuf = new byte[20480];
        private Queue<byte[]> m_Quene = new Queue<byte[]>();
        private object m_lock = new object();

        /// <summary>
        /// Re-arms BeginAccept after every accepted connection, so a reconnecting device replaces
        /// Client.
        /// </summary>
        private void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                Socket listen = (Socket)ar.AsyncState;
                Client = listen.EndAccept(ar);
                if (Client != null)
                {
                    Client.BeginReceive(receiveBuf, 0, receiveBuf.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), Client);
                }
                listen.BeginAccept(new AsyncCallback(AcceptCallback), listen);
            }
            catch { }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            // After Stop clears Client, pending receive callbacks return here without re-arming.
            if (Client == null) { return; }
            Socket handle = (Socket)ar.AsyncState;
            try
            {
                int content = handle.EndReceive(ar);
                // Zero bytes means the device closed the connection; the socket is closed and not
                // re-armed.
                if (content < 1)
                {
                    handle.Close();
                    handle = null;
                    OnErrorReceived("设备通信已断开连接");
                }
                else
                {
                    byte[] copy = new byte[content];

                    System.Array.Copy(receiveBuf, 0, copy, 0, content);

                    lock (m_lock)
                    {
                        m_Quene.Enqueue(copy);
                    }

                    handle.BeginReceive(receiveBuf, 0, receiveBuf.Length, SocketFlags.None, ReceiveCallback, handle);
                }

            }
            catch (Exception)
            {
                // After a failed EndReceive, receiving continues while the socket is still
                // connected; otherwise a disconnect is reported.
                if (handle.Connected)
                {
                    handle.BeginReceive(receiveBuf, 0, receiveBuf.Length, SocketFlags.None, ReceiveCallback, handle);
                }
                else
                {
                    OnErrorReceived("设备通信已断开连接");
                }
            }
        }

        /// <summary>
        /// Each dequeued chunk is handled on its own as one message, and nothing is carried over
        /// between chunks.
        /// </summary>
        private void ProcessData()
        {
            while (isRunning)
            {
                byte[] message = null;

                lock (m_lock)
                {
                    if (m_Quene.Count > 0)
                    {
                        message = m_Quene.Dequeue();
                    }
                }

                if (message == null)
                {
                    System.Threading.Thread.Sleep(10);
                    continue;
                }

                IntPtr pointer = IntPtr.Zero;
                IntPtr panMessage = IntPtr.Zero;
                try
                {
                    // The chunk starts with a varint length. A value larger than the chunk skips
                    // the chunk.
                    int totalLen = GetDataLength(message);
                    if (totalLen < 0 || totalLen > message.Length) { System.Threading.Thread.Sleep(10); continue; }

                    byte[] data = new byte[totalLen];
                    // Takes the last totalLen bytes, which skips the prefix when the chunk is
                    // exactly prefix plus message. Example: prefix 96 01 (150) in a 152-byte chunk
                    // copies bytes 2 to 151.
                    Array.Copy(message, message.Length - totalLen, data, 0, data.Length);
                    // The native unpack reads from unmanaged memory, so the bytes are copied into
                    // a buffer that finally frees.
                    pointer = Marshal.AllocHGlobal(data.Length);
                    Marshal.Copy(data, 0, pointer, data.Length);

                    panMessage = Proto3.pandora__pan_message__unpack(IntPtr.Zero, (uint)totalLen, pointer);
                    // A zero pointer means the native side returned no message, so the chunk is
                    // dropped; finally still runs.
                    if (panMessage == IntPtr.Zero) { System.Threading.Thread.Sleep(10); continue; }

                    Pandora__PanMessage pan = (Pandora__PanMessage)Marshal.PtrToStructure(panMessage, typeof(Pandora__PanMessage));
                    PanMessage received = new PanMessage();
                    received.Method = Marshal.PtrToStringAnsi(pan.method);
                    if (pan.n_args > 0)
                    {
                        received.Args = new List<string>();
                        IntPtr[] argIntptr = new IntPtr[(int)pan.n_args];
                        // args points to an array of n_args native string pointers. Each pointer
                        // is read at index times pointer size, then converted as an ANSI string.
                        for (int i = 0; i < (int)pan.n_args; i++)
                        {
                            argIntptr[i] = (IntPtr)Marshal.PtrToStructure(pan.args + i * Marshal.SizeOf(typeof(IntPtr)), typeof(IntPtr));
                        }
                        foreach (IntPtr temp in argIntptr)
                        {
                            string str = Marshal.PtrToStringAnsi(temp);
                            received.Args.Add(str);
                        }
                    }

                    if (pan.n_persons > 0)
                    {
                        received.Persons = new List<Person>();
                        IntPtr[] personsIntPtr = new IntPtr[(int)pan.n_persons];
                        for (int i = 0; i < (int)pan.n_persons; i++)
                        {
                            personsIntPtr[i] = (IntPtr)Marshal.PtrToStructure(pan.persons + i * Marshal.SizeOf(typeof(IntPtr)), typeof(IntPtr));
                        }
                        foreach (IntPtr temp in personsIntPtr)
                        {
                            Pandora__Person person = (Pandora__Person)Marshal.PtrToStructure(temp, typeof(Pandora__Person));
                            Person per = new Person();
                            per.Id = Marshal.PtrToStringAnsi(person.id);
                            // Audio is copied into a managed array only when it is non-empty;
                            // otherwise AudioData stays null. The native data is released by
                            // free_unpacked in finally.
                            if (person.audio.len > 0)
                            {
                                per.AudioData = new byte[person.audio.len];
                                Marshal.Copy(person.audio.data, per.AudioData, 0, (int)person.audio.len);
                            }
                            received.Persons.Add(per);
                        }
                    }
                    else
                    {
                        // When the message has no persons, the list gets four entries with ids "0"
                        // to "3", each holding 8000 zero bytes of audio.
                        received.Persons = new List<Person>();
                        for (int i = 0; i < 4; i++)
                        {
                            Person temp = new Person();
                            temp.Id = i.ToString();
                            temp.AudioData = new byte[8000];
                            received.Persons.Add(temp);
                        }
                    }
                    

                    // DataReceived handlers run on this processing thread; an exception thrown by
                    // a handler is reported through ErrorReceived.
                    OnDataReceived(received);
                }
                catch(Exception ex)
                {
                    OnErrorReceived(ex.Message);
                }
                finally
                {
                    // Runs on every exit from the try, including the continue statements above.
                    Marshal.FreeHGlobal(pointer);
                    Proto3.pandora__pan_message__free_unpacked(panMessage, IntPtr.Zero);
                }
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Decodes a base-128 varint of up to 5 bytes. Each byte adds its low 7 bits, shifted by 7
        /// times its index, and a clear high bit ends the value. Example: bytes 96 01 give 0x16 +
        /// (1 &lt;&lt; 7) = 150.
        /// </summary>
        private int GetDataLength(byte[] data)
        {
            int len = 0;
            for (int i = 0; i < 5 && i < data.Length; i++)
            {
                int temp = data[i] >> 7 & 0x01;
                len |= (data[i] & 127) << (i * 7);
                if (temp == 0x00)
                {
                    break;
                }
            }
            return len;
        }
    }

    /// <summary>
    /// P/Invoke entry points into the native parser library; ProcessData pairs each unpack call
    /// with free_unpacked.
    /// </summary>
    public class Proto3
    {
        [System.Runtime.InteropServices.DllImport("PanMsgParse.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern void pandora__pan_message__init(ref Pandora__PanMessage message);

        [System.Runtime.InteropServices.DllImport("PanMsgParse.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern uint pandora__pan_message__get_packed_size(ref Pandora__PanMessage message);

        [System.Runtime.InteropServices.DllImport("PanMsgParse.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern uint pandora__pan_message__pack(ref Pandora__PanMessage message, IntPtr data);

        [System.Runtime.InteropServices.DllImport("PanMsgParse.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern IntPtr pandora__pan_message__unpack(IntPtr allocator, uint len, IntPtr data);

        [System.Runtime.InteropServices.DllImport("PanMsgParse.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern void pandora__pan_message__free_unpacked(IntPtr pMessage, IntPtr allocator);
    }

    /// <summary>
    /// One entry of PanMessage.Persons: an id and its copied audio bytes.
    /// </summary>
    public class Person
    {
        public string Id;

        public byte[] AudioData;
    }

    public class PanMessage
    {
        /// <summary>
        /// 调用方法
        /// </summary>
        public string Method;

        /// <summary>
        /// 参数集合
        /// </summary>
        public List<string> Args;

        /// <summary>
        /// 声探头
        /// </summary>
        public List<Person> Persons;
    }
}
