/*
 * Holds received bytes in a fixed-size ring buffer that a producer fills through Write or
 * WriteByte and a consumer drains through Read, ReadByte or ReadLine. ReadLine returns either a
 * whole binary frame, recognised by a brand-specific two-byte prefix and a length field, or a text
 * line ending in '\n'. Whenever the unread count drops below a fraction of capacity, the read
 * methods raise LowBuffer so a subscriber can supply more data. EndWrite and EndRead mark the
 * stream as finished. SendCmd passes outbound bytes to SendCommandEvent subscribers.
 */
using System;
using System.Text;
using System.Threading;
using GNNAV2;
/// <summary>
/// FIFO Stream for Receiving Data
/// </summary>
public class FIFOStream : IDisposable
{
	/// <summary>
	/// ReadPos is the index of the oldest unread byte and WritePos is the next slot to fill. Both
	/// can be equal when the buffer is empty and when it is full, so m_Count is what tells these
	/// cases apart.
	/// </summary>
	private byte[] InternalBuf;
	private	int ReadPos;
	private	int WritePos;
	private	int m_Count;
	/// <summary>
	/// Set only by EndRead. It ends the ReadLine loop with an IOException and makes IsOpen false.
	/// </summary>
	private	bool m_ErrorOccured;
	private	bool m_EndOfStream;
	/// <summary>
	/// Milliseconds. Any value of zero or less, including the default of -1, makes ReadByte and
	/// ReadLine wait without a limit.
	/// </summary>
	private	int m_ReadTimeout;
	private	double m_LowBufThreshold;
	/// <summary>
	/// These describe the binary frame that ReadLine recognises: two prefix bytes, a two-byte
	/// payload length at PlayloadLenOffset, and AfterPLLength further bytes after the payload.
	/// </summary>
	private byte[] BinaryDataPrefix;
	private	int PlayloadLenOffset;
	private	int AfterPLLength;
	private	bool BigEndian;
	private int streamNum;
	private	Mutex ReadWriteMut;

	public delegate void SendCommand(byte[] buf, int offset, int count);
	

	public FIFOStream(int BufSize, DevConfigs.ReceiverBrand Brand)
	{
		InternalBuf = new byte[(BufSize)];
		// No handlers can be attached yet, so this call only sets the positions and the count to
		// zero.
		DiscardInBuffer();
		m_ReadTimeout = -1;
		m_EndOfStream = false;
		m_ErrorOccured = false;
		// 0.5 means LowBuffer fires while fewer than half the slots hold data, for example below
		// 2048 bytes in a 4096-byte buffer.
		m_LowBufThreshold = 0.5;
		ReadWriteMut = new Mutex();
		
		switch (Brand)
		{
			case DevConfigs.ReceiverBrand.HD:
				BinaryDataPrefix = new byte[] { 0xF1, 0xD9 };
				PlayloadLenOffset = 4;
				AfterPLLength = 2;
				BigEndian = false;
				break;
			case DevConfigs.ReceiverBrand.Panasonic:
				BinaryDataPrefix = new byte[] { 0xB5, 0x62 };
				PlayloadLenOffset = 4;
				AfterPLLength = 2;
				BigEndian = false;
				break;
			case DevConfigs.ReceiverBrand.Ublox:
				BinaryDataPrefix = new byte[] { 0xA0, 0xA2 };
				PlayloadLenOffset = 2;
				AfterPLLength = 4;
				BigEndian = true;
				break;
			case DevConfigs.ReceiverBrand.NovAtel:
				BinaryDataPrefix = new byte[] { 0x81, 0xFF };
				PlayloadLenOffset = 4;
				AfterPLLength = 2;
				BigEndian = false;
				break;
			// Unlisted brands use the same frame layout as Panasonic.
			default:
				BinaryDataPrefix = new byte[] { 0xB5, 0x62 };
				PlayloadLenOffset = 4;
				AfterPLLength = 2;
				BigEndian = false;
				break;
		}
	}

