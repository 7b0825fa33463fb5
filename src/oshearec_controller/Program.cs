/*
 * Runs the controller test loop: after a start delay it sets up the optode port, then loops about
 * once a second. Each pass drains the shared record queue and prints each record's bytes with the
 * current time. On passes 7 and 40 it also sends the optode its get all command. The optode's
 * receive handler fills the same queue on its own, so its replies show up on later passes. The
 * small wrappers only forward to Optode commands.
 */
#define SIMULATION
using System;
using System.Collections;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace FLBBTest
{
    public class Program
    {

        //Create the states for the controller
        public enum CPFStates
        {
            NotRunning,
            RunEngrTest,
            InitializeMission,
            InitializeProfile,
            SurfaceOpsSetBellows,
            PreMissionDelay,
            SurfaceOps,
            ABSetFast,
            ABRetractSlow,
            Descend,
            Anchor,
            StartCPMode,
            DumpCPData,
            DeAnchor,
            Ascend,
            Surface,
            EmergencyAscend,
            ProcessErrors,
            Exit,
            lastState
        };

        /// <summary>
        /// Filled by Optode's receive handler and by doSample; its constructor preallocates 8192
        /// records of 512 bytes each.
        /// </summary>
        public static StructQueue sQueue = new StructQueue();

        /// <summary>
        /// Copied into the state field of each optode record; this file never changes it from
        /// NotRunning.
        /// </summary>
        public static CPFStates CPFState = CPFStates.NotRunning;
        public static void Main()
        {
            Debug.Print("Started Program");

            Thread.Sleep(2000);

            Debug.Print("Queue count = " + sQueue.Count.ToString());
            
            Optode.init();

            Thread.Sleep(2000);

            int pass = 0;

            while (true)
            {
                Debug.Print("Pass Number = " + pass.ToString());
                if (sQueue.Count > 0)
                    processStructQ();

                // With one-second sleeps, get all goes out about 7 and 40 seconds into the loop;
                // its reply is printed on a later pass.
                if (pass == 7)
                    getAll();

                if (pass == 40)
                    getAll();

                pass++;

                Thread.Sleep(1000);

            }
            

        }

        public static void pass()
        {
            Optode.passKey();
        }
        public static void poll()
        {
            Optode.pollMode();
        }
        public static void save()
        {
            Optode.save();
        }
        public static void reset()
        {
            Optode.reset();
        }
        public static void getAll()
        {
            Optode.getAll();
        }

        private static object programLock = new object();
        private static DateTime timeNow;

        private static StructQueue.qStruct qStructure = new StructQueue.qStruct();
        
        private static StringBuilder sbTemp = new StringBuilder(64);

        private static void processStructQ()
        {
            // Checking Count first keeps Dequeue from throwing on an empty queue; records added
            // while draining are printed in the same call.
            while (sQueue.Count > 0)
            {
                lock (programLock)
                {
                    qStructure = sQueue.Dequeue();
                }

                switch (qStructure.qRecordType)
                {
                    case StructQueue.QRecordType.Optode:

                        timeNow = DateTime.Now;

                        sbTemp.Clear();
                        sbTemp.Append(UTF8Encoding.UTF8.GetChars(qStructure.byteArray));

                        Debug.Print(timeNow.ToString() + " Optode " + sbTemp.ToString());

                        break;

                    default:


                        timeNow = DateTime.Now;

                        sbTemp.Clear();
                        sbTemp.Append(UTF8Encoding.UTF8.GetChars(qStructure.byteArray));

                        Debug.Print(timeNow.ToString() + " Default  " + sbTemp.ToString());

                        break;
                }
            }
        }
    }
}
