using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.IO.Ports;
using FLBBTest;

/// <summary>
///Checks for various errors...i.e Creates "correlated" error codes instead of reporting the first error detected.
///For instance, if CN Instrument Read errors is an individual scheme, then each of the incoming 5 lines of data
///could yield different errors for Readings 
///has too many characters or Reading is not a number, etc. And for each iteration of run(), another error could
///occur. The error code is then issued to the queue and countered effectively hiding a system flaw.
///On the other hand, if there are more than 10 errors in 5 minutes (10 errors per failure) then the real
///error will upset the system.  So, this module counts errors and issues an error code if the error occurs
///at a greater frequency than 10 errors in 300 seconds or whatever thresholds are necessary to capture the
///flaw.  Non-flaw transient errors that are detected are reported and recovery occurs, but the incident is
///caught in the log.
///</summary>

namespace FLBBTest
{
    /// <summary>
    /// Three of these counters (ParseP, Optode, Enqueue) work the same way. Each error within 10
    /// minutes of the previous one lengthens a run. Once a run passes its limit, every further
    /// error prints a message. The stuck-pressure check is separate: it counts repeated identical
    /// readings.
    /// </summary>
    class ErrorHandler
    {

        //***********ParseP Errors
        private static int parsePOnlyErrors = 0;
        private static int parsePOnlyErrorsLimit = 10;
        private static TimeSpan parsePOnlyErrorTimeout = new TimeSpan(0, 10, 0);
        private static TimeSpan lastParsePOnlyErrorTime = new TimeSpan();
        private static TimeSpan parsePOnlyTimeNow = new TimeSpan();

        public static void incrParsePOnlyErrors()
        {
            parsePOnlyTimeNow = Utility.GetMachineTime();

            // This is zero only before the first error. After that the count never returns to
            // zero, only to 1.
            if (parsePOnlyErrors == 0)  //just starting up an elapsed time computation
            {
                lastParsePOnlyErrorTime = parsePOnlyTimeNow;
                parsePOnlyErrors = 1;
            }
            else //compute error time
            {
                // The gap is measured from the previous error, not from the first error of the
                // run. Errors spaced 9 minutes apart therefore keep the run growing without end.
                if ((parsePOnlyTimeNow - lastParsePOnlyErrorTime) < parsePOnlyErrorTimeout)
                {
                    parsePOnlyErrors++;
                    // With a limit of 10, the message first appears on the 11th error and then on
                    // every later error in the same run.
                    if (parsePOnlyErrors > parsePOnlyErrorsLimit)
                        Debug.Print("parsePOnly Errors exceeds limit");
                }
                else
                {
                    // A gap of 10 minutes or more starts a new run, with this error as its first.
                    parsePOnlyErrors = 1;
                }
                lastParsePOnlyErrorTime = parsePOnlyTimeNow;
            }
        }

        //**************Optode Errors
        private static int optodeEHErrors = 0;
        private static int optodeEHErrorsLimit = 10;
        private static TimeSpan optodeEHErrorTimeout = new TimeSpan(0, 10, 0);
        private static TimeSpan lastoptodeEHErrorTime = new TimeSpan();
        private static TimeSpan optodeEHTimeNow = new TimeSpan();

        /// <summary>
        /// Same run-counting scheme as incrParsePOnlyErrors. It is called from the optode receive
        /// handler when its line buffer would overflow.
        /// </summary>
        public static void incrOptodeEHErrors()
        {
            optodeEHTimeNow = Utility.GetMachineTime();

            if (optodeEHErrors == 0)  //just starting up an elapsed time computation
            {
                lastoptodeEHErrorTime = optodeEHTimeNow;
                optodeEHErrors = 1;
            }
            else //compute error time
            {
                if ((optodeEHTimeNow - lastoptodeEHErrorTime) < optodeEHErrorTimeout)
                {
                    optodeEHErrors++;
                    if (optodeEHErrors > optodeEHErrorsLimit)
                        Debug.Print("optodeEH Errors exceeds limit");
                }
                else
                {
                    optodeEHErrors = 1;
                }
                lastoptodeEHErrorTime = optodeEHTimeNow;
            }
        }

        //*******************Enqueue Errors
        private static int enqueueErrors = 0;
        private static int enqueueErrorsLimit = 10;
        private static TimeSpan enqueueErrorTimeout = new TimeSpan(0, 10, 0);
        private static TimeSpan lastEnqueueErrorTime = new TimeSpan();
        private static TimeSpan enqueueTimeNow = new TimeSpan();

        /// <summary>
        /// Same run-counting scheme. StructQueue.Enqueue calls it each time the queue is full.
        /// </summary>
        public static void incrEnqueueErrors()
        {
            enqueueTimeNow = Utility.GetMachineTime();

            if (enqueueErrors == 0)  //just starting up an elapsed time computation
            {
                lastEnqueueErrorTime = enqueueTimeNow;
                enqueueErrors = 1;
            }
            else //compute error time
            {
                if ((enqueueTimeNow - lastEnqueueErrorTime) < enqueueErrorTimeout)
                {
                    enqueueErrors++;
                    if (enqueueErrors > enqueueErrorsLimit)
                        Debug.Print("enqueueError Errors exceeds limit");
                }
                else
                {
                    enqueueErrors = 1;
                }
                lastEnqueueErrorTime = enqueueTimeNow;
            }
        }

        //***************Stuck Pressure Sensors Errors
        private static int stuckPressureErrors = -1;
        private static int stuckPressureErrorsLimit = 20;  //(20 @ 3secs is one minute)
        private static double lastPressure = double.NaN;
        private static TimeSpan stuckPressureErrorPeriod = new TimeSpan(0, 1, 0);
        private static TimeSpan stuckPressureStartTime = new TimeSpan();
        private static TimeSpan stuckPressureTimeNow = new TimeSpan();

        public static bool isPressureStuck(double inPressure)
        {
            stuckPressureTimeNow = Utility.GetMachineTime();

            // -1 means there is no baseline. This reading becomes the reference, the count starts
            // at 0 and the one-minute clock restarts.
            if (stuckPressureErrors == -1)
            {
                lastPressure = inPressure;
                stuckPressureErrors++;  //is zero
                stuckPressureStartTime = stuckPressureTimeNow;
            }
            else
            {
                // This is exact equality, and NaN never equals itself, so a NaN reading always
                // resets. A differing reading is not kept as the new reference; it only forces the
                // next call to re-baseline.
                if (inPressure == lastPressure)
                    stuckPressureErrors++;
                else
                    stuckPressureErrors = -1;
            }

            // Stuck needs both more than one minute since the baseline and more than 20 repeats.
            // At one reading per 3 s, 21 repeats take 63 s.
            if ((stuckPressureTimeNow - stuckPressureStartTime) > stuckPressureErrorPeriod)
            {
                if (stuckPressureErrors > stuckPressureErrorsLimit)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }
    }
}
