/// <summary>
/// Presents a native serial port as a non-seekable Stream whose settings use the System.IO.Ports
/// enumerations. Each setting lives in a native-enum field: an Apply method translates the value
/// through a private Set method and pushes it to the port only when one exists, so the constructor
/// can fill every field before building and opening the port. Reads and writes check arguments and
/// the open state, push any changed timeout to the port, and turn a zero-byte result into a
/// TimeoutException. Close keeps the port object so it can be reopened, while Dispose releases it
/// and later calls fail in EnsureOpen.
/// </summary>
internal sealed class SerialPortStream : System.IO.Stream, ISerialPort, System.IDisposable {
    private Serial.Serial port;
    private string portName;
    private bool breakState;
    private bool rtsEnabled;
    private bool dtrEnabled;
    private Serial.Parity nativeParity = Serial.Parity.None;
    private Serial.Stopbits nativeStopBits = Serial.Stopbits.One;
    private Serial.ByteSize nativeDataBits = Serial.ByteSize.EightBits;
    private Serial.FlowControl nativeFlowControl = Serial.FlowControl.None;
    private int readTimeoutMs = -1;
    private int writeTimeoutMs = -1;
    /// <summary>
    /// Last timeouts sent to the port; UpdateReadTimeout and UpdateWriteTimeout compare against
    /// these so SetTimeout runs only when a value changes.
    /// </summary>
    private int appliedReadTimeout = -1;
    private int appliedWriteTimeout = -1;
    /// <summary>
    /// One-byte buffer reused by every ReadByteWithTimeout call on this instance.
    /// </summary>
    private byte[] singleByte = new byte[1];
    internal SerialPortStream(string portName, int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits, int readTimeout, int writeTimeout, System.IO.Ports.Handshake handshake, bool dtrEnable, bool rtsEnable) {
        // Messages come from ResourceStrings by id, as for every exception message in this class.
        if (portName == null)
            throw new System.ArgumentException(ResourceStrings.GetString(1334259881));
        this.portName = portName;
        // port is still null, so these calls only record the translated settings; an unsupported
        // data bit count, stop bit count or handshake throws before any port is opened.
        ApplyParity(parity);
        ApplyDataBits(dataBits);
        ApplyStopBits(stopBits);
        // The timeout properties only store values; they reach the port through the Timeout built
        // below.
        ReadTimeout = readTimeout;
        WriteTimeout = writeTimeout;
        ApplyFlowControl(handshake);
        appliedReadTimeout = readTimeoutMs;
        // Arguments follow the order SetTimeout uses later: -1, read timeout, 0, write timeout, 0,
        // taken from the applied fields.
        Serial.Timeout timeout = new Serial.Timeout(-1, appliedReadTimeout, 0, appliedWriteTimeout, 0);
        Serial.Serial.Builder builder = new Serial.Serial.Builder(this.portName, baudRate, nativeStopBits, nativeParity, nativeDataBits, timeout, nativeFlowControl);
        port = builder.NativeSerialPort;
        // DTR and RTS are set after Open, and now reach the port because port is no longer null.
        port.Open();
        SetDtrEnabled(dtrEnable);
        SetRtsEnabled(rtsEnable);
    }
    /// <summary>
    /// Read, write and timeout capabilities follow the port's open state.
    /// </summary>
    public override bool CanRead {
        get { return port.IsOpen; }
    }
    public override bool CanSeek {
        get { return false; }
    }
    public override bool CanTimeout {
        get { return port.IsOpen; }
    }
    public override bool CanWrite {
        get { return port.IsOpen; }
    }
    /// <summary>
    /// Length, Position, Seek and SetLength all throw NotSupportedException.
    /// </summary>
    public override long Length {
        get { throw new System.NotSupportedException(ResourceStrings.GetString(1334259840)); }
    }
    public override long Position {
        get { throw new System.NotSupportedException(ResourceStrings.GetString(1334259840)); }
        set { throw new System.NotSupportedException(ResourceStrings.GetString(1334259840)); }
    }
    private void SetDataBits(int dataBits) {
        switch (dataBits) {
            case 8:
                nativeDataBits = Serial.ByteSize.EightBits;
                return;
            case 7:
                nativeDataBits = Serial.ByteSize.SevenBits;
                return;
            case 6:
                nativeDataBits = Serial.ByteSize.SixBits;
                return;
            case 5:
                nativeDataBits = Serial.ByteSize.FiveBits;
                return;
            default:
                // Only 5 to 8 data bits map to a native size; e.g. 9 throws here.
                throw new System.ArgumentOutOfRangeException(ResourceStrings.GetString(1334259963), dataBits, ResourceStrings.GetString(1334259942));
        }
    }
    private int GetDataBits() {
        if (nativeDataBits == Serial.ByteSize.EightBits)
            return 8;
        if (nativeDataBits == Serial.ByteSize.SevenBits)
            return 7;
        if (nativeDataBits == Serial.ByteSize.SixBits)
            return 6;
        if (nativeDataBits == Serial.ByteSize.FiveBits)
            return 5;
        // The getters convert back and throw when the native field holds a value with no mapping.
        throw new System.ArgumentOutOfRangeException(ResourceStrings.GetString(1334259935), nativeDataBits, ResourceStrings.GetString(1334259918));
    }
    private void SetParity(System.IO.Ports.Parity parity) {
        switch (parity) {
            case System.IO.Ports.Parity.Even:
                nativeParity = Serial.Parity.Even;
                return;
            case System.IO.Ports.Parity.Mark:
                nativeParity = Serial.Parity.Mark;
                return;
            case System.IO.Ports.Parity.None:
                nativeParity = Serial.Parity.None;
                return;
            case System.IO.Ports.Parity.Odd:
                nativeParity = Serial.Parity.Odd;
                return;
            case System.IO.Ports.Parity.Space:
                nativeParity = Serial.Parity.Space;
                return;
            // Unlike the other setters, an unmapped parity is ignored and the previous value
            // stays.
            default:
                return;
        }
    }
    private System.IO.Ports.Parity GetParity() {
        if (nativeParity == Serial.Parity.Even)
            return System.IO.Ports.Parity.Even;
        if (nativeParity == Serial.Parity.Mark)
            return System.IO.Ports.Parity.Mark;
        if (nativeParity == Serial.Parity.None)
            return System.IO.Ports.Parity.None;
        if (nativeParity == Serial.Parity.Odd)
            return System.IO.Ports.Parity.Odd;
        if (nativeParity == Serial.Parity.Space)
            return System.IO.Ports.Parity.Space;
        throw new System.ArgumentOutOfRangeException(ResourceStrings.GetString(1334259775), nativeParity, ResourceStrings.GetString(1334259918));
    }
    private void SetStopBits(System.IO.Ports.StopBits stopBits) {
        switch (stopBits) {
            case System.IO.Ports.StopBits.One:
                nativeStopBits = Serial.Stopbits.One;
                return;
            case System.IO.Ports.StopBits.OnePointFive:
                nativeStopBits = Serial.Stopbits.OnePointFive;
                return;
            case System.IO.Ports.StopBits.Two:
                nativeStopBits = Serial.Stopbits.Two;
                return;
            default:
                throw new System.ArgumentOutOfRangeException(ResourceStrings.GetString(1334259752), stopBits, ResourceStrings.GetString(1334259735));
        }
    }
    private System.IO.Ports.StopBits GetStopBits() {
        if (nativeStopBits == Serial.Stopbits.One)
            return System.IO.Ports.StopBits.One;
        if (nativeStopBits == Serial.Stopbits.OnePointFive)
            return System.IO.Ports.StopBits.OnePointFive;
        if (nativeStopBits == Serial.Stopbits.Two)
            return System.IO.Ports.StopBits.Two;
        throw new System.ArgumentOutOfRangeException(ResourceStrings.GetString(1334259838), nativeStopBits, ResourceStrings.GetString(1334259918));
    }
    private void SetHandshake(System.IO.Ports.Handshake handshake) {
        switch (handshake) {
            case System.IO.Ports.Handshake.None:
                nativeFlowControl = Serial.FlowControl.None;
                return;
            case System.IO.Ports.Handshake.XOnXOff:
                nativeFlowControl = Serial.FlowControl.Software;
                return;
            // Only None, XOnXOff and RequestToSend map; any other handshake, including
            // RequestToSendXOnXOff, throws.
            case System.IO.Ports.Handshake.RequestToSend:
                nativeFlowControl = Serial.FlowControl.Hardware;
                return;
            default:
                throw new System.ArgumentOutOfRangeException(ResourceStrings.GetString(1334259817), handshake, ResourceStrings.GetString(1334259796));
        }
    }
    private System.IO.Ports.Handshake GetHandshake() {
        if (nativeFlowControl == Serial.FlowControl.None)
            return System.IO.Ports.Handshake.None;
        if (nativeFlowControl == Serial.FlowControl.Hardware)
            return System.IO.Ports.Handshake.RequestToSend;
        if (nativeFlowControl == Serial.FlowControl.Software)
            return System.IO.Ports.Handshake.XOnXOff;
        throw new System.ArgumentOutOfRangeException(ResourceStrings.GetString(1334260129), nativeFlowControl, ResourceStrings.GetString(1334259918));
    }
    internal void ApplyBaudRate(int baudRate) {
        // Unlike the other Apply methods this writes straight to the port, so it needs one to
        // exist.
        port.Baudrate = baudRate;
    }
    public bool GetBreakState() {
        return breakState;
    }
    /// <summary>
    /// SetBreakState and SetBreakSignal act alike: forward to the port when present and record the
    /// state, which both write paths check.
    /// </summary>
    public void SetBreakState(bool value) {
        if (port != null)
            port.SetBreak(value);
        breakState = value;
    }
    public void SetBreakSignal(bool value) {
        if (port != null)
            port.SetBreak(value);
        breakState = value;
    }
    internal void ApplyDataBits(int dataBits) {
        SetDataBits(dataBits);
        if (port != null)
            port.Bytesize = nativeDataBits;
    }
    internal bool GetDtrEnabled() {
        return dtrEnabled;
    }
    internal void SetDtrEnabled(bool value) {
        // The flag is stored even without a port, so GetDtrEnabled reports what was requested.
        dtrEnabled = value;
        if (port != null)
            port.SetDTR(value);
    }
    internal void ApplyFlowControl(System.IO.Ports.Handshake handshake) {
        SetHandshake(handshake);
        if (port != null)
            port.Flowcontrol = nativeFlowControl;
    }
    internal bool IsPortOpen() {
        return port != null && port.IsOpen;
    }
    internal void ApplyParity(System.IO.Ports.Parity parity) {
        SetParity(parity);
        if (port != null)
            port.Parity = nativeParity;
    }
    public override int ReadTimeout {
        get { return readTimeoutMs; }
        set { readTimeoutMs = value; }
    }
    internal bool GetRtsEnabled() {
        return rtsEnabled;
    }
    internal void SetRtsEnabled(bool value) {
        rtsEnabled = value;
        if (port != null)
            port.SetRTS(value);
    }
    internal void ApplyStopBits(System.IO.Ports.StopBits stopBits) {
        SetStopBits(stopBits);
        if (port != null)
            port.Stopbits = nativeStopBits;
    }
    public override int WriteTimeout {
        get { return writeTimeoutMs; }
        set { writeTimeoutMs = value; }
    }
    internal bool GetCarrierDetect() {
        // Modem line queries report false when there is no port.
        if (port == null)
            return false;
        return port.CD;
    }
    internal bool GetClearToSend() {
        if (port == null)
            return false;
        return port.CTS;
    }
    internal bool GetDataSetReady() {
        if (port == null)
            return false;
        return port.DSR;
    }
    [System.Runtime.CompilerServices.SpecialName]
    public int GetBytesAvailable() {
        // Returns 0 when there is no port.
        if (port == null)
            return 0;
        return port.Available();
    }
    public void OpenPort() {
        port.Open();
    }
    public override void Close() {
        // Flushes then closes but keeps the port object, so OpenPort can open it again; an already
        // closed port is skipped.
        if (IsPortOpen()) {
            Flush();
            port.Close();
        }
    }
    ~SerialPortStream() {
        // The finalizer runs Dispose(false), which still disposes the native port.
        Dispose(false);
    }
    protected override void Dispose(bool disposing) {
        // Errors from closing are written to the console and swallowed; the finally block always
        // disposes the native port and clears the field, so a second Dispose returns at once.
        if (port == null)
            return;
        try {
            if (port.IsOpen)
                Close();
        } catch (System.Exception ex) {
            System.Console.WriteLine(ex.Message);
        } finally {
            port.Dispose();
            port = null;
            base.Dispose(disposing);
        }
    }
    public void DiscardInBuffer() {
        if (port != null) {
            int available = port.Available();
            // The read timeout drops to 0 before draining so reads return what is available; it
            // stays 0 until the next read applies its own timeout.
            if (available > 0)
                UpdateReadTimeout(0);
            // Reads and discards until the port reports nothing available, since data may arrive
            // between reads.
            while (available > 0) {
                byte[] discarded = new byte[available];
                port.Read(discarded, 0, available);
                available = port.Available();
            }
        }
    }
    public void DiscardOutBuffer() {
        if (port != null)
            port.FlushOutput();
    }
    public override void Flush() {
        EnsureOpen();
        port.Flush();
    }
    public override System.IAsyncResult BeginRead(byte[] buffer, int offset, int count, System.AsyncCallback callback, object state) {
        return base.BeginRead(buffer, offset, count, callback, state);
    }
    public override int EndRead(System.IAsyncResult asyncResult) {
        return base.EndRead(asyncResult);
    }
    public override int Read(byte[] buffer, int offset, int count) {
        // Uses the ReadTimeout property; ReadWithTimeout lets callers pass a one-off timeout,
        // which then remains applied on the port.
        return ReadWithTimeout(buffer, offset, count, ReadTimeout);
    }
    internal int ReadWithTimeout(byte[] buffer, int offset, int count, int timeout) {
        if (buffer == null)
            throw new System.ArgumentNullException(ResourceStrings.GetString(1334260119), ResourceStrings.GetString(1334260098));
        if (offset < 0)
            throw new System.ArgumentOutOfRangeException(ResourceStrings.GetString(1334260507));
        if (count < 0)
            throw new System.ArgumentOutOfRangeException(ResourceStrings.GetString(1334260488));
        // e.g. buffer length 10, offset 8 and count 3 fail because only 2 bytes fit.
        if (buffer.Length - offset < count)
            throw new System.ArgumentException(ResourceStrings.GetString(1334260600));
        // Zero-byte requests return before the open check, so they succeed even on a closed
        // stream.
        if (count == 0)
            return 0;
        EnsureOpen();
        UpdateReadTimeout(timeout);
        int read = port.Read(buffer, offset, count);
        // A zero return is taken as a timeout, so Read never returns 0 to its caller.
        if (read == 0)
            throw new System.TimeoutException();
        return read;
    }
    public override int ReadByte() {
        return ReadByteWithTimeout(readTimeoutMs);
    }
    internal int ReadByteWithTimeout(int timeout) {
        EnsureOpen();
        UpdateReadTimeout(timeout);
        if (port.Read(singleByte, 0, 1) == 0)
            throw new System.TimeoutException();
        return singleByte[0];
    }
    public override System.IAsyncResult BeginWrite(byte[] buffer, int offset, int count, System.AsyncCallback callback, object state) {
        return base.BeginWrite(buffer, offset, count, callback, state);
    }
    public override void EndWrite(System.IAsyncResult asyncResult) {
        base.EndWrite(asyncResult);
    }
    public override void Write(byte[] buffer, int offset, int count) {
        WriteWithTimeout(buffer, offset, count, writeTimeoutMs);
    }
    internal void WriteWithTimeout(byte[] buffer, int offset, int count, int timeout) {
        // Writes are refused while a break is held.
        if (breakState)
            throw new System.InvalidOperationException(ResourceStrings.GetString(1334260111));
        if (buffer == null)
            throw new System.ArgumentNullException(ResourceStrings.GetString(1334260518));
        if (offset < 0)
            throw new System.ArgumentOutOfRangeException(ResourceStrings.GetString(1334260507));
        if (count < 0)
            throw new System.ArgumentOutOfRangeException(ResourceStrings.GetString(1334260488));
        // Here count 0 returns before the range check, whereas ReadWithTimeout checks the range
        // first.
        if (count == 0)
            return;
        if (buffer.Length - offset < count)
            throw new System.ArgumentException(ResourceStrings.GetString(1334260192));
        EnsureOpen();
        UpdateWriteTimeout(timeout);
        int written;
        // port.Write takes a buffer and count but no offset, so a nonzero offset first copies the
        // slice into a new array.
        if (offset == 0) {
            written = port.Write(buffer, count);
        } else {
            byte[] chunk = new byte[count];
            System.Array.Copy(buffer, offset, chunk, 0, count);
            written = port.Write(chunk, count);
        }
        // Only a zero written count is treated as a timeout; a partial count is not reported.
        if (written == 0)
            throw new System.TimeoutException(ResourceStrings.GetString(1334260190));
    }
    public override void WriteByte(byte value) {
        WriteByteWithTimeout(value, WriteTimeout);
    }
    internal void WriteByteWithTimeout(byte value, int timeout) {
        if (breakState)
            throw new System.InvalidOperationException(ResourceStrings.GetString(1334260111));
        EnsureOpen();
        UpdateWriteTimeout(timeout);
        if (port.Write(new byte[] { value }, 1) == 0)
            throw new System.TimeoutException(ResourceStrings.GetString(1334260190));
    }
    public void Configure(int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits, System.IO.Ports.Handshake handshake) {
        // Same order as the constructor, but each value is pushed to the existing port, starting
        // with the baud rate.
        ApplyBaudRate(baudRate);
        ApplyParity(parity);
        ApplyDataBits(dataBits);
        ApplyStopBits(stopBits);
        ApplyFlowControl(handshake);
    }
    private void EnsureOpen() {
        // A disposed stream (port null) and a closed port raise different exceptions.
        if (port == null)
            throw new System.ObjectDisposedException(ResourceStrings.GetString(1334260016));
        if (!port.IsOpen)
            throw new System.InvalidOperationException(ResourceStrings.GetString(1334260451));
    }
    private void UpdateWriteTimeout(int timeout) {
        if (appliedWriteTimeout != timeout) {
            appliedWriteTimeout = timeout;
            // The full timeout set is sent each time, pairing the new write value with the cached
            // read value.
            port.SetTimeout(-1, appliedReadTimeout, 0, appliedWriteTimeout, 0);
        }
    }
    private void UpdateReadTimeout(int timeout) {
        if (appliedReadTimeout != timeout) {
            appliedReadTimeout = timeout;
            port.SetTimeout(-1, appliedReadTimeout, 0, appliedWriteTimeout, 0);
        }
    }
    public override long Seek(long offset, System.IO.SeekOrigin origin) {
        throw new System.NotSupportedException(ResourceStrings.GetString(1334259840));
    }
    public override void SetLength(long value) {
        throw new System.NotSupportedException(ResourceStrings.GetString(1334259840));
    }
    [System.Runtime.CompilerServices.SpecialName]
    public int GetUnimplementedValue() {
        throw new System.NotImplementedException(ResourceStrings.GetString(1334260031));
    }
}
