/*
 * Evaluates a formula string over a variable number of inputs and writes the rounded result to the
 * Current output. Inputs are connectors with IDs 32 and up, built through ManageMultiPortConnector
 * when ConnectorCount changes. Before each evaluation their values are bound to the variables i1,
 * i2 and so on in the CalcEngine. Setting Function or deserializing re-parses the formula, while
 * an input change, ComputeResult or a change of FreigabeEuI re-evaluates it. Failures are reported
 * as NullReasons values on Current instead of exceptions: AlgorithmError, AlgorithmNotValid, or
 * Locked while FreigabeEuI is off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.CalcEngine;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication;
using NLR = Lorralor.Assemble.Model.Common.NullReasons;

namespace Lorralor.Assemble.Model.Ports.Logic
{
	/// <summary>	Rechen Port	</summary>
  public class CalcPortMfc : LogicPortBaseMfc, ISerializeMfc
	{
		#region Constructor


		/// <summary>
		/// Rechen Port
		/// </summary>
		/// <param name="fb">Builder</param>
		/// <param name="iFBAddress">FBAdresse des zugeordneten System FBs</param>
    public CalcPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
      : base(fb, iFBAddress, PortTypes.Calc)
		{
			// Current is the single output; it may carry a number or a boolean.
			this.Current=new PortConnector(this,(byte)Connectors.Current,false,true);
			Current.AlternateValueTypes=new PortConnectorValueTypes[]{PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean};
      Current.SinkConnectionListRequired = true;
      Current.IsImportantForLogic = true;
			this.ConnectorList.Add(this.Current); 

			// The handler is attached before ConnectorCount is set, so a count change raised by
			// that assignment reaches CreateConnectors.
			ConnectorCountChanged+= CreateConnectors;
			ConnectorCount=2;
		}
		#endregion

		public enum Connectors : byte
		{
			Current = 1,
			MultiInputs = 32,
		}

		#region Attributes

		private Expression expression;

		/// <summary>
		/// Entry i holds the input bound to variable "i" + (i+1), so index 0 feeds i1.
		/// </summary>
		private PortConnector[] connectors = new PortConnector[0];
		private CalcEngine.CalcEngine calculationEngine = new CalcEngine.CalcEngine();

		private byte _ver = 1;

		#region Function

		private string func=string.Empty;
    /// <summary>
    /// Rechnung, wird von der CalcEngine interpretiert.
    /// </summary>
    /// <remarks>
    /// Für Addition: i1+i2
    /// </remarks>
    public string Function
		{
			get
			{
				return func;
			}
			set
			{
				func=value;
				UpdateCalculation();
			}
		}
		#endregion 

		#endregion

		#region Methods

		/// <summary>
		/// Diposes all system resources used by this class
		/// </summary>
		public override void Dispose()
		{
			ConnectorCountChanged-= CreateConnectors;
			DisposeConnectors(connectors);			
			base.Dispose();
		}

		/// <summary>
		/// Interprets new the mathematical function
		/// </summary>
		private void UpdateCalculation()
		{
			try
			{
				// Variables are cleared and refilled from the present input values before the
				// formula is parsed.
				calculationEngine.Variables.Clear();
				ValidateEingaenge();
				this.expression = calculationEngine.Parse(func);
			}
			catch (Exception)
			{
        // A failed parse leaves expression unchanged and marks the output; the value is only
        // written when it differs.
        if (Current.Value != NLR.AlgorithmError)
        {
          Current.Value = NLR.AlgorithmError;
        }
			}
		}

    /// <summary>
    /// Binds input i to variable i(i+1). It returns false at the first input without a value,
    /// leaving earlier inputs already written. Example: ConnectorCount 2 with inputs 3 and 4.5
    /// gives i1=3 and i2=4.5 and returns true. The loop indexes connectors up to ConnectorCount, so
    /// the array must be at least that long.
    /// </summary>
    private bool ValidateEingaenge()
    {
      for (int i = 0; i < ConnectorCount; i++)
      {
        string key = "i" + (i + 1).ToString();
        
        if (!connectors[i].Value.HasValue)
        {
          return false;
        }
        else if(calculationEngine.Variables.ContainsKey(key))
        {
          calculationEngine.Variables[key] = this.connectors[i].Value.GetValueOrDefault(0d);
        }
        else
        {
          calculationEngine.Variables.Add(key, this.connectors[i].Value.GetValueOrDefault(0d));
        }
      }
      return true;
    }

		private void CreateConnectors(object e)
		{
			ManageMultiPortConnector(ref connectors , new CreateMultiPortConnector(CreateConnectors));
		}
		private PortConnector CreateConnectors(int i)
		{
			// The input ID is 32 plus the index passed in, matching Connectors.MultiInputs.
			PortConnector c = new PortConnector(this, (byte)(32+i), true);
			c.AlternateValueTypes = new PortConnectorValueTypes[]{PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean};
			return c;
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				base.ConnectorValueChanged(connector);
				if(!FreigabeEuI)
					return;
				// The formula is parsed on first use if no expression exists yet.
				if(expression==null)
					UpdateCalculation(); 
				// Only input connectors (ID 32 and up) trigger evaluation.
				if(connector.ConID>=32)
				{
					ComputeAndOutput();
					if(Trace)
						MsgMfc.SendTraceMessage(this, "Value: "+this.Current.Value.ToString() + " | Count: "+connectors.Length.ToString() + " | No Sender" ); 
				}
			}
			catch
      {
        // Any exception while handling the change marks the output as AlgorithmError.
        Current.Value = NLR.AlgorithmError;
      }
      finally
      {
        System.Threading.Monitor.Exit(this.LockObject);
      }
		}

		public override void ComputeResult()
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				if (!FreigabeEuI)
					return;
				ComputeAndOutput();
			}
			catch (Exception)
			{
				Current.Value = NLR.AlgorithmError;
			}
			finally
			{
				System.Threading.Monitor.Exit(this.LockObject);
			}
		}

		/// <summary>
		/// Berechnet und schreibt das Ergebnis in den Ausgang
		/// </summary>
		private void ComputeAndOutput()
		{
			if(this.expression!=null)
			{
				try
				{
					if(this.ValidateEingaenge())
					{
						// Example: "i1+i2" with 1.234 and 2 and two DecimalPlaces gives 3.234,
						// rounded to 3.23. A result that is not a double fails the cast and
						// becomes AlgorithmError.
						this.Current.Value= Math.Round((double)this.expression.Evaluate(),this.Current.DecimalPlaces);
					}
					else
					{
						this.Current.Value= NLR.AlgorithmNotValid;
					}
				}
        catch (Exception)
				{
          Current.Value = NLR.AlgorithmError;
				}
			}
			else
			{
				// Without a parsed expression the output reports AlgorithmNotValid.
				this.Current.Value= NLR.AlgorithmNotValid;
			}
		}

		#region OnFreigabeChanged
		public override void OnFreigabeChanged()
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
        // When released the output is recomputed at once; otherwise it shows Locked.
        if (FreigabeEuI)
				{
					ComputeAndOutput();
				}
				else this.Current.Value = NLR.Locked;
			}
			finally
			{
				System.Threading.Monitor.Exit(this.LockObject);
			}
		}
		#endregion 

		#endregion

		#region Serializer

		/// <summary>
		/// FBiPortResource wird in binären Format serialisiert.
		/// </summary>
		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(_ver);
			stream.Write(serializer.SerializeString(func));
			base.Serialize(serializer, stream);
		}

		/// <summary>
		/// Lädt die Instanzdaten aus dem Stream
		/// </summary>
		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte ver=(byte)stream.ReadByte();
			if (ver==0x01)
			{
				// The field is set directly, so parsing waits until the base data is read, and
				// runs in the following UpdateCalculation.
				func=serializer.DeSerializeString(stream);
				base.DeSerialize(serializer, stream);
        UpdateCalculation();
			}
			else 
				throw new NotSupportedException("Data Format"+ver) ;
		}

		#endregion
	}
}
