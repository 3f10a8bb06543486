/*
 * Runs a command-line round trip through the vault store. It makes a key, wires the store's
 * progress reports to a progress bar on a Form that is never shown, and saves a new profile
 * holding the given pin and data. It then opens a second store on the same file and loads it. The
 * save is judged by LastException and the load by nLoadDataStore's result, with state and
 * LastException printed when the load fails.
 */
using System;
using System.Windows.Forms;
using EncryptionUtils;
using TheVaultLib;
using VelsaVan;

namespace VaultExample
{
    // Saves a profile holding a pin and some data to a .dat file, then loads it back
    // Usage: VaultExample <dat file> <pin> <data>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: VaultExample <dat file> <pin> <data>");
                return;
            }

            // A key large enough for the dates and chars the store encrypts
            BlackBox bb = new BlackBox();
            bb.generateVars(65521, 65519, 65537);

            Form owner = new Form();
            ProgressBar bar = new ProgressBar();
            owner.Controls.Add(bar);
            // Reading Handle creates the Form's window handle, which Control.Invoke needs before
            // the stores can report progress through the Form.
            IntPtr handle = owner.Handle;

            TheVault2DataStore store = new TheVault2DataStore(bb, args[0]);
            showProgress(store, owner, bar);
            store.profile = new Profile();
            store.profile.pinNbr = args[1];
            store.profile.data = args[2].ToCharArray();
            store.nSetDataStore();
            Console.WriteLine(store.LastException == null ? "Saved " + args[0] : "Not saved: " + store.LastException.Message);

            // A fresh store has only the file to load from, so nothing from the first store's
            // profile carries over.
            TheVault2DataStore loaded = new TheVault2DataStore(bb, args[0]);
            showProgress(loaded, owner, bar);
            if (loaded.nLoadDataStore())
            {
                Console.WriteLine("Loaded: yes");
                Console.WriteLine("Data: " + new string(loaded.profile.data));
                Console.WriteLine("Pin: " + loaded.profile.pinNbr);
            }
            else
            {
                Console.WriteLine("Loaded: no");
                Console.WriteLine("State: " + loaded.state);
                Console.WriteLine("LastException: " + (loaded.LastException == null ? "none" : loaded.LastException.Message));
            }
        }

        // The store's progress delegates move the owner's bar
        static void showProgress(TheVault2DataStore store, Form owner, ProgressBar bar)
        {
            store.owner = owner;
            store.delPrepProgBar = maximum => { bar.Maximum = (int)maximum; bar.Value = 0; bar.Visible = true; };
            store.delPrepProgBarStep = (maximum, step) => { bar.Maximum = maximum; bar.Step = step; bar.Value = 0; bar.Visible = true; };
            // ProgressBar.Value throws above Maximum, so a value past it is clamped; the long
            // maximum and values are cast to int.
            store.delSetProgBar = value => bar.Value = (int)Math.Min(value, bar.Maximum);
            store.delHideProgBar = () => bar.Visible = false;
            store.delIncProgBar = () => bar.PerformStep();
        }
    }
}
