// Stand-in for BouyomiChan (棒読みちゃん), the Windows text-to-speech program whose client
// FNF.Utility.BouyomiChanClient is; it can't be had here. Only the members Form1 calls:
// AddTalkTask prints the text to standard output, and NowPlaying stays true for a time
// that grows with the text's length, as speech would.
using System;

namespace FNF.Utility
{
    public class BouyomiChanClient : IDisposable
    {
        private const int MillisecondsPerChar = 60;
        private DateTime speakingUntil = DateTime.MinValue;

        public void AddTalkTask(string text)
        {
            Console.WriteLine("BouyomiChan: " + text);
            speakingUntil = DateTime.Now.AddMilliseconds(MillisecondsPerChar * text.Length);
        }

        public bool NowPlaying
        {
            get { return DateTime.Now < speakingUntil; }
        }

        public void Dispose()
        {
        }
    }
}
