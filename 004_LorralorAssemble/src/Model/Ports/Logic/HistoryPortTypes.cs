/*
 * History port kinds numbered 0 to 5, from Local through Obsolate.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum HistoryPortTypes : byte { Local, RemoteOut, RemoteIn, LiveData, Unconfigured, Obsolate }
}
