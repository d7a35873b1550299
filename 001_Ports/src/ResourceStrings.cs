/// <summary>Reads the assembly's encoded strings from an embedded resource.</summary>
internal static partial class ResourceStrings {
    /// <summary>
    /// Created on the first cache miss and set back to null once the cache holds 46 strings; a null
    /// reader is what makes GetString reopen the resource and derive the key again.
    /// </summary>
    private static ResourceReader reader;
    /// <summary>
    /// Read only when the resource header gives a zero key length: -1 means every entry carries its
    /// own length prefix, 0 means entries have no key bytes, and any other value is the shared
    /// per-entry key length.
    /// </summary>
    private static short storedKeyLength;
    private static int seed;
    private static int state;
    /// <summary>
    /// The executing assembly's public key token, or null when its name has none; it masks decoded
    /// bytes and is cleared together with the reader.
    /// </summary>
    private static byte[] publicKeyToken;
    /// <summary>
    /// Key bytes shared by every entry, read once from the header when its key length is nonzero;
    /// when set, entries carry no key prefix of their own.
    /// </summary>
    private static byte[] storedKey;
    private static StringCache cache;
    /// <summary>
    /// Key derived when the resource is opened; it locates entries by id and unmasks each per-entry
    /// key byte by byte.
    /// </summary>
    private static int key;
    private static DecodeMode mode;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static ResourceStrings() {
        int baseSeed = -716958058;
        int seedOffset = -481851137 + baseSeed;
        // StringCache rounds 46 doubled (92) up to 128 slots, so it would grow only at 65 entries,
        // while GetString releases the reader at 46.
        cache = new StringCache(46);
        // The seed computed here feeds only the first key derivation, which reads it and then
        // zeroes it.
        seed += ~-~-(-~~-~(891421456 - baseSeed ^ seedOffset));
        // With Enabled set, the load in GetString skips the branch that overwrites state when this
        // flag is clear.
        mode = DecodeMode.Enabled | mode;
    }

