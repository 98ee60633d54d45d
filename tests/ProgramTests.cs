using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GNNAV2;
using Xunit;

/// <summary>
/// Runs the window's jobs against the navigator stand-in in a fresh NAVI_DEVICE folder. Needs a
/// display (xvfb-run).
/// </summary>
public class ProgramTests : IDisposable
{
    readonly string navi = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly MultiportFirmwareUpdate.Main main;
    int errors;

    /// <summary>
    /// NAVI_DEVICE is set before the window is built, because the first test expects the navigator
    /// to be found already.
    /// </summary>
    public ProgramTests()
    {
        Directory.CreateDirectory(navi);
        Environment.SetEnvironmentVariable("NAVI_DEVICE", navi);
        main = new MultiportFirmwareUpdate.Main();
        // BeginInvoke needs the window's handle; the error box is counted instead of shown.
        Assert.NotEqual(IntPtr.Zero, main.Handle);
        Set("ErrorShowDelegate", Delegate.CreateDelegate(Field("ErrorShowDelegate").FieldType, this, "CountError"));
    }

    void CountError()
    {
        errors++;
    }

    public void Dispose()
    {
        // Disconnect runs first, while the window still exists.
        Call("DisconnectRevDev");
        main.Dispose();
    }

    static FieldInfo Field(string name)
    {
        return typeof(MultiportFirmwareUpdate.Main).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
    }

    object Get(string name)
    {
        return Field(name).GetValue(main);
    }

    void Set(string name, object value)
    {
        Field(name).SetValue(main, value);
    }

    object Call(string name, params object[] args)
    {
        return typeof(MultiportFirmwareUpdate.Main).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(main, args);
    }

    object RefDev(string name)
    {
        object para = Get("refDevData");
        return para.GetType().GetField(name).GetValue(para);
    }

    /// <summary>
    /// Runs the queued BeginInvoke calls and returns how many error boxes they showed.
    /// </summary>
    int Errors()
    {
        Application.DoEvents();
        return errors;
    }

