/*
 * Command-line lookup that connects to the MPDB through MpdbClient and prints the drawing number
 * and revision stored for one serial number. Exit code 0 means found; 1 means bad usage, no
 * connection or no match.
 */
using System;
using Mpdb.Client;

namespace MpdbExample
{
    /// <summary>
    /// Looks up the assembly of the serial number given on the command line.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one argument is required; none or several print the usage text.
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: MpdbExample <serial number>");
                return 1;
            }
            string sSerialNumber = args[0];
            MpdbClient client = new MpdbClient();
            if (!client.EstablishMPDBConnection())
            {
                Console.WriteLine("No connection to the MPDB.");
                return 1;
            }
            string sDrawingNumber;
            string sRevision;
            // && skips the revision lookup when no drawing number is found, and either failure
            // leads to the not-found message.
            if (client.FindAssembly(sSerialNumber, out sDrawingNumber)
                && client.FindAssemblyRevision(sSerialNumber, out sRevision))
            {
                Console.WriteLine("Serial number " + sSerialNumber + ": drawing number " + sDrawingNumber + ", revision " + sRevision);
                return 0;
            }
            Console.WriteLine("No assembly with serial number " + sSerialNumber + ".");
            return 1;
        }
    }
}
