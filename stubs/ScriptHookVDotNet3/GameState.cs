// Stand-in for the game behind the script API: the state that scripts read back (globals, text
// labels, time, controls, keyboard, sounds, the phone movie's answers) and what the player would
// see, collected per frame. Natives it does not act on are recorded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using GTA.Native;

namespace SHVDN
{
    public static class GameState
    {
        public const int GlobalCount = 1 << 18;
        public const int FrameMs = 33;
        const int SoundFrames = 90;

        const ulong DoesTextLabelExist = 0xAC09CA973C564252, GetLabelText = 0x7B5280EBA9840C72;
        const ulong IsControlJustPressed = 0x580417101DDB492F, GetFrameCount = 0xFC8202EFC642E6F2;
        const ulong ThreadsRunningScript = 0x2C83A9DA6BFFC4F9, EndMethodReturnValue = 0xC50AA39A577AF886;
        const ulong ReturnValueReady = 0x768FF8961BA904D6, ReturnValueInt = 0x2DE7EFA66B906036;
        const ulong BeginDisplayHelp = 0x8509B634FBE7DA11, EndDisplayHelp = 0x238FFE5C7B0498A6;

        public static readonly IntPtr Globals = Zeroed(GlobalCount * 8);
        static readonly Dictionary<string, IntPtr> Labels = LoadLabels();

        public static int GameTime, FrameCount;
        public static string OnlineVersion = "1.70";
        public static uint PlayerModel = (uint)GTA.PedHash.Michael;
        public static GTA.InputMethod InputMethod = GTA.InputMethod.MouseAndKeyboard;
        public static readonly HashSet<int> JustPressed = new HashSet<int>();
        public static readonly Dictionary<uint, int> Threads = new Dictionary<uint, int>();
        /// <summary>The highlighted row the phone movie reports for GET_CURRENT_SELECTION.</summary>
        public static int Selection;
        public static int KeyboardStatus = -1;
        public static string KeyboardResult;
        public static readonly List<string> Recorded = new List<string>();

        static readonly List<string> Events = new List<string>();
        static List<string> _drawn = new List<string>(), _lastDrawn = new List<string>();
        static readonly Dictionary<int, int> SoundEnds = new Dictionary<int, int>();
        static int _nextSound, _nextReturn;
        static readonly Dictionary<int, int[]> Returns = new Dictionary<int, int[]>();
        static string _textKind, _textLabel, _method;
        static readonly List<string> TextParts = new List<string>(), MethodParams = new List<string>();
        static readonly object Sync = new object();

        public static void Event(string line) { lock (Sync) Events.Add(line); }
        public static void Draw(string line) { lock (Sync) _drawn.Add(line); }

        /// <summary>What the player saw this frame: every event, and what was drawn when it changed.</summary>
        public static string TakeFrameOutput()
        {
            lock (Sync)
            {
                var sb = new StringBuilder();
                foreach (string e in Events) sb.Append(e).Append('\n');
                Events.Clear();
                if (!_drawn.SequenceEqual(_lastDrawn))
                {
                    sb.Append("drawn: ").Append(_drawn.Count).Append('\n');
                    foreach (string d in _drawn) sb.Append("  ").Append(d).Append('\n');
                }
                _lastDrawn = _drawn;
                _drawn = new List<string>();
                return sb.ToString();
            }
        }

