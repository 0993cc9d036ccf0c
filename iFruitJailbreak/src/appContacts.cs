/*
 * Adds custom phone contacts by writing them into a range of the game's contact slot pool in
 * global memory. When real slots run short it can instead keep "virtual" contacts that share one
 * proxy slot and are drawn straight onto the contact list scaleform. Update is meant to run every
 * tick. It reads the phone state and callee globals, clears claimed slots nobody owns any more,
 * repaints owned list rows and draws the virtual rows, then drives the call state machine (Idle,
 * Dialing, Connected, Busy). All state is static and shared between the public API and Update.
 * Owned slots are recognised in memory by the claim marker value written into them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using GTA;
using GTA.Native;

namespace iFruitJailbreak {
    public static class appContacts {
        /// <summary>
        /// Real pool slots owned by this class, with the text and icon used for repaints and call
        /// screens; a slot in here is never returned by TryFindFreeSlot.
        /// </summary>
        private static readonly Dictionary<int, ContactInfo> _slotInfo = new Dictionary<int, ContactInfo>();

        /// <summary>
        /// Together with _activeSlot this decides which contact, if any, has a call taken over by
        /// this class.
        /// </summary>
        private static CallPhase _phase = CallPhase.Idle;

        /// <summary>
        /// Contact id of the call in progress, either a real slot index or a virtual id; -1 when
        /// idle.
        /// </summary>
        private static int _activeSlot = -1;

        /// <summary>
        /// Game time at which Dialing turns into PickUp.
        /// </summary>
        private static int _connectAtGameTime = 0;

        /// <summary>
        /// One-shot flag set by Connect and consumed by JustConnected.
        /// </summary>
        private static bool _justConnectedFlag = false;

        private static int _justConnectedSlot = -1;

        /// <summary>
        /// -1 means no ring sound is allocated; StopRingSound and MaintainRingSound rely on this.
        /// </summary>
        private static int _ringSoundId = -1;

        private static int _busySoundId = -1;

        private static int _busyEndsAtGameTime = 0;

        private const int BusyToneMs = 5000;

        /// <summary>
        /// Per-contact dial time overrides; a contact without one uses DialingTimeMs, raised to at
        /// least 500.
        /// </summary>
        private static readonly Dictionary<int, int> _dialTimeoutMs = new Dictionary<int, int>();

        /// <summary>
        /// Contacts that answer with the busy tone instead of connecting when their dial time runs
        /// out.
        /// </summary>
        private static readonly HashSet<int> _busySlots = new HashSet<int>();

        /// <summary>
        /// 0 means no repaint is scheduled.
        /// </summary>
        private static int _repaintDueAtGameTime = 0;

        /// <summary>
        /// Hash of which list rows hold owned slots; a change schedules a repaint.
        /// </summary>
        private static int _lastRowMapHash = 0;

        /// <summary>
        /// Previous phone state as seen by MonitorContactList; MonitorVirtualRows keeps its own
        /// copy in _listPrevPhoneState.
        /// </summary>
        private static int _prevPhoneState = -1;

        /// <summary>
        /// Used when a contact has no override; values under 500 are raised to 500 in
        /// BeginOutgoingCall.
        /// </summary>
        public static int DialingTimeMs = 4000;

        /// <summary>
        /// Used when AddContact gets a negative sortKey.
        /// </summary>
        public static int DefaultSortKey = 4900;

        /// <summary>
        /// When true, listed contacts become virtual once real slots run short.
        /// </summary>
        public static bool UseVirtualContacts = true;

        /// <summary>
        /// Virtual ids start here, so IsVirtualContact tells them apart from real slot indices by
        /// range alone.
        /// </summary>
        private const int VirtualIdBase = 65536;

        private static int _nextVirtualId = VirtualIdBase;

        /// <summary>
        /// Increases on each virtual add and breaks sort key ties, so equal keys keep insertion
        /// order.
        /// </summary>
        private static int _nextVirtualOrder = 0;

        private static readonly Dictionary<int, VirtualContact> _virtual = new Dictionary<int, VirtualContact>();

        /// <summary>
        /// The one real slot that stands in for every virtual contact in the game's row map; -1
        /// until claimed.
        /// </summary>
        private static int _proxySlot = -1;

        /// <summary>
        /// Virtual id whose name and icon are currently written into the proxy slot, letting
        /// PrepareProxy skip rewriting.
        /// </summary>
        private static int _proxyShows = -1;

        /// <summary>
        /// Virtual ids in drawn order; entry i sits on list row _drawnFirstRow + i.
        /// </summary>
        private static readonly List<int> _drawnVirtual = new List<int>();

        /// <summary>
        /// -1 means the virtual rows are not drawn on the current list.
        /// </summary>
        private static int _drawnFirstRow = -1;

        /// <summary>
        /// Largest number of rows written since drawing started, used to blank leftovers when the
        /// list shrinks.
        /// </summary>
        private static int _drawnRows = 0;

        /// <summary>
        /// Set by adds and removes to force DrawVirtualRows to run again.
        /// </summary>
        private static bool _virtualListChanged = false;

        /// <summary>
        /// List row last reported by the scaleform; only trusted while _selectionFresh is true.
        /// </summary>
        private static int _selection = -1;

        private static bool _selectionFresh = false;

        /// <summary>
        /// Return handle of the pending selection query; _selQueryFrame holds the frame it was
        /// issued, or -1 when none is pending.
        /// </summary>
        private static int _selQuery = -1;

        private static int _selQueryFrame = -1;

        /// <summary>
        /// Frame of the last invalidation; answers to queries issued at or before it are dropped.
        /// </summary>
        private static int _selInvalidFrame = -1;

        private static int _listPrevPhoneState = -1;

        /// <summary>
        /// Drawing waits FirstDrawDelayMs after this time.
        /// </summary>
        private static int _listEnteredAt = 0;

        private const int FirstDrawDelayMs = 250;

        /// <summary>
        /// The contact view is only redisplayed when the first virtual row falls within this many
        /// rows.
        /// </summary>
        private const int ContactListVisibleRows = 5;

        /// <summary>
        /// Fixed control ids checked besides the phone's own configured ones; any of them just
        /// pressed invalidates the selection.
        /// </summary>
        private static readonly int[] ListNavigationControls = new int[] {
                172,
                173,
                174,
                175,
                180,
                181};

        /// <summary>
        /// Ensures LowerPhoneFromEar only undoes a raise made by this class.
        /// </summary>
        private static bool _raisedPhoneToEar = false;

        private static int _nextOrphanSweepTime = 0;

        private const int OrphanSweepIntervalMs = 2000;

        /// <summary>
        /// Retry time set when DrawVirtualRows found no free row.
        /// </summary>
        private static int _nextDrawAttemptAt = 0;

        /// <summary>
        /// Returns a real slot index, or a virtual id at or above 65536. The sort key is clamped:
        /// -1 gives DefaultSortKey (4900), and 7000 gives 4999.
        /// </summary>
        public static int AddContact(string customText, string iconLabel="CHAR_DEFAULT", bool allOwners=true, int sortKey=-1, bool listed=true) {
            if (string.IsNullOrEmpty(customText)) {
                throw new ArgumentException("customText cannot be empty.", "customText");
            }
            // 31 is one less than the 32-byte icon field that WriteIdentity writes.
            if (iconLabel.Length > 31) {
                throw new ArgumentException("iconLabel is longer than 31 chars and cannot fit into the char sheet picture field.", "iconLabel");
            }
            if (sortKey < 0) {
                sortKey = DefaultSortKey;
            }
            if (sortKey >= 5000) {
                sortKey = 4999;
            }
            int slot;
            if (listed && UseVirtualContacts) {
                int freeReal = TryFindFreeSlot(-1);
                // If exactly one free real slot is left and no proxy exists yet, that last slot
                // becomes the proxy and this contact goes virtual. This keeps room for every later
                // listed contact. The second probe can also clear an orphaned slot as a side
                // effect.
                if (freeReal >= 0 && _proxySlot < 0 && TryFindFreeSlot(freeReal) < 0) {
                    ClaimProxySlot(freeReal);
                    freeReal = -1;
                }
                // Either no real slot was free or the last one just became the proxy.
                if (freeReal < 0) {
                    if (_proxySlot >= 0 || TryClaimProxySlot()) {
                        return AddVirtualContact(customText, iconLabel, allOwners, sortKey);
                    }
                    // No proxy room available - fall back to burning a slot.
                    freeReal = FindFreeSlot();
                }
                slot = freeReal;
            } else {
                slot = FindFreeSlot();
            }
            // Clears first, so fields and presence left by an earlier occupant don't survive.
            ClearSlot(slot);
            _slotInfo[slot] = new ContactInfo {CustomText = customText, IconTxd = iconLabel};
            IconTextures.Request(iconLabel);
            WriteIdentity(slot, customText, iconLabel);
            WriteSortKey(slot, sortKey);
            // The marker lets IsOrphanedClaim find this slot later if it is marked but no longer
            // in _slotInfo.
            WriteClaimMarker(slot, 1766224386);
            // With allOwners, presence is written for owners 0 to 4. Otherwise the loop runs once
            // for the current Owner. listed = false writes 0, so the slot is claimed but hidden.
            int ownerLimit = (allOwners ? 5 : 1);
            for (int i = 0; i < ownerLimit; i++) {
                int owner = (allOwners ? i : Owner);
                SetPresenceForOwner(slot, owner, listed);
            }
            return slot;
        }

        /// <summary>
        /// Forwards with listed = true and is hidden from editor completion.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static int AddContact(string customText, string iconLabel, bool allOwners, int sortKey) {
            return AddContact(customText, iconLabel, allOwners, sortKey, true);
        }

        /// <summary>
        /// Throws when the pool has no free slot, instead of returning -1.
        /// </summary>
        private static int FindFreeSlot() {
            int reusable = TryFindFreeSlot(-1);
            if (reusable >= 0) {
                return reusable;
            }
            throw new InvalidOperationException("iFruitJailbreak: All slots in the pool (162.." + GtaMemory.ContactSlotPoolTop + ") are occupied by ACTIVE contacts. Free up unnecessary ones using RemoveContact");
        }

        /// <summary>
        /// Scans downward from the pool top to 162, so the highest free index wins. Reserved, owned
        /// and skip slots are passed over. An orphaned claim is cleared and returned at once;
        /// otherwise any slot that is not live counts as free.
        /// </summary>
        private static int TryFindFreeSlot(int skip) {
            for (int slot = GtaMemory.ContactSlotPoolTop; slot >= 162; slot--) {
                if (slot != skip && !GtaMemory.IsReservedSlot(slot) && !IsOwnedSlot(slot)) {
                    if (IsOrphanedClaim(slot)) {
                        ClearSlot(slot);
                        return slot;
                    }
                    if (!IsLiveContact(slot)) {
                        return slot;
                    }
                }
            }
            return -1;
        }

        private static bool IsOwnedSlot(int slot) {
            // The proxy counts as owned, so scans and sweeps never hand it out or clear it.
            return _slotInfo.ContainsKey(slot) || slot == _proxySlot;
        }

        /// <summary>
        /// Unknown ids are ignored. Removing the contact in a call stops its sounds and lowers the
        /// phone, but does not write the phone state.
        /// </summary>
        public static void RemoveContact(int slot) {
            if (IsVirtualContact(slot)) {
                RemoveVirtualContact(slot);
                return;
            }
            ContactInfo info;
            if (!_slotInfo.TryGetValue(slot, out info)) {
                return;
            }
            ClearSlot(slot);
            _slotInfo.Remove(slot);
            _dialTimeoutMs.Remove(slot);
            _busySlots.Remove(slot);
            IconTextures.Release(info.IconTxd);
            if (_activeSlot == slot) {
                ResetCallState();
            }
        }

        /// <summary>
        /// A negative value removes the override; 0 makes BeginOutgoingCall connect at once with no
        /// ring. Unknown contacts are ignored.
        /// </summary>
        public static void SetDialTimeout(int slot, int milliseconds) {
            if (!Exists(slot)) {
                return;
            }
            if (milliseconds < 0) {
                _dialTimeoutMs.Remove(slot);
                return;
            }
            _dialTimeoutMs[slot] = milliseconds;
        }

        /// <summary>
        /// Has an effect only at pickup: a busy contact goes to ReportBusy instead of Connect.
        /// </summary>
        public static void SetBusy(int slot, bool busy) {
            if (!Exists(slot)) {
                return;
            }
            if (busy) {
                _busySlots.Add(slot);
                return;
            }
            _busySlots.Remove(slot);
        }

        /// <summary>
        /// Order matters: sweep, list repaint, virtual rows, then the call state machine. When
        /// MonitorVirtualRows starts a call it returns true and the state machine is skipped for
        /// that tick.
        /// </summary>
        public static void Update() {
            AddonCompatCheck.Poll();
            int phoneState = GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Read<int>();
            int callee = GlobalVariable.Get(GtaMemory.ContactInvolvedInCallGlobal).Read<int>();
            // Throttled to once every OrphanSweepIntervalMs, since the full pool is read.
            if (Game.GameTime >= _nextOrphanSweepTime) {
                for (int slot = GtaMemory.ContactSlotPoolTop; slot >= 162; slot--) {
                    if (!GtaMemory.IsReservedSlot(slot) && IsOrphanedClaim(slot)) {
                        ClearSlot(slot);
                    }
                }
                _nextOrphanSweepTime = Game.GameTime + OrphanSweepIntervalMs;
            }
            MonitorContactList(phoneState);
            if (MonitorVirtualRows(phoneState, callee)) {
                return;
            }
            switch (_phase) {

                case CallPhase.Idle:
                    // Phone state 10 with an owned real callee starts a takeover call.
                    if (phoneState == 10 && _slotInfo.ContainsKey(callee)) {
                        BeginOutgoingCall(callee);
                        return;
                    }
                    if (phoneState == 10 && callee == _proxySlot && _proxySlot >= 0) {
                        // A virtual contact dialled through its proxy row: the call
                        // continues on that contact's own screen.
                        int id = VirtualAtRow(_selection);
                        if (id >= 0) {
                            PrepareProxy(id);
                            BeginOutgoingCall(id);
                            return;
                        }
                        // Proxy row with nobody selected: hang up.
                        FinishHijackedCall(phoneState);
                        return;
                    }
                    return;

                // BeginOutgoingCall wrote 9; any other state means the call was left, so it is
                // wound down.
                case CallPhase.Dialing:
                    if (phoneState != 9) {
                        FinishHijackedCall(phoneState);
                        return;
                    }
                    MaintainRingSound();
                    // When the dial time runs out, PickUp goes to Connect or ReportBusy.
                    if (Game.GameTime >= _connectAtGameTime) {
                        PickUp();
                        return;
                    }
                    return;

                case CallPhase.Connected:
                    if (phoneState != 9) {
                        FinishHijackedCall(phoneState);
                        return;
                    }
                    return;

                case CallPhase.Busy:
                    // Ends when the phone state changes or when BusyToneMs has passed.
                    if (phoneState != 9 || Game.GameTime >= _busyEndsAtGameTime) {
                        FinishHijackedCall(phoneState);
                        return;
                    }
                    return;

                default:
                    return;
            }
        }

        /// <summary>
        /// Writes phone state 9, which the later phases expect to stay. Timeout examples:
        /// DialingTimeMs 200 gives 500. An override of 0 plays no ring and draws CELL_211, which
        /// PickUp at once replaces.
        /// </summary>
        private static void BeginOutgoingCall(int contact) {
            GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write<int>(9);
            if (!_dialTimeoutMs.TryGetValue(contact, out int timeout)) {
                timeout = Math.Max(DialingTimeMs, 500);
            }
            _activeSlot = contact;
            _phase = CallPhase.Dialing;
            _connectAtGameTime = Game.GameTime + timeout;
            if (timeout > 0) {
                StartRingSound();
            }
            DrawCallScreen(contact, "CELL_211");
            if (timeout <= 0) {
                PickUp();
            }
        }

        /// <summary>
        /// States above 3 are forced down to 3; lower states are left alone.
        /// </summary>
        private static void FinishHijackedCall(int currentPhoneState) {
            if (currentPhoneState > 3) {
                GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write<int>(3);
            }
            ResetCallState();
        }

        /// <summary>
        /// Hashes which rows hold owned slots and schedules a repaint 150 ms after the list is
        /// entered or the mapping changes. For example, owned slot 170 alone on row 2 gives 17 * 31
        /// + (2 &lt;&lt; 9) + 170 = 1721.
        /// </summary>
        private static void MonitorContactList(int phoneState) {
            bool onList = phoneState == 7 && IsContactsAppRunning();
            // True when the previous tick was already on the list, so the delayed repaint below is
            // scheduled on the first tick on the list or when the row map changes.
            bool wasOnList = _prevPhoneState == 7;
            _prevPhoneState = phoneState;
            // Leaving the list resets both values, so the next entry repaints.
            if (!onList) {
                _repaintDueAtGameTime = 0;
                _lastRowMapHash = 0;
                return;
            }
            int mapHash = 17;
            for (int row = 0; row < GtaMemory.ContactListRowCount; row++) {
                int slot = GlobalVariable.Get(GtaMemory.ContactListRow(row)).Read<int>();
                if (_slotInfo.ContainsKey(slot)) {
                    mapHash = ((mapHash * 31) + (row << 9)) + slot;
                }
            }
            bool rowMapChanged = mapHash != _lastRowMapHash;
            if ((onList && !wasOnList) || rowMapChanged) {
                _repaintDueAtGameTime = Game.GameTime + 150;
            }
            _lastRowMapHash = mapHash;
            if (_repaintDueAtGameTime != 0 && Game.GameTime >= _repaintDueAtGameTime) {
                RepaintContactList();
                _repaintDueAtGameTime = 0;
            }
        }

        /// <summary>
        /// Each row whose row-map entry is an owned slot gets a data slot with the custom text
        /// twice and the icon label. The view is shown only if something was drawn. The proxy is
        /// not in _slotInfo, so virtual rows are left to DrawVirtualRows. A zero scaleform handle
        /// does nothing.
        /// </summary>
        public static void RepaintContactList() {
            int scaleform = GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            if (scaleform == 0) {
                return;
            }
            bool drewAtLeastOne = false;
            for (int row = 0; row < GtaMemory.ContactListRowCount; row++) {
                int slot = GlobalVariable.Get(GtaMemory.ContactListRow(row)).Read<int>();
                ContactInfo info;
                if (_slotInfo.TryGetValue(slot, out info)) {
                    // View index 2, the same view ShowContactListView displays, then the row index
                    // and 0.
                    Function.Call(unchecked((Hash)(-656248923347195570L)), scaleform, "SET_DATA_SLOT");
                    Function.Call(unchecked((Hash)(-4336821193739516250L)), 2);
                    Function.Call(unchecked((Hash)(-4336821193739516250L)), row);
                    Function.Call(unchecked((Hash)(-4336821193739516250L)), 0);
                    PushScaleformLabel("CELL_2000", info.CustomText);
                    PushScaleformLabel("CELL_2000", info.CustomText);
                    PushScaleformLabel("CELL_2000", info.IconTxd);
                    Function.Call(unchecked((Hash)(-4145164815407030701L)));
                    drewAtLeastOne = true;
                }
            }
            if (!drewAtLeastOne) {
                return;
            }
            ShowContactListView(scaleform);
        }

        /// <summary>
        /// Invalidates the selection afterwards, so a selection read before the redraw is not used
        /// to pick a virtual row.
        /// </summary>
        private static void ShowContactListView(int scaleform) {
            Function.Call(unchecked((Hash)(-656248923347195570L)), scaleform, "DISPLAY_VIEW");
            Function.Call(unchecked((Hash)(-4336821193739516250L)), 2);
            Function.Call(unchecked((Hash)(-4145164815407030701L)));
            InvalidateSelection();
        }

        private static bool IsContactsAppRunning() {
            // True when the native, called with the hash of "appcontacts", returns a positive
            // value.
            return Function.Call<int>((Hash)3207594115197814009L, Game.GenerateHash("appcontacts")) > 0;
        }

        public static bool IsVirtualContact(int contact) {
            // Checks the range only; the id may not exist.
            return contact >= VirtualIdBase;
        }

        private static bool Exists(int contact) {
            return _slotInfo.ContainsKey(contact) || _virtual.ContainsKey(contact);
        }

        /// <summary>
        /// Looks in real slots first, then virtual contacts; info is null on a miss.
        /// </summary>
        private static bool TryGetInfo(int contact, out ContactInfo info) {
            if (_slotInfo.TryGetValue(contact, out info)) {
                return true;
            }
            VirtualContact vc;
            if (_virtual.TryGetValue(contact, out vc)) {
                info = vc.Info;
                return true;
            }
            info = null;
            return false;
        }

        private static int AddVirtualContact(string customText, string iconLabel, bool allOwners, int sortKey) {
            int id = _nextVirtualId++;
            // OnlyOwner -1 shows the contact for every owner; otherwise only for the owner current
            // at add time.
            _virtual[id] = new VirtualContact {Info = new ContactInfo {CustomText = customText, IconTxd = iconLabel}, SortKey = sortKey, Order = _nextVirtualOrder++, OnlyOwner = (allOwners ? -1 : Owner)};
            IconTextures.Request(iconLabel);
            _virtualListChanged = true;
            return id;
        }

        /// <summary>
        /// Clearing _proxyShows makes the next PrepareProxy rewrite the proxy identity. The proxy
        /// slot itself stays claimed even when no virtual contacts remain.
        /// </summary>
        private static void RemoveVirtualContact(int id) {
            VirtualContact vc;
            if (!_virtual.TryGetValue(id, out vc)) {
                return;
            }
            _virtual.Remove(id);
            _dialTimeoutMs.Remove(id);
            _busySlots.Remove(id);
            IconTextures.Release(vc.Info.IconTxd);
            _virtualListChanged = true;
            if (_proxyShows == id) {
                _proxyShows = -1;
            }
            if (_activeSlot == id) {
                ResetCallState();
            }
        }

        private static bool TryClaimProxySlot() {
            int slot = TryFindFreeSlot(-1);
            if (slot < 0) {
                return false;
            }
            ClaimProxySlot(slot);
            return true;
        }

        /// <summary>
        /// Writes only the marker; the proxy's name and icon come later from PrepareProxy.
        /// </summary>
        private static void ClaimProxySlot(int slot) {
            ClearSlot(slot);
            _proxySlot = slot;
            _proxyShows = -1;
            WriteClaimMarker(slot, 1766224386);
        }

        /// <summary>
        /// Writes the virtual contact's name and icon into the proxy slot, so anything the game
        /// reads from that slot shows it. Skipped when the proxy already shows this id.
        /// </summary>
        private static void PrepareProxy(int id) {
            if (_proxySlot < 0 || _proxyShows == id) {
                return;
            }
            VirtualContact vc;
            if (!_virtual.TryGetValue(id, out vc)) {
                return;
            }
            WriteIdentity(_proxySlot, vc.Info.CustomText, vc.Info.IconTxd);
            _proxyShows = id;
        }

        /// <summary>
        /// Maps a contact to the real slot the game knows. Real ids come back unchanged; a virtual
        /// id gives the prepared proxy, or -1 when there is no proxy or no such contact.
        /// </summary>
        internal static int CallSlotFor(int contact) {
            if (!IsVirtualContact(contact)) {
                return contact;
            }
            if (_proxySlot < 0 || !_virtual.ContainsKey(contact)) {
                return -1;
            }
            PrepareProxy(contact);
            return _proxySlot;
        }

        /// <summary>
        /// Virtual rows need the setting on, at least one virtual contact and a proxy. The native
        /// check, flag bits 512 and 65536, bit 1 of the second flags global and the incoming call
        /// global must all be clear.
        /// </summary>
        private static bool VirtualRowsAllowed() {
            if (!UseVirtualContacts || _virtual.Count == 0 || _proxySlot < 0) {
                return false;
            }
            if (Function.Call<bool>((Hash)1223487422827645399L)) {
                return false;
            }
            int flags = GlobalVariable.Get(GtaMemory.CellphoneFlagsGlobal).Read<int>();
            if ((flags & 512) != 0 || (flags & 65536) != 0) {
                return false;
            }
            if ((GlobalVariable.Get(GtaMemory.CellphoneFlags2Global).Read<int>() & 1) != 0) {
                return false;
            }
            return GlobalVariable.Get(GtaMemory.IncomingCallFlagGlobal).Read<int>() == 0;
        }

        /// <summary>
        /// Runs only on ticks where the phone state is 7 now or was 7 last tick. Returns true only
        /// when it started a virtual call.
        /// </summary>
        private static bool MonitorVirtualRows(int phoneState, int callee) {
            int prev = _listPrevPhoneState;
            _listPrevPhoneState = phoneState;
            if (phoneState != 7 && prev != 7) {
                return false;
            }
            if (_phase != CallPhase.Idle || !VirtualRowsAllowed()) {
                InvalidateSelection();
                return false;
            }
            // First tick on the list: the entry time is recorded and nothing is drawn yet.
            if (phoneState == 7 && prev != 7) {
                _listEnteredAt = Game.GameTime;
                InvalidateSelection();
                return false;
            }
            // The row map no longer has the proxy at the drawn start, so the drawn state is
            // forgotten and drawing starts over.
            if (phoneState == 7 && _drawnFirstRow >= 0 && !RowMapHoldsProxy(_drawnFirstRow)) {
                _drawnFirstRow = -1;
                _drawnRows = 0;
                _drawnVirtual.Clear();
                InvalidateSelection();
            }
            // Navigation moves the scaleform selection before it can be polled again, so the last
            // answer is dropped.
            int selectedId = (_selectionFresh ? VirtualAtRow(_selection) : -1);
            if (NavigationJustPressed()) {
                InvalidateSelection();
                selectedId = -1;
            }
            bool selectPressed = selectedId >= 0 && SelectJustPressed();
            if (phoneState == 7) {
                if (!IsContactsAppRunning()) {
                    InvalidateSelection();
                    return false;
                }
                // Select on the list needs the debounce global at 0 and the native check on the
                // player to be false. If the call can't start, the debounce global is set to 1
                // anyway.
                if (selectPressed && GlobalVariable.Get(GtaMemory.PhoneInputDebounceGlobal).Read<int>() == 0 && !Function.Call<bool>(unchecked((Hash)(-7644588522768237668L)), Game.Player.Handle)) {
                    if (StartVirtualCall(selectedId, raisePhone: true)) {
                        return true;
                    }
                    GlobalVariable.Get(GtaMemory.PhoneInputDebounceGlobal).Write<int>(1);
                }
                // Keeps the proxy identity matched to the highlighted virtual row, so the game
                // already sees the right contact when the row is picked.
                KeepVirtualRowsDrawn();
                if (_drawnFirstRow >= 0) {
                    PollSelection();
                    int prepared = (_selectionFresh ? VirtualAtRow(_selection) : -1);
                    if (prepared >= 0) {
                        PrepareProxy(prepared);
                    }
                }
                return false;
            }
            // Left the list this tick. A select press on that change starts a call: state 8 with
            // the app running raises the phone, and state 10 on the proxy does not.
            InvalidateSelection();
            if (!selectPressed || prev != 7) {
                return false;
            }
            if (phoneState == 8 && IsContactsAppRunning()) {
                return StartVirtualCall(selectedId, raisePhone: true);
            }
            if (phoneState == 10 && callee == _proxySlot) {
                return StartVirtualCall(selectedId, raisePhone: false);
            }
            return false;
        }

        /// <summary>
        /// Writes the proxy into the callee global and sets the debounce global. It then begins the
        /// call with the virtual id, so _activeSlot and the call screen use the virtual contact.
        /// </summary>
        private static bool StartVirtualCall(int id, bool raisePhone) {
            if (!_virtual.ContainsKey(id) || !CallLockAllows()) {
                return false;
            }
            PrepareProxy(id);
            GlobalVariable.Get(GtaMemory.ContactInvolvedInCallGlobal).Write<int>(_proxySlot);
            GlobalVariable.Get(GtaMemory.PhoneInputDebounceGlobal).Write<int>(1);
            if (raisePhone) {
                RaisePhoneToEar();
            }
            InvalidateSelection();
            BeginOutgoingCall(id);
            return true;
        }

        private static bool CallLockAllows() {
            // A negative global index means no lock to check; otherwise only the value 145 allows
            // a call.
            if (GtaMemory.CallLockContactGlobal < 0) {
                return true;
            }
            return GlobalVariable.Get(GtaMemory.CallLockContactGlobal).Read<int>() == 145;
        }

        /// <summary>
        /// Redraws only when nothing is drawn yet or the list changed. It waits FirstDrawDelayMs
        /// after entering the list and respects the retry time.
        /// </summary>
        private static void KeepVirtualRowsDrawn() {
            if (_drawnFirstRow >= 0 && !_virtualListChanged) {
                return;
            }
            if (Game.GameTime - _listEnteredAt < FirstDrawDelayMs || Game.GameTime < _nextDrawAttemptAt) {
                return;
            }
            int scaleform = GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            if (scaleform == 0) {
                return;
            }
            DrawVirtualRows(scaleform);
        }

        /// <summary>
        /// Keeps the first row of an earlier draw, otherwise takes the first free row. It pushes
        /// rows, blanks leftovers and points the row map at the proxy. Example: first 12, 3
        /// visible, 5 drawn before: rows 12 to 14 are pushed, 15 and 16 blanked, rows 12 to 16
        /// mapped, and _drawnRows stays 5.
        /// </summary>
        private static void DrawVirtualRows(int scaleform) {
            int first = _drawnFirstRow >= 0 ? _drawnFirstRow : FindFirstFreeRow();
            if (first >= GtaMemory.ContactListRowCount) {
                // No free row: retry in 1000 ms.
                _nextDrawAttemptAt = Game.GameTime + 1000;
                return;
            }
            List<int> visible = VisibleVirtualContacts();
            _drawnVirtual.Clear();
            _drawnVirtual.AddRange(visible);
            for (int i = 0; i < visible.Count; i++) {
                PushContactRow(scaleform, first + i, _virtual[visible[i]].Info);
            }
            // Erase rows drawn on an earlier, longer pass that are no longer written.
            for (int i = visible.Count; i < _drawnRows; i++) {
                PushBlankRow(scaleform, first + i);
            }
            // At least one row is mapped, so the proxy keeps a row even with no visible contacts.
            int span = Math.Max(1, Math.Max(visible.Count, _drawnRows));
            for (int row = 0; row < span && first + row < GtaMemory.ContactListRowCount; row++) {
                GlobalVariable.Get(GtaMemory.ContactListRow(first + row)).Write<int>(_proxySlot);
            }
            bool wasDrawn = _drawnFirstRow >= 0;
            _drawnRows = Math.Max(_drawnRows, visible.Count);
            _drawnFirstRow = first;
            _virtualListChanged = false;
            // Redisplays only when the rows fall within the first five rows; otherwise a first
            // draw only invalidates the selection.
            if (visible.Count > 0 && first < ContactListVisibleRows) {
                ShowContactListView(scaleform);
            } else if (!wasDrawn) {
                InvalidateSelection();
            }
        }

        /// <summary>
        /// First row holding the sentinel or the proxy, or ContactListRowCount when there is none.
        /// </summary>
        private static int FindFirstFreeRow() {
            int sentinel = GtaMemory.ContactListRowSentinel;
            for (int row = 0; row < GtaMemory.ContactListRowCount; row++) {
                int slot = GlobalVariable.Get(GtaMemory.ContactListRow(row)).Read<int>();
                if (slot == sentinel || slot == _proxySlot) {
                    return row;
                }
            }
            return GtaMemory.ContactListRowCount;
        }

        private static bool RowMapHoldsProxy(int row) {
            if (row >= GtaMemory.ContactListRowCount) {
                return false;
            }
            return GlobalVariable.Get(GtaMemory.ContactListRow(row)).Read<int>() == _proxySlot;
        }

        /// <summary>
        /// Filters by owner, then sorts by SortKey and then Order. Example: keys 4900 (order 0),
        /// 100 (order 1), 4900 (order 2) give the order 1, 0, 2.
        /// </summary>
        private static List<int> VisibleVirtualContacts() {
            int owner = Owner;
            List<int> ids = new List<int>();
            foreach (KeyValuePair<int, VirtualContact> kv in _virtual) {
                if (kv.Value.OnlyOwner < 0 || kv.Value.OnlyOwner == owner) {
                    ids.Add(kv.Key);
                }
            }
            ids.Sort((int a, int b) => {
                VirtualContact va = _virtual[a];
                VirtualContact vb = _virtual[b];
                int ofKey = va.SortKey.CompareTo(vb.SortKey);
                if (ofKey == 0) {
                    return va.Order.CompareTo(vb.Order);
                }
                return ofKey;
            });
            return ids;
        }

        /// <summary>
        /// Example: drawn from row 12, row 13 gives entry 1. Rows outside the drawn range, or
        /// contacts removed since drawing, give -1.
        /// </summary>
        private static int VirtualAtRow(int row) {
            if (_drawnFirstRow < 0) {
                return -1;
            }
            int i = row - _drawnFirstRow;
            if (i < 0 || i >= _drawnVirtual.Count) {
                return -1;
            }
            int id = _drawnVirtual[i];
            if (!_virtual.ContainsKey(id)) {
                return -1;
            }
            return id;
        }

        /// <summary>
        /// Same data slot layout as RepaintContactList.
        /// </summary>
        private static void PushContactRow(int scaleform, int row, ContactInfo info) {
            Function.Call(unchecked((Hash)(-656248923347195570L)), scaleform, "SET_DATA_SLOT");
            Function.Call(unchecked((Hash)(-4336821193739516250L)), 2);
            Function.Call(unchecked((Hash)(-4336821193739516250L)), row);
            Function.Call(unchecked((Hash)(-4336821193739516250L)), 0);
            PushScaleformLabel("CELL_2000", info.CustomText);
            PushScaleformLabel("CELL_2000", info.CustomText);
            PushScaleformLabel("CELL_2000", info.IconTxd);
            Function.Call(unchecked((Hash)(-4145164815407030701L)));
        }

        /// <summary>
        /// Pushes only the view and row with no fields, which blanks the row.
        /// </summary>
        private static void PushBlankRow(int scaleform, int row) {
            Function.Call(unchecked((Hash)(-656248923347195570L)), scaleform, "SET_DATA_SLOT");
            Function.Call(unchecked((Hash)(-4336821193739516250L)), 2);
            Function.Call(unchecked((Hash)(-4336821193739516250L)), row);
            Function.Call(unchecked((Hash)(-4145164815407030701L)));
        }

        /// <summary>
        /// Asynchronous: one GET_CURRENT_SELECTION query runs at a time, its return is checked on
        /// later calls, and it is abandoned after 60 frames. Example: a query at frame 100 and an
        /// invalidation at 103 mean the answer is dropped, and a new query is issued in the same
        /// call.
        /// </summary>
        private static void PollSelection() {
            int frame = Function.Call<int>(unchecked((Hash)(-251635400332613902L)));
            if (_selQueryFrame >= 0) {
                if (Function.Call<bool>(unchecked((Hash)(8543320341737964758L)), _selQuery)) {
                    int answer = Function.Call<int>(unchecked((Hash)(3307875949375152182L)), _selQuery);
                    if (_selQueryFrame > _selInvalidFrame) {
                        _selection = answer;
                        _selectionFresh = true;
                    }
                    _selQueryFrame = -1;
                } else if (frame - _selQueryFrame > 60) {
                    _selQueryFrame = -1;
                }
            }
            if (_selQueryFrame >= 0) {
                return;
            }
            int scaleform = GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            if (scaleform == 0) {
                return;
            }
            Function.Call(unchecked((Hash)(-656248923347195570L)), scaleform, "GET_CURRENT_SELECTION");
            _selQuery = Function.Call<int>(unchecked((Hash)(-4248403415182673786L)));
            _selQueryFrame = frame;
        }

        /// <summary>
        /// Stamps the frame, so answers to queries already in flight are ignored.
        /// </summary>
        private static void InvalidateSelection() {
            _selectionFresh = false;
            _selInvalidFrame = Function.Call<int>(unchecked((Hash)(-251635400332613902L)));
        }

        /// <summary>
        /// The phone's own up, down and page controls are read from globals, then the fixed list is
        /// checked.
        /// </summary>
        private static bool NavigationJustPressed() {
            if (PhoneControlJustPressed(GtaMemory.PhoneListUpControlGlobal) || PhoneControlJustPressed(GtaMemory.PhoneListDownControlGlobal) || PhoneControlJustPressed(GtaMemory.PhoneListPageUpControlGlobal) || PhoneControlJustPressed(GtaMemory.PhoneListPageDownControlGlobal)) {
                return true;
            }
            foreach (int control in ListNavigationControls) {
                if (ControlJustPressed(control)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The phone's select control must be just pressed, both native checks must be false and
        /// the third native must return non-zero.
        /// </summary>
        private static bool SelectJustPressed() {
            if (!PhoneControlJustPressed(GtaMemory.PhoneSelectControlGlobal)) {
                return false;
            }
            if (Function.Call<bool>(unchecked((Hash)(-5763681587332382773L))) || Function.Call<bool>(unchecked((Hash)(-2194638885629906685L)))) {
                return false;
            }
            return Function.Call<int>((Hash)933008831334139310L) != 0;
        }

        private static bool PhoneControlJustPressed(int controlGlobal) {
            return ControlJustPressed(GlobalVariable.Get(controlGlobal).Read<int>());
        }

        /// <summary>
        /// Ids outside 0 to 400 are rejected before reaching the natives; both natives are tried
        /// with first argument 2.
        /// </summary>
        private static bool ControlJustPressed(int control) {
            if (control < 0 || control > 400) {
                return false;
            }
            return Function.Call<bool>((Hash)6342219533232326959L, 2, control) || Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), 2, control);
        }

        /// <summary>
        /// Skipped for a missing or dead player, in a vehicle, when either native check is true, or
        /// when the prologue global is non-zero. Otherwise it sets bit 2048 in the flags and
        /// records the raise.
        /// </summary>
        private static void RaisePhoneToEar() {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead) {
                return;
            }
            if (player.IsInVehicle() || Function.Call<bool>(unchecked((Hash)(-919895538802844903L)), player) || Function.Call<bool>((Hash)6980527097275419528L, player, false)) {
                return;
            }
            if (GlobalVariable.Get(GtaMemory.PrologueGlobal).Read<int>() != 0) {
                return;
            }
            GlobalVariable flags = GlobalVariable.Get(GtaMemory.CellphoneFlagsGlobal);
            flags.Write<int>(flags.Read<int>() | 2048);
            Function.Call(unchecked((Hash)(-4815879880408438821L)), player, true, 1);
            _raisedPhoneToEar = true;
        }

        /// <summary>
        /// If bit 2048 was already cleared, the native is not called again.
        /// </summary>
        private static void LowerPhoneFromEar() {
            if (!_raisedPhoneToEar) {
                return;
            }
            _raisedPhoneToEar = false;
            GlobalVariable flags = GlobalVariable.Get(GtaMemory.CellphoneFlagsGlobal);
            int raw = flags.Read<int>();
            if ((raw & 2048) == 0) {
                return;
            }
            flags.Write<int>(raw & ~2048);
            Ped player = Game.Player.Character;
            if (player != null && player.Exists() && !player.IsDead) {
                Function.Call(unchecked((Hash)(-4815879880408438821L)), player, false, 1);
            }
        }

        /// <summary>
        /// True once per connection for that contact, because reading it consumes the flag. Unknown
        /// contacts always give false.
        /// </summary>
        public static bool JustConnected(int slot) {
            if (!Exists(slot)) {
                return false;
            }
            if (_justConnectedFlag && _justConnectedSlot == slot) {
                _justConnectedFlag = false;
                return true;
            }
            return false;
        }

        public static bool IsInCall(int slot) {
            return _phase == CallPhase.Connected && _activeSlot == slot;
        }

        public static bool IsDialing(int slot) {
            return _phase == CallPhase.Dialing && _activeSlot == slot;
        }

        /// <summary>
        /// May return a virtual id; -1 when idle.
        /// </summary>
        internal static int ActiveCallSlot {
            get {
                if (_phase == CallPhase.Idle) {
                    return -1;
                }
                return _activeSlot;
            }
        }

        /// <summary>
        /// Does nothing when idle. Otherwise it calls two natives, zeroes the repeat timer, writes
        /// conversation status 6 and phone state 3, then resets.
        /// </summary>
        public static void EndCall() {
            if (_phase == CallPhase.Idle) {
                return;
            }
            Function.Call(unchecked((Hash)(-7283683592040298068L)));
            GlobalVariable.Get(GtaMemory.ConversationRepeatTimerGlobal).Write<int>(0);
            Function.Call(unchecked((Hash)(-2909907021010215238L)), false);
            GlobalVariable.Get(GtaMemory.ConversationStatusGlobal).Write<int>(6);
            GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write<int>(3);
            ResetCallState();
        }

        /// <summary>
        /// Besides orphaned claims, this also clears unowned slots that are not live but still hold
        /// a label or a non-zero sort key. The sweep in Update only clears marked slots.
        /// </summary>
        public static void SweepStalePoolSlots() {
            for (int slot = GtaMemory.ContactSlotPoolTop; slot >= 162; slot--) {
                if (!GtaMemory.IsReservedSlot(slot) && !IsOwnedSlot(slot)) {
                    if (IsOrphanedClaim(slot)) {
                        // A restart zeroed our runtime bookkeeping; the slot itself
                        // still carries the claim and must not stay a dead phone contact.
                        ClearSlot(slot);
                    } else if (!IsLiveContact(slot) && (!string.IsNullOrEmpty(ReadLabel(slot)) || ReadSortKey(slot) != 0)) {
                        ClearSlot(slot);
                    }
                }
            }
        }

        /// <summary>
        /// Live means a non-empty label and presence 1 for at least one of owners 0 to 4.
        /// </summary>
        private static bool IsLiveContact(int slot) {
            if (string.IsNullOrEmpty(ReadLabel(slot))) {
                return false;
            }
            for (int owner = 0; owner < 5; owner++) {
                if (ReadPresence(slot, owner) == 1) {
                    return true;
                }
            }
            return false;
        }

        private static int ReadPresence(int slot, int owner) {
            // Owner entries start one past field 12, the same layout SetPresenceForOwner writes.
            return GlobalVariable.Get(GtaMemory.CharSheetField(slot, 12) + 1 + owner).Read<int>();
        }

        /// <summary>
        /// Owned contacts give their stored text, unknown virtual ids give "", and any other slot
        /// is read from the char sheet, so game contacts work too.
        /// </summary>
        public static string GetContactName(int slot) {
            ContactInfo info;
            if (TryGetInfo(slot, out info)) {
                return info.CustomText;
            }
            if (IsVirtualContact(slot)) {
                return "";
            }
            return ReadLabel(slot);
        }

        /// <summary>
        /// Falls back to CHAR_DEFAULT when the sheet field is empty.
        /// </summary>
        public static string GetContactIcon(int slot) {
            ContactInfo info;
            if (TryGetInfo(slot, out info)) {
                return info.IconTxd;
            }
            if (IsVirtualContact(slot)) {
                return "CHAR_DEFAULT";
            }
            string fromSheet = ReadIcon(slot);
            if (!string.IsNullOrEmpty(fromSheet)) {
                return fromSheet;
            }
            return "CHAR_DEFAULT";
        }

        private static string ReadIcon(int slot) {
            return ReadCharSheetString(slot, 7, 32);
        }

        private static string ReadLabel(int slot) {
            return ReadCharSheetString(slot, 3, 16);
        }

        /// <summary>
        /// PtrToStringAnsi with a length reads exactly that many bytes, embedded NULs included, so
        /// the result is cut at the first NUL. A null address gives "".
        /// </summary>
        private static string ReadCharSheetString(int slot, int fieldOffset, int capacity) {
            IntPtr global = GlobalVariable.Get(GtaMemory.CharSheetField(slot, fieldOffset)).MemoryAddress;
            if (global == IntPtr.Zero) {
                return "";
            }
            string capped = Marshal.PtrToStringAnsi(global, capacity);
            if (string.IsNullOrEmpty(capped)) {
                return "";
            }
            int terminator = capped.IndexOf('\0');
            if (terminator < 0) {
                return capped;
            }
            return capped.Substring(0, terminator);
        }

        private static int ReadSortKey(int slot) {
            return GlobalVariable.Get(GtaMemory.CharSheetField(slot, 1)).Read<int>();
        }

        private static void WriteSortKey(int slot, int sortKey) {
            GlobalVariable.Get(GtaMemory.CharSheetField(slot, 1)).Write<int>(sortKey);
        }

        /// <summary>
        /// Leaves the slot non-live with no marker, so TryFindFreeSlot treats it as free.
        /// </summary>
        private static void ClearSlot(int slot) {
            WriteIdentity(slot, "", "");
            WriteSortKey(slot, 0);
            WriteClaimMarker(slot, 0);
            for (int i = 0; i < 5; i++) {
                SetPresenceForOwner(slot, i, false);
            }
        }

        private static void WriteClaimMarker(int slot, int value) {
            GlobalVariable.Get(GtaMemory.CharSheetField(slot, 2)).Write<int>(value);
        }

        private static bool HasClaimMarker(int slot) {
            return GlobalVariable.Get(GtaMemory.CharSheetField(slot, 2)).Read<int>() == 1766224386;
        }

        /// <summary>
        /// Marked as claimed, but not in _slotInfo and not the proxy.
        /// </summary>
        private static bool IsOrphanedClaim(int slot) {
            return HasClaimMarker(slot) && !IsOwnedSlot(slot);
        }

        private static void PickUp() {
            if (_busySlots.Contains(_activeSlot)) {
                ReportBusy();
                return;
            }
            Connect();
        }

        /// <summary>
        /// The busy sound id is released in ResetCallState when Busy ends.
        /// </summary>
        private static void ReportBusy() {
            StopRingSound();
            DrawCallScreen(_activeSlot, "CELL_220");
            _busySoundId = Function.Call<int>(unchecked((Hash)(4828851653567843141L)));
            Function.Call((Hash)7477453855356397301L, _busySoundId, "Remote_Engaged", "Phone_SoundSet_Default", true);
            _busyEndsAtGameTime = Game.GameTime + BusyToneMs;
            _phase = CallPhase.Busy;
        }

        /// <summary>
        /// Sets the one-shot flag read by JustConnected.
        /// </summary>
        private static void Connect() {
            StopRingSound();
            DrawCallScreen(_activeSlot, "CELL_219");
            _phase = CallPhase.Connected;
            _justConnectedFlag = true;
            _justConnectedSlot = _activeSlot;
        }

        /// <summary>
        /// Empties view 4, writes one data slot (name, icon, status label, name), displays view 4
        /// and sets the soft keys. Keys 1 and 2 are hidden and key 3 is shown with label 6. Nothing
        /// is drawn without a scaleform handle or contact info.
        /// </summary>
        private static void DrawCallScreen(int slot, string statusGxtLabel) {
            int handle = GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            if (handle == 0) {
                return;
            }
            ContactInfo info;
            if (!TryGetInfo(slot, out info)) {
                return;
            }
            Function.Call(unchecked((Hash)(-656248923347195570L)), handle, "SET_DATA_SLOT_EMPTY");
            Function.Call(unchecked((Hash)(-4336821193739516250L)), 4);
            Function.Call(unchecked((Hash)(-4145164815407030701L)));
            Function.Call(unchecked((Hash)(-656248923347195570L)), handle, "SET_DATA_SLOT");
            Function.Call(unchecked((Hash)(-4336821193739516250L)), 4);
            Function.Call(unchecked((Hash)(-4336821193739516250L)), 0);
            Function.Call(unchecked((Hash)(-4336821193739516250L)), 3);
            PushScaleformLabel("CELL_2000", info.CustomText);
            PushScaleformLabel("CELL_2000", info.IconTxd);
            PushScaleformLabel(statusGxtLabel);
            PushScaleformLabel("CELL_2000", info.CustomText);
            Function.Call(unchecked((Hash)(-4145164815407030701L)));
            Function.Call(unchecked((Hash)(-656248923347195570L)), handle, "DISPLAY_VIEW");
            Function.Call(unchecked((Hash)(-4336821193739516250L)), 4);
            Function.Call(unchecked((Hash)(-4145164815407030701L)));
            DrawSoftKey(handle, 1, false, 1);
            DrawSoftKey(handle, 2, false, 1);
            DrawSoftKey(handle, 3, true, 6);
        }

        private static void DrawSoftKey(int scaleform, int button, bool visible, int label) {
            Function.Call(unchecked((Hash)(-656248923347195570L)), scaleform, "SET_SOFT_KEYS");
            Function.Call(unchecked((Hash)(-4336821193739516250L)), button);
            Function.Call(unchecked((Hash)(-4336821193739516250L)), visible ? 1 : 0);
            Function.Call(unchecked((Hash)(-4336821193739516250L)), label);
            Function.Call(unchecked((Hash)(-4145164815407030701L)));
        }

        /// <summary>
        /// Null or empty text is skipped, so only the label is pushed.
        /// </summary>
        private static void PushScaleformLabel(string gxtLabel, string customText=null) {
            Function.Call(unchecked((Hash)(-9208871647656321451L)), gxtLabel);
            if (!string.IsNullOrEmpty(customText)) {
                Function.Call((Hash)7789129354908300458L, customText);
            }
            Function.Call((Hash)3904107679495919961L);
        }

        /// <summary>
        /// A call with one argument binds here rather than to the overload with an optional
        /// parameter.
        /// </summary>
        private static void PushScaleformLabel(string gxtLabel) {
            Function.Call(unchecked((Hash)(-9208871647656321451L)), gxtLabel);
            Function.Call((Hash)3904107679495919961L);
        }

        /// <summary>
        /// Stops any earlier ring first, so its sound id is not left allocated.
        /// </summary>
        private static void StartRingSound() {
            StopRingSound();
            _ringSoundId = Function.Call<int>(unchecked((Hash)(4828851653567843141L)));
            Function.Call((Hash)7477453855356397301L, _ringSoundId, "Dial_and_Remote_Ring", GetPhoneSoundSet(), true);
        }

        /// <summary>
        /// When the native check on the id returns true, the ring is played again with Remote_Ring.
        /// </summary>
        private static void MaintainRingSound() {
            if (_ringSoundId == -1) {
                return;
            }
            if (Function.Call<bool>(unchecked((Hash)(-234804619577095963L)), _ringSoundId)) {
                Function.Call((Hash)7477453855356397301L, _ringSoundId, "Remote_Ring", GetPhoneSoundSet(), true);
            }
        }

        /// <summary>
        /// Stops the sound, releases the id and marks it free.
        /// </summary>
        private static void StopRingSound() {
            if (_ringSoundId == -1) {
                return;
            }
            Function.Call(unchecked((Hash)(-6651601026601448523L)), _ringSoundId);
            Function.Call((Hash)3837005861822892282L, _ringSoundId);
            _ringSoundId = -1;
        }

        /// <summary>
        /// Matches the player model hash against three constants; any other model gets the default
        /// set.
        /// </summary>
        private static string GetPhoneSoundSet() {
            uint playerModelHash = (uint)Game.Player.Character.Model.Hash;
            if (playerModelHash == 225514697U) {
                return "Phone_SoundSet_Michael";
            }
            if (playerModelHash == 2602752943U) {
                return "Phone_SoundSet_Franklin";
            }
            if (playerModelHash == 2608926626U) {
                return "Phone_SoundSet_Trevor";
            }
            return "Phone_SoundSet_Default";
        }

        /// <summary>
        /// Does not write the phone state; FinishHijackedCall and EndCall do that before calling
        /// it.
        /// </summary>
        private static void ResetCallState() {
            StopRingSound();
            LowerPhoneFromEar();
            if (_busySoundId != -1) {
                Function.Call(unchecked((Hash)(-6651601026601448523L)), _busySoundId);
                Function.Call((Hash)3837005861822892282L, _busySoundId);
                _busySoundId = -1;
            }
            _phase = CallPhase.Idle;
            _activeSlot = -1;
            _justConnectedFlag = false;
            _justConnectedSlot = -1;
        }

        private static int Owner {
            // Read fresh on each access, so it follows owner changes.
            get {
                return GlobalVariable.Get(GtaMemory.PhoneOwnerIndex).Read<int>();
            }
        }

        // =============================================================
        // GTA char sheet programming
        // =============================================================
        private static void SetPresenceForOwner(int slot, int owner, bool listed) {
            // Owners outside 0 to 4 are ignored. The same flag goes to the arrays at fields 12 and
            // 24, but ReadPresence reads only field 12.
            if (owner < 0 || owner >= 5) {
                return;
            }
            GlobalVariable.Get(GtaMemory.CharSheetField(slot, 12) + 1 + owner).Write<int>(listed ? 1 : 0);
            GlobalVariable.Get(GtaMemory.CharSheetField(slot, 24) + 1 + owner).Write<int>(listed ? 1 : 0);
        }

        /// <summary>
        /// Capacities 16 and 32 match what ReadLabel and ReadIcon read back.
        /// </summary>
        private static void WriteIdentity(int slot, string nameText, string iconLabel) {
            GlobalVariable.Get(GtaMemory.CharSheetField(slot, 3)).WriteString(nameText, 16);
            GlobalVariable.Get(GtaMemory.CharSheetField(slot, 7)).WriteString(iconLabel, 32);
        }

        /// <summary>
        /// Idle goes to Dialing, Dialing to Connected or Busy, and every phase returns to Idle
        /// through ResetCallState.
        /// </summary>
        private enum CallPhase {
            Idle,
            Dialing,
            Connected,
            Busy
        }

        private class ContactInfo {
            public string CustomText;

            public string IconTxd;
        }

        // A contact that has no real pool slot: drawn onto the contact list and
        // dialled by proxy.
        private class VirtualContact {
            public ContactInfo Info;

            public int SortKey;

            public int Order;

            /// <summary>
            /// -1 means listed for every owner.
            /// </summary>
            public int OnlyOwner;
        }
    }
}
