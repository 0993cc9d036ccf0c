/*
 * Gives phone home-screen icons and soft-key labels fixed integer numbers, and checks whether a
 * given number belongs to either set. PhoneIcon.IsValid is a range test over the gap-free block 1
 * to 62. IsValidForHomeScreen instead looks the number up in a private list of 19 entries.
 * HomeScreenIconList hands out a copy of that list. SoftKey.IsValid does the same kind of range
 * test for 1 to 20, and none of the methods depend on call order.
 */
using System;

namespace iFruitJailbreak
{
    /// <summary>
    /// Catalogue of the iFruit home-screen icons.
    /// </summary>
    public static class PhoneIcon
    {
        /// <summary>
        /// The numbers run 1 through 62 with no gaps, which is what lets IsValid use two
        /// comparisons instead of a lookup; a new icon after Darnell also needs the upper bound in
        /// IsValid moved.
        /// </summary>
        public const int Camera = 1;
        public const int TextMessage = 2;
        public const int Calendar = 3;
        public const int Email = 4;
        public const int Call = 5;
        public const int EyeFind = 6;
        public const int Map = 7;
        public const int Apps = 8;
        public const int Media = 9;
        public const int Attachment = 10;
        public const int NewContact = 11;
        public const int SideTasks = 12;
        public const int Bawsaq = 13;
        public const int Multiplayer = 14;
        public const int Music = 15;
        public const int Gps = 16;
        public const int Spare = 17;
        public const int Ringtone = 18;
        public const int TextTone = 19;
        public const int VibrateOn = 20;
        public const int VibrateOff = 21;
        public const int Volume = 22;
        public const int Settings1 = 23;
        public const int Settings2 = 24;
        public const int Profile = 25;
        public const int SleepMode = 26;
        public const int MissedCall = 27;
        public const int UnreadEmail = 28;
        public const int ReadEmail = 29;
        public const int ReplyEmail = 30;
        public const int ReplayMission = 31;
        public const int ShitSkip = 32;
        public const int UnreadSms = 33;
        public const int ReadSms = 34;
        public const int PlayerList = 35;
        public const int CopBackup = 36;
        public const int GangTaxi = 37;
        public const int RepeatPlay = 38;
        public const int Checklist = 39;
        public const int Sniper = 40;
        public const int ZitIt = 41;
        public const int Trackify = 42;
        public const int Save = 43;
        public const int AddTag = 44;
        public const int RemoveTag = 45;
        public const int Location = 46;
        public const int Party = 47;
        public const int Ticked = 48;
        public const int Broadcast = 49;
        public const int Gamepad = 50;
        public const int Silent = 51;
        public const int InvitesPending = 52;
        public const int OnCall = 53;
        public const int Lock = 54;
        public const int PushToTalk = 55;
        public const int Bennys = 56;
        public const int Gang = 57;
        public const int Tracker = 58;
        public const int SightSeer = 59;
        public const int Beacon = 60;
        public const int Vinewood = 61;
        public const int Darnell = 62;

        /// <summary>
        /// True for every icon number in the catalogue (1-62).
        /// </summary>
        public static bool IsValid(int icon)
        {
            // Both bounds are inclusive, so 1 and 62 pass while 0, 63 and any negative number
            // fail.
            return icon >= Camera && icon <= Darnell;
        }

        /// <summary>
        /// True only for the subset offered on the home screen.
        /// </summary>
        public static bool IsValidForHomeScreen(int icon)
        {
            // A linear scan over the 19 entries, which returns false for numbers IsValid accepts
            // but the list omits, such as Calendar (3) or Map (7).
            return Array.IndexOf(HomeScreenIcons, icon) >= 0;
        }

        /// <summary>
        /// A copy of the home-screen icon list, so callers cannot change the shared array.
        /// </summary>
        public static int[] HomeScreenIconList()
        {
            // Clone copies the int elements, so writing into the returned array leaves
            // HomeScreenIcons and later IsValidForHomeScreen results unchanged.
            return (int[])HomeScreenIcons.Clone();
        }

        /// <summary>
        /// Readonly stops the field being pointed at another array but not writes to its elements,
        /// which is why this array is only ever handed out as a clone; HomeScreenIconList returns
        /// the entries in this order.
        /// </summary>
        private static readonly int[] HomeScreenIcons = new int[]
        {
            Camera,
            TextMessage,
            Email,
            Call,
            EyeFind,
            SideTasks,
            Multiplayer,
            Spare,
            Settings2,
            MissedCall,
            Checklist,
            Sniper,
            Trackify,
            Save,
            Lock,
            Gang,
            Tracker,
            SightSeer,
            Darnell,
        };
    }

    /// <summary>
    /// Soft-key label numbers.
    /// </summary>
    public static class SoftKey
    {
        /// <summary>
        /// These numbers are separate from the icon numbers, so SoftKey.Call and PhoneIcon.Call
        /// both being 5 is not a link between them.
        /// </summary>
        public const int Blank = 1;
        public const int Select = 2;
        public const int Pages = 3;
        public const int Back = 4;
        public const int Call = 5;
        public const int HangUp = 6;
        public const int HangUpHuman = 7;
        public const int HidePhone = 8;
        public const int Keypad = 9;
        public const int Open = 10;
        public const int Reply = 11;
        public const int Delete = 12;
        public const int Yes = 13;
        public const int No = 14;
        public const int Sort = 15;
        public const int Website = 16;
        public const int Police = 17;
        public const int Ambulance = 18;
        public const int Fire = 19;
        public const int Pages2 = 20;

        /// <summary>
        /// Inclusive range over the gap-free block, so 20 passes while 0 and 21 fail.
        /// </summary>
        public static bool IsValid(int label)
        {
            return label >= Blank && label <= Pages2;
        }
    }
}
