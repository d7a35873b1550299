/*
 * Abstract base for DALI line connections: it stores the communication interface for subclasses
 * and leaves connecting, open state, and per-line command reads and writes to them.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.Dali
{
    public abstract class ConnectDaliBase
    {
        protected CommunicationInterface _comInterface;
        /// <summary>
        /// Each connection instance gets its own lock object, created with a fixed label.
        /// </summary>
        protected TraceLockObject _lockObject = new TraceLockObject(obf.zs(1204821013));

        public ConnectDaliBase(CommunicationInterface ci)
        {
            this._comInterface = ci;
        }

        public abstract void Connect();

        public abstract void Disconnect();

        public abstract bool IsOpen();

        public abstract DoubleN Read(byte daliLine, DaliCommand command, bool trace);

        public abstract bool Write(byte daliLine, DaliCommand command, bool trace);
    }
}
