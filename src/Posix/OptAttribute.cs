/*
 * Declares attributes that describe a command-line interface: option letters and long names,
 * argument and operand names, and help text for properties, plus header, footer and usage text for
 * the options class. Each constructor only stores or joins its inputs. Reading them back is left
 * to code that inspects the annotated properties by reflection.
 */
using System;
using System.Linq;

namespace Posix {

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class OptAttribute : Attribute {
        /// <summary>
        /// Nullable, so a long-only option (string constructor) or the parameterless form is told
        /// apart from one with a short letter.
        /// </summary>
        public readonly char? ShortName;
        public readonly string LongName;
        public OptAttribute () { }


        public OptAttribute (char shortName, string longName) {
            ShortName = shortName;
            LongName = longName;
        }

        public OptAttribute (char shortName)
            : this(shortName, null) {
        }

        public OptAttribute (string longName) {
            LongName = longName;
        }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class OptArgAttribute : Attribute {
        public readonly string Name;
        public OptArgAttribute (string name, params string[] others) {
            // The first name leads, the others follow, and all are joined by commas into one
            // label.
            Name = String.Join(",", name.AsSingle().Concat(others));
        }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class OperandAttribute : Attribute {
        public readonly string Name;
        public OperandAttribute (params string[] operands) {
            // Several operand names become one space-separated label; for example, ("SRC", "DST")
            // gives "SRC DST".
            Name = String.Join(" ", operands);
        }

    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class HelpAttribute : Attribute {
        public string Text;
        public HelpAttribute (params string[] lines) {
            Text = String.Join(Environment.NewLine, lines);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class HelpHeaderAttribute : HelpAttribute {
        public HelpHeaderAttribute (params string[] lines)
            : base(lines) {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class HelpFooterAttribute : HelpAttribute {
        public HelpFooterAttribute (params string[] lines)
            : base(lines) {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class HelpUsageAttribute : HelpAttribute {
        public HelpUsageAttribute (string usage)
            : base(usage) {
        }
    }

}
