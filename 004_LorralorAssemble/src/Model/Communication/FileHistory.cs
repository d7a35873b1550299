/*
 * Keeps byte packets in a ring of numbered files in one folder and hands them back oldest first
 * until each is confirmed. Write appends length-prefixed packets to the file at the upper index.
 * Read and Commit work on the file at the lower index, whose next unconfirmed offset sits in a
 * checkpoint file, and delete that file once it is used up. AdjustCountAndSize sizes the ring from
 * the free disk space, and slow writes or slow file opens in Write shrink those limits. Write,
 * Read and Commit rescan the folder first if the checkpoint file is missing.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication {
    /// <summary>
    /// Ringpuffer aus nummerierten Historiendateien. Anzahl und Größe der Dateien werden aus dem freien Plattenplatz ermittelt.
    /// </summary>
    public partial class FileHistory {

        #region private member variables

        /// <summary>
        /// Span of numbers allowed before GotoNextFile deletes the oldest file; it is also the
        /// threshold for renumbering after reads.
        /// </summary>
        private int calcHistoryFiles_;
        /// <summary>
        /// The default total is the default file count times maxFileSize (5000 × 524288000); both
        /// SetHistoryFactor overloads recompute it from those two.
        /// </summary>
        private long maxFileSize = 524288000, calculatedHistorySize = 2621440000000;
        /// <summary>
        /// Holds a size in bytes: Write starts a new file once the current one has grown past it.
        /// </summary>
        private long calcHistoryMB_;
        /// <summary>
        /// Ratio of 10 MiB to calculatedHistorySize and the lower bound for the free-space ratio;
        /// with the defaults it gives sqrt(0.000004) × 5000 = 10 files.
        /// </summary>
        private double historyFactor = 0.000004;
        private int maxFileCount_ = 5000;
        /// <summary>
        /// Bytes in the history files, set by the scan, raised by Write and lowered by Commit; it
        /// counts as free space when sizing.
        /// </summary>
        private long historySize_;

        private DriveInfo drive_;
        private long mustFree_;
        private string directory_, FileNameFormatString_, FileNameMask_, FileName_;
        /// <summary>
        /// Checkpoint file whose first four bytes hold the read offset in the oldest file; every
        /// access opens it with FileShare.None, so a concurrent open fails rather than shares it.
        /// </summary>
        private string storeLastPositionOfCommitedPacket_;

        private long[] trackSize_ = new long[10];
        private int trackIndex_;
        private long trackSum_;

        private const string HistoryFileFormatString = "{0}{1}", HistoryFileSequenceNumberFormat = "0000";
        private const string FileNameExtension = ".his", HistoryFileCheckPointExtension = ".pos";

        private long[] arWriteSize = new long[10];
        private int in_WriteSize;
        private long sum_WriteSize;                             // enthält die Summe der letzten 10

        #endregion private member variables

        #region public member variables

        private int FIB_HistoryDirIndexBegin;
        /// <summary>
        /// Highest number, the file Write appends to; FIB_HistoryDirIndexBegin is the lowest, the
        /// file Read and Commit consume.
        /// </summary>
        private int FIN_HistoryDirIndexNext;
        
        public bool Trace {
            get { return trace_; }
            set { trace_ = value; }
        }
        #endregion public member variables

        #region private member function

        private bool trace_ = false;

        /// <summary>
        /// Sets the file count and recomputes the total in long arithmetic, then the 10 MiB ratio
        /// from that total.
        /// </summary>
        private void SetHistoryFactor(int value) {
            LogMfc.Debug(FileName_ + ": SetHistoryFactor " + value);
            maxFileCount_ = value;
            calculatedHistorySize = maxFileCount_ * maxFileSize;
            historyFactor = 1.048576e+07 / calculatedHistorySize;
        }

        /// <summary>
        /// Replaces the per-file cap with the given byte count, which Write takes from the current
        /// packet.
        /// </summary>
        private void SetHistoryFactor(long MaxFileSize_) {
            LogMfc.Debug(FileName_ + ": SetHistoryFactor " + MaxFileSize_);
   
                maxFileSize = MaxFileSize_;
            calculatedHistorySize = maxFileCount_ * maxFileSize;
            historyFactor = 1.048576e+07 / calculatedHistorySize;
        }

        /// <summary>
        /// Joins base name, number padded to four digits and .his, e.g. hist and 7 give
        /// hist0007.his; numbers above 9999 get more digits and no longer match the scan mask.
        /// </summary>
        private string HistoryFileName(int SeqNumber) {
            return Path.Combine(directory_, string.Format(FileNameFormatString_, SeqNumber.ToString(HistoryFileSequenceNumberFormat), FileNameExtension));
        }

        /// <summary>
        /// Checks history dir, initializes variables accordingly.
        /// </summary>
        public void AdjustCountAndSize() {
            FIB_HistoryDirIndexBegin = 0;
            FIN_HistoryDirIndexNext = 0;
            int HistoryFileCount = 0;
            historySize_ = 0;
            // FileMode.Append creates the checkpoint file if it is missing, and holding it
            // unshared makes the opens in Write, Read and Commit fail during the scan.
            using (FileStream pos = File.Open(storeLastPositionOfCommitedPacket_, FileMode.Append, FileAccess.Write, FileShare.None)) {
                DirectoryInfo directoryInfo = new DirectoryInfo(directory_);

                FIB_HistoryDirIndexBegin = int.MaxValue;
                FIN_HistoryDirIndexNext = int.MinValue;
                int SeqNumber;
                foreach (FileInfo fileInfo in directoryInfo.EnumerateFiles(FileNameMask_)) {
                    // The four characters before the extension are the number; names that do not
                    // parse are counted but add nothing to the bounds or size.
                    if (int.TryParse(fileInfo.Name.Substring(fileInfo.Name.Length - 4 - FileNameExtension.Length, 4), out SeqNumber)) {
                        if (SeqNumber < FIB_HistoryDirIndexBegin) {
                            FIB_HistoryDirIndexBegin = SeqNumber;
                        }

                        if (SeqNumber > FIN_HistoryDirIndexNext) {
                            FIN_HistoryDirIndexNext = SeqNumber;
                        }
                        historySize_ += fileInfo.Length;
                    }
                    HistoryFileCount++;
                }
                if (HistoryFileCount == 0) {
                    FIN_HistoryDirIndexNext = 0;
                    FIB_HistoryDirIndexBegin = 0;
                }
            }
            // Der von der eigenen History belegte Platz zählt als verfügbar.
            long historyFreeDiscSpace = drive_.AvailableFreeSpace - mustFree_ + historySize_;

            double longFactorToInt = ((double)historyFreeDiscSpace / (double)calculatedHistorySize);
            if (longFactorToInt > 1) {
                longFactorToInt = 1;
            } else {
                if (longFactorToInt < historyFactor) {
                    longFactorToInt = historyFactor;
                }
            }

            if (Trace) {
                LogMfc.Debug(FileName_ + ": Free " + ((drive_.AvailableFreeSpace - mustFree_) / 1048576) + ", History is " + (historySize_ / 1048576));
            }

            // Example with defaults: free space of a quarter of the total gives sqrt(0.25) × 5000
            // = 2500 files, and 655360000000 / 2500 = 262144000 bytes per file, below the cap.
            int CalcFreeFileCount = (int)(maxFileCount_ * Math.Sqrt(longFactorToInt));
            int HistorySessionSpan = FIN_HistoryDirIndexNext - FIB_HistoryDirIndexBegin;

            // Never fewer than the current span, so GotoNextFile does not start deleting files
            // already on disk; the floor of ten below also rules out a zero divisor.
            if (CalcFreeFileCount < HistorySessionSpan) {
                CalcFreeFileCount = HistorySessionSpan; // Min des Wertes einhalten
            }

            if (CalcFreeFileCount < 10) {
                CalcFreeFileCount = 10; 
            }

            long fileSize = historyFreeDiscSpace / CalcFreeFileCount;
            if (fileSize > maxFileSize) {
                fileSize = maxFileSize;
            }

            if (calcHistoryFiles_ != CalcFreeFileCount) {
                calcHistoryFiles_ = CalcFreeFileCount;
                LogMfc.Debug(FileName_ + ": Max " + calcHistoryFiles_);
            }
            if (calcHistoryMB_ != fileSize) {
                calcHistoryMB_ = fileSize;
                LogMfc.Debug(FileName_ + ": Size " + (calcHistoryMB_ / 1048576));
            }
        }

        /// <summary>
        /// Renumbers the ring to start at 0 in order, e.g. 12..15 become 0..3; ascending order
        /// moves each file below any file still waiting. The stored offset still fits, since the
        /// oldest file only changes name.
        /// </summary>
        private void FileDeleteAtStart() {
            for (int i = FIB_HistoryDirIndexBegin; i <= FIN_HistoryDirIndexNext; ++i) {
                if (File.Exists(HistoryFileName(i))) {
                    File.Move(HistoryFileName(i), HistoryFileName(i - FIB_HistoryDirIndexBegin)); // Namen verschieben. 
                }
            }

            FIN_HistoryDirIndexNext -= FIB_HistoryDirIndexBegin;
            FIB_HistoryDirIndexBegin = 0;
            if (Trace) {
                LogMfc.Debug(FileName_ + ": FileDeleteAtStart: " + FIN_HistoryDirIndexNext);
            }
        }

        #endregion private member functions

        #region public member functions

        /// <summary>
        /// </summary>
        /// <param name="folderName">Verzeichnis der Historiendateien.</param>
        /// <param name="fileName">Basisname der Historiendateien.</param>
        /// <param name="mustFreeMb">Freizuhaltender Plattenplatz in MB.</param>
        public FileHistory(string folderName, string fileName, int mustFreeMb) {
            mustFree_ = mustFreeMb * 1048576L;

            drive_ = new DriveInfo(Path.GetPathRoot(folderName)); // wird zur Prüfung nach .AvailableFreeSpace genutzt

            directory_ = folderName;
            FileName_ = fileName;

            // The base name becomes part of a format string, so braces in it would be read as
            // format items.
            FileNameFormatString_ = FileName_ + HistoryFileFormatString;

            storeLastPositionOfCommitedPacket_ = Path.Combine(directory_, FileName_ + HistoryFileCheckPointExtension);
            FileNameMask_ = string.Format(FileNameFormatString_, new string('?', 4), FileNameExtension);

            AdjustCountAndSize();
        }

        /// <summary>
        /// Gets a value indicating whether it is open.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is open; otherwise, <c>false</c>.
        /// </value>
        public bool IsOpen {
            get { return (FIN_HistoryDirIndexNext > FIB_HistoryDirIndexBegin) || File.Exists(HistoryFileName(FIB_HistoryDirIndexBegin)); }
        }

        /// <summary>
        /// Writes the specified pack.
        /// </summary>
        /// <param name="pack">The pack.</param>
        /// <returns></returns>
        public bool Write(byte[] pack) {
            // timestamp, t2 and t1 become tick durations: checkpoint open time, data-file open
            // time, then that plus the last write attempt.
            long timestamp = DateTime.Now.Ticks;
            bool b = false;
            // The rescan recreates the checkpoint file, which the FileMode.Open below needs.
            if (File.Exists(storeLastPositionOfCommitedPacket_) == false) {
                AdjustCountAndSize();
            }

            using (FileStream controlStream = File.Open(storeLastPositionOfCommitedPacket_, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                
                long t2 = DateTime.Now.Ticks;
                timestamp = t2 - timestamp;

                using (FileStream lastOpenPacketFile = File.Open(HistoryFileName(FIN_HistoryDirIndexNext), FileMode.Append, FileAccess.Write, FileShare.None)) {
                    long t1 = DateTime.Now.Ticks;
                    t2 = t1 - t2;
                    b = InternalWriteFunction(pack, lastOpenPacketFile);
                    // After a failed write, the oldest file is deleted, and the retry goes to the
                    // same open stream. The loop ends once begin reaches next.
                    while (!b && FIB_HistoryDirIndexBegin < FIN_HistoryDirIndexNext) {
                        DeleteOldestFile(controlStream);
                        t1 = DateTime.Now.Ticks;
                        b = InternalWriteFunction(pack, lastOpenPacketFile);
                    }
                    t1 = DateTime.Now.Ticks - t1 + t2;
                    if (Trace && (t1 + timestamp) > 300000)  {
                        LogMfc.Debug(FileName_ + ": Write:" + FIN_HistoryDirIndexNext + (b ? ":ok:" : ":NOK:" ) + "" + (timestamp / TimeSpan.TicksPerMillisecond) + ":" + (t1/ TimeSpan.TicksPerMillisecond));
                    }

                    if (b) {

                        historySize_ += pack.Length + 4; // 4 ist die 4 für "PacketSize"

                        // 5000000 ticks are 500 ms: if writes average slower over ten samples, the
                        // cap drops to this packet's length and a new file starts at once;
                        // otherwise a file rolls over only after exceeding calcHistoryMB_, so it
                        // can overrun by one packet.
                        if (CalcHistoryMB(t1) > 5000000) {
                            SetHistoryFactor((long)pack.Length);
                            GotoNextFile(controlStream);
                        } else {
                            if (lastOpenPacketFile.Length > calcHistoryMB_) { // next file
                                GotoNextFile(controlStream);
                            }
                        }
                    }
                }

                // If data-file opens average over 500 ms, the file count is lowered to the current
                // span when that lies between 11 and maxFileCount_ minus 1; AdjustCountAndSize
                // uses the new count on its next run.
                if (CalcHistoryFlushTime(t2) > 5000000) {
                    int count = FIN_HistoryDirIndexNext - FIB_HistoryDirIndexBegin;
                    if (count > 10) {
                        if (count < maxFileCount_) {
                            SetHistoryFactor(count);
                        }
                    }
                }
            }

            // The result is false when every write attempt failed.
            return b;
        }

        /// <summary>
        /// Ten-slot moving average: the sum swaps the slot's old value for the new one, and the
        /// slot wraps from 9 to 0. Empty slots count as zero, so one 6000000-tick sample first
        /// averages 600000.
        /// </summary>
        private long CalcHistoryFlushTime(long newValue) {
            trackSum_ = trackSum_ - trackSize_[trackIndex_] + newValue;
            trackSize_[trackIndex_] = newValue;

            if (trackIndex_ < 9) {
                trackIndex_++;
            } else {
                trackIndex_ = 0;
            }

            return trackSum_ / 10;
        }

        private long CalcHistoryMB(long newValue) {
            sum_WriteSize = sum_WriteSize - arWriteSize[in_WriteSize] + newValue;
            arWriteSize[in_WriteSize] = newValue;
            if (in_WriteSize < 9) {
                in_WriteSize++;
            } else {
                in_WriteSize = 0;
            }

            return sum_WriteSize / 10;
        }

        /// <summary>
        /// The next Write creates the file with the new number. Example: limit 10, begin 0 and next
        /// becoming 11 deletes file 0.
        /// </summary>
        private void GotoNextFile(FileStream controlStream) {
            FIN_HistoryDirIndexNext++;
            if (Trace) {
                LogMfc.Debug(FileName_ + ": Next:" + FIN_HistoryDirIndexNext);
            }
            if ((FIN_HistoryDirIndexNext - FIB_HistoryDirIndexBegin) > calcHistoryFiles_) {
                DeleteOldestFile(controlStream);
            }
        }

        /// <summary>
        /// Record layout is a 4-byte little-endian length followed by the payload; any exception is
        /// logged and returns false, so Write can free space and retry.
        /// </summary>
        private bool InternalWriteFunction(byte[] pack, FileStream datafileStream) {
            try {
                datafileStream.Write(Int2bytes(pack.Length), 0, 4);
                datafileStream.Write(pack, 0, pack.Length);
                datafileStream.Flush();
                return true;
            } catch(Exception e) {
                LogMfc.DebugExc(FileName_ + ": Write:", e);
            }
            return false;
        }

        // Lösche die älteste Datei und setze Schreibposition an Anfang der ältesten Datei
        private void DeleteOldestFile(FileStream controlStream) {
            LogMfc.Debug(FileName_ + ": Del:" + FIB_HistoryDirIndexBegin);
            DeleteOldestFileFromHardDisk();
            WriteKontrollOffset(controlStream, 0);
        }

        /// <summary>
        /// File.Delete does not fail on a missing file. The lower index advances only while it is
        /// below the upper one, so it never passes it.
        /// </summary>
        private void DeleteOldestFileFromHardDisk() {
            string deleteFilename = HistoryFileName(FIB_HistoryDirIndexBegin);
            LogMfc.Debug(FileName_ + ": Delete file:" + deleteFilename);
            File.Delete(deleteFilename);
            if (FIB_HistoryDirIndexBegin < FIN_HistoryDirIndexNext) {
                FIB_HistoryDirIndexBegin++;
            }
        }

        /// <summary>
        /// Liest das nächste noch nicht bestätigte Paket.
        /// </summary>
        public byte[] Read() {
            if (File.Exists(storeLastPositionOfCommitedPacket_) == false) {
                AdjustCountAndSize();
            }
            byte[] buffer = new byte[4];
            
            using (FileStream controlFileStream = File.Open(storeLastPositionOfCommitedPacket_, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                // If the file to read is also the one being written, writing moves to a new number
                // so this file can be consumed and deleted.
                if (FIB_HistoryDirIndexBegin == FIN_HistoryDirIndexNext) {
                    FIN_HistoryDirIndexNext++;
                }
                int nextReadPosition = 0;
                if (controlFileStream.Read(buffer, 0, 4) == 4) {
                    nextReadPosition = Bytes2Wert(buffer);
                }
                // Read leaves the stored offset alone, so it returns the same packet until Commit
                // moves past it; FileMode.Open needs the oldest file to exist.
                using (FileStream readFileStream = File.Open(HistoryFileName(FIB_HistoryDirIndexBegin), FileMode.Open, FileAccess.Read, FileShare.None)) {
                    readFileStream.Position = nextReadPosition;

                    // Read length of Paket
                    if (readFileStream.Read(buffer, 0, 4) < 4) {
                        LogMfc.Debug(FileName_ + " - Read use next file:" + FIB_HistoryDirIndexBegin);
                        DeleteOldestFile(controlFileStream, readFileStream);
                        return null;
                    }
                    int nextPackSize = Bytes2Wert(buffer);
                    byte[] retPack = new byte[nextPackSize];
                    // Read
                    if (readFileStream.Read(retPack, 0, nextPackSize) < nextPackSize) {
                        LogMfc.Debug(FileName_ + " - Read len:" + FIB_HistoryDirIndexBegin);
                        DeleteOldestFile(controlFileStream, readFileStream);
                        return null;
                    }
                    return retPack;
                }
            }
        }

        /// <summary>
        /// Paket wurde erfolgreich gesendet
        /// </summary>
        public void Commit() {
            if (File.Exists(storeLastPositionOfCommitedPacket_) == false) {
                AdjustCountAndSize();
            }
            byte[] buffer = new byte[4];

            using (FileStream controlFileStream = File.Open(storeLastPositionOfCommitedPacket_, FileMode.Open, FileAccess.ReadWrite, FileShare.None))  {
                int nextReadPosition = 0;
                if (controlFileStream.Read(buffer, 0, 4) == 4) {
                    nextReadPosition = Bytes2Wert(buffer);
                }

                using (FileStream readFileStream = File.Open(HistoryFileName(FIB_HistoryDirIndexBegin), FileMode.Open, FileAccess.Read, FileShare.None)) {
                    readFileStream.Position = nextReadPosition;
                    // Read length of Paket
                    if (readFileStream.Read(buffer, 0, 4) < 4) {
                        LogMfc.Debug(FileName_ + ": Commit use next file:" + FIB_HistoryDirIndexBegin);
                        DeleteOldestFile(controlFileStream, readFileStream);
                        return;
                    }

                    int nextPackSize = Bytes2Wert(buffer);               
                    // Skips the payload: offset 0 and length 100 leave position 104, the next
                    // header moves it to 108, and 104 is stored.
                    readFileStream.Position += nextPackSize;
                    historySize_ -= (nextPackSize + 4);
                    // Without another header the confirmed packet was the file's last, so the file
                    // is deleted and the offset reset to 0.
                    if (readFileStream.Read(buffer, 0, 4) < 4) { // letztes Paket komplett gelesen?
                        if (Trace) {
                            LogMfc.Debug(FileName_ + ": Commit switch file:" + FIB_HistoryDirIndexBegin);
                        }
                        DeleteOldestFile(controlFileStream, readFileStream);
                        return;
                    }
                    WriteKontrollOffset(controlFileStream, (int)readFileStream.Position - 4);
                }
            }
        }

        /// <summary>
        /// The read stream is closed first because it holds the file unshared. Once the lower index
        /// passes calcHistoryFiles_, the ring is renumbered from 0.
        /// </summary>
        private void DeleteOldestFile(FileStream controlFileStream, FileStream readFileStream) {
            readFileStream.Close();
            DeleteOldestFileFromHardDisk();
            WriteKontrollOffset(controlFileStream, 0);
            if (FIB_HistoryDirIndexBegin > calcHistoryFiles_) {
                FileDeleteAtStart();
            }
        }

        private void WriteKontrollOffset(FileStream stream, int offset) {
            stream.Position = 0;
            stream.Write(Int2bytes(offset), 0, 4);
            stream.Flush();
        }
        
        /// <summary>
        /// Diese Funktion zerlegt den Wert in 4 byte nach folgender Formel: dlen= len %256; len = len / 256;
        /// </summary>
        /// <param name="wert">The wert.</param>
        /// <returns></returns>
        public byte[] Int2bytes(int wert) {
            // Least significant byte first: 300 gives 44, 1, 0, 0, and Bytes2Wert turns that back
            // into 44 + 1 × 256 = 300.
            byte[] bytes = new byte[] {
                (byte)(wert % 256),
                0,
                0,
                0
            };
            wert /= 256;
            bytes[1] = (byte)(wert % 256);
            wert /= 256;
            bytes[2] = (byte)(wert % 256);
            wert /= 256;
            bytes[3] = (byte)wert;
            return bytes;
        }

        ///<summary>
        /// Berechnet dlen + dlen * 256 + dlen * 256 * 256 + dlen * 256 * 256 * 256
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <returns></returns>
        public int Bytes2Wert(byte[] bytes) {
            return bytes[0] + bytes[1] * 256 + bytes[2] * 256 * 256 + bytes[3] * 256 * 256 * 256;
        }

        #endregion public member functions
    }
}
