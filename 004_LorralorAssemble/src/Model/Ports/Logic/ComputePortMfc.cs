/*
 * Mirrors a two-input arithmetic port: Value1 and Value2 feed Current through add, subtract,
 * multiply or divide, with the operation chosen by ConfigType. A value change on either operand,
 * or a ConfigChanged event, runs ComputeResult. ComputeResult holds LockObject and does nothing
 * while FreigabeEuI is false. It writes UnableToCalculate to Current when an operand is undefined
 * or the operation type is unknown. Serialize and DeSerialize put a one-byte version in front of
 * the base data, and that byte must match on read.
 */
using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Ports.Logic
{
	/// <summary>
	/// 非同步計算器連接埠軟體鏡像。
	/// </summary>
    public class ComputePortMfc : LogicPortBaseMfc, ISerializeMfc
    {
        /// <summary>
        /// First operand; together with Value2 it is the only connector whose value change leads to
        /// a recompute.
        /// </summary>
        public PortConnector Value1;
        public PortConnector Value2;

        /// <summary>
        /// Serialize definition of port.
        /// </summary>
        private byte serializeVersion = (byte)1;

        /// <summary>
        /// Builds Current plus the two Number-only operands and marks both operands
        /// IsImportantForLogic. Current, Value1 and Value2 go into ConnectorList in that order, and
        /// ConfigChanged is hooked so that a change of operation recomputes at once.
        /// </summary>
        public ComputePortMfc( FunctionBlockMfc fb, ushort iFBAddress ) : base(fb, iFBAddress, PortTypes.Compute)
        {
			Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Number);

            ConfigChanged += onConfigChanged;

            Value1 = new PortConnector(this, (byte)Connectors.Value1, 
                                                    true, false, PortConnectorValueTypes.Number);
            Value1.AlternateValueTypes = new PortConnectorValueTypes[] { 
                                                        PortConnectorValueTypes.Number };
            Value1.IsImportantForLogic = true;
            Value2 = new PortConnector(this, (byte)Connectors.Value2,
                                                    true, false, PortConnectorValueTypes.Number);
            Value2.AlternateValueTypes = new PortConnectorValueTypes[] { 
                                                        PortConnectorValueTypes.Number };
            Value2.IsImportantForLogic = true;

            ConnectorList.Add(Current);
            ConnectorList.Add(Value1);
            ConnectorList.Add(Value2);
        }

        public override void Dispose()
        {
            ConfigChanged -= onConfigChanged;
			DisposeConnector( ref Value1);
			DisposeConnector( ref Value2);
            base.Dispose();
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            // Enter2 is paired with the Monitor.Exit in the finally block, so every path out,
            // including an exception, releases LockObject.
            MonitorExt.Enter2( LockObject, connector);
            try
            {
                // The base handling runs first for every connector. Only operand changes go on to
                // recompute, so a change on Current itself does not lead back into ComputeResult.
                base.ConnectorValueChanged( connector);

                // Compute only at value changed
                if ( connector== Value1 ||  connector== Value2)
                {
                    onValueChanged( connector);
                }
            }
            catch (Exception ex)
            {
                // Errors are reported through MsgMfc against the connector instead of reaching the
                // caller that set the value.
                MsgMfc.SendCVCException( connector, ex);
            }
            finally
            {
                Monitor.Exit( LockObject);
            }
        }

		/// <summary>
		/// Event handlers for value changed of source connectors
		/// </summary>
        private void onValueChanged( object oSender)
        {
            ComputeResult();

        }

        private void onConfigChanged( object oSender)
        {
            ComputeResult();
        }




        public override void ComputeResult()
        {
            MonitorExt.Enter2( LockObject, this);
            try
            {
                // While FreigabeEuI is false the method returns without touching Current, so the
                // last result stays in place.
                if (!FreigabeEuI)
                {
                    return;
                }

                // Undefined if one of the values was undefined
                if ( Value1.Value.HasValue )
                {
                    if (Value2.Value.HasValue)
                    {
                        // For DIV with a zero divisor no branch assigns result, so after the
                        // DividedZero message Current receives this 0.
                        double result= 0;

                        switch( ConfigType)
                        {
                            case (byte)ComputePortTypes.ADD:
                                result= Value1.Value.Value + Value2.Value.Value;
                                break;

                            case (byte)ComputePortTypes.SUB:
                                result= Value1.Value.Value - Value2.Value.Value;
                                break;

                            case (byte)ComputePortTypes.MUL:
                                result= Value1.Value.Value * Value2.Value.Value;
                                break;

                            case (byte)ComputePortTypes.DIV:
                                if( Value2.Value.Value== 0)
                                {
                                    MsgMfc.SendMessage( this, SystemMessageId.DividedZero, new string[0], true);
                                }
                                else                            
				                {
                                    // Only division is rounded, to Current.DecimalPlaces; for
                                    // example 7 / 2 gives 3.5 before rounding, while ADD, SUB and
                                    // MUL are stored unrounded.
                                    result= MathMfc.Round( Value1.Value.Value / Value2.Value.Value, Current.DecimalPlaces);
                                }
                                break;

                            default:
                                // An unknown ConfigType marks Current as UnableToCalculate and
                                // returns before the trace message is sent.
                                Current.Value= (DoubleN)NullReasons.UnableToCalculate;
                                return;
                        }

						Current.Value= result;
                        if ( Trace)
                        {
                            MsgMfc.SendTraceMessage( this, "ComputePort computes result = " 
                                                + Current.Value.ToString() + " out of Value1 = "
                                                + Value1.Value.ToString() + " and Value2 = "
                                                + Value2.Value.ToString() + "!");
                        }
                        return;
                    }
                }
                // Reached when Value1 or Value2 has no value; for example Value1 = 4 with Value2
                // undefined gives UnableToCalculate instead of a number.
                Current.Value= (DoubleN)NullReasons.UnableToCalculate;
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
		/// Byte ids handed to the PortConnector constructors; 0 is left unused and the operands
		/// start at 11.
		/// </summary>
		public enum Connectors : byte
		{
			// Position 0 is invalid,
			Current = 1,
			Value1 = 11,
			Value2 = 12,
		} // Connector-Enumeration




		public void Serialize( SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte( serializeVersion);
			base.Serialize( serializer, stream);
		}


		public void DeSerialize( SerializeMfc serializer, Stream stream)
		{
			// The version byte is read before any base data. On a mismatch the exception is thrown
			// without reading anything further from the stream.
			byte myVersion= (byte)stream.ReadByte();
			if( myVersion== serializeVersion)
			{
				base.DeSerialize( serializer, stream);
				return;
			}
			throw new NotSupportedException( "ComputePort Serialize Definition Version " 
                                    + myVersion.ToString());
		} // DeSerialize


	} // class ComputePortMfc
} // namespace
