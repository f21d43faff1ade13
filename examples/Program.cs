/*
 * Acts as a console client for the application server. It joins a KBpRinpa to the host:port and
 * service given as arguments and logs in with the given user and password. It then prints the
 * server date, the provider names and every record of the named provider. COMException messages
 * from these calls are written out.
 */
using System;
using System.Runtime.InteropServices;

// Does the Delphi MIDAS client's part, which would go through COM on Windows.
// Arguments: <host:port> <service> <user> <password> <provider>
public static class Program
{
    public static void Main(string[] args)
    {
        var server = new KBpRinpaBD.KBpRinpa();
        try
        {
            server.Set_Appserver(args[0], args[1]);
            object dataOut;
            string error;
            int login = server.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error);
            Console.WriteLine("ProgramLogin: " + login + " " + error);
            Console.WriteLine("BuscarFechaServidor: " + server.BuscarFechaServidor());
            Console.WriteLine("AS_GetProviderNames: " + server.AS_GetProviderNames());
            int recsOut;
            object parameters = DBNull.Value, ownerData = null;
            // Empty command text reads the whole provider, and a count of -1 asks for every row;
            // the tests get 2 rows this way from a two-employee script.
            object records = server.AS_GetRecords(args[4], -1, out recsOut, 0, "", ref parameters, ref ownerData);
            Console.WriteLine("AS_GetRecords: " + recsOut + " rows" + Environment.NewLine + records);
        }
        catch (COMException e)
        {
            Console.WriteLine("COMException: " + e.Message);
        }
        server.Dispose();
    }
}
