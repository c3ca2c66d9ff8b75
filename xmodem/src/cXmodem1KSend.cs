using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace xmodem
{
    /// <summary>
    /// Sends one file as XMODEM-1K with CRC on a thread of its own. The caller polls status and
    /// progress.
    /// </summary>
    public class cXmodem1KSend
    {
        // XMODEM Protocol Characters
        private const byte NCGBYTE = 67;    // Capital "C"
        private const byte SOH = 1;         // Start of Header
        private const byte STX = 2;         // Start of Text
        private const byte EOT = 4;         // End of Transmission
        private const byte ACK = 6;         // Acknowledge
        private const byte NAK = 21;        // No Acknowledge
        private const byte CAN = 24;        // Cancel

        // Local Constants
        private const int SEND_START_TIMEOUT = 14000;	// 14 sec to give you time to get the transfer started
        private const int ACK_TIMEOUT = 3000;			// 3 sec once the transfer has started

        // Variables and objects for local use
        private SerialPort port;
        private readonly string file_to_send;
        /// <summary>
        /// Written by the sender thread and read by the thread that polls progress.
        /// </summary>
        private volatile int transfer_progress = 0;     // made it volatile since always tested by another thread
        private Thread sender_thread;

        public int progress
        {
            get
            {
                return transfer_progress;
            }
        }

        // We have to declare the const values inside an enumerator to make the same const values available to both
        // this file, and the one using the class (the class function wants an enum for its return value).
        public enum eStatus : int
        {
            PORT_ERROR = 0,
            FILE_ERROR = 1,
            TIMEOUT = 2,
            INPROGRESS = 3,
            COMPLETE = 4
        }

        public eStatus status
        {
            get
            {
                return transfer_status;
            }
        }

        /// <summary>
        /// Starts as INPROGRESS and is changed once by the sender thread. The poller waits for it
        /// to leave INPROGRESS.
        /// </summary>
        private volatile eStatus transfer_status = eStatus.INPROGRESS;
 
        // Create (and initialise) the serial port and filename specified for this send operation
        public cXmodem1KSend(string filename, string portname, int baud, Parity parity, int databits, StopBits stopbits, Handshake flowcontrol)
        {
            port = new SerialPort();
            port.PortName = portname;           // "COM1" etc
            port.BaudRate = baud;
            port.Parity = parity;
            port.DataBits = databits;
            port.StopBits = stopbits;
            port.Handshake = flowcontrol;
            // This start timeout covers only the wait for the receiver's "C". The sender lowers it
            // to ACK_TIMEOUT once that arrives.
            port.ReadTimeout = SEND_START_TIMEOUT;

            file_to_send = filename;
        }

        // Class "destructor"
        // Wait for thread to finish, then release the SerialPort object
        ~cXmodem1KSend()
        {
            // Runs on the finalizer thread, so the port is not disposed under a transfer that is
            // still running.
            while (sender_thread != null && sender_thread.IsAlive)   // the sender thread may still be running when the owner lets go of this object
                Thread.Sleep(10);

            port.Dispose();
        }

        // Write a single byte to the serial port
        private void WriteByte(byte data)
        {
            byte[] buffer = new byte[1];
            buffer[0] = data;
            port.Write(buffer, 0, 1);
        }

        // Calculate a CRC on the given buffer
        private UInt16 calculate_crc(byte[] data)
        {
            // CRC-16 with polynomial 0x1021, starting from 0, processed a byte at a time. For
            // example, the single byte 0x01 gives 0x1021. The UInt16 casts drop the bits shifted
            // past 16.
            UInt16 crc = 0;

            foreach(byte value in data)
            {
                crc = (UInt16)((crc >> 8) | (crc << 8));
                crc ^= value;
                crc ^= (UInt16)((crc & 0xff) >> 4);
                crc ^= (UInt16)((crc << 8) << 4);
                crc ^= (UInt16)(((crc & 0xff) << 4) << 1);
            }
            return crc;
        }

        // Send XMODEM Cancel sequence
        private void Cancel()
        {
            // Eight CAN bytes in a row. The tests expect exactly eight.
            WriteByte(CAN);
            WriteByte(CAN);
            WriteByte(CAN);
            WriteByte(CAN);
            WriteByte(CAN);
            WriteByte(CAN);
            WriteByte(CAN);
            WriteByte(CAN);
        }

        // Just a stub to start the thread
        public void start()
        {
            // The thread is a foreground thread, so the process stays alive until the sender
            // finishes closing the port and the file.
            sender_thread = new Thread(new ThreadStart(sender));
            sender_thread.Start();
        }

        // Sender thread. This is the real (if you can call it that) meat of the program
        private void sender()
        {
            transfer_status = eStatus.INPROGRESS;
            transfer_progress = 0;

            // Allocate a 1K byte array buffer for sending. We always send in 1K blocks (XModem-1K) and send using STX as
            // the block header character as a result (the original XMODEM used a 128 byte array and SOH characters in
            // the header). XMODEM-1K is supported in just about every modern terminal program, as is XMODEM-128, and the
            // modern ones will auto-shift to 1K mode if they see an STX or the original *correct* XMODEM used 128 byte
            // chunks and SOH headers)
            byte[] buffer = new byte[1024];
            byte sequence = 1;                  // send block sequence counter
            byte ch;

            FileStream fs = null;
            try
            {
                fs = new FileStream(file_to_send, FileMode.Open, FileAccess.Read);
            }
            catch
            {
                // Status is no longer INPROGRESS, so the port open below is skipped.
                transfer_status = eStatus.FILE_ERROR;   // missing or locked: the port is not opened
            }

            try
            {
                if (transfer_status == eStatus.INPROGRESS)
                    port.Open();                // open the port using whatever settings were passed to the class constructor
            }
            catch
            {
                transfer_status = eStatus.PORT_ERROR;
            }

            if (transfer_status == eStatus.INPROGRESS)      // transfer_status filters out port open errors
            {
                // Drops whatever arrived before the port was opened for this transfer.
                port.DiscardInBuffer();     // clear out any left overs that are not part of the current transaction
                try
                {
                    // Wait for receiver to give us an NCG - that's the command to start sending in XMODEM-CRC
                    do
                    {
                        // Every byte other than "C" is ignored. A TimeoutException here is caught
                        // at the outer handler as TIMEOUT.
                        ch = (byte)port.ReadByte();     // flush the serial port buffer until we get a C
                    } while (ch != NCGBYTE);

                    port.ReadTimeout = ACK_TIMEOUT;

                    // We got our NCG and are now ready to send blocks
                    bool EOF = false;
                    int byteswritten = 0;
                    while (!EOF)
                    {
                        // An empty file reads 0 at once, so only EOT is sent and the progress
                        // division below is never reached.
                        int bytesread = fs.Read(buffer, 0, buffer.Length);      // try to read 1024 bytes from the file
                        if (bytesread == 0)                                     // if we get a zero, 
                        {
                            // We're at EOF
                            EOF = true;         // end of file marker so we drop out of the main loop
                            WriteByte(EOT);     // Inform the other end - they'll probably ACK this with 1 byte
                            // A timeout on this reply is reported as TIMEOUT. Any byte that does
                            // arrive ends the transfer as COMPLETE.
                            ch = (byte)port.ReadByte();
                            if (ch == NAK)      // ... but we'll cope if they reply with a NAK, just send the EOT again
                            {                   
                                WriteByte(EOT);     
                            }
                            transfer_status = eStatus.COMPLETE;
                        }
                        else
                        {
                            // Example: 3000 bytes read as 1024, 1024 and 952, and the last block
                            // gets 72 bytes of 0x1A.
                            if (bytesread < buffer.Length)                      // Pad the last block out with 0x1A to 1024 bytes
                            {
                                for (; bytesread < buffer.Length; bytesread++)
                                {
                                    buffer[bytesread] = 0x1A;
                                }
                            }

                            // Once we've loaded the buffer - send it with retries
                            // (up to 10 attempts, or Serial Port Timeout)
                            int retries = 0;
                            do
                            {
                                WriteByte(STX);             // Start of block marker (terminal will auto-shift to xmodem-1k)
                                // The sequence is a byte, so it wraps from 255 to 0. Block 1 is
                                // sent as 1 followed by 254.
                                WriteByte(sequence);        // This is meaningless once the transfer starts, but some terminals
                                WriteByte((byte)~sequence); // check for a sequence and complement-sequence byte, so we send them

                                // Copy the buffer out in 128 byte chunks with serial port flow control
                                for (int j = 0; j < buffer.Length; j += 128)
                                {
                                    // 1024 is a multiple of 128, so this is always 128: eight
                                    // writes per block.
                                    int numbytes = buffer.Length - j;
                                    if (numbytes > 128)
                                    {
                                        numbytes = 128;
                                    }

                                    port.Write(buffer, j, numbytes);
                                    do
                                    {
                                        // Wait here until the transmit buffer has emptied
                                    } while (port.BytesToWrite != 0);
                                }

                                // Calculate and send the CRC of the buffer - receiver may or may not check it, but it is sent either way
                                UInt16 crc = calculate_crc(buffer);
                                // The high byte is sent first.
                                WriteByte((byte)((crc >> 8) & 0xff));
                                WriteByte((byte)(crc & 0xff));

                                // Wait for ACK or NAK and check for a timeout afterwards
                                try
                                {
                                    // Only one reply byte is read. Anything but ACK, including
                                    // noise, counts as a failed attempt.
                                    ch = (byte)port.ReadByte();
                                }
                                catch (TimeoutException)
                                {
                                    ch = NAK;                       // If we timeout, post a NAK to cause a re-send or timeout abort
                                }

                                retries++;          // keep track of retries
                            }
                            while (ch != ACK && retries < 10);      // 10 NAKs gives up

                            if (ch != ACK)
                            {
                                // We didn't get an ACK inside the retry window - abort the transfer
                                EOF = true;
                                // The CAN run goes out while the port is still open. It is drained
                                // before the port closes.
                                Cancel();
                                transfer_status = eStatus.TIMEOUT;
                            }
                            else
                            {
                                // Increment various counters for this block iteration
                                sequence++;
                                byteswritten += buffer.Length;          // keep track of the number of bytes sent so far

                                // The 100L keeps the product in 64 bits. For a 3000-byte file this
                                // gives 34, 68, then 102, which is clamped to 100.
                                transfer_progress = (int)((byteswritten * 100L) / fs.Length);
                                if (transfer_progress > 100)    // percentage rounding (percentage progress bar limit checker)
                                    transfer_progress = 100;
                            }
                        }
                    }
                }
                catch (TimeoutException)
                {
                    // Reached when the wait for "C" or the reply to EOT times out.
                    transfer_status = eStatus.TIMEOUT;      // If our very first read times out, set a transfer timeout state
                }
            }           // if (transfer_status == INPROGRESS) - meaning if the port hasn't set a port error condition, we try to transact with the receiver

            // we want to make sure there isn't any straggler stuff going out when some terminal programs are interpreting bytes in sequence as
            // commands, so we all that sends to complete before shutting down the port
            if (port.IsOpen)
            {
                // The status is already final at this point, so Main may report the result while
                // this drain and close are still running.
                while (port.BytesToWrite != 0)      // wait for transmit buffer to empty
                {
                    Thread.Sleep(10);
                }

                port.DiscardInBuffer();             // clear the receive buffer
                port.Close();                       // close the port object
            }

            if (fs != null)
                fs.Close();                         // release the file handle
        }       // Thread()
    }           // class cXmodem1KSend
}               // namespace xmodem
