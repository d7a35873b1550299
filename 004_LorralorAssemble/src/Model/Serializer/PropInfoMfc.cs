using System;
using System.Reflection;

namespace Lorralor.Assemble.Model.Serializer
{
    /// <summary>
    /// A property given by its getter and setter methods.
    /// </summary>
    public class PropInfoMfc
    {
        private readonly MethodInfo _getter;
        private readonly MethodInfo _setter;

        public PropInfoMfc(MethodInfo getter, MethodInfo setter)
        {
            _getter = getter;
            _setter = setter;
        }

        public string Name
        {
            get { return _getter.Name.Substring(4); }
        }

        public Type PropertyType
        {
            get { return _getter.ReturnType; }
        }

        public object GetValue(object obj)
        {
            return _getter.Invoke(obj, null);
        }

        public void SetValue(object obj, object value)
        {
            _setter.Invoke(obj, new object[] { value });
        }
    }
}