	public event SendCommand SendCommandEvent;
	public event EventHandler usbLowBuffer;
	public event EventHandler LowBuffer;
	public event EventHandler StreamClosed;
	
	
	/// <summary>
	/// Close Stream
	/// </summary>
	public void Close()
	{
		// Only raises StreamClosed. The buffer contents and the end flags are left as they are.
		if (StreamClosed != null)
			StreamClosed(this, null);
	}

	/// <summary>
	/// Discard the buffer
	/// </summary>
	public void DiscardInBuffer()
	{
		// LowBuffer is raised before the reset, so subscribers are told to refill even when the
		// discarded data was plentiful.
		if (LowBuffer != null)
			LowBuffer(this, null);
		ReadPos = 0;
		WritePos = 0;
		m_Count = 0;
	}

	/// <summary>
	/// Report error and close at this end
	/// </summary>
	public void EndRead()
	{
		// Also sets the end flag, so pending reads stop and ReadLine throws an IOException instead
		// of returning.
		m_ErrorOccured = true;
		m_EndOfStream = true;
	}

	/// <summary>
	/// Close at this end
	/// </summary>
	public void EndWrite()
	{
		// Readers can still drain the bytes already buffered. After that ReadByte returns -1 and
		// ReadLine returns null.
		m_EndOfStream = true;
	}

	/// <summary>
	/// Non Removive peek
	/// </summary>
	/// <returns></returns>
	public int Peek()
	{
		// Returns the byte at ReadPos as 0 to 255 without advancing ReadPos, or -1 when the buffer
		// is empty.
		if (m_Count < InternalBuf.Length * m_LowBufThreshold)
			if (LowBuffer != null)
				LowBuffer(this, null);
		if (m_Count == 0)
			return -1;
		return InternalBuf[ReadPos];
	}

	/// <summary>
	/// Read bytes from buffer
	/// </summary>
	/// <param name="buf"></param>
	/// <param name="offset"></param>
	/// <param name="count"></param>
	/// <returns></returns>
	public int Read(byte[] buf, int offset, int count)
	{
		if (m_Count < InternalBuf.Length * m_LowBufThreshold)
			if (LowBuffer != null)
				LowBuffer(this, null);
		ReadWriteMut.WaitOne();
		// Never waits: it copies at most m_Count bytes and can return 0.
		int toWrite = count;
		int maxToWrite = m_Count;
		if (count > maxToWrite)
			toWrite = maxToWrite;
		// Wrap example: with capacity 10, ReadPos 8 and 5 bytes to copy, Blen is 2 (indices 8 and
		// 9), then 3 bytes come from index 0, and ReadPos becomes 13 % 10 = 3.
		if (ReadPos + toWrite > InternalBuf.Length)
		{
			int Blen = InternalBuf.Length - ReadPos;
			Array.Copy(InternalBuf, ReadPos, buf, offset, Blen);
			Array.Copy(InternalBuf, 0, buf, Blen + offset, toWrite - Blen);
		}
		else
			Array.Copy(InternalBuf, ReadPos, buf, offset, toWrite);

		ReadPos = (ReadPos + toWrite) % InternalBuf.Length;

		m_Count -= toWrite;
		if (m_Count < 0)
			m_Count = 0;

		ReadWriteMut.ReleaseMutex();
		return toWrite;
	}

	/// <summary>
	/// Read byte
	/// </summary>
	/// <returns></returns>
	public int ReadByte()
	{
		if (m_EndOfStream && m_Count == 0)
			return -1;

		// After EndWrite no refill is requested, because the producer has finished.
		if (!m_EndOfStream && m_Count < InternalBuf.Length * m_LowBufThreshold)
			if (LowBuffer != null)
				LowBuffer(this, null);

		int tickStartCount = Environment.TickCount;
		if (m_Count == 0)
		{
			// Polls every 20 ms. During the wait it can return -1 if the stream ends empty, or
			// throw TimeoutException once ReadTimeout is positive and has elapsed.
			do
			{
				Thread.Sleep(20);
				if (m_EndOfStream && m_Count == 0)
					return -1;
				if (m_ReadTimeout > 0 && Environment.TickCount - tickStartCount > m_ReadTimeout)
					throw new TimeoutException("ReadByte Timeout");

				if (LowBuffer != null)
					LowBuffer(this, null);
			} while (m_Count == 0);
		}

		ReadWriteMut.WaitOne();


		int rtnVal = InternalBuf[ReadPos];
		ReadPos = (ReadPos + 1) % InternalBuf.Length;

		m_Count--;

		ReadWriteMut.ReleaseMutex();
		return rtnVal;

	}
	
