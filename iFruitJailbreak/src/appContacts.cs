using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using GTA;
using GTA.Native;

namespace iFruitJailbreak {
    public static class appContacts {
        private static readonly Dictionary<int, appContacts.ContactInfo> _slotInfo = new Dictionary<int, appContacts.ContactInfo>();

        private static appContacts.CallPhase _phase = appContacts.CallPhase.Idle;

        private static int _activeSlot = -1;

        private static int _connectAtGameTime = 0;

        private static bool _justConnectedFlag = false;

        private static int _justConnectedSlot = -1;

        private static int _ringSoundId = -1;

        private static int _busySoundId = -1;

        private static int _busyEndsAtGameTime = 0;

        private const int BusyToneMs = 5000;

        private static readonly Dictionary<int, int> _dialTimeoutMs = new Dictionary<int, int>();

        private static readonly HashSet<int> _busySlots = new HashSet<int>();

        private static int _repaintDueAtGameTime = 0;

        private static int _lastRowMapHash = 0;

        private static int _prevPhoneState = -1;

        public static int DialingTimeMs = 4000;

        public static int DefaultSortKey = 4900;

        public static bool UseVirtualContacts = true;

        private const int VirtualIdBase = 65536;

        private static int _nextVirtualId = 65536;

        private static int _nextVirtualOrder = 0;

        private static readonly Dictionary<int, appContacts.VirtualContact> _virtual = new Dictionary<int, appContacts.VirtualContact>();

        private static int _proxySlot = -1;

        private static int _proxyShows = -1;

        private static readonly List<int> _drawnVirtual = new List<int>();

        private static int _drawnFirstRow = -1;

        private static int _drawnRows = 0;

        private static bool _virtualListChanged = false;

        private static int _selection = -1;

        private static bool _selectionFresh = false;

        private static int _selQuery = -1;

        private static int _selQueryFrame = -1;

        private static int _selInvalidFrame = -1;

        private static int _listPrevPhoneState = -1;

        private static int _listEnteredAt = 0;

        private const int FirstDrawDelayMs = 250;

        private const int ContactListVisibleRows = 5;

        private static readonly int[] ListNavigationControls = new int[] {
                172,
                173,
                174,
                175,
                180,
                181};

        private static bool _raisedPhoneToEar = false;

        private static int _nextOrphanSweepTime = 0;

        private const int OrphanSweepIntervalMs = 2000;

        private static int _nextDrawAttemptAt = 0;

