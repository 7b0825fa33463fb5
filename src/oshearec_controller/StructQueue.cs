using System;
using System.Collections;
using Microsoft.SPOT;
using System.Text;

namespace FLBBTest
{
    /// <summary>
    /// Fixed ring of 8192 records, each with a preallocated 512-byte buffer, so enqueueing copies
    /// bytes and allocates nothing. All state is static and shared by every instance.
    /// </summary>
    public class StructQueue
    {

        public const int qRecordWidth = 512; //size of bytearray

        public enum QRecordType
        {
            Optode,
            SBE41, //Depth, Temp and Conductivity
            FLBB, //EcoPuck+CTD
            CN0254, //Current Loop, External Sensors
            PTH, //Pressure, Temp, Humidiuty, ADC status(i.e. No. Samples of each for this period), CP Trap Temp, CP Backup Temp
            InstrumentHandler, //Results of running an action
            BTConsole, //Bluetooth control console
            EVK7, //GPS Messages
            IModem, //Iridium Messages
            StructQueue, //Struct Queue error
            WriteLog, //Write Log Error
            PositionReport, //Scheduled GPS Position fixes
            MT_MessageArrived, //Iridium Message Received
            FileReceived, //File Received from the Iridium Message
            FileSent, //File Sent Event
        };

        //Have to do this because array sizes are variables
        public struct qStruct
        {
            public QRecordType qRecordType;

            public int errorCode;

            public int returnCode;

            public DateTime timeStamp;

            public Program.CPFStates state;

            public byte[] byteArray;
        };

        //StructQueue Interrupt Handling
        private static object StructQueueLock = new object();
        private static qStruct qS = new qStruct();

        //Make a StringBuilder variable
        static StringBuilder sbEnqueueErrorMsg = new StringBuilder("Enqueue Error: Queue full");

        //Master Concentrator Queue of qRecords
        private const int qDepth = 8192;

        //defines the queue structure variable
        static qStruct[] queue;
        static qStruct returnStruct;
        static int head;                    // add (enqueue) next entry at index head
        static int tail;                    // remove (dequeue) next entry at index tail
        static int count;           // number of entries in queue

        /// <summary>
        /// Resets the shared static state, so creating another instance empties the queue for every
        /// user.
        /// </summary>
        public StructQueue()
        {
            queue = new qStruct[qDepth];
            head = 0;
            tail = 0;
            count = 0;
            qS.byteArray = new byte[qRecordWidth];

            for (int i = 0; i < qDepth; i++)
                queue[i].byteArray = new byte[qRecordWidth];
        }

        public int Count       // number of items in the queue
        {
            get { return count; }
        }



        // empty the queue
        public void Clear()
        {
            // Leaves the slot buffers as they are; records are only marked unused.
            count = 0;
            tail = head;
        }

        // add an element to the back of the queue
        public void Enqueue(qStruct inStruct)
        {
            // When the queue is full, the oldest record is dropped and a StructQueue error record
            // takes its place. After count-- there is room, so the nested Enqueue takes the copy
            // path and goes no deeper.
            if (count >= qDepth)
            {
                ErrorHandler.incrEnqueueErrors();  //keeps track of timing for this sysem error collection

                qS.timeStamp = DateTime.Now;
                qS.state = Program.CPFState;

                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbEnqueueErrorMsg.ToString()), qS.byteArray, sbEnqueueErrorMsg.Length);
                qS.qRecordType = QRecordType.StructQueue;

                //drop the oldest record to make room for the queue err message
                tail = (tail + 1) % qDepth;
                count--;

                lock (StructQueueLock)  //put the queue err message in the queue
                    Program.sQueue.Enqueue(qS);
            }
            else
            {
                queue[head].qRecordType = inStruct.qRecordType;
                queue[head].timeStamp = inStruct.timeStamp;
                queue[head].state = inStruct.state;
                // Copies inStruct.byteArray.Length bytes into a 512-byte slot, so callers must
                // pass at most qRecordWidth bytes. errorCode and returnCode are never copied and
                // read back as 0.
                Array.Copy(inStruct.byteArray, queue[head].byteArray, inStruct.byteArray.Length);

                // Wraps around, e.g. from slot 8191 head moves to 0.
                head = (head + 1) % qDepth;
                count++;
            }
        }

        // remove and return the element at the front of the queue
        public qStruct Dequeue()
        {
            if (count == 0)
            {
                // Callers check Count before dequeuing.
                throw new System.InvalidOperationException("Queue is empty");
            }

            // The copy shares the slot's byteArray, and that buffer is overwritten once head comes
            // round to this slot again.
            returnStruct = queue[tail];

            tail = (tail + 1) % qDepth;
            count--;

            return returnStruct;
        }
    }
}
