namespace Lorralor.Assemble.Model.Ports.Logic {
    
    
    /// <summary>
    /// Message-Typen
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="MessagePortTypes", Namespace="http://schemas.datacontract.org/2004/07/Lorralor.Assemble.Model.Ports.L" +
        "ogic")]
    public enum MessagePortTypes : byte {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        INFO = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WARNING = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ERROR = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ALARM = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EMPTY = 255,
    }
}
