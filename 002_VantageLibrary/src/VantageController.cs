/*
 * Opens the first HID device matching a fixed vendor and product ID and keeps it in a static field
 * that every instance shares. Reading runs as a chain: ReadReport hands each report to OnReport,
 * which decodes it through VantageInputReport into a VantageButtonStates, raises OnButtonChanged
 * and queues the next read until Stop is called or a read returns NotConnected.
 * DeviceAttachedHandler restarts the chain after reinsertion. SendFeature and SetControllerData go
 * the other way, exchanging feature reports and sending output report 0x05, and they act only
 * while a connected device is held. Destroy releases the device and clears the field, and ReOpen
 * does that before enumerating again.
 */
using System;
using System.Linq;
using HidLibrary;

namespace VantageLibrary
{
    public class VantageController
    {
        /// <summary>
        /// Static, so a second VantageController replaces and shares the device of the first, and
        /// Destroy on either one clears it for both.
        /// </summary>
        private static HidDevice _device;
        private static bool _attached = false;
        private static int _currentProductId = 0;
        bool stopReports = false;
        public bool reportsStopped { get; private set; }

        public event VantageButtonChangedEventHandler OnButtonChanged;

        public VantageController()
        {
            // Only one product ID is tried, and the loop stops at the first ID for which
            // enumeration returns a device, leaving _device null if none matches.
            int[] productIds = { 0x7725 };
            foreach (int productId in productIds)
            {
                HidFastReadEnumerator hfre = new HidFastReadEnumerator();
                _device = HidDevices.Enumerate(0x2E95, productId).FirstOrDefault();
                if (_device != null)
                {
                    _currentProductId = productId;
                    // The handlers are attached and monitoring switched on before the first read,
                    // so removal and reinsertion are seen from the start; ReadReport then starts
                    // the read chain that OnReport keeps going.
                    _device.OpenDevice();
                    _device.Inserted += DeviceAttachedHandler;
                    _device.Removed += DeviceRemovedHandler;
                    _device.MonitorDeviceEvents = true;
                    _device.ReadReport(OnReport);
                    break;
                }
            }
        }

        public bool SendFeature(ref byte[] Data)
        {
            if (_device != null)
            {
                byte[] Buffer = new byte[0x40];
                if (_device.IsConnected)
                {
                    // Data[0] selects the feature report ID, and Data is then replaced by the
                    // array ReadFeatureData returned, whatever ret is, so the caller's reference
                    // points to the reply; with no connected device Data is left as it was.
                    bool ret = _device.ReadFeatureData(out Buffer, Data[0]);
                    Data = Buffer;
                    return ret;
                }
                else
                    return false;

            }
            return false;
        }
        public bool SendFeature(byte[] Data)
        {
            // Data goes to WriteFeatureData unchanged, and the result is its success flag, or
            // false when no connected device is held.
            if ((_device != null) && (_device.IsConnected))
                return _device.WriteFeatureData(Data);
            else
                return false;
        }

        /// <summary>
        /// The device held so far is released first, then event handlers are attached to whatever
        /// device is found.
        /// </summary>
        public void ReOpen()
        {
            int productId = 0x7725;
            // Destroy clears _device before the new search, so if enumeration finds nothing the
            // controller holds no device and the send methods return false or skip.
            Destroy();
            _device = HidDevices.Enumerate(0x2E95, productId).FirstOrDefault();
            if (_device != null)
            {
                _currentProductId = productId;
                _device.OpenDevice();
                _device.Inserted += DeviceAttachedHandler;
                _device.Removed += DeviceRemovedHandler;
                _device.MonitorDeviceEvents = true;
                _device.ReadReport(OnReport);
            }
        }

        public bool isAttached()
        {
            int productId = 0x7725;
            // With no device held, the search result is stored but this call still returns false;
            // a later call reports that device's IsConnected.
            if (_device == null)
            {
                _device = HidDevices.Enumerate(0x2E95, productId).FirstOrDefault();
                return false;
            }
            return _device.IsConnected;
        }

