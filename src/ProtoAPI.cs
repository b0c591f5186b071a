/*
 * Declares sequential-layout structs that mirror protobuf-c C structures. A message, its string
 * arguments and its per-person audio can then be handed by reference to native packing functions.
 */
using System;
using System.Runtime.InteropServices;

namespace TalvoTec
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Pandora__PanMessage
    {
        /// <summary>
        /// Reserves 12 bytes ahead of the fields so the managed field offsets line up with the
        /// native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] ba;
        public IntPtr method;
        public UInt32 n_args;
        public IntPtr args;
        public UInt32 n_persons;
        public IntPtr persons;
    };

    [StructLayout(LayoutKind.Sequential)]
    public struct Pandora__Person
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] ba;
        public IntPtr id;
        public ProtobufCBinaryData audio;
    };
    [StructLayout(LayoutKind.Sequential)]
    public struct ProtobufCBinaryData
    {
        /// <summary>
        /// Byte count of the block that data points to.
        /// </summary>
        public UInt32 len;
        public IntPtr data;
    }
}