        public static uint Joaat(string input)
        {
            uint hash = 0;
            foreach (char c in (input ?? "").ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return hash;
        }

        public static IntPtr Label(string label)
        {
            IntPtr text;
            return label != null && Labels.TryGetValue(label, out text) ? text : IntPtr.Zero;
        }

        public static string ReadUtf8(IntPtr text)
        {
            int n = 0;
            while (Marshal.ReadByte(text, n) != 0) n++;
            byte[] bytes = new byte[n];
            Marshal.Copy(text, bytes, 0, n);
            return Encoding.UTF8.GetString(bytes);
        }

        public static object Invoke(ulong hash, InputArgument[] args)
        {
            object[] a = args.Select(x => x == null ? null : x.Value).ToArray();
            switch (hash)
            {
                case (ulong)Hash.GET_HASH_KEY: return Joaat(a[0] as string);
                case (ulong)Hash.GET_ONLINE_VERSION: return OnlineVersion;
                case DoesTextLabelExist: return Label(a[0] as string) != IntPtr.Zero;
                case GetLabelText: return Label(a[0] as string);
                case GetFrameCount: return FrameCount;
                case IsControlJustPressed:
                case (ulong)Hash.IS_DISABLED_CONTROL_JUST_PRESSED: return JustPressed.Contains(Convert.ToInt32(a[1]));
                case ThreadsRunningScript:
                    int count;
                    return Threads.TryGetValue(unchecked((uint)Convert.ToInt32(a[0])), out count) ? count : 0;

                case (ulong)Hash.GET_SOUND_ID: return ++_nextSound;
                case (ulong)Hash.PLAY_SOUND_FRONTEND:
                    Event("sound " + a[1] + " (" + a[2] + ")");
                    if (Convert.ToInt32(a[0]) >= 0) SoundEnds[Convert.ToInt32(a[0])] = FrameCount + SoundFrames;
                    return null;
                case (ulong)Hash.HAS_SOUND_FINISHED:
                    int end;
                    return !SoundEnds.TryGetValue(Convert.ToInt32(a[0]), out end) || FrameCount >= end;
                case (ulong)Hash.STOP_SOUND:
                case (ulong)Hash.RELEASE_SOUND_ID:
                    SoundEnds.Remove(Convert.ToInt32(a[0]));
                    return null;

                case (ulong)Hash.BEGIN_TEXT_COMMAND_THEFEED_POST:
                case (ulong)Hash.BEGIN_TEXT_COMMAND_SCALEFORM_STRING:
                case (ulong)Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT:
                case BeginDisplayHelp:
                    _textKind = hash.ToString("X");
                    _textLabel = a[0] as string;
                    TextParts.Clear();
                    return null;
                case (ulong)Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME:
                    TextParts.Add(a[0] as string ?? "");
                    return null;
                case (ulong)Hash.END_TEXT_COMMAND_THEFEED_POST_TICKER:
                    Event("feed: " + TextOf());
                    return null;
                case (ulong)Hash.END_TEXT_COMMAND_SCALEFORM_STRING:
                    MethodParams.Add("\"" + TextOf() + "\"");
                    return null;
                case (ulong)Hash.END_TEXT_COMMAND_DISPLAY_TEXT:
                    Draw(string.Format(CultureInfo.InvariantCulture, "text {0:0.###},{1:0.###}: {2}", a[0], a[1], TextOf()));
                    return null;
                case EndDisplayHelp:
                    Draw("help: " + TextOf());
                    return null;
                case (ulong)Hash.DRAW_RECT:
                    Draw(string.Format(CultureInfo.InvariantCulture, "rect {0:0.###},{1:0.###} {2:0.###}x{3:0.###} {4},{5},{6},{7}", a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7]));
                    return null;

                case (ulong)Hash.BEGIN_SCALEFORM_MOVIE_METHOD:
                    _method = a[1] as string;
                    MethodParams.Clear();
                    return null;
                case (ulong)Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT:
                    MethodParams.Add(Convert.ToString(a[0], CultureInfo.InvariantCulture));
                    return null;
                case (ulong)Hash.END_SCALEFORM_MOVIE_METHOD:
                    if (_method == "DISPLAY_VIEW" && MethodParams.Count > 1) Selection = int.Parse(MethodParams[1]);
                    Event("phone " + _method + " " + string.Join(" ", MethodParams));
                    return null;
                case EndMethodReturnValue:
                    Returns[++_nextReturn] = new[] { FrameCount + 1, _method == "GET_CURRENT_SELECTION" ? Selection : 0 };
                    return _nextReturn;
                case ReturnValueReady:
                    int[] ret;
                    return Returns.TryGetValue(Convert.ToInt32(a[0]), out ret) && FrameCount >= ret[0];
                case ReturnValueInt:
                    return Returns.TryGetValue(Convert.ToInt32(a[0]), out ret) ? ret[1] : 0;

                case (ulong)Hash.DISPLAY_ONSCREEN_KEYBOARD:
                    KeyboardStatus = 0;
                    KeyboardResult = a[3] as string;
                    Event("keyboard: \"" + KeyboardResult + "\" up to " + a[7]);
                    return null;
                case (ulong)Hash.UPDATE_ONSCREEN_KEYBOARD: return KeyboardStatus;
                case (ulong)Hash.GET_ONSCREEN_KEYBOARD_RESULT: return KeyboardStatus == 1 ? KeyboardResult : null;
            }
            lock (Recorded) Recorded.Add((Enum.IsDefined(typeof(Hash), hash) ? ((Hash)hash).ToString() : "0x" + hash.ToString("X16"))
                + "(" + string.Join(", ", a) + ")");
            return null;
        }

        // A label's text with its ~a~ markers filled by the pushed components in order.
        static string TextOf()
        {
            IntPtr label = Label(_textLabel);
            string text = label == IntPtr.Zero ? _textLabel ?? "" : ReadUtf8(label);
            var sb = new StringBuilder();
            int part = 0, at;
            while ((at = text.IndexOf("~a~", StringComparison.Ordinal)) >= 0)
            {
                sb.Append(text, 0, at).Append(part < TextParts.Count ? TextParts[part++] : "");
                text = text.Substring(at + 3);
            }
            sb.Append(text);
            while (part < TextParts.Count) sb.Append(TextParts[part++]);
            return sb.ToString();
        }

        static IntPtr Zeroed(int bytes)
        {
            IntPtr block = Marshal.AllocHGlobal(bytes);
            Marshal.Copy(new byte[bytes], 0, block, bytes);
            return block;
        }

        // labels.txt beside this assembly: LABEL=text, one a line, each text in its own unmanaged block.
        static Dictionary<string, IntPtr> LoadLabels()
        {
            var labels = new Dictionary<string, IntPtr>(StringComparer.Ordinal);
            string file = Path.Combine(Path.GetDirectoryName(typeof(GameState).Assembly.Location), "labels.txt");
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0 || line.StartsWith("#")) continue;
                byte[] text = Encoding.UTF8.GetBytes(line.Substring(eq + 1) + "\0");
                IntPtr block = Marshal.AllocHGlobal(text.Length);
                Marshal.Copy(text, 0, block, text.Length);
                labels[line.Substring(0, eq)] = block;
            }
            return labels;
        }
    }
}
