/*
 * The race web daemon held in DAT_Global.RaceDaemon. The program only creates, stops and disposes
 * it; nothing starts it (the settings UseWebDaemon and DaemonRefresh are read nowhere), so it holds
 * no server.
 */
using System;

namespace NORRELIX
{
    public class WebDaemon : IDisposable
    {
        public void Stop() { }

        public void Dispose() { }
    }
}
