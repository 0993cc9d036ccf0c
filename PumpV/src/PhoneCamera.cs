/*
 * Runs the in-game phone camera for one session: Open turns the cell camera on, Tick runs each
 * frame, and Close turns it off and disposes both Scaleform movies. Tick hides the HUD every
 * frame. When overlays are requested, it sets up the viewfinder and button hints once, mattes the
 * sides and draws the movies. _movieReady is shared by Tick and CloseShutter, so a shutter call is
 * ignored until setup has run.
 */
using GTA;
using GTA.Native;
using GTA.UI;

namespace PumpV
{
    // The phone's camera: turns the cell camera on and off, draws the
    // viewfinder and its button hints, and mattes the sides of the square
    // frame.
    internal sealed class PhoneCamera
    {
        private readonly Scaleform _viewfinder = new Scaleform("camera_gallery");
        private readonly Scaleform _buttons = new Scaleform("instructional_buttons");
        private bool _movieReady;
        private bool _selfie;

        public void Open()
        {
            Function.Call(Hash.CELL_CAM_ACTIVATE, true, true);
        }

        public void Tick(bool overlays)
        {
            Function.Call(Hash.HIDE_HUD_AND_RADAR_THIS_FRAME);

            if (!overlays)
            {
                return;
            }
            // Setup runs on the first frame both movies report loaded; until then only the side
            // matte is drawn.
            if (!_movieReady && _viewfinder.IsLoaded && _buttons.IsLoaded)
            {
                _movieReady = true;
                SetUpMovies();
            }
            CoverOutsideSquare();
            if (!_movieReady)
            {
                return;
            }
            _viewfinder.Render2D();
            _buttons.Render2D();
        }

        public void ToggleSelfie()
        {
            _selfie = !_selfie;
            Function.Call(Hash.CELL_CAM_ACTIVATE_SELFIE_MODE, _selfie);
        }

        public void CloseShutter()
        {
            if (_movieReady) _viewfinder.CallFunction("CLOSE_SHUTTER");
        }

        public void Close()
        {
            // Selfie mode is turned off only if ToggleSelfie left it on.
            if (_selfie) Function.Call(Hash.CELL_CAM_ACTIVATE_SELFIE_MODE, false);
            Function.Call(Hash.CELL_CAM_ACTIVATE, false, false);
            _viewfinder.Dispose();
            _buttons.Dispose();
        }

        private void SetUpMovies()
        {
            _viewfinder.CallFunction("SHOW_PHOTO_FRAME", 1f);
            _viewfinder.CallFunction("SHOW_REMAINING_PHOTOS", 0f);
            _viewfinder.CallFunction("OPEN_SHUTTER");
            _buttons.CallFunction("CLEAR_ALL");
            _buttons.CallFunction("SET_DATA_SLOT", 0, "t_Esc", "Cancel");
            _buttons.CallFunction("SET_DATA_SLOT", 1, "t_Up", "Selfie");
            _buttons.CallFunction("SET_DATA_SLOT", 2, "t_Enter", "Take photo");
            _buttons.CallFunction("DRAW_INSTRUCTIONAL_BUTTONS", 0f);
        }

        // A square frame narrower than the window: matte the sides out.
        private static void CoverOutsideSquare()
        {
            // On a 16:9 screen the aspect ratio is about 1.778, so width is about 0.5625 and side
            // about 0.219. That gives two opaque black bars centred at about 0.109 and 0.891, each
            // spanning the full height. With an aspect ratio of 1 or less, width is 1 or more and
            // nothing is drawn.
            float width = 1f / Screen.AspectRatio;
            if (width >= 1f) return;
            float side = (1f - width) / 2f;
            Function.Call(Hash.DRAW_RECT, side / 2f, 0.5f, side, 1f, 0, 0, 0, 255, false);
            Function.Call(Hash.DRAW_RECT, 1f - side / 2f, 0.5f, side, 1f, 0, 0, 0, 255, false);
        }
    }
}
