using System;
using System.Collections.Generic;
using System.IO;

namespace RugrSetup
{
    /// <summary>One GTA V install on this machine.</summary>
    sealed class GameCopy
    {
        public string Folder;
        public string Store;
        /// <summary>The game's own file version; null when the exe carries none.</summary>
        public Version Version;
        public bool Enhanced;
        /// <summary>What RUGR's manifest says is installed: null for none, "" for an install that kept no record.</summary>
        public string RugrVersion;

        public string Exe { get { return Path.Combine(Folder, Enhanced ? "GTA5_Enhanced.exe" : "GTA5.exe"); } }
    }

    enum PartState { None, Working, Done, Warning, Failed }

    enum Page { Welcome, Working, Done, Folder, Error, ConfirmRemove }

    enum Job { Install, Remove }

    /// <summary>Everything a screen shows.</summary>
    sealed class Model
    {
        public string Version = "0.1.0";
        public readonly List<GameCopy> Games = new List<GameCopy>();
        public int Selected;
        public Page Page;
        public Job Job;
        public List<Part> Parts = new List<Part>();
        public float Progress;
        /// <summary>Where the moving highlight on the progress bar is, 0 to 1.</summary>
        public float Shimmer;
        public string ProgressText = "";
        public List<string> Notes = new List<string>();
        public string Error = "";
        public string ErrorUrl;
        public string ErrorLink;

        public GameCopy Game { get { return Selected >= 0 && Selected < Games.Count ? Games[Selected] : null; } }
    }

    /// <summary>What the screens' buttons and links do.</summary>
    interface IActions
    {
        void Install();
        void Change();
        void Use();
        void Back();
        void Select(int index);
        void Browse();
        void AskRemove();
        void Retry();
        void Open(string url);
        void Close();
        void Minimize();
    }

    /// <summary>How a running job tells the screen where it is.</summary>
    interface IReport
    {
        void Progress(float fraction, string text);
        void Part(Part part, PartState state, string detail);
    }
}
