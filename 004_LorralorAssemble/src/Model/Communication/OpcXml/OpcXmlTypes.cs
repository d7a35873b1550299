using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace Lorralor.Assemble.Model.Communication.OpcXml
{
    public enum OpcSubscriptionPollingErrors
    {
        Exited = 0,
        Exception = 1,
        HandleLost = 2,
        OpcError = 3,
        ServerState = 4,
    }

    [GeneratedCode("wsdl", "0.0.0.0")]
    public delegate void SubscribeCompletedEventHandler(object sender, SubscribeCompletedEventArgs e);

    [GeneratedCode("wsdl", "0.0.0.0")]
    public delegate void SubscriptionCancelCompletedEventHandler(object sender, SubscriptionCancelCompletedEventArgs e);

    [GeneratedCode("wsdl", "0.0.0.0")]
    public delegate void SubscriptionPolledRefreshCompletedEventHandler(object sender, SubscriptionPolledRefreshCompletedEventArgs e);

    public delegate void SubscriptionPollingErrorEventHandler(OpcXmlSubscriptionMgr opcSubM, OpcSubscriptionPollingErrors reason, object port, object errorInfo);

    [Serializable]
    [XmlType(Namespace = "http://opcfoundation.org/webservices/XMLDA/1.0/")]
    [GeneratedCode("wsdl", "0.0.0.0")]
    public enum qualityBits
    {
        bad = 0,
        badConfigurationError = 1,
        badNotConnected = 2,
        badDeviceFailure = 3,
        badSensorFailure = 4,
        badLastKnownValue = 5,
        badCommFailure = 6,
        badOutOfService = 7,
        badWaitingForInitialData = 8,
        uncertain = 9,
        uncertainLastUsableValue = 10,
        uncertainSensorNotAccurate = 11,
        uncertainEUExceeded = 12,
        uncertainSubNormal = 13,
        good = 14,
        goodLocalOverride = 15,
    }

    [Serializable]
    [XmlType(Namespace = "http://opcfoundation.org/webservices/XMLDA/1.0/")]
    [GeneratedCode("wsdl", "0.0.0.0")]
    public enum serverState
    {
        running = 0,
        failed = 1,
        noConfig = 2,
        suspended = 3,
        test = 4,
        commFault = 5,
    }
}
