/*
 * SyncStream pulls bytes from one source (a COM port, a USB device or a recorded file) and copies
 * each chunk to every FIFOStream reader it has handed out, to the optional log writer bw, and to
 * BridgeStream. Readers ask for data through their LowBuffer or usbLowBuffer events, which call
 * FillBuffer or usbFillBuffer. Those read into the shared readBuf, at most as much as the fullest
 * reader can still take, and PassOn then fans the bytes out. Open picks COM if
 * CheckComStatus(true) was called first, else the file if one was given, else USB. Close ends
 * every reader's writes, and Dispose also detaches the readers and frees both native interfaces.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using GNNAV2;

public partial class SyncStream : IDisposable
{
	/// <summary>
	/// Sizes readBuf, each reader's FIFO and the log file's write buffer alike.
	/// </summary>
	private static int BufferSize = 1024 * 64;

	private FileStream MyFile;
	private string FullFilePath;
	private DevConfigs.ReceiverBrand brand;

	private byte[] readBuf;

	private FIFOStream[] StreamArr;

	private Mutex FillBufferMut;
	private Mutex usbFillBufferMut;

	private readonly Usb_Port UsbInterface = new Usb_Port();
	private unsafe void* UsbhPort = null;
	/// <summary>
	/// Set in the constructor to the same unmanaged ANSI string as ComName, so COM and USB use one
	/// name.
	/// </summary>
	private unsafe sbyte* UsbConName = null;
	private bool usbExist = false;

	private readonly Com_Port ComInterface = new Com_Port();
	private unsafe void* ComhPort;
	private bool comExist = false;
	private int mBaudRate;
	private unsafe sbyte* ComName = null;
	private int mReadTimeout;
	private int mWriteTimeout;

	/// <summary>
	/// A source on a COM port name (selected with CheckComStatus(true)) or a USB connection name.
	/// Its readers parse binary frames of the given brand.
	/// </summary>
	public unsafe SyncStream(string PortName, DevConfigs.ReceiverBrand Brand)
	{
		brand = Brand;
		StreamArr = new FIFOStream[0];
		readBuf = new byte[BufferSize];
		FillBufferMut = new Mutex();
		usbFillBufferMut = new Mutex();
		// Default baud rate from the configuration list; it is only reported or applied when
		// comExist is true.
		mBaudRate = Main.ComConfigsWrapper.Baudlist[Main.ComConfigsWrapper.BaudlistDefaultIndex];
		// With the file constructor PortName is null, which yields a null pointer here.
		ComName = (sbyte*)Marshal.StringToHGlobalAnsi(PortName);
		UsbConName = ComName;
	}

	/// <summary>
	/// A source on a recorded file.
	/// </summary>
	public SyncStream(FileInfo RecordedFile, DevConfigs.ReceiverBrand Brand)
		: this((string)null, Brand)
	{
		FullFilePath = RecordedFile.FullName;
	}

	/// <summary>
	/// Sends a command to the open COM port or USB device.
	/// </summary>
	public unsafe void Write(byte[] buf, int offset, int count)
	{
		fixed (byte* p = buf)
		{
			if (ComhPort != null)
				Module1.Write_Com((CCom_Interface*)ComInterface.dllHandle, ComhPort, (sbyte*)(p + offset), count);
			else if (UsbhPort != null)
				UsbInterface.Write_Usb(UsbhPort, (sbyte*)(p + offset), count);
		}
	}

	/// <summary>
	/// The most bytes every reader can still take.
	/// </summary>
	private int FreeSpace()
	{
		// Starting at readBuf.Length caps a read at 64 KiB even with no readers. With readers
		// having 100 and 4000 bytes free, the result is 100.
		int free = readBuf.Length;
		for (int i = 0; i < StreamArr.Length; i++)
			free = Math.Min(free, StreamArr[i].Length - StreamArr[i].Count);
		return free;
	}

	/// <summary>
	/// Hands the first count bytes of readBuf to every reader, the log and the bridge.
	/// </summary>
	private void PassOn(int count)
	{
		// Zero or negative counts from the reads pass nothing on.
		if (count <= 0)
			return;
		for (int i = 0; i < StreamArr.Length; i++)
			StreamArr[i].Write(readBuf, 0, count);
		if (bw != null)
			bw.Write(readBuf, 0, count);
		if (BridgeStream != null)
			BridgeStream.Write(readBuf, 0, count);
	}

	/// <summary>
	/// Reads the COM port or the recorded file; at the file's end every reader is ended.
	/// </summary>
	private unsafe void FillBuffer(object sender, EventArgs e)
	{
		// Serialises FillBuffer callers, since all of them write into readBuf.
		FillBufferMut.WaitOne();
		try
		{
			int count = FreeSpace();
			// The COM handle wins over the file when both are set.
			if (ComhPort != null)
			{
				fixed (byte* p = readBuf)
					count = Module1.Read_Com((CCom_Interface*)ComInterface.dllHandle, ComhPort, (sbyte*)p, count);
			}
			else if (MyFile != null && count > 0)
			{
				// The file is read only when count > 0, so a full reader is never mistaken for end
				// of file; a zero return here really means EOF.
				count = MyFile.Read(readBuf, 0, count);
				if (count == 0)
					for (int i = 0; i < StreamArr.Length; i++)
						StreamArr[i].EndWrite();
			}
			else
				count = 0;
			PassOn(count);
		}
		finally
		{
			FillBufferMut.ReleaseMutex();
		}
	}

	/// <summary>
	/// Reads what the USB device has sent.
	/// </summary>
	private unsafe void usbFillBuffer(object sender, EventArgs e)
	{
		usbFillBufferMut.WaitOne();
		try
		{
			if (UsbhPort != null)
				fixed (byte* p = readBuf)
					PassOn(Module1.Read_Usb((CUsb_Interface*)UsbInterface.dllHandle, UsbhPort, (sbyte*)p, FreeSpace()));
		}
		finally
		{
			usbFillBufferMut.ReleaseMutex();
		}
	}

	private void OnReadBufferClosed(object sender, EventArgs e)
	{
		// A reader that closes itself drops out of the fan-out list.
		RemoveReadBuffer((FIFOStream)sender);
	}

	private void ReleaseStreams()
	{
		// Close ends writes first; the handlers are then detached so readers can no longer trigger
		// reads or commands.
		Close();
		for (int i = 0; i < StreamArr.Length; i++)
		{
			StreamArr[i].EndWrite();
			StreamArr[i].SendCommandEvent -= Write;
			StreamArr[i].StreamClosed -= OnReadBufferClosed;
			StreamArr[i].LowBuffer -= FillBuffer;
			StreamArr[i].usbLowBuffer -= usbFillBuffer;
		}
	}

	[HandleProcessCorruptedStateExceptions]
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			try
			{
				ReleaseStreams();
				// Assigning null flushes and closes the current log writer.
				LogPath = null;
			}
			finally
			{
				// The nested finally disposes the USB interface even if disposing the COM
				// interface throws.
				try
				{
					ComInterface.Dispose();
				}
				finally
				{
					UsbInterface.Dispose();
				}
			}
		}
	}
	
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	public unsafe bool Open()
	{
		if (comExist)
		{
			bool opened = false;
			while (true)
			{
				if (opened)
				{
					break;
				}
				try
				{
					ComhPort = ComInterface.Open_Com(ComName, (!comExist) ? 0 : mBaudRate);
					if (ComhPort == null)
					{
						return false;
					}
					opened = true;
				}
				catch (IOException)
				{
					return false;
				}
				catch (UnauthorizedAccessException)
				{
					return false;
				}
			}
		}
		else if (FullFilePath != null)
		{
			try
			{
				// FileShare.Read lets other readers open the recording while it is being replayed.
				MyFile = new FileStream(FullFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch (Exception)
			{
				return false;
			}
		}
		else
		{
			// An existing USB handle is reused, so repeated Open calls do not initialise the
			// device again.
			if (UsbhPort == null)
			{
				UsbhPort = UsbInterface.Init_USB(UsbConName);
			}
			if (UsbhPort == null)
			{
				usbExist = false;
				return false;
			}
			usbExist = true;
		}
		return true;
	}

	public unsafe void Close()
	{
		// Only one source is closed, checked in the order COM, file, USB. The COM handle is closed
		// only in COM mode, and errors from closing it are swallowed.
		if (ComhPort != null)
		{
			try
			{
				if (comExist)
				{
					if (ComhPort != null)
					{
						ComInterface.Close_Com(ComhPort);
						ComhPort = null;
					}
				}
			}
			catch (Exception)
			{
			}
		}
		else
		{
			if (MyFile != null)
			{
				MyFile.Close();
				MyFile = null;
			}
			else if (UsbhPort != null)
			{
				UsbInterface.Close_Usb(UsbhPort);
				UsbhPort = null;
			}
		}
		// Readers are ended whichever source was open.
		for (int i = 0; i < StreamArr.Length; i++)
		{
			StreamArr[i].EndWrite();
		}
	}

	public void DiscardInBuffer()
	{
		
	}
	public FIFOStream GetReadBuffer()
	{
		FIFOStream stream = new FIFOStream(SyncStream.BufferSize, this.brand);
		stream.SendCommandEvent += new FIFOStream.SendCommand(this.Write);
		stream.StreamClosed += new EventHandler(this.OnReadBufferClosed);
		stream.LowBuffer += new EventHandler(this.FillBuffer);
		stream.usbLowBuffer += new EventHandler(this.usbFillBuffer);
		if (this.comExist)
		{
			// Set only for COM sources.
			stream.LowBufThreshold = 1.0;
		}	
		// The array grows by one per reader. Removal does not keep the order.
		Array.Resize<FIFOStream>(ref this.StreamArr, this.StreamArr.Length + 1);
		this.StreamArr[this.StreamArr.Length - 1] = stream;
		return stream;
	}
	public void RemoveReadBuffer(FIFOStream stream)
	{
		int index = 0;
		int count = this.StreamArr.Length;
		for (; index < count; index++)
		{
			if (this.StreamArr[index] == stream)
			{
				break;
			}
		}
		if (index < count)
		{
			// Moves the last reader into the freed slot, then shrinks the array: removing A from
			// [A,B,C] gives [C,B]. A stream not in the list is ignored.
			this.StreamArr[index] = this.StreamArr[count - 1];
			Array.Resize<FIFOStream>(ref this.StreamArr, this.StreamArr.Length - 1);
		}
	}

	public unsafe void CheckUsbStatus()
	{
		if (UsbInterface.Check_Device(UsbConName))
		{
			usbExist = true;
		}
		else
		{
			usbExist = false;
		}
	}

	public void CheckComStatus(bool status)
	{
		comExist = status;
	}

	public unsafe void* Port
	{
		get { return ComhPort; }
	}
	public string LogPath
	{
		set
		{
			BinaryWriter sw = this.bw;
			if(value != null)
			{
				// The new writer appends to the file and is created before the old one is flushed
				// and closed.
				this.bw = new BinaryWriter(new FileStream(value, FileMode.Append, FileAccess.Write,FileShare.Read, BufferSize), Encoding.ASCII);
			}
			else
				this.bw = null;
			if(sw != null)
			{
				sw.Flush();
				sw.Close();
			}
		}
	}
	public int ReadTimeout
	{
		get{ return mReadTimeout;  }
		set { mReadTimeout = value; }
	}

	public int WriteTimeout
	{
		get { return mWriteTimeout; }
		set { mWriteTimeout = value; }
	}

	public unsafe bool IsOpen
	{
		get
		{
			// In COM mode only the COM handle counts. Otherwise a USB handle that was found
			// present counts, and failing that an open file.
			if (comExist)
			{
				return ComhPort != null;
			}
			if (UsbhPort != null && usbExist)
			{
				return true;
			}
			return this.MyFile != null;
		}
	}
	public unsafe int BaudRate
	{
		get
		{
			// Reports 0 when the source is not a COM port.
			if(comExist)
				return mBaudRate;
			return 0;
		}
		set
		{
			if (comExist)
			{
				if (ComhPort != null)
				{
					// Applied to an open port immediately; otherwise it is stored for the next
					// Open. Outside COM mode the value is ignored.
					ComInterface.Set_Com(ComhPort, value);
					mBaudRate = value;
				}
				else
				{
					mBaudRate = value;
				}
			}
		}
	}
	public BinaryWriter bw;
	/// <summary>
	/// Receives every chunk through its own Write, so the bytes are sent out on its port.
	/// </summary>
	public SyncStream BridgeStream;
	public string logfileName;
	public bool logfileType;
	public int logfileSize;
}
