/*
 * Models one custom app on the phone home screen, tied to a fixed slot in the game's app table. It
 * keeps its own copy of the name, icon, position, page and visibility, and writes them into that
 * slot's global fields. WriteRow writes the whole row, ClearRow hides it, and RowIsIntact reports
 * whether the game's copy still matches so the owner can write it again. Open, Tick and Close
 * drive the optional PhoneMenu. Close requests travel through WantsClose, which the owner polls.
 * JustOpened hands out a one-shot signal after each Open.
 */
using System;
using System.Text;
using GTA;
using GTA.Native;

namespace iFruitJailbreak
{
    public class PhoneApp
    {
        /// <summary>
        /// This name is written into field 5 of every row, and its hash into field 9; RowIsIntact
        /// checks that hash to tell whether the row still belongs to this app.
        /// </summary>
        private const string DecoyScript = "ifruit_jb_app";

        private static int _decoyScriptHash;
        private string _name;
        private bool _justOpenedFlag;

        /// <summary>
        /// The hash is computed on first use and cached, with 0 meaning not yet computed; the cast
        /// to int lets it compare directly with Read&lt;int&gt;() results.
        /// </summary>
        private static int DecoyScriptHash
        {
            get
            {
                if (_decoyScriptHash == 0)
                {
                    _decoyScriptHash = (int)Function.Call<uint>(Hash.GET_HASH_KEY, DecoyScript);
                }
                return _decoyScriptHash;
            }
        }

        /// <summary>
        /// When false, RowPosition becomes -99 whatever Position holds.
        /// </summary>
        public bool Visible { get; private set; } = true;

        /// <summary>
        /// Starts at -1 and is reset to -1 by Rename and SetIcon.
        /// </summary>
        internal int DrawnPosition { get; set; } = -1;

        /// <summary>
        /// A negative position leaves the position unfixed, and page 0 leaves the page unfixed with
        /// a default of 1; for example (position -1, page 0) gives PositionIsFixed false,
        /// PageIsFixed false and Page 1.
        /// </summary>
        internal PhoneApp(int slot, string nameLabel, string name, int icon,
            int position, int page, bool withMenu)
        {
            Slot = slot;
            NameLabel = nameLabel;
            _name = name;
            Icon = icon;
            Position = position;
            PositionIsFixed = position >= 0;
            PageIsFixed = page != 0;
            Page = PageIsFixed ? page : 1;
            if (withMenu)
            {
                Menu = new PhoneMenu(name);
            }
        }

        public int Slot { get; }

        internal string NameLabel { get; }

        public string Name => _name;

        public int Icon { get; private set; }

        public int Position { get; private set; }

        public int Page { get; private set; }

        internal bool PositionIsFixed { get; private set; }

        internal bool PageIsFixed { get; private set; }

        public bool MayReplaceGameApp { get; set; }

        public PhoneMenu Menu { get; }

        public bool KeepPhoneOpen { get; set; }

        public bool IsOpen { get; private set; }

        internal bool WantsClose { get; private set; }

        /// <summary>
        /// Returns true once after each Open, because reading it clears the flag.
        /// </summary>
        public bool JustOpened()
        {
            if (!_justOpenedFlag)
            {
                return false;
            }
            _justOpenedFlag = false;
            return true;
        }

        public void RequestClose()
        {
            WantsClose = true;
        }

        /// <summary>
        /// Null or empty names are refused with no change. Otherwise the menu header and the text
        /// stored under NameLabel are both updated, so the game shows the new name.
        /// </summary>
        public bool Rename(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            _name = name;
            if (Menu != null)
            {
                Menu.Header = name;
            }
            GxtInject.Overwrite(NameLabel, name);
            DrawnPosition = -1;
            return true;
        }

        /// <summary>
        /// Accepts positions 0 to 8 and pages 0 to 2, where 0 keeps the current page. The game row
        /// is updated at once, and the page field is rewritten even when page 0 leaves Page
        /// unchanged.
        /// </summary>
        public void MoveTo(int position, int page = 0)
        {
            if (position < 0 || position >= 9)
            {
                throw new ArgumentOutOfRangeException(nameof(position));
            }
            if (page != 0 && page != 1 && page != 2)
            {
                throw new ArgumentOutOfRangeException(nameof(page));
            }
            Position = position;
            PositionIsFixed = true;
            if (page != 0)
            {
                Page = page;
                PageIsFixed = true;
            }

            GlobalVariable.Get(GtaMemory.AppSlotField(Slot, 4)).Write(RowPosition);
            GlobalVariable.Get(GtaMemory.AppSlotField(Slot, 11)).Write(Page);
        }

