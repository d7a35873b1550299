/*
 * Holds one shared LogicItemQueue and one LogicProcessor in static fields for the whole process;
 * nothing here creates them, so they read as null until set.
 */
using Lorralor.Assemble.View.Schema;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Common
{
    public static class Processor
    {
        static LogicItemQueue _LogicQueue;
        static LogicProcessor _LogicProcessor;
        public static LogicItemQueue LogicQueue
        {
            get => _LogicQueue;
            set => _LogicQueue = value;
        }
        public static LogicProcessor LogicProcessor
        {
            get => _LogicProcessor;
            set => _LogicProcessor = value;
        }
    }
}
