/*
 * Stores a profile in a binary .dat file of tagged records, each a 32-bit tag, a 32-bit count and
 * that many 32-bit words, with every payload word passed through the supplied encoding routine.
 * nSetDataStore writes the profile, the volume serial, CPU id and MAC address strings from
 * GetInfo, the user and domain names and a minute stamp to a temporary file that then replaces the
 * original. nLoadDataStore parses the file through nProcessDatObj into a new profile and accepts
 * it only if those values still match the current system. ConversionNeeded and ConvertDatFile
 * detect and narrow an 8-byte-per-word layout first. Failures surface through return values, state
 * and LastException.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace VelsaVan
{
    public class TheVault2DataStore
    {
        #region !!! Declarations !!!

        private const int datVersion = 1122;        // Version of the .dat file format
        /// <summary>
        /// Written as record 6 by nSetDataStore and compared by checkVersion on load; it and
        /// datVersion must both match exactly for a file to be accepted.
        /// </summary>
        private const int sanityCheck = 60680;

        /// <summary>
        /// Optional progress callbacks; each is invoked only when both it and owner are non-null,
        /// through owner.Invoke, so it runs on the thread that owns the form's handle.
        /// </summary>
        public TheVaultLib.DelegatePrepProgBar delPrepProgBar;
        public TheVaultLib.DelegatePrepProgBarStep delPrepProgBarStep;
        public TheVaultLib.DelegateSetProgBar delSetProgBar;
        public TheVaultLib.DelegateHideProgBar delHideProgBar;
        public TheVaultLib.DelegateIncrementProgBar delIncProgBar;

        /// <summary>
        /// Set to Read, Write or Convert when an operation starts and to Error when one catches an
        /// exception; successful loads and writes leave the starting value in place, while a
        /// successful conversion resets it to Nothing.
        /// </summary>
        public TheVault2DataStoreState state;

        /// <summary>
        /// Applied to every payload word, encode on write and decode on read. Its output goes to
        /// BitConverter.ToUInt32 or ToInt32, which need at least four bytes.
        /// </summary>
        private EncryptionUtils.EncryptionRoutine bb = null;

        /// <summary>
        /// Scratch values shared by nProcessDatObj, nLoadDataStore and nSetDataStore; each use
        /// assigns them before reading, so no value carries meaning between calls.
        /// </summary>
        private int len = 0;
        private int i = 0;

        /// <summary>
        /// An empty path makes each of the four public operations return at once without touching
        /// disk.
        /// </summary>
        public string datFile = "";

        public Form owner = null;
        public TheVaultLib.Profile profile = null;
        /// <summary>
        /// Byte offset kept by hand as each field is consumed and also reported to the progress
        /// bar; the read loops test this value, not the stream position, to find the end.
        /// </summary>
        public long pos = 0;

        // Track exceptions
        public Exception LastException = null;

        #endregion declarations

        #region  !!! Constructor !!!

        /// <summary>
        /// Only stores the encoder and path; no file access happens until one of the operations is
        /// called.
        /// </summary>
        public TheVault2DataStore(EncryptionUtils.EncryptionRoutine BB, string DatFile)
        {
            bb = BB;
            datFile = DatFile;
        }

        #endregion

        #region !!! File Parsing !!!

        /// <summary>
        /// Reads the payload of one record whose tag the caller has already consumed and returns
        /// the offset advanced by the bytes read, keeping the caller's loop in step with the
        /// stream. Each known tag starts with a 32-bit count; string fields read that many encoded
        /// words and append the first two bytes of each decoded word as a char, while numeric
        /// fields read one decoded word. Example: a username record with count 3 consumes 4 + 3 * 4
        /// = 16 bytes and returns pos + 16.
        /// </summary>
        private long nProcessDatObj(int obj, long pos, BinaryReader br)
        {
            switch (obj)
            {
                // profile.data is replaced with a new array of exactly count chars, so a repeated
                // tag 0 keeps only the last record's contents.
                case 0: // data
                    {
                        len = (int)br.ReadUInt32();
                        pos += 4;
                        profile.data = new char[len];
                        for (i = 0; i < len; i++)
                        {
                            profile.data[i] = BitConverter.ToChar(bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                            pos += 4;
                        }
                    }
                    break;
                case 1: // totalUses
                    {
                        // The count word is read but not used; numeric fields are followed by
                        // exactly one value word, matching the count of 1 that nSetDataStore
                        // writes.
                        len = (int)br.ReadUInt32();
                        pos += 4;
                        profile.totalUses = BitConverter.ToInt32(bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                        pos += 4;
                    }
                    break;
                case 2: // checkSum
                    {
                        len = (int)br.ReadUInt32();
                        pos += 4;
                        profile.checkSum = BitConverter.ToInt32(bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                        pos += 4;
                    }
                    break;
                case 3: // hdid      
                    {
                        // Strings are built with +=, so a second record with the same tag appends
                        // to the first value instead of replacing it, and the equality checks in
                        // nLoadDataStore then see the combined text.
                        len = Convert.ToInt32(br.ReadUInt32());
                        pos += 4;
                        for (i = 0; i < len; i++)
                        {
                            profile.hdId += Convert.ToChar(BitConverter.ToChar(bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0));
                            pos += 4;
                        }
                    }
                    break;
                case 4: // cpuid
                    {
                        len = Convert.ToInt32(br.ReadUInt32());
                        pos += 4;
                        for (i = 0; i < len; i++)
                        {
                            profile.cpuId += Convert.ToChar(BitConverter.ToChar(bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0));
                            pos += 4;
                        }
                    }
                    break;
                case 5: // macid
                    {
                        len = Convert.ToInt32(br.ReadUInt32());
                        pos += 4;
                        for (i = 0; i < len; i++)
                        {
                            profile.macId += Convert.ToChar(BitConverter.ToChar(bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0));
                            pos += 4;
                        }
                    }
                    break;
                case 6: // SanityCheck
                    // Tags 6 to 8 read the count without looking at it and then read one value
                    // word.
                    br.ReadUInt32();
                    pos += 4;
                    profile.sanityCheck = BitConverter.ToInt32(bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                    pos += 4;
                    break;
                case 7: // DatVersion
                    br.ReadUInt32();
                    pos += 4;
                    profile.datVersion = BitConverter.ToInt32(bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                    pos += 4;
                    break;
                case 8: // FileCheck
                    br.ReadUInt32();
                    pos += 4;
                    profile.fileCheck = BitConverter.ToInt32(bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                    pos += 4;
                    break;
                case 17: // username
                    {
                        len = Convert.ToInt32(br.ReadUInt32());
                        pos += 4;
                        for (i = 0; i < len; i++)
                        {
                            profile.username += BitConverter.ToChar(bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                            pos += 4;
                        }
                    }
                    break;
                case 18: // errorCount
                    {
                        // Records 18 and 21 are read word by word and thrown away, so they only
                        // move the offset forward.
                        len = Convert.ToInt32(br.ReadUInt32());
                        pos += 4;
                        for (i = 0; i < len; i++)
                        {
                            br.ReadInt32();
                            pos += 4;
                        }
                    }
                    break;
                case 19: // write date      
                    {
                        len = Convert.ToInt32(br.ReadUInt32());
                        pos += 4;
                        // The stored value is the day-month-hour-minute number from
                        // getDateWritten, compared after loading with the file's last write time.
                        profile.dateWritten = BitConverter.ToInt32(bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                        pos += 4;
                    }
                    break;
                case 20: // pinNbr      
                    {
                        len = Convert.ToInt32(br.ReadUInt32());
                        pos += 4;

                        for (i = 0; i < len; i++)
                        {
                            profile.pinNbr += Convert.ToChar(BitConverter.ToChar(bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0));
                            pos += 4;
                        }
                    }
                    break;
                case 21: // totUsesParse         
                    {
                        len = Convert.ToInt32(br.ReadUInt32());
                        pos += 4;
                        for (i = 0; i < len; i++)
                        {
                            br.ReadInt32();
                            pos += 4;
                        }
                    }
                    break;
                case 22: // userdomain      
                    {
                        len = Convert.ToInt32(br.ReadUInt32());
                        pos += 4;
                        for (i = 0; i < len; i++)
                        {
                            profile.domain += BitConverter.ToChar(bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                            pos += 4;
                        }
                    }
                    break;
                default:
                    {
                        len = (int)br.ReadUInt32();
                        pos += 4 * len;
                    }
                    break;
            }

            return pos;
        }

        #endregion file parsing

        /// <summary>
        /// Peeks at the first eight bytes: since the writer always starts with tag 0, in the wide
        /// layout those bytes hold that tag alone and read as a zero Int64. A file shorter than
        /// eight bytes or one that cannot be opened ends in the catch, which sets Error, keeps the
        /// exception and returns false.
        /// </summary>
        public bool ConversionNeeded()
        {
            if (datFile == "")
                return false;

            StreamReader tr = null;
            BinaryReader br = null;
            long value = -1;

            bool convert = false;

            try
            {
                tr = new StreamReader(datFile);
                br = new BinaryReader(tr.BaseStream);

                value = br.ReadInt64();
                if (value == 0)
                {
                    convert = true;
                }
                else
                {
                    convert = false;
                }

                // Shutdown file readers
                try { br.Close(); }
                catch { }
                try { tr.Close(); }
                catch { }

                return convert;
            }
            catch (Exception ex)
            {
                this.state = TheVault2DataStoreState.Error;
                LastException = ex;
                return false;
            }
        }

        /// <summary>
        /// Rewrites the file by narrowing every 8-byte word to a 4-byte unsigned word, then deletes
        /// the original and renames the new file over it. Example: a 24-byte file holding 0, 3 and
        /// 65 as Int64 values becomes a 12-byte file holding 0, 3 and 65 as UInt32. The loop
        /// expects the length to be a multiple of eight; a short final read or a value outside the
        /// UInt32 range throws and reaches the outer catch.
        /// </summary>
        public bool ConvertDatFile()
        {
            if (datFile == "")
                return false;

            state = TheVault2DataStoreState.Convert;

            StreamReader tr = null;
            BinaryReader br = null;
            long value = -1;
            pos = -1;
            long StreamLength = -1;

            StreamWriter tw = null;
            BinaryWriter bw = null;

            try
            {
                tr = new StreamReader(datFile);
                br = new BinaryReader(tr.BaseStream);

                pos = 0;

                StreamLength = tr.BaseStream.Length;

                // Output goes to a side file so the original stays intact until the whole copy is
                // written and every stream is closed.
                tw = new StreamWriter(datFile + ".new", false);
                bw = new BinaryWriter(tw.BaseStream);

                if (owner != null && delPrepProgBar != null)
                {
                    owner.Invoke(delPrepProgBar, StreamLength);
                }

                while (pos < StreamLength)
                {
                    value = br.ReadInt64();
                    pos += 8;
                    bw.Write(Convert.ToUInt32(value));
                    if (owner != null && delSetProgBar != null)
                    {
                        owner.Invoke(delSetProgBar, pos);
                    }
                }

                if (owner != null && delHideProgBar != null) { owner.Invoke(delHideProgBar); }

                // Shutdown file readers
                try { br.Close(); }
                catch { }
                try { tr.Close(); }
                catch { }

                try { bw.Close(); }
                catch { }
                try { tw.Close(); }
                catch { }


                // Wipe out old file
                try
                {
                    // The original is deleted before the move because File.Move throws when the
                    // destination already exists; if this delete fails, the .new file stays beside
                    // the untouched original.
                    if (File.Exists(datFile))
                        File.Delete(datFile);
                }
                catch (Exception ex)
                {
                    // Couldn't wipe out old file cancel
                    this.state = TheVault2DataStoreState.Error;
                    LastException = ex;
                    return false;
                }

                // Rename new file to old file
                try
                {
                    // If this move fails after the delete succeeded, only the .new file remains on
                    // disk, holding the converted data.
                    File.Move(datFile + ".new", datFile);
                }
                catch (Exception ex)
                {
                    // Dunno nothing we can do
                    this.state = TheVault2DataStoreState.Error;
                    LastException = ex;
                    return false;
                }

                state = TheVault2DataStoreState.Nothing;
                return true;
            }
            catch (Exception ex)
            {
                // Shutdown file readers
                try { br.Close(); }
                catch { }
                try { tr.Close(); }
                catch { }

                // Shutdown file writers
                try { bw.Close(); }
                catch { }
                try { tw.Close(); }
                catch { }

                // Currently we don't write to the original file it's all in memoryso we don't endagure anything
                // in terms of the file system, so we can calmly kill this.
                state = TheVault2DataStoreState.Error;
                LastException = ex;
                return false;
            }
        }

        /// <summary>
        /// Builds a new profile from the file and checks it against the current machine and user,
        /// returning true only when every check passes. Each loop pass reads a 32-bit tag, lets
        /// nProcessDatObj consume the payload and move pos, and reports pos to the progress bar. A
        /// rejected file returns false without setting Error, so callers tell a rejection from a
        /// read failure through state and LastException.
        /// </summary>
        public bool nLoadDataStore()
        {
            if (datFile == "")
                return false;

            state = TheVault2DataStoreState.Read;

            StreamReader fs = null;
            BinaryReader br = null;
            byte[] buffer = null;
            MemoryStream ms = null;
            int obj = -1;

            pos = 0;

            long StreamLength = 0;
            char[] cm = null;


            // profile is replaced before reading starts, so after a failed or rejected load it
            // holds whatever fields were parsed up to that point.
            profile = new TheVaultLib.Profile();

            TheVaultLib.GetInfo gi = null;

            try
            {
                fs = new StreamReader(datFile);
                br = new BinaryReader(fs.BaseStream);

                // Read file into memory buffer due to size only going to be a test file
                buffer = new byte[br.BaseStream.Length];
                // The whole file is copied into memory so the file handle can be released before
                // parsing starts.
                br.Read(buffer, 0, (int)br.BaseStream.Length);

                try
                {
                    fs.Close();
                    br.Close();
                }
                catch { }

                // Using the byte buffer as input, create a memory stream and then get a reader to read the memory stream
                ms = new MemoryStream(buffer, 0, buffer.Length);
                br = new BinaryReader(ms);

                StreamLength = buffer.Length;

                if (owner != null && delPrepProgBar != null)
                {
                    owner.Invoke(delPrepProgBar, StreamLength);
                }

                // The loop ends when the offset reaches the buffer length, so it relies on each
                // nProcessDatObj branch adding exactly the bytes it read; reading past the end
                // throws EndOfStreamException and lands in the catch.
                while (pos < StreamLength)
                {
                    obj = br.ReadInt32();
                    pos += 4;

                    pos = nProcessDatObj(obj, pos, br);
                    if (owner != null && delSetProgBar != null)
                    {
                        owner.Invoke(delSetProgBar, pos);
                    }
                }

                if (owner != null && delHideProgBar != null) { owner.Invoke(delHideProgBar); }

                if (gi == null)
                {
                    gi = new TheVaultLib.GetInfo();
                }

                // From here on out actually analyze grabbed data
                if (profile.macId != gi.GetMACAddress())
                {
                    return false;
                }

                if (profile.hdId != gi.GetVolumeSerial("C"))
                {
                    return false;
                }

                if (profile.cpuId != gi.GetCPUId())
                {
                    return false;
                }


                // Check username below with username from OS
                if (profile.username != Environment.UserName)
                {
                    return false;
                }

                // System Validation Check Below
                if (profile.pinNbr == "")
                {
                    return false;
                }

                if (profile.data.Length == 0)
                {
                    return false;
                }

                if (checkVersion() == false)
                {
                    // sanityCheck or datVersion were not correct
                    return false;
                }

                // Retrieve DateWriten From File
                FileInfo fi = new FileInfo(datFile);
                DateTime dt = fi.LastWriteTime;
                uint fwd = getDateWritten(dt);

                // If file time and original file time do not match return false immediately and stop showing the program
                if (fwd != profile.dateWritten)
                {
                    return false;
                }

                // Splits the checksum into the character codes of its decimal digits. Example:
                // checkSum 305 gives "305" and checkSumArray {51, 48, 53}; a negative value starts
                // with 45 for the minus sign.
                cm = profile.checkSum.ToString().ToCharArray();
                profile.checkSumArray = new int[cm.Length];
                for (i = 0; i < cm.Length; i++)
                {
                    profile.checkSumArray[i] = Convert.ToInt32(cm[i]);
                }

                // Shutdown file readers
                try { br.Close(); }
                catch { }
                try { ms.Close(); }
                catch { }

                // Let system Memmory Manager Collect buffer
                buffer = null;

                return true;
            }
            catch (Exception ex)
            {
                // Shutdown file readers
                try { fs.Close(); }
                catch { }
                try { ms.Close(); }
                catch { }
                try { br.Close(); }
                catch { }

                state = TheVault2DataStoreState.Error;
                LastException = ex;
                return false;
            }
        }

        #region !!! Utility functions !!!

        /// <summary>
        /// Stamp for the current local time, used when the file is written.
        /// </summary>
        private uint getDateWritten()
        {
            return getDateWritten(System.DateTime.Now);
        }

        /// <summary>
        /// Joins the day, then month, hour and minute each padded to two digits, and parses the
        /// text as a number; the day itself is not padded. Example: 5 March at 14:07 gives "5" +
        /// "03" + "14" + "07" = 5031407, and the largest value, 31 December at 23:59, is 31122359,
        /// well inside uint range. Seconds and year play no part.
        /// </summary>
        private uint getDateWritten(DateTime dt)
        {
            // Retrieve DateWriten For File Storage
            string tmp = "";
            string buffer = "";
            uint t = (uint)dt.Day;
            tmp = t.ToString();
            buffer += tmp;
            t = (uint)dt.Month;
            tmp = t.ToString();
            if (t < 10) { tmp = "0" + tmp; }
            buffer += tmp;
            t = (uint)dt.Hour;
            tmp = t.ToString();
            if (t < 10) { tmp = "0" + tmp; }
            buffer += tmp;
            t = (uint)dt.Minute;
            tmp = t.ToString();
            if (t < 10) { tmp = "0" + tmp; }
            buffer += tmp;
            t = Convert.ToUInt32(buffer);

            return t;
        }

        private bool checkVersion()
        {
            // One of our first defences is sanity checking and verifying the version of the .dat file.
            // .dat files with different sanity checks or version numbers are not compatible
            int v = profile.datVersion;
            if (v == datVersion)
            {
                // Verify sanity check is correct
                if (profile.sanityCheck == sanityCheck)
                {
                    // Version and sanity check are correct, return true
                    return true;
                }
                else
                {
                    // Version and sanity check do not match, return false
                    return false;
                }
            }


            // Version number did not match what we expected, return false
            return false;
        }
        #endregion

        /// <summary>
        /// Writes records in a fixed order: tags 0, 1, 2, 3, 4, 5, 6, 7, 22, 17, 20 and last 19,
        /// the stamp. data, totalUses, checkSum and pinNbr come from profile, which must be set
        /// beforehand, while the GetInfo strings, user and domain names and version constants are
        /// taken fresh each time. No tag 8 record is written. Nothing is returned; failures only
        /// set Error and LastException.
        /// </summary>
        public void nSetDataStore()
        {
            if (datFile == "")
                return;

            state = TheVault2DataStoreState.Write;

            StreamWriter tw = null;
            BinaryWriter bw = null;
            TheVaultLib.GetInfo gi = null;

            char[] cm = null;

            try
            {
                gi = new TheVaultLib.GetInfo();

                // Writing goes to datFile + ".tmp", and the real file is replaced only after both
                // writers are closed, so an exception while writing leaves the previous file in
                // place.
                tw = new StreamWriter(datFile + ".tmp", false);
                bw = new BinaryWriter(tw.BaseStream);

                int dataLength;
                uint datWrite;

                if (owner != null && delPrepProgBar != null)
                {
                    // The bar is prepared with a fixed maximum of 110, and each of the twelve
                    // records below advances it once through delIncProgBar.
                    owner.Invoke(delPrepProgBar, 110);
                }

                // #data
                bw.Write(0u);
                // Each char is widened through BitConverter.GetBytes, encoded, and the result read
                // back as one UInt32 word; nProcessDatObj reverses this with decode and ToChar.
                bw.Write((uint)profile.data.Length);
                dataLength = profile.data.Length;
                for (i = 0; i < dataLength; i++)
                {
                    bw.Write(BitConverter.ToUInt32(bb.encode(BitConverter.GetBytes(profile.data[i])), 0));
                }
                if (owner != null && delIncProgBar != null)
                {
                    owner.Invoke(delIncProgBar);
                }

                // #totalUses
                bw.Write(1u);
                // Numeric fields always write a count of 1 followed by a single encoded word.
                bw.Write(1u);
                bw.Write(BitConverter.ToUInt32(bb.encode(BitConverter.GetBytes(profile.totalUses)), 0));
                if (owner != null && delIncProgBar != null)
                {
                    owner.Invoke(delIncProgBar);
                }

                // #checkSum
                bw.Write(2u);
                bw.Write(1u);
                bw.Write(BitConverter.ToUInt32(bb.encode(BitConverter.GetBytes(profile.checkSum)), 0));
                if (owner != null && delIncProgBar != null)
                {
                    owner.Invoke(delIncProgBar);
                }

                // #hdid
                bw.Write(3u);
                cm = gi.GetVolumeSerial("c").ToCharArray();
                bw.Write((uint)cm.Length);
                for (i = 0; i < cm.Length; i++)
                {
                    bw.Write(BitConverter.ToUInt32(bb.encode(BitConverter.GetBytes(cm[i])), 0));
                }
                if (owner != null && delIncProgBar != null)
                {
                    owner.Invoke(delIncProgBar);
                }

                // #cpuid
                cm = gi.GetCPUId().ToCharArray();
                bw.Write(4u);
                bw.Write((uint)cm.Length);
                for (i = 0; i < cm.Length; i++)
                {
                    bw.Write(BitConverter.ToUInt32(bb.encode(BitConverter.GetBytes(cm[i])), 0));
                }
                if (owner != null && delIncProgBar != null)
                {
                    owner.Invoke(delIncProgBar);
                }

                // #macid
                cm = gi.GetMACAddress().ToCharArray();
                bw.Write(5u);
                bw.Write((uint)cm.Length);
                for (i = 0; i < cm.Length; i++)
                {
                    bw.Write(BitConverter.ToUInt32(bb.encode(BitConverter.GetBytes(cm[i])), 0));
                }
                if (owner != null && delIncProgBar != null)
                {
                    owner.Invoke(delIncProgBar);
                }

                // SanityCheck
                bw.Write(6u);
                bw.Write(1u);
                bw.Write(BitConverter.ToUInt32(bb.encode(BitConverter.GetBytes(sanityCheck)), 0));
                if (owner != null && delIncProgBar != null)
                {
                    owner.Invoke(delIncProgBar);
                }

                // DatVersion
                bw.Write(7u);
                bw.Write(1u);
                bw.Write(BitConverter.ToUInt32(bb.encode(BitConverter.GetBytes(datVersion)), 0));
                if (owner != null && delIncProgBar != null)
                {
                    owner.Invoke(delIncProgBar);
                }

                // #userdomain
                bw.Write(22u);
                // The count is the string length, matching the number of char words that follow;
                // the domain is stored although nLoadDataStore does not compare it.
                bw.Write((uint)Environment.UserDomainName.Length);
                cm = Environment.UserDomainName.ToCharArray();
                for (i = 0; i < cm.Length; i++)
                {
                    bw.Write(BitConverter.ToUInt32(bb.encode(BitConverter.GetBytes(cm[i])), 0));
                }
                if (owner != null && delIncProgBar != null)
                {
                    owner.Invoke(delIncProgBar);
                }

                // #username
                bw.Write(17u);
                bw.Write((uint)Environment.UserName.Length);
                cm = Environment.UserName.ToCharArray();
                for (i = 0; i < cm.Length; i++)
                {
                    bw.Write(BitConverter.ToUInt32(bb.encode(BitConverter.GetBytes(cm[i])), 0));
                }
                if (owner != null && delIncProgBar != null)
                {
                    owner.Invoke(delIncProgBar);
                }

                // #pinNbr
                cm = profile.pinNbr.ToCharArray();
                bw.Write(20u);
                bw.Write((uint)cm.Length);
                for (i = 0; i < cm.Length; i++)
                {
                    bw.Write(BitConverter.ToUInt32(bb.encode(BitConverter.GetBytes(cm[i])), 0));
                }
                if (owner != null && delIncProgBar != null)
                {
                    owner.Invoke(delIncProgBar);
                }

                // Close to the end of a minute, wait for the next one so the stored date matches the file's write time
                if ((60 - DateTime.Now.Second) < 5)
                {
                    // Example: at second 57 the sleep is (60 - 57) * 1000 = 3000 ms, carrying the
                    // stamp into the next minute; at second 55 or earlier there is no wait.
                    System.Threading.Thread.Sleep((60 - DateTime.Now.Second) * 1000);
                }

                // #dateWritten
                bw.Write(19u);
                bw.Write(1u);
                // The stamp is taken after every other record, just before the streams close, so
                // it falls in the same minute as the write time that nLoadDataStore later reads
                // back.
                datWrite = getDateWritten();
                bw.Write(BitConverter.ToUInt32(bb.encode(BitConverter.GetBytes(datWrite)), 0));
                if (owner != null && delIncProgBar != null)
                {
                    owner.Invoke(delIncProgBar);
                }

                // Hide the progress bar
                if (owner != null && delHideProgBar != null) { owner.Invoke(delHideProgBar); }

                // Shutdown file writers
                try { bw.Flush();
                    bw.Close(); }
                catch { }
                try { tw.Flush();
                tw.Close(); }
                catch { }

                // The old file is deleted first because File.Move does not overwrite an existing
                // destination.
                if (File.Exists(datFile))
                {
                    File.Delete(datFile);
                }
                File.Move(datFile + ".tmp", datFile);
            }
            catch (Exception ex)
            {
                // Shutdown file writers
                try { bw.Close(); } catch { }
                try { tw.Close(); } catch { }
                // The exception is not rethrown; callers learn of a failure only from state and
                // LastException.
                state = TheVault2DataStoreState.Error;
                LastException = ex;
            }
        }
    }
}
