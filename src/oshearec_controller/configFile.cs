#define SIMULATION
using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.IO.Ports;

namespace FLBBTest
{
    /// <summary>
    /// Mission defaults. Three-argument TimeSpans are hours, minutes, seconds. The four-argument
    /// form leads with days, so RunEngrTestTimeout is 2 hours.
    /// </summary>
    class configFile
    {
        //Defaults
        public static readonly TimeSpan preMissionDelayTimeout = new TimeSpan(0, 0, 20); //20 secs
        public const int anchorPressureCountThreshold = 4; //Number of times pressure must exceed limit
        public const Double SOSetBellowsPosition = 62.0; //approximately 1dbar

        //FLBB Pkt only variables
        public static int flbbPkt = 5;
        public static int flbbAve = 5;
        public static bool CPMode = true;

        //ABORT Detect Control for FLBB Pkt only
        public static bool RecoveryMode = true;
        /// <summary>
        /// The descend limits 31 to 66 sit inside the bellows range of 26 to 71.
        /// </summary>
        public static double lowerDescendBellowsLimit = 31.0;
        public static double upperDescendBellowsLimit = 66.0;

        //Detect Tether Fast Anchor Pressure Thresholds
        public const Double anchorPressureMinimum = 4;
        public const Double anchorPressureVarianceLimit = 0.01;
        public const Double exitAnchorPressureThreshold = 5;   //used for velocity limit in descendDetector and FLBBPktDetector

        /// <summary>
        /// 3000 ms is one SBE41 sample every 3 s. 20 repeats at this period span one minute,
        /// matching the stuck-pressure period.
        /// </summary>
        public const int SBE41SamplePeriod = 3000;  //3 seconds
        public const Double maxPressure = 120.0;

        public const int SMSleepPeriod = 3000; //Rossbys = 1200, optimum value = 3000 to reduce power requirements

        //Timeouts
        public static readonly TimeSpan RunEngrTestTimeout = new TimeSpan(0, 2, 0, 0);
        public static readonly TimeSpan InitializeMissionTimeout = new TimeSpan(0, 3, 0);
        public static readonly TimeSpan InitializeProfileTimeout = new TimeSpan(0, 1, 0);
        public static readonly TimeSpan SOSetBellowsTimeout = new TimeSpan(0, 20, 0);
        public static readonly TimeSpan ABSetBellowsTimeout = new TimeSpan(0, 20, 0);
        public static readonly TimeSpan ABRetractTimeout = new TimeSpan(0, 20, 0);
        public static readonly TimeSpan descendTimeout = new TimeSpan(0, 25, 0);
        public static readonly TimeSpan startCPModeTimeout = new TimeSpan(0, 15, 0);
        public static readonly TimeSpan dumpCPDataTimeout = new TimeSpan(0, 15, 0);
        public static readonly TimeSpan deAnchorTimeout = new TimeSpan(0, 20, 0);
        /// <summary>
        /// Static readonly fields initialize in textual order, so this must stay below
        /// descendTimeout. Moved above it, this would read TimeSpan.Zero. With the current order it
        /// is 25 minutes.
        /// </summary>
        public static readonly TimeSpan ascendTimeout = descendTimeout;

        /// <summary>
        /// 500 hours, about 20.8 days.
        /// </summary>
        public static readonly TimeSpan EATimeout = new TimeSpan(500, 0, 0);

        public static readonly TimeSpan timeoutDefaultPeriod = new TimeSpan(0, 0, 10);

        public static readonly TimeSpan surfaceOpsTimeout = new TimeSpan(0, 4, 0);

        //ADC Setings
        public const int ADCSamplePeriod = 3000;
        /// <summary>
        /// 5 × 60 × 1000 = 300000 ms, one PTH sample every 5 minutes.
        /// </summary>
        public const int PTHSamplePeriod = 5 * 60 * 1000;  //265000 probably works, too.
        public const int aducEnqueueDecimator = 15; //sample rate divisor for Data to AduC Enqueuing
        public const Double minBatteryBusVolts = 28; //estimates 8 days of use @38 hr mission