        /// <summary>
        /// Each completed read queues the next, so reports arrive as a chain that ends only when
        /// Stop is set or the device goes away; a read that failed or timed out is not decoded.
        /// </summary>
        private void OnReport(HidReport report)
        {
            // Covers a callback that completes after Destroy has cleared _device.
            if (_device == null)
            {
                return;
            }

            // Decoding happens only when there is a subscriber and the read succeeded; the event
            // is raised on the thread that completed the read, with a new VantageButtonStates for
            // each report.
            if (OnButtonChanged != null && report.ReadStatus == HidDeviceData.ReadStatus.Success)
            {
                VantageInputReport inputReport = VantageInputReport.fromByteArray(report.Data);
                inputReport.ProcessData();
                OnButtonChanged(this, new VantageButtonChangedEventArgs(inputReport.Buttons));
            }
            if (stopReports == false)
            {
                // Copying into a local keeps a concurrent Destroy, which sets _device to null,
                // from turning the check and the call into a null dereference.
                HidDevice device = _device;
                if (device != null && report.ReadStatus != HidDeviceData.ReadStatus.NotConnected)
                {
                    // A NotConnected read ends the chain here, and DeviceAttachedHandler starts it
                    // again when the device returns; the second argument is the read timeout.
                    device.ReadReport(OnReport, 1);
                }
            }
            else
            {
                // Set only once a report arrives after Stop, so it trails Stop by one read;
                // nothing in this class clears stopReports.
                reportsStopped = true;
            }
        }

        public void Destroy()
        {
            if (_device == null)
            {
                return;
            }
            // Monitoring is switched off first so no Inserted or Removed handler runs during the
            // close, and nulling the field makes every other method treat the controller as having
            // no device.
            _device.MonitorDeviceEvents = false;
            _device.CloseDevice();
            _device.Dispose();
            _device = null;
        }

        public void Close()
        {
            if (_device == null)
            {
                return;
            }
            // Unlike Destroy, the handle is released but _device keeps the reference and event
            // monitoring stays on.
            _device.CloseDevice();
            _device.Dispose();
        }

        private void DeviceAttachedHandler()
        {
            _attached = true;
            HidDevice device = _device;
            if (device != null)
            {
                // Restarts the read chain, which OnReport let lapse when a read returned
                // NotConnected.
                device.ReadReport(OnReport);
            }
        }

        private static void DeviceRemovedHandler()
        {
            // Static because it touches only the static _attached flag.
            _attached = false;
        }

        /// <summary>
        /// Turns one raw input report into a VantageButtonStates; create it with fromByteArray and
        /// then call ProcessData, since the public constructor leaves the buffer unset.
        /// </summary>
        public class VantageInputReport
        {
            public const int NUM_HANDSETS = 1;

            private VantageButtonStates m_arrButtons; // get this from VantageInputReport.Buttons

            private byte NapMSB;
            private byte NapLSB;
            private byte Uap;
            private byte LapMSB;       // High Battery Charge Current
            private byte Lap;          // Normal Battery Charge Current
            private byte LapLSB;       // Low Trickle Charge Current
            private byte[] buffer;

            public VantageInputReport()
            {
                m_arrButtons = new VantageButtonStates();
            }

