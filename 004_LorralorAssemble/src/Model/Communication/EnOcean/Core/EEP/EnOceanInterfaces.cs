/*
 * Declares the EnOcean contracts for reading and writing values and the packet interface hierarchy
 * that parsed telegrams expose. The parse interfaces build up in steps: IParseBase carries sender,
 * destination, radio type and status, IParseData0 adds one data byte, IParseData1 a data flag and
 * IParseData4 three more bytes. IParseDataVLD instead exposes a read-only byte array.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    public interface IEnoceanGetValue
    {
        /// <summary>
        /// AnswerPacket is written fully qualified because its common namespace is not imported by
        /// this file's using directives.
        /// </summary>
        ResultInfo GetValue(EnoceanPortConnector connector, out Lorralor.Assemble.Model.Communication.EnOcean.common.AnswerPacket answer);
        bool IsParsing { get; }
    }

    public interface IEnoceanSetValue
    {
        ResultInfo SetValue(EnoceanPortConnector connector, out Lorralor.Assemble.Model.Communication.EnOcean.common.AnswerPacket answer);
    }
}

namespace Lorralor.Assemble.Model.Communication.EnOcean.common
{
    public interface IBasicPacket
    {
        byte[] ToBytes();
        byte Packettype { get; set; }
    }

    public interface IParseBase : IBasicPacket
    {
        EnoceanId SenderId { get; set; }
        EnoceanRadioTypes RadioType { get; set; }
        EnoceanId DestinationId { get; set; }
        byte Status4Bit { get; set; }
        bool NuState { get; }
        bool T21State { get; }
    }

    public interface IParseData0 : IParseBase, IBasicPacket
    {
        byte Db0 { get; set; }
    }

    public interface IParseData1 : IParseData0, IParseBase, IBasicPacket
    {
        bool IsData { get; }
    }

    /// <summary>
    /// Listing the base interfaces again adds nothing in C#, since the chain through IParseData1
    /// already includes them.
    /// </summary>
    public interface IParseData4 : IParseData1, IParseData0, IParseBase, IBasicPacket
    {
        byte Db1 { get; set; }
        byte Db2 { get; set; }
        byte Db3 { get; set; }
    }

    public interface IParseDataVLD : IParseBase, IBasicPacket
    {
        byte[] UserData { get; }
    }

    public interface IProcessor
    {
        bool Trace { get; set; }
        ResultInfo Connect();
        void StartListen();
        void StopListen();
        void Disconnect();
        bool IsOpen();
        void Run();
        void ResetPortList();
    }

    public interface IRawPacket
    {
        bool ReadHeader(IPackageReader connector);
        bool ReadPayload(IPackageReader connector);
    }
}
