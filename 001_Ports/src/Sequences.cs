/// <summary>
/// Holds a sequence type that records an initial state and the managed id of the thread that
/// created it; callers set its public Offset before enumerating it.
/// </summary>
internal static class Sequences {
    internal sealed class ThreadSequence : SequenceBase<int>, ISequenceMarker, ISequenceEnumerator<int>, IEnumerableCore, IEnumeratorCore {
        private int state;
        private int current;
        private int initialThreadId;
        private int offsetValue;
        public int Offset;

        [System.Diagnostics.DebuggerHidden]
        public ThreadSequence(int state) {
            this.state = state;
            initialThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }
    }
}
