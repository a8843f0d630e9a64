/*
 * Exception types for command-line handling; InvalidUsageException derives from PromptException,
 * so a handler that catches the base also receives usage errors.
 */
using System;

namespace Posix {
    class PromptException : Exception {
        public PromptException (string msg) : base(msg) { }
        public PromptException (string msg, Exception ex) : base(msg, ex) { }
    }

    class InvalidUsageException : PromptException {
        public InvalidUsageException (string msg) : base(msg) { }
        public InvalidUsageException (string msg, Exception ex) : base(msg, ex) { }
    }
}
