/*
 * Holders for parsed option state: an on flag, an optional string value, and an array whose getter
 * never returns null.
 */
namespace Posix {
    class Opt {
        public bool On { get; set; }
    }

    class OptArg : Opt {
        public string Value { get; set; }
    }

    class OptArgArray : OptArg {
        private string[] items = null;
        public string[] Items {
            get { return items ?? (items = new string[0]); }
            set { items = value; }
        }
    }
}
