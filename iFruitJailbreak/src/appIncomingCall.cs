/*
 * Fakes incoming phone calls from contacts by writing the game's call globals, then tracks each
 * call through ringing, connected and idle. StartCall prepares the globals and begins ringing.
 * Update must run every tick: it reads the game's incoming-call flag and phone state, moves
 * between phases, redraws the call screen and applies the ring timeout. Outcomes are reported per
 * slot through one-shot JustAnswered, JustDeclined and JustMissed checks. Callers come either from
 * RegisterCaller, which creates its own contacts through appContacts, or from existing contacts
 * that are adopted for a single call and forgotten when it ends; only one call runs at a time.
 */
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace iFruitJailbreak
{
    public static class appIncomingCall
    {
        private enum CallPhase
        {
            Idle,
            Ringing,
            Connected,
        }

        /// <summary>
        /// OwnsSlot separates contacts this class created, which RemoveCaller deletes from
        /// appContacts, from adopted contacts, which are only dropped from _callers.
        /// </summary>
        private class CallerInfo
        {
            public string DisplayName;
            public string IconTxd;
            public bool OwnsSlot;
        }

        /// <summary>
        /// Keyed by appContacts slot; entries for adopted contacts last only while their call does.
        /// </summary>
        private static readonly Dictionary<int, CallerInfo> _callers = new Dictionary<int, CallerInfo>();
        private static CallPhase _phase = CallPhase.Idle;
        /// <summary>
        /// -1 whenever _phase is Idle.
        /// </summary>
        private static int _activeSlot = -1;
        /// <summary>
        /// Each one-shot flag has a matching slot, so only a query for that slot consumes it; a
        /// newer outcome of the same kind overwrites both.
        /// </summary>
        private static int _justAnsweredSlot = -1;
        private static int _justDeclinedSlot = -1;
        private static int _justMissedSlot = -1;
        private static int _ringUntilGameTime;
        private static bool _justAnsweredFlag;
        private static bool _justDeclinedFlag;
        private static bool _justMissedFlag;

        /// <summary>
        /// StartCall raises values below 1000 to 1000, so 500 still rings for one second.
        /// </summary>
        public static int RingTimeMs = 15000;
        /// <summary>
        /// When false, a ringing call lasts until the game's flag or phone state changes.
        /// </summary>
        public static bool MissedCallTimeout = true;

        /// <summary>
        /// Throws for an empty name or an icon name over 31 characters. The returned contact slot
        /// gets a fresh caller entry that owns the slot, replacing any earlier entry.
        /// </summary>
        public static int RegisterCaller(string displayName, string icon = "CHAR_DEFAULT")
        {
            if (string.IsNullOrEmpty(displayName))
            {
                throw new System.ArgumentException("displayName cannot be empty.", nameof(displayName));
            }
            if (icon.Length > 31)
            {
                throw new System.ArgumentException(
                    "icon is longer than 31 chars and cannot fit into the char sheet picture field.",
                    nameof(icon));
            }

            int slot = appContacts.AddContact(displayName, icon, true, -1, false);
            _callers[slot] = new CallerInfo
            {
                DisplayName = displayName,
                IconTxd = icon,
                OwnsSlot = true,
            };
            return slot;
        }

        /// <summary>
        /// Unknown slots are ignored. A call on this slot is ended first, and the contact itself is
        /// removed only if this class created it.
        /// </summary>
        public static void RemoveCaller(int slot)
        {
            if (!_callers.TryGetValue(slot, out CallerInfo info))
            {
                return;
            }
            if (_activeSlot == slot)
            {
                EndCall();
            }
            _callers.Remove(slot);
            if (info.OwnsSlot)
            {
                appContacts.RemoveContact(slot);
            }
        }

        /// <summary>
        /// Returns false when a call is already in progress, when the slot is neither registered
        /// nor an existing contact, when CanStartCall refuses, or when appContacts has no call
        /// index for the slot. An adoption made along the way is undone on every failure path.
        /// </summary>
        public static bool StartCall(int slot)
        {
            if (_phase != CallPhase.Idle)
            {
                return false;
            }
            if (!_callers.ContainsKey(slot) && !TryAdoptContactSlot(slot))
            {
                return false;
            }
            if (!CanStartCall())
            {
                DiscardAdoptedSlot(slot);
                return false;
            }

            int callIndex = appContacts.CallSlotFor(slot);
            if (callIndex < 0)
            {
                DiscardAdoptedSlot(slot);
                return false;
            }

            // Update and FinishCall later read and reset these same globals, so they must all be
            // set before the phase becomes Ringing.
            GlobalVariable.Get(GtaMemory.ContactInvolvedInCallGlobal).Write(callIndex);
            GlobalVariable.Get(GtaMemory.IncomingCallFlagGlobal).Write(1);
            GlobalVariable.Get(GtaMemory.PhoneOpenIntoCallGlobal).Write(1);
            GlobalVariable.Get(GtaMemory.PhoneOpenIntoCallAltGlobal).Write(1);
            GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write(4);

            _activeSlot = slot;
            _phase = CallPhase.Ringing;
            // For example, at game time 120000 with the default 15000 the call counts as missed
            // from 135000.
            _ringUntilGameTime = Game.GameTime + System.Math.Max(RingTimeMs, 1000);
            return true;
        }

        /// <summary>
        /// Refuses while this class or the game already has a call, while the incoming-call flag is
        /// set, while the phone state is 4 or higher, while the player ped is missing or dead, or
        /// during a cutscene.
        /// </summary>
        public static bool CanStartCall()
        {
            if (_phase != CallPhase.Idle)
            {
                return false;
            }
            if (Function.Call<bool>(Hash.IS_MOBILE_PHONE_CALL_ONGOING))
            {
                return false;
            }
            if (GlobalVariable.Get(GtaMemory.IncomingCallFlagGlobal).Read<int>() != 0)
            {
                return false;
            }
            if (GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Read<int>() >= 4)
            {
                return false;
            }

            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
            {
                return false;
            }
            return !Function.Call<bool>(Hash.IS_CUTSCENE_PLAYING);
        }

        public static void Update()
        {
            // Runs on every call, even when no call is active.
            AddonCompatCheck.Poll();

            if (_phase == CallPhase.Idle)
            {
                return;
            }

            // Read once, so both phases act on the same value within a single tick.
            int phoneState = GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Read<int>();

            switch (_phase)
            {
                case CallPhase.Ringing:
                    {
                        int flag = GlobalVariable.Get(GtaMemory.IncomingCallFlagGlobal).Read<int>();
                        // 2 means answered; 3, or 0 (the game cleared the 1 written by StartCall),
                        // counts as declined.
                        if (flag == 2)
                        {
                            Answer();
                            return;
                        }
                        if (flag == 3 || flag == 0)
                        {
                            Decline();
                            return;
                        }
                        // Any phone state other than 4 or 9 while ringing is also treated as a
                        // decline.
                        if (phoneState != 9 && phoneState != 4)
                        {
                            Decline();
                            return;
                        }
                        // The screen is drawn only in state 9, the same state Answer forces.
                        if (phoneState == 9)
                        {
                            DrawCallScreen(_activeSlot, "CELL_217");
                        }
                        // Checked only after the flag and state checks above, so an answer in the
                        // same tick wins over a timeout.
                        if (MissedCallTimeout && Game.GameTime >= _ringUntilGameTime)
                        {
                            Miss();
                        }
                        break;
                    }

                case CallPhase.Connected:
                    {
                        // Leaving state 9 ends the call without setting any one-shot flag.
                        if (phoneState != 9)
                        {
                            FinishCall();
                            return;
                        }
                        DrawCallScreen(_activeSlot, "CELL_219");
                        break;
                    }
            }
        }

        public static bool IsRinging(int slot)
        {
            return _phase == CallPhase.Ringing && _activeSlot == slot;
        }

        public static bool IsInCall(int slot)
        {
            return _phase == CallPhase.Connected && _activeSlot == slot;
        }

        /// <summary>
        /// Querying another slot leaves the flag set for the slot it belongs to.
        /// </summary>
        public static bool JustAnswered(int slot)
        {
            if (_justAnsweredFlag && _justAnsweredSlot == slot)
            {
                _justAnsweredFlag = false;
                return true;
            }
            return false;
        }

        public static bool JustDeclined(int slot)
        {
            if (_justDeclinedFlag && _justDeclinedSlot == slot)
            {
                _justDeclinedFlag = false;
                return true;
            }
            return false;
        }

        public static bool JustMissed(int slot)
        {
            if (_justMissedFlag && _justMissedSlot == slot)
            {
                _justMissedFlag = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing when idle. Otherwise it halts the scripted conversation, writes the
        /// conversation globals and finishes the call, without raising a declined or missed flag.
        /// </summary>
        public static void EndCall()
        {
            if (_phase == CallPhase.Idle)
            {
                return;
            }

            Function.Call((Hash)0x9AEB285D1818C9AC);
            GlobalVariable.Get(GtaMemory.ConversationRepeatTimerGlobal).Write(0);
            Function.Call(Hash.STOP_SCRIPTED_CONVERSATION, false);
            GlobalVariable.Get(GtaMemory.ConversationStatusGlobal).Write(6);

            FinishCall();
        }

        /// <summary>
        /// An empty name is taken to mean no contact at this slot. Adopted entries use the
        /// contact's own icon and never own the slot.
        /// </summary>
        private static bool TryAdoptContactSlot(int slot)
        {
            string name = appContacts.GetContactName(slot);
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            _callers[slot] = new CallerInfo
            {
                DisplayName = name,
                IconTxd = appContacts.GetContactIcon(slot),
                OwnsSlot = false,
            };
            return true;
        }

        /// <summary>
        /// Registered callers are kept; only adopted entries are removed.
        /// </summary>
        private static void DiscardAdoptedSlot(int slot)
        {
            if (_callers.TryGetValue(slot, out CallerInfo info) && !info.OwnsSlot)
            {
                _callers.Remove(slot);
            }
        }

        /// <summary>
        /// _activeSlot is kept, because the Connected phase keeps drawing this caller; state 9 is
        /// forced so Update does not finish the call on the next tick.
        /// </summary>
        private static void Answer()
        {
            StopRinging();
            GlobalVariable.Get(GtaMemory.IncomingCallFlagGlobal).Write(0);

            if (GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Read<int>() != 9)
            {
                GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write(9);
            }

            _phase = CallPhase.Connected;
            _justAnsweredFlag = true;
            _justAnsweredSlot = _activeSlot;

            DrawCallScreen(_activeSlot, "CELL_219");
        }

        private static void Decline()
        {
            // Captured before FinishCall resets _activeSlot to -1.
            int slot = _activeSlot;
            FinishCall();
            _justDeclinedFlag = true;
            _justDeclinedSlot = slot;
        }

        private static void Miss()
        {
            int slot = _activeSlot;
            FinishCall();
            _justMissedFlag = true;
            _justMissedSlot = slot;
        }

        /// <summary>
        /// Any phone state above 3 is lowered to 3, so 4 or 9 becomes 3 while 2 stays 2. The phase
        /// is reset before an adopted entry is discarded.
        /// </summary>
        private static void FinishCall()
        {
            StopRinging();
            GlobalVariable.Get(GtaMemory.IncomingCallFlagGlobal).Write(0);

            int phoneState = GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Read<int>();
            if (phoneState > 3)
            {
                GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write(3);
            }

            int finished = _activeSlot;
            _phase = CallPhase.Idle;
            _activeSlot = -1;
            if (finished >= 0)
            {
                DiscardAdoptedSlot(finished);
            }
        }

        /// <summary>
        /// Draws nothing when the scaleform handle is 0 or the slot has no caller entry. Otherwise
        /// data slot 4 is cleared, refilled and shown with DISPLAY_VIEW.
        /// </summary>
        private static void DrawCallScreen(int slot, string statusGxtLabel)
        {
            int movie = GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            if (movie == 0)
            {
                return;
            }
            if (!_callers.TryGetValue(slot, out CallerInfo info))
            {
                return;
            }

            Function.Call(Hash.BEGIN_SCALEFORM_MOVIE_METHOD, movie, "SET_DATA_SLOT_EMPTY");
            Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 4);
            Function.Call(Hash.END_SCALEFORM_MOVIE_METHOD);

            Function.Call(Hash.BEGIN_SCALEFORM_MOVIE_METHOD, movie, "SET_DATA_SLOT");
            Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 4);

            Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 0);
            // 2 goes with the ringing label and 3 with every other label.
            Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT,
                statusGxtLabel == "CELL_217" ? 2 : 3);
            // The display name is sent twice, around the status label, and the icon dictionary
            // name is sent as a text component.
            PushScaleformLabel("CELL_2000", info.DisplayName);
            PushScaleformLabel("CELL_2000", info.IconTxd);
            PushScaleformLabel(statusGxtLabel);
            PushScaleformLabel("CELL_2000", info.DisplayName);

            Function.Call(Hash.END_SCALEFORM_MOVIE_METHOD);
            Function.Call(Hash.BEGIN_SCALEFORM_MOVIE_METHOD, movie, "DISPLAY_VIEW");
            Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 4);
            Function.Call(Hash.END_SCALEFORM_MOVIE_METHOD);
        }

        /// <summary>
        /// With empty customText only the label itself is sent.
        /// </summary>
        private static void PushScaleformLabel(string gxtLabel, string customText = null)
        {
            Function.Call(Hash.BEGIN_TEXT_COMMAND_SCALEFORM_STRING, gxtLabel);
            if (!string.IsNullOrEmpty(customText))
            {
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, customText);
            }
            Function.Call(Hash.END_TEXT_COMMAND_SCALEFORM_STRING);
        }

        private static void PushScaleformLabel(string gxtLabel)
        {
            Function.Call(Hash.BEGIN_TEXT_COMMAND_SCALEFORM_STRING, gxtLabel);
            Function.Call(Hash.END_TEXT_COMMAND_SCALEFORM_STRING);
        }

        /// <summary>
        /// Clears both open-into-call globals. The ringtone is stopped only when the player ped
        /// exists and a ringtone is actually playing.
        /// </summary>
        private static void StopRinging()
        {
            GlobalVariable.Get(GtaMemory.PhoneOpenIntoCallGlobal).Write(0);
            GlobalVariable.Get(GtaMemory.PhoneOpenIntoCallAltGlobal).Write(0);

            Ped player = Game.Player.Character;
            if (player != null && player.Exists()
                && Function.Call<bool>(Hash.IS_PED_RINGTONE_PLAYING, player.Handle))
            {
                Function.Call(Hash.STOP_PED_RINGTONE, player.Handle);
            }
        }
    }
}
