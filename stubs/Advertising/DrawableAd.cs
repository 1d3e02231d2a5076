// Stand-in for the Microsoft Advertising SDK's Microsoft.Advertising.Mobile.Xna.DrawableAd: it
// never has an ad to show, so each request (its creation and every Refresh) ends in
// ErrorOccurred, which lets the game fall back to its other ad mode.
using System;

namespace Microsoft.Advertising.Mobile.Xna
{
    public class DrawableAd
    {
        private bool _requested = true;

        internal DrawableAd()
        {
        }

        public event EventHandler AdRefreshed;

        public event EventHandler<AdErrorEventArgs> ErrorOccurred;

        public bool BorderEnabled { get; set; }

        public bool DropShadowEnabled { get; set; }

        public void Refresh()
        {
            _requested = true;
        }

        internal void ReportIfRequested()
        {
            if (!_requested)
                return;
            _requested = false;
            Console.WriteLine("DrawableAd: no ad can be served here");
            if (ErrorOccurred != null)
                ErrorOccurred(this, new AdErrorEventArgs());
        }
    }
}