	/// <summary>
	/// Read Line
	/// </summary>
	/// <returns></returns>
	public byte[] ReadLine()
	{
		// The loop polls every 30 ms until it can return a complete binary frame or a text line.
		// It returns null only after the stream has ended, and it throws on timeout or after
		// EndRead.
		byte[] _ReadLine = null;
		int scanStart = ReadPos;
		bool FirstScan = true;

		int tickStartCount = Environment.TickCount;
		int leastCount = 2; //at least 2 bytes for \r\n or \n only
		// 0 means the mode is undecided, 1 means a binary frame and -1 means text. The mode is
		// chosen once, from the first two unread bytes, and kept for the rest of this call.
		int currentCheckStatus = 0;
		while (!m_ErrorOccured)
		{
			if (m_Count < InternalBuf.Length * m_LowBufThreshold)
				if (LowBuffer != null)
					LowBuffer(this, null);
				
			int readCount = m_Count;
			
			if (readCount >= leastCount)
			{
				if (currentCheckStatus == 0)
				{
					if (InternalBuf[ReadPos % InternalBuf.Length] == BinaryDataPrefix[0] &&
						InternalBuf[(ReadPos + 1) % InternalBuf.Length] == BinaryDataPrefix[1])
					{
						currentCheckStatus = 1;
						// The length field cannot be read until PlayloadLenOffset + 2 bytes have
						// arrived.
						leastCount = PlayloadLenOffset + 2;
					}
					else
					{
						currentCheckStatus = -1;
					}
				}
				
				if (currentCheckStatus > 0)				
				{
					if (readCount >= PlayloadLenOffset + 2)
					{
						int PL_length = 0;
						int len = InternalBuf.Length;
						int lengthPos = PlayloadLenOffset + ReadPos;

						// For example, length bytes 0x08 0x00 give 8 when little-endian (HD) and
						// 2048 when big-endian (Ublox).
						if (BigEndian)
						{
							PL_length = InternalBuf[lengthPos % len] * 256 + InternalBuf[(lengthPos + 1) % len];
						}
						else
						{
							PL_length = InternalBuf[(lengthPos + 1) % len] * 256 + InternalBuf[lengthPos % len];
						}

						// Total frame size: for Ublox with a payload of 10 this is 4 + 2 + 10 + 2
						// = 18 bytes; for HD with a payload of 8 it is 2 + 4 + 8 + 2 = 16.
						int checklength = AfterPLLength + PlayloadLenOffset + PL_length + 2;
						// A frame larger than the whole buffer could never be buffered complete,
						// so one byte is returned alone to move the read position past the prefix.
						if (checklength > len)
						{
							_ReadLine = new byte[1];
							Read(_ReadLine, 0, 1);
							return _ReadLine;
						}

						leastCount = checklength;
						if (readCount >= checklength)
						{
							_ReadLine = new byte[leastCount];
							Read(_ReadLine, 0, leastCount);
							return _ReadLine;
						}
					}
				}
				else if (currentCheckStatus < 0)
				{
					// Scans from scanStart up to WritePos for '\n'. scanStart keeps the scan position
					// between polls, so bytes already checked are not scanned again.
					ReadWriteMut.WaitOne();
					int scanPos = scanStart;
					int writePos = WritePos;
					bool lineFound = false;
					while (true)
					{
						// FirstScan allows index scanStart to be checked once even when it equals
						// WritePos, which happens when the buffer is full. The scan also stops at
						// the array's end, and the next poll continues from index 0.
						if (!FirstScan && (scanPos == writePos || scanPos >= InternalBuf.Length))
							break;

						FirstScan = false;
						if (InternalBuf[scanPos] == '\n')
						{
							lineFound = true;
							break;
						}
						scanPos = scanPos + 1;
					}

					if (lineFound)
					{
						int tempReadPos = ReadPos;
						// Wrap example: capacity 16, ReadPos 14, bytes "A\r\n" at indices 14, 15
						// and 0. scanPos is 0, so lineLength = -14 + 16 = 2 and readByteCnt is 3.
						// The '\r' shortens the line to 1, and only "A" is copied.
						int lineLength = scanPos - tempReadPos;
						if (lineLength < 0)
							lineLength = InternalBuf.Length + lineLength;
						int readByteCnt = lineLength + 1;

						if (scanPos != tempReadPos)
						{
							// A '\r' just before '\n' is consumed but left out of the returned
							// line. A lone '\n' yields an empty array.
							if (InternalBuf[(scanPos + InternalBuf.Length - 1) % InternalBuf.Length] == '\r')
								lineLength = lineLength - 1;
						}


						_ReadLine = new byte[lineLength];

						if (scanPos < tempReadPos)
						{
							int blen = InternalBuf.Length - tempReadPos;
							if (blen > lineLength)
								Array.Copy(InternalBuf, tempReadPos, _ReadLine, 0, lineLength);
							else
							{
								Array.Copy(InternalBuf, tempReadPos, _ReadLine, 0, blen);
								Array.Copy(InternalBuf, 0, _ReadLine, blen, lineLength - blen);
							}
						}
						else
							Array.Copy(InternalBuf, tempReadPos, _ReadLine, 0, lineLength);

						// The terminator and any '\r' are removed from the count, and reading
						// resumes just after the '\n'.
						m_Count -= readByteCnt;
						ReadPos = (scanPos + 1) % InternalBuf.Length;
					}
					ReadWriteMut.ReleaseMutex();
					// Saves where the scan stopped, so the next poll does not scan the same bytes
					// again.
					scanStart = scanPos % InternalBuf.Length;
				}
			}

			if (_ReadLine != null)
				return _ReadLine;

			if (m_EndOfStream)
			{
				// A final text fragment without '\n' gets one appended, so the next loop iteration
				// returns it as a line.
				if (m_Count > 0 && currentCheckStatus < 0 && InternalBuf[ReadPos] != '\n')
					WriteByte((byte)'\n');
				else
					return _ReadLine;

			}
			else
			{
				if (m_ReadTimeout > 0 && Environment.TickCount - tickStartCount > m_ReadTimeout)
					throw new TimeoutException("ReadLine Timeout");

				Thread.Sleep(30);
			}
		}
		// The loop ends only after EndRead has set m_ErrorOccured.
		throw new System.IO.IOException("An error occured at SerialPort");
	}

