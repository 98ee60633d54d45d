using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using GNNAV2;
using Main;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Tests run one at a time, and each one builds its own temp folder.
/// </summary>
public class LibraryTests
{
    static string TempFolder()
    {
        // A random name keeps separate runs from sharing or overwriting files.
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void RecordedFile_GivesEveryLineToEachReader_AndLogsTheBytes()
    {
        string folder = TempFolder();
        string[] lines = { "$GPGGA,1", "$GPRMC,2", "$GPGSV,3" };
        File.WriteAllText(folder + "/rec.nmea", string.Join("\r\n", lines) + "\r\n");
        SyncStream source = new SyncStream(new FileInfo(folder + "/rec.nmea"), DevConfigs.ReceiverBrand.HD);
        source.LogPath = folder + "/log.bin";
        Assert.True(source.Open());
        // Each GetReadBuffer call returns its own reader, and every reader must receive every
        // line.
        FIFOStream first = source.GetReadBuffer(), second = source.GetReadBuffer();
        foreach (FIFOStream reader in new[] { first, second })
        {
            // The timeout makes a missing line fail the test instead of blocking forever.
            reader.ReadTimeout = 5000;
            foreach (string line in lines)
                Assert.Equal(line, Encoding.ASCII.GetString(reader.ReadLine()));
            // Once the recording is used up, ReadLine returns null rather than waiting.
            Assert.Null(reader.ReadLine());
        }
        source.Dispose();
        // The log must match the recording byte for byte, line endings included, and is checked
        // only after Dispose.
        Assert.Equal(File.ReadAllBytes(folder + "/rec.nmea"), File.ReadAllBytes(folder + "/log.bin"));
    }

    [Fact]
    public void ReadByte_WithoutTimeout_ReturnsEndOnceTheWriterEnds()
    {
        FIFOStream reader = new FIFOStream(16, DevConfigs.ReceiverBrand.HD);
        int result = 0;
        // A background thread cannot keep the test process alive if ReadByte never returns.
        Thread read = new Thread(() => result = reader.ReadByte()) { IsBackground = true };
        read.Start();
        // The pause lets the reader block on the empty buffer before the writer ends.
        Thread.Sleep(100);
        reader.EndWrite();
        // Join fails after 5 s if EndWrite did not wake the blocked reader.
        Assert.True(read.Join(5000));
        Assert.Equal(-1, result);
    }

    [Fact]
    public void Open_FailsForAMissingPortOrFile()
    {
        SyncStream com = new SyncStream("/dev/no-such-port", DevConfigs.ReceiverBrand.HD);
        com.CheckComStatus(true);
        Assert.False(com.Open());
        Assert.False(new SyncStream(new FileInfo("/no/such/file"), DevConfigs.ReceiverBrand.HD).Open());
    }

    [Fact]
    public void ComPort_ReadsLines_SendsCommands_AndSetsTheBaudRate()
    {
        string folder = TempFolder();
        // socat links two pseudo-terminals, so bytes written to one end are read from the other.
        Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + folder + "/app pty,raw,echo=0,link=" + folder + "/peer");
        try
        {
            // This waits up to 5 s (50 × 100 ms) for socat to create the links.
            for (int i = 0; i < 50 && !File.Exists(folder + "/peer"); i++)
                Thread.Sleep(100);
            SyncStream port = new SyncStream(folder + "/app", DevConfigs.ReceiverBrand.HD);
            port.CheckComStatus(true);
            port.BaudRate = 115200;
            Assert.True(port.Open());
            FIFOStream reader = port.GetReadBuffer();
            reader.ReadTimeout = 5000;
            // A buffer size of 1 sends each write to the terminal at once instead of holding it.
            using (FileStream peer = new FileStream(folder + "/peer", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
            {
                byte[] line = Encoding.ASCII.GetBytes("$GPGGA,peer\r\n");
                peer.Write(line, 0, line.Length);
                Assert.Equal("$GPGGA,peer", Encoding.ASCII.GetString(reader.ReadLine()));
                reader.SendCmd("CMD\r\n");
                byte[] command = new byte[5];
                // Read may return fewer bytes than asked for, so the loop runs until all five have
                // arrived.
                for (int got = 0; got < command.Length; )
                    got += peer.Read(command, got, command.Length - got);
                Assert.Equal("CMD\r\n", Encoding.ASCII.GetString(command));
            }
            // The baud rate is changed on the already open port, and stty reads the speed the
            // terminal really has.
            port.BaudRate = 9600;
            Process stty = Process.Start(new ProcessStartInfo("stty", "-F " + folder + "/app") { RedirectStandardOutput = true, UseShellExecute = false });
            Assert.Contains("speed 9600 baud", stty.StandardOutput.ReadToEnd());
            port.Dispose();
        }
        finally
        {
            // The finally block stops socat even when an assertion fails.
            socat.Kill();
        }
    }

    [Fact]
    public unsafe void ConfigWrappers_TagTheirType_NameTheBrand_AndRelease()
    {
        using (ComConfigsWrapper com = new ComConfigsWrapper())
            Assert.Equal(DevConfigs.ReceiverType.Com, com.devConfigs->rcvrType);
        using (UsbConfigsWrapper usb = new UsbConfigsWrapper())
            Assert.Equal(DevConfigs.ReceiverType.Usb, usb.devConfigs->rcvrType);
        using (LogConfigsWrapper log = new LogConfigsWrapper())
        {
            Assert.Equal(DevConfigs.ReceiverType.Log, log.devConfigs->rcvrType);
            log.devConfigs->rcvrbrand = DevConfigs.ReceiverBrand.HD;
            Assert.Equal("HD", log.GetBrandName());
            log.devConfigs->rcvrbrand = DevConfigs.ReceiverBrand.VCom;
            Assert.Equal("V-Com", log.GetBrandName());
            log.devConfigs->rcvrbrand = DevConfigs.ReceiverBrand.Ublox;
            // A brand without a display name gives null.
            Assert.Null(log.GetBrandName());
        }
    }

    [Fact]
    public unsafe void Dispose_ReleasesEachNativeObjectOnce()
    {
        Com_Port com = new Com_Port();
        Usb_Port usb = new Usb_Port();
        ComConfigsWrapper comConfigs = new ComConfigsWrapper();
        UsbConfigsWrapper usbConfigs = new UsbConfigsWrapper();
        LogConfigsWrapper logConfigs = new LogConfigsWrapper();
        foreach (IDisposable owner in new IDisposable[] { com, usb, comConfigs, usbConfigs, logConfigs })
            owner.Dispose();
        Assert.True(com.dllHandle == null && usb.dllHandle == null);
        Assert.True(comConfigs.devConfigs == null && comConfigs.comConfigs == null);
        Assert.True(usbConfigs.devConfigs == null && usbConfigs.usbConfigs == null);
        Assert.True(logConfigs.devConfigs == null && logConfigs.logConfigs == null);
        // A second Dispose must do nothing, because the native pointers are already null.
        foreach (IDisposable owner in new IDisposable[] { com, usb, comConfigs, usbConfigs, logConfigs })
            owner.Dispose();
    }
}
