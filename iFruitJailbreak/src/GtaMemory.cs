using System;

namespace iFruitJailbreak
{
    /// <summary>
    /// The game's global indices for the running version, each read from its key in
    /// GlobalsDatabase. Arrays follow the script layout: the size sits at the array's own index
    /// and element i starts at index + 1 + i * size.
    /// </summary>
    internal static class GtaMemory
    {
        private static GlobalsDatabase _db;
        private static bool _loaded;

        // Loaded on first use. A database that cannot be had leaves every part unsupported, and
        // its message is shown once.
        private static GlobalsDatabase Db
        {
            get
            {
                if (!_loaded)
                {
                    _loaded = true;
                    try { _db = GlobalsDatabase.Load(); }
                    catch (GlobalsVersionException ex) { AddonCompatCheck.Notify(ex.Message); }
                }
                return _db;
            }
        }

        private static int Get(string key)
        {
            if (Db == null)
            {
                throw new GlobalsVersionException("iFruit Jailbreak: no global-index database is loaded, so '" + key + "' is unknown.");
            }
            return Db.Get(key);
        }

        private static bool Has(params string[] keys)
        {
            if (Db == null) return false;
            foreach (string key in keys)
            {
                if (Db.GetOptional(key, int.MinValue) == int.MinValue) return false;
            }
            return true;
        }

        /// <summary>The version's section has the app-grid record and what the grid code reads.</summary>
        internal static bool AppsSupported
        {
            get
            {
                return Has("PhoneStateGlobal", "PhoneScaleformHandleGlobal", "SelectedAppGlobal", "CellphoneFlagsGlobal",
                    "AppGridPageGlobal", "AppGridSelectionGlobal", "AppSlotArray", "AppSlotSize", "AppGridMapArray", "AppGridUsedArray");
            }
        }

        /// <summary>The version's section has the dialled number record and what the call code reads.</summary>
        internal static bool DialerSupported
        {
            get
            {
                return Has("DialedNumberArray", "PhoneStateGlobal", "ContactInvolvedInCallGlobal", "PhoneOwnerIndex",
                    "PhoneScaleformHandleGlobal", "ConversationRepeatTimerGlobal", "ConversationStatusGlobal");
            }
        }

        internal static int PhoneStateGlobal { get { return Get("PhoneStateGlobal"); } }
        internal static int ContactInvolvedInCallGlobal { get { return Get("ContactInvolvedInCallGlobal"); } }
        internal static int ConversationRepeatTimerGlobal { get { return Get("ConversationRepeatTimerGlobal"); } }
        internal static int ConversationStatusGlobal { get { return Get("ConversationStatusGlobal"); } }
        internal static int PhoneScaleformHandleGlobal { get { return Get("PhoneScaleformHandleGlobal"); } }
        internal static int PhoneOwnerIndex { get { return Get("PhoneOwnerIndex"); } }
        internal static int SelectedAppGlobal { get { return Get("SelectedAppGlobal"); } }
        internal static int CellphoneFlagsGlobal { get { return Get("CellphoneFlagsGlobal"); } }
        internal static int CellphoneFlags2Global { get { return Get("CellphoneFlags2Global"); } }
        internal static int AppGridPageGlobal { get { return Get("AppGridPageGlobal"); } }
        internal static int AppGridSelectionGlobal { get { return Get("AppGridSelectionGlobal"); } }
        internal static int IncomingCallFlagGlobal { get { return Get("IncomingCallFlagGlobal"); } }
        internal static int PhoneOpenIntoCallGlobal { get { return Get("PhoneOpenIntoCallGlobal"); } }
        internal static int PhoneOpenIntoCallAltGlobal { get { return Get("PhoneOpenIntoCallAltGlobal"); } }
        internal static int PhoneInputDebounceGlobal { get { return Get("PhoneInputDebounceGlobal"); } }
        internal static int PrologueGlobal { get { return Get("PrologueGlobal"); } }
        internal static int PhoneListUpControlGlobal { get { return Get("PhoneListUpControlGlobal"); } }
        internal static int PhoneListDownControlGlobal { get { return Get("PhoneListDownControlGlobal"); } }
        internal static int PhoneListPageUpControlGlobal { get { return Get("PhoneListPageUpControlGlobal"); } }
        internal static int PhoneListPageDownControlGlobal { get { return Get("PhoneListPageDownControlGlobal"); } }
        internal static int PhoneSelectControlGlobal { get { return Get("PhoneSelectControlGlobal"); } }

        /// <summary>-1 on versions without a call lock.</summary>
        internal static int CallLockContactGlobal { get { return Db == null ? -1 : Db.GetOptional("CallLockContactGlobal", -1); } }

        internal static int ContactListRowCount { get { return Get("ContactListRowCount"); } }
        internal static int ContactListRowSentinel { get { return Get("ContactListRowSentinel"); } }
        internal static int ContactSlotPoolTop { get { return Get("ContactSlotPoolTop"); } }

        internal static int AppSlotField(int slot, int field)
        {
            return Element("AppSlotArray", slot, Get("AppSlotSize")) + field;
        }

        internal static int AppGridMap(int cell) { return Element("AppGridMapArray", cell, 1); }
        internal static int AppGridUsed(int cell) { return Element("AppGridUsedArray", cell, 1); }

        internal static int CharSheetField(int slot, int field)
        {
            return Element("CharSheetArray", slot, Get("CharSheetSize")) + field;
        }

        internal static int ContactListRow(int row) { return Element("ContactListArray", row, 1); }

        /// <summary>One owner's dialled number, a 16-byte text over two globals.</summary>
        internal static int DialedNumberField(int owner) { return Element("DialedNumberArray", owner, 2); }

        /// <summary>A message slot's field; the slots are the TextMessageArray record.</summary>
        internal static int TextMessageField(int slot, int field)
        {
            return Element("TextMessageArray", slot, Get("TextMessageSize")) + field;
        }

        internal static int TextMessageSlotCount { get { return Get("TextMessageSlotCount"); } }

        /// <summary>Slots of the contact pool the game keeps for itself, ReservedSlotFirst to ReservedSlotLast.</summary>
        internal static bool IsReservedSlot(int slot)
        {
            return slot >= Db.GetOptional("ReservedSlotFirst", int.MaxValue) && slot <= Db.GetOptional("ReservedSlotLast", int.MinValue);
        }

        private static int Element(string arrayKey, int index, int size)
        {
            return Get(arrayKey) + 1 + index * size;
        }
    }
}