    string Temp(string name, byte[] data)
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + name);
        File.WriteAllBytes(path, data);
        return path;
    }

    static byte[] Random(int length)
    {
        byte[] data = new byte[length];
        // Seeding with the length makes the data repeat for each size.
        new Random(length).NextBytes(data);
        return data;
    }

    void Connect()
    {
        Assert.True((bool)Call("ConnectRefDev"));
        FIFOStream stream = (FIFOStream)RefDev("stream");
        // The timeout is long because a whole transfer answers through this stream.
        stream.ReadTimeout = 25000;
        Set("SendPort", stream);
        // Jobs need patchStatus from this check; the timeout test sets patchStatus directly
        // instead.
        Call("CheckPatchVersion");
    }

    [Fact]
    public void Start_ShowsTheFourTabs_AndFindsTheNavigator()
    {
        TabControl tabs = (TabControl)Get("tabControl1");
        Assert.Equal(new[] { "地点データ", "コースデータ", "ファームウェア", "バージョン情報" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
        Assert.NotNull(main.Icon);
        Assert.True((bool)Get("deviceExist"));
    }

    [Fact]
    public void Connect_WithoutNavigator_ShowsError()
    {
        // Without the folder, the navigator counts as absent.
        Directory.Delete(navi);
        Assert.False((bool)Call("ConnectRefDev"));
        Assert.Equal(1, Errors());
    }

    [Fact]
    public void Connection_AnswersThroughItsReader_AndUnpluggingDropsIt()
    {
        Assert.True((bool)Call("ConnectRefDev"));
        // The pump must not keep the program running once the window has closed.
        Assert.True(((Thread)RefDev("usbDevThread")).IsBackground);
        FIFOStream reader = (FIFOStream)RefDev("stream");
        reader.ReadTimeout = 5000;
        reader.SendCmd("VER\r\n");
        Assert.StartsWith("VER ", Encoding.ASCII.GetString(reader.ReadLine()));
        Directory.Delete(navi);
        // 0x0219 is WM_DEVICECHANGE, the message Windows sends when a device is plugged in or
        // removed.
        Message change = Message.Create(main.Handle, 0x0219, IntPtr.Zero, IntPtr.Zero);
        // WndProc is protected, so it is called through reflection.
        typeof(MultiportFirmwareUpdate.Main).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(main, new object[] { change });
        Assert.False((bool)Get("deviceCon"));
    }

    [Fact]
    public void Export_WritesThePointsToANewCsvBesideTheProgram()
    {
        File.WriteAllText(Path.Combine(navi, "points.csv"), "35.1,139.2,A\n35.3,139.4,B\r\n35.5,139.6,C\n");
        // Files already present are noted so the new export can be found by difference.
        string[] before = Directory.GetFiles(Application.StartupPath, "*.csv");
        Call("buttonUpdata_Click", null, EventArgs.Empty);
        ((Thread)RefDev("DevThread")).Join();
        string csv = Directory.GetFiles(Application.StartupPath, "*.csv").Except(before).Single();
        // Input lines end in a mix of \n and \r\n, and each one must come out as its own line.
        Assert.Equal(new[] { "35.1,139.2,A", "35.3,139.4,B", "35.5,139.6,C" }, File.ReadAllLines(csv));
        File.Delete(csv);
        Assert.Equal(0, Errors());
    }

    [Fact]
    public void CourseData_IsStoredInTheNavigatorUnderItsName()
    {
        byte[] data = Random(5000);
        string path = Temp("course.yzip", data);
        Connect();
        Set("gtaType", 2);
        Set("filePath", path);
        Call("GtadownThread");
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(navi, Path.GetFileName(path))));
        Assert.Equal(0, Errors());
    }

    [Fact]
    public void Sender_SendsAgainOnNak_AndFailsOnCan()
    {
        FIFOStream port = new FIFOStream(1024, DevConfigs.ReceiverBrand.HD);
        // The answers are NAK, ACK, CAN. The first frame is sent twice (NAK, then ACK) and
        // succeeds; the second gets CAN and fails, so three sends in all.
        Queue<byte> answers = new Queue<byte>(new byte[] { 0x15, 0x06, 0x18 });
        int sent = 0;
        // Each send is answered at once by writing a reply byte into the stream the sender reads.
        port.SendCommandEvent += (buf, offset, count) => { sent++; port.WriteByte(answers.Dequeue()); };
        Set("SendPort", port);
        Assert.True((bool)Call("ModemFrame", new byte[] { 0x04 }));
        Assert.Equal(2, sent);
        Assert.False((bool)Call("ModemFrame", new byte[] { 0x04 }));
        Assert.Equal(3, sent);
    }

    [Fact]
    public void Sender_TimeoutFailsTheCourseDataJob()
    {
        FIFOStream silent = new FIFOStream(1024, DevConfigs.ReceiverBrand.HD);
        // A short timeout makes the silent port fail quickly.
        silent.ReadTimeout = 200;
        Set("SendPort", silent);
        Set("patchStatus", true);
        Set("filePath", Temp("course.yzip", Random(3000)));
        Call("GtadownThread");
        Assert.Equal(1, Errors());
        // A failed job stores nothing in the navigator.
        Assert.Empty(Directory.GetFiles(navi));
    }

    [Fact]
    public void Firmware_IsUnpackedAndSentToTheBootLoader()
    {
        byte[] image = Random(5000);
        string packed = Temp("fw.cyfm", new byte[0]);
        Assert.True((bool)Call("GZipCompress", Temp("fw.img", image), packed, new byte[] { 1, 2, 3 }));
        Call("usbIntoBootTwo");
        // After usbIntoBootTwo the version check fails until firmware has been sent.
        Assert.False((bool)Call("CheckUsbVersion"));
        Set("filePath", packed);
        // The packed file is only read: it may be read-only, or open for reading elsewhere.
        using (new FileStream(packed, FileMode.Open, FileAccess.Read, FileShare.Read))
            Call("FirmwareThread");
        // The stored name is the packed file's name without its extension, plus .bin.
        Assert.Equal(image, File.ReadAllBytes(Path.Combine(navi, Path.GetFileNameWithoutExtension(packed) + ".bin")));
        Assert.True((bool)Call("CheckUsbVersion"));
        Assert.Equal(0, Errors());
    }

    [Fact]
    public void Firmware_NotPackedOrCorrupt_ShowsErrorAndStoresNothing()
    {
        Set("filePath", Temp("bad.cyfm", Encoding.ASCII.GetBytes("not a firmware")));
        Call("FirmwareThread");
        // A fixed four-byte start followed by random data must also be rejected, as a second
        // error.
        Set("filePath", Temp("corrupt.cyfm", new byte[] { 0x0A, 0x11, 0, 0 }.Concat(Random(3000)).ToArray()));
        Call("FirmwareThread");
        Assert.Equal(2, Errors());
        Assert.Empty(Directory.GetFiles(navi));
        // Boot mode was never entered here, so the version check still passes.
        Assert.True((bool)Call("CheckUsbVersion"));
    }
}
