#if GTK || MONOMAC || MONOTOUCH
#else
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.ViewModel.Visualization;

#endif

namespace Lorralor.Assemble.Model.Communication
{
	///Fill ConfigPack
	public static class ConfigPackFiller
	{
		public static ConfigPack FillConfigPack(string controlSystemId, SchemaConfiguration configuration)

		{
			var serializer = new SerializeMfc(true);

			var cfg = new ConfigPack {ControlSystemGuid = controlSystemId};

			cfg.Enqueue(new ConfigItem(0, ConfigProperties.Connections,
				serializer.Serialize(configuration), controlSystemId));

			return cfg;
		}
		
		public static ConfigPack FillConfigPack(string controlSystemId, Functionblock functionblock)

		{
			var serializer = new SerializeMfc(true);

			var cfg = new ConfigPack(functionblock.Guid, controlSystemId);

			FillConfigPack(cfg, serializer, functionblock);

			return cfg;
		}

		private static void FillConfigPack(ConfigPack cfg, SerializeMfc serializer, Functionblock fb)
		{
			if (fb.FreigabeExt != fb.NewFreigabeExt)
			{
				if (fb.NewFreigabeExt != null)
					cfg.Enqueue(new ConfigItem(0, ConfigProperties.Enable,
						serializer.SerializeBool(fb.NewFreigabeExt.Value), fb.Guid, ushort.MaxValue));
			}

			if (fb.Trace != fb.NewTrace)
			{
				if (fb.NewTrace != null)
					cfg.Enqueue(new ConfigItem(0, ConfigProperties.Trace,
						serializer.SerializeBool(fb.NewTrace.Value), fb.Guid, ushort.MaxValue));
			}

			if (fb.ModeKey != fb.NewModeKey)
				cfg.Enqueue(new ConfigItem(0, ConfigProperties.SystemMode, serializer.SerializeByte(fb.NewModeKey), fb.Guid,
					ushort.MaxValue));

			foreach (var pt in fb.Ports)
			{
				if (pt.FreigabeExt != pt.NewFreigabeExt)
				{
					if (pt.NewFreigabeExt != null)
						cfg.Enqueue(new ConfigItem(0, ConfigProperties.Enable,
							serializer.SerializeBool(pt.NewFreigabeExt.Value), fb.Guid, pt.FBAddress));
				}

				if (pt.ConfigType != pt.NewConfigType)
					cfg.Enqueue(new ConfigItem(0, ConfigProperties.ConfigType, serializer.SerializeByte(pt.NewConfigType),
						fb.Guid, pt.FBAddress));

				if (pt.ConfigMode != pt.NewConfigMode)
					cfg.Enqueue(new ConfigItem(0, ConfigProperties.SystemMode, serializer.SerializeByte(pt.NewConfigMode),
						fb.Guid, pt.FBAddress));

				if (pt.Trace != pt.NewTrace)
				{
					if (pt.NewTrace != null)
						cfg.Enqueue(new ConfigItem(0, ConfigProperties.Trace,
							serializer.SerializeBool(pt.NewTrace.Value), fb.Guid, pt.FBAddress));
				}

				if (pt.GetValueInterval != pt.NewGetValueInterval)
					cfg.Enqueue(new ConfigItem(0, ConfigProperties.GetValueInterval,
						serializer.SerializeUint(pt.NewGetValueInterval), fb.Guid, pt.FBAddress));

				foreach (var conn in pt.Connectors)
				{
					if (conn.ValueType == (byte) PortConnectorValueTypes.String)
					{
						if (!string.Equals(conn.NewValueString, conn.ValueString))
							FillCfgPack(cfg, serializer, fb.Guid, pt.FBAddress, conn.ConId, conn.NewValueString);
					}
					else if (conn.NewValue != conn.Value || (conn.ForceSend && conn.ButtonClicked))
						FillCfgPack(cfg, serializer, fb.Guid, pt.FBAddress, conn.ConId, conn.NewValue);
				}
			}

			foreach (var c in fb.Functionblocks)
				FillConfigPack(cfg, serializer, c);
		}

		private static void FillCfgPack(ConfigPack cfg, SerializeMfc serializer, string fbGuid, ushort fbAddress, byte conId,
			double? value)

		{
			var number = new DoubleN(value);

			var configItem = new ConfigItem(0, ConfigProperties.ConnectionNumber, serializer.Serialize(number), fbGuid, fbAddress,
				conId);

			cfg.Enqueue(configItem);
		}

		private static void FillCfgPack(ConfigPack cfg, SerializeMfc serializer, string fbGuid, ushort fbAddress, byte conId,
			string value)

		{
			var ps = new DoubleN(value);

			var configItem = new ConfigItem(0, ConfigProperties.ConnectionNumber, serializer.Serialize(ps), fbGuid, fbAddress,
				conId);

			cfg.Enqueue(configItem);
		}
	}
}
