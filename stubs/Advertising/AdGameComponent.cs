// Stand-in for the Microsoft Advertising SDK's Microsoft.Advertising.Mobile.Xna.AdGameComponent:
// there is no ad service here, so it serves no ad and makes no network call; every ad it creates
// reports, on the component's next update, that no ad can be served.
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Microsoft.Advertising.Mobile.Xna
{
    public class AdGameComponent : DrawableGameComponent
    {
        private readonly List<DrawableAd> _ads = new List<DrawableAd>();

        private AdGameComponent(Game game)
            : base(game)
        {
        }

        public static AdGameComponent Current { get; private set; }

        public static void Initialize(Game game, string applicationId)
        {
            Current = new AdGameComponent(game);
        }

        public DrawableAd CreateAd(string adUnitId, Rectangle displayRectangle, bool autoRotate)
        {
            DrawableAd ad = new DrawableAd();
            _ads.Add(ad);
            return ad;
        }

        public override void Update(GameTime gameTime)
        {
            foreach (DrawableAd ad in _ads)
            {
                ad.ReportIfRequested();
            }
            base.Update(gameTime);
        }
    }
}