    /// <summary>Returns a string for an identifier.</summary>
    /// <returns>A string for an identifier.</returns>
    /// <param name="id">The identifier to retrieve.</param>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static string GetString(int id) {
        StringCache bd = cache;
        // StringCache has no locking of its own, so both overloads run under a lock on the cache
        // object; Monitor is reentrant, so the nested GetString(id, true) call below runs under
        // the same lock.
        System.Threading.Monitor.Enter(bd);
        try {
            string str1 = cache.GetValue(id);
            if (str1 != null)
                return str1;
            // On a miss the string is decoded here; whether it is then stored still depends on the
            // entry's skip-cache flag.
            return GetString(id, true);
        } finally {
            System.Threading.Monitor.Exit(bd);
        }
    }

    /// <summary>Returns a string for an identifier and optionally adds the string to the cache.</summary>
    /// <returns>A string for an identifier.</returns>
    /// <param name="id">The identifier to retrieve.</param>
    /// <param name="addToCache">True to add the string to the cache, false otherwise.</param>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string GetString(int id, bool addToCache) {
        int baseValue = 1611545207;
        int offsetValue = 737795860 + baseValue;
        // Set only after a redirect entry swaps in a new id, so the next pass checks the cache for
        // that id before decoding it.
        bool lookUpCache = false;
        while (true) {
            string result;
            if (lookUpCache) {
                result = cache.GetValue(id);
                if (result != null)
                    return result;
            }
            int currentKey;
            // First call, or first miss after the cache filled and the reader was released: open
            // the embedded resource, read its key header and derive the key.
            if (reader == null) {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                state |= (337527424 ^ baseValue) + offsetValue;
                // The resource name is built two characters per int: each part's low 16 bits and
                // high 16 bits become one character each, in the order the Append calls show.
                System.Text.StringBuilder nameBuilder = new System.Text.StringBuilder();
                int part = 1275395867 + baseValue - offsetValue;
                nameBuilder.Append((char)part).Append((char)(part >> 16));
                part = baseValue ^ -872086539 ^ offsetValue;
                nameBuilder.Append((char)part).Append((char)(part >> 16));
                part = baseValue + 871091208 + offsetValue;
                nameBuilder.Append((char)(part >> 16)).Append((char)part);
                part = 202863628 - baseValue - offsetValue;
                nameBuilder.Append((char)part).Append((char)(part >> 16));
                part = baseValue + 871091204 + offsetValue;
                nameBuilder.Append((char)part).Append((char)(part >> 16));
                part = baseValue ^ -872414219 ^ offsetValue;
                nameBuilder.Append((char)part).Append((char)(part >> 16));
                reader = new ResourceReader(assembly.GetManifestResourceStream(nameBuilder.ToString()));
                // The first header short, once unmasked, is either a length of shared key bytes to
                // read, or zero, in which case a second short follows describing per-entry key
                // lengths.
                short keyLength = (short)(reader.ReadInt16() ^ (short)~-~-(-~-~~-~(-737791692 - baseValue + offsetValue)));
                if (keyLength == 0)
                    storedKeyLength = (short)(reader.ReadInt16() ^ (short)(-~-~-~~-~(737817304 + baseValue - offsetValue)));
                else
                    storedKey = reader.ReadBytes(keyLength);
                System.Reflection.AssemblyName assemblyName = GetAssemblyName(assembly);
                // An unsigned assembly yields null here, which changes how the token-mask step
                // below behaves.
                publicKeyToken = GetPublicKeyToken(assemblyName);
                currentKey = seed;
                // Zeroing the seed means the value from the static constructor feeds only this
                // first derivation.
                seed = 0;
                currentKey ^= 1034378058 - baseValue + offsetValue;
                currentKey ^= baseValue + 916711601 ^ offsetValue;
                int sum = 0;
                int mixed = (baseValue ^ -1072164205) + offsetValue ^ currentKey;
                int checksum = (737792687 + baseValue ^ offsetValue) * mixed % (-710054183 - baseValue + offsetValue);
                // Each value the sequence yields is folded into checksum: sum grows by half the
                // running checksum and checksum is XORed with sum plus the value; the final
                // checksum is added to the key.
                ISequenceEnumerator<int> enumerator = new Sequences.ThreadSequence(baseValue ^ 335141890 ^ offsetValue) { Offset = checksum }.GetEnumerator();
                try {
                    while (((IEnumeratorCore)enumerator).MoveNext()) {
                        int item = enumerator.GetCurrent();
                        sum += checksum >> 1;
                        checksum ^= sum + item;
                    }
                } finally {
                    // The enumerator is disposed even when MoveNext throws.
                    if (enumerator != null)
                        enumerator.Dispose();
                }
                currentKey ^= ~-~-(-~~-~(656797033 - baseValue + offsetValue));
                currentKey += checksum;
                state = state & baseValue + 1006231174 - offsetValue ^ (-335136392 ^ baseValue ^ offsetValue);
                key = currentKey;
                // mode carries Enabled from the static constructor, so this overwrite of state
                // only happens if that flag has been cleared.
                if ((mode & DecodeMode.Enabled) == 0)
                    state = baseValue + 737834938 ^ offsetValue;
            } else {
                // Later calls reuse the key derived on load and skip the header reads.
                currentKey = key;
            }
            // For this one state value the method returns a fixed three-character string without
            // reading any entry.
            if (state == (-335085774 ^ baseValue) - offsetValue) {
                char[] marker = new char[3];
                marker[0] = (char)(-737795772 - baseValue + offsetValue);
                marker[1] = '0';
                marker[2] = (char)(baseValue + 737795932 ^ offsetValue);
                return new string(marker);
            }
            // The entry's stream offset is the id XORed with constants and the current key, so ids
            // are not stream positions themselves.
            int position = id ^ 1094606619 - baseValue + offsetValue ^ currentKey;
            position ^= (-693180296 ^ baseValue) - offsetValue;
            reader.GetStream().Position = position;
            byte[] entryKey;
            // Key source in priority order: shared header bytes, then a per-entry length (read
            // from a prefix when storedKeyLength is -1, fixed otherwise), where a length of zero
            // gives no key.
            if (storedKey != null) {
                entryKey = storedKey;
            } else {
                short entryKeyLength;
                if (storedKeyLength == -1)
                    entryKeyLength = (short)(reader.ReadInt16() ^ -737803097 - baseValue + offsetValue ^ position);
                else
                    entryKeyLength = storedKeyLength;
                if (entryKeyLength == 0) {
                    entryKey = null;
                } else {
                    entryKey = reader.ReadBytes(entryKeyLength);
                    // Each key byte is XORed with one byte of key, cycling low to high: index 0
                    // uses bits 0-7, index 1 bits 8-15, index 4 bits 0-7 again.
                    for (int index = 0; index != entryKey.Length; index++)
                        entryKey[index] ^= (byte)(key >> ((3 & index) << 3));
                }
            }
            // Unmasked with the position and key, this word holds the flag bits and the data
            // length, or the redirect marker tested next.
            int header = reader.ReadInt32() ^ position ^ -~~-~-~-~(-1986413086 + baseValue - offsetValue) ^ currentKey;
            // A redirect: the next 4 bytes, assembled as target[2] bits 0-7, target[0] 8-15,
            // target[3] 16-23 and target[1] 24-31 and XORed with a negated key-derived value, give
            // the id to resolve instead.
            if (header == (baseValue ^ 335141890 ^ offsetValue)) {
                byte[] target = reader.ReadBytes(4);
                id = 1986413083 - baseValue + offsetValue ^ currentKey;
                id = (target[2] | target[3] << 16 | target[0] << 8 | target[1] << 24) ^ -id;
                lookUpCache = true;
                continue;
            }
            // Three header bits choose single-byte characters, compression and skipping the cache;
            // the bits under the length mask give the entry's byte count.
            bool singleByteChars = (header & (baseValue + 1274666772 ^ offsetValue)) != 0;
            bool compressed = (header & 739660802 - baseValue - offsetValue) != 0;
            bool skipCache = (header & (1812341756 ^ baseValue ^ offsetValue)) != 0;
            int length = header & -469360405 - baseValue + offsetValue;
            byte[] data = reader.ReadBytes(length);
            byte second = entryKey[1];
            int dataLength = data.Length;
            // By precedence this is (dataLength + 11) ^ (7 + second); with 5 data bytes and second
            // = 0 it is 16 ^ 7 = 23.
            byte previous = (byte)(dataLength + 11 ^ 7 + second);
            // The generator's seed combines key bytes 0 and 2 as a 16-bit value, plus the starting
            // previous byte shifted left by 3.
            uint generator = (entryKey[0] | (uint)entryKey[2] << 8) + ((uint)previous << 3);
            ushort keyStream = 0;
            // A linear congruential generator advances on each even index; its high 16 bits give
            // two mask bytes, the low byte for the even index and the high byte for the odd index
            // after it.
            for (int index = 0; index < dataLength; index++) {
                if ((1 & index) == 0) {
                    generator = generator * (uint)(-335192063 ^ baseValue ^ offsetValue) + (uint)(-735264849 - baseValue + offsetValue);
                    keyStream = (ushort)(generator >> 16);
                }
                byte mask = (byte)keyStream;
                keyStream >>= 8;
                byte original = data[index];
                // Plain byte = stored byte XOR key byte 1 XOR (previous stored byte + 3) XOR mask;
                // previous keeps the stored byte, not the decoded one, so each byte depends on the
                // one before it in the resource.
                data[index] = (byte)(original ^ second ^ previous + 3 ^ mask);
                previous = original;
            }
            // The token mask XORs each data byte with token byte index & 7 rotated left by 3 bits;
            // e.g. token byte 0x21 becomes 0x09.
            if ((publicKeyToken != null) != !(state == (baseValue ^ -332490650) - offsetValue)) {
                for (int index = 0; index < length; index++) {
                    byte tokenByte = publicKeyToken[index & 7];
                    tokenByte = (byte)(tokenByte << 3 | tokenByte >> 5);
                    data[index] = (byte)(data[index] ^ tokenByte);
                }
            }
            // check is state minus 12; it gates single-byte decoding and, after the adjustment
            // below, whether the decoded text is kept.
            int check = state - 12;
            byte[] output;
            int outputLength;
            if (!compressed) {
                output = data;
                outputLength = length;
            } else {
                // Compressed data opens with the expanded length, assembled as data[2] bits 0-7,
                // data[3] 8-15, data[0] 16-23 and data[1] 24-31; the compressed stream starts at
                // offset 4.
                outputLength = data[2] | data[0] << 16 | data[3] << 8 | data[1] << 24;
                output = new byte[outputLength];
                Decompress(data, 4, output);
            }
            // Single-byte text widens each byte to one char; otherwise the bytes are read as
            // UTF-16 little-endian.
            if (singleByteChars && check == (-333525912 - baseValue ^ offsetValue)) {
                char[] chars = new char[outputLength];
                for (int index = 0; index < outputLength; index++)
                    chars[index] = (char)output[index];
                result = new string(chars);
            } else {
                result = System.Text.Encoding.Unicode.GetString(output, 0, output.Length);
            }
            check += (baseValue ^ 335142019) + offsetValue + (3 & check) << 5;
            // When the adjusted check misses its expected value, the decoded text is replaced by a
            // number made from length, id and check, formatted with a one-character format string
            // built from constants.
            if (check != 739407790 + baseValue - offsetValue) {
                int fallback = length + id ^ -736859292 - baseValue + offsetValue ^ check & (737796623 + baseValue ^ offsetValue);
                System.Text.StringBuilder formatBuilder = new System.Text.StringBuilder();
                int formatChar = (baseValue ^ -335141996) - offsetValue;
                formatBuilder.Append((char)(byte)formatChar);
                result = fallback.ToString(formatBuilder.ToString());
            }
            if (!skipCache & addToCache) {
                // Interning before caching means repeated lookups of equal text return one shared
                // instance.
                result = string.Intern(result);
                cache.SetValue(id, result);
                // After 46 cached strings the stream, shared key and token are released; a later
                // miss reloads through the reader == null branch.
                if (cache.GetCount() == 46) {
                    reader.CloseStream();
                    reader = null;
                    storedKey = null;
                    publicKeyToken = null;
                }
            }
            return result;
        }
    }

    /// <summary>Given an assembly, returns its name.</summary>
    /// <returns>The assembly name.</returns>
    /// <param name="assembly">The assembly.</param>
    private static System.Reflection.AssemblyName GetAssemblyName(System.Reflection.Assembly assembly) {
        // The full name is parsed into an AssemblyName so its public key token can be read.
        return new System.Reflection.AssemblyName(assembly.FullName);
    }

    /// <summary>Given the assembly name, returns its public key token.</summary>
    /// <returns>The public key token, or null when it is empty.</returns>
    /// <param name="assemblyName">The assembly name.</param>
    private static byte[] GetPublicKeyToken(System.Reflection.AssemblyName assemblyName) {
        byte[] publicKey = assemblyName.GetPublicKeyToken();
        // An empty token is turned into null so callers test a single case for no token.
        if (publicKey != null && publicKey.Length == 0)
            publicKey = null;
        return publicKey;
    }

    /// <summary>
    /// Expands a back-reference-compressed stream until output is full: each flag byte governs the
    /// next 8 items, lowest bit first; a clear bit copies one literal byte and a set bit reads a
    /// 2-byte back-reference.
    /// </summary>
    private static void Decompress(byte[] data, int index, byte[] output) {
        int outputIndex = 0;
        int bit = 128;
        int length = output.Length;
        int flags = 0;
        while (outputIndex < length) {
            // bit starts at 128, so the first shift reaches 256 and a flag byte is read at once;
            // after bits 1 through 128 the next shift fetches the next flag byte.
            bit <<= 1;
            if (bit == 256) {
                bit = 1;
                flags = data[index++];
            }
            if ((flags & bit) != 0) {
                // count is the first byte's top six bits plus 3 (3 to 66) and distance is its low
                // two bits joined with the second byte (0 to 1023); bytes 0x09, 0x05 give count 5,
                // distance 261.
                int count = (data[index] >> 2) + 3;
                int distance = (data[index] << 8 | data[index + 1]) & 1023;
                index += 2;
                int source = outputIndex - distance;
                // A distance reaching before the start of output ends decoding, leaving the rest
                // of output as zeros.
                if (source < 0)
                    break;
                // Copying byte by byte lets a short distance repeat bytes just written; the copy
                // stops at the end of output even if count remains.
                while ((count = count - 1) >= 0 && outputIndex < length)
                    output[outputIndex++] = output[source++];
            } else {
                output[outputIndex] = data[index];
                ++outputIndex;
                ++index;
            }
        }
    }

    /// <summary>Provides a nonconcurrent string cache.</summary>
    internal sealed class StringCache {
        /// <summary>The entries that make up the cache.</summary>
        private CacheEntry[] entries;
        /// <summary>The number of strings in the cache.</summary>
        private int count;

        /// <summary>Initializes a new instance using the default capacity.</summary>
        public StringCache() {
            this.entries = new CacheEntry[16];
        }

        /// <summary>Initializes a new instance using the specified estimated maximum capacity.</summary>
        /// <param name="maxExpectedCapacity">The estimated maximum number of entries you will use in the cache.</param>
        public StringCache(int maxExpectedCapacity) {
            // Capacity is the smallest power of two from 16 up that is at least twice the
            // estimate, e.g. 46 gives 92 and so 128; if doubling overflows to a negative value the
            // size falls back to 16.
            int num1 = 16;
            int num2 = maxExpectedCapacity << 1;
            while (num1 < num2 && num1 > 0)
                num1 <<= 1;
            if (num1 < 0)
                num1 = 16;
            this.entries = new CacheEntry[num1];
        }

        /// <summary>Returns the number of entries in the cache.</summary>
        /// <returns>An int number.</returns>
        public int GetCount() {
            return this.count;
        }

        /// <summary>Doubles the capacity of the cache.</summary>
        private void Grow() {
            CacheEntry[] oldEntries = this.entries;
            int oldLength = oldEntries.Length;
            // Sizes stay powers of two so hash & newLength - 1 picks a slot; if doubling
            // overflows, the table is kept as it is.
            int newLength = oldLength * 2;
            if (newLength <= 0)
                return;
            CacheEntry[] newEntries = new CacheEntry[newLength];
            int newCount = 0;
            for (int index1 = 0; index1 < oldLength; ++index1) {
                string value = oldEntries[index1].value;
                if (value != null) {
                    int hash = oldEntries[index1].hash;
                    // Each entry is reinserted by linear probing from its stored id, wrapping at
                    // the end.
                    int index2 = hash & newLength - 1;
                    while (newEntries[index2].value != null) {
                        ++index2;
                        if (index2 >= newLength)
                            index2 = 0;
                    }
                    newEntries[index2].value = value;
                    newEntries[index2].hash = hash;
                    ++newCount;
                }
            }
            this.entries = newEntries;
            // count is recomputed from the entries actually copied.
            this.count = newCount;
        }

        /// <summary>Returns the string corresponding to the input id if present in the cache, null otherwise.</summary>
        /// <returns>The string corresponding to the input id if present in the cache, null otherwise.</returns>
        /// <param name="id">The id being looked up.</param>
        public string GetValue(int id) {
            CacheEntry[] iArray = this.entries;
            int length = iArray.Length;
            // Open addressing: start at the id masked to the table size and walk forward, wrapping
            // at the end, until the id matches or an empty slot ends the search.
            int index = id & length - 1;
            string str = null;
            while (true) {
                // A slot matches on hash alone; an empty slot whose default hash of 0 equals id
                // returns its null value, which still reads as a miss.
                if (iArray[index].hash == id) {
                    str = iArray[index].value;
                    break;
                } else if (iArray[index].value != null) {
                    ++index;
                    if (index >= length)
                        index = 0;
                } else
                    break;
            }
            return str;
        }

        /// <summary>Assigns the string to the cache for the given id.</summary>
        /// <param name="id">The id used to index the string in the cache.</param>
        /// <param name="strObject">The string to be assigned to the cache. It can't be null.</param>
        public void SetValue(int id, string strObject) {
            CacheEntry[] iArray = this.entries;
            int length = iArray.Length;
            // Growth threshold is half the table: with 128 slots, the 65th distinct id triggers
            // Grow.
            int num = length >> 1;
            int index1 = id & length - 1;
            bool flag;
            while (true) {
                int hash = iArray[index1].hash;
                flag = iArray[index1].value == null;
                // Probing stops at the slot already holding this id or at the first empty one.
                if (hash != id && !flag) {
                    ++index1;
                    if (index1 >= length)
                        index1 = 0;
                } else
                    break;
            }
            iArray[index1].value = strObject;
            // Replacing the value of an existing id changes neither count nor size.
            if (!flag)
                return;
            iArray[index1].hash = id;
            ++this.count;
            if (this.count <= num)
                return;
            this.Grow();
        }

        /// <summary>Holds information for each element of the cache.</summary>
        internal struct CacheEntry {
            /// <summary>The id of the cache element.</summary>
            public int hash;
            /// <summary>The string reference of the cache element.</summary>
            public string value;
        }
    }

    /// <summary>Wraps access to a resource stream.</summary>
    private sealed class ResourceReader {
        /// <summary>The underlying stream.</summary>
        private System.IO.Stream stream;
        /// <summary>A buffer for reading integers.</summary>
        private byte[] buffer;

        /// <summary>Initializes a new instance with the specified stream.</summary>
        /// <param name="s">The stream to be wrapped.</param>
        public ResourceReader(System.IO.Stream s) {
            this.stream = s;
            // Four-byte scratch buffer reused by ReadInt16 and ReadInt32, so reads on one instance
            // must not overlap.
            this.buffer = new byte[4];
        }

        /// <summary>Gets the internal stream.</summary>
        /// <returns>The internal stream.</returns>
        public System.IO.Stream GetStream() {
            return this.stream;
        }

        /// <summary>Reads an Int16 from the stream.</summary>
        /// <returns>A short number.</returns>
        public short ReadInt16() {
            this.FillBuffer(2);
            // Little-endian: bytes 0x34, 0x12 give 0x1234.
            return (short)(this.buffer[0] | this.buffer[1] << 8);
        }

        /// <summary>Reads an Int32 from the stream.</summary>
        /// <returns>An int number.</returns>
        public int ReadInt32() {
            this.FillBuffer(4);
            // Also little-endian; byte 3 supplies the sign bit.
            return this.buffer[0] | this.buffer[1] << 8 | this.buffer[2] << 16 | this.buffer[3] << 24;
        }

        /// <summary>Throws an EndOfStreamException.</summary>
        private void ThrowEndOfStream() {
            throw new System.IO.EndOfStreamException();
        }

        /// <summary>Reads as many bytes as requested from the stream into the buffer.</summary>
        /// <param name="bytesToRead">The number of bytes to read, can be 1, 2 or 4.</param>
        private void FillBuffer(int bytesToRead) {
            int num1 = 0;
            // Single bytes use ReadByte; larger sizes loop, since Stream.Read may return fewer
            // bytes than asked.
            if (bytesToRead == 1) {
                int num2 = this.stream.ReadByte();
                if (num2 == -1)
                    this.ThrowEndOfStream();
                this.buffer[0] = (byte)num2;
            } else {
                do {
                    int num2 = this.stream.Read(this.buffer, num1, bytesToRead - num1);
                    // A zero-byte read means end of stream, so a truncated value throws rather
                    // than returning partial data.
                    if (num2 == 0)
                        this.ThrowEndOfStream();
                    num1 += num2;
                } while (num1 < bytesToRead);
            }
        }

        /// <summary>Closes the resource stream.</summary>
        public void CloseStream() {
            System.IO.Stream current = this.stream;
            this.stream = null;
            if (current != null)
                current.Close();
            // The buffer is dropped with the stream, so this reader is not used again; GetString
            // creates a new one when needed.
            this.buffer = null;
        }

        /// <summary>Reads len bytes from the stream and returns them as an array of byte.</summary>
        /// <returns>An array of byte containing the read bytes.</returns>
        /// <param name="len">The number of bytes to read.</param>
        public byte[] ReadBytes(int len) {
            if (len < 0)
                throw new System.ArgumentOutOfRangeException();
            byte[] result = new byte[len];
            int num1 = 0;
            int num2;
            do {
                // Loops because Read may return fewer bytes than requested; it stops early at end
                // of stream.
                num2 = this.stream.Read(result, num1, len);
                if (num2 != 0) {
                    num1 += num2;
                    len -= num2;
                } else
                    break;
            } while (len > 0);
            // At end of stream the array is trimmed to the bytes actually read instead of
            // throwing, so callers can get fewer than len bytes.
            if (num1 != result.Length) {
                byte[] numArray = new byte[num1];
                System.Buffer.BlockCopy(result, 0, numArray, 0, num1);
                result = numArray;
            }
            return result;
        }
    }
}