            /// <summary>
            /// Reads fixed offsets up to index 60, so the buffer must hold at least 61 bytes. Byte
            /// order differs: the motion timestamp and axes put the low byte first, while TimeOn,
            /// Nap, Lap and HighGTimestamp put it last.
            /// </summary>
            public void ProcessData()
            {
                byte[] buf = buffer;
                m_arrButtons.LeftStickX = buf[0];
                m_arrButtons.LeftStickY = buf[1];
                m_arrButtons.RightStickX = buf[2];
                m_arrButtons.RightStickY = buf[3];

                // The upper nibble of byte 4 holds the four face buttons, one bit each, and the
                // lower nibble is the DPAD value.
                m_arrButtons.Triangle = (buf[4] & 0x80) != 0;
                m_arrButtons.Circle = (buf[4] & 0x40) != 0;
                m_arrButtons.X = (buf[4] & 0x20) != 0;
                m_arrButtons.Square = (buf[4] & 0x10) != 0;

                m_arrButtons.DPAD = (byte)(buf[4] & 0xF); //Direction Constant

                m_arrButtons.R3 = (buf[5] & 0x80) != 0;
                m_arrButtons.L3 = (buf[5] & 0x40) != 0;
                m_arrButtons.Options = (buf[5] & 0x20) != 0;
                m_arrButtons.Share = (buf[5] & 0x10) != 0;
                m_arrButtons.R2 = (buf[5] & 0x08) != 0;
                m_arrButtons.L2 = (buf[5] & 0x04) != 0;
                m_arrButtons.R1 = (buf[5] & 0x02) != 0;
                m_arrButtons.L1 = (buf[5] & 0x01) != 0;

                m_arrButtons.TouchPadButton = (buf[6] & 0x02) != 0;
                m_arrButtons.PS = (buf[6] & 0x01) != 0;

                m_arrButtons.L2_Gauge = buf[7];
                m_arrButtons.R2_Gauge = buf[8];

                // 9 -10
                m_arrButtons.MotionSensor_TimeStamp = (ushort)(buf[10] << 8 | buf[9]);

                // Status signals are active low
                m_arrButtons.PaddleConnected = (buf[11] & 0x01) == 0x00;
                // A clear bit means true: with byte 11 equal to 0x01, PaddleConnected is false and
                // the other seven flags are true.
                m_arrButtons.SecurityIcComms = (buf[11] & 0x02) == 0x00;
                m_arrButtons.GyroComms = (buf[11] & 0x04) == 0x00;
                m_arrButtons.LinearTouchComms = (buf[11] & 0x08) == 0x00;
                m_arrButtons.XYTouchComms = (buf[11] & 0x10) == 0x00;
                m_arrButtons.AudioCodecComms = (buf[11] & 0x20) == 0x00;
                m_arrButtons.BluetoothSwitch = (buf[11] & 0x40) == 0x00;
                m_arrButtons.EMRMode = (buf[11] & 0x80) == 0x00;

                // Each axis is a signed 16-bit value with the low byte first: bytes 0x00 and 0x80
                // give 0x8000, which the short cast turns into -32768.
                m_arrButtons.XAngular = (short)(buf[13] << 8 | buf[12]);
                m_arrButtons.YAngular = (short)(buf[15] << 8 | buf[14]);
                m_arrButtons.ZAngular = (short)(buf[17] << 8 | buf[16]);

                m_arrButtons.XAcceleration = (short)(buf[19] << 8 | buf[18]);
                m_arrButtons.YAcceleration = (short)(buf[21] << 8 | buf[20]);
                m_arrButtons.ZAcceleration = (short)(buf[23] << 8 | buf[22]);

                // Bytes 25 and 26 are each taken as one ASCII character; byte 24 is not read.
                m_arrButtons.FirstCharFwVersion = (char)buf[25];
                m_arrButtons.SecondCharFwVersion = (char)buf[26];

                // The low nibble is the level and bit 4 the charging flag: 0x17 gives level 7 and
                // Charging true, while TESTBattery keeps the whole byte.
                m_arrButtons.BatteryLevel = (byte)(buf[27] & 0x0F);
                m_arrButtons.TESTBattery = (byte)(buf[27]);
                m_arrButtons.Charging = (buf[27] & 0x10) == 0x10;
                
                // Byte 29 uses the same low-five-bit layout as byte 27, plus the mic and headphone
                // flags in bits 6 and 5.
                m_arrButtons.MicDetect = (buf[29] & 0x40) != 0x00;
                m_arrButtons.HeadphoneDetect = (buf[29] & 0x20) != 0x00;

                m_arrButtons.BatteryLevelBT = (byte)(buf[29] & 0x0F);
                m_arrButtons.BTBattery = (byte)(buf[29]);
                m_arrButtons.ChargingBT = (buf[29] & 0x10) == 0x10;

                m_arrButtons.ID1 = buf[34];
                // Each touch point packs two 12-bit coordinates into three bytes: with bytes 0x34,
                // 0x56 and 0x78, X is 0x634 and Y is 0x785.
                m_arrButtons.X_Touch1 = (short)(buf[35] | ((buf[36] & 0x0F) << 8));
                m_arrButtons.Y_Touch1 = (short)(((buf[36] & 0xF0) >> 4) | (buf[37] << 4));

                m_arrButtons.ID2 = buf[38];
                m_arrButtons.X_Touch2 = (short)(buf[39] | ((buf[40] & 0x0F) << 8));
                m_arrButtons.Y_Touch2 = (short)(((buf[40] & 0xF0) >> 4) | (buf[41] << 4));

                int temp1, temp2, temp3;
                int temp4 = 0, temp5, temp6, temp7, temp8, temp9, temp10, temp11, temp12;

                // Bytes 42 to 44 are the high eight bits of three readings whose low two bits come
                // from byte 45.
                temp1 = buf[42]; //inputReport[0C]
                temp2 = buf[43]; //inputReport[0D]
                temp3 = buf[44]; //inputReport[0E]

                temp4 = buf[45]; //inputReport[0F]
                // The two-bit pairs are extracted before temp4 is masked because the shifts need
                // the whole byte; masking first would zero temp5 and temp6. The same order holds
                // for temp7 and temp11.
                temp5 = (temp4 >> 2) & 0x03;
                temp6 = (temp4 >> 4) & 0x03;
                temp4 = temp4 & 0x03;

                temp7 = buf[46]; //inputReport[10];
                temp8 = (temp7 >> 2) & 0x03;
                temp9 = (temp7 >> 4) & 0x03;
                temp10 = (temp7 >> 6) & 0x03;
                temp7 = temp7 & 0x03;

                temp11 = buf[47]; //inputReport[11]
                temp12 = (temp11 >> 2) & 0x03;
                temp11 = temp11 & 0x03;

                NapMSB = buf[48];//inputReport[12];
                NapLSB = buf[49];//inputReport[13];

                Uap = buf[50];//inputReport[14];

                LapMSB = buf[51]; //inputReport[15];
                Lap = buf[52];//inputReport[16];
                LapLSB = buf[53];//inputReport[17];

                m_arrButtons.TimeOn = (buf[54] << 8) | (buf[55]);

                m_arrButtons.PsKeyResets = buf[56];//inputReport[18];

                // Each reading joins an 8-bit high part with its 2-bit low part, giving 0 to 1023:
                // LeftStickX 0x80 with temp7 equal to 3 gives 0x203, which is 515. The stick and
                // trigger readings reuse fields set above, so those assignments must run first.
                m_arrButtons.PaddleADC = (temp1 << 2) + temp4;
                m_arrButtons.BatteryADC = (temp2 << 2) + temp5;
                m_arrButtons.HPDetectADC = (temp3 << 2) + temp6;
                m_arrButtons.LeftXADC = (m_arrButtons.LeftStickX << 2) + temp7;
                m_arrButtons.LeftYADC = (m_arrButtons.LeftStickY << 2) + temp8;
                m_arrButtons.RightXADC = (m_arrButtons.RightStickX << 2) + temp9;
                m_arrButtons.RightYADC = (m_arrButtons.RightStickY << 2) + temp10;
                m_arrButtons.LeftTriggerADC = (m_arrButtons.L2_Gauge << 2) + temp11;
                m_arrButtons.RightTriggerADC = (m_arrButtons.R2_Gauge << 2) + temp12;

                //PMIC
                m_arrButtons.Nap = (NapMSB << 8) | NapLSB;
                m_arrButtons.Uap = Uap;
                // Lap joins bytes 51 to 53 most significant first into a 24-bit value, and Nap
                // likewise takes byte 48 as its high byte.
                m_arrButtons.Lap = (LapMSB << 16) | (Lap << 8) | (LapLSB);

                m_arrButtons.HighGID = buf[57];
                m_arrButtons.HighGDuration = buf[58];
                // The high byte comes first here, unlike the motion timestamp: bytes 0x12 and 0x34
                // give 0x1234.
                m_arrButtons.HighGTimestamp = ((buf[59] << 8) | buf[60]);
            }

