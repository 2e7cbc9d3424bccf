/*
 * Wraps one ListViewItem as EventArgs so an event can pass it on; the item is fixed at
 * construction.
 */
using System;
using System.Windows.Forms;

namespace Piattaforma.Events {
    public class EventItem:System.EventArgs {

        private ListViewItem _item;

        public EventItem(ListViewItem item) {
            _item = item;
        }

        public ListViewItem Item {
            get { return _item; }
        }

    }
}
