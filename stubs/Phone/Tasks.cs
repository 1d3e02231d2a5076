// Stand-in for the phone's Microsoft.Phone.Tasks launchers (web browser, marketplace page):
// there is no phone shell here, so each task prints what it would open.
using System;

namespace Microsoft.Phone.Tasks
{
    public class WebBrowserTask
    {
        public string URL { get; set; }

        public void Show()
        {
            Console.WriteLine("WebBrowserTask: would open " + URL);
        }
    }

    public class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }

        public void Show()
        {
            Console.WriteLine("MarketplaceDetailTask: would open marketplace item " + ContentIdentifier);
        }
    }
}
