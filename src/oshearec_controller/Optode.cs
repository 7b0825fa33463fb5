using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using FLBBTest;

namespace FLBBTest
{
    /// <summary>
    /// Drives the optode on COM4 at 9600 baud, 8N1. The DataReceived handler splits input at LF and
    /// pushes each line to Program.sQueue as an Optode record. waitForResponse tracks one
    /// outstanding command.
    /// </summary>
    public static class Optode
    {

        //--------Local Optode Parameters
        //Create variables for storing incoming optode data keeping up with parse spare records
        public static SerialPort optodePort = new SerialPort("COM4", 9600, Parity.None, 8, StopBits.One);

        public enum OptodeSampleFields{O2Conc, AirSat, TOpt, CalPhase, TCPhase, C1RPh, C2RPh,C1Amp,C2Amp,RawTemp};

        //Create Byte Buffers for sending and receiving optode

        private static byte[] txBytes = new byte[64];
        private static int messageIndex = 0;        //keeps track of the message buffer as it is built
        private static int numPortBytes = 0;

        //Interrupt Handler stuff
        private static object optodeLock = new object();
        /// <summary>
        /// One struct is reused for every enqueue, and its byteArray is allocated once in init.
        /// StructQueue.Enqueue copies the bytes into its own slot, so refilling this buffer does
        /// not alter records already queued.
        /// </summary>
        private static StructQueue.qStruct qS;

        private const int ehBufferSize = 2048;

        //Saving message buffer for informative response handling xxxxxxxxxxxxxxxxxxxxxxxxxxxxx
        private static byte[] portBytes = new byte[ehBufferSize];
        /// <summary>
        /// Holds the current line until LF arrives; messageIndex is its fill level.
        /// </summary>
        private static byte[] messageBytes = new byte[ehBufferSize];
        private static byte[] errorHeader = new byte[] { 0x45, 0x72, 0x72, 0x6F, 0x72 };
        private static byte LF = 0x0a;

        public static bool waitingForResponse = false;
        public static bool gotResponse = false;
        private static readonly StringBuilder getAllResponse = new StringBuilder("#\r");
        /// <summary>
        /// A whole received line, without its LF, must match these bytes exactly to count as the
        /// awaited reply.
        /// </summary>
        public static byte[] expectedResponse = new byte[64];
        public static int expectedResponseLength = 0;
        private static int numRetries = 0;
        private static readonly int maxNumRetries = 3;
        private static TimeSpan wfrStartTime = new TimeSpan();
        private static readonly TimeSpan wfrTimeout = new TimeSpan(0, 0, 30);  //30 second timeout for process by Optode
        private static readonly String wfrFail = "Optode waitingForResponse expended all retries";
        private static StringBuilder sbTemp = new StringBuilder(128);
        //xxxxxxxxxxxxxxxxxxxxxxxxxxxxx
        public enum commands { none, getAll } //request response commands

        //Commands
        private const string doSampleCmd = "Do Sample" + "\r\n";
        private const string doSampleHeader = "Sending Optode Do Sample";
        private static StringBuilder wakeUpCmd = new StringBuilder("\r");
        private const string getAllCmd = "get all" + "\r\n";

        private const string passkeyCmd = "Set Passkey(1)" + "\r\n";
        private const string pollModeCmd = "set enable polled mode(yes)" + "\r\n";
        private const string saveCmd = "save" + "\r\n";
        private const string resetCmd = "reset" + "\r\n";


        /// <summary>
        /// init
        /// Opens the optode port, registers the receive handler and wakes up the Optode
        /// </summary>

        public static void init()
        {

            // This must run before any send or receive, because Array.Clear and Array.Copy on a
            // null byteArray throw. It is sized to qRecordWidth to match the queue slots.
            qS.byteArray = new byte[StructQueue.qRecordWidth]; //80 seems to be the max idx for getAll

            //Initialize parameters ofr the optodeport
            optodePort.ReadTimeout = 5000;

            //Open the Serial Port for Optode Comms
            optodePort.Open();
            //Clear the Serial BUffers
            optodePort.DiscardInBuffer();
            // Both buffers are emptied before the handler is attached, so stale input from before
            // the open is never parsed as a line.
            optodePort.DiscardOutBuffer();
            //Register the Data Received Event to handle command responses
            optodePort.DataReceived += new SerialDataReceivedEventHandler(optodeDataReceived);
            //Give a WakeUp Command
            wakeUp();
            // wakeUp is sent after the handler is attached, so any reply to it reaches the queue.
            // The 2 s pause runs before init returns.
            Thread.Sleep(2000);
        }


