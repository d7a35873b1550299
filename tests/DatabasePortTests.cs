using System;
using System.IO;
using System.Linq;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Database;
using Lorralor.Assemble.Model.Serializer;
using Stubs;
using Xunit;

// A running schema with one database port; its online client (CommClientMfc over ProcessDataOnline,
// as Framework joins them) sends the port's records to the database server stand-in and loads its answers.
public class DatabasePortTests
{
    private static readonly SerializeMfc Serializer = new SerializeMfc(true);

    private static void Run<T>(PortTypes type, Action<T, DatabaseServer> act, Func<T, DatabaseServer, bool> done) where T : PortBaseMfc
    {
        ConstMfc.ClientRequestInterval = 1;
        using (DatabaseServer server = new DatabaseServer())
        {
            server.ValidCards.Add("4711");
            SchemaMfc schema = RunningSchema.Load(s =>
            {
                s.ClientHostname = "127.0.0.1";
                s.ClientPort = server.Port;
                s.PortFactory.CreatePort(type, s.FunctionBlock, 65535);
            });
            T port = (T)schema.FunctionBlock.FindFBAddress(1);
            CommClientMfc client = new CommClientMfc(new ProcessDataOnline("test", schema, "127.0.0.1", server.Port), null) { Schema = schema };
            client.ConfigLoadedFunction = m =>
            {
                bool trace = false, restart = false, reboot = false, slave = false;
                byte[] bytes = null, xcell = null;
                schema.LoadConfigPack(ConfigPack.Create(schema.Serializer, m), ref trace, ref restart, ref bytes, ref xcell, ref reboot, ref slave);
                return true;
            };
            client.Start();
            try
            {
                act(port, server);
                RunningSchema.WaitFor(() => { lock (server) { return done(port, server); } });
            }
            finally
            {
                client.Stop();
                schema.Stop();
            }
        }
    }

    private static TData Last<TData>(DatabaseServer server, ConfigProperties property) where TData : ISerializeMfc, new()
    {
        DataItem item = server.Records.LastOrDefault(r => r.Property == property);
        TData data = new TData();
        if (item != null)
        {
            Serializer.DeSerialize(item.Value, data);
        }
        return data;
    }

    [Fact]
    public void CardCheckIsAnsweredByTheDatabaseServer()
    {
        Run<CardCheckPortMfc>(PortTypes.CardCheck,
            (p, s) => p.FindConnector((byte)CardCheckPortMfc.Connectors.CardNumber).Value = new DoubleN("4711"),
            (p, s) => Last<CardCheckPortData>(s, ConfigProperties.CardCheck).CardNumber == "4711"
                && p.FindConnector((byte)CardCheckPortMfc.Connectors.CardIsValid).Value == (DoubleN)1.0);
    }

    [Fact]
    public void SystemStateSendsTheHighestActiveInput()
    {
        Run<SystemStatePortMfc>(PortTypes.SystemState, (p, s) =>
        {
            p.FindConnector((byte)SystemStatePortMfc.Connectors.Warning).Value = (DoubleN)1.0;
            p.FindConnector((byte)SystemStatePortMfc.Connectors.User2).Value = (DoubleN)1.0;
        }, (p, s) => Last<SystemStatePortData>(s, ConfigProperties.SystemStateData).CustomStatus == 5 && p.Current.Value == (DoubleN)5.0);
    }

    [Fact]
    public void InvoiceIsSentOnTriggerWhenActive()
    {
        Run<InvoicePortMfc>(PortTypes.Invoice, (p, s) =>
        {
            p.FindConnector((byte)InvoicePortMfc.Connectors.UnitPriceInclTax).Value = (DoubleN)2.5;
            p.FindConnector((byte)InvoicePortMfc.Connectors.Quantity).Value = (DoubleN)4.0;
            p.FindConnector((byte)InvoicePortMfc.Connectors.Active).Value = (DoubleN)1.0;
            p.Trigger.Value = (DoubleN)1.0;
        }, (p, s) =>
        {
            InvoicePortData data = Last<InvoicePortData>(s, ConfigProperties.InvoiceData);
            return data.Quantity == 4 && data.UnitPriceInclTax == 2.5 && p.Current.Value == (DoubleN)10.0;
        });
    }

    [Fact]
    public void ChargePointSendsItsTransactionStart()
    {
        Run<ChargePointPortMfc>(PortTypes.ChargePoint, (p, s) =>
        {
            p.FindConnector((byte)ChargePointPortMfc.Connectors.Meter).Value = (DoubleN)1200.0;
            p.FindConnector((byte)ChargePointPortMfc.Connectors.StartStop).Value = (DoubleN)1.0;
        }, (p, s) =>
        {
            ChargePointPortData data = Last<ChargePointPortData>(s, ConfigProperties.ChargePointData);
            return data.DataType == ChargePointDataType.StartTransaction && data.MeterStart == 1200 && p.Current.Value == (DoubleN)100.0;
        });
    }

    [Fact]
    public void EnergyCommunitySendsItsConsumption()
    {
        Run<EnergyCommunityPortMfc>(PortTypes.EnergyCommunity,
            (p, s) => p.FindConnector((byte)EnergyCommunityPortMfc.Connectors.TotalConsumption).Value = (DoubleN)1250.0,
            (p, s) => Last<EnergyCommunityPortData>(s, ConfigProperties.EnergyCommunityData).TotalConsumption == 1250);
    }
}
