// Stand-in for the game's script API (ScriptHookVDotNet3, GTA.Native): the game is not on these
// machines. Same names and signatures as the real API; the calls land in SHVDN.GameState.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GTA.Native
{
    /// <summary>The natives the scripts call by name, with the game's own hash values.</summary>
    public enum Hash : ulong
    {
        ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME = 0x6C188BE134E074AA,
        BEGIN_SCALEFORM_MOVIE_METHOD = 0xF6E48914C7A8694E,
        BEGIN_TEXT_COMMAND_DISPLAY_TEXT = 0x25FBB336DF1804CB,
        BEGIN_TEXT_COMMAND_SCALEFORM_STRING = 0x80338406F3475E55,
        BEGIN_TEXT_COMMAND_THEFEED_POST = 0x202709F4C58A0424,
        CELL_CAM_ACTIVATE = 0xFDE8F069C542D126,
        CELL_CAM_ACTIVATE_SELFIE_MODE = 0x015C49A93E3E086E,
        DISABLE_ALL_CONTROL_ACTIONS = 0x5F4B6931816E599B,
        DISABLE_CONTROL_ACTION = 0xFE99B66D079CF6BC,
        DISPLAY_ONSCREEN_KEYBOARD = 0x00DC833F2568DBF6,
        DRAW_RECT = 0x3A618A217E5154F0,
        END_SCALEFORM_MOVIE_METHOD = 0xC6796A8FFA375E53,
        END_TEXT_COMMAND_DISPLAY_TEXT = 0xCD015E5BB0D96A57,
        END_TEXT_COMMAND_SCALEFORM_STRING = 0x362E2D3FE93A9959,
        END_TEXT_COMMAND_THEFEED_POST_TICKER = 0x2ED7843F8F801023,
        GET_HASH_KEY = 0xD24D37CC275948CC,
        GET_ONLINE_VERSION = 0xFCA9373EF340AC0A,
        GET_ONSCREEN_KEYBOARD_RESULT = 0x8362B09B91893647,
        GET_SOUND_ID = 0x430386FE9BF80B45,
        HAS_SOUND_FINISHED = 0xFCBDCE714A7C88E5,
        HIDE_HUD_AND_RADAR_THIS_FRAME = 0x719FF505F097FD20,
        IS_CUTSCENE_PLAYING = 0xD3C2E180A40F031E,
        IS_DISABLED_CONTROL_JUST_PRESSED = 0x91AEF906BCA88877,
        IS_MOBILE_PHONE_CALL_ONGOING = 0x7497D2CE2C30D24C,
        IS_PED_RINGTONE_PLAYING = 0x1E8E5E20937E3137,
        PLAY_SOUND_FRONTEND = 0x67C540AA08E4A6F5,
        RELEASE_SOUND_ID = 0x353FC880830B88FA,
        REQUEST_STREAMED_TEXTURE_DICT = 0xDFA2EF8E04127DD5,
        RESTART_SCRIPTED_CONVERSATION = 0x9AEB285D1818C9AC,
        SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT = 0xC3D0841A0CC546A6,
        SET_MOBILE_PHONE_SCALE = 0xCBDD322A73D6D932,
        SET_STREAMED_TEXTURE_DICT_AS_NO_LONGER_NEEDED = 0xBE2CACCF5A8AA805,
        SET_TEXT_COLOUR = 0xBE6B23FFA53FB442,
        SET_TEXT_JUSTIFICATION = 0x4E096588B13FFECA,
        SET_TEXT_SCALE = 0x07C837F9A01C34C9,
        SET_TEXT_WRAP = 0x63145D9C883A1A70,
        STOP_PED_RINGTONE = 0x6C5AE23EFA885092,
        STOP_SCRIPTED_CONVERSATION = 0xD79DEEFB53455EBA,
        STOP_SOUND = 0xA3B0C41BA5CC0BB5,
        UPDATE_ONSCREEN_KEYBOARD = 0x0CF2B696BBF945AE,
    }

    public class InputArgument
    {
        internal readonly object Value;

        public InputArgument(object value) { Value = value; }

        public static implicit operator InputArgument(bool value) { return new InputArgument(value); }
        public static implicit operator InputArgument(int value) { return new InputArgument(value); }
        public static implicit operator InputArgument(uint value) { return new InputArgument((int)value); }
        public static implicit operator InputArgument(long value) { return new InputArgument(value); }
        public static implicit operator InputArgument(float value) { return new InputArgument(value); }
        public static implicit operator InputArgument(double value) { return new InputArgument((float)value); }
        public static implicit operator InputArgument(string value) { return new InputArgument(value); }
        public static implicit operator InputArgument(IntPtr value) { return new InputArgument(value); }
        public static implicit operator InputArgument(Entity value) { return new InputArgument(value == null ? 0 : value.Handle); }
        public static implicit operator InputArgument(Player value) { return new InputArgument(value == null ? 0 : value.Handle); }
    }

    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            SHVDN.GameState.Invoke((ulong)hash, arguments);
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object result = SHVDN.GameState.Invoke((ulong)hash, arguments);
            if (result == null) return default(T);
            if (typeof(T) == typeof(IntPtr) || typeof(T) == typeof(string)) return (T)result;
            return (T)Convert.ChangeType(result, typeof(T));
        }
    }

    /// <summary>One script global, eight bytes in the game's block of globals.</summary>
    public struct GlobalVariable
    {
        private readonly IntPtr _address;

        private GlobalVariable(IntPtr address) { _address = address; }

        public static GlobalVariable Get(int index)
        {
            if (index < 0 || index >= SHVDN.GameState.GlobalCount)
            {
                throw new IndexOutOfRangeException("Global " + index + " is not in the game's globals.");
            }
            return new GlobalVariable(SHVDN.GameState.Globals + index * 8);
        }

        public IntPtr MemoryAddress { get { return _address; } }

        public T Read<T>() { return Marshal.PtrToStructure<T>(_address); }

        public void Write<T>(T value) { Marshal.StructureToPtr(value, _address, false); }

        /// <summary>Writes the text and its terminator, cut to fit maxSize bytes.</summary>
        public void WriteString(string value, int maxSize)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            int n = Math.Min(bytes.Length, maxSize - 1);
            Marshal.Copy(new byte[maxSize], 0, _address, maxSize);
            Marshal.Copy(bytes, 0, _address, n);
        }
    }
}
