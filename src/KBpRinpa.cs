/*
 * Exposes the remote service to COM clients: Set_Appserver builds the shared channel, ProgramLogin
 * logs in, and every other method forwards its arguments over that channel. COM variants arrive as
 * object and are cast or wrapped into the object[] shapes the channel expects, with DBNull
 * replaced by a one-element array holding an empty string where an array is needed. Each method
 * catches server faults, lost connections, timeouts and other errors, in that order. Before
 * retrying, the reconnecting methods call InicializaServer, which replays Set_Appserver and
 * ProgramLogin from the address, path and login data kept in fields.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace KBpRinpaBD
{
    /// <summary>
    /// COM-visible bridge that forwards each call to the remote service over its channel and turns
    /// every failure into a COMException. Some methods reconnect and retry once on a lost
    /// connection; the rest report the failure without retrying.
    /// </summary>
    [ComVisible(true), Guid("A67D4AD3-E9DF-4806-B895-C54076DDA472"), ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KBpRinpaBD.KBpRinpa")]
    public class KBpRinpa : IKBpRinpa, Midas.IAppServer, IDisposable
    {

        /// <summary>
        /// Put after the exception's type name when a lost connection or timeout is reported
        /// without a retry, so the caller sees the type followed by this fixed text instead of the
        /// exception's own message.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Null until Set_Appserver runs; every forwarding method dereferences it, so calling one
        /// earlier raises a NullReferenceException, which that method's last catch wraps as a
        /// COMException.
        /// </summary>
        private ServiceReference.IKBpRinpaWCF channel;

        /// <summary>
        /// Login input saved by ProgramLogin so InicializaServer can log in again with the same
        /// data after a reconnect.
        /// </summary>
        private object g_data_in;

        private object g_data_out;

        /// <summary>
        /// Receives the replayed login's error text, which becomes the message of the COMException
        /// thrown when that login returns 1.
        /// </summary>
        private string g_Txterror;

        /// <summary>
        /// Address and path saved by Set_Appserver so InicializaServer can rebuild the channel with
        /// the same values.
        /// </summary>
        private string g_serverAddress;

        private string g_servicePath;

        /// <summary>
        /// Public parameterless constructor, as COM activation through the ProgId requires; the
        /// channel stays null until Set_Appserver.
        /// </summary>
        public KBpRinpa()
        {
        }

        /// <summary>
        /// Rebuilds the channel from the saved address and path, which aborts the old one, then
        /// replays the saved login. It relies on earlier calls to Set_Appserver and ProgramLogin;
        /// before those the saved values are null.
        /// </summary>
        private void InicializaServer()
        {

            Set_Appserver(g_serverAddress, g_servicePath);

            // A result of 1 counts as a failed login and ends the retry with the server's error
            // text. If this login hits a communication or timeout error, ProgramLogin returns 0
            // instead of throwing, so this check passes and the caller's retry meets the error.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
            }
            
        }

        #region IAppServer Members

        /// <summary>
        /// Retries once after reconnecting on a lost connection. After a timeout that ran out the
        /// channel's OperationTimeout it reconnects without retrying, since the server may still
        /// apply the delta; a TimeoutException that comes sooner is a lost connection (Mono reports
        /// a closed connection that way). The retry runs outside the try, so a second failure
        /// reaches the COM caller as a raw .NET exception.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // Taken before the call so the TimeoutException handler can tell a call that used up
            // the whole OperationTimeout from one that failed early.
            DateTime _start = DateTime.UtcNow;
            try
            {
                object _result = channel.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull.Value, which COM interop marshals as a null VARIANT
                // rather than an empty one.
                if (_result == null) { return DBNull.Value; } else { return _result; }

            }
            catch (System.ServiceModel.FaultException wcfe)
            {
                // FaultException derives from CommunicationException, so this catch must stay
                // ahead of the next one; otherwise a fault raised by the server would trigger a
                // reconnect and send the update a second time.
                throw new System.Runtime.InteropServices.COMException(wcfe.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Reconnect, then repeat the call once with the same arguments; ErrorCount and
                // OwnerData come from this second call.
                InicializaServer();
                object _result = channel.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (_result == null) { return DBNull.Value; } else { return _result; }
            }
            catch (System.TimeoutException e)
            {
                // Measured before InicializaServer, because the reconnect adds time and replaces
                // the channel whose timeout is read. Example: with a 60-second OperationTimeout, a
                // timeout at 61 s reconnects and throws, while one at 3 s reconnects and retries.
                bool _timedOut = DateTime.UtcNow - _start >= ((IContextChannel)channel).OperationTimeout;
                InicializaServer();
                // The throw comes after the reconnect, so the caller's next call already finds a
                // new, logged-in channel.
                if (_timedOut) { throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message); }
                object _result = channel.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (_result == null) { return DBNull.Value; } else { return _result; }
            }
            catch (Exception e)
            {
                // Any other error, such as a failed cast or a null channel, is wrapped with its
                // type name placed directly before its message, with no separator.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Unlike AS_ApplyUpdates, every TimeoutException here reconnects and retries, however long
        /// the first call took.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // The channel takes a string and an object[]: a null CommandText is sent as an empty
            // string, and DBNull Params is replaced by an empty string before it is wrapped.
            if (CommandText == null) { CommandText = ""; }
            if (Params is System.DBNull) { Params = ""; }
            object[] _p;
            // An object[] is sent as it is; any other value becomes a one-element array, so 5
            // becomes {5} and DBNull becomes {""}.
            if (Params is object[])
            {
                _p = (object[])Params;
            }
            else
            {
                _p = new object[1]; _p[0] = Params;
            }
            try
            {
                object _result = channel.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _p, ref OwnerData);
                // On every successful path Params goes back to the COM caller as an empty string;
                // the array left in _p is not copied back.
                Params = "";
                return _result;
            }
            catch (System.ServiceModel.FaultException wcfe)
            {
                throw new System.Runtime.InteropServices.COMException(wcfe.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                object _result = channel.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _p, ref OwnerData);
                Params = "";
                return _result;
            }
            catch (System.TimeoutException)
            {
                // A timeout takes the same path as a lost connection: reconnect, then one more
                // call.
                InicializaServer();
                object _result = channel.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _p, ref OwnerData);
                Params = "";
                return _result;
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull or an object[]. The cast runs before the try, so any other type
        /// escapes as an InvalidCastException rather than a COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] _data;
            if (!(Data is System.DBNull))
            {
                _data = (object[])Data;
            }
            else
            {
                _data = new object[1];
                _data[0] = "";
            }
            try
            {
                return channel.AS_DataRequest(ProviderName, _data);
            }
            catch (System.ServiceModel.FaultException wcfe)
            {
                throw new System.Runtime.InteropServices.COMException(wcfe.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Only a lost connection is retried here; a timeout is reported at once with the
                // fixed Message text.
                InicializaServer();
                return channel.AS_DataRequest(ProviderName, _data);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return channel.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException wcfe)
            {
                throw new System.Runtime.InteropServices.COMException(wcfe.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Same pattern as AS_DataRequest: one reconnect and retry on a lost connection,
                // none on a timeout, and a failure during the retry is not wrapped.
                InicializaServer();
                return channel.AS_GetProviderNames();
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return channel.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException wcfe)
            {
                throw new System.Runtime.InteropServices.COMException(wcfe.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // OwnerData is passed by reference to the channel on both the first attempt and
                // the retry.
                InicializaServer();
                return channel.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return channel.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException wcfe)
            {
                throw new System.Runtime.InteropServices.COMException(wcfe.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Same reconnect and retry as AS_GetParams, with Row and RequestType passed
                // through unchanged.
                InicializaServer();
                return channel.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Never retries. A lost connection is reported with the exception's own message and no
        /// type name, and a timeout with the type name followed by the fixed Message text.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                channel.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException wcfe)
            {
                throw new System.Runtime.InteropServices.COMException(wcfe.Message);
            }
            catch (System.ServiceModel.CommunicationException en)
            {
                throw new System.Runtime.InteropServices.COMException(en.Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        #endregion

        #region IKBpRinpa Members

        /// <summary>
        /// Replaces the channel each time it is called, aborting the previous one.
        /// </summary>
        public void Set_Appserver(string serverAddress, string servicePath)
        {
            // Saved before the channel is built so InicializaServer can rebuild this same channel
            // later.
            g_serverAddress = serverAddress;
            g_servicePath = servicePath;
            // Abort rather than Close, since Close throws on a faulted channel and Abort does not.
            if (channel != null) { ((IClientChannel)channel).Abort(); }
            channel = new KactusDiscovery.ServiceWrapper<ServiceReference.IKBpRinpaWCF>(serverAddress, servicePath).Channel;
        }

        /// <summary>
        /// Unlike the other methods, lost connections and timeouts do not throw here. The method
        /// returns 0, sets p_data_out to a boxed 0 and puts the exception message in p_txtError, so
        /// a 0 result can also mean the call never reached the server.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Saved before the cast and before the call, so InicializaServer replays whatever
                // the last caller passed, even if that call failed.
                g_data_in = p_data_in;
                // p_data_in must be an object[]. Any other value fails this cast inside the try
                // and reaches the caller as a COMException carrying only the exception's message.
                object[] _pDataIN = (object[])p_data_in;
                object[] _pDataOUT;
                int _result = channel.ProgramLogin(_pDataIN, out _pDataOUT, out p_txtError);
                p_data_out = _pDataOUT;
                return _result;
            }
            catch (System.ServiceModel.FaultException wcfe)
            {
                throw new System.Runtime.InteropServices.COMException(wcfe.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (System.TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
        }

        /// <summary>
        /// pDataIN must be DBNull or an object[]. DBNull is sent as a one-element array holding an
        /// empty string, and any other type fails the cast outside the try and escapes unwrapped.
        /// No failure is retried.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] _pDataIN;
            if (pDataIN is System.DBNull)
            {
                _pDataIN = new object[1];
                _pDataIN[0] = "";
            }
            else
            {
                _pDataIN = (object[])pDataIN;
            }

            try
            {
                object[] _pDataOUT;
                int _result = channel.Generic(_pDataIN, out _pDataOUT);
                pDataOUT = _pDataOUT;
                return _result;
            }
            catch (System.ServiceModel.FaultException wcfe)
            {
                throw new System.Runtime.InteropServices.COMException(wcfe.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // A lost connection is reported the same way as a timeout, with the type name and
                // the fixed Message text instead of the exception's own message.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// This method and the ones after it up to AsignaEmpresa never retry. Each puts two spaces
        /// between the exception's type name and the text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return channel.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException wcfe)
            {
                throw new System.Runtime.InteropServices.COMException(wcfe.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                channel.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException wcfe)
            {
                throw new System.Runtime.InteropServices.COMException(wcfe.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a pArrPrograma that is not an object[] reaches
                // the caller as a COMException naming InvalidCastException.
                object[] _pArrPrograma = (object[])pArrPrograma;
                object[] _pDataOUT;
                channel.BuscarPathProgramaArreglo(_pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out _pDataOUT);
                pDataOUT = _pDataOUT;
            }
            catch (System.ServiceModel.FaultException wcfe)
            {
                throw new System.Runtime.InteropServices.COMException(wcfe.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // Returns the server's integer unchanged. A pDataIN that is not an object[] fails
                // the cast and is wrapped like any other error.
                object[] _pDataIN = (object[])pDataIN;
                return channel.GenerarRMT(_pDataIN);
            }
            catch (System.ServiceModel.FaultException wcfe)
            {
                throw new System.Runtime.InteropServices.COMException(wcfe.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // Sends pDataIN as an object[] and returns nothing; as in GenerarRMT, input that
                // is not an array is wrapped as a COMException.
                object[] _pDataIN = (object[])pDataIN;
                channel.AsignaEmpresa( _pDataIN);
            }
            catch (System.ServiceModel.FaultException wcfe)
            {
                throw new System.Runtime.InteropServices.COMException(wcfe.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Retries once after reconnecting, but not after a timeout that ran out the channel's
        /// OperationTimeout, since the server may still run the statement (see AS_ApplyUpdates).
        /// pDataIN is cast again because the first cast lives in the try scope. A failure on the
        /// retry escapes without being wrapped.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            DateTime _start = DateTime.UtcNow;
            try
            {
                object[] _pDataIN = (object[])pDataIN;
                object[] _pDataOUT;
                // The int result and pStError come straight from the server and are passed back as
                // they are, without being checked here.
                int _result = channel.EjecutarSQL(_pDataIN, out _pDataOUT, out pStError);
                pDataOUT = _pDataOUT;
                return _result;
            }
            catch (System.ServiceModel.FaultException wcfe)
            {
                throw new System.Runtime.InteropServices.COMException(wcfe.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                object[] _pDataIN = (object[])pDataIN;
                object[] _pDataOUT;
                int _result = channel.EjecutarSQL(_pDataIN, out _pDataOUT, out pStError);
                pDataOUT = _pDataOUT;
                return _result;
            }
            catch (System.TimeoutException e)
            {
                bool _timedOut = DateTime.UtcNow - _start >= ((IContextChannel)channel).OperationTimeout;
                InicializaServer();
                if (_timedOut) { throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message); }
                object[] _pDataIN = (object[])pDataIN;
                object[] _pDataOUT;
                int _result = channel.EjecutarSQL(_pDataIN, out _pDataOUT, out pStError);
                pDataOUT = _pDataOUT;
                return _result;
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        #endregion

        #region IDisposable Members

        private void OnChannelFaulted(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// A faulted channel is aborted because Close would throw on it; any other state is closed
        /// normally. The method does nothing if Set_Appserver was never called.
        /// </summary>
        public void Dispose()
        {
            if (channel != null)
            {
                if (((IClientChannel)channel).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)channel).Abort();
                }
                else
                {
                    ((IClientChannel)channel).Close();
                }
            }
        }

        #endregion

        
    }
}
