/*
 * Sends a file over a serial port with cXmodem1KSend and returns 0 only when the transfer
 * completes. Main starts from default settings, overwrites them in order with the command-line
 * arguments, and maps the parity, stop-bit and flow-control text to System.IO.Ports values. It
 * then polls the sender's status every 10 ms, printing progress until the status leaves
 * INPROGRESS.
 */
using System;

using xmodem;

namespace xsend
{
    class Program
    {
	/// <summary>
	/// Each value is an index into Params, so the argument order on the command line must match
	/// this order.
	/// </summary>
	enum eArgs { FILENAME_ARG=0, PORTNAME_ARG=1, BAUDRATE_ARG=2, PARITY_ARG=3, DATABITS_ARG=4, STOPBITS_ARG=5, FLOWCTRL_ARG=6 };

	static int Main(string[] args)
        {
	    // Stays 255 for a missing file, any exception or any final status other than COMPLETE.
	    int result = 255;
	    // Defaults for arguments that are not given.
	    string[] Params = { "", "com1", "115200", "N", "8", "1", "N" };

	    int index = 0;
	    foreach (string param in args )
	    {
		Params[index++] = param;
	    }

	    string filename = Params[(int)eArgs.FILENAME_ARG];
	    string portname = Params[(int)eArgs.PORTNAME_ARG];
	    int baudrate = Convert.ToInt32(Params[(int)eArgs.BAUDRATE_ARG]);
	    
	    // Map parity
	    System.IO.Ports.Parity parity;

	    // Only the first character counts, after upper-casing, so "even" and "E" both give Even;
	    // letters not listed fall through to None.
	    switch (Params[(int)eArgs.PARITY_ARG].ToUpper()[0])
	    {
		case 'E':
		    parity = System.IO.Ports.Parity.Even;
		    break;
		case 'O':
		    parity = System.IO.Ports.Parity.Odd;
		    break;
		case 'M':
		    parity = System.IO.Ports.Parity.Mark;
		    break;
		case 'S':
		    parity = System.IO.Ports.Parity.Space;
		    break;
		case 'R':
		case 'P':
		case 'N':
		default:
		    parity = System.IO.Ports.Parity.None;
		    break;

	    }

	    int databits = Convert.ToInt32(Params[(int)eArgs.DATABITS_ARG]);
	    // Out-of-range values are replaced, not rejected: 9 becomes 8.
	    if ((databits < 5) || (databits > 8)) databits = 8;

	    // Doubling turns the allowed 1, 1.5 and 2 into whole numbers: "1.5" gives 3, which maps to
	    // OnePointFive; any other result maps to One.
	    int stop = (int)(Convert.ToSingle(Params[(int)eArgs.STOPBITS_ARG]) * 2); // Should give us 2,3 or 4
	    System.IO.Ports.StopBits stopbits;
	    switch (stop)
	    {
		case 3:
		    stopbits = System.IO.Ports.StopBits.OnePointFive;
		    break;
		case 4:
		    stopbits = System.IO.Ports.StopBits.Two;
		    break;
		case 2:
		default:
		    stopbits = System.IO.Ports.StopBits.One;
		    break;
	    }

	    System.IO.Ports.Handshake flowctrl;
	    // Only the first letter counts: "RTS" gives RequestToSend.
	    switch (Params[(int)eArgs.FLOWCTRL_ARG].ToUpper()[0])
	    {
		case 'N':
		    flowctrl = System.IO.Ports.Handshake.None;
		    break;
		case 'X':
		    flowctrl = System.IO.Ports.Handshake.XOnXOff;
		    break;
		case 'R':
		    flowctrl = System.IO.Ports.Handshake.RequestToSend;
		    break;
		default:
		    flowctrl = System.IO.Ports.Handshake.None;
		    break;
	    }

	    if (!System.IO.File.Exists(filename))
	    {
		Console.WriteLine("\nFile {0} not found", filename);
	    }
	    else
	    {
	        try
	        {
                    cXmodem1KSend xsend = new cXmodem1KSend(filename, portname, baudrate, parity, databits, stopbits, flowctrl);

		    // Start the transfer
		    xsend.start();

		    // The loop relies on status changing while Main sleeps; the trailing \r redraws the
		    // percentage on the same console line.
		    while (xsend.status == cXmodem1KSend.eStatus.INPROGRESS)
		    {
			System.Threading.Thread.Sleep(10);
                        Console.Write("{0}%   \r", xsend.progress);
		    }
		    switch (xsend.status)
		    {
			case cXmodem1KSend.eStatus.COMPLETE:
			    result = 0;
			    Console.WriteLine("\nComplete");
			    break;
			case cXmodem1KSend.eStatus.FILE_ERROR:
			    Console.WriteLine("\nFile error");
			    break;
			case cXmodem1KSend.eStatus.PORT_ERROR:
			    Console.WriteLine("\nPort error");
			    break;
			case cXmodem1KSend.eStatus.TIMEOUT:
			    Console.WriteLine("\nTimeout");
			    break;
			default:
			    Console.WriteLine("\nError");
			    break;
		    }
                }
                catch
                {
	            // Any exception from constructing the sender or from the transfer prints this
	            // usage text.
	            Console.WriteLine("Usage: xsend <file> <port> <baud> <parity> <databits> <stopbits> <flowctrl>");
	            Console.WriteLine("       <port>     = COMn");
	            Console.WriteLine("       <parity>   = One of N, O, E, M, S (none, odd, even, mark, or space respectively");
	            Console.WriteLine("       <databits> = 5, 6, 7 or 8");
	            Console.WriteLine("       <stopbits> = 1, 1.5 or 2");
	            Console.WriteLine("       <flowctrl> = One of N, X, R (none, Xon/Xoff or RTS/CTS respectively");
                }

	    }
	    return result;
        }
    }
}