        // Current Loop Instrument Scale and Offset
        public const Double cn0254CH0Scale = 22.8125;   //22.8125,  22.8125454
        /// <summary>
        /// The CH0 offset is -0.1 × scale: 22.8125 × 0.1 = 2.28125.
        /// </summary>
        public const Double cn0254CH0Offset = -2.28125;  //-2.28125,   -2.281250
        public const Double cn0254CH1Scale = 8.87;   //8.87,        8.874999
        public const Double cn0254CH1Offset = 0.0;      //0.0,          0
        public const Double cn0254CH2Scale = 1.667;   //1.6666667,    1.666666
        public const Double cn0254CH2Offset = 0.0;      //0.0,          0
        public const Double cn0254CH3Scale = 2.5;    //2.5               2.5
        public const Double cn0254CH3Offset = 0.0;      //0.0               0
        public const Double cn0254CH4Scale = 2.5;    //2.5               2.5
        public const Double cn0254CH4Offset = 0.0;      //0.0               0

        //Actuator control loop parameters       // For SIM: uLow(-900), uHigh(900)
        public const int EAJV = 30000;
        public const double bellowsEAPosition = 65.0;

        public const double surfacePressure = 0.35; //must be higher than this for ABSet to and Retract to abort

        /// <summary>
        /// The set positions all lie within this 26 to 71 range: SOSetBellowsPosition 62,
        /// ABSetBellowsPosition 50 and bellowsEAPosition 65.
        /// </summary>
        public const double bellowsLowerLimit = 26.0;   //Maximum excursion of ABS bellows is 99mm.  Lower limit is 11.5:1 
        public const double bellowsUpperLimit = 71.0;   //Maximum excursion of ABS bellows is 99mm.  Upper limit is (11.5+80)mm:1 = 1145:1
        public const int SOSetBellowsJV = 40000;

        public const double deanchorVelocityThreshold = 0.007;
        public const int deanchorJV = 10000;

        public const Double OB = 2; //outer diameter (cm) of the conical sample separator receptacle
        public const Double IB = 0.75;  //inner diameter (cm) of the drainage plug bushing 
        public const Double approachVel = 0.02; //descent velocity (m/s) Ballast must supply full weight in water

        public const int cpPressureCutoff = 1;   //Note:: This must be set as high or higher than the CP trap setting
        public const int cpRunPumpTime = 2;

        public static readonly TimeSpan cpDelay = new TimeSpan(0, 0, 20); //20 secs

        // Platform Vehicle NDS parameters
        public const double KPlatVel = 80;
        public const double TiPlatVel = 50000;
        public const double TdPlatVel = 10;
        public const double TfPlatVel = 2;
        public const double TtPlatVel = 100;
        public const double BPlatVel = 1;
        public const double uLowPlatVel = -50;
        public const double uHighPlatVel = 50;
        public const double hPlatVel = 3;

        // Bellows NDS Parameters  (Velocity, for Depth amd Park modes)
        public const double COUNTSperREV = 2000;   //Servo and ABS stage count per revolution     100 cnts/mm

        //ABS Paramters
        public const double ABSetBellowsPosition = 50.0; //this is in mm
        public const int ABSetBellowsJV = 20000;
        public const int ABRetractJV = 5000;
        public const Double ABVelocityThreshold = -0.02; //in m/s
        public const Double ABDepthThreshold = 0.2; //in m less than this and the ABS Retract has stalled

        // Bellows NDS Parameters (Depth mode)
        public const double KDepth = 0.6;
        public const double TiDepth = 1000000;
        public const double TdDepth = 0.2;
        public const double TfDepth = 2;
        public const double TtDepth = 1000000;
        public const double BDepth = 1;
        public const double uLowDepth = -50;
        public const double uHighDepth = 50;
        public const double hDepth = 3;

    }
}
