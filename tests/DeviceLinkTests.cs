/*
 * Checks the link between the form and a CT22x. One test runs a Ct22xDevice over loopback and
 * follows its curve into the chart, its identity into the title, version and serial labels, and
 * its unplug and replug into the connection status. The other feeds hand-built 65-byte reports
 * straight into DeviceDataReceived to pin down when headers and sample packets are accepted.
 * Header and Samples build those reports, with byte 0 left at zero and the payload starting at
 * byte 1.
 */
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Ct22xStandIn;
using Xunit;

namespace PC_Scope.Tests
{
    public class DeviceLinkTests
    {
        [Fact]
        public void StandInDeviceCurvesReachLabelsAndChartAndReconnect()
        {
            // Product, firmware and serial are set to non-default values so the checks below can
            // find them in the title, the version label and the serial label.
            Ct22xDevice device = Ui.StartDevice(new Ct22xOptions { Product = 221, Firmware = 14, Probe1 = "R:1k", Serial = 4660 });
            Form1 form = Ui.OpenForm("127.0.0.1:" + device.Port);
            try
            {
                Assert.True(Ui.WaitFor(() => Ui.Get<Chart>(form, "chart1").Series[0].Points.Count > 100), "no curve drawn");
                Assert.True(Ui.WaitFor(() => Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel_Conn_Status").Text == "Device Connected"), "not connected");
                // The device's settings are mirrored once ComTimeout has counted down.
                Assert.True(Ui.WaitFor(() => Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel_R").Text == "Resistor: 1 K"), "not mirrored");
                Ui.Run(() =>
                {
                    Assert.Contains("CT221L", form.Text);
                    // The expected version is built with the form's own GetSeparator result rather
                    // than a fixed character.
                    string separator = (string)Ui.Call(form, "GetSeparator");
                    Assert.Equal("Device Firmware V1" + separator + "14", Ui.Get<Label>(form, "lbl_version").Text);
                    Assert.Contains("4660", Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel_SN").Text);
                    Assert.True(Ui.Get<RadioButton>(form, "radioButtonV1").Checked);
                });
                // The same form, never reopened, must see the device disappear and then connect
                // again.
                device.Unplug();
                Assert.True(Ui.WaitFor(() => Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel_Conn_Status").Text == "Device Disconnected"), "not disconnected");
                device.Plug();
                Assert.True(Ui.WaitFor(() => Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel_Conn_Status").Text == "Device Connected"), "not reconnected");
            }
            finally { Ui.Run(() => form.Close()); device.Stop(); }
        }

        /// <summary>
        /// Builds a report with the fixed header bytes this test relies on and the packet count in
        /// byte 58; all other bytes stay zero.
        /// </summary>
        private static byte[] Header(byte packets)
        {
            byte[] report = new byte[65];
            report[1] = 240; report[2] = 255; report[8] = 1; report[9] = 1;
            report[47] = 10; report[49] = 1; report[56] = 14; report[58] = packets; report[59] = 221;
            return report;
        }

        /// <summary>
        /// Fills all 16 four-byte slots in bytes 1 to 64 with the same pair: current, then voltage,
        /// each low byte first. So every sample in the packet reads back as the given pair; 1000 is
        /// stored as 232 then 3.
        /// </summary>
        private static byte[] Samples(short current, short voltage)
        {
            byte[] report = new byte[65];
            for (int k = 0; k < 16; k++)
            {
                report[1 + 4 * k] = (byte)current; report[2 + 4 * k] = (byte)(current >> 8);
                report[3 + 4 * k] = (byte)voltage; report[4 + 4 * k] = (byte)(voltage >> 8);
            }
            return report;
        }

        [Fact]
        public void ReceiveRulesForHeadersAndSamples()
        {
            Form1 form = Ui.OpenForm();
            try
            {
                Ui.Run(() =>
                {
                    Form1.PcScopeClass vars = Ui.Get<Form1.PcScopeClass>(form, "Osc_Vars");
                    // Samples before any header are dropped.
                    Ui.Call(form, "DeviceDataReceived", Samples(1000, 3000));
                    // Still 0, showing the packet was ignored rather than stored.
                    Assert.Equal(0, vars.CH1_Val[0]);
                    // A header with a packet count outside 1..32 is not taken as a header.
                    Ui.Call(form, "DeviceDataReceived", Header(33));
                    Assert.False(Ui.Get<bool>(form, "hasDeviceHeader"));
                    Ui.Call(form, "DeviceDataReceived", Samples(1000, 3000));
                    Assert.Equal(0, vars.CH1_Val[0]);
                    // A valid header: the samples land, current in CH2 and voltage in CH1.
                    Ui.Call(form, "DeviceDataReceived", Header(32));
                    Assert.True(Ui.Get<bool>(form, "hasDeviceHeader"));
                    // Five packets of 16 samples fill indexes 0 to 79, so 79 is the last sample
                    // written. Raw_Data_Index counts packets, hence 5.
                    for (int i = 0; i < 5; i++) Ui.Call(form, "DeviceDataReceived", Samples(1000, 3000));
                    Assert.Equal(3000, vars.CH1_Val[79]);
                    Assert.Equal(1000, vars.CH2_Val[79]);
                    Assert.Equal(5, vars.Raw_Data_Index);
                    // A header in mid-curve restarts the assembly from the first packet.
                    Ui.Call(form, "DeviceDataReceived", Header(32));
                    Assert.Equal(0, vars.Raw_Data_Index);
                    Assert.False(Ui.Get<bool>(form, "hasLiveFrame"));
                    // 32 packets of 16 samples fill all 512 samples, 0 to 511. The last one
                    // completes the frame: hasLiveFrame is set and Raw_Data_Index goes back to 0.
                    for (int i = 0; i < 32; i++) Ui.Call(form, "DeviceDataReceived", Samples(1200, 2900));
                    Assert.True(Ui.Get<bool>(form, "hasLiveFrame"));
                    Assert.Equal(0, vars.Raw_Data_Index);
                    Assert.Equal(2900, vars.CH1_Val[511]);
                });
            }
            finally { Ui.Run(() => form.Close()); }
        }
    }
}
