using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace iFruitJailbreak
{
    /*
     * One item in a PhoneMenu.
     *
     * Tag is for the caller - the menu never reads it, so a listing can hang the
     * underlying vehicle or player off the item instead of keeping a parallel array.
     */
    public class PhoneMenuItem
    {
        public string Text { get; set; }
        public int Icon { get; set; }
        public object Tag { get; set; }

        // Disabled rows cannot be selected.
        public bool Enabled { get; set; } = true;

        public PhoneMenuItem(string text, int icon = 0)
        {
            // 0 means no icon. Any other value must pass PhoneIcon.IsValid.
            if (icon != 0 && !PhoneIcon.IsValid(icon))
                throw new ArgumentOutOfRangeException(nameof(icon), "icon must be a PhoneIcon id, or 0 for none.");
            Text = text ?? "";
            Icon = icon;
        }
    }

    /*
     * A scrollable list screen drawn on the phone scaleform with CELL_2000 text.
     * Open() resets its state, Tick() reads input and redraws when something changed.
     *
     * Each control is checked both with IsControlJustPressed and with
     * IS_DISABLED_CONTROL_JUST_PRESSED, so the menu still reacts while the control is disabled.
     */
    public class PhoneMenu
    {
        readonly List<PhoneMenuItem> _items = new List<PhoneMenuItem>();
        int _selected;
        bool _justSelectedFlag;
        bool _justBackedOutFlag;
        bool _needsRedraw = true;
        int _justSelectedIndex = -1;
        int _positiveKey = 2;
        /// <summary>
        /// Middle starts at label 1, which DrawSoftKey draws hidden.
        /// </summary>
        int _middleKey = 1;
        int _negativeKey = 4;

        // When false, Back is still reported but does not close the menu.
        public bool CloseOnBack { get; set; } = true;

        internal PhoneMenu(string header)
        {
            Header = header ?? "";
        }

        public string Header { get; set; }

        public IReadOnlyList<PhoneMenuItem> Items { get { return _items; } }

        // -1 while the list is empty.
        public int SelectedIndex
        {
            get { return _items.Count == 0 ? -1 : _selected; }
            set
            {
                if (_items.Count == 0) return;
                // Out-of-range values clamp: with 3 items, 7 selects index 2 and -1 selects index
                // 0.
                int clamped = Math.Max(0, Math.Min(value, _items.Count - 1));
                if (clamped == _selected) return;
                _selected = clamped;
                _needsRedraw = true;
            }
        }

        public PhoneMenuItem SelectedItem { get { return _items.Count == 0 ? null : _items[_selected]; } }

        internal bool WantsClose { get; private set; }

        public PhoneMenuItem AddItem(string text, int icon = 0)
        {
            var item = new PhoneMenuItem(text, icon);
            AddItem(item);
            return item;
        }

        public PhoneMenu AddItem(PhoneMenuItem item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            _items.Add(item);
            _needsRedraw = true;
            return this;
        }

        public void RemoveItem(PhoneMenuItem item)
        {
            if (!_items.Remove(item)) return;
            // Removing the selected last row moves the selection to the new last row, or to 0 when
            // the list is empty.
            if (_selected >= _items.Count) _selected = Math.Max(0, _items.Count - 1);
            _needsRedraw = true;
        }

        public void Clear()
        {
            _items.Clear();
            _selected = 0;
            _needsRedraw = true;
        }

        // The view is only rewritten when something changed, so poke it after mutating an
        // item in place - renaming one does not trip a redraw on its own.
        public void Refresh()
        {
            _needsRedraw = true;
        }

        // buttons: 1 = positive, 2 = middle, 3 = negative.
        public void SetSoftKey(int button, int label)
        {
            if (button < 1 || button > 3)
                throw new ArgumentOutOfRangeException(nameof(button), "button must be 1, 2 or 3.");
            if (!SoftKey.IsValid(label))
                throw new ArgumentOutOfRangeException(nameof(label));
            switch (button)
            {
                case 1: _positiveKey = label; break;
                case 2: _middleKey = label; break;
                default: _negativeKey = label; break;
            }
            _needsRedraw = true;
        }

        // Edge-triggered and one-shot: true exactly once per confirm-press, so a caller can
        // branch on a selection without doing its own debounce. Consuming it means a caller
        // that is slow, or that needs two ticks to finish, does not see the same select twice.
        public bool JustSelected()
        {
            if (!_justSelectedFlag) return false;
            _justSelectedFlag = false;
            return true;
        }

        public bool JustSelected(out int index)
        {
            // index holds the last selected row even when this returns false, and -1 before any
            // select.
            index = _justSelectedIndex;
            return JustSelected();
        }

        public bool JustBackedOut()
        {
            if (!_justBackedOutFlag) return false;
            _justBackedOutFlag = false;
            return true;
        }

        internal void Open()
        {
            WantsClose = false;
            _needsRedraw = true;
            // Drop anything a previous run left behind, so a menu that is reopened does not
            // start fired.
            _justSelectedFlag = false;
            _justBackedOutFlag = false;
            // Rows may have been removed while the menu was closed, so an out-of-range selection
            // falls back to the first row.
            if (_selected >= _items.Count) _selected = 0;
        }

        internal void Close()
        {
            WantsClose = false;
        }

        internal void Tick()
        {
            ReadInput();
            if (_needsRedraw)
            {
                // Without a scaleform handle nothing was drawn, so the next tick tries again.
                _needsRedraw = !Draw();
            }
        }

        void ReadInput()
        {
            // Up wins when Up and Down are both pressed in the same tick.
            if (JustPressed(Control.PhoneUp))
            {
                Move(-1);
            }
            else if (JustPressed(Control.PhoneDown))
            {
                Move(1);
            }

            if (JustPressed(Control.PhoneSelect))
            {
                PhoneMenuItem selected = SelectedItem;
                // A press on a disabled row is swallowed: no flag and no sound.
                if (selected != null && selected.Enabled)
                {
                    _justSelectedFlag = true;
                    _justSelectedIndex = _selected;
                    Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET", true);
                }
            }

            if (JustPressed(Control.PhoneCancel))
            {
                // Back is reported whether or not CloseOnBack lets it close the menu.
                _justBackedOutFlag = true;
                Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "BACK", "HUD_FRONTEND_DEFAULT_SOUNDSET", true);
                if (CloseOnBack) WantsClose = true;
            }
        }

        // Reads both the enabled and the disabled control state.
        static bool JustPressed(Control control)
        {
            return Game.IsControlJustPressed(control)
                || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, (int)control);
        }

        void Move(int delta)
        {
            if (_items.Count == 0) return;
            int candidate = _selected + delta;
            // Movement stops at either end without wrapping and without a sound.
            if (candidate < 0 || candidate >= _items.Count) return;
            _selected = candidate;
            _needsRedraw = true;
            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "NAV_UP_DOWN", "HUD_FRONTEND_DEFAULT_SOUNDSET", true);
        }

        bool Draw()
        {
            int scaleform = GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            // There is no scaleform handle yet, so nothing is drawn this time.
            if (scaleform == 0) return false;

            // Clearing the view first keeps rows from an earlier, longer list from staying on
            // screen. Every call here uses view 13.
            Function.Call(Hash.BEGIN_SCALEFORM_MOVIE_METHOD, scaleform, "SET_DATA_SLOT_EMPTY");
            Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 13);
            Function.Call(Hash.END_SCALEFORM_MOVIE_METHOD);

            for (int i = 0; i < _items.Count; i++)
            {
                PhoneMenuItem item = _items[i];
                Function.Call(Hash.BEGIN_SCALEFORM_MOVIE_METHOD, scaleform, "SET_DATA_SLOT");
                Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 13);
                Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, i);
                Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, item.Icon);
                PushText(item.Text);
                Function.Call(Hash.END_SCALEFORM_MOVIE_METHOD);
            }

            Function.Call(Hash.BEGIN_SCALEFORM_MOVIE_METHOD, scaleform, "DISPLAY_VIEW");
            Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 13);
            Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, _items.Count == 0 ? 0 : _selected);
            Function.Call(Hash.END_SCALEFORM_MOVIE_METHOD);

            Function.Call(Hash.BEGIN_SCALEFORM_MOVIE_METHOD, scaleform, "SET_HEADER");
            PushText(Header);
            Function.Call(Hash.END_SCALEFORM_MOVIE_METHOD);

            DrawSoftKey(scaleform, 1, _positiveKey);
            DrawSoftKey(scaleform, 2, _middleKey);
            DrawSoftKey(scaleform, 3, _negativeKey);
            return true;
        }

        // Label 1 hides the key.
        static void DrawSoftKey(int scaleform, int button, int label)
        {
            Function.Call(Hash.BEGIN_SCALEFORM_MOVIE_METHOD, scaleform, "SET_SOFT_KEYS");
            Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, button);
            Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, label == 1 ? 0 : 1);
            Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, label);
            Function.Call(Hash.END_SCALEFORM_MOVIE_METHOD);
        }

        static void PushText(string text)
        {
            // Header and rows both go through this path, and null is drawn as empty text.
            Function.Call(Hash.BEGIN_TEXT_COMMAND_SCALEFORM_STRING, "CELL_2000");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text ?? "");
            Function.Call(Hash.END_TEXT_COMMAND_SCALEFORM_STRING);
        }
    }
}
