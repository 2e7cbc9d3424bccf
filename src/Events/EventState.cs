using System;
using Piattaforma.Interfaces;

namespace Piattaforma.Events {
    /// <summary>
    /// Event payload carrying the old and the new state of a device.
    /// </summary>
    public class EventState:System.EventArgs {

        private state _old;
        private state _new;

        public EventState(state old, state status) {
            _old = old;
            _new = status;
        }

        public state OldState {
            get { return _old; }
        }

        public state NewState {
            get { return _new; }
        }

    }
}