        public static int AddContact(string customText, string iconLabel="CHAR_DEFAULT", bool allOwners=true, int sortKey=-1, bool listed=true) {
            if (string.IsNullOrEmpty(customText)) {
                throw new ArgumentException("customText cannot be empty.", "customText");
            }
            // The icon field is written with a 32-byte capacity, so 31 characters plus the
            // terminator is the most it holds.
            if (iconLabel.Length > 31) {
                throw new ArgumentException(("iconLabel is longer than " + 31.ToString()) + " chars and cannot fit into the char sheet picture field.", "iconLabel");
            }
            if (sortKey < 0) {
                sortKey = appContacts.DefaultSortKey;
            }
            // Sort keys are capped at 4999, so 7000 is stored as 4999 and a negative key falls
            // back to DefaultSortKey first.
            if (sortKey >= 5000) {
                sortKey = 4999;
            }
            int result;

            if (listed && appContacts.UseVirtualContacts) {
                int freeReal = appContacts.TryFindFreeSlot(-1);
                // The last free slot becomes the shared proxy row rather than a real contact, so
                // later listed contacts can still be added as virtual ones; a second free slot
                // means this contact still gets a real slot of its own.
                if (freeReal >= 0 && appContacts._proxySlot < 0 && appContacts.TryFindFreeSlot(freeReal) < 0) {
                    appContacts.ClaimProxySlot(freeReal);
                    freeReal = -1;
                }
                // No real slot left for this contact: it becomes virtual if a proxy exists or can
                // be claimed, and only when neither is possible does FindFreeSlot throw.
                if (freeReal < 0) {
                    if (appContacts._proxySlot >= 0 || appContacts.TryClaimProxySlot()) {
                        return appContacts.AddVirtualContact(customText, iconLabel, allOwners, sortKey);
                    }
                    // No proxy room available - fall back to burning a slot.
                    freeReal = appContacts.FindFreeSlot();
                }
                result = freeReal;
            } else {
                result = appContacts.FindFreeSlot();
            }
            int slot = result;
            // Clearing first drops any label, sort key, marker or presence flags left from a
            // previous occupant before the new identity is written.
            appContacts.ClearSlot(slot);
            appContacts._slotInfo[slot] = new ContactInfo {CustomText = customText, IconTxd = iconLabel};
            IconTextures.Request(iconLabel);
            appContacts.WriteIdentity(slot, customText, iconLabel);
            appContacts.WriteSortKey(slot, sortKey);
            // The claim marker lets a later run recognise a slot it wrote but no longer tracks, so
            // the orphan sweep can clear it.
            appContacts.WriteClaimMarker(slot, 1766224386);
            // With allOwners the presence flags for all five owners are set; otherwise only the
            // current Owner's entry is touched.
            int ownerLimit = (allOwners ? 5 : 1);
            for (int i = 0; i < ownerLimit; i++) {
                int owner = (allOwners ? i : appContacts.Owner);
                appContacts.SetPresenceForOwner(slot, owner, listed);
            }
            return slot;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static int AddContact(string customText, string iconLabel, bool allOwners, int sortKey) {
            return appContacts.AddContact(customText, iconLabel, allOwners, sortKey, true);
        }

        private static int FindFreeSlot() {
            int reusable = appContacts.TryFindFreeSlot(-1);
            if (reusable >= 0) {
                return reusable;
            }
            throw new InvalidOperationException(((((("iFruitJailbreak: All slots in the pool (" + 162.ToString()) + "..") + GtaMemory.ContactSlotPoolTop.ToString()) + ") are occupied by ACTIVE contacts. ") + "Free up unnecessary ones using RemoveContact"));
        }

        private static int TryFindFreeSlot(int skip) {
            // Scans downward from the pool top to 162, so the highest free slot is used first;
            // reserved and already owned slots are skipped.
            for (int slot = GtaMemory.ContactSlotPoolTop; slot >= 162; slot--) {
                if (slot != skip && !GtaMemory.IsReservedSlot(slot) && !IsOwnedSlot(slot)) {
                    // A marked slot with no owner in this run is cleared and reused at once, even
                    // if it still looks like a live contact.
                    if (appContacts.IsOrphanedClaim(slot)) {
                        appContacts.ClearSlot(slot);
                        return slot;
                    }                    if (!IsLiveContact(slot)) {
                        return slot;
                    }
                }
            }
            return -1;
        }

        private static bool IsOwnedSlot(int slot) {
            return appContacts._slotInfo.ContainsKey(slot) || slot == appContacts._proxySlot;
        }

        /// <summary>
        /// Virtual ids go to their own removal path; an unknown real slot is ignored, so removing
        /// twice is harmless.
        /// </summary>
        public static void RemoveContact(int slot) {
            if (appContacts.IsVirtualContact(slot)) {
                appContacts.RemoveVirtualContact(slot);
                return;
            }
            ContactInfo info;
            if (!appContacts._slotInfo.TryGetValue(slot, out info)) {
                return;
            }
            appContacts.ClearSlot(slot);
            appContacts._slotInfo.Remove(slot);
            appContacts._dialTimeoutMs.Remove(slot);
            appContacts._busySlots.Remove(slot);
            IconTextures.Release(info.IconTxd);
            // Removing the contact in an active call stops its sounds and returns the call machine
            // to Idle.
            if (appContacts._activeSlot == slot) {
                appContacts.ResetCallState();
            }
        }

        public static void SetDialTimeout(int slot, int milliseconds) {
            if (!appContacts.Exists(slot)) {
                return;
            }
            // A negative timeout removes the override so the contact falls back to DialingTimeMs.
            if (milliseconds < 0) {
                appContacts._dialTimeoutMs.Remove(slot);
                return;
            }
            appContacts._dialTimeoutMs[slot] = milliseconds;
        }

        public static void SetBusy(int slot, bool busy) {
            if (!appContacts.Exists(slot)) {
                return;
            }
            if (busy) {
                appContacts._busySlots.Add(slot);
                return;
            }
            appContacts._busySlots.Remove(slot);
        }

        public static void Update() {
            AddonCompatCheck.Poll();
            int phoneState = GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Read<int>();
            int callee = GlobalVariable.Get(GtaMemory.ContactInvolvedInCallGlobal).Read<int>();
            // Orphaned claims are swept at most every 2000 ms of game time rather than every tick.
            if (Game.GameTime >= appContacts._nextOrphanSweepTime) {
                for (int slot = GtaMemory.ContactSlotPoolTop; slot >= 162; slot--) {
                    if (!GtaMemory.IsReservedSlot(slot) && appContacts.IsOrphanedClaim(slot)) {
                        appContacts.ClearSlot(slot);
                    }
                }
                appContacts._nextOrphanSweepTime = Game.GameTime + 2000;
            }
            appContacts.MonitorContactList(phoneState);
            // When a virtual call is started from the list this tick, the call phase switch is
            // skipped so the new Dialing state is not re-evaluated until the next Update.
            if (appContacts.MonitorVirtualRows(phoneState, callee)) {
                return;
            }
            switch (appContacts._phase) {

                case appContacts.CallPhase.Idle:
                    // State 10 with one of our real slots as callee means the player dialled it;
                    // the call is taken over by setting state 9 in BeginOutgoingCall.
                    if (phoneState == 10 && appContacts._slotInfo.ContainsKey(callee)) {
                        appContacts.BeginOutgoingCall(callee);
                        return;
                    }
                    // The proxy slot is only dialled for virtual contacts, so the contact is found
                    // from the selected row rather than from the callee value.
                    if (phoneState == 10 && callee == appContacts._proxySlot && appContacts._proxySlot >= 0) {
                        // A virtual contact dialled through its proxy row: the call
                        // continues on that contact's own screen.
                        int id = appContacts.VirtualAtRow(appContacts._selection);
                        if (id >= 0) {
                            appContacts.PrepareProxy(id);
                            appContacts.BeginOutgoingCall(id);
                            return;
                        }
                        // Proxy row with nobody selected: hang up.
                        appContacts.FinishHijackedCall(phoneState);
                        return;
                    }
                    return;

                case appContacts.CallPhase.Dialing:
                    // Any state other than 9 while dialing means the call was abandoned or taken
                    // over elsewhere, so the call ends here.
                    if (phoneState != 9) {
                        appContacts.FinishHijackedCall(phoneState);
                        return;
                    }
                    appContacts.MaintainRingSound();
                    if (Game.GameTime >= appContacts._connectAtGameTime) {
                        appContacts.PickUp();
                        return;
                    }
                    return;

                case appContacts.CallPhase.Connected:
                    if (phoneState != 9) {
                        appContacts.FinishHijackedCall(phoneState);
                        return;
                    }
                    return;

                case appContacts.CallPhase.Busy:
                    // The busy screen ends either when the phone leaves state 9 or after
                    // BusyToneMs (5000 ms).
                    if (phoneState != 9 || Game.GameTime >= appContacts._busyEndsAtGameTime) {
                        appContacts.FinishHijackedCall(phoneState);
                        return;
                    }
                    return;

                default:
                    return;
            }
        }

        private static void BeginOutgoingCall(int contact) {
            GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write<int>(9);
            if (!appContacts._dialTimeoutMs.TryGetValue(contact, out int timeout)) {
                // Without a per-contact override the ring lasts at least 500 ms, so a
                // DialingTimeMs of 0 still rings briefly; only an explicit SetDialTimeout of 0
                // connects immediately.
                timeout = Math.Max(appContacts.DialingTimeMs, 500);
            }
            appContacts._activeSlot = contact;
            appContacts._phase = appContacts.CallPhase.Dialing;
            appContacts._connectAtGameTime = Game.GameTime + timeout;
            // The ring only starts for positive timeouts, so a zero timeout goes straight to
            // PickUp without a tone.
            if (timeout > 0) {
                appContacts.StartRingSound();
            }
            appContacts.DrawCallScreen(contact, "CELL_211");
            if (timeout <= 0) {
                appContacts.PickUp();
            }
        }

        private static void FinishHijackedCall(int currentPhoneState) {
            // Only states above 3 are pushed back to 3, so a phone already put away or at a lower
            // state is not raised again.
            if (currentPhoneState > 3) {
                GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write<int>(3);
            }
            appContacts.ResetCallState();
        }

        private static void MonitorContactList(int phoneState) {
            bool onList = phoneState == 7 && appContacts.IsContactsAppRunning();
            // Despite its name this is true when the previous tick was already on the list, so the
            // delayed repaint below is scheduled on the first tick on the list or when the row map
            // changes.
            bool justEntered = appContacts._prevPhoneState == 7;
            appContacts._prevPhoneState = phoneState;
            if (!onList) {
                appContacts._repaintDueAtGameTime = 0;
                appContacts._lastRowMapHash = 0;
                return;
            }
            // A hash of which rows hold our slots; e.g. slot 170 alone at row 2 gives 17*31 +
            // (2<<9) + 170 = 1721. A change reschedules the repaint 150 ms later.
            int mapHash = 17;
            for (int row = 0; row < GtaMemory.ContactListRowCount; row++) {
                int slot = GlobalVariable.Get(GtaMemory.ContactListRow(row)).Read<int>();
                if (appContacts._slotInfo.ContainsKey(slot)) {
                    mapHash = ((mapHash * 31) + (row << 9)) + slot;
                }
            }
            bool state_changed = mapHash != appContacts._lastRowMapHash;
            if ((onList && !justEntered) || state_changed) {
                appContacts._repaintDueAtGameTime = Game.GameTime + 150;
            }
            appContacts._lastRowMapHash = mapHash;
            // A zero due time means no repaint is pending.
            if (appContacts._repaintDueAtGameTime != 0 && Game.GameTime >= appContacts._repaintDueAtGameTime) {
                appContacts.RepaintContactList();
                appContacts._repaintDueAtGameTime = 0;
            }
        }

        public static void RepaintContactList() {
            int scaleform = GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            // A zero handle means the phone UI is not loaded, so nothing is drawn.
            if (scaleform == 0) {
                return;
            }
            bool drewAtLeastOne = false;
            for (int row = 0; row < GtaMemory.ContactListRowCount; row++) {
                int slot = GlobalVariable.Get(GtaMemory.ContactListRow(row)).Read<int>();
                ContactInfo info;
                if (appContacts._slotInfo.TryGetValue(slot, out info)) {
                    Function.Call(unchecked((Hash)(-656248923347195570L)), scaleform, "SET_DATA_SLOT");
                    Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                            2});
                    Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                            row});
                    Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                            0});
                    appContacts.PushScaleformLabel("CELL_2000", info.CustomText);
                    // The name is pushed twice, then the icon, filling the three text fields of a
                    // contact row.
                    appContacts.PushScaleformLabel("CELL_2000", info.CustomText);
                    appContacts.PushScaleformLabel("CELL_2000", info.IconTxd);
                    Function.Call(unchecked((Hash)(-4145164815407030701L)));
                    drewAtLeastOne = true;
                }
            }
            // The view is only redisplayed if at least one of our rows was overwritten.
            if (!drewAtLeastOne) {
                return;
            }
            appContacts.ShowContactListView(scaleform);
        }

        private static void ShowContactListView(int scaleform) {
            Function.Call(unchecked((Hash)(-656248923347195570L)), scaleform, "DISPLAY_VIEW");
            Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                    2});
            Function.Call(unchecked((Hash)(-4145164815407030701L)));
            // Redisplaying the list can move the highlight, so any cached selection is dropped.
            appContacts.InvalidateSelection();
        }

        private static bool IsContactsAppRunning() {
            return Function.Call<int>((Hash)3207594115197814009L, new InputArgument[] {
                    Game.GenerateHash("appcontacts")}) > 0;
        }

        public static bool IsVirtualContact(int contact) {
            // Ids from 65536 upward are virtual; real pool slots stay below that, which is why
            // virtual ids start at VirtualIdBase.
            return contact >= 65536;
        }

        private static bool Exists(int contact) {
            return appContacts._slotInfo.ContainsKey(contact) || appContacts._virtual.ContainsKey(contact);
        }

        private static bool TryGetInfo(int contact, out appContacts.ContactInfo info) {
            if (appContacts._slotInfo.TryGetValue(contact, out info)) {
                return true;
            }
            appContacts.VirtualContact vc;
            if (appContacts._virtual.TryGetValue(contact, out vc)) {
                info = vc.Info;
                return true;
            }
            info = null;
            return false;
        }

        private static int AddVirtualContact(string customText, string iconLabel, bool allOwners, int sortKey) {
            int id = appContacts._nextVirtualId++;
            // Order is a running counter that keeps virtual contacts with equal sort keys in the
            // order they were added; OnlyOwner -1 shows the contact to every owner.
            appContacts._virtual[id] = new VirtualContact {Info = new ContactInfo {CustomText = customText, IconTxd = iconLabel}, SortKey = sortKey, Order = appContacts._nextVirtualOrder++, OnlyOwner = (allOwners ? -1 : appContacts.Owner)};
            IconTextures.Request(iconLabel);
            appContacts._virtualListChanged = true;
            return id;
        }

        private static void RemoveVirtualContact(int id) {
            appContacts.VirtualContact vc;
            if (!appContacts._virtual.TryGetValue(id, out vc)) {
                return;
            }
            appContacts._virtual.Remove(id);
            appContacts._dialTimeoutMs.Remove(id);
            appContacts._busySlots.Remove(id);
            IconTextures.Release(vc.Info.IconTxd);
            appContacts._virtualListChanged = true;
            // Forgetting which contact the proxy shows forces PrepareProxy to rewrite its identity
            // on the next call.
            if (appContacts._proxyShows == id) {
                appContacts._proxyShows = -1;
            }
            if (appContacts._activeSlot == id) {
                appContacts.ResetCallState();
            }
        }

        private static bool TryClaimProxySlot() {
            int slot = appContacts.TryFindFreeSlot(-1);
            if (slot < 0) {
                return false;
            }
            appContacts.ClaimProxySlot(slot);
            return true;
        }

        private static void ClaimProxySlot(int slot) {
            appContacts.ClearSlot(slot);
            appContacts._proxySlot = slot;
            appContacts._proxyShows = -1;
            appContacts.WriteClaimMarker(slot, 1766224386);
        }

        private static void PrepareProxy(int id) {
            // The proxy's name and icon are rewritten only when it shows a different contact, so
            // repeated calls cost no writes.
            if (appContacts._proxySlot < 0 || appContacts._proxyShows == id) {
                return;
            }
            appContacts.VirtualContact vc;
            if (!appContacts._virtual.TryGetValue(id, out vc)) {
                return;
            }
            appContacts.WriteIdentity(appContacts._proxySlot, vc.Info.CustomText, vc.Info.IconTxd);
            appContacts._proxyShows = id;
        }

        internal static int CallSlotFor(int contact) {
            if (!appContacts.IsVirtualContact(contact)) {
                return contact;
            }
            // Returns -1 for an unknown virtual id or when no proxy slot has been claimed.
            if (appContacts._proxySlot < 0 || !appContacts._virtual.ContainsKey(contact)) {
                return -1;
            }
            appContacts.PrepareProxy(contact);
            return appContacts._proxySlot;
        }

        private static bool VirtualRowsAllowed() {
            if (!appContacts.UseVirtualContacts || appContacts._virtual.Count == 0 || appContacts._proxySlot < 0) {
                return false;
            }
            // Virtual rows are suppressed whenever any of these game conditions or flags are set,
            // or an incoming call flag is non-zero.
            if (Function.Call<bool>((Hash)1223487422827645399L, new InputArgument[0])) {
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

        private static bool MonitorVirtualRows(int phoneState, int callee) {
            int prev = appContacts._listPrevPhoneState;
            appContacts._listPrevPhoneState = phoneState;
            // Runs only while on the list or on the tick right after leaving it, so a select that
            // left the list can still be seen.
            if (phoneState != 7 && prev != 7) {
                return false;
            }
            if (appContacts._phase != appContacts.CallPhase.Idle || !appContacts.VirtualRowsAllowed()) {
                appContacts.InvalidateSelection();
                return false;
            }
            // On entering the list the draw is held back by FirstDrawDelayMs from this time, and
            // the selection is reset.
            if (phoneState == 7 && prev != 7) {
                appContacts._listEnteredAt = Game.GameTime;
                appContacts.InvalidateSelection();
                return false;
            }
            // If the game rebuilt the row map and our first drawn row no longer holds the proxy,
            // the drawn rows are forgotten so they are placed again.
            if (phoneState == 7 && appContacts._drawnFirstRow >= 0 && !appContacts.RowMapHoldsProxy(appContacts._drawnFirstRow)) {
                appContacts._drawnFirstRow = -1;
                appContacts._drawnRows = 0;
                appContacts._drawnVirtual.Clear();
                appContacts.InvalidateSelection();
            }
            int selectedId = (appContacts._selectionFresh ? appContacts.VirtualAtRow(appContacts._selection) : -1);
            // Any navigation input makes the cached selection stale, since the highlight is about
            // to move.
            if (appContacts.NavigationJustPressed()) {
                appContacts.InvalidateSelection();
                selectedId = -1;
            }
            bool selectPressed = selectedId >= 0 && appContacts.SelectJustPressed();
            if (phoneState == 7) {
                if (!appContacts.IsContactsAppRunning()) {
                    appContacts.InvalidateSelection();
                    return false;
                }
                // A select only starts a call when the debounce global is zero and the native
                // check on the player is false; if the call is refused, the debounce is set so the
                // same press is not handled again.
                if (selectPressed && GlobalVariable.Get(GtaMemory.PhoneInputDebounceGlobal).Read<int>() == 0 && !Function.Call<bool>(unchecked((Hash)(-7644588522768237668L)), new InputArgument[] { Game.Player.Handle })) {
                    if (appContacts.StartVirtualCall(selectedId, raisePhone: true)) {
                        return true;
                    }                    GlobalVariable.Get(GtaMemory.PhoneInputDebounceGlobal).Write<int>(1);
                }
                appContacts.KeepVirtualRowsDrawn();
                if (appContacts._drawnFirstRow >= 0) {
                    appContacts.PollSelection();
                    // The proxy is given the highlighted contact's identity in advance, so a call
                    // placed by the game itself through the proxy shows the right name.
                    int prepared = (appContacts._selectionFresh ? appContacts.VirtualAtRow(appContacts._selection) : -1);
                    if (prepared >= 0) {
                        appContacts.PrepareProxy(prepared);
                    }
                }
                return false;
            }
            appContacts.InvalidateSelection();
            // After leaving the list, only a select pressed on the last list tick can still start
            // the call.
            if (!selectPressed || prev != 7) {
                return false;
            }
            if (phoneState == 8 && appContacts.IsContactsAppRunning()) {
                return appContacts.StartVirtualCall(selectedId, raisePhone: true);
            }
            // The game dialled the proxy row itself, so its phone is already raised and is left
            // alone.
            if (phoneState == 10 && callee == appContacts._proxySlot) {
                return appContacts.StartVirtualCall(selectedId, raisePhone: false);
            }
            return false;
        }

        private static bool StartVirtualCall(int id, bool raisePhone) {
            if (!appContacts._virtual.ContainsKey(id) || !appContacts.CallLockAllows()) {
                return false;
            }
            appContacts.PrepareProxy(id);
            // The callee global is pointed at the proxy slot before the call begins, and the
            // debounce keeps the press from being taken again.
            GlobalVariable.Get(GtaMemory.ContactInvolvedInCallGlobal).Write<int>(appContacts._proxySlot);
            GlobalVariable.Get(GtaMemory.PhoneInputDebounceGlobal).Write<int>(1);
            if (raisePhone) {
                appContacts.RaisePhoneToEar();
            }
            appContacts.InvalidateSelection();
            appContacts.BeginOutgoingCall(id);
            return true;
        }

        private static bool CallLockAllows() {
            if (GtaMemory.CallLockContactGlobal < 0) {
                return true;
            }
            // With a lock global present, calls are only allowed while it reads 145.
            return GlobalVariable.Get(GtaMemory.CallLockContactGlobal).Read<int>() == 145;
        }

        private static void KeepVirtualRowsDrawn() {
            if (appContacts._drawnFirstRow >= 0 && !appContacts._virtualListChanged) {
                return;
            }
            // Drawing waits 250 ms after entering the list and, after a failed pass, until the
            // retry time set in DrawVirtualRows.
            if (Game.GameTime - appContacts._listEnteredAt < 250 || Game.GameTime < appContacts._nextDrawAttemptAt) {
                return;
            }
            int scaleform = GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            if (scaleform == 0) {
                return;
            }
            appContacts.DrawVirtualRows(scaleform);
        }

        private static void DrawVirtualRows(int scaleform) {
            int first = appContacts._drawnFirstRow >= 0 ? appContacts._drawnFirstRow : appContacts.FindFirstFreeRow();
            // No free row on the list: retry in one second.
            if (first >= GtaMemory.ContactListRowCount) {
                appContacts._nextDrawAttemptAt = Game.GameTime + 1000;
                return;
            }
            List<int> visible = appContacts.VisibleVirtualContacts();
            appContacts._drawnVirtual.Clear();
            appContacts._drawnVirtual.AddRange(visible);
            for (int i = 0; i < visible.Count; i++) {
                appContacts.PushContactRow(scaleform, first + i, appContacts._virtual[visible[i]].Info);
            }
            // Erase rows drawn on an earlier, longer pass that are no longer written.
            for (int i = visible.Count; i < appContacts._drawnRows; i++) {
                appContacts.PushBlankRow(scaleform, first + i);
            }
            // Every row that was drawn now or before is mapped to the proxy slot, and at least one
            // is, so the first row stays reserved even with no visible contacts.
            int span = Math.Max(1, Math.Max(visible.Count, appContacts._drawnRows));
            for (int row = 0; row < span && first + row < GtaMemory.ContactListRowCount; row++) {
                GlobalVariable.Get(GtaMemory.ContactListRow(first + row)).Write<int>(appContacts._proxySlot);
            }
            bool wasDrawn = appContacts._drawnFirstRow >= 0;
            // _drawnRows only grows, so rows from a longer earlier pass keep being blanked and
            // mapped on later passes.
            appContacts._drawnRows = Math.Max(appContacts._drawnRows, visible.Count);
            appContacts._drawnFirstRow = first;
            appContacts._virtualListChanged = false;
            // The view is only redisplayed when a visible contact lands within the first five
            // rows, the ones on screen at once.
            if (visible.Count > 0 && first < 5) {
                appContacts.ShowContactListView(scaleform);
            } else if (!wasDrawn) {
                appContacts.InvalidateSelection();
            }
        }

        private static int FindFirstFreeRow() {
            int sentinel = GtaMemory.ContactListRowSentinel;
            for (int row = 0; row < GtaMemory.ContactListRowCount; row++) {
                int slot = GlobalVariable.Get(GtaMemory.ContactListRow(row)).Read<int>();
                // A row already mapped to the proxy counts as free, so redrawing reuses the same
                // starting row.
                if (slot == sentinel || slot == appContacts._proxySlot) {
                    return row;
                }
            }
            return GtaMemory.ContactListRowCount;
        }

        private static bool RowMapHoldsProxy(int row) {
            if (row >= GtaMemory.ContactListRowCount) {
                return false;
            }
            return GlobalVariable.Get(GtaMemory.ContactListRow(row)).Read<int>() == appContacts._proxySlot;
        }

        private static List<int> VisibleVirtualContacts() {
            int owner = appContacts.Owner;
            List<int> ids = new List<int>();
            foreach (KeyValuePair<int, appContacts.VirtualContact> kv in appContacts._virtual) {
                if (kv.Value.OnlyOwner < 0 || kv.Value.OnlyOwner == owner) {
                    ids.Add(kv.Key);
                }
            }
            // Ordered by sort key, then by insertion order for equal keys.
            ids.Sort((int a, int b) => {
                        appContacts.VirtualContact va = appContacts._virtual[a];
                        appContacts.VirtualContact vb = appContacts._virtual[b];
                        int ofKey = va.SortKey.CompareTo(vb.SortKey);
                        if (ofKey == 0) {
                            return va.Order.CompareTo(vb.Order);
                        }                        return ofKey;
                    }

            );
            return ids;
        }

        private static int VirtualAtRow(int row) {
            if (appContacts._drawnFirstRow < 0) {
                return -1;
            }
            // Rows are offsets from the first drawn row; rows outside the drawn range or ids
            // removed since drawing give -1.
            int i = row - appContacts._drawnFirstRow;
            if (i < 0 || i >= appContacts._drawnVirtual.Count) {
                return -1;
            }
            int id = appContacts._drawnVirtual[i];
            if (!appContacts._virtual.ContainsKey(id)) {
                return -1;
            }
            return id;
        }

        private static void PushContactRow(int scaleform, int row, appContacts.ContactInfo info) {
            Function.Call(unchecked((Hash)(-656248923347195570L)), scaleform, "SET_DATA_SLOT");
            Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                    2});
            Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                    row});
            Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                    0});
            appContacts.PushScaleformLabel("CELL_2000", info.CustomText);
            appContacts.PushScaleformLabel("CELL_2000", info.CustomText);
            appContacts.PushScaleformLabel("CELL_2000", info.IconTxd);
            Function.Call(unchecked((Hash)(-4145164815407030701L)));
        }

        private static void PushBlankRow(int scaleform, int row) {
            Function.Call(unchecked((Hash)(-656248923347195570L)), scaleform, "SET_DATA_SLOT");
            Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                    2});
            Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                    row});
            Function.Call(unchecked((Hash)(-4145164815407030701L)));
        }

        private static void PollSelection() {
            int frame = Function.Call<int>(unchecked((Hash)(-251635400332613902L)), new InputArgument[0]);
            // The selection query is asynchronous: a pending result is read once ready, or dropped
            // after 60 frames.
            if (appContacts._selQueryFrame >= 0) {
                if (Function.Call<bool>(unchecked((Hash)(8543320341737964758L)), new InputArgument[] {
                        appContacts._selQuery})) {
                    int answer = Function.Call<int>(unchecked((Hash)(3307875949375152182L)), new InputArgument[] {
                            appContacts._selQuery});
                    // An answer is only taken if the query was issued after the last invalidation,
                    // so a result from before a navigation or redraw is discarded.
                    if (appContacts._selQueryFrame > appContacts._selInvalidFrame) {
                        appContacts._selection = answer;
                        appContacts._selectionFresh = true;
                    }                    appContacts._selQueryFrame = -1;
                } else if (frame - appContacts._selQueryFrame > 60) {
                    appContacts._selQueryFrame = -1;
                }
            }
            // Only one query is in flight at a time.
            if (appContacts._selQueryFrame >= 0) {
                return;
            }
            int scaleform = GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            if (scaleform == 0) {
                return;
            }
            Function.Call(unchecked((Hash)(-656248923347195570L)), scaleform, "GET_CURRENT_SELECTION");
            appContacts._selQuery = Function.Call<int>(unchecked((Hash)(-4248403415182673786L)), new InputArgument[0]);
            appContacts._selQueryFrame = frame;
        }

        private static void InvalidateSelection() {
            appContacts._selectionFresh = false;
            appContacts._selInvalidFrame = Function.Call<int>(unchecked((Hash)(-251635400332613902L)), new InputArgument[0]);
        }

        private static bool NavigationJustPressed() {
            if (appContacts.PhoneControlJustPressed(GtaMemory.PhoneListUpControlGlobal) || appContacts.PhoneControlJustPressed(GtaMemory.PhoneListDownControlGlobal) || appContacts.PhoneControlJustPressed(GtaMemory.PhoneListPageUpControlGlobal) || appContacts.PhoneControlJustPressed(GtaMemory.PhoneListPageDownControlGlobal)) {
                return true;
            }
            int[] array = appContacts.ListNavigationControls;
            for (int i = 0; i < array.Length; i++) {
                int control = array[i];
                if (appContacts.ControlJustPressed(control)) {
                    return true;
                }
            }
            return false;
        }

        private static bool SelectJustPressed() {
            if (!appContacts.PhoneControlJustPressed(GtaMemory.PhoneSelectControlGlobal)) {
                return false;
            }
            // A select press is ignored when either of these native checks is true or the last
            // native returns zero.
            if (Function.Call<bool>(unchecked((Hash)(-5763681587332382773L)), new InputArgument[0]) || Function.Call<bool>(unchecked((Hash)(-2194638885629906685L)), new InputArgument[0])) {
                return false;
            }
            return Function.Call<int>((Hash)933008831334139310L) != 0;
        }

        private static bool PhoneControlJustPressed(int controlGlobal) {
            return appContacts.ControlJustPressed(GlobalVariable.Get(controlGlobal).Read<int>());
        }

        private static bool ControlJustPressed(int control) {
            // Control ids outside 0..400 are rejected, which also covers unset globals read as
            // negative.
            if (control < 0 || control > 400) {
                return false;
            }
            // Both the enabled and disabled just-pressed checks are used, so the press counts even
            // while the game has disabled the control.
            return Function.Call<bool>((Hash)6342219533232326959L, new InputArgument[] {
                    2,
                    control}) || Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), new InputArgument[] {
                    2,
                    control});
        }

        private static void RaisePhoneToEar() {
            Ped player = Game.Player.Character;
            // The phone is not raised for a missing or dead player, in a vehicle, when either
            // native check is true, or while the prologue global is non-zero.
            if (player == null || !player.Exists() || player.IsDead) {
                return;
            }
            if (player.IsInVehicle() || Function.Call<bool>(unchecked((Hash)(-919895538802844903L)), new InputArgument[] {
                        player}) || Function.Call<bool>((Hash)6980527097275419528L, new InputArgument[] {
                        player, false})) {
                return;
            }
            if (GlobalVariable.Get(GtaMemory.PrologueGlobal).Read<int>() != 0) {
                return;
            }
            GlobalVariable flags = GlobalVariable.Get(GtaMemory.CellphoneFlagsGlobal);
            // Bit 2048 is set so the call is shown held to the ear; _raisedPhoneToEar records that
            // this class set it.
            flags.Write<int>(flags.Read<int>() | 2048);
            Function.Call(unchecked((Hash)(-4815879880408438821L)), new InputArgument[] {
                    player, true, 1});
            appContacts._raisedPhoneToEar = true;
        }

        private static void LowerPhoneFromEar() {
            // Lowers only what RaisePhoneToEar raised, and only if bit 2048 is still set.
            if (!appContacts._raisedPhoneToEar) {
                return;
            }
            appContacts._raisedPhoneToEar = false;
            GlobalVariable flags = GlobalVariable.Get(GtaMemory.CellphoneFlagsGlobal);
            int raw = flags.Read<int>();
            if ((raw & 2048) == 0) {
                return;
            }
            flags.Write<int>(raw & -2049);
            Ped player = Game.Player.Character;
            if (player != null && player.Exists() && !player.IsDead) {
                Function.Call(unchecked((Hash)(-4815879880408438821L)), new InputArgument[] {
                        player, false, 1});
            }
        }

        public static bool JustConnected(int slot) {
            if (!appContacts.Exists(slot)) {
                return false;
            }
            // The flag is consumed on read, so only the first caller after connecting sees true.
            if (appContacts._justConnectedFlag && appContacts._justConnectedSlot == slot) {
                appContacts._justConnectedFlag = false;
                return true;
            }
            return false;
        }

        public static bool IsInCall(int slot) {
            return appContacts._phase == appContacts.CallPhase.Connected && appContacts._activeSlot == slot;
        }

        public static bool IsDialing(int slot) {
            return appContacts._phase == appContacts.CallPhase.Dialing && appContacts._activeSlot == slot;
        }

        internal static int ActiveCallSlot {
            get {
                if (appContacts._phase == appContacts.CallPhase.Idle) {
                    return -1;
                }
                return appContacts._activeSlot;
            }
        }

        public static void EndCall() {
            if (appContacts._phase == appContacts.CallPhase.Idle) {
                return;
            }
            // Unlike FinishHijackedCall this also stops the conversation and writes conversation
            // status 6 before putting the phone back to state 3.
            Function.Call(unchecked((Hash)(-7283683592040298068L)), new InputArgument[0]);
            GlobalVariable.Get(GtaMemory.ConversationRepeatTimerGlobal).Write<int>(0);
            Function.Call(unchecked((Hash)(-2909907021010215238L)), new InputArgument[] {
                    false});
            GlobalVariable.Get(GtaMemory.ConversationStatusGlobal).Write<int>(6);
            GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write<int>(3);
            appContacts.ResetCallState();
        }

        public static void SweepStalePoolSlots() {
            for (int slot = GtaMemory.ContactSlotPoolTop; slot >= 162; slot--) {
                if (!GtaMemory.IsReservedSlot(slot) && !appContacts.IsOwnedSlot(slot)) {
                    if (appContacts.IsOrphanedClaim(slot)) {
                        // A restart zeroed our runtime bookkeeping; the slot itself
                        // still carries the claim and must not stay a dead phone contact.
                        appContacts.ClearSlot(slot);
                    } else if (!appContacts.IsLiveContact(slot) && (!string.IsNullOrEmpty(appContacts.ReadLabel(slot)) || appContacts.ReadSortKey(slot) != 0)) {
                        appContacts.ClearSlot(slot);
                    }
                }
            }
        }

        private static bool IsLiveContact(int slot) {
            // A slot is live only with a non-empty label and at least one owner whose presence
            // flag is 1.
            if (string.IsNullOrEmpty(appContacts.ReadLabel(slot))) {
                return false;
            }
            for (int owner = 0; owner < 5; owner++) {
                if (appContacts.ReadPresence(slot, owner) == 1) {
                    return true;
                }
            }
            return false;
        }

        private static int ReadPresence(int slot, int owner) {
            // Presence flags for the five owners follow the field at offset 12, one per owner.
            return GlobalVariable.Get(GtaMemory.CharSheetField(slot, 12) + 1 + owner).Read<int>();
        }

        public static string GetContactName(int slot) {
            ContactInfo info;
            if (appContacts.TryGetInfo(slot, out info)) {
                return info.CustomText;
            }
            // An unknown virtual id has no char sheet entry, so a blank name is returned instead
            // of reading the pool.
            if (appContacts.IsVirtualContact(slot)) {
                return "";
            }
            return appContacts.ReadLabel(slot);
        }

        public static string GetContactIcon(int slot) {
            ContactInfo info;
            if (appContacts.TryGetInfo(slot, out info)) {
                return info.IconTxd;
            }
            if (appContacts.IsVirtualContact(slot)) {
                return "CHAR_DEFAULT";
            }
            string fromSheet = appContacts.ReadIcon(slot);
            if (!string.IsNullOrEmpty(fromSheet)) {
                return fromSheet;
            }
            return "CHAR_DEFAULT";
        }

        private static string ReadIcon(int slot) {
            return appContacts.ReadCharSheetString(slot, 7, 32);
        }

        private static string ReadLabel(int slot) {
            return appContacts.ReadCharSheetString(slot, 3, 16);
        }

        private static string ReadCharSheetString(int slot, int fieldOffset, int capacity) {
            IntPtr global = GlobalVariable.Get(GtaMemory.CharSheetField(slot, fieldOffset)).MemoryAddress;
            if (global == IntPtr.Zero) {
                return "";
            }
            // Reads at most the field capacity and cuts at the first terminator.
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

        private static void ClearSlot(int slot) {
            appContacts.WriteIdentity(slot, "", "");
            appContacts.WriteSortKey(slot, 0);
            appContacts.WriteClaimMarker(slot, 0);
            for (int i = 0; i < 5; i++) {
                appContacts.SetPresenceForOwner(slot, i, false);
            }
        }

        private static void WriteClaimMarker(int slot, int value) {
            GlobalVariable.Get(GtaMemory.CharSheetField(slot, 2)).Write<int>(value);
        }

        private static bool HasClaimMarker(int slot) {
            return GlobalVariable.Get(GtaMemory.CharSheetField(slot, 2)).Read<int>() == 1766224386;
        }

        private static bool IsOrphanedClaim(int slot) {
            return appContacts.HasClaimMarker(slot) && !appContacts.IsOwnedSlot(slot);
        }

        private static void PickUp() {
            // The busy check happens only when the ring ends, so SetBusy during dialing still
            // takes effect.
            if (appContacts._busySlots.Contains(appContacts._activeSlot)) {
                appContacts.ReportBusy();
                return;
            }
            appContacts.Connect();
        }

        private static void ReportBusy() {
            appContacts.StopRingSound();
            appContacts.DrawCallScreen(appContacts._activeSlot, "CELL_220");
            appContacts._busySoundId = Function.Call<int>(unchecked((Hash)(4828851653567843141L)), new InputArgument[0]);
            Function.Call((Hash)7477453855356397301L, new InputArgument[] {
                    appContacts._busySoundId, "Remote_Engaged", "Phone_SoundSet_Default", true});
            appContacts._busyEndsAtGameTime = Game.GameTime + 5000;
            appContacts._phase = appContacts.CallPhase.Busy;
        }

        private static void Connect() {
            appContacts.StopRingSound();
            appContacts.DrawCallScreen(appContacts._activeSlot, "CELL_219");
            appContacts._phase = appContacts.CallPhase.Connected;
            appContacts._justConnectedFlag = true;
            appContacts._justConnectedSlot = appContacts._activeSlot;
        }

        private static void DrawCallScreen(int slot, string statusGxtLabel) {
            int handle = GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            if (handle == 0) {
                return;
            }
            ContactInfo info;
            if (!appContacts.TryGetInfo(slot, out info)) {
                return;
            }
            Function.Call(unchecked((Hash)(-656248923347195570L)), handle, "SET_DATA_SLOT_EMPTY");
            Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                    4});
            Function.Call(unchecked((Hash)(-4145164815407030701L)));
            Function.Call(unchecked((Hash)(-656248923347195570L)), handle, "SET_DATA_SLOT");
            Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                    4});
            Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                    0});
            Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                    3});
            appContacts.PushScaleformLabel("CELL_2000", info.CustomText);
            appContacts.PushScaleformLabel("CELL_2000", info.IconTxd);
            appContacts.PushScaleformLabel(statusGxtLabel);
            appContacts.PushScaleformLabel("CELL_2000", info.CustomText);
            Function.Call(unchecked((Hash)(-4145164815407030701L)));
            Function.Call(unchecked((Hash)(-656248923347195570L)), handle, "DISPLAY_VIEW");
            Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                    4});
            Function.Call(unchecked((Hash)(-4145164815407030701L)));
            appContacts.DrawSoftKey(handle, 1, false, 1);
            appContacts.DrawSoftKey(handle, 2, false, 1);
            appContacts.DrawSoftKey(handle, 3, true, 6);
        }

        private static void DrawSoftKey(int scaleform, int button, bool visible, int label) {
            Function.Call(unchecked((Hash)(-656248923347195570L)), scaleform, "SET_SOFT_KEYS");
            Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                    button});
            Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                    visible ? 1 : 0});
            Function.Call(unchecked((Hash)(-4336821193739516250L)), new InputArgument[] {
                    label});
            Function.Call(unchecked((Hash)(-4145164815407030701L)));
        }

        private static void PushScaleformLabel(string gxtLabel, string customText=null) {
            Function.Call(unchecked((Hash)(-9208871647656321451L)), new InputArgument[] {
                    gxtLabel});
            if (!string.IsNullOrEmpty(customText)) {
                Function.Call((Hash)7789129354908300458L, new InputArgument[] {
                        customText});
            }
            Function.Call((Hash)3904107679495919961L);
        }

        private static void PushScaleformLabel(string gxtLabel) {
            Function.Call(unchecked((Hash)(-9208871647656321451L)), new InputArgument[] {
                    gxtLabel});
            Function.Call((Hash)3904107679495919961L);
        }

        private static void StartRingSound() {
            appContacts.StopRingSound();
            appContacts._ringSoundId = Function.Call<int>(unchecked((Hash)(4828851653567843141L)), new InputArgument[0]);
            Function.Call((Hash)7477453855356397301L, new InputArgument[] {
                    appContacts._ringSoundId, "Dial_and_Remote_Ring", appContacts.GetPhoneSoundSet(), true});
        }

        private static void MaintainRingSound() {
            if (appContacts._ringSoundId == -1) {
                return;
            }
            // When the dial tone finishes, the remote ring is started on the same sound id, so the
            // ring continues until the call connects.
            if (Function.Call<bool>(unchecked((Hash)(-234804619577095963L)), new InputArgument[] {
                        appContacts._ringSoundId})) {
                Function.Call((Hash)7477453855356397301L, new InputArgument[] {
                        appContacts._ringSoundId, "Remote_Ring", appContacts.GetPhoneSoundSet(), true});
            }
        }

        private static void StopRingSound() {
            if (appContacts._ringSoundId == -1) {
                return;
            }
            Function.Call(unchecked((Hash)(-6651601026601448523L)), new InputArgument[] {
                    appContacts._ringSoundId});
            Function.Call((Hash)3837005861822892282L, new InputArgument[] {
                    appContacts._ringSoundId});
            appContacts._ringSoundId = -1;
        }

        private static string GetPhoneSoundSet() {
            // The ring set follows the player's model, with the default set for any other model.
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

        private static void ResetCallState() {
            appContacts.StopRingSound();
            appContacts.LowerPhoneFromEar();
            if (appContacts._busySoundId != -1) {
                Function.Call(unchecked((Hash)(-6651601026601448523L)), new InputArgument[] {
                        appContacts._busySoundId});
                Function.Call((Hash)3837005861822892282L, new InputArgument[] {
                        appContacts._busySoundId});
                appContacts._busySoundId = -1;
            }
            // Call state is reset after sounds are stopped and the phone lowered, so no sound id
            // is left playing unowned.
            appContacts._phase = appContacts.CallPhase.Idle;
            appContacts._activeSlot = -1;
            appContacts._justConnectedFlag = false;
            appContacts._justConnectedSlot = -1;
        }

        private static int Owner {
            get {
                return GlobalVariable.Get(GtaMemory.PhoneOwnerIndex).Read<int>();
            }
        }

        // =============================================================
        // GTA char sheet programming
        // =============================================================
        private static void SetPresenceForOwner(int slot, int owner, bool listed) {
            if (owner < 0 || owner >= 5) {
                return;
            }
            // Both presence tables, after offsets 12 and 24, are written together, indexed by
            // owner.
            GlobalVariable.Get(GtaMemory.CharSheetField(slot, 12) + 1 + owner).Write<int>(listed ? 1 : 0);
            GlobalVariable.Get(GtaMemory.CharSheetField(slot, 24) + 1 + owner).Write<int>(listed ? 1 : 0);
        }

        private static void WriteIdentity(int slot, string nameText, string iconLabel) {
            GlobalVariable.Get(GtaMemory.CharSheetField(slot, 3)).WriteString(nameText, 16);
            GlobalVariable.Get(GtaMemory.CharSheetField(slot, 7)).WriteString(iconLabel, 32);
        }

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

            public int OnlyOwner;
        }
    }
}
