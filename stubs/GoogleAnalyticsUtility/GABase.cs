// Stand-in for the analytics service client (GoogleAnalyticsUtility): nothing is sent anywhere;
// it only remembers the last view, which the dashboard reads back as LastView.
using System;

namespace GoogleAnalyticsUtility
{
    public class GAEventCommandParam
    {
    }

    public class GABase
    {
        public string LastView { get; private set; }

        public void SendView(string view)
        {
            LastView = view;
        }

        public void SendEvent(string category, string action, string label, int value)
        {
        }

        public void SetCustomDimension(int index, string value)
        {
        }

        public void SendTiming(TimeSpan timing, string category, string variable, string label)
        {
        }

        public void SetStartSession(bool start)
        {
        }

        public void SetEndSession(bool end)
        {
        }
    }
}
