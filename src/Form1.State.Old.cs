/*
 * Holds shared state for the oscilloscope form and declares no logic. PcScopeClass gathers device,
 * channel, measurement and UI flags as public mutable fields with fixed-size arrays.
 * LocationDetails_IpStack is a property bag whose shape suits JSON mapping. Form1 also keeps a few
 * static values that every Form1 instance shares.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing.Printing;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using System.Security.Policy;
using Microsoft.Win32;
using PdfSharp.Pdf;
using System.Windows.Forms.DataVisualization.Charting.Utilities;

namespace PC_Scope
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Delegate type for a method taking one string and returning nothing.
        /// </summary>
        private delegate void SetTextCallback(string text);

        /// <summary>
        /// All members are public fields with no validation or locking, so any code holding an
        /// instance can change them in any order. Fields without an initializer start at 0, false
        /// or null.
        /// </summary>
        public class PcScopeClass
        {

            /// <summary>
            /// No initializer, so a new instance starts at 0, which is none of the listed codes 1
            /// to 3.
            /// </summary>
            public byte Raw_Data_Index;//1-Data Changed, 2-Save Raw Data, 3-Sround Raw Data
            public byte Dual_Channel = 0;  //0-CH1, 1-CH2
            public byte Dual_Mode = 0;      //Manual,Auto
            public byte Dual_Mode2 = 0;     //Manual,Auto 
            public ushort TestNumber = 0;
            public ushort TestID = 0;
            public byte Scan;           //Single, Continuous
            public byte ScanF;           //Single, Continuous
            public byte SelRes;

            /// <summary>
            /// The only string field, and the only field here with a non-default starting value
            /// besides the zeros and false.
            /// </summary>
            public string company_id = "R";
            public byte Dual_btn_Channel = 0;  //0-CH1, 1-CH2
            public byte Scan_btn_Channel = 0;  //0-CH1, 1-CH2
            /// <summary>
            /// Also starts false, because bool fields default to false, matching the explicit
            /// CH2_Enable value.
            /// </summary>
            public bool CH1_Enable;
            public bool CH2_Enable = false;
            public byte CH1VoltDiv;
            
            public byte TimeDiv;
            public byte TimeDiv2;
            
            public byte CH2VoltDiv;
            public byte ComTimeout;
            public byte product_id;
            public byte packet;
            public byte dataBit = 0;
            public int serial_nm = 0;
            public byte serial_cs = 0;
            public byte fps;
            public byte HW_num;                     //After Read
            public byte OV_sense = 0;               //After Read
            public byte OV_sense_flag = 0;
           
            /// <summary>
            /// Each instance allocates its own four 612-element buffers, so valid indexes are 0 to
            /// 611 and index 612 throws IndexOutOfRangeException.
            /// </summary>
            public short[] CH1_Val = new short[612];
            public short[] CH2_Val = new short[612];
            public short[] CH21_Val = new short[612];
            public short[] CH22_Val = new short[612];
            public double out_resistor;
            public byte tolerans;
          
           
            public bool DeviceConnected;             //True-If device is Connected
            public byte DataReceiveTimeOut;          //If set 100 millisec wait for data timeout
            public byte SelectedChannel;             //Channel1 = 1, Channel2 = 2, Dual = 3
          
            public bool UpdateBoxes;
            public bool StartTransmit;
            public byte test1 = 0;
           
            public byte Delay_10ms_Timer;
            public bool Delay_10ms_Flag;

            public bool Chart_Mouse_Down;
            public bool PC_Changed;
            public bool DataInterrupted;
            public byte DataIntTimer;
            public bool BlockTransmit;
            public bool BlockReceive;
            public byte connection = 0;
            public bool SendCommandFlag;
            public int timer_up = 0;
            public byte mcu_version = 0;
            public byte next_point_flag = 0;
            public byte name_flag = 0;
            public int chart_w = 0;
            public int chart_h = 0;
            public int cursor_x = 0;
            public int cursor_y = 0;
            public byte timer_cursor = 0;
            public byte cursor_flag = 0;
            public int database_test_count = 0;
            public int database_failed_count = 0;
            public int database_passed_count = 0;
            public bool test_result = false;
            public bool report_flag = false;
            public bool update_flag = false;
            public bool update_available_flag = false;
            public byte opc_flag = 0;
            public byte opc_meas = 0;
            /// <summary>
            /// These three arrays have four slots (indexes 0 to 3), while the Vrms to Phase arrays
            /// below have two slots (indexes 0 to 1).
            /// </summary>
            public short[] Vmin = new short[4];
            public short[] Vmax = new short[4];
            public double[] THD = new double[4];

            public double[] Vrms = new double[2];
            public double[] Irms = new double[2];
            public double[] End = new double[2];
            public double[] Cap = new double[2];
        
            public double[] Res = new double[2];
            /// <summary>
            /// Each harmonics array has 32 slots, indexes 0 to 31.
            /// </summary>
            public double[] HormonicsV1 = new double[32];
            public double[] HormonicsI1 = new double[32];
            public double[] HormonicsV2 = new double[32];
            public double[] HormonicsI2 = new double[32];
            public byte[] sesFlag = new byte[2];
            public byte[] compare_result_count = new byte[2];
            public byte[] ch_status = new byte[2];
            public short[] adc_ofset1 = new short[4];
            public byte[] freq_id = new byte[4];
            public double[] Phase = new double[2];
            /// <summary>
            /// Five slots, unlike the two-slot compare_result_count.
            /// </summary>
            public double[] compare_result = new double[5];
           
        }

     
        /// <summary>
        /// It has a default constructor and public settable auto-properties, so Newtonsoft.Json can
        /// fill it by property name. Names missing from the JSON keep their defaults: null strings
        /// and 0 for lat and lon.
        /// </summary>
        public class LocationDetails_IpStack
        {
            public string query { get; set; }
            public string countryCode { get; set; }
            public string country { get; set; }
            public string city { get; set; }
            public string region_name { get; set; }
            public string timezone { get; set; }
            public string zip { get; set; }
            public double lat { get; set; }
            public double lon { get; set; }
        }

        /// <summary>
        /// Static, so one value of 128 is shared by all Form1 instances rather than held per form.
        /// </summary>
        private static uint length = 128;      //number of the plotted curves
        private static double THD_total = 0;
        /// <summary>
        /// Inside Form1 members, an unqualified THD names this static four-slot array, not the
        /// PcScopeClass field, which needs an instance to reach.
        /// </summary>
        private static double[] THD = new double[4];
        /// <summary>
        /// Public and static, so any class can read or change it without a Form1 instance.
        /// </summary>
        public static bool form_flag = false;
       
    
     
     
    }
}
