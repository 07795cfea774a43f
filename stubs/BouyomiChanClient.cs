// Stand-in for BouyomiChan (棒読みちゃん), the Windows text-to-speech program whose client
// FNF.Utility.BouyomiChanClient is; it can't be had here. Only the members Form1 calls:
// AddTalkTask prints the text to standard output, and NowPlaying stays true for a time
// that grows with the text's length, as speech would. Once Dispose has closed its connection,
// both throw RemotingException, as the real client does when it can't reach BouyomiChan.
using System;
using System.Runtime.Remoting;

namespace FNF.Utility
{
    public class BouyomiChanClient : IDisposable
    {
        private const int MillisecondsPerChar = 60;
        private DateTime speakingUntil = DateTime.MinValue;
        private volatile bool closed;

        public void AddTalkTask(string text)
        {
            if (closed) throw new RemotingException("BouyomiChan is not connected");
            Console.WriteLine("BouyomiChan: " + text);
            speakingUntil = DateTime.Now.AddMilliseconds(MillisecondsPerChar * text.Length);
        }

        public bool NowPlaying
        {
            get
            {
                if (closed) throw new RemotingException("BouyomiChan is not connected");
                return DateTime.Now < speakingUntil;
            }
        }

        public void Dispose()
        {
            closed = true;
        }
    }
}