        //-----------------------------------------------
        //OPTODE WAIT FOR RESPONSE
        //This does a function call for getAll and doSample (others are one way commands and responses are unimportant))

        public static int waitForResponse(commands commandNum)   //getAll or doSample are the only things sent so far
        {
            // Returns 1 when the reply has arrived and -1 once retries are spent. Otherwise it
            // returns 0: after sending, while still waiting, or after a timeout that will be
            // retried. Call it repeatedly: the first call sends and later calls poll.
            if (waitingForResponse)
            {
                if (gotResponse)  //All is Good, GO
                {
                    waitingForResponse = false;
                    numRetries = 0;
                    return 1;
                }
                else if ((Utility.GetMachineTime() - wfrStartTime) > wfrTimeout)
                {
                    // numRetries counts sends and is already 1 after the first send. So -1 comes
                    // after the fourth 30 s timeout, about two minutes after the first send.
                    // waitingForResponse and numRetries stay set here, so later calls past the
                    // timeout return -1 and enqueue the message again.
                    if (numRetries > maxNumRetries)
                    {
                        //indicate an error after max (3)
                        Debug.Print(wfrFail);

                        //send it to the console
                        Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                        // Copies wfrFail.Length bytes, which equals the encoded length because the
                        // text is ASCII.
                        Array.Copy(Encoding.UTF8.GetBytes(wfrFail), qS.byteArray, wfrFail.Length);
                        qS.timeStamp = DateTime.Now;
                        qS.state = Program.CPFState;
                        qS.qRecordType = StructQueue.QRecordType.Optode;

                        lock (optodeLock)
                            Program.sQueue.Enqueue(qS);

                        return -1;
                    }
                    else //retry operation
                    {
                        // Clearing the flag makes the next call resend the command and restart the
                        // 30 s clock.
                        waitingForResponse = false;  //so that it can retry

                        sbTemp.Clear();
                        sbTemp.Append("Optode waitingForResponse try number ");
                        sbTemp.Append(numRetries);

                        Debug.Print(sbTemp.ToString());

                        return 0;
                    }
                }
                else
                    return 0;
            }
            else
            {
                //Send the Get All or Do Sample Command
                switch (commandNum)
                {
                    case commands.getAll:
                        // The awaited reply is "#\r": a line holding only '#' followed by the CR
                        // that precedes LF.
                        Array.Copy(Encoding.UTF8.GetBytes(getAllResponse.ToString()), expectedResponse, getAllResponse.Length);
                        expectedResponseLength = getAllResponse.Length;
                        getAll();
                        break;

                }
                //Set the first time so we can check the timeout
                wfrStartTime = Utility.GetMachineTime();
                // Any other command value sends nothing, but still starts the wait and counts as a
                // try.
                numRetries++;
                gotResponse = false;
                waitingForResponse = true;

                return 0;
            }
        }

        /// <summary>
        /// Wakeup
        /// Sends the cariage return to wake up the Optode
        /// </summary>

        public static void wakeUp()
        {
            //Send carriage return
            Array.Clear(txBytes, 0, txBytes.Length);
            // Only the command's own length is written, so the cleared tail of txBytes is never
            // sent. Every command must fit in the 64-byte txBytes, or Array.Copy throws.
            Array.Copy(Encoding.UTF8.GetBytes(wakeUpCmd.ToString()), txBytes, wakeUpCmd.Length);
            optodePort.Write(txBytes, 0, wakeUpCmd.Length);
        }

        /// <summary>
        /// doSample
        /// Sends the do sample command
        /// </summary>

        public static void doSample()   //Optode 
        {
            //Load a doSampleHeader to the queue.  Used as a stamp later on to match up with optode response
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            // The marker is queued before the command is written, so it precedes the sample's
            // reply lines in the queue.
            Array.Copy(Encoding.UTF8.GetBytes(doSampleHeader), qS.byteArray, doSampleHeader.Length);
            qS.qRecordType = StructQueue.QRecordType.Optode;
            qS.timeStamp = DateTime.Now;

            lock (optodeLock)
                Program.sQueue.Enqueue(qS);

            wakeUp();
            // The 500 ms pause separates the wake-up carriage return from the command.
            Thread.Sleep(500);

            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(doSampleCmd), txBytes, doSampleCmd.Length);
            optodePort.Write(txBytes, 0, doSampleCmd.Length);
        }

