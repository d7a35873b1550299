/*
 * Contract for emitting a trace text together with the object that produced it.
 */
namespace Lorralor.Assemble.Model.Common
{
    public interface IMsgMfc
    {
        void SendTraceMessage(object sender, string strInfo);
    }
}
