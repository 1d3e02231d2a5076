// Stand-in for the Microsoft Advertising SDK's Microsoft.Advertising.AdErrorEventArgs: the
// arguments of an ad's error event.
using System;

namespace Microsoft.Advertising
{
    public class AdErrorEventArgs : EventArgs
    {
    }
}
