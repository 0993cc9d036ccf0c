using System;

namespace RugrSetup
{
    // One row in the list of the parts RUGR needs.
    internal sealed class Part
    {
        public string Key;
        public string Name;
        public string Credit;
        /// <summary>
        /// Have and Needed are separate flags, so a part can be needed and already present at once.
        /// </summary>
        public bool Have;      // already installed
        public bool Needed;
        public PartState State;
        public string Plan = "";
        public string Detail = "";
    }

    // Something that went wrong, and – where there is one – where to get help.
    internal sealed class SetupError : Exception
    {
        public readonly string Url;
        public readonly string Link;

        /// <summary>
        /// url and link may be left null when there is nowhere to send the user for help.
        /// </summary>
        public SetupError(string message, string url = null, string link = null)
            : base(message)
        {
            Url = url;
            Link = link;
        }
    }
}
