// Stand-in for the remote application server behind ServiceReference.IKBpRinpaWCF, which can't be
// had here. It serves the contract over net.tcp from one in-memory SQLite database filled by a
// script, and prints one line a call.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using KBpRinpaBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    /// <summary>The service's host; it owns the database that every session shares.</summary>
    public class AppServerHost : ServiceHost
    {
        public readonly SqliteConnection Db = new SqliteConnection("Data Source=:memory:");

        public AppServerHost() : base(typeof(KBpRinpaService)) { }

        protected override void OnClosed()
        {
            base.OnClosed();
            Db.Close();
        }
    }

    // Mono's dispatcher sends the message of an exception thrown here, FaultException or SQL
    // error, only with exception detail on.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KBpRinpaService : IKBpRinpaWCF
    {
        private string user;
        private string company;

        /// <summary>
        /// Opens the database, runs the script and hosts the service at
        /// net.tcp://localhost:{port}/KBpRinpaWCF.
        /// </summary>
        public static AppServerHost Start(int port, string script)
        {
            var host = new AppServerHost();
            host.Db.Open();
            using (var cmd = new SqliteCommand(File.ReadAllText(script), host.Db)) { cmd.ExecuteNonQuery(); }
            host.AddServiceEndpoint(typeof(IKBpRinpaWCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + port + "/KBpRinpaWCF");
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("AppServer: net.tcp://localhost:" + args[0] + "/KBpRinpaWCF");
            Thread.Sleep(Timeout.Infinite);
        }

        private static SqliteConnection Db
        {
            get { return ((AppServerHost)OperationContext.Current.Host).Db; }
        }

        private static void Log(string operation, params object[] input)
        {
            Console.WriteLine(operation + " " + string.Join(" ", input.Select(Show)));
        }

        private static string Show(object value)
        {
            var items = value as object[];
            return items == null ? Convert.ToString(value) : "{" + string.Join(", ", items.Select(Show)) + "}";
        }

        private void CheckLogin()
        {
            if (user == null) { throw new FaultException("Debe iniciar sesión antes de usar el servidor"); }
        }

        private static SqliteCommand Command(string sql, IList<object> values)
        {
            var cmd = new SqliteCommand(sql, Db);
            for (int i = 0; i < values.Count; i++) { cmd.Parameters.AddWithValue("@p" + (i + 1), values[i]); }
            return cmd;
        }

        /// <summary>The provider's table name; an unknown provider is a fault.</summary>
        private static string Table(string provider)
        {
            var name = Command("SELECT name FROM sqlite_master WHERE type = 'table' AND name = @p1", new object[] { provider }).ExecuteScalar();
            if (name == null) { throw new FaultException("Proveedor desconocido: " + provider); }
            return "\"" + name + "\"";
        }

        /// <summary>Runs the command and returns at most count rows (all when count &lt; 0) as DataSet XML.</summary>
        private static string Rows(SqliteCommand cmd, string table, int count, out int rows, out int affected)
        {
            var ds = new DataSet();
            var t = ds.Tables.Add(table);
            using (var reader = cmd.ExecuteReader())
            {
                t.Load(reader);
                affected = reader.RecordsAffected;
            }
            while (count >= 0 && t.Rows.Count > count) { t.Rows.RemoveAt(count); }
            rows = t.Rows.Count;
            return ds.GetXml();
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Log("ProgramLogin", pDataIN[0]);
            lock (Db)
            {
                if (Convert.ToInt64(Command("SELECT COUNT(*) FROM USUARIOS WHERE USUARIO = @p1 AND CLAVE = @p2", pDataIN).ExecuteScalar()) == 0)
                {
                    pDataOUT = new object[0];
                    pStError = "Usuario o clave incorrectos";
                    return 1;
                }
            }
            user = Convert.ToString(pDataIN[0]);
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            Log("BuscarFechaServidor");
            return DateTime.Now;
        }

        public object AS_GetProviderNames()
        {
            Log("AS_GetProviderNames");
            CheckLogin();
            lock (Db)
            {
                var names = new List<string>();
                using (var reader = Command("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", new object[0]).ExecuteReader())
                {
                    while (reader.Read()) { names.Add(reader.GetString(0)); }
                }
                return string.Join(",", names);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Log("AS_GetRecords", ProviderName, Count, CommandText, Params);
            CheckLogin();
            lock (Db)
            {
                string sql = string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + Table(ProviderName) : CommandText;
                int affected;
                return Rows(Command(sql, Params ?? new object[0]), ProviderName, Count, out RecsOut, out affected);
            }
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Log("AS_ApplyUpdates", ProviderName, Delta, MaxErrors);
            CheckLogin();
            var ds = new DataSet();
            ds.ReadXml(new StringReader(Convert.ToString(Delta)));
            var errors = new List<string>();
            lock (Db)
            {
                string table = Table(ProviderName);
                foreach (DataTable t in ds.Tables)
                {
                    var columns = t.Columns.Cast<DataColumn>().Select(c => "\"" + c.ColumnName + "\"");
                    var marks = Enumerable.Range(1, t.Columns.Count).Select(i => "@p" + i);
                    string sql = "INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", marks) + ")";
                    foreach (DataRow row in t.Rows)
                    {
                        if (MaxErrors >= 0 && errors.Count > MaxErrors) { break; }
                        try { Command(sql, row.ItemArray).ExecuteNonQuery(); }
                        catch (SqliteException e) { errors.Add(e.Message); }
                    }
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : string.Join(Environment.NewLine, errors);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Log("AS_DataRequest", ProviderName, Data);
            CheckLogin();
            lock (Db) { return Convert.ToInt32(Command("SELECT COUNT(*) FROM " + Table(ProviderName), new object[0]).ExecuteScalar()); }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Log("AS_GetParams", ProviderName);
            CheckLogin();
            lock (Db)
            {
                using (var reader = Command("SELECT * FROM " + Table(ProviderName) + " LIMIT 0", new object[0]).ExecuteReader())
                {
                    return string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));
                }
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Log("AS_RowRequest", ProviderName, Row, RequestType);
            CheckLogin();
            lock (Db)
            {
                int rows, affected;
                return Rows(Command("SELECT * FROM " + Table(ProviderName) + " WHERE rowid = @p1", new[] { Row }), ProviderName, -1, out rows, out affected);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Log("AS_Execute", ProviderName, CommandText, Params);
            CheckLogin();
            lock (Db)
            {
                Command(CommandText, Params == null ? new object[0] : new[] { Params }).ExecuteNonQuery();
            }
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Log("EjecutarSQL", pDataIN);
            CheckLogin();
            lock (Db)
            {
                try
                {
                    int rows, affected;
                    string xml = Rows(Command(Convert.ToString(pDataIN[0]), pDataIN.Skip(1).ToList()), "Table", -1, out rows, out affected);
                    pDataOUT = new object[] { xml, affected };
                    pStError = "";
                    return 0;
                }
                catch (SqliteException e)
                {
                    pDataOUT = new object[0];
                    pStError = e.Message;
                    return 1;
                }
            }
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Log("Generic", pDataIN);
            CheckLogin();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Log("GenerarRMT", pDataIN);
            CheckLogin();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Log("AsignaEmpresa", pDataIN);
            CheckLogin();
            company = Convert.ToString(pDataIN[0]);
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Log("ActualizarSalidas", "usuario " + user + " de la empresa " + company + " sale de " + pStCodProg);
            CheckLogin();
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Log("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            CheckLogin();
            lock (Db)
            {
                pDataOUT = pArrPrograma.Select(code => (object)Convert.ToString(
                    Command("SELECT RUTA FROM PROGRAMAS WHERE CODIGO = @p1", new[] { code }).ExecuteScalar())).ToArray();
            }
        }
    }
}
