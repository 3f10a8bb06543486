/*
 * Reads and writes a binary profile file of tagged records, and converts an older layout of that
 * file. Each record is a 32-bit tag, a 32-bit count and that many 32-bit words, each word passed
 * through bb.encode when written and bb.decode when read. nLoadDataStore reads the whole file into
 * memory and hands each tag to nProcessDatObj, which fills profile and returns the advanced
 * position. nSetDataStore writes the records to a .tmp file and then swaps it in. ConversionNeeded
 * and ConvertDatFile detect and rewrite a layout whose words are eight bytes wide.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using EncryptionUtils;
using TheVaultLib;

namespace VelsaVan
{
   /// <summary>
   /// Values held in WppDataStore.state: Convert, Read and Write are set when the matching
   /// operation starts, Nothing only after a successful conversion, and Error together with
   /// LastException whenever an operation catches an exception.
   /// </summary>
   public enum WppDataStoreState { Convert, Read, Write, Nothing, Error };
	public enum TheVault2DataStoreState { Convert, Read, Write, Nothing, Error };
	

	/// <summary>
	/// Public methods report failure by setting state to Error and storing the exception in
	/// LastException instead of throwing, so callers must check state after each call.
	/// </summary>
	public class WppDataStore
	{
		/// <summary>
		/// Used for every word: decode on load, encode on save; none of the methods check it for
		/// null.
		/// </summary>
		EncryptionRoutine bb = null;
		/// <summary>
		/// Instance fields reused as the record length and loop counter by both nProcessDatObj and
		/// nSetDataStore, so their values after a call are whatever the last loop left.
		/// </summary>
		int len = 0;
		int i = 0;
		/// <summary>
		/// Written into the tag 7 record by nSetDataStore; the loader stores the read value in
		/// profile.datVersion and does no comparison itself.
		/// </summary>
		int datVersion = 1120;
		/// <summary>
		/// Written into the tag 6 record; on load it lands in profile.sanityCheck, left for the
		/// caller to compare.
		/// </summary>
		int sanityCheck = 60680;
        /// <summary>
        /// Progress callbacks, each run through owner.Invoke and only when both owner and the
        /// delegate are set, so a null owner silently disables progress reporting.
        /// </summary>
        public DelegatePrepProgBar delPrepProgBar;
        public DelegatePrepProgBarStep delPrepProgBarStep;
        public DelegateSetProgBar delSetProgBar;
        public DelegateHideProgBar delHideProgBar;
        public DelegateIncrementProgBar delIncProgBar;
        public Form owner = null;
        public string datFile = "";
        public Profile profile = null;
        public WppDataStoreState state;
        /// <summary>
        /// Byte offset reached in the current pass; nLoadDataStore compares it with the buffer
        /// length and ConvertDatFile with the file length to decide when to stop.
        /// </summary>
        public long pos = 0;
        public Exception LastException = null;

        /// <summary>
        /// Stores the routine and path only; no file is touched until a method is called, and an
        /// empty path makes every operation return early.
        /// </summary>
        public WppDataStore(EncryptionRoutine BB, string DatFile)
        {
            this.bb = BB;
            this.datFile = DatFile;
        }
        //-------------------------------------------------------------
        private long nProcessDatObj(int obj, long pos, BinaryReader br)
        {
            // The caller has already consumed the 4-byte tag; each case reads the 4-byte count and
            // its words. For example a tag 1 record spans 12 bytes: tag, count 1 and one word,
            // taking pos from p to p + 12.
            switch (obj)
            {
                // Each character is stored as one 32-bit word; after decode, BitConverter.ToChar
                // uses only the first two bytes of the result.
                case 0:
                    this.len = (int)br.ReadUInt32(); pos += 4;
                    this.profile.data= new char[this.len];
                    for (this.i = 0; this.i < this.len; this.i++)
                    {
                        this.profile.data[this.i] = BitConverter.ToChar(this.bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                        pos += 4;
                    }
                    break;
                case 1:
                    this.len = (int)br.ReadUInt32(); pos += 4;
                    // The count read on the line above is not used to size this read: exactly one
                    // word is always taken for tags 1, 2, 6, 7 and 8.
                    this.profile.totalUses = BitConverter.ToInt32(this.bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                    pos += 4;
                    break;
                case 2:
                    this.len = (int)br.ReadUInt32(); pos += 4;
                    this.profile.checkSum = BitConverter.ToInt32(this.bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                    pos += 4;
                    break;
                case 3:
                    this.len = Convert.ToInt32(br.ReadUInt32()); pos += 4;
                    for (this.i = 0; this.i < this.len; this.i++)
                    {
                        // Characters are appended with +=, so the string grows onto whatever value
                        // the freshly created Profile holds for hdId; the same applies to cpuId,
                        // macId and username.
                        this.profile.hdId += BitConverter.ToChar(this.bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                        pos += 4;
                    }
                    break;
                case 4:
                    this.len = Convert.ToInt32(br.ReadUInt32()); pos += 4;
                    for (this.i = 0; this.i < this.len; this.i++)
                    {
                        this.profile.cpuId += BitConverter.ToChar(this.bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                        pos += 4;
                    }
                    break;
                case 5:
                    this.len = Convert.ToInt32(br.ReadUInt32()); pos += 4;
                    for (this.i = 0; this.i < this.len; this.i++)
                    {
                        this.profile.macId += BitConverter.ToChar(this.bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                        pos += 4;
                    }
                    break;
                case 6:
                    // The count for tags 6 to 8 is read and discarded.
                    br.ReadUInt32(); pos += 4;
                    this.profile.sanityCheck = BitConverter.ToInt32(this.bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                    pos += 4;
                    break;
                case 7:
                    br.ReadUInt32(); pos += 4;
                    this.profile.datVersion = BitConverter.ToInt32(this.bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                    pos += 4;
                    break;
                case 8:
                    br.ReadUInt32(); pos += 4;
                    // nSetDataStore writes no tag 8 record, so fileCheck is only filled from files
                    // that contain one.
                    this.profile.fileCheck = BitConverter.ToInt32(this.bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                    pos += 4;
                    break;
                case 17:
                    this.len = Convert.ToInt32(br.ReadUInt32()); pos += 4;
                    for (this.i = 0; this.i < this.len; this.i++)
                    {
                        this.profile.username += BitConverter.ToChar(this.bb.decode(BitConverter.GetBytes(br.ReadUInt32())), 0);
                        pos += 4;
                    }
                    break;
                default:
                    this.len = (int)br.ReadUInt32();
                    pos += 4 * this.len;
                    break;
            }
            return (pos);
        }
        //-------------------------------------------------------------
        public bool ConversionNeeded()
        {
            // Returns true when the first eight bytes read as a zero Int64. A file shorter than
            // eight bytes throws EndOfStreamException, which ends up as Error and false.
            if (this.datFile == "") { return (false); }
            StreamReader sr = null;
            BinaryReader br = null;
            long value = -1;
            bool ret = false;
            try
            {
                sr = new StreamReader(this.datFile);
                br = new BinaryReader(sr.BaseStream);
                value = br.ReadInt64();
                if (value == 0)
                { ret = true; }
                else
                { ret = false; }
                try { br.Close(); }
                catch { }
                try { sr.Close(); }
                catch { }
                return(ret);
            }
            catch (Exception ex)
            {
                this.state = WppDataStoreState.Error;
                this.LastException = ex;
                return (false);
            }
        }
        //-------------------------------------------------------------
        public bool ConvertDatFile()
        {
            // Writes the converted copy beside the original with a .new suffix and then replaces
            // the original with it.
            return(this.ConvertDatFile(this.datFile + ".new", true));
        }
        public bool ConvertDatFile(string path, bool replaceOld)
        {
            if (this.datFile == "") { return (false); }
            // A leftover file at the target path is removed first; if that delete fails the method
            // returns false without touching state or LastException.
            if (File.Exists(path))
            { 
                try
                {
                    File.Delete(path);
                }
                catch
                {
                    return (false);
                }
            }
            this.state = WppDataStoreState.Convert;
            StreamReader sr = null;
            BinaryReader br = null;
            long value = -1;
            this.pos = -1;
            long flen = -1;
            FileInfo fi = null;
            StreamWriter sw = null;
            BinaryWriter bw = null;
            try
            {
                sr = new StreamReader(this.datFile);
                br = new BinaryReader(sr.BaseStream);
                this.pos = 0;
                fi = new FileInfo(this.datFile);
                flen = fi.Length;
                sw = new StreamWriter(path, false);
                bw = new BinaryWriter(sw.BaseStream);
                if (this.owner != null && this.delPrepProgBar != null)
                { this.owner.Invoke(this.delPrepProgBar, flen); }
                // Each eight-byte value becomes one four-byte word, so a 24-byte file gives three
                // reads and a 12-byte output. A length that is not a multiple of eight makes the
                // last ReadInt64 throw, and Convert.ToUInt32 throws OverflowException for values
                // outside the UInt32 range; both land in the catch and set Error.
                while (this.pos < flen)
                {
                    value = br.ReadInt64();
                    this.pos += 8;
                    bw.Write(Convert.ToUInt32(value));
                    if (this.owner != null && this.delSetProgBar != null)
                    { this.owner.Invoke(this.delSetProgBar, this.pos); }
                }
                if (this.owner != null && this.delHideProgBar != null)
                { this.owner.Invoke(this.delHideProgBar); }
                // Every stream is closed before the delete and move below, since open handles on
                // either file would make those calls fail.
                try { br.Close(); }
                catch { }
                try { sr.Close(); }
                catch { }
                try { bw.Close(); }
                catch { }
                try { sw.Close(); }
                catch { }
                // With replaceOld false the converted file stays at path and datFile is left as it
                // was.
                if (replaceOld)
                {
                    try { File.Delete(this.datFile); }
                    catch (Exception ex)
                    {
                        this.state = WppDataStoreState.Error;
                        this.LastException = ex;
                        return (false);
                    }
                    try { File.Move(path, this.datFile); }
                    catch (Exception ex)
                    {
                        this.state = WppDataStoreState.Error;
                        this.LastException = ex;
                        return (false);
                    }
                }
                this.state = WppDataStoreState.Nothing;
                return (true);
            }
            catch (Exception ex)
            {
                try { br.Close(); }
                catch { }
                try { sr.Close(); }
                catch { }
                try { bw.Close(); }
                catch { }
                try { sw.Close(); }
                catch { }
                this.state = WppDataStoreState.Error;
                this.LastException = ex;
                return (false);
            }
        }
        //-------------------------------------------------------------
        public void nLoadDataStore()
        {
            if (this.datFile == "") { return; }
            this.state = WppDataStoreState.Read;
            StreamReader sr = null;
            BinaryReader br = null;
            byte[] rBuffer = null;
            MemoryStream ms = null;
            int element = -1;
            long mlen = 0;
            this.pos = 0;
            this.profile = new Profile();
            try
            {
                sr = new StreamReader(this.datFile);
                br = new BinaryReader(sr.BaseStream);
                // The whole file is read into memory at once, so the source file is closed before
                // parsing starts; the cast limits it to int-sized files.
                rBuffer = new byte[(int)br.BaseStream.Length];
                br.Read(rBuffer, 0, (int)br.BaseStream.Length);
                try { sr.Close(); br.Close(); }
                catch { }

                ms = new MemoryStream(rBuffer, 0, rBuffer.Length);
                br = new BinaryReader(ms);
                mlen = rBuffer.Length;
                if (this.owner != null && this.delPrepProgBar != null)
                { this.owner.Invoke(this.delPrepProgBar, mlen); }
                // Parsing runs until pos reaches the buffer length; pos is advanced by
                // nProcessDatObj from the record counts, not from the stream position.
                while (this.pos < mlen)
                {
                    element = br.ReadInt32();
                    this.pos += 4;
                    this.pos = this.nProcessDatObj(element, this.pos, br);
                    if (this.owner != null && this.delSetProgBar != null)
                    { this.owner.Invoke(this.delSetProgBar, this.pos); }
                }
                if (this.owner != null && this.delHideProgBar != null)
                { this.owner.Invoke(this.delHideProgBar); }
                try { br.Close(); }
                catch { }
                try { ms.Close(); }
                catch { }
                // state stays Read after a successful load, since only the catch changes it.
                rBuffer = null;
            }
            catch (Exception ex)
            {
                try { sr.Close(); }
                catch { }
                try { ms.Close(); }
                catch { }
                try { br.Close(); }
                catch { }
                this.state = WppDataStoreState.Error;
                this.LastException = ex;
            }
        }
        //-------------------------------------------------------------
        public void nSetDataStore()
        {
            if (this.datFile == "") { return; }
            this.state = WppDataStoreState.Write;
            StreamWriter sw = null;
            BinaryWriter bw = null;
            GetInfo gi = null;
            char[] temp = null;
            try
            {
                gi = new GetInfo();
                // Everything goes into a .tmp file first; the existing file is replaced only after
                // all records were written and both writers closed.
                sw = new StreamWriter(this.datFile + ".tmp", false);
                bw = new BinaryWriter(sw.BaseStream);
                // The bar is prepared with the two fixed arguments, then stepped once after each
                // of the nine records that follow.
                if (this.owner != null && this.delPrepProgBarStep != null)
                { this.owner.Invoke(this.delPrepProgBarStep, 90, 10); }
                // Record order written: 0 data, 1 totalUses, 2 checkSum, 3 GetVolumeSerial("c"), 4
                // GetCPUId, 5 GetMACAddress, 6 sanityCheck, 7 datVersion, 17 user name, matching
                // the tags nProcessDatObj reads.
                bw.Write((uint)0);
                bw.Write((uint)this.profile.data.Length);
                int data_len = this.profile.data.Length;
                for (this.i = 0; this.i < data_len; this.i++)
                {
                    // GetBytes on a char yields two bytes; ToUInt32 then reads four bytes from the
                    // encode result, so encode has to return at least four.
                    bw.Write(BitConverter.ToUInt32(this.bb.encode(BitConverter.GetBytes(this.profile.data[this.i])), 0));
                }
                if (this.owner != null && this.delIncProgBar != null)
                { this.owner.Invoke(this.delIncProgBar); }
                bw.Write((uint)1); bw.Write((uint)1);
                bw.Write(BitConverter.ToUInt32(this.bb.encode(BitConverter.GetBytes(this.profile.totalUses)), 0));
                if (this.owner != null && this.delIncProgBar != null)
                { this.owner.Invoke(this.delIncProgBar); }
                bw.Write((uint)2); bw.Write((uint)1);
                bw.Write(BitConverter.ToUInt32(this.bb.encode(BitConverter.GetBytes(this.profile.checkSum)), 0));
                if (this.owner != null && this.delIncProgBar != null)
                { this.owner.Invoke(this.delIncProgBar); }
                bw.Write((uint)3);
                temp = gi.GetVolumeSerial("c").ToCharArray();
                bw.Write((uint)temp.Length);
                for (this.i = 0; this.i < temp.Length; this.i++)
                {
                    bw.Write(BitConverter.ToUInt32(this.bb.encode(BitConverter.GetBytes(temp[this.i])), 0));
                }
                if (this.owner != null && this.delIncProgBar != null)
                { this.owner.Invoke(this.delIncProgBar); }
                temp = gi.GetCPUId().ToCharArray();
                bw.Write((uint)4); bw.Write((uint)temp.Length);
                for (this.i = 0; this.i < temp.Length; this.i++)
                {
                    bw.Write(BitConverter.ToUInt32(this.bb.encode(BitConverter.GetBytes(temp[this.i])), 0));
                }
                if (this.owner != null && this.delIncProgBar != null)
                { this.owner.Invoke(this.delIncProgBar); }
                temp = gi.GetMACAddress().ToCharArray();
                bw.Write((uint)5); bw.Write((uint)temp.Length);

                for (this.i = 0; this.i < temp.Length; this.i++)
                {
                    bw.Write(BitConverter.ToUInt32(this.bb.encode(BitConverter.GetBytes(temp[this.i])), 0));
                }
                if (this.owner != null && this.delIncProgBar != null)
                { this.owner.Invoke(this.delIncProgBar); }
                bw.Write((uint)6); bw.Write((uint)1);
                // The class fields, not the values loaded into profile, are written here, so every
                // save stamps the current constants.
                bw.Write(BitConverter.ToUInt32(this.bb.encode(BitConverter.GetBytes(this.sanityCheck)), 0));
                if (this.owner != null && this.delIncProgBar != null)
                { this.owner.Invoke(this.delIncProgBar); }
                bw.Write((uint)7); bw.Write((uint)1);
                bw.Write(BitConverter.ToUInt32(this.bb.encode(BitConverter.GetBytes(this.datVersion)), 0));
                if (this.owner != null && this.delIncProgBar != null)
                { this.owner.Invoke(this.delIncProgBar); }
                // The count comes from UserName.Length, read separately from the character array
                // below.
                bw.Write((uint)17); bw.Write((uint)System.Environment.UserName.Length);
                temp = System.Environment.UserName.ToCharArray();
                for (this.i = 0; this.i < temp.Length; this.i++)
                {
                    bw.Write(BitConverter.ToUInt32(this.bb.encode(BitConverter.GetBytes(temp[this.i])), 0));
                }
                if (this.owner != null && this.delIncProgBar != null)
                { this.owner.Invoke(this.delIncProgBar); }
                if (this.owner != null && this.delHideProgBar != null)
                { this.owner.Invoke(this.delHideProgBar); }
                try { bw.Flush(); bw.Close(); }
                catch { }
                try { sw.Flush(); sw.Close(); }
                catch { }
                // Delete then Move is not atomic; if Move throws, the catch records the error and
                // the data stays in the .tmp file.
                if (File.Exists(this.datFile))
                {
                    File.Delete(this.datFile);
                }
                File.Move(this.datFile + ".tmp", this.datFile);
            }
            catch (Exception ex)
            {
                // state stays Write after a successful save; only this handler changes it, to
                // Error.
                try { bw.Close(); }
                catch { }
                try { sw.Close(); }
                catch { }
                this.state = WppDataStoreState.Error;
                this.LastException = ex;
            }
        }
        //-------------------------------------------------------------
    }
}
