/*
 * Sends SMS text longer than usual by borrowing an existing game text label. It picks a donor
 * label whose stored string is long enough, writes the new UTF-8 bytes over that string in place
 * at the address GET_LABEL_TEXT returns, and sends the label through appTextMessage.SendLabel. The
 * first overwrite of a label saves its original bytes in _originals, and each sent slot is mapped
 * to its donor in _slotDonors, so ReleaseSlot or RestoreAll can copy the original text back. Every
 * step is appended to a log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using GTA;
using GTA.Native;

namespace iFruitJailbreak
{
    public static class GxtInject
    {
        const ulong GetLabelTextHash = 0x7B5280EBA9840C72UL; // GET_LABEL_TEXT
        const ulong DoesTextLabelExistHash = 0xAC09CA973C564252UL; // DOES_TEXT_LABEL_EXIST

        const int MaxProbeBytes = 16 * 1024;
        const string LogFileName = "ifruit_gxt_spike.log";

        public static readonly string[] DonorLabels =
        {
            "ROUL_RULE_2","ROUL_RULE_1","TCP_RULE_3","PM_INF_PLLB00","PM_INF_CTRB_KO",
            "PM_INF_CTRB_SU","PM_INF_CTRB_N","PM_INF_CTRB","PM_SCR_CARBODY","PM_SOC_PLY",
            "PM_INF_PLLB3","PM_INF_WEPB","PM_SOC_CRW","PM_INF_PLLB","PM_INF_AVJB",
            "PM_INF_CRWB","FMSPR_HLP_28","DANCE_S_K","DANCE_S",
            "MP_FHAN_1","MP_PROP_79DES","MP_HOCW_1","MP_HH_1","MP_PROP_92DES","MP_HDEN_1",
            "MP_PROP_87DES","MP_PROP_89DES","MP_SOTW_1","MP_PROP_81DES","MP_PROP_90DES",
        };

        static readonly Dictionary<string, byte[]> _originals = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        static readonly Dictionary<int, string> _slotDonors = new Dictionary<int, string>();

        public static int SendLong(string text, int senderID, int recipientID = -1, string customSenderName = null)
        {
            text = text ?? "";
            // The +1 counts the null terminator that Overwrite appends; "héllo" is 6 UTF-8 bytes,
            // so 7 are needed.
            int needed = Encoding.UTF8.GetByteCount(text) + 1;
            Log("--- SendLong: " + needed + " bytes needed ---");

            var donors = ScanDonors(needed);
            if (donors.Count == 0) { Log("no donor label found with capacity >= " + needed); return -1; }

            // ScanDonors sorts by ascending capacity, so this is the smallest donor that fits.
            string donor = donors[0].Key;
            Log("donor " + donor + " (capacity " + donors[0].Value + ")");
            if (!Overwrite(donor, text)) { Log("overwrite failed"); return -1; }

            // The read-back value is only logged; it does not change the result.
            string readBack = Game.GetLocalizedString(donor) ?? "";
            Log("read back " + Encoding.UTF8.GetByteCount(readBack) + " bytes: " + Preview(readBack));

            int slot = appTextMessage.SendLabel(donor, senderID, recipientID, customSenderName);
            // Restoring here returns the donor's original text, so a failed send leaves no label
            // changed.
            if (slot < 0) { Restore(donor); Log("no free SMS slot - donor released"); return -1; }

            _slotDonors[slot] = donor;
            Log("sent to slot " + slot);
            return slot;
        }

        public static void ReleaseSlot(int slot)
        {
            if (!_slotDonors.TryGetValue(slot, out string donor)) return;
            _slotDonors.Remove(slot);
            Restore(donor);
        }

        public static bool IsValidLabel(string candidate)
        {
            // Cheap format checks run before the native call: 3 to 64 characters, a leading A-Z,
            // then only A-Z, 0-9 or underscore.
            if (string.IsNullOrEmpty(candidate) || candidate.Length < 3 || candidate.Length > 64) return false;
            if (candidate[0] < 'A' || candidate[0] > 'Z') return false;
            foreach (char c in candidate)
                if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')) return false;
            return Function.Call<bool>((Hash)DoesTextLabelExistHash, candidate);
        }

        public static IntPtr Resolve(string label)
        {
            if (string.IsNullOrEmpty(label)) return IntPtr.Zero;
            if (!Function.Call<bool>((Hash)DoesTextLabelExistHash, label)) return IntPtr.Zero;
            return Function.Call<IntPtr>((Hash)GetLabelTextHash, label);
        }

        public static int Capacity(string label)
        {
            // An overwritten label reports its saved original length, since the injected text may
            // be shorter than the space the label really has.
            if (_originals.TryGetValue(label, out byte[] saved)) return saved.Length;
            IntPtr addr = Resolve(label);
            if (addr == IntPtr.Zero) return -1;
            return StringLength(addr) + 1;
        }

        public static bool Overwrite(string label, string text)
        {
            IntPtr addr = Resolve(label);
            if (addr == IntPtr.Zero) return false;

            // Only the first overwrite captures the original, so later overwrites do not replace
            // the game's text with earlier injected text.
            if (!_originals.TryGetValue(label, out byte[] original))
            {
                original = new byte[StringLength(addr) + 1];
                Marshal.Copy(addr, original, 0, original.Length);
                _originals[label] = original;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(text + "\0");
            // The check includes the terminator, so a capacity of 6 accepts at most 5 ASCII
            // characters. If the text is rejected, the label is left unchanged, but its original
            // stays recorded.
            if (bytes.Length > original.Length) return false;
            Marshal.Copy(bytes, 0, addr, bytes.Length);
            return true;
        }

        public static void Restore(string label)
        {
            if (!_originals.TryGetValue(label, out byte[] original)) return;
            IntPtr addr = Resolve(label);
            // If the label no longer resolves, the saved bytes are dropped without being written
            // back.
            if (addr != IntPtr.Zero) Marshal.Copy(original, 0, addr, original.Length);
            _originals.Remove(label);
        }

        public static void RestoreAll()
        {
            // The keys are copied first because Restore removes entries from _originals during the
            // loop.
            foreach (string label in new List<string>(_originals.Keys)) Restore(label);
            _slotDonors.Clear();
        }

        public static List<KeyValuePair<string, int>> ScanDonors(int minBytes, IEnumerable<string> candidates = null)
        {
            var hits = new List<KeyValuePair<string, int>>();
            foreach (string label in candidates ?? DefaultCandidates())
            {
                // Labels already holding injected text are skipped, so they are not handed out as
                // donors again.
                if (_originals.ContainsKey(label)) continue;
                int capacity = Capacity(label);
                if (capacity >= minBytes) hits.Add(new KeyValuePair<string, int>(label, capacity));
            }
            hits.Sort((a, b) => a.Value.CompareTo(b.Value));
            return hits;
        }

        public static void LogLongestLabels(int top = 40)
        {
            // A minimum of 1 admits every label that resolves, because Capacity is at least 1 for
            // those and -1 for missing ones.
            var all = ScanDonors(1);
            all.Sort((a, b) => b.Value.CompareTo(a.Value));
            Log("--- longest labels (" + all.Count + " probed hits) ---");
            for (int i = 0; i < Math.Min(top, all.Count); i++)
            {
                string label = all[i].Key;
                Log(all[i].Value.ToString().PadLeft(6) + "  " + label.PadRight(16) + "  " + Preview(Game.GetLocalizedString(label) ?? ""));
            }
        }

        static IEnumerable<string> DefaultCandidates()
        {
            return DonorLabels;
        }

        /// <summary>
        /// Counts bytes up to the null terminator. If none is found, the count stops at
        /// MaxProbeBytes (16384).
        /// </summary>
        static int StringLength(IntPtr addr)
        {
            int n = 0;
            while (n < MaxProbeBytes && Marshal.ReadByte(addr, n) != 0) n++;
            return n;
        }

        /// <summary>
        /// Flattens line breaks to spaces and cuts the text to 60 characters plus "..." for
        /// single-line log entries.
        /// </summary>
        static string Preview(string text)
        {
            text = text.Replace("\n", " ").Replace("\r", " ");
            return text.Length > 60 ? text.Substring(0, 60) + "..." : text;
        }

        /// <summary>
        /// Any exception while writing the log is swallowed, so logging failures never interrupt
        /// sending or restoring.
        /// </summary>
        static void Log(string line)
        {
            try
            {
                File.AppendAllText(Path.Combine(GlobalsDatabase.ScriptsDirectory(), LogFileName),
                                   DateTime.Now.ToString("HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
