namespace KBpRinpaBD.ServiceReference {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://kactus", ConfigurationName="ServiceReference.IKBpRinpaWCF", SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IKBpRinpaWCF {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRinpaWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKBpRinpaWCF/AS_ApplyUpdatesResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRinpaWCF/AS_GetRecords", ReplyAction="http://kactus/IKBpRinpaWCF/AS_GetRecordsResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRinpaWCF/AS_DataRequest", ReplyAction="http://kactus/IKBpRinpaWCF/AS_DataRequestResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRinpaWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKBpRinpaWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRinpaWCF/AS_GetParams", ReplyAction="http://kactus/IKBpRinpaWCF/AS_GetParamsResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRinpaWCF/AS_RowRequest", ReplyAction="http://kactus/IKBpRinpaWCF/AS_RowRequestResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRinpaWCF/AS_Execute", ReplyAction="http://kactus/IKBpRinpaWCF/AS_ExecuteResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRinpaWCF/ProgramLogin", ReplyAction="http://kactus/IKBpRinpaWCF/ProgramLoginResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRinpaWCF/Generic", ReplyAction="http://kactus/IKBpRinpaWCF/GenericResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRinpaWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKBpRinpaWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRinpaWCF/ActualizarSalidas", ReplyAction="http://kactus/IKBpRinpaWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRinpaWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKBpRinpaWCF/BuscarPathProgramaArregloResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRinpaWCF/GenerarRMT", ReplyAction="http://kactus/IKBpRinpaWCF/GenerarRMTResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRinpaWCF/AsignaEmpresa", ReplyAction="http://kactus/IKBpRinpaWCF/AsignaEmpresaResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRinpaWCF/EjecutarSQL", ReplyAction="http://kactus/IKBpRinpaWCF/EjecutarSQLResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
