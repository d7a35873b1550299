using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;
using Xunit;

// A schema built from objects, saved and loaded by the project's serializer and started as SchemaMgr does.
internal static class RunningSchema
{
    public static SchemaMfc Load(Action<SchemaMfc> build)
    {
        // The objects are built as the designer builds them, outside the runtime: a logic processor left running by
        // an earlier schema in this host would otherwise run the connectors of half-built ports.
        Processor.LogicProcessor?.Stop();
        SchemaMfc schema = New();
        schema.FunctionBlock.NewGuid();
        build(schema);
        Processor.LogicQueue?.Clear();
        SerializeMfc serializer = new SerializeMfc(true);
        SchemaMfc copy = New();
        copy.InterfacesLoaded += s => copy.InitializeAndConnectComPorts();
        using (MemoryStream stream = new MemoryStream())
        {
            schema.Serialize(serializer, stream);
            stream.Position = 0;
            copy.DeSerialize(serializer, stream);
        }
        Queue(copy);
        copy.Start();
        Settle();
        return copy;
    }

    /// <summary>An empty schema with its function block.</summary>
    public static SchemaMfc New()
    {
        SchemaMfc schema = new SchemaMfc(new PortFactoryMfc());
        schema.FunctionBlock = new FunctionBlockMfc(schema);
        return schema;
    }

    /// <summary>Hands the schema to the logic processor (made once a host), as SchemaMgr does before starting it.</summary>
    public static void Queue(SchemaMfc schema)
    {
        if (Processor.LogicQueue == null)
        {
            Processor.LogicQueue = new LogicItemQueue("Logic");
            Processor.LogicProcessor = new LogicProcessor(Processor.LogicQueue);
        }
        Processor.LogicQueue.Schema = schema;
    }

    /// <summary>Connects the schema's interfaces through open (e.g. a pty pair's InDir), starts the schema, runs test and stops it.</summary>
    public static void Run(SchemaMfc schema, Action<Action> open, Action test)
    {
        Queue(schema);
        open(schema.InitializeAndConnectComPorts);
        schema.Start();
        try
        {
            test();
        }
        finally
        {
            schema.Stop();
            schema.DisconnectComPorts();
        }
    }

    /// <summary>Waits until the logic processor has handled every change made so far.</summary>
    public static void Settle()
    {
        WaitFor(() => Processor.LogicQueue.Count == 0);
        Thread.Sleep(100);
    }

    public static void WaitFor(Func<bool> condition, int seconds = 10)
    {
        for (int i = 0; i < seconds * 20 && !condition(); i++) { Thread.Sleep(50); }
        Assert.True(condition());
    }
}
