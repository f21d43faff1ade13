/*
 * Runs xUnit checks of KBpRinpa against an AppServerHost started in this process from
 * appserver.sql. xUnit builds a new instance for each test, so each test gets a freshly filled
 * database, a new client and its own Dispose. The tests check return codes, out values and the
 * error text that each call reports. StallServer covers calls that time out on the client, and
 * RestartServer covers a server that goes away between calls.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using AppServer;
using KBpRinpaBD;
using Xunit;

/// <summary>
/// Each test joins a KBpRinpa with Set_Appserver to the stand-in application server hosted in
/// this process; the tests of this class run one at a time, so they share one port.
/// </summary>
public class KBpRinpaTests : IDisposable
{
    private const int Port = 18090;
    private static readonly string Script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appserver.sql");
    /// <summary>
    /// The field initializer starts the host before the constructor runs, so the server is already
    /// listening when Set_Appserver joins the client to it.
    /// </summary>
    private AppServerHost host = KBpRinpaService.Start(Port, Script);
    private readonly KBpRinpa server = new KBpRinpa();

    public KBpRinpaTests()
    {
        // Host and port are joined as "localhost:18090", and the path matches the endpoint that
        // Start registers for this port.
        server.Set_Appserver("localhost:" + Port, "KBpRinpaWCF");
    }

    public void Dispose()
    {
        // The client is disposed before the host is closed.
        server.Dispose();
        host.Close();
    }

    /// <summary>
    /// Every login in these tests uses the user "admin"; only "secreto" is accepted as the
    /// password.
    /// </summary>
    private int Login(string password, out object dataOut, out string error)
    {
        return server.ProgramLogin(new object[] { "admin", password }, out dataOut, out error);
    }

    private void Login()
    {
        object dataOut;
        string error;
        Assert.Equal(0, Login("secreto", out dataOut, out error));
    }

    /// <summary>
    /// An empty commandText reads the whole EMPLEADOS provider, and count limits the rows returned,
    /// with -1 meaning all of them.
    /// </summary>
    private string Records(string commandText, ref object parameters, int count, out int recsOut)
    {
        object ownerData = null;
        return (string)server.AS_GetRecords("EMPLEADOS", count, out recsOut, 0, commandText, ref parameters, ref ownerData);
    }

    private string Records(out int recsOut)
    {
        // DBNull.Value stands for "no parameters", as in the example program.
        object parameters = DBNull.Value;
        return Records("", ref parameters, -1, out recsOut);
    }

    [Fact]
    public void LogIn()
    {
        object dataOut;
        string error;
        Assert.Equal(0, Login("secreto", out dataOut, out error));
        Assert.Equal(new object[] { "admin" }, dataOut);
        // A wrong password is reported through the return value 1 and the error text, not by an
        // exception.
        Assert.Equal(1, Login("otra", out dataOut, out error));
        Assert.Equal("Usuario o clave incorrectos", error);
        // A plain string in place of an object array is expected to fail with COMException.
        Assert.Throws<COMException>(() => server.ProgramLogin("admin", out dataOut, out error));
    }

    [Fact]
    public void ReadRecords()
    {
        Login();
        int recsOut;
        string all = Records(out recsOut);
        Assert.Equal(2, recsOut);
        Assert.Contains("Ana Gomez", all);
        Assert.Contains("Luis Perez", all);

        object parameters = DBNull.Value;
        // A count of 1 keeps only the first row, so Ana Gomez is present and recsOut is 1.
        Assert.Contains("Ana Gomez", Records("", ref parameters, 1, out recsOut));
        Assert.Equal(1, recsOut);

        // The single value is bound to @p1 in the command text below.
        parameters = "Contador";
        string filtered = Records("SELECT * FROM EMPLEADOS WHERE CARGO = @p1", ref parameters, -1, out recsOut);
        Assert.Equal(1, recsOut);
        Assert.Contains("Luis Perez", filtered);
        // After the call, the test expects the parameters to come back as an empty string.
        Assert.Equal("", parameters);
    }

    [Fact]
    public void ApplyUpdates()
    {
        Login();
        const string delta = "<NewDataSet><EMPLEADOS><CODIGO>3</CODIGO><NOMBRE>Eva Ruiz</NOMBRE><CARGO>Gerente</CARGO></EMPLEADOS></NewDataSet>";
        object ownerData = null;
        int errorCount;
        // A delta that is applied without errors gives DBNull.Value and an error count of 0, which
        // leaves 3 rows.
        Assert.Equal(DBNull.Value, server.AS_ApplyUpdates("EMPLEADOS", delta, -1, out errorCount, ref ownerData));
        Assert.Equal(0, errorCount);
        int recsOut;
        Assert.Contains("Eva Ruiz", Records(out recsOut));
        Assert.Equal(3, recsOut);

        // Applying the same row a second time gives an error text as a string and an error count
        // of 1.
        Assert.IsType<string>(server.AS_ApplyUpdates("EMPLEADOS", delta, -1, out errorCount, ref ownerData));
        Assert.Equal(1, errorCount);

        StallServer();
        // The client times out and throws, yet the server still inserts the row with CODIGO 4. The
        // next read therefore finds 4 rows: the script's 2 plus codes 3 and 4.
        Assert.Throws<COMException>(() => server.AS_ApplyUpdates("EMPLEADOS", delta.Replace(">3<", ">4<"), -1, out errorCount, ref ownerData));
        Assert.Contains("Eva Ruiz", Records(out recsOut));
        Assert.Equal(4, recsOut);
    }

    [Fact]
    public void ProviderRequests()
    {
        Login();
        object ownerData = null;
        // The expected provider names come as one comma-separated string in this order.
        Assert.Equal("EMPLEADOS,PROGRAMAS,USUARIOS", server.AS_GetProviderNames());
        Assert.Equal("CODIGO,NOMBRE,CARGO", server.AS_GetParams("EMPLEADOS", ref ownerData));
        // AS_DataRequest with DBNull.Value is expected to return the row count, 2.
        Assert.Equal(2, server.AS_DataRequest("EMPLEADOS", DBNull.Value));
        // Row 2 must give Luis Perez and nothing of Ana Gomez.
        string row = (string)server.AS_RowRequest("EMPLEADOS", 2, 0, ref ownerData);
        Assert.Contains("Luis Perez", row);
        Assert.DoesNotContain("Ana Gomez", row);
    }

    [Fact]
    public void ProviderCommand()
    {
        Login();
        object parameters = "Gerente", ownerData = null;
        server.AS_Execute("EMPLEADOS", "UPDATE EMPLEADOS SET CARGO = @p1 WHERE CODIGO = 1", ref parameters, ref ownerData);
        parameters = DBNull.Value;
        int recsOut;
        Assert.Contains("Gerente", Records("SELECT CARGO FROM EMPLEADOS WHERE CODIGO = 1", ref parameters, -1, out recsOut));

        // A statement the database cannot parse reaches the client as a COMException that carries
        // the SQL error text.
        var e = Assert.Throws<COMException>(() => server.AS_Execute("EMPLEADOS", "BORRAR EMPLEADOS", ref parameters, ref ownerData));
        Assert.Contains("syntax error", e.Message);
    }

    [Fact]
    public void Generic()
    {
        Login();
        object dataOut;
        Assert.Equal(2, server.Generic(new object[] { "a", 7 }, out dataOut));
        Assert.Equal(new object[] { "a", 7 }, dataOut);
        // DBNull.Value arrives as a one-element array holding "", so the count is 1.
        Assert.Equal(1, server.Generic(DBNull.Value, out dataOut));
        Assert.Equal(new object[] { "" }, dataOut);
    }

    [Fact]
    public void SessionCalls()
    {
        // Calls made before logging in are expected to throw COMException.
        Assert.Throws<COMException>(() => server.AsignaEmpresa(new object[] { "EMP01" }));
        Login();
        Assert.Equal(3, server.GenerarRMT(new object[] { 1, 2, 3 }));
        server.AsignaEmpresa(new object[] { "EMP01" });
        server.ActualizarSalidas("NOM001");
    }

    [Fact]
    public void ProgramPaths()
    {
        Login();
        object dataOut;
        server.BuscarPathProgramaArreglo(new object[] { "NOM001", "NADA" }, "", "A", "admin", out dataOut);
        // A program code that is not found yields "" in its place in dataOut.
        Assert.Equal(new object[] { @"C:\Kactus\Nomina.exe", "" }, dataOut);
    }

    [Fact]
    public void ServerDate()
    {
        // Reading the server date needs no login; the result must lie within one minute of the
        // local clock.
        Assert.InRange(server.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void RunSql()
    {
        Login();
        object dataOut;
        string error;
        Assert.Equal(0, server.EjecutarSQL(new object[] { "SELECT NOMBRE FROM EMPLEADOS WHERE CODIGO = @p1", 2 }, out dataOut, out error));
        Assert.Contains("Luis Perez", (string)((object[])dataOut)[0]);
        Assert.DoesNotContain("Ana Gomez", (string)((object[])dataOut)[0]);

        // Unlike AS_Execute, EjecutarSQL reports bad SQL as return value 1 with the message in
        // error.
        Assert.Equal(1, server.EjecutarSQL(new object[] { "SELEC 1" }, out dataOut, out error));
        Assert.Contains("syntax error", error);

        StallServer();
        // The timed-out insert still lands, so the next read finds 3 rows.
        Assert.Throws<COMException>(() => server.EjecutarSQL(new object[] { "INSERT INTO EMPLEADOS (NOMBRE) VALUES ('Eva Ruiz')" }, out dataOut, out error));
        int recsOut;
        Assert.Contains("Eva Ruiz", Records(out recsOut));
        Assert.Equal(3, recsOut);
    }

    /// <summary>
    /// Holds the server's database for a moment and shortens the client's timeout, so that the
    /// next call times out on the client while the server still completes it.
    /// </summary>
    private void StallServer()
    {
        // Reads the client's private instance field "channel" by reflection. If KBpRinpa renames
        // that field or changes its type away from IContextChannel, this line breaks.
        var channel = (IContextChannel)typeof(KBpRinpa).GetField("channel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
        // 500 ms is well under the 1500 ms for which the thread below holds the database, so the
        // next call times out.
        channel.OperationTimeout = TimeSpan.FromMilliseconds(500);
        var held = new ManualResetEvent(false);
        // The thread locks the same Db object that the service methods lock, so a server call made
        // meanwhile waits up to 1.5 s. WaitOne makes sure the lock is already held before the test
        // goes on.
        new Thread(() => { lock (host.Db) { held.Set(); Thread.Sleep(1500); } }).Start();
        held.WaitOne();
    }

    private void RestartServer()
    {
        host.Close();
        // The host restarts on the same port with a new database from the script, so the server no
        // longer knows the earlier login.
        host = KBpRinpaService.Start(Port, Script);
    }

    [Fact]
    public void ReconnectsAndLogsInAgain()
    {
        Login();
        RestartServer();
        int recsOut;
        // No Login is called after the restart; the read is expected to succeed anyway and return
        // the script's 2 rows.
        Records(out recsOut);
        Assert.Equal(2, recsOut);

        RestartServer();
        object dataOut;
        string error;
        Assert.Equal(0, server.EjecutarSQL(new object[] { "SELECT * FROM EMPLEADOS" }, out dataOut, out error));
        Assert.Contains("Ana Gomez", (string)((object[])dataOut)[0]);
    }

    [Fact]
    public void Close()
    {
        server.Dispose();
        // Once the client is disposed, any further call is expected to throw COMException.
        Assert.Throws<COMException>(() => server.BuscarFechaServidor());
    }
}