	public void usbRead()
	{
		// Lets the consumer ask for more data by raising usbLowBuffer directly, without any count
		// check.
		if (usbLowBuffer != null)
			usbLowBuffer(this, null);
	}

	/// <summary>
	/// Resize the internal buffer
	/// </summary>
	/// <param name="value"></param>
	public void SetLength(int value)
	{
		byte[] tempArray = null;
		{
			tempArray = new byte[(InternalBuf.Length)];
			ReadWriteMut.WaitOne();
			{
				
				int len = InternalBuf.Length;

				// The ring is unrolled so that the oldest unread byte lands at index 0 of
				// tempArray.
				Array.Copy(InternalBuf, ReadPos, tempArray, 0, len - ReadPos);
				Array.Copy(InternalBuf, 0, tempArray, len - ReadPos, ReadPos);

				// Example: capacity 8, ReadPos 6 and 4 unread bytes at indices 6, 7, 0 and 1 are
				// unrolled to indices 0 to 3. Resizing to 16 gives WritePos 4. Shrinking to 3
				// keeps only the oldest 3 bytes, and WritePos becomes 0 because that buffer is
				// full.
				Array.Resize(ref tempArray, value);

				ReadPos = 0;
				len = tempArray.Length;
				
				if (m_Count > len)
					m_Count = len;
				WritePos = (m_Count == len) ? 0 : m_Count;

				InternalBuf = tempArray;
				ReadWriteMut.ReleaseMutex();
			}
		}
	}

