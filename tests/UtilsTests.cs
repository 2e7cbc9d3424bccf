/*
 * Unit tests for the utils text, byte and word conversions, and for saving a COM port item to an
 * INI file and loading it back, including repeated saves and lookups under different case.
 */
using System;
using System.IO;
using System.Linq;
using Piattaforma;
using Piattaforma.other;
using Xunit;

public class UtilsTests
{
    [Fact]
    public void ConversionsPackTextAndWords()
    {
        // Characters pack two per word with the first in the low byte, so "ABC" gives 0x4241 and
        // then 0x0043, with a zero high byte padding the odd end.
        Assert.Equal(new ushort[] { 0x4241, 0x0043 }, utils.Text2Ushort("ABC"));
        Assert.Equal("ABC", utils.Ushorts2Text(new ushort[] { 0x4241, 0x0043, 0x4545 }));
        // The FW variant pads at the front instead, so "ABC" gives 0x4100 and then 0x4342.
        Assert.Equal(new ushort[] { 0x4100, 0x4342 }, utils.Text2UshortFW("ABC"));
        Assert.Equal(new ushort[] { 0x4142 }, utils.Text2UshortLH("AB"));
        Assert.Equal("AB", utils.Ushorts2TextLH(new ushort[] { 0x4142 }));
        Assert.Equal(new ushort[] { 0x4241 }, utils.Bytes2Ushorts(new byte[] { 0x41, 0x42, 0x43 }));
        Assert.Equal(new byte[] { 0x41, 0x42 }, utils.Ushorts2Bytes(new ushort[] { 0x4142 }));
        Assert.Equal(new byte[] { 1, 2, 3 }, utils.cat(new byte[] { 1 }, new byte[] { 2, 3 }));
        Assert.Equal(new ushort[] { 2, 3 }, utils.sub(new ushort[] { 1, 2, 3 }, 1, 2));
        // Equal even though the third words differ, so everything after a zero word is expected to
        // be ignored.
        Assert.True(utils.WordsEquals(new ushort[] { 1, 0, 5 }, new ushort[] { 1, 0, 9 }));
        Assert.False(utils.WordsEquals(new ushort[] { 1, 2 }, new ushort[] { 1, 3 }));
    }

    [Fact]
    public void ComItemIsSavedAndLoadedBackThroughAnIniFile()
    {
        string ini = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
        File.WriteAllText(ini, "; porte\r\n[Altro]\r\nportname=COM1\r\n");
        var item = new ListViewItemCom("COM3") { Baudrate = "9600", Slave = "2", Type = "1" };
        item.Save("Dispositivo", ini);
        item.Baudrate = "19200";
        // The second save must overwrite baudrate in place: the last check expects only one
        // baudrate line.
        item.Save("Dispositivo", ini);

        // The section is looked up as "DISPOSITIVO" after being saved as "Dispositivo", so lookup
        // is expected to ignore case.
        var loaded = ListViewItemCom.LoadSettings("DISPOSITIVO", ini);
        Assert.Equal("COM3", loaded.PortName);
        Assert.Equal("19200", loaded.Baudrate);
        Assert.Equal("2", loaded.Slave);
        Assert.Equal(1, loaded.ImageIndex);
        var other = ListViewItemCom.LoadSettings("altro", ini);
        Assert.Equal("COM1", other.PortName);
        // The Altro section has no baudrate key, so 9600 is the value expected when the key is
        // absent.
        Assert.Equal("9600", other.Baudrate);
        Assert.Single(File.ReadAllLines(ini), line => line.StartsWith("baudrate"));
    }
}