            internal static VantageInputReport fromByteArray(byte[] data)
            {
                VantageInputReport arrInputReport = new VantageInputReport();
                // The array is kept by reference, so ProcessData sees any change made to it before
                // the call.
                arrInputReport.buffer = data;
                return arrInputReport;
            }

            public VantageButtonStates Buttons
            {
                get
                {
                    return m_arrButtons;
                }
            }
        }
        /// <summary>
        /// Builds output report 0x05 (32 bytes) and sends it asynchronously; nothing is sent when
        /// the device is missing or disconnected. The volumes go in bytes 19-22, in the order of
        /// their enable bits: left headphone, right headphone, mic, speaker.
        /// </summary>
        public void SetControllerData(byte bRed, byte bGreen, byte bBlue, bool bLightbarFlag,
            byte bSmallRumble, byte bLargeRumble, bool bVibrationEnable,
            byte headPhoneLeftValue, bool headphoneLeftEnable,
            byte headPhoneRightValue, bool headphoneRightEnable,
            byte speakerValue, bool speakerEnable,
            byte micValue,
            bool micEnable,
            bool testEnable)
        {
            byte[] outputReport = new byte[32];
            outputReport[0] = 0x05; // Byte 0 - report ID 0x05
            // Enable bits are speaker 7, mic 6, right headphone 5, left headphone 4, lightbar 1
            // and vibration 0, and bits 2 and 3 stay clear; speaker and vibration alone give 0x81.
            outputReport[1] = (byte)((Convert.ToByte(speakerEnable) << 7) | (Convert.ToByte(micEnable) << 6) | (Convert.ToByte(headphoneRightEnable) << 5) | (Convert.ToByte(headphoneLeftEnable) << 4) | (Convert.ToByte(bLightbarFlag) << 1) | (Convert.ToByte(bVibrationEnable)));
            outputReport[2] = (byte)0x00; // Headphone LED
            outputReport[3] = (byte)0x00; // Miscellaneous
            outputReport[4] = bSmallRumble; // unsigned 0-255 small motor
            outputReport[5] = bLargeRumble; // Byte 3 - Large rumble motor
            outputReport[6] = bRed; // Byte 6 - Light bar red
            outputReport[7] = bGreen; // Byte 7 - Light bar green
            outputReport[8] = bBlue; // Byte 8 - Light bar blue
            outputReport[9] = 0; // Byte 9
            outputReport[10]= 0; // Byte 10
            outputReport[11] = 0; // Byte 11
            outputReport[12] = 0; // Byte 12
            outputReport[13] = 0; // Byte 13
            outputReport[14] = 0; // Byte 14
            if (testEnable == true)
            {
                outputReport[15] = (byte)'T';
                outputReport[16] = (byte)'E';
                outputReport[17] = (byte)'S';
                outputReport[18] = (byte)'T';
            }
            else
            {
                outputReport[15] = 0; // Byte 15
                outputReport[16] = 0; // Byte 16
                outputReport[17] = 0; // Byte 17
                outputReport[18] = 0; // Byte 18
            }
            outputReport[19] = headPhoneLeftValue;
            outputReport[20] = headPhoneRightValue;
            outputReport[21] = micValue;
            outputReport[22] = speakerValue;
            HidDeviceData hidDeviceData = new HidDeviceData(outputReport, HidDeviceData.ReadStatus.Success);
            HidReport hidReport = new HidReport(32, hidDeviceData);
            if (_device != null && _device.IsConnected)
            {
                // The write is started without waiting, so this method returns before the device
                // has the report and no send result reaches the caller.
                _device.WriteReportAsync(hidReport, 1);
            }
        }

        public void Stop()
        {
            // Takes effect at the next completed read, which OnReport then does not follow with
            // another.
            stopReports = true;
        }

    }

}
