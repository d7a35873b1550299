/*
 * Mirrors a converting port that maps Input onto Current in one of four modes chosen by
 * ConfigType: Linear (number to number), InputRange (number to boolean), Switch (boolean to
 * number) and Bool (boolean to boolean). While none of its connectors is connected,
 * onConfigChanged rebuilds the parameter connectors Direct, Min1, Max1, Min2 and Max2 for the
 * chosen mode; otherwise it derives ConfigType back from the value types of Input and Current.
 * Limit changes on Current or Input are copied onto the parameters that share their scale. Every
 * value change except one on Current runs ComputeResult under LockObject, which falls back on
 * Empty when Input or a needed parameter is undefined.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Ports.Logic
{
	/// <summary>
	/// 轉換器連接埠軟體鏡像。
	/// </summary>
    public class ConvertPortMfc : LogicPortBaseMfc, ISerializeMfc
	{
        /// <summary>
        /// Converted source value. Its value type helps decide the mode in setConfigType, and its
        /// limits are copied onto Min1 and Max1, and in InputRange onto Min2 and Max2 as well.
        /// </summary>
        public PortConnector Input;
        public PortConnector Min1;
        public PortConnector Max1;
        public PortConnector Min2;
        public PortConnector Max2;
        /// <summary>
        /// Any defined value other than Direct.Min turns on pass-through in Linear and Bool; it
        /// starts at Min, meaning pass-through is off.
        /// </summary>
        public PortConnector Direct;
        /// <summary>
        /// Fallback for Current when Input or a needed parameter is undefined. It is copied as is,
        /// except in setEmptyValue, where matching Empty.Min selects Current.Min and any other
        /// value selects Current.Max.
        /// </summary>
        public PortConnector Empty;
        /// <summary>
        /// Set from ConfigType in the constructor and again after each restructuring in
        /// onConfigChanged; it appears in trace messages.
        /// </summary>
        public string ConfigTypeName;
        /// <summary>
        /// Running total of connectors that restructurings added to ConnectorList and that were not
        /// there before; nothing here resets it.
        /// </summary>
        public int ConnectorsAdded;
        /// <summary>
        /// Replaced by each restructuring with the connectors it dropped; left unchanged when
        /// ConfigType is derived instead.
        /// </summary>
        public PortConnector[] ConnectorsRemoved;

        /// <summary>
        /// Serialize definition of port.
        /// </summary>
        private byte serializeVersion= (byte)1;

        /// <summary>
        /// Creates Current, Input and Empty with Number as default type and Number or Boolean as
        /// alternates, plus the parameters with locked limits. ConnectorList starts in the order
        /// Current, Input, Empty, Direct, Min1, Max1, Min2, Max2, and onConfigChanged keeps this
        /// order when it appends parameters again.
        /// </summary>
        public ConvertPortMfc( FunctionBlockMfc fb, ushort iFBAddress) 
                                : base( fb, iFBAddress, PortTypes.Convert)
		{
            // Takes whatever ConfigType holds once the base constructor has run; a value with no
            // ConvertPortTypes name prints as its number.
            ConfigTypeName= ((ConvertPortTypes)ConfigType).ToString();

			Current= new PortConnector(   this,  (byte)Connectors.Current, 
                                                    false, true, PortConnectorValueTypes.Number);
            Current.AlternateValueTypes = new PortConnectorValueTypes[]{ 
                                                    PortConnectorValueTypes.Number,
                                                    PortConnectorValueTypes.Boolean };
            Current.CanChangeLimits= true;
            Current.LimitsChanged += onCurrentLimitsChanged;
            // CanChangeValueType is false on Current, Input and Empty; here their types change
            // only through SetValueTypeAndInitialLimits in onConfigChanged.
            Current.CanChangeValueType = false;

            Empty = new PortConnector(this, (byte)Connectors.Empty, 
                                                    false, false, PortConnectorValueTypes.Number);
            Empty.AlternateValueTypes = new PortConnectorValueTypes[]{ 
                                                    PortConnectorValueTypes.Number,
                                                    PortConnectorValueTypes.Boolean };
            Empty.CanChangeLimits= false;
            Empty.CanChangeValueType = false;
            Empty.Send2Flash = true;

            CanChangeConfig = true;
            ConfigChanged += onConfigChanged;

			Input = new PortConnector(    this,  (byte)Connectors.Input, 
                                                    true, false, PortConnectorValueTypes.Number);
            Input.AlternateValueTypes = new PortConnectorValueTypes[]{ 
                                                    PortConnectorValueTypes.Number,
                                                    PortConnectorValueTypes.Boolean };
            Input.CanChangeLimits= true;
            Input.LimitsChanged += onInputLimitsChanged;
            Input.CanChangeValueType = false;
            Input.IsImportantForLogic = true;

            Direct = new PortConnector( this, (byte)Connectors.Direct,
                                                    false, false, PortConnectorValueTypes.Boolean);
            Direct.CanChangeLimits = false;
            Direct.Value= Direct.Min;
            Direct.Send2Flash = true;

            Min1 = new PortConnector( this, (byte)Connectors.Min1, 
                                                    false, false, PortConnectorValueTypes.Number);
            Min1.CanChangeLimits = false;
            Min1.Send2Flash = true;

            Max1 = new PortConnector( this, (byte)Connectors.Max1,
                                                    false, false, PortConnectorValueTypes.Number);
            Max1.CanChangeLimits= false;
            Max1.Send2Flash = true;

            Min2 = new PortConnector( this, (byte)Connectors.Min2,
                                                    false, false, PortConnectorValueTypes.Number);
            Min2.CanChangeLimits = false;
            Min2.Send2Flash = true;

            Max2 = new PortConnector( this, (byte)Connectors.Max2,
                                                    false, false, PortConnectorValueTypes.Number);
            Max2.CanChangeLimits = false;
            Max2.Send2Flash = true;

            ConnectorList.Add( Current);
            ConnectorList.Add( Input);
            ConnectorList.Add( Empty);
            ConnectorList.Add( Direct);
            ConnectorList.Add( Min1);
            ConnectorList.Add( Max1);
            ConnectorList.Add( Min2);
            ConnectorList.Add( Max2);
        }

        #region Value Changed

        /// <summary>
        /// Event Handler: Current limits changed
        /// </summary>
        private void onCurrentLimitsChanged(object sender)
        {
            // Keeps the output-side parameters on the same scale as Current whenever its limits
            // change.
            setCurrentLimitDependsOnConfig();
        }


        /// <summary>
        /// Event Handler: Input limits changed
        /// </summary>
        private void onInputLimitsChanged(object sender)
        {
            // Keeps the input-side parameters on the same scale as Input whenever its limits
            // change.
            setInputLimitsDependsOnConfig();
        }


        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2( LockObject, this);
            try
            {
                // Unlike the compute port, every change except one on Current recomputes, so edits
                // to Direct, Empty or the range parameters take effect at once. Current is skipped
                // because it holds the result itself.
                base.ConnectorValueChanged( connector);

                // Resulting value is not affected
                if ( connector!= Current)
                {
                    // Compute only at value changed
                    ComputeResult();
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException( connector, ex);
            }
            finally
            {
                Monitor.Exit( LockObject);
            }
        } // ConnectorValueChanged

        #endregion


        #region Setting Limits

        /// <summary>
        /// Copies Current's value type and limits onto Empty in every mode. It also copies them
        /// onto the parameters that hold output values: Min2 and Max2 in Linear, Min1 and Max1 in
        /// Switch and Bool. InputRange updates only Empty.
        /// </summary>
        private void setCurrentLimitDependsOnConfig()
        {
            // The limit locks are lifted only for the copies below and set back to false at the
            // end.
            Empty.CanChangeLimits = true;
            Min1.CanChangeLimits = true;
            Min2.CanChangeLimits = true;
            Max1.CanChangeLimits = true;
            Max2.CanChangeLimits = true;

            Empty.SetValueTypeAndLimitsLike(Current);
			switch( ConfigType)
			{
				case (byte)ConvertPortTypes.Linear:
                    Min2.SetValueTypeAndLimitsLike(Current);
                    Max2.SetValueTypeAndLimitsLike(Current);
					break;

                case (byte)ConvertPortTypes.Switch:
                    Min1.SetValueTypeAndLimitsLike(Current);
                    Max1.SetValueTypeAndLimitsLike(Current);
                    break;

                case (byte)ConvertPortTypes.Bool:
                    Min1.SetValueTypeAndLimitsLike(Current);
                    Max1.SetValueTypeAndLimitsLike(Current);
                    break;
            }
            // Restores the locked state the constructor gave these parameters.
            Empty.CanChangeLimits= false;
            Min1.CanChangeLimits = false;
            Min2.CanChangeLimits = false;
            Max1.CanChangeLimits = false;
            Max2.CanChangeLimits = false;
        } // setCurrentLimitDependsOnConfig



        /// <summary>
        /// Copies Input's value type and limits onto the parameters compared against Input: Min1
        /// and Max1 in Linear, all four in InputRange. Bool and Switch copy nothing, since there
        /// Min1 and Max1 hold output values. Empty's lock is not touched here.
        /// </summary>
        private void setInputLimitsDependsOnConfig()
        {
            Min1.CanChangeLimits = true;
            Min2.CanChangeLimits = true;
            Max1.CanChangeLimits = true;
            Max2.CanChangeLimits = true;

			switch( ConfigType)
			{
				case (byte)ConvertPortTypes.Linear:
                    Min1.SetValueTypeAndLimitsLike(Input);
                    Max1.SetValueTypeAndLimitsLike(Input);
					break;

                case (byte)ConvertPortTypes.InputRange:
                    Min1.SetValueTypeAndLimitsLike(Input);
                    Max1.SetValueTypeAndLimitsLike(Input);
                    Min2.SetValueTypeAndLimitsLike(Input);
                    Max2.SetValueTypeAndLimitsLike(Input);
                    break;

                case (byte)ConvertPortTypes.Bool:
                    break;
            }
            Min1.CanChangeLimits = false;
            Min2.CanChangeLimits = false;
            Max1.CanChangeLimits = false;
            Max2.CanChangeLimits = false;

        } // setInputLimitsDependsOnConfig

        #endregion


        public override void SinkConnectionListChanged(PortConnector connector)
        {
            try
            {
                base.SinkConnectionListChanged(connector);

                // While the schema is loading nothing is re-scaled. Otherwise the parameters are
                // re-scaled when Current's SourceConnectionsCount or Input's SinkConnectionsCount
                // equals exactly 1.
                if (!FunctionBlock.Schema.IsLoading)
				{
                    if ( connector== Current)
                    {
                        if ( Current.SourceConnectionsCount== 1)
                        {
                            setCurrentLimitDependsOnConfig();
                        }
                    }
                    else
                    if (connector == Input)
                    {
                        if (Input.SinkConnectionsCount == 1)
                        {
                            setInputLimitsDependsOnConfig();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is reported and swallowed after the base handling has already run.
                MsgMfc.SendExceptionMessage(connector, "ConvertPort.SinkConnectionListChanged Exception!", ex);
            }
        }// SinkConnectionListChanged




        /// <summary>
        /// This method defines the operation type corresponding  
        /// to the Input and Current connectors depending on its value type.
        /// </summary>
        private void setConfigType()
        {
            try
            {
                // Inverse of the mapping that onConfigChanged enforces: equal types give Linear
                // (Number) or Bool, and differing types give InputRange when Input is Number and
                // Switch otherwise. Any type other than Number is treated as Boolean.
                if (Input.ValueType == Current.ValueType)
                {
                    if (Input.ValueType == PortConnectorValueTypes.Number)
                    {
                        ConfigType = (byte)ConvertPortTypes.Linear;
                    }
                    else // boolean
                    {
                        ConfigType = (byte)ConvertPortTypes.Bool;
                    }
                }
                else
                {
                    if (Input.ValueType == PortConnectorValueTypes.Number)
                    {
                        ConfigType = (byte)ConvertPortTypes.InputRange;
                    }
                    else // input is boolean
                    {
                        ConfigType = (byte)ConvertPortTypes.Switch;
                    }
                }
            }
            catch( Exception ex)
            {
                // Failures are only reported, so ConfigType keeps its previous value.
                MsgMfc.SendExceptionMessage( Current, "ConvertPort.ValueTypeChanged Exception!", ex);
            }
        } // setConfigType


        /// <summary>
        /// This method sets all connectors depending on the current value type of
        /// Input or Current connector.
        /// </summary>
        private void onConfigChanged(object sender)
        {
            try
            {
                // count tallies connectors newly brought into ConnectorList. removeConnectorList
                // collects those that were present before but are left out by the new mode.
                int count= 0;
                ArrayList removeConnectorList= new ArrayList(5);

                bool transform = true;

                // Restructuring happens only when none of the eight connectors is connected.
                // Otherwise the existing wiring wins and ConfigType is recomputed from the current
                // value types.
                if (Input.IsConnected || Current.IsConnected ||
                                Empty.IsConnected || Direct.IsConnected ||
                                Min1.IsConnected || Max1.IsConnected ||
                                Min2.IsConnected || Max2.IsConnected)
                {
                    transform = false;
                }
                else
                {
                    // Unconfigure
                    bool removedMax2 = ConnectorList.Remove(Max2);
                    // All five parameters are taken out first, and the Remove results record which
                    // of them were present. Each mode then appends back the ones it needs, after
                    // Current, Input and Empty and in constructor order.
                    bool removedMin2 = ConnectorList.Remove(Min2);
                    // Every mode re-adds Min1 and Max1, so whether they were present is not
                    // tracked.
                    ConnectorList.Remove(Max1);
                    ConnectorList.Remove(Min1);
                    bool directRemove = ConnectorList.Remove(Direct);

                    // Set new configuration only if there are no connections of the connectors!
                    switch (ConfigType)
                    {
                        // Linear: Number in and out, with all five parameters. Direct, Min2 and
                        // Max2 count as added only if they were absent, and a newly added Direct
                        // starts at Min, meaning pass-through off.
                        case (byte)ConvertPortTypes.Linear:
                            // Value types are switched only where they differ, and each switch
                            // comes with initial limits.
                            if (Input.ValueType != PortConnectorValueTypes.Number)
                            {
                                Input.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Number, true);
                            }
                            if (Current.ValueType != PortConnectorValueTypes.Number)
                            {
                                Current.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Number, true);
                            }
                            ConnectorList.Add(Direct);
                            if (!directRemove)
                            {
                                Direct.Value = Direct.Min;
                                count++;
                            }
                            ConnectorList.Add(Min1);
                            ConnectorList.Add(Max1);
                            ConnectorList.Add(Min2);
                            if (!removedMin2)
                            {
                                count++;
                            }
                            ConnectorList.Add(Max2);
                            if (!removedMax2)
                            {
                                count++;
                            }
                            break;

                        // InputRange: Number in, Boolean out. It uses both ranges but no Direct,
                        // which is reported as removed if it was present.
                        case (byte)ConvertPortTypes.InputRange:
                            if (Input.ValueType != PortConnectorValueTypes.Number)
                            {
                                Input.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Number, true);
                            }
                            if (Current.ValueType != PortConnectorValueTypes.Boolean)
                            {
                                Current.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Boolean, true);
                            }
                            if ( directRemove)
                            {
                                removeConnectorList.Add(Direct);
                            }
                            ConnectorList.Add(Min1);
                            ConnectorList.Add(Max1);
                            ConnectorList.Add(Min2);
                            if (!removedMin2)
                            {
                                count++;
                            }
                            ConnectorList.Add(Max2);
                            if (!removedMax2)
                            {
                                count++;
                            }
                            break;

                        // Switch: Boolean in, Number out, with only Min1 and Max1. A Direct, Min2
                        // or Max2 that was present goes to removeConnectorList; coming from
                        // Linear, all three are reported removed and count stays 0.
                        case (byte)ConvertPortTypes.Switch:
                            if (Input.ValueType != PortConnectorValueTypes.Boolean)
                            {
                                Input.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Boolean, true);
                            }
                            if (Current.ValueType != PortConnectorValueTypes.Number)
                            {
                                Current.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Number, true);
                            }
                            if (directRemove)
                            {
                                removeConnectorList.Add(Direct);
                            }
                            ConnectorList.Add(Min1);
                            ConnectorList.Add(Max1);
                            if (removedMin2)
                            {
                                removeConnectorList.Add(Min2);
                            }
                            if (removedMax2)
                            {
                                removeConnectorList.Add(Max2);
                            }
                            break;

                        // Bool: Boolean in and out, with Direct, Min1 and Max1. Direct is reset to
                        // Min only when newly added, so a Direct that was kept keeps its value.
                        case (byte)ConvertPortTypes.Bool:
                            if (Input.ValueType != PortConnectorValueTypes.Boolean)
                            {
                                Input.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Boolean, true);
                            }
                            if (Current.ValueType != PortConnectorValueTypes.Boolean)
                            {
                                Current.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Boolean, true);
                            }
                            ConnectorList.Add(Direct);
                            if( !directRemove)
                            {
                                count++;
                                Direct.Value = Direct.Min;
                            }
                            ConnectorList.Add(Min1);
                            ConnectorList.Add(Max1);
                            if (removedMin2)
                            {
                                removeConnectorList.Add(Min2);
                            }
                            if (removedMax2)
                            {
                                removeConnectorList.Add(Max2);
                            }
                            break;
                    }
                }

                if (transform)
                {
                    // The bookkeeping is refreshed only after a restructuring. Re-scaling follows,
                    // Input side first and then Current side, so the re-added parameters pick up
                    // the present limits.
                    ConfigTypeName= ((ConvertPortTypes)ConfigType).ToString();

                    ConnectorsAdded+= count;
                    ConnectorsRemoved= (PortConnector [])removeConnectorList.ToArray( typeof( PortConnector));
                    setInputLimitsDependsOnConfig(); setCurrentLimitDependsOnConfig();
                }
                else
                {
                    // With connections present, ConfigType is brought in line with the value types
                    // already wired.
                    setConfigType();
                }
            }
            catch ( Exception ex)
            {
                MsgMfc.SendExceptionMessage( Current, "ConvertPort.CfgTypeChanged Exception!", ex);
            }
        } // onConfigChanged





		/// <summary>
		/// 定義此函式計算計算器連接埠軟體鏡像的結果。
		/// </summary>
        public override void ComputeResult()
        {
            MonitorExt.Enter2( LockObject, this);
            try
            {
                // While FreigabeEuI is false, Current keeps its last value.
                if (!FreigabeEuI)
                {
                    return;
                }

                // Case code reported in the trace. It stays 0 if no branch sets it, for example in
                // InputRange when both open ranges contain the input.
                int iMsgTraceText= 0;

                // 輸入值為數值而且不是異常才轉換
                // Inexact values are not converted
                if ( Input.Value.HasValue )
                {
                    switch (ConfigType)
                    {
                        // Linear: passes the input limited to the output range if Direct is set,
                        // otherwise converts Min1 .. Max1 to Min2 .. Max2
                        case (byte)ConvertPortTypes.Linear:
                            // Direct counts as set when it has a value different from Direct.Min.
                            // Input is then clamped into Current.Min..Current.Max; with limits
                            // 0..100, an input of 130 gives 100 (case 11).
                            if ( Direct.Value.HasValue)
                            {
                                if ( Direct.Value.Value!= Direct.Min)
                                {
                                    if ( Input.Value < (DoubleN)Current.Min)
                                    {
                                        Current.Value = Current.Min;
                                    }
                                    else if ( Input.Value > (DoubleN)Current.Max)
                                    {
                                        Current.Value = Current.Max;
                                    }
                                    else
                                    {
                                        Current.Value = Input.Value;
                                    }
                                    iMsgTraceText= 11;
                                    break;
                                }
                            }
                            // Without pass-through, all four bounds must be defined for
                            // ConvertLinear, which maps Min1..Max1 onto Min2..Max2 using
                            // Current.DecimalPlaces (case 12). A missing bound makes Current take
                            // Empty's value as is (case 13).
                            if ( Min1.Value.HasValue  &&  Min2.Value.HasValue)
                            {
                                if ( Max1.Value.HasValue  &&  Max2.Value.HasValue)
                                {
                                    Current.Value = MathMfc.ConvertLinear( Input.Value.Value, 
                                                                Min1.Value.Value, Max1.Value.Value,
                                                                Min2.Value.Value, Max2.Value.Value, 
                                                                (int)Current.DecimalPlaces);
                                    iMsgTraceText= 12;
                                    break;
                                }
                            }
                            Current.Value= Empty.Value;
                            iMsgTraceText= 13;
                            break;


						// Switch: induces the output depending on Min1 or Max1
                        case (byte)ConvertPortTypes.Switch:
                            // Input equal to Input.Min selects Min1, any other value selects Max1;
                            // see setCurrentByInputState for codes 2 to 5.
                            iMsgTraceText= setCurrentByInputState();
                            break;


						// InputRange: does the output depend on Input - Min1 .. Max1 or Min2 .. Max2?
                        case (byte)ConvertPortTypes.InputRange:
                        {
                            // Check on Input - Min1 .. Max1
                            if( Min1.Value.HasValue  &&  Max1.Value.HasValue)
                            {
					            // With both bounds of range 1 defined, a closed check on range 1
					            // comes first, and being inside gives Current.Min (case 6).
					            // Outside it, range 2 is checked with open bounds allowed, giving
					            // Current.Max (case 7), and failing that Empty decides (case 15).
					            // Example: Min1 = 0, Max1 = 10, Min2 = 20, Max2 undefined and
					            // Input = 25 gives Current.Max.
					            if  ( Input.Value.Value >= Min1.Value.Value
	                                  &&  Input.Value.Value <= Max1.Value.Value)
				                {
                                    Current.Value= Current.Min;
                                    iMsgTraceText= 6;
                                    break;
                                }
                                if ( isRangeReached( Min2.Value, Max2.Value))
                                {
                                    Current.Value= Current.Max;
                                    iMsgTraceText= 7;
                                    break;
                                }
                                iMsgTraceText= 15;
                                setEmptyValue();
                                break;
                            }

						    // Check on Input - Min2 .. Max2?
                            if( Min2.Value.HasValue  &&  Max2.Value.HasValue)
                            {
					            // Reached only when range 1 lacks a bound. It mirrors the branch
					            // above with range 2 checked first (cases 8, 9 and 16).
					            if  ( Input.Value.Value >= Min2.Value.Value
	                                  &&  Input.Value.Value <= Max2.Value.Value)
				                {
                                    Current.Value= Current.Max;
                                    iMsgTraceText= 8;
                                    break;
                                }
                                if ( isRangeReached( Min1.Value, Max1.Value))
                                {
                                    Current.Value= Current.Min;
                                    iMsgTraceText= 9;
                                    break;
                                }
                                iMsgTraceText= 16;
                                setEmptyValue();
                                break;
                            }

                            // Only open ranges are defined
                            bool inRange1= isRangeReached( Min1.Value, Max1.Value);
                            bool inRange2= isRangeReached( Min2.Value, Max2.Value);
                            if ( inRange1 != inRange2)
                            {
                                if ( inRange1)
                                {
                                    Current.Value= Current.Min;
                                }
                                else
                                {
                                    Current.Value= Current.Max;
                                }
                                iMsgTraceText= 10;
                            }
                            else if ( !inRange1)
                            {
                                // No range is reached, the empty value will be reported
                                iMsgTraceText= 17;
                                // Here both ranges are missed. When both are reached instead,
                                // Current keeps its previous value and the trace shows case 0.
                                setEmptyValue();
                            }
                            break;
                        } // InputRange



						// Bool: passes input to the output if Direct is set,
                        // otherwise induces the output depending on Min1 or Max1
                        case (byte)ConvertPortTypes.Bool:
                        {
                            // Bool passes Input through unchanged when Direct is set (case 1);
                            // otherwise Input's state selects Min1 or Max1.
                            if ( Direct.Value.HasValue)
                            {
                                if ( Direct.Value.Value!= Direct.Min)
                                {
                                    Current.Value = Input.Value;
                                    iMsgTraceText= 1;
                                    break;
                                }
                            }
                            iMsgTraceText= setCurrentByInputState();
                            break;
                        } // Bool


                        default:
                            // An unknown ConfigType marks Current as UnableToCalculate (case 14).
                            Current.Value= (DoubleN)NullReasons.UnableToCalculate;
                            iMsgTraceText= 14;
                            break;
                    } // select


                    // The trace gives the case code so the branch taken can be told apart from the
                    // result alone.
                    if ( Trace )
                    {
                        MsgMfc.SendTraceMessage( this, "ConvertPort.CompResult := " 
                                    + Current.Value.ToString()
                                    + " ConfigTypeName = "
                                    + ConfigTypeName
                                    + " out of InputValue = "
                                    + Input.Value.ToString()
                                    + " in case " + iMsgTraceText.ToString() + "!");
                                 
                    }
                 }
                 else
                 {
                    // An undefined Input skips both the switch and the trace, and Current takes
                    // Empty's value as is.
                    Current.Value = Empty.Value;
                 }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCRException( this, ex);
            }
            finally
            {
                Monitor.Exit( LockObject);
            }
        } // ComputeResult



        /// <summary>
        /// Turns Empty into an output extreme instead of copying it. Empty equal to Empty.Min gives
        /// Current.Min, any other defined value gives Current.Max, and an undefined Empty gives
        /// NotSpecified. Only InputRange calls it.
        /// </summary>
        private void setEmptyValue()
        {
            if ( Empty.Value.HasValue)
            {
                // TRUE: Return Min (switch to False)
                if ( Empty.Value == Empty.Min)
                {
                    Current.Value = Current.Min;
                }
                else
                {
                    Current.Value= Current.Max;
                }

            }
            else
            {
                Current.Value= (DoubleN)NullReasons.NotSpecified;
            }

        } // setEmptyValue




        /// <summary>
        /// A missing bound widens the range to Double.MinValue or Double.MaxValue, so mine
        /// undefined, maxe = 10 and Input = -3 counts as reached. Both bounds undefined returns
        /// false. It reads Input.Value.Value, so callers must already have checked
        /// Input.Value.HasValue.
        /// </summary>
        private bool isRangeReached( DoubleN mine, DoubleN maxe)
        {
            if ( mine.HasValue  ||  maxe.HasValue)
            {
                double min;
                double max;

                if( mine.HasValue)
                {
                    min= mine.Value;
                }
                else
                {
                    min= Double.MinValue;
                }

                if( maxe.HasValue)
                {
                    max = maxe.Value;
                }
                else
                {
                    max= Double.MaxValue;
                }


                if  ( Input.Value.Value >= min
                      &&  Input.Value.Value <= max)
				{
                    return true;
                }
            }
            return false;
        } // isRangeReached






        private int setCurrentByInputState()
        {
            // Input = Min -> Current = Min1
            int resultCode;
            // Requires a defined Input. Input equal to Input.Min selects Min1 (code 2) and any
            // other value selects Max1 (code 4); if the chosen one is undefined, Current takes
            // Empty's value as is (codes 3 and 5). Example: Input at its Min with Min1 = 40 sets
            // Current to 40.
            if ( Input.Value.Value == Input.Min)
            {
                if( Min1.Value.HasValue)
                {
                    Current.Value = Min1.Value;
                    resultCode= 2;
                }
                else
                {
                    Current.Value = Empty.Value;
                    resultCode= 3;
                }
            }
            else
            {
                if( Max1.Value.HasValue)
                {
                    Current.Value = Max1.Value;
                    resultCode= 4;
                }
                else
                {
                    Current.Value = Empty.Value;
                    resultCode= 5;
                }
            }
            return resultCode;
        }




		public override void Dispose()
		{
            // The three handlers are detached before the connectors are released, and the base
            // class finishes last. Every connector except Current is disposed here.
            Current.LimitsChanged -= onCurrentLimitsChanged;
            Input.LimitsChanged -= onInputLimitsChanged;
            ConfigChanged -= onConfigChanged;
			DisposeConnector( ref Input);
			DisposeConnector( ref Min1);
			DisposeConnector( ref Max1);
			DisposeConnector( ref Min2);
			DisposeConnector( ref Max2);
			DisposeConnector( ref Direct);
			DisposeConnector( ref Empty);
			base.Dispose();
		}


		/// <summary>
		/// Byte ids given to the PortConnector constructors; 0 is not used, and the input and
		/// parameter connectors run from 11 to 17.
		/// </summary>
		public enum Connectors : byte
		{
			// Position 0 is invalid
			Current = 1,
            Freigabe= 2,
			Input = 11,
			Empty= 12,
			Direct = 13,
			Min1 = 14,
			Max1 = 15,
			Min2 = 16,
			Max2 = 17,
        } // Connector- Enumeration

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(serializeVersion);
            base.Serialize(serializer, stream);
        }


        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // The version byte is read before any base data, and a mismatch throws before anything
            // more is read.
            byte myVersion = (byte)stream.ReadByte();
            if (myVersion == serializeVersion)
            {
                base.DeSerialize(serializer, stream);
                return;
            }
            throw new NotSupportedException("ConvertPort DeSerialize Definition Version "
                                                                + myVersion.ToString());
        } // DeSerialize
	}
} // namespace
