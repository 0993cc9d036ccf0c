using System;
using System.Windows.Forms;
using GTA;
using GTA.UI;
using iFruitJailbreak;

namespace iFruitExample
{
    /// <summary>
    /// Uses each part of the library from a key: F5 apps, F6 a number, F7 contacts, F8 an incoming
    /// call, F9 a long text, F11 describes the grid.
    /// </summary>
    public class ExampleScript : Script
    {
        PhoneApp _maps, _notes;
        int _pizza = -1, _caller = -1;
        int[] _contacts = new int[0];

        public ExampleScript()
        {
            Tick += OnTick;
            KeyDown += OnKeyDown;
            Aborted += (sender, e) => { appHome.Shutdown(); GxtInject.RestoreAll(); };
        }

        void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (!appHome.Supported) return;
            switch (e.KeyCode)
            {
                case Keys.F5:
                    _maps = appHome.RegisterApp("Maps", PhoneIcon.Trackify);
                    _maps.Menu.AddItem("Rename to Atlas");
                    _maps.Menu.AddItem("Move to cell 8");
                    _maps.Menu.AddItem("Hide Notes");
                    _notes = appHome.RegisterIcon("Notes", PhoneIcon.Save);
                    Show("apps in slots " + _maps.Slot + " and " + _notes.Slot);
                    break;
                case Keys.F6:
                    _pizza = appDialer.RegisterNumber("555-0100", "Pizza");
                    Show("dial 555-0100");
                    break;
                case Keys.F7:
                    _contacts = new int[9];
                    for (int i = 0; i < _contacts.Length; i++) _contacts[i] = appContacts.AddContact("Friend " + (i + 1));
                    Show("contacts " + string.Join(" ", _contacts));
                    break;
                case Keys.F8:
                    if (_caller < 0) _caller = appIncomingCall.RegisterCaller("Lamar", ContactIcon.Lamar);
                    Show(appIncomingCall.StartCall(_caller) ? "Lamar is calling" : "Lamar can't call now");
                    break;
                case Keys.F9:
                    int slot = GxtInject.SendLong("A long message: " + new string('x', 180) + " - end.", MailSender.Lester);
                    Show(slot < 0 ? "no free message slot" : "long text in slot " + slot);
                    break;
                case Keys.F11:
                    Show(appHome.DescribeGrid(1));
                    break;
            }
        }

        void OnTick(object sender, EventArgs e)
        {
            if (!appHome.Supported) return;
            appHome.Update();
            appDialer.Update();
            appContacts.Update();
            appIncomingCall.Update();

            if (_maps != null && _maps.JustOpened()) Show("Maps opened");
            if (_maps != null && _maps.Menu.JustSelected(out int row))
            {
                if (row == 0) _maps.Rename("Atlas");
                else if (row == 1) _maps.MoveTo(8);
                else _notes.SetVisible(false);
                Show("did " + _maps.Menu.Items[row].Text);
            }
            if (appDialer.JustDialed(_pizza)) Show("dialing Pizza");
            if (appDialer.JustConnected(_pizza)) Show("Pizza answered");
            foreach (int contact in _contacts)
            {
                if (appContacts.JustConnected(contact)) Show(appContacts.GetContactName(contact) + " answered");
            }
            if (appIncomingCall.JustAnswered(_caller)) Show("answered Lamar");
            if (appIncomingCall.JustDeclined(_caller)) Show("declined Lamar");
            if (appIncomingCall.JustMissed(_caller)) Show("missed Lamar");
        }

        static void Show(string text)
        {
            Notification.Show("example: " + text);
        }
    }
}
