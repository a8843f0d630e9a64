/*
 * Pairs option metadata with a property on a host object, and reads or writes its Opt value
 * through reflection.
 */
using System;
using System.Reflection;

namespace Posix {

    class Property {

        public bool IsOperand { get; set; }
        public bool HasArg { get; set; }
        public object Host { get; set; }
        public char? Flag { get; set; }
        public string Name { get; set; }
        public string ArgName { get; set; }
        public string Help { get; set; }
        public PropertyInfo Accessor { get; set; }


        public Opt Value {
            get {
                return (Opt)Accessor.GetValue(Host, null);
            }
            set {
                Accessor.SetValue(Host, value, null);
            }
        }

        public void Reset () {
            // Stores a fresh instance of the property's declared type, or null if that type does
            // not derive from Opt.
            Value = Activator.CreateInstance(Accessor.PropertyType) as Opt;
        }
    }
}
