
/*
 * Relative path constants in two groups: one rooted at hoteldata or wallboard, the other under
 * data, bin and Data\Http folders.
 */
namespace BackupAndRestoreDb
{
    internal static class BRConst
    {
        /// <summary>
        /// The escaped "\\" form gives the same single backslash as the verbatim strings, so every
        /// value uses one separator.
        /// </summary>
        public const string HotelMedZipPath = "hoteldata\\mediafiles";
        public const string HotelWakeupZipPath = "hoteldata\\wakeupcalls";
        public const string HotelConfigZipPath = @"hoteldata\config";
        public const string HotelWakeupZipConfigPath = @"hoteldata\wakeupphoneconfiguration";
        public const string HotelZipDirName = @"hoteldata";
        public const string WallBoardZipDirName = @"wallboard";

        public const string HotelMedFPath = @"data\mediafiles";
        public const string HotelWakeupFPath = @"data\wakeupcalls";
        public const string HotelConfigFPath = @"bin";
        public const string HotelWakeupFConfigPath = @"data\http\interface\ivr\wakeupphoneconfiguration";
        public const string HotelDirName = @"hotelmodule";

        public const string WallBoardFPath = @"Data\Http\Interface\Wallboard\Config";

    }

}
