namespace Lorralor.Assemble.Model.Compatibility
{
    /// <summary>
    /// A named lock object; callers enter it with MonitorExt.Enter2 and leave it with Monitor.Exit.
    /// </summary>
    public class TraceLockObject
    {
        public string Name;

        public TraceLockObject(string name)
        {
            Name = name;
        }

        public void Enter2(object context)
        {
            MonitorExt.Enter2(this, context);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
