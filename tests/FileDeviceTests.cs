/*
 * Tests the file-backed device: reads and writes clipped at its size, opening a missing file, the
 * polling worker filling the cache and refreshing controls as the state changes, and SaveAs and
 * FirmwareUpgrade pausing and resuming polling.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Piattaforma;
using Piattaforma.Events;
using Piattaforma.Interfaces;
using Piattaforma.modbusControls;
using Piattaforma.userControls;
using Xunit;

public class FileDeviceTests
{
    [Fact]
    public void ImageIsReadAndWrittenClippedAtSize()
    {
        var device = Helpers.OpenFile(1, 2, 3);
        Assert.Equal(state.ONLINE, device.State);
        Assert.Equal(new ushort[] { 1, 2, 3, 0 }, device.ReadHoldingRegisters(1, 0, 4));
        // A two-word write at the last register keeps only the first word; the second falls past
        // Size and reads back as 0.
        ushort last = (ushort)(device.Size - 1);
        device.WriteMultipleRegisters(1, last, new ushort[] { 7, 8 });
        Assert.Equal(new ushort[] { 7, 0 }, device.ReadHoldingRegisters(1, last, 2));
        device.Close();
        Assert.Equal(state.OFFLINE, device.State);

        // A file that does not exist still opens ONLINE and reads as zeros.
        var missing = new modbusFile { Source = "file://" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin") };
        missing.Open();
        Assert.Equal(state.ONLINE, missing.State);
        Assert.Equal(new ushort[3], missing.ReadHoldingRegisters(1, 0, 3));
    }

    [Fact]
    public void PollingFillsCacheRefreshesControlsAndEndsOffline()
    {
        // Register n holds 1000 + n for 117 registers, so the control at Address 40 should read
        // 1040, the cache entry at 19 should hold ten words and the one at 116 the last word.
        ushort[] words = Enumerable.Range(1000, 117).Select(i => (ushort)i).ToArray();
        var device = new modbusFile { Source = "file://" + Helpers.Image(words) };
        var changes = new List<EventState>();
        // The list is locked because state changes can arrive from the worker thread while the
        // test reads it.
        device.StateChanged += (s, e) => { lock (changes) changes.Add((EventState)e); };
        var control = new modbusControl { Device = device, Address = 40 };
        device.Add(control);

        device.StartPolling();
        Helpers.Until(() => control.isRead);
        Assert.Equal(state.POLLING, device.State);
        device.PausePolling();
        Assert.Equal(state.PAUSE, device.State);
        Thread.Sleep(200);
        Assert.Equal(new ushort[] { 1040 }, control.GetData());
        Assert.Equal(utils.sub(words, 19, 10), device.Cache[19].Values);
        Assert.Equal(new ushort[] { 1116 }, device.Cache[116].Values);
        device.ResumePolling();
        Assert.Equal(state.POLLING, device.State);

        // A pause during the wait after a timeout holds.
        device.TimeoutHandler();
        // Pumps for 300 ms into the wait that the timeout starts, then pauses and pumps past it;
        // the state must not go back to POLLING.
        Pump(300);
        device.PausePolling();
        Pump(1000);
        Assert.Equal(state.PAUSE, device.State);

        device.Close();
        Helpers.Until(() => device.IsOffline);
        lock (changes)
        {
            Assert.Equal(state.OFFLINE, changes[0].OldState);
            Assert.Equal(state.ONLINE, changes[0].NewState);
            Assert.Equal(state.OFFLINE, changes.Last().NewState);
        }
    }

    [Fact]
    public void SaveAsWritesTheImageAndReportsProgress()
    {
        var device = Helpers.OpenFile(1, 2);
        device.WriteMultipleRegisters(1, 5, new ushort[] { 0x0A0B });
        bool done = false;
        device.ProgressChanged += (s, e) => done |= ((ProgressChangedEventArgs)e).ProgressPercentage == 100;
        string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");

        device.SaveAs(target);
        Helpers.Until(() => done);
        Assert.Equal("file://" + target, device.Source);
        byte[] saved = File.ReadAllBytes(target);
        Assert.Equal(device.Size * 2, saved.Length);
        // Words are saved little-endian: register 0 gives 1, 0, and the 0x0A0B at register 5 gives
        // 0x0B, 0x0A at bytes 10 and 11. The file is padded to Size words.
        Assert.Equal(new byte[] { 1, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0x0B, 0x0A, 0, 0 }, saved.Take(14));

        // The file worker pauses polling, and resumes it after a failed save and for a named
        // firmware file.
        var changes = new List<state>();
        device.StateChanged += (s, e) => { lock (changes) changes.Add(((EventState)e).NewState); };
        device.StartPolling();
        Helpers.Until(() => device.IsPolling);
        // Saving under a path that is a file fails. The request is made once POLLING is recorded
        // and counts as done once PAUSE and POLLING follow it.
        Helpers.Until(() => Ask(changes, 3, () => device.SaveAs(Path.Combine(target, "x.bin"))));
        Helpers.Until(() => Ask(changes, 5, () => device.FirmwareUpgrade(Path.Combine(Path.GetTempPath(), "fw.etf"))));
        Assert.Equal(new[] { state.POLLING, state.PAUSE, state.POLLING, state.PAUSE, state.POLLING }, changes.ToArray());
        device.Close();
        Helpers.Until(() => device.IsOffline);
    }

    /// <summary>FileWorker drops a request while it finishes the one before: asks again until the request has run.</summary>
    static bool Ask(List<state> changes, int count, Action request)
    {
        lock (changes)
        {
            // A request is made only while exactly count - 2 changes are recorded, so none is
            // repeated once its PAUSE has arrived.
            if (changes.Count == count - 2) request();
            return changes.Count == count;
        }
    }

    static void Pump(int milliseconds)
    {
        DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
        Helpers.Until(() => DateTime.Now >= end);
    }
}
