/*
 * Public string constants naming profiles; every base profile except Exceptions and CustomHours
 * has a matching Dummy constant.
 */
namespace BackupAndRestoreDb
{
    public static class ProfileNames
    {
        public const string AvailableProfile = "Available";
        public const string AvailableDummyProfile = "AvailableDummy";
        public const string AwayProfile = "Away";
        public const string AwayDummyProfile = "AwayDummy";
        public const string OutOfficeProfile = "Out of office";
        public const string OutOfficeDummyProfile = "Out of office Dummy";
        public const string Custom1Profile = "Custom 1";
        /// <summary>
        /// Dummy sits before the number here, while the other dummy names append it, with a space
        /// only for Out of office.
        /// </summary>
        public const string Custom1DummyProfile = "CustomDummy 1";
        public const string Custom2Profile = "Custom 2";
        public const string Custom2DummyProfile = "CustomDummy 2";
        public const string ExceptionProfile = "Exceptions";
        public const string CustomHours = "CustomHours";
    }
}
