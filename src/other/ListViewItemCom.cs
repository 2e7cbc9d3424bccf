/*
 * A list-view row for a serial port that keeps name, baud rate, slave, type and group in named
 * subitems, which its properties read and write by key. Rows are built from a port name with fixed
 * defaults, or from an INI section through LoadSettings or Load, and Save writes them back under
 * the same keys.
 */
using System;
using System.Windows.Forms;

namespace Piattaforma.other
{
    // ListViewItem che tipicamente raccoglie i parametri della porta com.

    public class ListViewItemCom : ListViewItem
    {
        #region constructors and initializers

        public ListViewItemCom()
        {
            ListViewSubItem Item;
            
            // Subitems follow the item's own text column in this order; the properties find them
            // by name, not by position.
            Item = new ListViewSubItem();
            Item.Name = "portname";
            this.SubItems.Add(Item);

            Item = new ListViewSubItem();
            Item.Name = "baudrate";
            this.SubItems.Add(Item);

            Item = new ListViewSubItem();
            Item.Name = "slave";
            this.SubItems.Add(Item);

            Item = new ListViewSubItem();
            Item.Name = "type";
            this.SubItems.Add(Item);

            Item = new ListViewSubItem();
            Item.Name = "group";
            this.SubItems.Add(Item);
        }
        
        public ListViewItemCom(string text) : this()
        {
            this.Text = text;
            this.PortName = text;
            this.Name = this.PortName;
            // Defaults for a row built from a port name: 115200 baud, slave 1, type 3, image 0.
            this.Baudrate = "115200";
            this.Slave = "1";
            this.Type = "3";
            this.ImageIndex = 0;
        }

        #endregion

        #region accessors

        public string PortName
        {
            get { return this.SubItems["portname"].Text; }
            set { this.SubItems["portname"].Text = value; }
        }

        public string Baudrate
        {
            get { return this.SubItems["baudrate"].Text; }
            // Null is stored as an empty string; PortName and Type pass their values through
            // unchanged.
            set { this.SubItems["baudrate"].Text = value == null ? "" : value; }
        }

        public string Slave
        {
            get { return this.SubItems["slave"].Text; }
            set { this.SubItems["slave"].Text = value == null ? "" : value; }
        }

        public string Type
        {
            get { return this.SubItems["type"].Text; }
            set { this.SubItems["type"].Text = value; }
        }

        #endregion

        #region loaders and savers

        public static ListViewItemCom LoadSettings(string section, string filename)
        {
            ListViewItemCom item = new ListViewItemCom();
            // Missing keys fall back to the defaults given: no name or port, 9600 baud, slave 1,
            // type 0.
            item.Text = INI.LeggiParagrafo(section, "name", "", filename);
            item.PortName = INI.LeggiParagrafo(section, "portname", "", filename);
            item.Name = item.PortName;
            item.Baudrate = INI.LeggiParagrafo(section, "baudrate", "9600", filename);
            item.Slave = INI.LeggiParagrafo(section, "slave", "1", filename);
            item.Type = INI.LeggiParagrafo(section, "type", "0", filename);
            // The image index is the type number; an empty type gives 0 and a non-numeric one
            // makes int.Parse throw FormatException.
            item.ImageIndex = (item.Type == "") ? 0 : int.Parse(item.Type);
            return item;
        }

        /// <summary>
        /// Applies the same reads and defaults as LoadSettings, but to this existing item instead
        /// of a new one.
        /// </summary>
        public void Load(string section, string filename)
        {
            Text = INI.LeggiParagrafo(section, "name", "", filename);
            PortName = INI.LeggiParagrafo(section, "portname", "", filename);
            Name = PortName;
            Baudrate = INI.LeggiParagrafo(section, "baudrate", "9600", filename);
            Slave = INI.LeggiParagrafo(section, "slave", "1", filename);
            Type = INI.LeggiParagrafo(section, "type", "0", filename);
            ImageIndex = (Type == "") ? 0 : int.Parse(Type);
        }

        public void Save(string section, string filename)
        {
            INI.ScriviParagrafo(section, "name", Text, filename);
            INI.ScriviParagrafo(section, "portname", PortName, filename);
            INI.ScriviParagrafo(section, "baudrate", Baudrate == null ? "" : Baudrate, filename);
            INI.ScriviParagrafo(section, "slave", Slave == null ? "" : Slave, filename);
            INI.ScriviParagrafo(section, "type", Type, filename);
            // The group key stores the header of the ListView group the item belongs to, not the
            // group subitem, and is empty when the item is ungrouped.
            INI.ScriviParagrafo(section, "group", Group != null ? Group.Header : "", filename);
        }

        #endregion
    }


}
