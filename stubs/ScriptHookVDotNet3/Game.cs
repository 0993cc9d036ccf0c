// Stand-in for the game's script API (ScriptHookVDotNet3, GTA and GTA.UI): the game is not on these
// machines. Same names and signatures as the real API; what they return is SHVDN.GameState.
using System;
using System.Runtime.InteropServices;
using GTA.Native;

namespace GTA
{
    public enum Control
    {
        Pickup = 38, Cover = 44, Talk = 46, Context = 51, ContextSecondary = 52,
        VehicleRadioWheel = 85, VehicleHorn = 86,
        PhoneUp = 172, PhoneDown = 173, PhoneLeft = 174, PhoneRight = 175, PhoneSelect = 176, PhoneCancel = 177,
        PhoneScrollForward = 180, PhoneScrollBackward = 181,
        FrontendPause = 199, FrontendPauseAlternate = 200, FrontendLb = 205, FrontendRb = 206,
    }

    public enum PedHash : uint
    {
        Michael = 0x0D7114C9,
        Franklin = 0x9B22DBAF,
        Trevor = 0x9B810FA2,
    }

    public enum InputMethod
    {
        MouseAndKeyboard,
        GamePad,
    }

    public struct Model
    {
        public Model(int hash) { Hash = hash; }
        public int Hash { get; }
    }

    public abstract class Entity
    {
        protected Entity(int handle) { Handle = handle; }
        public int Handle { get; }
        public bool Exists() { return true; }
        public bool IsDead { get { return false; } }
        public Model Model { get { return new Model(unchecked((int)SHVDN.GameState.PlayerModel)); } }
    }

    public sealed class Ped : Entity
    {
        internal Ped(int handle) : base(handle) { }
        public bool IsInVehicle() { return false; }
    }

    public sealed class Player
    {
        public int Handle { get { return 0; } }
        public Ped Character { get { return new Ped(1); } }
    }

    public static class Game
    {
        public static int GameTime { get { return SHVDN.GameState.GameTime; } }
        public static Player Player { get { return new Player(); } }
        public static bool IsLoading { get { return false; } }
        public static bool IsPaused { get { return false; } }
        public static InputMethod LastInputMethod { get { return SHVDN.GameState.InputMethod; } }

        public static bool IsControlJustPressed(Control control)
        {
            return SHVDN.GameState.JustPressed.Contains((int)control);
        }

        public static int GenerateHash(string input)
        {
            return unchecked((int)SHVDN.GameState.Joaat(input));
        }

        public static string GetLocalizedString(string entry)
        {
            IntPtr text = SHVDN.GameState.Label(entry);
            return text == IntPtr.Zero ? null : SHVDN.GameState.ReadUtf8(text);
        }
    }

    public static class World
    {
        // A game minute passes every two seconds, from noon.
        public static TimeSpan CurrentTimeOfDay
        {
            get { return TimeSpan.FromMinutes((720 + SHVDN.GameState.GameTime / 2000) % 1440); }
        }
    }

    public sealed class Scaleform : IDisposable
    {
        private readonly string _name;

        public Scaleform(string scaleformID) { _name = scaleformID; }

        public bool IsLoaded { get { return true; } }

        public void CallFunction(string function, params object[] arguments)
        {
            SHVDN.GameState.Event("movie " + _name + " " + function + " " + string.Join(" ", arguments));
        }

        public void Render2D() { SHVDN.GameState.Draw("movie " + _name); }

        public void Dispose() { }
    }
}

namespace GTA.UI
{
    public static class Screen
    {
        public static bool IsFadedIn { get { return true; } }
        public static float AspectRatio { get { return 16f / 9f; } }

        public static void ShowHelpTextThisFrame(string helpText) { SHVDN.GameState.Draw("help: " + helpText); }
    }

    public static class Notification
    {
        public static int Show(string message, bool blinking = false)
        {
            SHVDN.GameState.Event("notification: " + message);
            return 0;
        }
    }
}
