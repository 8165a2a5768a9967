// Replacement of LibUsbDotNet's device notifier for PC_Scope: no USB bus exists on this machine,
// so it looks once a second for the stand-in CT22x device at the address UsbHidDevice.Address
// names (the setting DeviceAddress) and reports the device there (arrived) or gone with the ids
// the device announces.
using System;
using System.Threading;
using LibUsbDotNet.DeviceNotify.Info;
using UsbHid;

namespace LibUsbDotNet.DeviceNotify
{
    public enum EventType { DeviceArrival, DeviceRemoveComplete }

    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        public DeviceNotifyEventArgs(EventType eventType, UsbDeviceNotifyInfo device)
        {
            EventType = eventType;
            Device = device;
        }

        public EventType EventType { get; private set; }
        public UsbDeviceNotifyInfo Device { get; private set; }
    }

    public static class DeviceNotifier
    {
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            return new LoopbackDeviceNotifier();
        }

        private sealed class LoopbackDeviceNotifier : IDeviceNotifier
        {
            private EventHandler<DeviceNotifyEventArgs> handlers;
            private Thread watcher;

            public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify
            {
                add
                {
                    handlers += value;
                    if (watcher != null) return;
                    watcher = new Thread(Watch) { IsBackground = true, Name = "Device notifier" };
                    watcher.Start();
                }
                remove { handlers -= value; }
            }

            private void Watch()
            {
                UsbDeviceNotifyInfo present = null;
                while (true)
                {
                    UsbDeviceNotifyInfo seen = Probe();
                    // A device that is there is reported at every look, since one unplugged and
                    // plugged back between two looks would otherwise go unnoticed.
                    if (seen != null)
                        handlers?.Invoke(this, new DeviceNotifyEventArgs(EventType.DeviceArrival, seen));
                    else if (seen == null && present != null)
                        handlers?.Invoke(this, new DeviceNotifyEventArgs(EventType.DeviceRemoveComplete, present));
                    present = seen;
                    Thread.Sleep(1000);
                }
            }

            private static UsbDeviceNotifyInfo Probe()
            {
                using (System.Net.Sockets.TcpClient tcp = UsbHidDevice.Open(UsbHidDevice.Address, 500))
                {
                    if (tcp == null) return null;
                    try
                    {
                        tcp.ReceiveTimeout = 1000;
                        byte[] ids = UsbHidDevice.ReadExactly(tcp.GetStream(), 4);
                        return ids == null ? null : new UsbDeviceNotifyInfo(ids[0] + 256 * ids[1], ids[2] + 256 * ids[3]);
                    }
                    catch (Exception) { return null; }
                }
            }
        }
    }
}

namespace LibUsbDotNet.DeviceNotify.Info
{
    public class UsbDeviceNotifyInfo
    {
        public UsbDeviceNotifyInfo(int idVendor, int idProduct)
        {
            IdVendor = idVendor;
            IdProduct = idProduct;
        }

        public int IdVendor { get; private set; }
        public int IdProduct { get; private set; }
    }
}
