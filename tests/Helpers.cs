using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Piattaforma.userControls;
using Xunit;

// The devices' workers, the WinForms controls and the serial stand-ins share state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    /// <summary>A register image: little-endian words, register 0 first.</summary>
    public static string Image(params ushort[] words)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            foreach (ushort word in words) writer.Write(word);
        }
        return path;
    }

    public static modbusFile OpenFile(params ushort[] words)
    {
        var device = new modbusFile { Source = "file://" + Image(words) };
        device.Open();
        return device;
    }

    /// <summary>Pumps the UI messages that the devices' workers post, until the condition holds.</summary>
    public static void Until(Func<bool> condition)
    {
        DateTime end = DateTime.Now.AddSeconds(15);
        while (!condition() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(condition());
    }
}
