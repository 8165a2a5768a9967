// Replacement of the UsbHid library for PC_Scope: no HID device exists on this machine, so the
// "device" is the stand-in CT22x device (stubs/ct22x-device) reached over loopback TCP at the
// address the setting DeviceAddress names. Each HID report is 65 bytes, byte 0 the report id.
// As a HID driver does, it buffers at most InputBufferSize input reports (the oldest curves are
// dropped while nobody reads), and raises its events on the thread that created the device, when that
// thread has a synchronization context (a WinForms UI thread).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using UsbHid.USB.Classes.Messaging;

namespace UsbHid
{
    public class UsbHidDevice
    {
        public delegate void ConnectedDelegate();
        public delegate void DisConnectedDelegate();
        public delegate void DataReceivedDelegate(byte[] data);
        public delegate void CommunicationErrorDelegate(string message);

        public event ConnectedDelegate OnConnected;
        public event DisConnectedDelegate OnDisConnected;
        public event DataReceivedDelegate DataReceived;
        public event CommunicationErrorDelegate CommunicationError;

        /// <summary>host:port of the stand-in device; the setting DeviceAddress, else the default.</summary>
        public static string Address = ConfigurationManager.AppSettings["DeviceAddress"] ?? "127.0.0.1:22352";

        public const int InputBufferSize = 128;
        private readonly int vendorId, productId;
        private readonly object sync = new object();
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        private TcpClient client;
        private NetworkStream stream;

        public UsbHidDevice(int vendorId, int productId)
        {
            this.vendorId = vendorId;
            this.productId = productId;
        }

        public bool IsDeviceConnected { get { lock (sync) return stream != null; } }

        /// <summary>Opens the link when a device with the same ids answers; true when linked.</summary>
        public bool Connect()
        {
            Queue<byte[]> input;
            lock (sync)
            {
                if (stream != null) return true;
                TcpClient tcp = Open(Address, 1000);
                if (tcp == null) return false;
                try
                {
                    byte[] ids = ReadExactly(tcp.GetStream(), 4);
                    if (ids == null || ids[0] + 256 * ids[1] != vendorId || ids[2] + 256 * ids[3] != productId)
                    { tcp.Close(); return false; }
                    tcp.GetStream().WriteByte(1);
                }
                catch (Exception) { tcp.Close(); return false; }
                client = tcp;
                stream = tcp.GetStream();
                input = new Queue<byte[]>();
                new Thread(() => ReadLoop(tcp, input)) { IsBackground = true, Name = "UsbHid reader" }.Start();
            }
            // The reports reach DataReceived only after OnConnected.
            Raise(() => OnConnected?.Invoke());
            new Thread(() => DeliverLoop(input)) { IsBackground = true, Name = "UsbHid events" }.Start();
            return true;
        }

        public void Disconnect()
        {
            lock (sync) { if (client != null) client.Close(); }
        }

        /// <summary>Sends one 65-byte output report: report id 0, the command, its parameters.</summary>
        public bool SendMessage(CommandMessage message)
        {
            byte[] report = new byte[65];
            report[1] = message.Command;
            if (message.Parameters != null)
                Array.Copy(message.Parameters, 0, report, 2, Math.Min(message.Parameters.Length, 63));
            lock (sync)
            {
                if (stream == null) return false;
                try { stream.Write(report, 0, report.Length); return true; }
                catch (Exception ex) { CommunicationError?.Invoke(ex.Message); return false; }
            }
        }

        private void ReadLoop(TcpClient tcp, Queue<byte[]> input)
        {
            try
            {
                byte[] report;
                while ((report = ReadExactly(tcp.GetStream(), 65)) != null)
                    lock (input)
                    {
                        // When full, the oldest curve goes whole: reports up to the next
                        // settings header (bytes 1 and 2 = 240, 255), so no curve is delivered torn.
                        if (input.Count >= InputBufferSize)
                            do input.Dequeue(); while (input.Count > 0 && !(input.Peek()[1] == 240 && input.Peek()[2] == 255));
                        input.Enqueue(report);
                        Monitor.Pulse(input);
                    }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException) { }
            lock (sync)
            {
                tcp.Close();
                if (client == tcp) { client = null; stream = null; }
            }
            // null marks the end of the link for DeliverLoop.
            lock (input) { input.Enqueue(null); Monitor.Pulse(input); }
        }

        /// <summary>Hands the buffered reports to DataReceived; once the link has closed, raises OnDisConnected.</summary>
        private void DeliverLoop(Queue<byte[]> input)
        {
            while (true)
            {
                byte[] report;
                lock (input)
                {
                    while (input.Count == 0) Monitor.Wait(input);
                    report = input.Dequeue();
                }
                if (report == null) break;
                Raise(() =>
                {
                    try { DataReceived?.Invoke(report); }
                    catch (Exception ex) { CommunicationError?.Invoke(ex.Message); }
                });
            }
            Raise(() => OnDisConnected?.Invoke());
        }

        private void Raise(Action handler)
        {
            if (context == null) handler();
            else context.Send(delegate { handler(); }, null);
        }

        /// <summary>A connected client for host:port, or null when nothing answers in time.</summary>
        public static TcpClient Open(string address, int timeoutMs)
        {
            int colon = address.LastIndexOf(':');
            TcpClient tcp = new TcpClient();
            try
            {
                if (tcp.ConnectAsync(address.Substring(0, colon), int.Parse(address.Substring(colon + 1))).Wait(timeoutMs))
                    return tcp;
            }
            catch (Exception) { }
            tcp.Close();
            return null;
        }

        /// <summary>Reads exactly count bytes, or returns null when the link closes first.</summary>
        public static byte[] ReadExactly(Stream from, int count)
        {
            byte[] buffer = new byte[count];
            for (int got = 0; got < count; )
            {
                int n = from.Read(buffer, got, count - got);
                if (n <= 0) return null;
                got += n;
            }
            return buffer;
        }
    }
}
