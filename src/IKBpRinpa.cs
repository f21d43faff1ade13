/*
 * Declares the COM-visible contract through which a COM client points the component at an
 * application server, logs in, and sends generic calls, SQL, program lookups and server-date
 * requests to it; KBpRinpa implements it.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace KBpRinpaBD
{
   [ComVisible(true),Guid("B92F926C-610A-4508-9C89-B8D6A1548FF9")]
    public interface IKBpRinpa
    {

       /// <summary>
       /// Must come first, since the implementation builds the channel that every other member uses
       /// here.
       /// </summary>
       void Set_Appserver(string serverAddress, string servicePath);

       int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
       
       int Generic(object pDataIN, out object pDataOUT);

       DateTime BuscarFechaServidor();

       void ActualizarSalidas(string pStCodProg);

       void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

       int GenerarRMT(object pDataIN);

       void AsignaEmpresa(object pDataIN);

       int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }



}