        /// <summary>
        /// getAll
        /// Sends the get all command
        /// </summary>
        public static void getAll()        //optode
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(getAllCmd), txBytes, getAllCmd.Length);
            optodePort.Write(txBytes, 0, getAllCmd.Length);
        }

        /// <summary>
        /// passKey
        /// Sends the passKey command
        /// </summary>
        public static void passKey()        //optode
        {
            Debug.Print("Sending Passkey");

            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(passkeyCmd), txBytes, passkeyCmd.Length);
            optodePort.Write(txBytes, 0, passkeyCmd.Length);
        }

        /// <summary>
        /// pollMode
        /// Issues the pollMode command
        /// </summary>
        public static void pollMode()        //optode
        {
            Debug.Print("Sending Poll Mode(yes)");

            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(pollModeCmd), txBytes, pollModeCmd.Length);
            optodePort.Write(txBytes, 0, pollModeCmd.Length);
        }

        /// <summary>
        /// save
        /// Issues save command to the optode
        /// </summary>
        public static void save()          //optode
        {
            Debug.Print("Sending save");

            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(saveCmd), txBytes, saveCmd.Length);
            optodePort.Write(txBytes, 0, saveCmd.Length);
        }

        /// <summary>
        /// reset
        /// Issues the reset command to the optode
        /// </summary>
        public static void reset()          //optode
        {
            Debug.Print("Sending reset");

            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(resetCmd), txBytes, resetCmd.Length);
            optodePort.Write(txBytes, 0, resetCmd.Length);
        }


        //-------------------------------------
        //OPTODE opportunistic reader
        //Handle input from the Secondary Port
        //Every time a LF is received put the message buffer in the queue and clear the buffer index

        //DataReceived is an interrupt triggered when the serial port receives data
        
        private static void optodeDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            
            numPortBytes = optodePort.BytesToRead;

            // A read is admitted only if the pending bytes plus the partial line leave at least 50
            // bytes spare in the 2048-byte buffers. For example, 1800 pending + 150 held + 50 =
            // 2000 passes; 1900 + 150 + 50 = 2100 does not.
            if ((numPortBytes + messageIndex + 50) < ehBufferSize)
            {
                try
                {
                    optodePort.Read(portBytes, 0, numPortBytes);
                }
                catch
                {
                    Debug.Print("Optode Port Read Exception");
                }
               
                for (int i = 0; i < numPortBytes; i++)
                {
                    //Put all incoming characters (bytes) from the port into the message buffer
                    if (portBytes[i] != LF)
                    {
                        // CR is kept in the line; only LF ends it.
                        messageBytes[messageIndex] = portBytes[i];
                        messageIndex++;
                    }
                    else
                    {
                        //Flag the expected response when waiting for one
                        if (waitingForResponse && messageIndex == expectedResponseLength &&
                            Encoding.UTF8.GetString(messageBytes, 0, messageIndex) == Encoding.UTF8.GetString(expectedResponse, 0, expectedResponseLength))
                            gotResponse = true;

                        //Put this message out to the queue
                        Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                        // Drops the last byte before LF, which is the CR for CRLF-terminated
                        // lines. Max keeps the length at 0 for an empty line.
                        Array.Copy(messageBytes, qS.byteArray, System.Math.Max(0, messageIndex - 1));
                        qS.timeStamp = DateTime.Now;
                        qS.state = Program.CPFState;
                        qS.qRecordType = StructQueue.QRecordType.Optode;

                        lock (optodeLock)
                            Program.sQueue.Enqueue(qS);

                        messageIndex = 0;
                    }
                }
        }
            else //Have an encode buffer error in the else clause
            {
                // On overflow the pending port bytes are not read in this call. The partial line
                // goes out behind errorHeader, cut so that header plus data fit one record, and a
                // new line starts.
                ErrorHandler.incrOptodeEHErrors();

                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(errorHeader, qS.byteArray, errorHeader.Length);
                Array.Copy(messageBytes, 0, qS.byteArray, errorHeader.Length, System.Math.Min(messageIndex, qS.byteArray.Length - errorHeader.Length));
                qS.timeStamp = DateTime.Now;
                qS.state = Program.CPFState;
                qS.qRecordType = StructQueue.QRecordType.Optode;

                lock (optodeLock)
                    Program.sQueue.Enqueue(qS);

                messageIndex = 0;  //start a new line after the report
            }
        }
    }
}
