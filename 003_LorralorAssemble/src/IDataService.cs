[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(ConfigurationName="IDataService")]
public interface IDataService {
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataService/Login", ReplyAction="http://tempuri.org/IDataService/LoginResponse")]
    Lorralor.Assemble.Mobile.DataService.User Login(string username, string password);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataService/GetSystems", ReplyAction="http://tempuri.org/IDataService/GetSystemsResponse")]
    Lorralor.Assemble.Mobile.DataService.RssSystem[] GetSystems(string key, string userid);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataService/GetSchema", ReplyAction="http://tempuri.org/IDataService/GetSchemaResponse")]
    byte[] GetSchema(string key, string userid, string csid);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataService/GetViewData", ReplyAction="http://tempuri.org/IDataService/GetViewDataResponse")]
    Lorralor.Assemble.Mobile.DataService.ViewData[] GetViewData(string key, string userid, string csid, string viewid);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataService/GetViewDataChanged", ReplyAction="http://tempuri.org/IDataService/GetViewDataChangedResponse")]
    Lorralor.Assemble.Mobile.DataService.ViewData[] GetViewDataChanged(string key, string userid, string csid, string viewid, System.DateTime lastchange);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataService/SetData", ReplyAction="http://tempuri.org/IDataService/SetDataResponse")]
    bool SetData(string key, string userid, string csid, string fbguid, ushort fbaddress, byte conId, string value);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataService/SetDataString", ReplyAction="http://tempuri.org/IDataService/SetDataStringResponse")]
    bool SetDataString(string key, string userid, string csid, string fbguid, ushort fbaddress, byte conId, string value);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataService/GetMessages", ReplyAction="http://tempuri.org/IDataService/GetMessages")]
    Lorralor.Assemble.Mobile.DataService.Message[] GetMessages(string key, string userid, System.DateTime lastchange);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataService/UpdateOnlineDate32", ReplyAction="http://tempuri.org/IDataService/UpdateOnlineDate32Response")]
    int UpdateOnlineDate32(string key, string userid, string csid);
    
    [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://tempuri.org/IDataService/IsAlive", ReplyAction="http://tempuri.org/IDataService/IsAliveResponse")]
    System.IAsyncResult BeginIsAlive(System.AsyncCallback callback, object asyncState);
    
    bool EndIsAlive(System.IAsyncResult result);
    
    [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://tempuri.org/IDataService/Login", ReplyAction="http://tempuri.org/IDataService/LoginResponse")]
    System.IAsyncResult BeginLogin(string username, string password, System.AsyncCallback callback, object asyncState);
    
    Lorralor.Assemble.Mobile.DataService.User EndLogin(System.IAsyncResult result);
    
    [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://tempuri.org/IDataService/GetSystems", ReplyAction="http://tempuri.org/IDataService/GetSystemsResponse")]
    System.IAsyncResult BeginGetSystems(string key, string userid, System.AsyncCallback callback, object asyncState);
    
    Lorralor.Assemble.Mobile.DataService.RssSystem[] EndGetSystems(System.IAsyncResult result);
    
    [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://tempuri.org/IDataService/GetSchema", ReplyAction="http://tempuri.org/IDataService/GetSchemaResponse")]
    System.IAsyncResult BeginGetSchema(string key, string userid, string csid, System.AsyncCallback callback, object asyncState);
    
    byte[] EndGetSchema(System.IAsyncResult result);
    
    [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://tempuri.org/IDataService/GetViewData", ReplyAction="http://tempuri.org/IDataService/GetViewDataResponse")]
    System.IAsyncResult BeginGetViewData(string key, string userid, string csid, string viewid, System.AsyncCallback callback, object asyncState);
    
    Lorralor.Assemble.Mobile.DataService.ViewData[] EndGetViewData(System.IAsyncResult result);
    
    [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://tempuri.org/IDataService/GetViewDataChanged", ReplyAction="http://tempuri.org/IDataService/GetViewDataChangedResponse")]
    System.IAsyncResult BeginGetViewDataChanged(string key, string userid, string csid, string viewid, System.DateTime lastchange, System.AsyncCallback callback, object asyncState);
    
    Lorralor.Assemble.Mobile.DataService.ViewData[] EndGetViewDataChanged(System.IAsyncResult result);
    
    [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://tempuri.org/IDataService/SetData", ReplyAction="http://tempuri.org/IDataService/SetDataResponse")]
    System.IAsyncResult BeginSetData(string key, string userid, string csid, string fbguid, ushort fbaddress, byte conId, string value, System.AsyncCallback callback, object asyncState);
    
    bool EndSetData(System.IAsyncResult result);
    
    [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://tempuri.org/IDataService/SetDataString", ReplyAction="http://tempuri.org/IDataService/SetDataStringResponse")]
    System.IAsyncResult BeginSetDataString(string key, string userid, string csid, string fbguid, ushort fbaddress, byte conId, string value, System.AsyncCallback callback, object asyncState);
    
    bool EndSetDataString(System.IAsyncResult result);
    
    [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://tempuri.org/IDataService/UpdateOnlineDate", ReplyAction="http://tempuri.org/IDataService/UpdateOnlineDateResponse")]
    System.IAsyncResult BeginUpdateOnlineDate(string key, string userid, string csid, System.AsyncCallback callback, object asyncState);
    
    bool EndUpdateOnlineDate(System.IAsyncResult result);
    
    [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://tempuri.org/IDataService/UpdateOnlineDate32", ReplyAction="http://tempuri.org/IDataService/UpdateOnlineDate32Response")]
    System.IAsyncResult BeginUpdateOnlineDate32(string key, string userid, string csid, System.AsyncCallback callback, object asyncState);
    
    int EndUpdateOnlineDate32(System.IAsyncResult result);
    
    [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://tempuri.org/IDataService/GetMessages", ReplyAction="http://tempuri.org/IDataService/GetMessages")]
    System.IAsyncResult BeginGetMessages(string key, string userid, System.DateTime lastchange, System.AsyncCallback callback, object asyncState);
    
    Lorralor.Assemble.Mobile.DataService.Message[] EndGetMessages(System.IAsyncResult result);
}
