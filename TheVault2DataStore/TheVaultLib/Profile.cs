/*
 * Carries one profile between a data store and its caller as public fields: the data chars,
 * counters and checksums, machine and user identifiers, and the pin.
 */
namespace TheVaultLib
{
    public class Profile
    {
        public char[] data;
        public int totalUses = 0;
        public int checkSum = 0;
        public int sanityCheck = 0;
        public int datVersion = 0;
        public int fileCheck = 0;
        public int dateWritten = 0;
        public string hdId = "";
        public string cpuId = "";
        public string macId = "";
        public string username = "";
        public string pinNbr = "";
        public string domain = "";
        public int[] checkSumArray;
    }
}
