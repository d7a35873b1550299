/*
 * Binds a logic port to an object that the function block's schema returns for a stored Guid. It
 * exposes that object either as one connector per public instance property or as one connector per
 * parameter of a single named public method, with Current carrying the result.
 * ConnectorGeneratorNolock builds the reflection metadata and the MultiCons connectors as parallel
 * arrays, indexed by ConID minus 0x20. Later steps rely on that layout: value changes, enable
 * changes and schema start/stop push connector values into the object or invoke the method, then
 * write results back to connectors. Serialization stores only the Guid and method name and
 * rebuilds everything on load.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>PluginPortMfc</summary>
    public class PluginPortMfc : LogicPortBaseMfc,ISerializeMfc,IDisposable,ITimedGetValue
    {
        /// <summary>Connectors</summary>
        public enum Connectors : byte { Current = 0x01, Freigabe = 0x02, MultiCons = 0x20 }
        /// <summary>
        /// Schema key of the bound object; it is stored before the lookup, so it is kept and
        /// serialized even when binding fails.
        /// </summary>
        private Guid _instanceGuid;
        /// <summary>
        /// Name of the bound method; null or empty selects instance mode in
        /// ConnectorGeneratorNolock.
        /// </summary>
        private string _functionName;
        /// <summary>
        /// Method invoked on every compute in function mode; it is resolved case-insensitively from
        /// _functionName.
        /// </summary>
        private MethodInfo _method;
        /// <summary>
        /// Optional parameterless method called after values are pushed in when the port becomes
        /// enabled.
        /// </summary>
        private MethodInfo _initMethod;
        /// <summary>
        /// Method looked up under the name Startup in instance mode; DisposeInstance invokes it.
        /// </summary>
        private MethodInfo _startupMethod;
        /// <summary>
        /// Optional parameterless method called when the port is disabled or the schema stops while
        /// enabled.
        /// </summary>
        private MethodInfo _exitMethod;
        /// <summary>
        /// Object obtained from FunctionBlock.Schema for _instanceGuid; all property access and
        /// invocations target it.
        /// </summary>
        private object _instance;
        /// <summary>
        /// Static, so every PluginPortMfc shares it and connector generation runs for one port at a
        /// time across the process.
        /// </summary>
        private static object _classLock = new object();
        /// <summary>
        /// Type that Current is shaped for: bool in instance mode, the method's return type in
        /// function mode.
        /// </summary>
        private Type _resultType;
        /// <summary>PluginPortTypes</summary>
        public enum PluginPortTypes : byte { INSTANCE = 0x00, FUNCTION = 0x01 }
        /// <summary>MultiCons</summary>
        public PortConnector[] MultiCons = new PortConnector[0]; private PropertyInfo[] _propInfos = new PropertyInfo[0];
        /// <summary>
        /// _paramInfos[i] and _innerParams[i] pair with MultiCons[i]; _innerParams is allocated
        /// once per binding and reused as the argument array on every invocation.
        /// </summary>
        private ParameterInfo[] _paramInfos = new ParameterInfo[0]; private object[] _innerParams = new object[0];
        /// <summary>
        /// Format version written first by Serialize; DeSerialize accepts only the value 1.
        /// </summary>
        private byte _version = 1;
        /// <summary>PluginPortMfc</summary>
        public PluginPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Plugin)
        {
            // Both subscriptions are made in the constructor, so connector-count changes made
            // during binding already reshape MultiCons.
            ConfigChanged += PluginLPort_ConfigChanged;
            ConnectorCountChanged += new RssEventHandler(PluginLPort_ConnectorCountChanged);
            // Current has ID 0x01 and is output only; it starts as a number and is retyped once
            // binding knows the result type.
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Number);
            Current.CanChangeLimits = false;
            ConnectorList.Add(Current);
        }
        /// <summary>InstanceGuid</summary>
        public Guid InstanceGuid { get { return _instanceGuid; } }
        private void PluginLPort_ConfigChanged(Guid c) { _instanceGuid = c; }
        /// <summary>FunctionName</summary>
        public string FunctionName { get { return _functionName; } }
        private void PluginLPort_ConfigChanged(string c) { _functionName = c; }


        /// <summary>GetConnectorLabel</summary>
        public string GetConnectorLabel(byte iConId)
        {
            // IDs below 0x20 are the fixed connectors (Current, Freigabe) and have no label; for
            // example, 0x22 maps to j = 2, the third property or parameter.
            if (iConId < 0x20) return string.Empty;
            int j = iConId - 0x20;
            if (j >= MultiCons.Length) return string.Empty;
            // ConfigType decides which metadata list names the connector, so labels follow the
            // mode rather than whichever array happens to be filled.
            if (ConfigType == (byte)PluginPortTypes.INSTANCE)
            {
                if (j >= _propInfos.Length) return string.Empty;
                return _propInfos[j].Name;
            }
            else
            {
                // Both bounds checks are needed because MultiCons and the metadata array can
                // differ in length between a count change and the end of binding.
                if (j >= _paramInfos.Length) return string.Empty;
                return _paramInfos[j].Name;
            }
        }
        /// <summary>GetConIdMultiForName</summary>
        public byte? GetConIdMultiForName(string connectorLabel)
        {
            // Inverse of GetConnectorLabel: the first exact, case-sensitive name match at index i
            // yields 0x20 + i, and no match yields null.
            if (ConfigType == (byte)PluginPortTypes.INSTANCE)
            {
                for (int i = 0; i < _propInfos.Length; i++)
                    if (_propInfos[i].Name == connectorLabel) return (byte)(i + 0x20);
            }
            else
            {
                for (int i = 0; i < _paramInfos.Length; i++)
                    if (_paramInfos[i].Name == connectorLabel) return (byte)(i + 0x20);
            }
            return null;
        }
        private void PluginLPort_ConfigChanged(object c) { }
        /// <summary>ConnectorCount</summary>
        public override ushort ConnectorCount
        {
            get
            {
                return base.ConnectorCount;
            }
            set
            {
                // The event fires only on a real change; ConnectorGeneratorNolock sets 0 first so
                // that a rebinding with the same member count still rebuilds the connectors.
                if (value != _connectorCount)
                {
                    _connectorCount = value;
                    SignalConnectorCountChanged();
                }
            }
        }
        private void PluginLPort_ConnectorCountChanged(object c)
        {
            // Hands MultiCons to the base helper together with CreateInputConnection as the
            // factory for new entries, keeping the array in step with ConnectorCount.
            ManageMultiPortConnector(ref MultiCons, CreateInputConnection);
        }

        private PortConnector CreateInputConnection(int iOffset)
        {
            // Offset i becomes ConID 0x20 + i, e.g. offset 3 gives 0x23; each connector starts as
            // a number and is retyped by SetConnectorOfType.
            return new PortConnector(this, (byte)((byte)Connectors.MultiCons + iOffset), false, true, PortConnectorValueTypes.Number);
        }
        /// <summary>ConnectorGenerator</summary>
        public bool ConnectorGenerator(Guid instanceGuid, string selectedFunction)
        {
            // Public entry point; deserialization calls the no-lock variant directly.
            lock (_classLock) return ConnectorGeneratorNolock(instanceGuid, selectedFunction);
        }
        /// <summary>ConnectorGeneratorNolock</summary>
        public bool ConnectorGeneratorNolock(Guid instanceGuid, string selectedFunction)
        {
            try
            {
                _instanceGuid = instanceGuid; _functionName = selectedFunction;
                // A missing object ends binding with false before any connector is touched.
                _instance = FunctionBlock.Schema.GetInstance(InstanceGuid); if (_instance == null) return false;
                // Resetting to zero drops the old connectors so that the new count builds a fresh
                // set.
                ConnectorCount = 0;
                if (string.IsNullOrEmpty(FunctionName))
                {
                    //Instance Management
                    if (Trace) MsgMfc.SendTraceMessage(this, string.Format("PluginLPort.ConnectorGenerator: process Instance Mode, config = {0}, Connection = {1}", instanceGuid, _resultType != null ? _resultType.Name : "null"));
                    // In instance mode Current is a boolean flag that ComputeResult and
                    // ConnectorValueChanged set to 100 or 0 according to whether reading all
                    // properties back succeeded.
                    _resultType = typeof(bool);
                    SetConnectorOfType(Current, _resultType, false, true);
                    Type instanceType = _instance.GetType();
                    // Every public instance property is taken, including read-only ones; the array
                    // order fixes which ConID each property gets.
                    _propInfos = instanceType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                    // Setting the count before the loop makes MultiCons long enough to be indexed
                    // in step with _propInfos.
                    ConnectorCount = (ushort)_propInfos.Length;
                    for (int i = 0; i < _propInfos.Length; i++)
                    {
                        PropertyInfo propInfo = _propInfos[i];
                        // A property becomes an input only if it has a public setter and an output
                        // only if it has a public getter, so a plain get/set property is
                        // ReadWrite; CanWrite and CanRead guard the SetMethod or GetMethod access
                        // against null.
                        if (!SetConnectorOfType(MultiCons[i], propInfo.PropertyType, propInfo.CanWrite && propInfo.SetMethod.IsPublic, propInfo.CanRead && propInfo.GetMethod.IsPublic))
                            return false;
                    }

                    // Lookups ignore case; overloaded names make GetMethod throw, which the catch
                    // turns into a false result.
                    _startupMethod = instanceType.GetMethod("Startup", BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                    if (_startupMethod != null)
                        MsgMfc.SendTraceMessage(this, "Method Startup found in Instance:" + InstanceGuid.ToString());
                    _initMethod = instanceType.GetMethod("Initialize", BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                    if (_initMethod != null)
                        MsgMfc.SendTraceMessage(this, "Method Initialize found in Instance:" + InstanceGuid.ToString());
                    _exitMethod = instanceType.GetMethod("Exit", BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                    if (_exitMethod != null)
                        MsgMfc.SendTraceMessage(this, "Method Exit found in Instance:" + InstanceGuid.ToString());

                }
                else
                {
                    if (Trace) MsgMfc.SendTraceMessage(this, string.Format("PluginLPort.ConnectorGenerator: process Function Mode, Function = {0}", FunctionName));
                    // Only public instance methods are found; overloads make GetMethod throw, and
                    // the catch below turns that into false.
                    _method = _instance.GetType().GetMethod(FunctionName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                    if (_method == null)
                    {
                        MsgMfc.SendMessage(this, SystemMessageId.InitializePortError, "Method '" + FunctionName + "' not found in Instance:" + InstanceGuid.ToString() + "!");
                        return false;
                    }
                    // The return type shapes Current; for example, an int return gives Current the
                    // range of int with zero rounding digits.
                    _resultType = _method.ReturnType;
                    SetConnectorOfType(Current, _resultType, false, true);
                    _paramInfos = _method.GetParameters();
                    // Argument array is sized once here and reused on every call, so out values
                    // land in it at each parameter's Position.
                    _innerParams = new object[_paramInfos.Length];
                    // One connector per parameter, in declaration order.
                    ConnectorCount = (ushort)_paramInfos.Length;
                    for (int i = 0; i < _paramInfos.Length; i++)
                    {
                        ParameterInfo paramInfo = _paramInfos[i];
                        // A by-ref parameter type that is not an out parameter ends the binding with false.
                        if (paramInfo.ParameterType.IsByRef && !paramInfo.IsOut) return false;
                        // Out parameters have a by-ref type, so the element type shapes their
                        // connector and the connector becomes output only; every other parameter
                        // becomes input only.
                        if (!SetConnectorOfType(MultiCons[i], paramInfo.IsOut && paramInfo.ParameterType.IsByRef ? paramInfo.ParameterType.GetElementType() : paramInfo.ParameterType, !paramInfo.IsOut, paramInfo.IsOut)) return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any reflection or connector error is reported and yields false; connectors
                // shaped before the error stay as they are.
                MsgMfc.SendCRException(this, ex);
                return false;
            }
            return true;
        }
        /// <summary>OnFreigabeChanged</summary>
        public override void OnFreigabeChanged()
        {
            lock (LockObject)
            {
                // The base runs first for both modes; only instance mode reacts further.
                base.OnFreigabeChanged();
                if (ConfigType != (byte)PluginPortTypes.INSTANCE) return;
                if (FreigabeEuI)
                {
                    // Property values are pushed before Initialize so the object starts with the
                    // current connector values.
                    TransferNewValues2Instance();
                    InitializeInstance();
                }
                else
                {
                    // When the port is disabled, Exit runs and its property values are read back
                    // to the connectors.
                    ExitInstance();
                }
            }
        }
        /// <summary>SchemaStarted</summary>
        public override void SchemaStarted()
        {
            if (Trace) MsgMfc.SendTraceMessage(this, string.Format("PluginLPort.SchemaStarted"));
            base.SchemaStarted();
            // Function mode needs no start-up call; its method runs on demand through
            // ComputeResult.
            if (ConfigType != (byte)PluginPortTypes.INSTANCE) return;
            if (FreigabeEuI)
            {
                TransferNewValues2Instance();
                InitializeInstance();
            }
        }

        private void InitializeInstance()
        {
            if (_initMethod != null)
            {
                try
                {
                    // Only a parameterless Initialize is called; one with parameters is reported
                    // and skipped.
                    if (_initMethod.GetParameters().Length == 0)
                    {
                        if (Trace) MsgMfc.SendTraceMessage(this, string.Format("PluginLPort.InitializeInstance"));
                        _initMethod.Invoke(_instance, new object[] { });
                        // Initialize may change properties, so all readable ones are copied back
                        // to their connectors.
                        TransferNewValuesFromInstance();
                    }
                    else
                        MsgMfc.SendTraceMessage(this, "Method 'void Initialize()' supports no parameters and has been ignored!");
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(this, "Character Invalid", ex);
                }
            }
        }
        private void ExitInstance()
        {
            if (_exitMethod != null)
            {
                try
                {
                    if (_exitMethod.GetParameters().Length == 0)
                    {
                        if (Trace) MsgMfc.SendTraceMessage(this, string.Format("PluginLPort.ExitInstance"));
                        // After Exit, readable properties are copied back the same way as after
                        // Initialize.
                        _exitMethod.Invoke(_instance, new object[] { });
                        TransferNewValuesFromInstance();
                    }
                    else
                        MsgMfc.SendTraceMessage(this, "Method 'void Exit()' supports no parameters and has been ignored!");
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(this, "PluginLPort.ConnectorValueChanged: Instance Exit Check failed", ex);
                }
            }
        }
        private void DisposeInstance()
        {
            if (_startupMethod != null)
            {
                try
                {
                    // Only the parameterless form is invoked; any exception is reported and does
                    // not stop Dispose.
                    if (_startupMethod.GetParameters().Length == 0)
                    {
                        if (Trace) MsgMfc.SendTraceMessage(this, string.Format("PluginLPort.DisposeInstance"));
                        _startupMethod.Invoke(_instance, new object[] { });
                    }
                    else
                        MsgMfc.SendTraceMessage(this, "Method 'void Startup()' supports no parameters and has been ignored!");
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(this, "PluginLPort.DisposeInstance: Instance Dispose failed", ex);
                }

            }
        }


        /// <summary>SchemaStopping</summary>
        public override void SchemaStopping()
        {
            if (Trace) MsgMfc.SendTraceMessage(this, string.Format("PluginLPort.SchemaStopping"));
            if (ConfigType != (byte)PluginPortTypes.INSTANCE) return;
            // While enabled, inputs are pushed into the object and Exit is called before the base
            // class handles the stop.
            if (FreigabeEuI)
            {
                TransferNewValues2Instance();
                ExitInstance();
            }
            base.SchemaStopping();
        }

        private bool TransferNewValues2Instance()
        {
            // Runs only in instance mode and only when MultiCons matches the property list one to
            // one, which holds after a successful binding.
            if (ConfigType != (byte)PluginPortTypes.INSTANCE || _propInfos == null || _propInfos.Length != MultiCons.Length)
                return false;
            if (Trace) MsgMfc.SendTraceMessage(this, "Transfer " + _propInfos.Length.ToString());
            for (int i = 0; i < _propInfos.Length; i++)
            {
                PropertyInfo propInfo = _propInfos[i];
                // Read-only properties are skipped; the first failing write stops the loop, so
                // properties after it keep their old values.
                if (propInfo.CanWrite)
                    if (!SetPropertyValue(MultiCons[i], propInfo)) return false;
            }
            return true;
        }
        private bool TransferNewValuesFromInstance()
        {
            if (ConfigType != (byte)PluginPortTypes.INSTANCE || _propInfos == null || _propInfos.Length != MultiCons.Length)
                return false;
            if (Trace) MsgMfc.SendTraceMessage(this, "Transfer " + _propInfos.Length.ToString());
            for (int i = 0; i < _propInfos.Length; i++)
            {
                PropertyInfo propInfo = _propInfos[i];
                // The first property that fails to read stops the loop and makes the result false,
                // which callers map to Current = 0.
                if (propInfo.CanRead)
                    if (!ComputeConnectorValueFromProperty(propInfo, MultiCons[i])) return false;
            }
            return true;
        }
        private bool SetPropertyValue(PortConnector c, PropertyInfo pInfo)
        {
            object result = null;
            try
            {
                {
                    // With no connector value, result stays null and null is passed to SetValue; a
                    // string value is parsed through its text; for Nullable<T> the target is T,
                    // because Convert.ChangeType cannot target Nullable<T>. Example: 42.0 into an
                    // int property gives 42.
                    if (c.Value.HasValue)
                        if (c.Value.IsString)
                            result = Convert.ChangeType(c.Value.ToString(), pInfo.PropertyType);

                        else if (pInfo.PropertyType.IsGenericType)
                            result = Convert.ChangeType(c.Value.Value, pInfo.PropertyType.GenericTypeArguments[0]);
                        else
                            result = Convert.ChangeType(c.Value.Value, pInfo.PropertyType);
                    if (Trace) MsgMfc.SendTraceMessage(this, string.Format("SetPropertyValue: {0} <= {1}", pInfo.Name, result));
                    // Conversion and SetValue errors are reported on the connector and return
                    // false instead of propagating.
                    pInfo.SetValue(_instance, result);
                }
                return true;
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(c, "Property '" + pInfo.Name + "' set", ex);
                return false;
            }
        }

        private bool ComputeConnectorValueFromProperty(PropertyInfo pInfo, PortConnector c)
        {
            try
            {
                object computeResult = pInfo.GetValue(_instance);
                // The declared property type, not the runtime type, decides the bool special case
                // in ConvertAndSet.
                ConvertAndSet(computeResult, pInfo.PropertyType, c);
                return true;
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(c, "Property '" + pInfo.Name + "' get", ex);
                return false;
            }
        }

        private bool TransferNewValues2Function()
        {
            if (ConfigType != (byte)PluginPortTypes.FUNCTION)
                return false;
            StringBuilder parametrString = new StringBuilder();
            // The diagnostic text is built only when tracing, but it is also sent in the catch
            // block so a failing call shows its arguments.
            if (Trace) parametrString.Append("Parameter Values: " + _method.Name);
            {
                try
                {
                    for (int i = 0; i < _paramInfos.Length; i++)
                    {
                        ParameterInfo paramInfo = _paramInfos[i];
                        PortConnector pCon = MultiCons[i];
                        if (Trace)
                        {
                            parametrString.Append("  #" + i);
                            parametrString.Append(" p:" + paramInfo.Name);
                            parametrString.Append(" out:" + paramInfo.IsOut.ToString());
                            parametrString.Append(" con:" + pCon.ConID);
                            parametrString.Append(":" + pCon.Value.ToString());
                        }
                        // Out slots are cleared before each call; non-out parameters are converted
                        // from their connector, with the same Nullable and string rules as
                        // SetPropertyValue, and a connector without a value passes null.
                        if (paramInfo.IsOut)
                            _innerParams[paramInfo.Position] = null;
                        else
                        {
                            // By-ref parameters that are not out were already refused at binding;
                            // this stops the call if one is met here.
                            if (paramInfo.ParameterType.IsByRef) return false;
                            if (pCon.Value.HasValue)
                                if (pCon.Value.IsString)
                                    _innerParams[paramInfo.Position] = Convert.ChangeType(pCon.Value.ToString(), paramInfo.ParameterType);

                                else if (paramInfo.ParameterType.IsGenericType)
                                    _innerParams[paramInfo.Position] = Convert.ChangeType(pCon.Value.Value, paramInfo.ParameterType.GenericTypeArguments[0]);
                                else
                                    _innerParams[paramInfo.Position] = Convert.ChangeType(pCon.Value.Value, paramInfo.ParameterType);
                            else
                                _innerParams[paramInfo.Position] = null;
                        }
                    }
                    if (Trace) MsgMfc.SendTraceMessage(this, string.Format("Transfer {0}(){1} connectorvalues to Function", _method.Name, _innerParams.Length) + parametrString.ToString());
                    // Reflection writes out-parameter values back into _innerParams, which the
                    // loop below reads after the return value has been written to Current.
                    object computeResult = _method.Invoke(_instance, _innerParams);
                    ConvertAndSet(computeResult, _resultType, Current);
                    // Out parameters come back in _innerParams and go to their output connectors.
                    for (int i = 0; i < _paramInfos.Length; i++)
                        if (_paramInfos[i].IsOut) ConvertAndSet(_innerParams[_paramInfos[i].Position], _paramInfos[i].ParameterType.GetElementType(), MultiCons[i]);
                }
                catch (Exception ex)
                {
                    MsgMfc.SendTraceMessage(this, string.Format("Transfer {0}(){1} connectorvalues to Function", _method.Name, _innerParams.Length) + parametrString.ToString());
                    MsgMfc.SendCRException(this, ex);
                    return false;
                }
            }
            return true;
        }

        private void ConvertAndSet(object inObj, Type resultType, PortConnector pCon)
        {
            try
            {
                // The old value is kept only for the trace line, which reports changes alone.
                DoubleN prevValue = pCon.Value;
                // Null becomes NotApplicable; a bool read into a Boolean connector becomes 100.0
                // or 0.0; a String connector gets the text; anything else goes through
                // Convert.ChangeType to double (for example, a long 7 becomes 7.0). A failure is
                // reported on the connector and leaves its value unchanged.
                if (inObj == null)
                    pCon.Value = NullReasons.NotApplicable;
                else if ((resultType == typeof(bool)) && (inObj is bool) && (pCon.ValueType == PortConnectorValueTypes.Boolean))
                    if ((bool)inObj) pCon.Value = 100.0; else pCon.Value = 0.0;
                else if (pCon.ValueType == PortConnectorValueTypes.String)
                    pCon.Value = new DoubleN(inObj.ToString());
                else
                    pCon.Value = (double)Convert.ChangeType(inObj, typeof(double));
                if (Trace && (prevValue != pCon.Value))
                    MsgMfc.SendTraceMessage(this, string.Format("PluginLPort:{0}_{1}.ConvertAndSet: value {2} <= {3}", pCon.Port.Name, pCon.ConID, pCon.Value, prevValue));
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(pCon, ex);
            }
        }

        /// <summary>SetConnectorOfType</summary>
        public bool SetConnectorOfType(PortConnector con, Type connectorType, bool isInput, bool isOutput)
        {
            if (Trace) MsgMfc.SendTraceMessage(this, string.Format("PluginLPort:{0}_{1}.SetConnectorOfType: {2} ${3}", con.Port.Name, con.ConID, connectorType.Name, isInput && isOutput ? "ReadWrite" : isInput ? "Input" : isOutput ? "Output" : "Invalid"));
            if (connectorType == typeof(bool))
            {
                BooleanModPort(con, isInput, isOutput);
            }
            else if (connectorType == typeof(string))
            {
                StringModPort(con, isInput, isOutput);
            }
            else
            {
                // Numeric types take their range from public static MinValue and MaxValue fields;
                // a type without them keeps 0 to 100 and a message is sent.
                double connectorMin = 0;
                double connectorMax = 100;
                // Nullable<T> is ranged by T.
                if (connectorType.IsGenericType) connectorType = connectorType.GenericTypeArguments[0];
                byte round = 0;
                FieldInfo field = connectorType.GetField("MinValue", BindingFlags.Static | BindingFlags.Public);
                if (field == null)
                {
                    MsgMfc.SendMessage(con, SystemMessageId.InitializePortError, "Type '" + connectorType.Name + "' has no Field 'MinValue'");
                }
                else
                {
                    connectorMin = Convert.ToDouble(field.GetValue(null));
                    // Ranges are clamped to long; for example, double's ±1.79e308 becomes about
                    // ±9.22e18, while int's −2147483648 to 2147483647 passes through unchanged.
                    if (connectorMin < long.MinValue) connectorMin = long.MinValue;
                }
                field = connectorType.GetField("MaxValue", BindingFlags.Static | BindingFlags.Public);
                if (field == null)
                {
                    MsgMfc.SendMessage(con, SystemMessageId.InitializePortError, "Type '" + connectorType.Name + "' has no Field 'MaxValue'");
                }
                else
                {
                    connectorMax = Convert.ToDouble(field.GetValue(null));
                    if (connectorMax > long.MaxValue) connectorMax = long.MaxValue;
                }
                // float keeps 6 rounding digits, double and decimal keep 12, and integer types
                // keep 0.
                if (connectorType == typeof(float)) round = 6;
                else if ((connectorType == typeof(double)) || (connectorType == typeof(decimal))) round = 12;
                NumberModPort(con, connectorMin, connectorMax, round, isInput, isOutput);
            }
            // Result is true on every path; errors surface as exceptions that
            // ConnectorGeneratorNolock catches.
            return true;
        }
        static private PortConnector StringModPort(PortConnector c, bool isInput, bool isOutput)
        {
            if (c.ValueType != PortConnectorValueTypes.String)
            {
                // Connections are removed before the value type changes, so existing links never
                // see a type they were not made for.
                if (c.IsConnected) c.RemoveConnections();
                c.SetValueTypeAndInitialLimits(PortConnectorValueTypes.String, true);
            }
            c.IsOutput = isOutput;
            c.IsInput = isInput;
            // A connector that is neither input nor output becomes a parameter.
            c.IsParameter = !isOutput && !isInput;
            c.Send2Flash = true;
            c.CanChangeLimits = false;
            c.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.String };
            return c;
        }
        static private PortConnector BooleanModPort(PortConnector c, bool isInput, bool isOutput)
        {
            if (c.ValueType != PortConnectorValueTypes.Boolean)
            {
                if (c.IsConnected) c.RemoveConnections();
                c.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Boolean, true);
            }
            c.IsOutput = isOutput;
            c.IsInput = isInput;
            c.IsParameter = !isOutput && !isInput;
            c.Send2Flash = true;
            c.CanChangeLimits = false;
            c.CanChangeValueType = false;
            c.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Boolean };
            return c;
        }
        static private PortConnector NumberModPort(PortConnector c, double min, double max, byte round, bool isInput, bool isOutput)
        {
            // Connections are removed when the number type or either limit changes; they are kept
            // when the shape is identical.
            if (c.IsConnected)
                if (c.ValueType != PortConnectorValueTypes.Number || c.Min != min || c.Max != max)
                    c.RemoveConnections();
            c.SetValueTypeOrLimits(PortConnectorValueTypes.Number, min, max, round, true);
            c.IsOutput = isOutput;
            c.IsInput = isInput;
            c.IsParameter = !isOutput && !isInput;
            c.Send2Flash = true;
            // Unlike the boolean and string forms, numeric limits stay editable after binding.
            c.CanChangeLimits = true;
            c.CanChangeValueType = false;
            // The value is reset to Invalid on every reshape, so stale numbers from an earlier
            // binding are not shown.
            c.Value = (DoubleN)NullReasons.Invalid;
            c.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
            return c;
        }

        /// <summary>Dispose</summary>
        public override void Dispose()
        {
            lock (LockObject)
            {
                if (Trace) MsgMfc.SendTraceMessage(this, string.Format("PluginLPort.Dispose"));
                // Under LockObject: the object's method is called first, then the event is
                // unsubscribed and the multi connectors are released before the base class is
                // disposed.
                DisposeInstance();
                ConfigChanged -= PluginLPort_ConfigChanged;
                DisposeConnectors(MultiCons);
                base.Dispose();
            }
        }

        /// <summary>Rebind</summary>
        public bool Rebind()
        {
            lock (_classLock)
            {
                if (Trace) MsgMfc.SendTraceMessage(this, string.Format("PluginLPort.Rebind"));
                // Reuses the stored Guid and method name, so the object's current shape is read
                // again from the schema.
                return ConnectorGeneratorNolock(InstanceGuid, FunctionName);
            }
        }
        /// <summary>ConnectorValueChanged</summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            lock (LockObject)
            {
                try
                {
                    // Value changes that arrive after Dispose are ignored.
                    if (IsDisposed) return;
                    base.ConnectorValueChanged(connector);
                    if (connector.IsInput)
                    {
                        if ((connector.ConID >= 0x20) && (ConfigType == (byte)PluginPortTypes.INSTANCE) && (_propInfos != null) && (_propInfos.Length == MultiCons.Length))
                        {
                            // ConID minus 0x20 indexes the property; for example, 0x23 maps to
                            // _propInfos[3]. Equal array lengths are checked just above, so the
                            // index stays in range.
                            PropertyInfo propInfo = _propInfos[connector.ConID - (byte)0x20];
                            if (propInfo.SetMethod != null)
                            {
                                // Only the changed property is written, but every readable
                                // property is read back so that dependent outputs update as well.
                                SetPropertyValue(connector, propInfo);
                            }
                            Current.Value = TransferNewValuesFromInstance() ? 100 : 0;
                        }
                        else if ((connector.ConID >= 0x20) && (ConfigType == (byte)PluginPortTypes.FUNCTION))
                        {
                            // In function mode any input change re-invokes the whole method with
                            // all current connector values.
                            ComputeResult();
                        }
                    }
                }
                catch (Exception ex)
                {
                    MsgMfc.SendCVCException(connector, ex);
                }
            }

        }

        /// <summary>GetPortValue</summary>
        public override bool GetPortValue()
        {
            // Returns false only when disabled; when enabled it returns true even if the
            // computation reported an error.
            if (!FreigabeEuI) return false;
            ComputeResult();
            return true;
        }

        /// <summary>ComputeResult</summary>
        public override void ComputeResult()
        {
            lock (LockObject)
            {
                try
                {
                    // A disabled port keeps its last outputs.
                    if (!FreigabeEuI) return;
                    if (ConfigType == (byte)PluginPortTypes.FUNCTION)
                    {
                        TransferNewValues2Function();
                    }
                    else
                    {
                        // Instance mode polls the object: properties are copied to the output
                        // connectors and Current shows 100 on success and 0 on failure.
                        Current.Value = TransferNewValuesFromInstance() ? 100 : 0;
                    }
                }
                catch (Exception ex)
                {
                    MsgMfc.SendCRException(this, ex);
                }
            }
        }

        /// <summary>Serialize</summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // Layout: version byte, Guid as a 36-character "D" string, method name, then the base
            // data, read back in the same order by DeSerialize.
            stream.WriteByte(_version);
            stream.Write(serializer.SerializeString(InstanceGuid.ToString("D")));
            stream.Write(serializer.SerializeString(FunctionName));
            base.Serialize(serializer, stream);
        }

        /// <summary>DeSerialize</summary>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // A ReadByte result of −1 at end of stream casts to 255 and lands in the version
            // error.
            byte version = (byte)stream.ReadByte();
            if (version == 1)
            {
                Guid instanceGuid = new Guid(serializer.DeSerializeString(stream));
                string FuncName = serializer.DeSerializeString(stream);
                // An empty Guid skips binding; a failed binding is only reported, so the base data
                // is still read and the stream position stays in step.
                if (instanceGuid != Guid.Empty)
                    if (!ConnectorGeneratorNolock(instanceGuid, FuncName))
                        MsgMfc.SendCRException(this, new NotSupportedException("PluginLPort.DeSerialize: Init failed"));
                base.DeSerialize(serializer, stream);
            }
            else { throw new NotSupportedException("PluginLPort: Deserialize Version wrong: " + version.ToString()); }
        }
    }
}