	/// <summary>
	/// Send Command
	/// </summary>
	/// <param name="buf"></param>
	/// <param name="offset"></param>
	/// <param name="count"></param>
	/// 
	public void SendCmd(byte[] buf, int offset, int count)
	{
		// With no subscriber the command is silently dropped.
		if (SendCommandEvent != null)
			SendCommandEvent(buf, offset, count);
	}

	/// <summary>
	/// Send Command
	/// </summary>
	/// <param name="s"></param>
	public void SendCmd(string s)
	{
		int count = s.Length;
		// Each character becomes one ASCII byte.
		byte[] buf = Encoding.ASCII.GetBytes(s);
		if (SendCommandEvent != null)
			SendCommandEvent(buf, 0, count);
	}
	/// <summary>
	/// Write Data into buffer
	/// </summary>
	/// <param name="buf"></param>
	/// <param name="offset"></param>
	/// <param name="count"></param>
	public void Write(byte[] buf, int offset, int count)
	{
		// The whole write is rejected before anything is copied, so a partial write never occurs.
		if (m_Count + count > InternalBuf.Length)
			throw new OverflowException("Internal buffer overflowed");

		ReadWriteMut.WaitOne();

		int len = InternalBuf.Length;
		// Bytes that do not fit before the array end continue at index 0.
		if (WritePos + count > len)
		{
			int BytesRemainFromEnd = len - WritePos;
			Array.Copy(buf, offset, InternalBuf, WritePos, BytesRemainFromEnd);
			Array.Copy(buf, BytesRemainFromEnd + offset, InternalBuf, 0, count - BytesRemainFromEnd);
		}
		else
			Array.Copy(buf, offset, InternalBuf, WritePos, count);

		WritePos = (WritePos + count) % InternalBuf.Length;
		m_Count += count;
		ReadWriteMut.ReleaseMutex();
	}

	/// <summary>
	/// Write One Byte
	/// </summary>
	/// <param name="value"></param>
	public void WriteByte(Byte value)
	{
		// This throws once m_Count + 1 reaches the capacity, so WriteByte alone never uses the
		// last free slot.
		if (m_Count + 1 >= InternalBuf.Length)
			throw new OverflowException("Internal buffer overflowed");

		ReadWriteMut.WaitOne();

		InternalBuf[WritePos] = value;
		WritePos = (WritePos + 1) % InternalBuf.Length;
		m_Count = m_Count + 1;
		ReadWriteMut.ReleaseMutex();
	}
	/// <summary>
	/// Low Buffer Threshold. It should be a value from 0~1, Input value 0 disables this function
	/// </summary>
	public double LowBufThreshold
	{
		get { return m_LowBufThreshold; }
		set
		{
			// The value is used as-is: ReadByte, Read, Peek and ReadLine compare m_Count against
			// Length times this value.
			m_LowBufThreshold = value;
		}
	}
	/// <summary>
	/// Indicate If it is open
	/// </summary>
	public bool IsOpen
	{
		
		
		get
		{
			// The stream stays open until EndRead is called, or until EndWrite has been called and
			// every buffered byte has been read.
			if (!m_ErrorOccured && !(m_EndOfStream && m_Count == 0))
				return true;
			return false;
		}
	}
	/// <summary>
	/// Bytes remained in buffer
	/// </summary>
	public int Count
	{
		get { return m_Count; }
	}
	/// <summary>
	/// Internal Buffer Length
	/// </summary>
	public int Length
	{
		get { return InternalBuf.Length; }
	}
	/// <summary>
	/// ReadTimeout in ms
	/// </summary>
	public int ReadTimeout
	{
		set { m_ReadTimeout = value; }
		get { return m_ReadTimeout; }
	}

	/// <summary>
	/// The binary prefix depend on receiver brand
	/// </summary>
	public byte[]BinaryPrefix
	{get{return BinaryDataPrefix;}}

	protected virtual   void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Subscribers get StreamClosed before the mutex is closed.
			this.Close();
			ReadWriteMut.Close();
		}
	}
	public void Dispose()
	{
	    this.Dispose(true);
	    GC.SuppressFinalize(this);
	}
}
