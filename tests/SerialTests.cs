using System;
using System.Diagnostics;
using System.IO;
using Piattaforma;
using Piattaforma.Interfaces;
using Piattaforma.userControls;
using Xunit;

/// <summary>
/// The stand-ins of stubs/ on pseudo-terminals in the test folder: the GSM-01 on COM7, an AT modem
/// on COM8 and a port where nothing answers on COM9.
/// </summary>
public class StandIns : IDisposable
{
    /// <summary>
    /// The stubs folder is four levels above the directory of the test binaries.
    /// </summary>
    static readonly string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

    static void Run(string script, string args)
    {
        var info = new ProcessStartInfo("bash", Path.Combine(stubs, script) + " " + args) { UseShellExecute = false };
        // Each script is waited for, so one has finished before the next starts.
        using (Process process = Process.Start(info)) { process.WaitForExit(); }
    }

    public StandIns()
    {
        Run("start.sh", "gsm01 COM7");
        Run("start.sh", "modem COM8");
        Run("start.sh", "none COM9");
    }

    public void Dispose()
    {
        Run("stop.sh", "COM7");
        Run("stop.sh", "COM8");
        Run("stop.sh", "COM9");
    }
}

public class SerialTests : IClassFixture<StandIns>
{
    [Fact]
    public void Gsm01OpensReadsWritesPollsAndCloses()
    {
        var device = new modbusSerial { Source = "COM7" };
        device.Open();
        Assert.Equal(state.ONLINE, device.State);
        Assert.Equal("STANDIN", utils.Ushorts2Text(device.ReadHoldingRegisters(1, 9, 16)));
        device.WriteMultipleRegisters(1, 200, new ushort[] { 0x1234, 5 });
        Assert.Equal(new ushort[] { 0x1234, 5 }, device.ReadHoldingRegisters(1, 200, 2));

        device.StartPolling();
        // Waits until polling has cached the entry at 116.
        Helpers.Until(() => device.Cache.ContainsKey(116));
        device.PausePolling();
        Assert.Equal("STANDIN", utils.Ushorts2Text(device.Cache[9].Values));
        device.Close();
        Helpers.Until(() => device.IsOffline);
    }

    [Fact]
    public void PortThatCannotBeOpenedLeavesTheDeviceOffline()
    {
        // COM99 is not one of the ports the fixture starts, so opening it fails.
        var device = new modbusSerial { Source = "COM99" };
        string message = null;
        device.ExceptionOccurred += (s, e) => message = ((Piattaforma.Events.EventString)e).Message;
        device.Open();
        Assert.Equal(state.OFFLINE, device.State);
        Assert.NotNull(message);
    }

    [Fact]
    public void WhoIamTellsTheGsm01FromAModem()
    {
        Assert.Equal("GSM01HW101BL101", new modbusSerial { Source = "COM7" }.whoIam());
        Assert.True(utils.isGSM01HW101BL101("COM7"));
        Assert.False(utils.isGSM01HW101BL101("COM8"));
    }

    [Fact]
    public void DevicenameTellsEachKindOfPort()
    {
        // The code paired with each name tells the kind of port: 2 for the GSM-01, 0 for the
        // modem, 3 for a silent port and 4 for one that cannot be opened.
        Assert.Equal(new[] { "GSM01(STANDIN)", "2" }, utils.devicename("COM7"));
        Assert.Equal(new[] { "STANDIN MODEM", "0" }, utils.devicename("COM8"));
        Assert.Equal(new[] { "COM9", "3" }, utils.devicename("COM9"));
        Assert.Equal(new[] { "COM99 (In uso)", "4" }, utils.devicename("COM99"));
    }
}
