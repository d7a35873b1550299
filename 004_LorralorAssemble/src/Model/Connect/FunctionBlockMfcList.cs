using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.VoiceControl;

namespace Lorralor.Assemble.Model.Connect
{
	/// <summary>
	/// Child function blocks of a function block; each call is handed on to every child.
	/// </summary>
	public class FunctionBlockMfcList
	{
		public FunctionBlockMfc[] Values = new FunctionBlockMfc[0];

		public int Count
		{
			get { return Values.Length; }
		}

		public void Add(FunctionBlockMfc functionBlock)
		{
			FunctionBlockMfc[] newValues = new FunctionBlockMfc[Values.Length + 1];
			Array.Copy(Values, newValues, Values.Length);
			newValues[Values.Length] = functionBlock;
			Values = newValues;
		}

		public void Clear()
		{
			Values = new FunctionBlockMfc[0];
		}

		/// <summary>
		/// Searches fb and all blocks below it; null when no block has the guid.
		/// </summary>
		public static FunctionBlockMfc FindGuid(FunctionBlockMfc fb, string strGuid)
		{
			if (fb.Guid == strGuid)
				return fb;
			for (int i = 0; i < fb.FunctionBlockList.Count; i++)
			{
				FunctionBlockMfc found = FindGuid(fb.FunctionBlockList.Values[i], strGuid);
				if (found != null)
					return found;
			}
			return null;
		}

		internal List<PortConnector> CollectConnectors(string value, bool option)
		{
			List<PortConnector> connectors = new List<PortConnector>();
			for (int i = 0; i < Values.Length; i++)
				connectors.AddRange(Values[i].CollectConnectors(value, option));
			return connectors;
		}

		internal List<VoiceCommand> CollectVoiceCommands()
		{
			List<VoiceCommand> commands = new List<VoiceCommand>();
			for (int i = 0; i < Values.Length; i++)
				commands.AddRange(Values[i].CollectVoiceCommands());
			return commands;
		}

		public void SetFreigabeExt(bool freigabeExt)
		{
			for (int i = 0; i < Values.Length; i++)
				Values[i].FreigabeExt = freigabeExt;
		}

		public void SetTrace(bool value)
		{
			for (int i = 0; i < Values.Length; i++)
				Values[i].Trace = value;
		}

		public void SetSerializeCompatiblity(SerializeVersion version)
		{
			for (int i = 0; i < Values.Length; i++)
				Values[i].SetSerializeCompatiblity(version);
		}

		public void TriggerConnectorChanged()
		{
			for (int i = 0; i < Values.Length; i++)
				Values[i].TriggerConnectorChanged();
		}

		public void DoModeChanged()
		{
			for (int i = 0; i < Values.Length; i++)
				Values[i].DoModeChanged();
		}

		public void SignalModeChanged()
		{
			for (int i = 0; i < Values.Length; i++)
				Values[i].SignalModeChanged();
		}

		public void InitializePorts()
		{
			for (int i = 0; i < Values.Length; i++)
				Values[i].InitializePorts();
		}

		public void ResetValues(bool complete)
		{
			for (int i = 0; i < Values.Length; i++)
				Values[i].ResetValues(complete);
		}

		public void ResetFreigabeErr()
		{
			for (int i = 0; i < Values.Length; i++)
				Values[i].ResetFreigabeErr();
		}

		public void ResetFreigabeExt()
		{
			for (int i = 0; i < Values.Length; i++)
				Values[i].ResetFreigabeExt();
		}

		public void ResetFBPortsFreigabe()
		{
			for (int i = 0; i < Values.Length; i++)
				Values[i].ResetFBPortsFreigabe();
		}

		public int ExecuteReactivate(TimedCommandQueue tcc)
		{
			int count = 0;
			for (int i = 0; i < Values.Length; i++)
				count += Values[i].ExecuteReactivate(tcc);
			return count;
		}

		public void ExecuteHeartBeat(TimedCommandQueue tcc)
		{
			for (int i = 0; i < Values.Length; i++)
				Values[i].ExecuteHeartBeat(tcc);
		}
	}
}