        /// <summary>
        /// Icons that PhoneIcon rejects throw and leave the app unchanged; a valid icon goes
        /// straight into field 10.
        /// </summary>
        public void SetIcon(int icon)
        {
            if (!PhoneIcon.IsValidForHomeScreen(icon))
            {
                throw new ArgumentOutOfRangeException(nameof(icon),
                    "icon must be one of PhoneIcon.HomeScreenIconList().");
            }
            Icon = icon;
            GlobalVariable.Get(GtaMemory.AppSlotField(Slot, 10)).Write(icon);
            DrawnPosition = -1;
        }

        /// <summary>
        /// Only field 4 is rewritten, which is enough to show or hide the app because RowPosition
        /// folds visibility in.
        /// </summary>
        public void SetVisible(bool visible)
        {
            Visible = visible;
            GlobalVariable.Get(GtaMemory.AppSlotField(Slot, 4)).Write(RowPosition);
        }

        /// <summary>
        /// For example, a visible app at position 3 yields 3, and a hidden app or an unplaced one
        /// at -1 yields -99.
        /// </summary>
        internal int RowPosition => Visible && Position >= 0 ? Position : -99;

        /// <summary>
        /// Changes only the managed values: the fixed flags and the game row are left alone until
        /// the next WriteRow.
        /// </summary>
        internal void SetPositionInternal(int position, int page)
        {
            Position = position;
            Page = page;
        }

        /// <summary>
        /// An unplaced app is never intact. Otherwise the row, page and script-hash fields must all
        /// match; the name and icon fields are not checked.
        /// </summary>
        internal bool RowIsIntact()
        {
            if (Position < 0)
            {
                return false;
            }
            if (GlobalVariable.Get(GtaMemory.AppSlotField(Slot, 4)).Read<int>() != RowPosition)
            {
                return false;
            }
            if (GlobalVariable.Get(GtaMemory.AppSlotField(Slot, 11)).Read<int>() != Page)
            {
                return false;
            }
            return GlobalVariable.Get(GtaMemory.AppSlotField(Slot, 9)).Read<int>() == DecoyScriptHash;
        }

        /// <summary>
        /// Fills every field this class uses, starting with the text entry behind NameLabel and
        /// ending with the row position in field 4.
        /// </summary>
        internal void WriteRow()
        {
            GxtInject.Overwrite(NameLabel, _name);
            WriteLabel(GtaMemory.AppSlotField(Slot, 0), NameLabel);
            WriteLabel(GtaMemory.AppSlotField(Slot, 5), DecoyScript);
            GlobalVariable.Get(GtaMemory.AppSlotField(Slot, 9)).Write(DecoyScriptHash);
            GlobalVariable.Get(GtaMemory.AppSlotField(Slot, 10)).Write(Icon);
            GlobalVariable.Get(GtaMemory.AppSlotField(Slot, 11)).Write(Page);
            GlobalVariable.Get(GtaMemory.AppSlotField(Slot, 4)).Write(RowPosition);
        }

        /// <summary>
        /// Only field 4 is set to -99; the other fields keep their values.
        /// </summary>
        internal void ClearRow()
        {
            GlobalVariable.Get(GtaMemory.AppSlotField(Slot, 4)).Write(-99);
        }

        /// <summary>
        /// Clears any close request and KeepPhoneOpen left over from the last session before the
        /// menu opens.
        /// </summary>
        internal void Open()
        {
            IsOpen = true;
            WantsClose = false;
            KeepPhoneOpen = false;
            _justOpenedFlag = true;
            Menu?.Open();
        }

        /// <summary>
        /// A close request from the menu is copied into WantsClose, where it stays until the next
        /// Open or Close.
        /// </summary>
        internal void Tick()
        {
            if (Menu == null)
            {
                return;
            }
            Menu.Tick();
            if (Menu.WantsClose)
            {
                WantsClose = true;
            }
        }

        internal void Close()
        {
            IsOpen = false;
            WantsClose = false;
            Menu?.Close();
        }

        /// <summary>
        /// Packs up to 15 ASCII characters plus a zero terminator into 16 bytes, then stores them
        /// as four ints in consecutive globals starting at global.
        /// </summary>
        private static void WriteLabel(int global, string text)
        {
            byte[] bytes = new byte[16];
            // Null is treated as empty and longer text is cut to 15 characters; Encoding.ASCII
            // turns non-ASCII characters into '?'.
            int n = Encoding.ASCII.GetBytes(text ?? "", 0,
                Math.Min((text ?? "").Length, 15), bytes, 0);
            bytes[n] = 0;
            for (int i = 0; i < 4; i++)
            {
                // Little-endian packing: "AB" gives bytes 0x41, 0x42, so the first word is 0x4241
                // (16961) and the other three words are 0.
                int word = bytes[i * 4] | bytes[i * 4 + 1] << 8
                    | bytes[i * 4 + 2] << 16 | bytes[i * 4 + 3] << 24;
                GlobalVariable.Get(global + i).Write(word);
            }
        }
    }
}
