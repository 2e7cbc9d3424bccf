/*
 * Checks the modbus controls against file devices: where a control in a panel reads and writes,
 * how Frequency, Pause and failed reads gate updates, how a switch draws its bit, how the form
 * shows device events, and how addresses pass through a panel and a TabPage.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Piattaforma.Interfaces;
using Piattaforma.modbusControls;
using Xunit;

public class ControlTests
{
    [Fact]
    public void ControlInPanelReadsAtPanelAddressFromDeviceOrCacheAndSavesBack()
    {
        // Register 104 is where the control reads: the panel's Offset 0 plus its Address 100 gives
        // the control an Offset of 100, and the control's own Address 4 is added to that.
        ushort[] words = new ushort[105];
        words[104] = 0x1234;
        var device = Helpers.OpenFile(words);
        var panel = new modbusPanel { Address = 100 };
        var control = new modbusControl { Address = 4 };
        panel.Controls.Add(control);
        panel.Device = device;

        control.UpdateGui();
        Assert.True(control.isRead);
        Assert.Equal(new ushort[] { 0x1234 }, control.GetData());

        // The test expects the panel's Cache setting to reach its control, so the next update
        // takes 7 from the cache entry at 104 instead of 0x1234 from the image.
        panel.Cache = true;
        device.Cache.Add(104, new ushort[] { 7 });
        control.UpdateGui();
        Assert.Equal(new ushort[] { 7 }, control.GetData());
        control.SaveData();
        Assert.Equal(new ushort[] { 7 }, device.ReadHoldingRegisters(1, 104, 1));
    }

    [Fact]
    public void FrequencyPauseAndFailedReadsDecideWhatAnUpdateReads()
    {
        var device = Helpers.OpenFile(1);
        var control = new modbusControl { Device = device, Frequency = Frequency.UNA_VOLTA };
        // Under UNA_VOLTA the first update reads 1, and the second is skipped because a read has
        // already happened, so the 2 written between them is not seen.
        control.UpdateGui();
        device.WriteMultipleRegisters(1, 0, new ushort[] { 2 });
        control.UpdateGui();
        Assert.Equal(new ushort[] { 1 }, control.GetData());

        control.Reset();
        Assert.False(control.isRead);
        Assert.Equal(new ushort[] { 0 }, control.GetData());
        // After Reset the counter is 0 again, so UNO_SU_2 reads on this update (2), skips the next
        // one (counter 1) and reads 3 on the third (counter 2).
        control.Frequency = Frequency.UNO_SU_2;
        control.UpdateGui();
        device.WriteMultipleRegisters(1, 0, new ushort[] { 3 });
        control.UpdateGui();
        Assert.Equal(new ushort[] { 2 }, control.GetData());
        control.UpdateGui();
        Assert.Equal(new ushort[] { 3 }, control.GetData());

        control.Frequency = Frequency.REALTIME;
        control.Pause = true;
        device.WriteMultipleRegisters(1, 0, new ushort[] { 4 });
        control.UpdateGui();
        Assert.Equal(new ushort[] { 3 }, control.GetData());

        control.Pause = false;
        // Reads from the closed file device fail; UpdateGui catches the failure and the 3 remains.
        device.Close();
        control.UpdateGui();
        Assert.Equal(new ushort[] { 3 }, control.GetData());
    }

    static Color Contact(modbusSwitch s)
    {
        // The colour at pixel (8, 8) of the image in the switch's first child PictureBox stands
        // for the contact that is drawn.
        return ((Bitmap)((PictureBox)s.Controls[0]).Image).GetPixel(8, 8);
    }

    /// <summary>A TabControl that takes part in the addressing, as a modbusPanel's grandparent through a TabPage.</summary>
    class modbusTabs : TabControl, IModbusControl
    {
        public IModbusDevice Device { get; set; }
        public ushort Offset { get; set; }
        public ushort Address { get; set; }
        public ushort Words { get; set; }
        public bool Cache { get; set; }
        public Frequency Frequency { get; set; }
        public AddressType Addressing { get; set; }
        public bool Pause { get; set; }
        public bool isRead { get { return true; } }
        public ushort[] ReadData() { return null; }
        public ushort[] GetData() { return null; }
        public void SaveData() { }
        public void UpdateGui() { }
        public void Reset() { }
    }

    [Fact]
    public void SwitchShowsTheClosedContactForItsSetBit()
    {
        // The image holds 4, binary 100, so bit 2 is set and bit 1 is clear; the switch's colour
        // before any read is taken as the open contact.
        var device = Helpers.OpenFile(4);
        var on = new modbusSwitch { Device = device, Bit = 2 };
        var off = new modbusSwitch { Device = device, Bit = 1 };
        Color open = Contact(off);
        on.UpdateGui();
        off.UpdateGui();
        Assert.Equal(open, Contact(off));
        Assert.NotEqual(open, Contact(on));
        on.Reset();
        Assert.Equal(open, Contact(on));
    }

    [Fact]
    public void FormShowsStateProgressAndErrorsAndResetsOnOffline()
    {
        var device = Helpers.OpenFile(5);
        var form = new modbusForm();
        var control = new modbusControl();
        form.Controls.Add(control);
        form.Device = device;

        device.StartPolling();
        Helpers.Until(() => form.statusLabel1.Text == "POLLING");
        device.fireProgressChanged(new ProgressChangedEventArgs(40, null));
        Assert.Equal(40, form.toolStripProgressBar1.Value);
        Assert.Equal("40 %", form.statusLabel1.Text);
        device.Error("guasto");
        Assert.Equal("guasto", form.statusLabel1.Text);
        Assert.Equal(Color.Red, form.statusLabel1.ForeColor);

        // Raised on another thread, progress and errors still change the shown form on its own.
        form.Show();
        int ui = Thread.CurrentThread.ManagedThreadId;
        bool elsewhere = false;
        // Flags any text change made off the test thread; it stays false only if the form moves
        // the worker's updates onto its own thread.
        EventHandler check = (s, e) => elsewhere |= Thread.CurrentThread.ManagedThreadId != ui;
        form.TextChanged += check;
        form.statusLabel1.TextChanged += check;
        var worker = Task.Run(() => { device.fireProgressChanged(new ProgressChangedEventArgs(60, "Salvataggio")); device.Error("timeout"); });
        // Until keeps pumping messages, so updates that the worker posts to the form's thread run
        // while it waits.
        Helpers.Until(() => worker.IsCompleted);
        Assert.Equal("Salvataggio", form.Text);
        Assert.Equal("timeout", form.statusLabel1.Text);
        Assert.False(elsewhere);

        control.UpdateGui();
        Assert.True(form.isRead);
        device.Close();
        Assert.Equal("OFFLINE", form.statusLabel1.Text);
        Assert.False(control.isRead);
    }

    [Fact]
    public void PanelSumsWordsAndReadAndPassesItsAddressThroughATabPage()
    {
        // The tabs' Offset 1 plus Address 2 gives inner an Offset of 3, and b gets 3 + 2 = 5, so b
        // reads registers 7 to 9: 8 and 9, then 0 past the nine-word image. Inner's Words is 1 +
        // 3.
        var device = Helpers.OpenFile(1, 2, 3, 4, 5, 6, 7, 8, 9);
        var tabs = new modbusTabs { Offset = 1, Address = 2 };
        tabs.TabPages.Add(new TabPage());
        var inner = new modbusPanel { Address = 2 };
        tabs.TabPages[0].Controls.Add(inner);
        var a = new modbusControl { Address = 1 };
        var b = new modbusControl { Address = 2, Words = 3 };
        inner.Controls.Add(a);
        inner.Controls.Add(b);
        inner.Device = device;

        Assert.Equal(3, inner.Offset);
        Assert.Equal(5, b.Offset);
        Assert.Equal(4, inner.Words);
        a.UpdateGui();
        Assert.False(inner.isRead);
        inner.UpdateGui();
        Assert.True(inner.isRead);
        Assert.Equal(new ushort[] { 8, 9, 0 }, b.GetData());
    }
}
