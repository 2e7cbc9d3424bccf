using System;

namespace Piattaforma.Events {
    /// <summary>
    /// Event payload carrying a message.
    /// </summary>
    public class EventString:System.EventArgs {

        private string _message;

        public EventString(string message) {
            _message = message;
        }

        public string Message {
            get { return _message; }
        }

    }
}
