/*
 * Tests the two data stores against real files. Each test gets its own temporary folder and the
 * same key as the example program, then saves a profile through a store and loads, refuses,
 * converts or watches progress. Old-format files are made by widening each 32-bit value of a fresh
 * save to 64 bits, so a conversion must give back the fresh bytes exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EncryptionUtils;
using TheVaultLib;
using VelsaVan;
using Xunit;

namespace Security.Tests
{
    public class DataStoreTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance keeps the folders apart; xUnit builds a fresh instance for every
        /// test, and Dispose deletes the folder with its files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "vault-tests-" + Guid.NewGuid());
        private readonly BlackBox bb = new BlackBox();

        public DataStoreTests()
        {
            Directory.CreateDirectory(dir);
            bb.generateVars(65521, 65519, 65537);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private Profile NewProfile(string pin)
        {
            Profile profile = new Profile();
            profile.data = "some secret".ToCharArray();
            profile.pinNbr = pin;
            profile.totalUses = 7;
            profile.checkSum = 40312;
            return profile;
        }

        private string SaveVault(string name, string pin)
        {
            TheVault2DataStore store = new TheVault2DataStore(bb, Path.Combine(dir, name));
            store.profile = NewProfile(pin);
            store.nSetDataStore();
            Assert.Null(store.LastException);
            return store.datFile;
        }

        // An old .dat file holds every 32-bit value widened to 64 bits
        private static byte[] Widen(byte[] saved)
        {
            MemoryStream old = new MemoryStream();
            // Reads the saved bytes as consecutive 4-byte values, so their length must be a
            // multiple of 4 or ToUInt32 throws on the tail; for example, 12 bytes become 24.
            for (int i = 0; i < saved.Length; i += 4)
            {
                old.Write(BitConverter.GetBytes((ulong)BitConverter.ToUInt32(saved, i)), 0, 8);
            }
            return old.ToArray();
        }

        [Fact]
        public void TheVault2SavesAndLoadsAProfile()
        {
            string path = SaveVault("vault.dat", "1234");

            TheVault2DataStore store = new TheVault2DataStore(bb, path);
            Assert.True(store.nLoadDataStore());
            Assert.Equal("some secret", new string(store.profile.data));
            Assert.Equal("1234", store.profile.pinNbr);
            Assert.Equal(7, store.profile.totalUses);
            Assert.Equal(40312, store.profile.checkSum);
            // NewProfile never sets username or domain, so the store must fill them from the
            // current user on save or load.
            Assert.Equal(Environment.UserName, store.profile.username);
            Assert.Equal(Environment.UserDomainName, store.profile.domain);
            // checkSum 40312 is expected as its decimal digits held as char codes: '4', '0', '3',
            // '1', '2' are 52, 48, 51, 49 and 50.
            Assert.Equal(new int[] { '4', '0', '3', '1', '2' }, store.profile.checkSumArray);
        }

        [Fact]
        public void TheVault2RefusesAMovedWriteTimeAnEmptyPinAndAMissingFile()
        {
            string path = SaveVault("vault.dat", "1234");
            DateTime written = File.GetLastWriteTime(path);
            // A load is refused once the file's last write time moves by a minute and accepted
            // again after the time is put back, so the store checks that time.
            File.SetLastWriteTime(path, written.AddMinutes(1));
            Assert.False(new TheVault2DataStore(bb, path).nLoadDataStore());
            File.SetLastWriteTime(path, written);
            Assert.True(new TheVault2DataStore(bb, path).nLoadDataStore());

            // A profile with an empty pin saves without error yet will not load.
            Assert.False(new TheVault2DataStore(bb, SaveVault("nopin.dat", "")).nLoadDataStore());

            TheVault2DataStore missing = new TheVault2DataStore(bb, Path.Combine(dir, "missing.dat"));
            Assert.False(missing.nLoadDataStore());
            // A missing file leaves the Error state and a FileNotFoundException in LastException
            // instead of throwing.
            Assert.Equal(TheVault2DataStoreState.Error, missing.state);
            Assert.IsType<FileNotFoundException>(missing.LastException);
        }

        [Fact]
        public void TheVault2ConvertsAnOldFile()
        {
            byte[] saved = File.ReadAllBytes(SaveVault("vault.dat", "1234"));
            string oldPath = Path.Combine(dir, "old.dat");
            File.WriteAllBytes(oldPath, Widen(saved));

            Assert.False(new TheVault2DataStore(bb, Path.Combine(dir, "vault.dat")).ConversionNeeded());
            TheVault2DataStore store = new TheVault2DataStore(bb, oldPath);
            Assert.True(store.ConversionNeeded());
            Assert.True(store.ConvertDatFile());
            // Conversion rewrites the old file in place, byte for byte the same as the fresh save.
            Assert.Equal(saved, File.ReadAllBytes(oldPath));
        }

        [Fact]
        public void WppSavesLoadsAndConvertsBesideTheOldFile()
        {
            WppDataStore store = new WppDataStore(bb, Path.Combine(dir, "wpp.dat"));
            store.profile = NewProfile("");
            store.nSetDataStore();

            WppDataStore loaded = new WppDataStore(bb, store.datFile);
            // The load's result is not asserted; success is judged by LastException staying null
            // and the fields coming back.
            loaded.nLoadDataStore();
            Assert.Null(loaded.LastException);
            Assert.Equal("some secret", new string(loaded.profile.data));
            Assert.Equal(7, loaded.profile.totalUses);
            Assert.Equal(40312, loaded.profile.checkSum);
            Assert.Equal(Environment.UserName, loaded.profile.username);
            Assert.Equal(new GetInfo().GetCPUId(), loaded.profile.cpuId);

            byte[] saved = File.ReadAllBytes(store.datFile);
            byte[] old = Widen(saved);
            File.WriteAllBytes(store.datFile, old);
            string converted = Path.Combine(dir, "converted.dat");
            // With a target path, the converted bytes go to that file and the old one is left
            // unchanged.
            Assert.True(store.ConvertDatFile(converted, false));
            Assert.Equal(saved, File.ReadAllBytes(converted));
            Assert.Equal(old, File.ReadAllBytes(store.datFile));
        }

        [Fact]
        public void TheStoresReportProgressToTheirOwner()
        {
            List<string> calls = new List<string>();
            using (Form owner = new Form())
            {
                // Creating the handle lets the stores call Control.Invoke on this Form. Called
                // from the thread that made the handle, Invoke runs the delegate at once, so calls
                // is filled before each assertion.
                IntPtr handle = owner.Handle;
                TheVault2DataStore vault = new TheVault2DataStore(bb, Path.Combine(dir, "vault.dat"));
                WppDataStore wpp = new WppDataStore(bb, Path.Combine(dir, "wpp.dat"));
                vault.owner = wpp.owner = owner;
                vault.delPrepProgBar = wpp.delPrepProgBar = max => calls.Add("prep " + max);
                vault.delPrepProgBarStep = wpp.delPrepProgBarStep = (max, step) => calls.Add("step " + max + " " + step);
                vault.delSetProgBar = wpp.delSetProgBar = value => calls.Add("set " + value);
                vault.delHideProgBar = wpp.delHideProgBar = () => calls.Add("hide");
                vault.delIncProgBar = wpp.delIncProgBar = () => calls.Add("inc");

                vault.profile = NewProfile("1234");
                vault.nSetDataStore();
                // A vault save prepares the bar for 110, steps it 12 times and then hides it.
                Assert.Equal(new[] { "prep 110" }.Concat(Enumerable.Repeat("inc", 12)).Concat(new[] { "hide" }), calls);

                calls.Clear();
                long length = new FileInfo(vault.datFile).Length;
                Assert.True(vault.nLoadDataStore());
                // A load sizes the bar by the file's length in bytes and ends by setting it to
                // that length before hiding it.
                Assert.Equal("prep " + length, calls[0]);
                Assert.Equal("set " + length, calls[calls.Count - 2]);
                Assert.Equal("hide", calls[calls.Count - 1]);

                calls.Clear();
                wpp.profile = NewProfile("");
                wpp.nSetDataStore();
                // A Wpp save uses a step bar with maximum 90 and step 10, so 9 increments fill it.
                Assert.Equal(new[] { "step 90 10" }.Concat(Enumerable.Repeat("inc", 9)).Concat(new[] { "hide" }), calls);

                calls.Clear();
                File.WriteAllBytes(wpp.datFile, Widen(File.ReadAllBytes(wpp.datFile)));
                length = new FileInfo(wpp.datFile).Length;
                Assert.True(wpp.ConvertDatFile());
                // Conversion reports progress the same way as a load, sized by the length of the
                // widened file.
                Assert.Equal("prep " + length, calls[0]);
                Assert.Equal("set " + length, calls[calls.Count - 2]);
                Assert.Equal("hide", calls[calls.Count - 1]);
            }
        }
    }
}
