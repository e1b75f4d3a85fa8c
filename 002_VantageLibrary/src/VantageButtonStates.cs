using System;

namespace VantageLibrary
{
    /// <summary>
    /// Plain data holder filled by ProcessData for one input report; a new instance is made per
    /// report, so a handler may keep it.
    /// </summary>
    public class VantageButtonStates
    {
        public byte LeftStickX;			// left joystick X axis value - unsigned 0-255
        public byte LeftStickY;			// left joystick Y axis value - unsigned 0-255
        public byte RightStickX;		// right joystick X axis value - unsigned 0-255
        public byte RightStickY;		// right joystick Y axis value - unsigned 0-255
        public bool Triangle;			// true if Triangle is being pressed
        public bool Circle;			// true if Circle is being pressed
        public bool X;				// true if Cross is being pressed
        public bool Square;			// true if Square is being pressed
        public byte DPAD;			// Direction constants

        public bool R3;				// true if right joystick is being pressed
        public bool L3;				// true if left joystick is being pressed
        public bool Options;			// true if Options button is being pressed
        public bool Share;			// true if Share button is being pressed
        public bool R2;				// true if R2 button is being pressed
        public bool L2;				// true if L2 button is being pressed
        public bool R1;				// true if R1 button is being pressed
        public bool L1;				// true if L1 button is being pressed

        public bool TouchPadButton;		// true if Touchpad is being pressed
        public bool PS;				// true if PS button is being pressed

        public byte L2_Gauge;			// L2 trigger transducer - unsigned 0-255
        public byte R2_Gauge;			// R2 trigger transducer - unsigned 0-255

        // SYSTEM STATUS INFO
        public ushort MotionSensor_TimeStamp;	// *reset on reboot
        /// <summary>
        /// These eight flags come from one active-low status byte: each is true when its bit reads
        /// 0.
        /// </summary>
        public bool EMRMode;			// PCB_B_ID_0 xbd[2].1
        public bool BluetoothSwitch;		// PCB_B_ID_1 xbd[2].2
        public bool AudioCodecComms;		// PCB_B_ID_2 xbd[2].3
        public bool XYTouchComms;		// PCB_B_ID_3 xbd[2].4
        public bool LinearTouchComms;		// PCB_B_ID_4 xbd[2].5
        public bool GyroComms;			// PCB_B_ID_5 xbd[2].6
        public bool SecurityIcComms;		// PCB_B_ID_6 xbd[2].7
        public bool PaddleConnected;		// PCB_B_ID_7 xbd[2].8

        // MOTION SENSOR DATA
        // Angular Rate Sensor
        public short XAngular;			// X axis value
        public short YAngular;			// Y axis value
        public short ZAngular;			// Z axis value
        // Accelerometer Sensor
        public short XAcceleration;		// X axis value
        public short YAcceleration;		// Y axis value
        public short ZAcceleration;		// Z axis value

        public bool WirelessLink;

        /// <summary>
        /// Raw report bytes cast straight to char, so values outside ASCII pass through unchanged.
        /// </summary>
        public char FirstCharFwVersion;		// FIRMWARE_INFO.1 (ASCII)
        public char SecondCharFwVersion;	// FIRMWARE_INFO.2 (ASCII)

        /// <summary>
        /// Low nibble of the status byte, so the decoded value can reach 15 even though the range
        /// noted is 0-9.
        /// </summary>
        public byte BatteryLevel;		// unsigned 0-9 <Range>
        public bool Charging;			// true if charging
        public bool MicDetect;			// True if the mic is ON.
        public bool HeadphoneDetect;		// True if the headphone is attached.

        public byte BatteryLevelBT { get; set; }
        
        public byte BTBattery { get; set; }

        /// <summary>
        /// Whole status byte before masking, with the charging bit and level nibble together.
        /// </summary>
        public byte TESTBattery { get; set; }

        // TOUCH PAD TOUCH DATA

        public byte ID1;                        // Touch 0: ID for this point
        /// <summary>
        /// 12-bit value packed across two bytes, so the range is 0-4095 and never negative.
        /// </summary>
        public short X_Touch1;                  // Touch 0: X pos
        public short Y_Touch1;			// Touch 0: Y pos
        public byte ID2;			// Touch 1

        public short X_Touch2;
        public short Y_Touch2;

        public bool ChargingBT;			// BD addr 42

        //VANTAGE

        public int LeftTriggerADC;		// 12 bit
        public int RightTriggerADC;		// 12 bit
        public int PsKeyResets;			// 8 bit
        public int TimeOn;			// 16
        /// <summary>
        /// Stick ADC values reuse the 8-bit stick byte as their top bits, so they always agree with
        /// the stick fields.
        /// </summary>
        public int RightYADC;			// 12
        public int RightXADC;			// 12
        public int LeftXADC;			// 12
        public int LeftYADC;			// 12
        public int HPDetectADC;			// 12
        public int BatteryADC;			// 12
        public int PaddleADC;			// 12
        public int Nap;    //5104 Battery Pack current
        public int Uap;    //5107 Battery Pack voltage
        /// <summary>
        /// Assembled from three bytes, most significant first, so it spans up to 24 bits.
        /// </summary>
        public int Lap;    //5109 Battery Pack current
        public byte HighGID;
        public byte HighGDuration;    //length of tap
        /// <summary>
        /// Big-endian here, unlike the little-endian timestamp and motion fields.
        /// </summary>
        public int HighGTimestamp;    // most recent timestamp

        byte reportID = 0x01;

        //enables the CRC calculation for  this report
        //but actual set by App
        public bool CRC = true;

        /// <summary>
        /// Fields keep their defaults until ProcessData runs.
        /// </summary>
        public VantageButtonStates()
        {
        }

        /// <summary>
        /// Nested pair that the controller does not raise; events use
        /// VantageButtonChangedEventArgs.
        /// </summary>
        public class PS4ButtonChangedEventArgs : EventArgs
        {
            public readonly VantageButtonStates Buttons;
            public PS4ButtonChangedEventArgs(VantageButtonStates arrStates)
            {
                Buttons = arrStates;
            }
        };

        public delegate void PS4ButtonChangedEventHandler(object sender, PS4ButtonChangedEventArgs args);
    }
}
