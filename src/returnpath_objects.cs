/*
 * Starts a native module instance and then forwards message headers, tagged with a tracking event,
 * to it over a named pipe. Initialize must succeed first, because ProcessZem does nothing while
 * m_object is null. ProcessZem packs the header and the event into a payload and queues it to a
 * thread-pool worker. The worker frames the payload, writes it to the pipe named after
 * m_servername and reads one framed reply.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Threading;

namespace Jalvatro
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("36E863A9-9C59-4b13-B8AA-878F30693394")]
    public interface ICMDesktopModuleInstance
    {
        [PreserveSig]
        int Initialize([In, MarshalAs(UnmanagedType.IUnknown)] object pSite);

        [PreserveSig]
        int Shutdown();
    }

    internal class ReturnPath
    {
        public enum ZemTrackingEvent : int
        {
            ZEM_TRACKING_CHECK = 0,
            ZEM_TRACKING_CHECK_SPAM = 1,
            ZEM_TRACKING_ASSERT_GOOD = 2,
            ZEM_TRACKING_ASSERT_BAD = 3,
            ZEM_TRACKING__INVALID = 4
        }

        private ICMDesktopModuleInstance m_object;

        /// <summary>
        /// Serves both as the module name passed to CreateInstance and as the pipe name, so
        /// changing it renames both.
        /// </summary>
        private string m_servername = "ReturnPath";

        [DllImport("rpmodule.dll", CharSet = CharSet.Ansi)]
        public extern static int CreateInstance(
            [MarshalAs(UnmanagedType.LPWStr)] string wcsModuleName, out ICMDesktopModuleInstance ppObject);


        [DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true)]
        public static extern IntPtr CreateFile(
            string pipeName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplate);

        /// <summary>
        /// Returns true only when the factory call and the instance's own Initialize both return 0.
        /// Any other result or an exception leaves m_object null, which disables ProcessZem.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                if (CreateInstance(m_servername, out m_object) == 0)
                {
                    if (m_object.Initialize(null) == 0)
                    {
                        return true;
                    }
                }
            }
            catch { }
            m_object = null;
            return false;
        }

        public bool Shutdown()
        {
            try
            {
                if (m_object != null)
                    return m_object.Shutdown() == 0;
            }
            catch { }
            return false;
        }

        void _ProcessZem(object obj)
        {
            _ProcessZem(obj as byte[]);
        }

        void _ProcessZem(byte[] data)
        {
            const uint GENERIC_WRITE = 0x80000000;
            const uint GENERIC_READ = 0x40000000;

            const uint OPEN_EXISTING = 3;

            // The handle is opened for overlapped I/O because the FileStream below is created with
            // isAsync true, which expects such a handle.
            const uint FILE_FLAG_OVERLAPPED = 0x40000000;

            const uint RP_PIPE_REQUEST_SYN = 0x92AF7E0C;

            const uint RP_PIPE_REPLY_MAX_BYTES = 0x400000;

            // Share mode 0 opens the pipe exclusively; if CreateFile fails, nothing is sent.
            SafeFileHandle pipeHandle = new SafeFileHandle(
                CreateFile(string.Format("\\\\.\\pipe\\{0}", m_servername),
                GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING,
                FILE_FLAG_OVERLAPPED, IntPtr.Zero), true);
            if (!pipeHandle.IsInvalid)
            {
                System.IO.FileStream fs = null;
                try
                {
                    fs = new System.IO.FileStream(pipeHandle, System.IO.FileAccess.ReadWrite, 1024, true);
                    // The request frame is the 4-byte marker, a 4-byte payload length and then the
                    // payload, all in machine byte order from BitConverter. A 15-byte payload goes
                    // out as 23 bytes.
                    byte[] tempb = BitConverter.GetBytes(RP_PIPE_REQUEST_SYN);
                    fs.Write(tempb, 0, tempb.Length);
                    tempb = BitConverter.GetBytes(data.Length);
                    fs.Write(tempb, 0, tempb.Length);
                    fs.Write(data, 0, data.Length);
                    fs.Flush();
                }
                catch { }

                try
                {
                    // The reply must begin with the same marker, followed by a length accepted
                    // only from 1 to RP_PIPE_REPLY_MAX_BYTES - 1. This buffer only sizes the
                    // 4-byte reads.
                    byte[] tempb = BitConverter.GetBytes(RP_PIPE_REQUEST_SYN);
                    if (fs.Read(tempb, 0, tempb.Length) == tempb.Length)
                    {
                        if (BitConverter.ToUInt32(tempb, 0) == RP_PIPE_REQUEST_SYN)
                        {
                            if (fs.Read(tempb, 0, tempb.Length) == tempb.Length)
                            {
                                int replySize = BitConverter.ToInt32(tempb, 0);
                                if (replySize > 0 && replySize < (int)RP_PIPE_REPLY_MAX_BYTES)
                                {
                                    byte[] replyData = new byte[replySize];
                                    fs.Read(replyData, 0, replyData.Length);
                                }
                            }
                        }
                    }
                }
                catch { }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
                pipeHandle.Close();
                pipeHandle.Dispose();
            }
        }

        /// <summary>
        /// Returns true whenever the module is initialized, even when no header end is found and
        /// nothing is sent.
        /// </summary>
        public bool ProcessZem(string rfc822, ZemTrackingEvent type)
        {
            if (m_object != null)
            {
                byte RP_PIPE_MP_SECTION = 0x01;   // Multipart
                byte RP_PIPE_HEADER_SECTION = 0x02;   // RFC 822
                List<byte> data = new List<byte>();
                // The header length is the index where the blank-line search matches, with three
                // patterns tried in turn. For "A: b\r\n\r\nbody" the first pattern matches at 5,
                // so the header sent is "A: b\r".
                int headerSize = rfc822.IndexOf("\n\r\n");
                if (headerSize < 0)
                {
                    headerSize = rfc822.IndexOf("\n\n");
                    if (headerSize < 0)
                    {
                        headerSize = rfc822.IndexOf("\r\n\r");
                    }
                }
                // A match at index 0 or no match at all sends nothing.
                if (headerSize > 0)
                {
                    // The payload is byte 0x02, the header length as a 4-byte int, and the header
                    // as ASCII (one byte per char, so the length matches). Then come byte 0x01 and
                    // the event as a 4-byte int; the example above gives 1+4+5+1+4 = 15 bytes.
                    data.Add(RP_PIPE_HEADER_SECTION);
                    data.AddRange(BitConverter.GetBytes(headerSize));
                    data.AddRange(Encoding.ASCII.GetBytes(rfc822.Substring(0, headerSize)));
                    data.Add(RP_PIPE_MP_SECTION);
                    data.AddRange(BitConverter.GetBytes((int)type));
                    ThreadPool.QueueUserWorkItem(_ProcessZem, data.ToArray());
                }
                return true;
            }
            return false;
        }
    }
}
