// Stand-in for the maker's licence reader (cmStatus). Not the real library: the licence check
// stays in force, so this stand-in always refuses: no licence is enabled and no key activates.
namespace cmStatus
{
    public class Licence
    {
        public void setRegistryPath(string path) { }

        public void LoadLicenceFile(string path) { }

        public void SetVersion(byte major, byte minor, ushort build) { }

        public bool IsEnabled() { return false; }

        public bool IsFreeVersion() { return false; }

        public string GetParam(string name) { return string.Empty; }

        public bool Activate(string key, string company, string contact, string email, string phone, string country, string licFilePath, string[] extra)
        {
            return false;
        }

        public string Error() { return "The licence server refused the activation."; }
    }
}
