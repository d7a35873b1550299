/*
 * Builds Modbus request frames and turns response frames into DoubleN readings through a native
 * protocol stack, as an abstract base whose derived classes supply the connection, read and write
 * operations. The builders and the frame decoders enter the static _lockObject, call
 * ModbusStack_init with the protocol type (0 TCP, 1 RTU, 2 ASCII), do their work and release the
 * lock in a finally block. Instance builders replace _message and _message_length and reset the
 * response fields, while the instance decoders read _responce_message and
 * _responce_message_length, so the received frame must be stored there in between. Internal static
 * builders return a new array and an out length instead of touching fields.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using Lorralor.Assemble.Model.Infrastructure.Exceptions;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Communication.Interfaces;

namespace Lorralor.Assemble.Model.Communication.Modbus
{
    /// <summary>
    /// 通过CASModbusStack_Win32_Release.dll来进行modbus通讯（RTU、ASCII、TCP）的通用类
    /// </summary>
    public abstract class ConnectModbusBase
    {
        #region Variable
        /// <summary>
        /// ModBus TCP 连接的默认端口
        /// </summary>
        public const UInt16 MODBUS_TCP_DEFAULT_PORT = 502;
        /// <summary>
        /// Modbus TCP Oblerio K-Bus 连接的默认端口
        /// </summary>
        public const UInt16 MODBUS_TCP_OBLERIO_KBUS_DEFAULT_PORT = 500;
        /// <summary>
        /// Modbus TCP 连接的超时时间
        /// </summary>
        protected const UInt16 MODBUS_TIMEOUT = 3;
        /// <summary>
        /// ModBus 消息的最大缓冲字节数
        /// </summary>
        public const UInt16 MODBUS_MAX_BUFFER_LENGTH = 255;
        /// <summary>
        /// 消息的长度
        /// </summary>
        protected uint _message_length = 0;
        /// <summary>
        /// 消息的长度
        /// </summary>
        protected int _responce_message_length = 0;
        /// <summary>
        /// modbus优先级类
        /// </summary>
        protected CommunicationInterface _comInterface;
        /// <summary>
        /// 协议栈访问锁
        /// </summary>
        protected static TraceLockObject _lockObject = new TraceLockObject(ce.zs(1204852565));
        #endregion
        #region DllImport

        /// <summary>
        /// 获取版本
        /// </summary>
        /// <returns></returns>
        [DllImport("CASModbusStack_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static uint ModbusStack_GetAPIMajorVersion();

        /// <summary>
        /// 获取版本子
        /// </summary>
        /// <returns></returns>
        [DllImport("CASModbusStack_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static uint ModbusStack_GetAPIMinorVersion();

        /// <summary>
        /// 构建读请求
        /// </summary>
        /// <param name="message"></param>
        /// <param name="message_length"></param>
        /// <param name="address"></param>
        /// <param name="function"></param>
        /// <param name="startingAddress"></param>
        /// <param name="quantity"></param>
        /// <returns></returns>
        [DllImport("CASModbusStack_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static uint ModbusStack_BuildReadRequest(byte[] message, ushort message_length, byte address, byte function, ushort startingAddress, ushort quantity);

        /// <summary>
        /// 构建写请求
        /// </summary>
        /// <param name="message"></param>
        /// <param name="message_length"></param>
        /// <param name="address"></param>
        /// <param name="function"></param>
        /// <param name="startingAddress"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        [DllImport("CASModbusStack_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static uint ModbusStack_BuildWriteRequest(byte[] message, ushort message_length, byte address, byte function, ushort startingAddress, ushort value);

        /// <summary>
        /// 构建写多请求
        /// </summary>
        /// <param name="message"></param>
        /// <param name="message_length"></param>
        /// <param name="address"></param>
        /// <param name="function"></param>
        /// <param name="startingAddress"></param>
        /// <param name="values"></param>
        /// <param name="quantity"></param>
        /// <returns></returns>
        [DllImport("CASModbusStack_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static uint ModbusStack_BuildWriteMultipleRequest(byte[] message, ushort message_length, byte address, byte function, ushort startingAddress, ushort[] values, ushort quantity);

        /// <summary>
        /// 解码服务器的响应
        /// </summary>
        /// <param name="message"></param>
        /// <param name="message_length"></param>
        /// <param name="address"></param>
        /// <param name="function"></param>
        /// <param name="quantity"></param>
        /// <param name="value"></param>
        /// <param name="valuesLength"></param>
        /// <returns></returns>
        [DllImport("CASModbusStack_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        unsafe public extern static uint ModbusStack_DecodeResponse(byte[] message, ushort message_length, byte* address, byte* function, ushort* quantity, ushort[] value, byte valueCountMax);

        /// <summary>
        /// 初始化堆栈
        /// </summary>
        /// <param name="deviceID">设备ID</param>
        /// <param name="type">Modbus 协议：0：Modbus/TCP、1：Modbus/RTU、2：Modbus/ASCII</param>
        /// <returns></returns>
        [DllImport("CASModbusStack_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static uint ModbusStack_init(ushort deviceID, byte type);

        #endregion

        #region 构造函数
        /// <summary>
        /// ModbusBase构造函数
        /// </summary>
        /// <param name="ci">通讯对象</param>
        public ConnectModbusBase(CommunicationInterface ci)
        {
            // The interface is kept as passed, without a null check, for derived classes to use.
            _comInterface = ci;
        }
        #endregion
        #region 虚方法
        /// <summary>
        /// Opening, closing and checking the transport are left to each derived class; none of the
        /// build or decode helpers below calls them.
        /// </summary>
        public abstract void Connect();
        public abstract void Disconnect();
        public abstract bool IsOpen();
        #endregion
        #region Modbus消息
        /// <summary>
        /// 消息
        /// </summary>
        protected byte[] _message = new byte[MODBUS_MAX_BUFFER_LENGTH];
        /// <summary>
        /// 响应消息
        /// </summary>
        protected byte[] _responce_message = new byte[MODBUS_MAX_BUFFER_LENGTH];
        /// <summary>
        /// 临时接收缓冲区
        /// </summary>
        protected byte[] _responce_message_buffer = new byte[1];

        /// <summary>
        /// 响应消息
        /// </summary>
        public byte[] ResponseMessage
        {
            // Returns the field's array itself, not a copy. Each builder assigns a fresh array to
            // the field, so a reference taken before a later build keeps the earlier bytes while
            // the property returns the new, zeroed buffer.
            get
            {
                return _responce_message;
            }
        }
        #endregion

        #region Read
        /// <summary>
        /// 读取方法
        /// </summary>
        /// <param name="address"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public abstract DoubleN Read(byte address, ModbusPortConfigItem config, bool trace);

        /// <summary>
        /// 读取方法
        /// </summary>
        /// <param name="address">设备Modbus ID</param>
        /// <param name="registerID">寄存器地址</param>
        /// <param name="function">功能码</param>
        /// <param name="count">读取数</param>
        /// <param name="trace">是否追踪</param>
        /// <param name="dataType">数据类型</param>
        /// <param name="signed">是否符号</param>
        /// <param name="order">字节顺序</param>
        /// <returns></returns>
        public abstract DoubleN Read(byte address, UInt16 registerID, ReadFunctions function, ushort count, bool trace, DataTypes dataType, bool signed, ByteOrders order);

        /// <summary>
        /// 读取方法，用于Phoenix OPC
        /// </summary>
        /// <param name="address">设备Modbus ID</param>
        /// <param name="registerID">寄存器地址</param>
        /// <param name="function">功能码</param>
        /// <param name="count">读取数</param>
        /// <param name="trace">是否追踪</param>
        /// <param name="dataType">数据类型</param>
        /// <param name="signed">是否符号</param>
        /// <param name="order">字节顺序</param>
        /// <returns></returns>
        public abstract DoubleN ReadDouble(byte address, UInt16 registerID, ReadFunctions function, ushort count, bool trace, DataTypes dataType, bool signed, ByteOrders order);

        //多参数
        /// <summary>
        /// 读取多值
        /// </summary>
        /// <param name="address"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public abstract DoubleN[] ReadMulti(byte address, ModbusPortConfigItem config, bool trace);

        /// <summary>
        /// 读取多值
        /// </summary>
        /// <param name="address">设备Modbus ID</param>
        /// <param name="function">功能码</param>
        /// <param name="startRegister">起始寄存器</param>
        /// <param name="quantity">数量</param>
        /// <param name="trace">是否追踪</param>
        /// <returns></returns>
        public abstract DoubleN[] ReadMulti(byte address, ReadFunctions function, ushort startRegister, ushort quantity, bool trace);
        #endregion

        /// <summary>
        /// 创建一个多类型通讯错误
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        protected static DoubleN[] CreateMultiCommunicationError(ModbusPortConfigItem config)
        {
            // The error array has one entry per sub-item in MultiConfigs, the same length
            // DecodeMultiValue returns for that config, so callers can index both results alike.
            return CreateMultiCommunicationError(config.MultiConfigs.Count);
        }

        //创建多类型通讯错误
        protected static DoubleN[] CreateMultiCommunicationError(int count)
        {
            // Each slot gets the CommunicationError null reason, so the result carries no readable
            // value; a count of 0 yields an empty array.
            DoubleN[] values = new DoubleN[count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = (DoubleN)NullReasons.CommunicationError;
            }
            return values;
        }

        #region 构造消息
        /// <summary>
        /// 构造修改通路消息
        /// </summary>
        /// <param name="type">0：Modbus/TCP、1：Modbus/RTU、2：Modbus/ASCII</param>
        /// <param name="address">设备Modbus ID</param>
        /// <param name="modbusId">Modbus寄存器地址</param>
        /// <param name="function">功能码</param>
        /// <param name="quantity">数量</param>
        protected void BuildReadMessage(byte type, byte address, ushort modbusId, byte function, ushort quantity)
        {
            // The init call selects the protocol type for the shared native stack before each
            // build. Holding the static lock across both calls stops another thread from
            // re-initialising for a different type between them, and Monitor.Exit in finally
            // releases it even if a native call throws.
            MonitorExt.Enter(_lockObject);
            try
            {
                //1、初始化堆栈
                ModbusStack_init(0, type);
                //2、创建缓冲区
                _message = new byte[MODBUS_MAX_BUFFER_LENGTH];//这个是关键
                // New, zeroed buffers replace the old ones so bytes from an earlier exchange
                // cannot be decoded again, and both lengths drop to 0; until a response is stored,
                // the instance decoders see length 0 and return CommunicationError.
                _responce_message = new byte[MODBUS_MAX_BUFFER_LENGTH];
                _responce_message_length = 0;
                _message_length = 0;
                // The native stack writes the frame into _message, limited to the 255-byte
                // capacity passed in, and returns the number of bytes built, which becomes the
                // count of _message bytes to send.
                _message_length = ModbusStack_BuildReadRequest(_message, MODBUS_MAX_BUFFER_LENGTH, address, function, modbusId, quantity);
            }
            finally
            {
                Monitor.Exit(_lockObject);
            }
        }

        /// <summary>
        /// 构造修改通路消息_通讯使用
        /// </summary>
        /// <param name="type">0：Modbus/TCP、1：Modbus/RTU、2：Modbus/ASCII</param>
        /// <param name="address">设备Modbus ID</param>
        /// <param name="modbusId">Modbus寄存器地址</param>
        /// <param name="function">功能码</param>
        /// <param name="quantity">数量</param>
        /// <param name="readMessageLength">读取报文长度</param>
        internal static byte[] BuildReadMessage(byte type, byte address, ushort modbusId, byte function, ushort quantity, out uint readMessageLength)
        {
            // This static form keeps no instance state: it builds into a local array and hands
            // back the array and its length, so callers with their own buffers still get the same
            // locking and init order.
            MonitorExt.Enter(_lockObject);
            try
            {
                //1、初始化堆栈
                ModbusStack_init(0, type);
                //2、创建缓冲区
                var Message = new byte[MODBUS_MAX_BUFFER_LENGTH];//这个是关键
                readMessageLength = 0;
                readMessageLength = ModbusStack_BuildReadRequest(Message, MODBUS_MAX_BUFFER_LENGTH, address, function, modbusId, quantity);
                return Message;
            }
            finally
            {
                Monitor.Exit(_lockObject);
            }
        }
        #endregion
        #region 解析消息

        /// <summary>
        /// 解码值
        /// </summary>
        /// <param name="message"></param>
        /// <param name="message_length"></param>
        /// <param name="type"></param>
        /// <param name="address"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public static DoubleN DecodeValue(byte[] message, int message_length, byte type, byte address, ModbusPortConfigItem config)
        {
            // Unpacks function, register count, data type, sign and byte order from the config
            // item and decodes the given frame with them.
            return DecodeValue(message, message_length, type, address, config.FunctionRead, config.Quantity, config.DataType, config.Signed, config.ByteOrder);
        }

        /// <summary>
        /// 解码值
        /// </summary>
        /// <param name="type"></param>
        /// <param name="address"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public DoubleN DecodeValue(byte type, byte address, ModbusPortConfigItem config)
        {
            // Same as the overload below but with values taken from the config item; it decodes
            // this instance's response fields.
            return DecodeValue(type, address, config.FunctionRead, config.Quantity, config.DataType, config.Signed, config.ByteOrder);
        }

        /// <summary>
        /// 解码值
        /// </summary>
        /// <param name="type"></param>
        /// <param name="address"></param>
        /// <param name="rfunction"></param>
        /// <param name="count"></param>
        /// <param name="dataType"></param>
        /// <param name="signed"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        public DoubleN DecodeValue(byte type, byte address, ReadFunctions rfunction, ushort count, DataTypes dataType, bool signed, ByteOrders order)
        {
            // Decodes whatever is currently in _responce_message with _responce_message_length;
            // after a build and before a response is stored, that length is 0 and the result is
            // CommunicationError.
            return DecodeValue(_responce_message, _responce_message_length, type, address, rfunction, count, dataType, signed, order);
        }

        /// <summary>
        /// 解码值
        /// </summary>
        /// <param name="message"></param>
        /// <param name="message_length"></param>
        /// <param name="type"></param>
        /// <param name="address"></param>
        /// <param name="rfunction"></param>
        /// <param name="count"></param>
        /// <param name="dataType"></param>
        /// <param name="signed"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        public static unsafe DoubleN DecodeValue(byte[] message, int message_length, byte type, byte address, ReadFunctions rfunction, ushort count, DataTypes dataType, bool signed, ByteOrders order)
        {
            // Decoding takes the same lock as building, because the native decoder is initialised
            // with the protocol type first and another thread's init must not land in between.
            MonitorExt.Enter(_lockObject);
            try
            {
                //初始化堆栈
                ModbusStack_init(0, type);
                // Any frame under 6 bytes, including an empty one with length 0, yields
                // CommunicationError without calling the decoder; init has already run by this
                // point.
                if (message_length < 6)
                    return (DoubleN)NullReasons.CommunicationError;
                int bit_sum;
                DoubleN number;//最终数值
                int i;
                // Values receives one entry per register requested and is what the shared type
                // decoder reads afterwards.
                ushort[] Values = new ushort[count];
                number = new DoubleN();//为Null无意义，被替换掉了。
                // number starts at 0 so the coil loop can build its result by shifting whole bytes
                // in from zero.
                number = 0d;
                // Coil and discrete input reads (functions 1 and 2) are taken straight from the
                // raw frame bytes; this path skips the native decoder, the function check and the
                // CRC check used for register reads.
                if (rfunction == ReadFunctions.F1_Read_Coil || rfunction == ReadFunctions.F2_Read_Input)
                {
                    // bit_sum starts at the index of the last byte. For an RTU frame of 6 bytes
                    // (address, function, byte count, one data byte, two CRC bytes) it is 5, then
                    // 3 after the CRC adjustment, which is the data byte. Only type 1 is adjusted;
                    // other types take the last byte as data.
                    bit_sum = message_length - 1;//总共的数组下标
                    if (type == 1)
                    {
                        //RTU模式下最后两个字节是CRC
                        bit_sum -= 2;
                    }
                    // One data byte is taken for every 8 coils requested, walking backwards from
                    // the end of the frame. As in the frame, the first data byte holds the first
                    // coils, so count 16 takes the last data byte as the high byte and the one
                    // before it as the low byte.
                    i = 0;
                    // The loop runs once per started group of 8 coils: count 1 to 8 takes one
                    // byte, 9 to 16 takes two, and a count of 0 takes none and returns 0.
                    while (i < count)
                    {
                        // For count 16 with the frame ending in data bytes 0x34 then 0x12, the
                        // first pass gives 0x12 and the second gives 0x12 * 256 + 0x34 = 0x1234 =
                        // 4660, so the first coil ends up as bit 0.
                        number = number * 256 + message[bit_sum];
                        i += 8;
                        bit_sum--;
                    }
                }
                else
                {
                    // dfunction starts as the requested function code; the decoder overwrites it,
                    // address and quantity through the pointers with what it read from the frame.
                    var dfunction = (byte)rfunction;
                    ushort quantity = count;
                    // The value cap is passed as a byte, so a count above 255 wraps, for example
                    // 300 becomes 44.
                    ModbusStack_DecodeResponse(message, (ushort)message_length, &address, &dfunction, &quantity, Values, (byte)quantity);
                    // A decoded function that differs from the requested one and a failed CRC
                    // check on an RTU frame both end in CRCException, so callers cannot tell the
                    // two apart by exception type. The CRC check runs only for type 1.
                    if (dfunction != (byte)rfunction || (type == 1 && CRCHelper.CheckCRC(ref message, message_length) == false))
                    {
                        throw new CRCException();
                    }
                    // Register data goes through the shared type decoder, which needs at least 1,
                    // 2 or 4 values depending on the data type.
                    number = DecodeValue(dataType, signed, order, Values);
                }
                return number;
            }
            finally
            {
                // Runs on the normal return, the early error return and the CRCException alike, so
                // a failed decode does not leave the lock held.
                Monitor.Exit(_lockObject);
            }
        }

        /// <summary>
        /// 解码多值
        /// </summary>
        /// <param name="type"></param>
        /// <param name="address"></param>
        /// <param name="config"></param>
        /// <param name="quantity"></param>
        /// <returns></returns>
        public DoubleN[] DecodeMultiValue(byte type, byte address, ModbusPortConfigItem config, ushort quantity)
        {
            // Decodes this instance's stored response against the config's sub-items; quantity is
            // the total number of registers requested, gaps included.
            return DecodeMultiValue(_responce_message, _responce_message_length, type, address, config, quantity);
        }

        /// <summary>
        /// 解码多值
        /// </summary>
        /// <param name="message"></param>
        /// <param name="message_length"></param>
        /// <param name="type"></param>
        /// <param name="address"></param>
        /// <param name="config"></param>
        /// <param name="quantity"></param>
        /// <returns></returns>
        public static unsafe DoubleN[] DecodeMultiValue(byte[] message, int message_length, byte type, byte address, ModbusPortConfigItem config, ushort quantity)
        {
            MonitorExt.Enter(_lockObject);
            try
            {
                //初始化堆栈
                ModbusStack_init(0, type);
                // A short frame gives one CommunicationError per sub-item rather than per
                // register, matching the size of the normal result.
                if (message_length < 6)
                    return CreateMultiCommunicationError(config);
                int value_sum;
                int count;
                ModbusPortConfigItem mpci;
                int i;
                int j;
                DoubleN[] values;
                // 0xFFFF marks that no item has been placed yet, so the first item takes its data
                // from Values[0] without a gap.
                ushort current_register = 0xFFFF;
                // Values holds quantity registers from the start of the request. Every item's
                // registers, together with the gaps between items, must fit within quantity, or
                // copying from Values throws IndexOutOfRangeException.
                ushort[] Values = new ushort[quantity];
                values = new DoubleN[config.MultiConfigs.Count];
                var dfunction = (byte)config.FunctionRead;
                // The cap (byte)quantity is read before the call, so the decoder cannot change it
                // through &quantity; a quantity above 255 wraps the same way as in the
                // single-value decode.
                ModbusStack_DecodeResponse(message, (ushort)message_length, &address, &dfunction, &quantity, Values, (byte)quantity);
                // Same rule as the single-value decode: a function mismatch or, for RTU only, a
                // bad CRC throws CRCException before any item is decoded.
                if (dfunction != (byte)config.FunctionRead || (type == 1 && CRCHelper.CheckCRC(ref message, message_length) == false))
                {
                    throw new CRCException();
                }
                value_sum = 0;
                count = 0;
                current_register = 0xFFFF;
                // Items are taken in MultiConfigs order and are expected in ascending register
                // order: an item at or below the previous item's last register gets no gap and
                // simply takes the next values in Values.
                for (i = 0; i < values.Length; i++)
                {
                    mpci = config.MultiConfigs[i];
                    count = GetDataTypeRegisterCount(mpci.DataType);
                    // One item with an unknown data type discards the whole batch, including items
                    // already decoded, and returns CommunicationError for every sub-item.
                    if (count == -1)
                        return CreateMultiCommunicationError(config);//创建的是自定义类型，属于通讯上的不可达
                    // The register gap is measured from the last register of the previous item.
                    // The index then moves on by one for each skipped address.
                    if (current_register != 0xFFFF)
                    {//非第一个参数
                        // For example, with the previous item ending at register 10 and this item
                        // at 13, the loop runs twice and value_sum grows by 2.
                        for (j = mpci.RegisterID - current_register - 1; j > 0; j--)
                        {
                            value_sum += 1;
                        }
                    }
                    // The last register of this item is remembered. So a 2-register item at 10
                    // followed by an item at 12 leaves no gap.
                    current_register = (ushort)(mpci.RegisterID + count - 1);
                    var data = new ushort[count];
                    // The item's registers are copied out of Values starting at value_sum. For a
                    // Float at register 100 followed by a Register at 103, the Float ends at 101
                    // and takes Values[0] and Values[1], value_sum becomes 2, the gap 103 - 101 -
                    // 1 = 1 raises it to 3, and the Register takes Values[3].
                    for (j = value_sum; j < value_sum + count; j++)
                    {
                        data[j - value_sum] = Values[j];
                    }
                    value_sum += count;

                    DoubleN tmp;
                    tmp = new DoubleN();
                    // Each item is decoded with its own data type, sign and byte order, so one
                    // response can mix types.
                    tmp = DecodeValue(mpci.DataType, mpci.Signed, mpci.ByteOrder, data);
                    values[i] = tmp;
                }
                return values;
            }
            finally
            {
                Monitor.Exit(_lockObject);
            }
        }

        /// <summary>
        /// 解码多值
        /// </summary>
        /// <param name="type"></param>
        /// <param name="address"></param>
        /// <param name="function"></param>
        /// <param name="quantity"></param>
        /// <returns></returns>
        public DoubleN[] DecodeMultiValue(byte type, byte address, byte function, ushort quantity)
        {
            return DecodeMultiValue(_responce_message, _responce_message_length, type, address, function, quantity);
        }

        /// <summary>
        /// 解码多值
        /// </summary>
        /// <param name="message"></param>
        /// <param name="message_length"></param>
        /// <param name="type"></param>
        /// <param name="address"></param>
        /// <param name="function"></param>
        /// <param name="quantity"></param>
        /// <returns></returns>
        public unsafe DoubleN[] DecodeMultiValue(byte[] message, int message_length, byte type, byte address, byte function, ushort quantity)
        {
            MonitorExt.Enter(_lockObject);
            try
            {
                //初始化堆栈
                ModbusStack_init(0, type);
                // Here quantity is both the register count and the result size, so a short frame
                // returns quantity CommunicationError entries.
                if (message_length < 6)
                {
                    DoubleN[] tmp_Values = new DoubleN[quantity];
                    for (int k = 0; k < tmp_Values.Length; k++)
                    {
                        tmp_Values[k] = (DoubleN)NullReasons.CommunicationError;
                    }
                    return tmp_Values;
                }
                int value_sum;
                int count;
                int i;
                int j;
                DoubleN[] values;
                ushort[] Values = new ushort[quantity];
                values = new DoubleN[quantity];
                var dfunction = function;
                // The roles are swapped compared with the other decoders: dfunction keeps the
                // requested code while function is overwritten by the decoded one and compared
                // after the call.
                ModbusStack_DecodeResponse(message, (ushort)message_length, &address, &function, &quantity, Values, (byte)quantity);
                if (function != dfunction || (type == 1 && CRCHelper.CheckCRC(ref message, message_length) == false))
                {
                    throw new CRCException();
                }
                value_sum = 0;
                // Each register becomes its own value; count stays 1, so value_sum moves by one
                // per item and there are no gaps.
                count = 1;
                for (i = 0; i < values.Length; i++)
                {
                    var data = new ushort[count];
                    for (j = value_sum; j < value_sum + count; j++)
                    {
                        data[j - value_sum] = Values[j];
                    }
                    value_sum += count;

                    DoubleN tmp;
                    tmp = new DoubleN();
                    // The register is split into low then high byte and read back with
                    // BitConverter.ToUInt16; on a little-endian host this returns data[0]
                    // unchanged, e.g. 0x1234 gives 0x34, 0x12 and then 4660. Results are unsigned,
                    // 0 to 65535.
                    tmp = BitConverter.ToUInt16(new[] { (byte)(data[0] % 256), (byte)(data[0] / 256) }, 0);
                    values[i] = tmp;
                }
                return values;
            }
            finally
            {
                Monitor.Exit(_lockObject);
            }
        }

        #endregion
        #region 值和0-1串的转换

        /// <summary>
        /// 解码值
        /// </summary>
        /// <param name="config"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public DoubleN Decode(ModbusPortConfigItem config, DoubleN[] values)
        {
            // Turns one DoubleN per register back into raw registers and decodes them by the
            // config's data type. A negative entry is taken as a 16-bit two's complement value: -2
            // casts to short -2 and then to 0xFFFE = 65534.
            var data = new ushort[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                // A single missing register makes the whole result CommunicationError, so no value
                // is built from partial registers.
                if (values[i].HasValue == false)//如果有为空的，返回空值
                    return (DoubleN)NullReasons.CommunicationError;
                if (values[i].Value < 0)
                    data[i] = (ushort)(short)values[i].Value;
                else
                    data[i] = (ushort)values[i].Value;
            }
            // The array must hold as many registers as the type needs (1, 2 or 4); fewer makes the
            // type decoder throw IndexOutOfRangeException.
            return DecodeValue(config.DataType, config.Signed, config.ByteOrder, data);
        }

        //解码值
        private static DoubleN DecodeValue(DataTypes dataType, bool signed, ByteOrders order, ushort[] Values)
        {
            //ToInt32、ToInt64、ToFloat要能够预知长度，这里是根据数据类型确认的，然后才能转换
            DoubleN number = new DoubleN();//最终数值
            number = 0d;
            byte[] buffer = null;
            // Values must have at least as many entries as GetDataTypeRegisterCount gives for the
            // type. BitConverter reads buffers in the host's byte order; the examples below assume
            // a little-endian host, where buffer[0] is the least significant byte.
            switch (dataType)
            {
                case DataTypes.Byte:
                    // Byte readings use only the low byte of the first register. For example,
                    // 0x0012 becomes 0x12 = 18. GetDataTypeRegisterCount counts one register for
                    // Byte.
                    number = Values[0] % 256;
                    break;
                case DataTypes.Register://读寄存器
                    // Low byte first, so on a little-endian host the register comes back as is;
                    // 0xFFFE reads as -2 when signed and 65534 when not.
                    buffer = new[] { (byte)(Values[0] % 256), (byte)(Values[0] / 256) };
                    if (signed)
                        number = BitConverter.ToInt16(buffer, 0);
                    else
                        number = BitConverter.ToUInt16(buffer, 0);
                    break;
                case DataTypes.Integer://读Int
                    // With Values {0x1234, 0x5678}, Low_Reg_High_Byte gives 0x12345678,
                    // High_Reg_High_Byte 0x56781234, Low_Reg_Low_Byte 0x34127856 and
                    // High_Reg_Low_Byte 0x78563412. An order outside these four leaves buffer
                    // null, and the conversion below then throws ArgumentNullException.
                    switch (order)//拼成一个字节数组读取
                    {
                        case ByteOrders.Low_Reg_High_Byte:
                            buffer = new[] { (byte)(Values[1] % 256), (byte)(Values[1] / 256), (byte)(Values[0] % 256), (byte)(Values[0] / 256) };
                            break;
                        case ByteOrders.High_Reg_High_Byte:
                            buffer = new[] { (byte)(Values[0] % 256), (byte)(Values[0] / 256), (byte)(Values[1] % 256), (byte)(Values[1] / 256) };
                            break;
                        case ByteOrders.Low_Reg_Low_Byte:
                            buffer = new[] { (byte)(Values[1] / 256), (byte)(Values[1] % 256), (byte)(Values[0] / 256), (byte)(Values[0] % 256) };
                            break;
                        case ByteOrders.High_Reg_Low_Byte:
                            buffer = new[] { (byte)(Values[0] / 256), (byte)(Values[0] % 256), (byte)(Values[1] / 256), (byte)(Values[1] % 256) };
                            break;
                        default:
                            break;
                    }
                    if (signed)
                        number = BitConverter.ToInt32(buffer, 0);
                    else
                        number = BitConverter.ToUInt32(buffer, 0);
                    break;
                case DataTypes.Float://读浮点
                    // Float uses the same four byte layouts as Integer. With Values {0x3F80,
                    // 0x0000}, Low_Reg_High_Byte gives the bits 0x3F800000, which is 1.0.
                    switch (order)//拼成一个字节组读取
                    {
                        case ByteOrders.Low_Reg_High_Byte:
                            buffer = new[] { (byte)(Values[1] % 256), (byte)(Values[1] / 256), (byte)(Values[0] % 256), (byte)(Values[0] / 256) };
                            break;
                        case ByteOrders.High_Reg_High_Byte:
                            buffer = new[] { (byte)(Values[0] % 256), (byte)(Values[0] / 256), (byte)(Values[1] % 256), (byte)(Values[1] / 256) };
                            break;
                        case ByteOrders.Low_Reg_Low_Byte:
                            buffer = new[] { (byte)(Values[1] / 256), (byte)(Values[1] % 256), (byte)(Values[0] / 256), (byte)(Values[0] % 256) };
                            break;
                        case ByteOrders.High_Reg_Low_Byte:
                            buffer = new[] { (byte)(Values[0] / 256), (byte)(Values[0] % 256), (byte)(Values[1] / 256), (byte)(Values[1] % 256) };
                            break;
                        default:
                            break;
                    }
                    number = BitConverter.ToSingle(buffer, 0);
                    break;
                case DataTypes.Integer64://读Int64
                    // The four registers follow the Integer pattern: Low_Reg_High_Byte makes
                    // Values[0] the most significant 16 bits and Values[3] the least, while
                    // High_Reg_High_Byte makes Values[0] the least significant. The two Low_Byte
                    // orders also swap the two bytes inside each register.
                    switch (order)//拼成一个字节数组读取
                    {
                        case ByteOrders.Low_Reg_High_Byte:
                            buffer = new[] { (byte)(Values[3] % 256), (byte)(Values[3] / 256), (byte)(Values[2] % 256), (byte)(Values[2] / 256), (byte)(Values[1] % 256), (byte)(Values[1] / 256), (byte)(Values[0] % 256), (byte)(Values[0] / 256) };
                            break;
                        case ByteOrders.High_Reg_High_Byte:
                            buffer = new[] { (byte)(Values[0] % 256), (byte)(Values[0] / 256), (byte)(Values[1] % 256), (byte)(Values[1] / 256), (byte)(Values[2] % 256), (byte)(Values[2] / 256), (byte)(Values[3] % 256), (byte)(Values[3] / 256) };
                            break;
                        case ByteOrders.Low_Reg_Low_Byte:
                            buffer = new[] { (byte)(Values[3] / 256), (byte)(Values[3] % 256), (byte)(Values[2] / 256), (byte)(Values[2] % 256), (byte)(Values[1] / 256), (byte)(Values[1] % 256), (byte)(Values[0] / 256), (byte)(Values[0] % 256) };
                            break;
                        case ByteOrders.High_Reg_Low_Byte:
                            buffer = new[] { (byte)(Values[0] / 256), (byte)(Values[0] % 256), (byte)(Values[1] / 256), (byte)(Values[1] % 256), (byte)(Values[2] / 256), (byte)(Values[2] % 256), (byte)(Values[3] / 256), (byte)(Values[3] % 256) };
                            break;
                        default:
                            break;
                    }
                    if (signed)
                        number = BitConverter.ToInt64(buffer, 0);
                    else
                        number = BitConverter.ToUInt64(buffer, 0);
                    break;
                case DataTypes.Float64://读Double
                    // Float64 mirrors the Integer64 layouts; with Values {0x3FF0, 0, 0, 0},
                    // Low_Reg_High_Byte gives the bits 0x3FF0000000000000, which is 1.0.
                    switch (order)//拼成一个字节数组读取
                    {
                        case ByteOrders.Low_Reg_High_Byte:
                            buffer = new[] { (byte)(Values[3] % 256), (byte)(Values[3] / 256), (byte)(Values[2] % 256), (byte)(Values[2] / 256), (byte)(Values[1] % 256), (byte)(Values[1] / 256), (byte)(Values[0] % 256), (byte)(Values[0] / 256) };
                            break;
                        case ByteOrders.High_Reg_High_Byte:
                            buffer = new[] { (byte)(Values[0] % 256), (byte)(Values[0] / 256), (byte)(Values[1] % 256), (byte)(Values[1] / 256), (byte)(Values[2] % 256), (byte)(Values[2] / 256), (byte)(Values[3] % 256), (byte)(Values[3] / 256) };
                            break;
                        case ByteOrders.Low_Reg_Low_Byte:
                            buffer = new[] { (byte)(Values[3] / 256), (byte)(Values[3] % 256), (byte)(Values[2] / 256), (byte)(Values[2] % 256), (byte)(Values[1] / 256), (byte)(Values[1] % 256), (byte)(Values[0] / 256), (byte)(Values[0] % 256) };
                            break;
                        case ByteOrders.High_Reg_Low_Byte:
                            buffer = new[] { (byte)(Values[0] / 256), (byte)(Values[0] % 256), (byte)(Values[1] / 256), (byte)(Values[1] % 256), (byte)(Values[2] / 256), (byte)(Values[2] % 256), (byte)(Values[3] / 256), (byte)(Values[3] % 256) };
                            break;
                        default:
                            break;
                    }
                    number = BitConverter.ToDouble(buffer, 0);
                    break;
                default://默认异常

                    // An unsupported data type becomes a DataTypeError null reason instead of an
                    // exception, so the caller sees no value rather than a thrown error.
                    number = (DoubleN)NullReasons.DataTypeError;
                    break;
            }
            return number;
        }

        //获取字段对应寄存器数量
        private static int GetDataTypeRegisterCount(DataTypes dataType)
        {
            // These counts must stay in step with the cases of the type decoder: DecodeMultiValue
            // uses them to slice Values, and a type missing here returns -1, which fails the whole
            // multi-value decode.
            switch (dataType)
            {
                case DataTypes.Byte:
                case DataTypes.Register:
                    return 1;
                case DataTypes.Integer:
                case DataTypes.Float:
                    return 2;
                case DataTypes.Integer64:
                case DataTypes.Float64:
                    return 4;
                default:
                    return -1;//未知数据类型
            }
        }

        #endregion
        #region 写

        /// <summary>
        /// 写寄存器
        /// </summary>
        /// <param name="address">设备Modbus地址</param>
        /// <param name="config">配置</param>
        /// <param name="value">值</param>
        /// <param name="trace">追踪</param>
        /// <returns></returns>
        public abstract bool Write(byte address, ModbusPortConfigItem config, double value, bool trace);

        /// <summary>
        /// 构建写消息
        /// </summary>
        /// <param name="type"> Modbus 协议类型：0：Modbus/TCP、1：Modbus/RTU、2：Modbus/ASCII</param>
        /// <param name="address">设备Modbus 地址</param>
        /// <param name="config"></param>
        /// <param name="value"></param>
        /// <param name="trace"></param>
        protected void BuildWriteMessage(byte type, byte address, ModbusPortConfigItem config, double value, bool trace)
        {
            // The response buffer and both lengths are reset as in the read builder; _message is
            // not cleared here but replaced by the array CreateWriteMessage returns, and
            // _message_length is filled through the out argument.
            MonitorExt.Enter(_lockObject);
            try
            {
                //1、初始化堆栈
                ModbusStack_init(0, type);
                //2、创建缓冲区
                _responce_message = new byte[MODBUS_MAX_BUFFER_LENGTH];
                _responce_message_length = 0;
                _message_length = 0;
                //4、构造写消息
                _message = CreateWriteMessage(type, address, config, value, trace, out _message_length);
            }
            finally
            {
                Monitor.Exit(_lockObject);
            }
        }

        /// <summary>
        /// 构建写消息
        /// </summary>
        /// <param name="type"> Modbus 协议类型：0：Modbus/TCP、1：Modbus/RTU、2：Modbus/ASCII</param>
        /// <param name="address">设备Modbus 地址</param>
        /// <param name="config"></param>
        /// <param name="value"></param>
        /// <param name="trace"></param>
        /// <param name="writeMessageLength">写出报文长度</param>
        internal static byte[] BuildWriteMessage(byte type, byte address, ModbusPortConfigItem config, double value, bool trace, out uint writeMessageLength)
        {
            // Static form for callers with their own buffers; init and build run under the same
            // lock as the instance builders.
            MonitorExt.Enter(_lockObject);
            try
            {
                //1、初始化堆栈
                ModbusStack_init(0, type);
                writeMessageLength = 0;
                return CreateWriteMessage(type, address, config, value, trace, out writeMessageLength);
            }
            finally
            {
                Monitor.Exit(_lockObject);
            }
        }

        /// <summary>
        /// 构建写消息
        /// </summary>
        /// <param name="type"> Modbus 协议类型：0：Modbus/TCP、1：Modbus/RTU、2：Modbus/ASCII</param>
        /// <param name="address">设备Modbus 地址</param>
        /// <param name="config">配置项</param>
        /// <param name="value"></param>
        /// <param name="trace"></param>
        /// <param name="writeMessageLength">写出报文长度</param>
        private static byte[] CreateWriteMessage(byte type, byte address, ModbusPortConfigItem config, double value, bool trace, out uint writeMessageLength)
        {
            byte[] message;
            writeMessageLength = 0;
            ushort[] values;
            // Only functions 5, 6, 15 and 16 build a frame; any other function returns a zeroed
            // 255-byte buffer with length 0.
            switch (config.FunctionWrite)
            {
                case WriteFunctions.F5_Write_Coil:
                case WriteFunctions.F6_Write_Single_Register:
                    ushort data;
                    // Negative values are sent as 16-bit two's complement and fractions are
                    // dropped by the cast: -1 becomes 0xFFFF = 65535 and 12.7 becomes 12.
                    if (value < 0)
                        data = (ushort)(short)value;
                    else
                        data = (ushort)value;
                    if (trace)
                    {
                        // With tracing on, the log shows the requested value next to the register
                        // value actually sent, e.g. -1->65535.
                        LogMfc.Debug("[SingleWrite]" + value.ToString() + "->" + data.ToString());
                    }
                    message = new byte[MODBUS_MAX_BUFFER_LENGTH];
                    // The request goes to config.RegisterID with the config's function code; F5
                    // and F6 share this path and differ only in that code.
                    writeMessageLength = ModbusStack_BuildWriteRequest(message, MODBUS_MAX_BUFFER_LENGTH, address, (byte)config.FunctionWrite, config.RegisterID, data);
                    break;
                case WriteFunctions.F15_Force_Multiple_Coils:
                    // Only the first two entries carry data, filled from the bytes of the 16-bit
                    // value. The data bytes of a TCP or RTU frame are then overwritten below.
                    values = new ushort[16];
                    byte[] buffer = null;
                    // Signed picks a short cast, unsigned a ushort cast, and on a little-endian
                    // host buffer[0] is the low byte. For value 5, buffer is 0x05, 0x00, so the
                    // first and third coils are set; -1 as signed gives 0xFF, 0xFF and sets all
                    // 16.
                    if (config.Signed)
                        buffer = BitConverter.GetBytes((short)value);
                    else
                        buffer = BitConverter.GetBytes((ushort)value);
                    values[0] = buffer[0];
                    values[1] = buffer[1];
                    message = new byte[MODBUS_MAX_BUFFER_LENGTH];
                    // Quantity is the coil count from the config; the data bytes the stack builds
                    // from values are then replaced below for TCP and RTU.
                    writeMessageLength = ModbusStack_BuildWriteMultipleRequest(message, MODBUS_MAX_BUFFER_LENGTH, address, (byte)WriteFunctions.F15_Force_Multiple_Coils, config.RegisterID, values, config.Quantity);
                    // The data bytes follow the function, start, quantity and byte count. For TCP,
                    // that is after 7 header bytes, which puts the data at byte 13. For RTU the
                    // data starts at byte 7. As in a coil read, the low byte holds the first 8
                    // coils, and the frame has a second data byte only for more than 8 coils. The
                    // ASCII frame is text and keeps the bytes the stack built.
                    if (type == (byte)ModbusTypes.TCP)
                    {
                        message[13] = buffer[0];
                        if (config.Quantity > 8)
                            message[14] = buffer[1];
                    }
                    else if (type == (byte)ModbusTypes.RTU)
                    {
                        message[7] = buffer[0];
                        if (config.Quantity > 8)
                            message[8] = buffer[1];
                        // After the data bytes are changed, the CRC is computed again over the
                        // frame minus its last two bytes and written to those two bytes.
                        var buffer1 = CRCHelper.CreateCRC(ref message, (int)writeMessageLength - 2);
                        message[writeMessageLength - 2] = buffer1[0];
                        message[writeMessageLength - 1] = buffer1[1];
                    }
                    break;
                case WriteFunctions.F16_Write_Multiple_Registers:
                    // values and buffer start null; a data type or byte order with no case below
                    // leaves values null, which skips the build.
                    values = null;
                    buffer = null;
                    switch (config.DataType)
                    {
                        case DataTypes.Register:
                            if (config.Signed)
                                buffer = BitConverter.GetBytes((short)value);
                            else
                                buffer = BitConverter.GetBytes((ushort)value);
                            // With value 0x1234 (4660), buffer is 0x34, 0x12 on a little-endian
                            // host; the two High_Byte orders send the register 0x3412 and the two
                            // Low_Byte orders send 0x1234.
                            switch (config.ByteOrder)
                            {
                                case ByteOrders.Low_Reg_High_Byte:
                                    values = new ushort[1] { (ushort)(buffer[0] * 256 + buffer[1]) };
                                    break;
                                case ByteOrders.High_Reg_High_Byte:
                                    values = new ushort[1] { (ushort)(buffer[0] * 256 + buffer[1]) };
                                    break;
                                case ByteOrders.Low_Reg_Low_Byte:
                                    values = new ushort[1] { (ushort)(buffer[1] * 256 + buffer[0]) };
                                    break;
                                case ByteOrders.High_Reg_Low_Byte:
                                    values = new ushort[1] { (ushort)(buffer[1] * 256 + buffer[0]) };
                                    break;
                            }
                            break;
                        case DataTypes.Integer:
                            // The double is cast to int or uint, dropping any fraction before the
                            // bytes are taken, so 12.7 is sent as 12.
                            if (config.Signed)
                                buffer = BitConverter.GetBytes((int)value);
                            else
                                buffer = BitConverter.GetBytes((uint)value);
                            // With value 0x12345678, buffer is 0x78, 0x56, 0x34, 0x12. The
                            // registers sent are Low_Reg_High_Byte {0x7856, 0x3412},
                            // High_Reg_High_Byte {0x3412, 0x7856}, Low_Reg_Low_Byte {0x5678,
                            // 0x1234} and High_Reg_Low_Byte {0x1234, 0x5678}.
                            switch (config.ByteOrder)
                            {
                                case ByteOrders.Low_Reg_High_Byte:
                                    values = new ushort[2] { (ushort)(buffer[0] * 256 + buffer[1]), (ushort)(buffer[2] * 256 + buffer[3]) };
                                    break;
                                case ByteOrders.High_Reg_High_Byte:
                                    values = new ushort[2] { (ushort)(buffer[2] * 256 + buffer[3]), (ushort)(buffer[0] * 256 + buffer[1]) };
                                    break;
                                case ByteOrders.Low_Reg_Low_Byte:
                                    values = new ushort[2] { (ushort)(buffer[1] * 256 + buffer[0]), (ushort)(buffer[3] * 256 + buffer[2]) };
                                    break;
                                case ByteOrders.High_Reg_Low_Byte:
                                    values = new ushort[2] { (ushort)(buffer[3] * 256 + buffer[2]), (ushort)(buffer[1] * 256 + buffer[0]) };
                                    break;
                            }
                            break;
                        case DataTypes.Float:
                            buffer = BitConverter.GetBytes((float)value);
                            // Float takes the four bytes of the single-precision value with the
                            // same register layouts as Integer. For 1.0, buffer is 0x00, 0x00,
                            // 0x80, 0x3F, so High_Reg_Low_Byte sends {0x3F80, 0x0000} and
                            // Low_Reg_Low_Byte {0x0000, 0x3F80}.
                            switch (config.ByteOrder)
                            {
                                case ByteOrders.Low_Reg_High_Byte:
                                    values = new ushort[2] { (ushort)(buffer[0] * 256 + buffer[1]), (ushort)(buffer[2] * 256 + buffer[3]) };
                                    break;
                                case ByteOrders.High_Reg_High_Byte:
                                    values = new ushort[2] { (ushort)(buffer[2] * 256 + buffer[3]), (ushort)(buffer[0] * 256 + buffer[1]) };
                                    break;
                                case ByteOrders.Low_Reg_Low_Byte:
                                    values = new ushort[2] { (ushort)(buffer[1] * 256 + buffer[0]), (ushort)(buffer[3] * 256 + buffer[2]) };
                                    break;
                                case ByteOrders.High_Reg_Low_Byte:
                                    values = new ushort[2] { (ushort)(buffer[3] * 256 + buffer[2]), (ushort)(buffer[1] * 256 + buffer[0]) };
                                    break;
                            }
                            break;
                        case DataTypes.Integer64:
                            if (config.Signed)
                                buffer = BitConverter.GetBytes((long)value);
                            else
                                buffer = BitConverter.GetBytes((ulong)value);
                            // The 64-bit layouts extend the 32-bit ones to four registers: the
                            // Low_Byte orders keep each pair in natural byte order, with
                            // Low_Reg_Low_Byte putting the least significant register first and
                            // High_Reg_Low_Byte the most significant, while the High_Byte orders
                            // swap the bytes inside each register.
                            switch (config.ByteOrder)
                            {
                                case ByteOrders.Low_Reg_High_Byte:
                                    values = new ushort[4] { (ushort)(buffer[0] * 256 + buffer[1]), (ushort)(buffer[2] * 256 + buffer[3]), (ushort)(buffer[4] * 256 + buffer[5]), (ushort)(buffer[6] * 256 + buffer[7]) };
                                    break;
                                case ByteOrders.High_Reg_High_Byte:
                                    values = new ushort[4] { (ushort)(buffer[6] * 256 + buffer[7]), (ushort)(buffer[4] * 256 + buffer[5]), (ushort)(buffer[2] * 256 + buffer[3]), (ushort)(buffer[0] * 256 + buffer[1]) };
                                    break;
                                case ByteOrders.Low_Reg_Low_Byte:
                                    values = new ushort[4] { (ushort)(buffer[1] * 256 + buffer[0]), (ushort)(buffer[3] * 256 + buffer[2]), (ushort)(buffer[5] * 256 + buffer[4]), (ushort)(buffer[7] * 256 + buffer[6]) };
                                    break;
                                case ByteOrders.High_Reg_Low_Byte:
                                    values = new ushort[4] { (ushort)(buffer[7] * 256 + buffer[6]), (ushort)(buffer[5] * 256 + buffer[4]), (ushort)(buffer[3] * 256 + buffer[2]), (ushort)(buffer[1] * 256 + buffer[0]) };
                                    break;
                            }
                            break;
                        case DataTypes.Float64:
                            buffer = BitConverter.GetBytes((double)value);
                            // For 1.0 as a double, buffer ends with 0xF0, 0x3F after six zero
                            // bytes, so High_Reg_Low_Byte sends {0x3FF0, 0, 0, 0}.
                            switch (config.ByteOrder)
                            {
                                case ByteOrders.Low_Reg_High_Byte:
                                    values = new ushort[4] { (ushort)(buffer[0] * 256 + buffer[1]), (ushort)(buffer[2] * 256 + buffer[3]), (ushort)(buffer[4] * 256 + buffer[5]), (ushort)(buffer[6] * 256 + buffer[7]) };
                                    break;
                                case ByteOrders.High_Reg_High_Byte:
                                    values = new ushort[4] { (ushort)(buffer[6] * 256 + buffer[7]), (ushort)(buffer[4] * 256 + buffer[5]), (ushort)(buffer[2] * 256 + buffer[3]), (ushort)(buffer[0] * 256 + buffer[1]) };
                                    break;
                                case ByteOrders.Low_Reg_Low_Byte:
                                    values = new ushort[4] { (ushort)(buffer[1] * 256 + buffer[0]), (ushort)(buffer[3] * 256 + buffer[2]), (ushort)(buffer[5] * 256 + buffer[4]), (ushort)(buffer[7] * 256 + buffer[6]) };
                                    break;
                                case ByteOrders.High_Reg_Low_Byte:
                                    values = new ushort[4] { (ushort)(buffer[7] * 256 + buffer[6]), (ushort)(buffer[5] * 256 + buffer[4]), (ushort)(buffer[3] * 256 + buffer[2]), (ushort)(buffer[1] * 256 + buffer[0]) };
                                    break;
                            }
                            break;
                    }
                    message = new byte[MODBUS_MAX_BUFFER_LENGTH];
                    // When no case filled values, no request is built: the buffer stays zeroed and
                    // writeMessageLength stays 0.
                    if (values != null && values.Length != 0)
                    {
                        // The register count passed is config.Quantity, not values.Length, so the
                        // config's quantity and the data type's 1, 2 or 4 registers are expected
                        // to agree.
                        writeMessageLength = ModbusStack_BuildWriteMultipleRequest(message, MODBUS_MAX_BUFFER_LENGTH, address, (byte)config.FunctionWrite, config.RegisterID, values, config.Quantity);
                    }
                    break;
                default:
                    message = new byte[MODBUS_MAX_BUFFER_LENGTH];
                    break;
            }
            return message;
        }

        /// <summary>
        /// 写寄存器
        /// </summary>
        /// <param name="address">设备Modbus地址</param>
        /// <param name="registerId">寄存器地址</param>
        /// <param name="value">待写指令</param>
        /// <param name="trace"></param>
        /// <returns></returns>
        public abstract bool WriteRegister(byte address, ushort registerId, UInt16 value, bool trace);

        /// <summary>
        /// 构建写寄存器消息
        /// </summary>
        /// <param name="type"> Modbus 协议类型：0：Modbus/TCP、1：Modbus/RTU、2：Modbus/ASCII</param>
        /// <param name="address">设备Modbus 地址</param>
        /// <param name="registerId">modbus 寄存器地址</param>
        /// <param name="value">待写指令</param>
        protected void BuildWriteMessage(byte type, byte address, ushort registerId, UInt16 value)
        {
            // Function code 6 is fixed here, so this builds a single-register write whatever the
            // config says; buffers and lengths are reset as in the read builder.
            MonitorExt.Enter(_lockObject);
            try
            {
                //1、初始化堆栈
                ModbusStack_init(0, type);
                //2、创建缓冲区
                _message = new byte[MODBUS_MAX_BUFFER_LENGTH];//这个是关键
                _responce_message = new byte[MODBUS_MAX_BUFFER_LENGTH];
                _responce_message_length = 0;
                _message_length = 0;
                _message_length = ModbusStack_BuildWriteRequest(_message, MODBUS_MAX_BUFFER_LENGTH, address, 6, registerId, value);
            }
            finally
            {
                Monitor.Exit(_lockObject);
            }
        }

        /// <summary>
        /// 构建写寄存器消息
        /// </summary>
        /// <param name="type"> Modbus 协议类型：0：Modbus/TCP、1：Modbus/RTU、2：Modbus/ASCII</param>
        /// <param name="address">设备Modbus 地址</param>
        /// <param name="registerId"></param>
        /// <param name="value"></param>
        /// <param name="writeMessageLength">写出报文长度</param>
        /// <returns></returns>
        internal static byte[] BuildWriteMessage(byte type, byte address, ushort registerId, UInt16 value, out uint writeMessageLength)
        {
            // Static form of the single-register write: it uses the same fixed function code 6 and
            // returns a fresh buffer and length instead of touching instance fields.
            MonitorExt.Enter(_lockObject);
            try
            {
                //1、初始化堆栈
                ModbusStack_init(0, type);
                //2、创建缓冲区
                var Message = new byte[MODBUS_MAX_BUFFER_LENGTH];
                writeMessageLength = 0;
                writeMessageLength = ModbusStack_BuildWriteRequest(Message, MODBUS_MAX_BUFFER_LENGTH, address, 6, registerId, value);
                return Message;
            }
            finally
            {
                Monitor.Exit(_lockObject);
            }
        }

        /// <summary>
        /// 写寄存器
        /// </summary>
        /// <param name="address">设备Modbus地址</param>
        /// <param name="registerId">寄存器地址</param>
        /// <param name="value">待写指令</param>
        /// <param name="trace">跟踪</param>
        /// <returns></returns>
        public abstract bool WriteRegisterDouble(byte address, ushort registerId, UInt16 value, bool trace);

        /// <summary>
        /// 写寄存器
        /// </summary>
        /// <param name="address">设备Modbus地址</param>
        /// <param name="registerId">寄存器地址</param>
        /// <param name="value">待写指令</param>
        /// <param name="trace">追踪</param>
        /// <param name="priority">优先级 1优先级大2 区分通讯队列顺序</param>
        /// <returns></returns>
        public abstract bool WriteRegisterDouble(byte address, ushort registerId, UInt16 value, bool trace, int priority);

        /// <summary>
        /// 写寄存器
        /// </summary>
        /// <param name="address">设备Modbus地址</param>
        /// <param name="registerId">寄存器地址</param>
        /// <param name="value">待写指令</param>
        /// <param name="trace">追踪</param>
        /// <returns></returns>
        public abstract bool WriteMultiRegister(byte address, ushort registerId, UInt16[] value, bool trace);

        /// <summary>
        /// 构建写寄存器消息
        /// </summary>
        /// <param name="type"> Modbus 协议类型：0：Modbus/TCP、1：Modbus/RTU、2：Modbus/ASCII</param>
        /// <param name="address">设备Modbus 地址</param>
        /// <param name="registerId">modbus 寄存器地址</param>
        /// <param name="value">待写指令</param>
        protected void BuildWriteMultiMessage(byte type, byte address, ushort registerId, UInt16[] value)
        {
            // Function code 16 is fixed and the register count comes from value.Length. value must
            // not be null; value.Length is read inside the try, so a NullReferenceException still
            // releases the lock, though the buffers have already been reset by then.
            MonitorExt.Enter(_lockObject);
            try
            {
                //1、初始化堆栈
                ModbusStack_init(0, type);
                //2、创建缓冲区
                _message = new byte[MODBUS_MAX_BUFFER_LENGTH];//这个是关键
                _responce_message = new byte[MODBUS_MAX_BUFFER_LENGTH];
                _responce_message_length = 0;
                _message_length = 0;
                _message_length = ModbusStack_BuildWriteMultipleRequest(_message, MODBUS_MAX_BUFFER_LENGTH, address, 16, registerId, value, (ushort)value.Length);
            }
            finally
            {
                Monitor.Exit(_lockObject);
            }
        }
        #endregion
    }
}
