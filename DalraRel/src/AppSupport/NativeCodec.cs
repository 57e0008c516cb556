/*
 * Wraps native codec functions that encode outgoing payloads and decode UDP, TCP and Bluetooth
 * chunks into managed byte arrays, treating a negative native return as failure. Header structs
 * are marshalled to bytes with ToByteArray, passed to the native call, and read back with
 * FromByteArray so the native side can fill them in. DecodeUdpInPlace also sends each header
 * through a duplicate guard, which rejects stale timestamps and repeats among the last 100 keys
 * and warns subscribers through LogAdded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DalraRel.Network;

namespace AppSupport
{
    class NativeCodec
    {
        #region Native API Imports

        [DllImport("windows_api.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static Int32 EncodeUDP(byte[] inputMsg,
                                      Int32 inputMsg_buffer,
                                      byte[] encoded_msg,
                                      byte[] autho_key);

        [DllImport("windows_api.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static Int32 DecodeUDP(byte[] encoded_msg,
                                       Int32 encoded_msg_buffer,
                                       byte[] autho_key,
                                       byte[] decoded_msg,
                                       out double timestamp);

        [DllImport("windows_api.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int DecodeKeyboardKey(int key);

        [DllImport("windows_api.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static Int32 GetRMChunkSize();

        [DllImport("windows_api.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static Int32 DecodeTCP(byte[] encoded_msg,
                                       Int32 encoded_msg_buffer,
                                       byte[] autho_key,
                                       byte[] decoded_msg,
                                       out double timestamp);

        [DllImport("windows_api.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static Int32 DecodeBT(byte[] encoded_msg,
                                       Int32 encoded_msg_buffer,
                                       byte[] autho_key,
                                       Int32 autho_key_size,
                                       byte[] decoded_msg);

        [DllImport("windows_api.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static Int32 EncodePayload(byte[] inputMsg,
                                          Int32 inputMsgBuffer,
                                          byte[] encodedMsg);
        #endregion

        #region Properties & Events

        /// <summary>
        /// Holds the subscribers added through AddWarningHandler; IsDuplicateRM sets it to null
        /// after one warning, which drops every subscriber.
        /// </summary>
        private static Action<string> LogAdded;

        private const int MessagesHistoryQty = 100;

        public static void AddWarningHandler(Action<string> handler)
        {
            LogAdded += handler;
        }

        public static void RemoveWarningHandler(Action<string> handler)
        {
            LogAdded -= handler;
        }

        #endregion

        #region Decoding

        /// <summary>
        /// The output is sized to the input, so a successful result has exactly payload.Length
        /// bytes. Null or empty input gives an empty array, and null means the native encoder
        /// failed.
        /// </summary>
        public static byte[] EncodeDatagram(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
                return new byte[0];

            byte[] encoded = new byte[payload.Length];
            if (EncodePayload(payload, payload.Length, encoded) < 0)
                return null;

            return encoded;
        }
        public static byte[] DecodeBluetoothChunk(byte[] payload, byte[] btPasskey)
        {
            // The decoded output leaves out the BTChunk header: a 40-byte payload with a 16-byte
            // header gives 24 bytes. A payload no longer than the header returns null without
            // calling native code.
            var headerSize = Marshal.SizeOf(typeof(BTChunk));
            int payloadSize = payload.Length - headerSize;
            if (payloadSize <= 0)
                return null;

            byte[] decoded = new byte[payloadSize];
            if (DecodeBT(payload, payload.Length, btPasskey, btPasskey.Length, decoded) < 0)
                return null;

            return decoded;
        }

        public static byte[] DecodeUdpChunk(byte[] payload, out RMChunk rmChunk)
        {
            // A new RMChunk-sized buffer goes in the key position and is read back as the header
            // after success. The timestamp is discarded and no duplicate check runs, unlike
            // DecodeUdpInPlace.
            byte[] pRmChunk = new byte[Marshal.SizeOf(typeof(RMChunk))];
            byte[] decoded = new byte[payload.Length];

            if (DecodeUDP(payload, payload.Length, pRmChunk, decoded, out _) < 0)
            {
                rmChunk = default;
                return null;
            }

            rmChunk = FromByteArray<RMChunk>(pRmChunk);

            return decoded;
        }

        /// <summary>
        /// The caller's RMChunk is serialized for the native call, then replaced with the bytes
        /// written back plus the returned timestamp. If decoding fails, rmChunk is unchanged; if
        /// the guard rejects it, rmChunk is already updated but null is returned.
        /// </summary>
        public static byte[] DecodeUdpInPlace(byte[] payload, ref RMChunk rmChunk)
        {
            int rmSize = Marshal.SizeOf(typeof(RMChunk));
            byte[] pRmChunk = ToByteArray(rmChunk, rmSize);
            byte[] decoded = new byte[payload.Length];

            if (DecodeUDP(payload, payload.Length, pRmChunk, decoded, out double timestamp) < 0)
                return null;

            rmChunk = FromByteArray<RMChunk>(pRmChunk);
            rmChunk.timestamp = timestamp;

            if (IsDuplicateRM(rmChunk))
                return null;

            return decoded;
        }

        /// <summary>
        /// Copies a struct's marshalled layout through unmanaged memory; callers pass
        /// Marshal.SizeOf of the type, and the block is freed even if marshalling throws.
        /// </summary>
        internal static byte[] ToByteArray<T>(T structure, int size) where T : struct
        {
            byte[] bytes = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(structure, ptr, false);
                Marshal.Copy(ptr, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return bytes;
        }

        /// <summary>
        /// Reads SizeOf(T) bytes from the start of the array, so a shorter array makes Marshal.Copy
        /// throw.
        /// </summary>
        private static T FromByteArray<T>(byte[] bytes) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(bytes, 0, ptr, size);
                return (T)Marshal.PtrToStructure(ptr, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// The header and timestamp are written back to TCPchunk even when decoding fails; failure
        /// shows only as a null decodedBytes in the result.
        /// </summary>
        public static ReturnResult DecodeTcpCrypto(byte[] payload, ref TCPCrypto TCPchunk)
        {
            int crypto_header_size = Marshal.SizeOf(typeof(TCPCrypto));
            byte[] buffer = ToByteArray(TCPchunk, crypto_header_size);
            byte[] decoded_payload = new byte[payload.Length];

            double timestamp;
            int result = DecodeTCP(payload, payload.Length, buffer, decoded_payload, out timestamp);

            TCPchunk = FromByteArray<TCPCrypto>(buffer);
            TCPchunk.timestamp = timestamp;

            ReturnResult Result;
            Result.decodedBytes = result >= 0 ? decoded_payload : null;
            Result.timestamp = timestamp;

            return Result;
        }

        #endregion

        #region Duplicate Guard

        /// <summary>
        /// Bounded FIFO of recent header keys; Contains scans at most MessagesHistoryQty strings.
        /// </summary>
        private static Queue<string> _recentRMs = new Queue<string>();

        static bool IsDuplicateRM(RMChunk rmChunk)
        {
            // A header more than 300 seconds away from local Unix time is rejected and never
            // enqueued: local 1000 against header 1400 differs by 400 and is dropped.
            if (Math.Abs(DateTimeOffset.Now.ToUnixTimeSeconds() - rmChunk.timestamp) > 300)
            {
                LogAdded?.Invoke(DalraRel.Properties.Resources.Warn_TimeSync);
                LogAdded = null;
                
                return true;
            }

            // Headers that match in timestamp, key and first main_key element count as the same
            // message. Eviction happens before enqueue, so the queue never holds more than 100
            // keys.
            string key = $"{rmChunk.timestamp}|{rmChunk.key}|{rmChunk.main_key[0]}";

            if (_recentRMs.Contains(key)) return true;

            if (_recentRMs.Count >= MessagesHistoryQty)
                _recentRMs.Dequeue();

            _recentRMs.Enqueue(key);
            return false;
        }

        #endregion
    }
}
