/*
 * Turns an email string id into its text label, such as 7 into "EMSTR_7", and looks up that
 * label's localized text.
 */
using GTA;

namespace iFruitJailbreak
{
    internal static class EmailStr
    {
        internal static string Label(int id)
        {
            return id <= -1 ? "FAIL" : "EMSTR_" + id;
        }

        internal static string Text(int id)
        {
            if (id < 0)
            {
                return "";
            }
            return Game.GetLocalizedString(Label(id)) ?? "";
        }
    }
}
