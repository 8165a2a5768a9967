using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Ct22xStandIn;
using Microsoft.Win32;
using PC_Scope;

// The forms share one UI thread and the device address, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PC_Scope.Tests
{
    /// <summary>
    /// Runs the program's WinForms code on one UI thread with a message loop, as Program does, and
    /// reaches Form1's private parts by name.
    /// </summary>
    internal static class Ui
    {
        private static readonly Control host;

        static Ui()
        {
            // Mono keeps its own registry: this is the stand-in for the Windows .NET 4.8 install
            // that Form1_Load checks.
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    if (key.GetValue("Release") == null) key.SetValue("Release", 528040);
            }
            catch (Exception) { }
            Control created = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                Program.Prepare();
                created = new Control();
                created.CreateControl();
                IntPtr handle = created.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            host = created;
        }

        internal static T Run<T>(Func<T> work)
        {
            T result = default(T);
            Exception error = null;
            host.Invoke((MethodInvoker)delegate { try { result = work(); } catch (Exception ex) { error = ex; } });
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        internal static void Run(Action work)
        {
            Run(() => { work(); return 0; });
        }

        /// <summary>Waits until the condition, checked on the UI thread, holds; false after the timeout.</summary>
        internal static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                if (Run(condition)) return true;
                Thread.Sleep(50);
            }
            return Run(condition);
        }

        /// <summary>A Form1 created and loaded (shown) as Program does it, linked to the given address.</summary>
        internal static Form1 OpenForm(string deviceAddress = "127.0.0.1:1", Action<Form1> beforeLoad = null)
        {
            UsbHid.UsbHidDevice.Address = deviceAddress;
            return Run(() =>
            {
                Form1 form = new Form1();
                // Each form keeps its preferences in a file of its own unless the test names one.
                Set(form, "preferencesPath", System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".cfg"));
                // No test reaches the vendor's address: without a reader of its own, no update server answers.
                Set(form, "updateTextReader", (Func<string, string>)(url => { throw new System.Net.WebException("no update server"); }));
                beforeLoad?.Invoke(form);
                form.Show();
                return form;
            });
        }

        internal static Ct22xDevice StartDevice(Ct22xOptions options = null)
        {
            options = options ?? new Ct22xOptions();
            options.Port = 0;
            Ct22xDevice device = new Ct22xDevice(options);
            device.Start();
            return device;
        }

        internal static T Get<T>(object target, string name)
        {
            Type type = target.GetType();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field = type.GetField(name, flags);
            if (field != null) return (T)field.GetValue(target);
            return (T)type.GetProperty(name, flags).GetValue(target);
        }

        internal static void Set(object target, string name, object value)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field = target.GetType().GetField(name, flags);
            if (field != null) field.SetValue(target, value);
            else target.GetType().GetProperty(name, flags).SetValue(target, value);
        }

        internal static object Call(object target, string name, params object[] args)
        {
            try
            {
                return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .Invoke(target, args);
            }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }
    }
}
