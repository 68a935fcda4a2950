/*
 * Watches one engine and disposes it once its TagDateTime is further than a configured number of
 * minutes from the current time. The constructor registers the instance in Divers.allEngineClosers
 * and starts a timer that fires at once and then every minute. Stop, or the engine's own Disposed
 * event, removes that registration and disposes the timer. The shuttingDown flag, set under _lock,
 * makes a tick that arrives after Stop skip the engine check.
 */
using MercatorUi;
using MercatorUi.Interfaces;
using PenguinServerMercatorInstance;
using System;
using System.Collections.Generic;
using System.Threading;

namespace MercatorPenguinServer.MultiMain
{
	internal class EngineCloser
	{
        internal delegate void GenericDelegateVoid1String(string s);
        private Timer timer;
		private IEngine engine;
		private TimeSpan ts;
        private GenericDelegateVoid1String log;
        private bool shuttingDown = false;
        private readonly object _lock = new object();
		internal EngineCloser(IEngine engine, int autoCloseBillingEngine, GenericDelegateVoid1String log)
		{
			Divers.allEngineClosers.Add(this, new object());
			this.engine = engine;
			// autoCloseBillingEngine is read as minutes; with 30, an engine is closed once its
			// TagDateTime is more than 30 minutes away from now.
			this.ts = TimeSpan.FromMinutes(autoCloseBillingEngine);
            this.log = log;
            // Start the timer immediately after construction, then trigger every 1 minutes
            this.timer = new Timer(OnTimerElapsed);
			this.timer.Change(TimeSpan.Zero, TimeSpan.FromMinutes(1));
			engine.Disposed += Engine_Disposed;
		}

		private void Engine_Disposed(object sender, EventArgs e)
		{
			IEngine engine = (IEngine)sender;
			// The handler is unsubscribed first, and the timer is then disposed so no further
			// ticks are scheduled for the disposed engine.
			engine.Disposed -= Engine_Disposed;

			Divers.allEngineClosers.Remove(this);
			timer?.Dispose();
			timer = null;
			engine = null;
		}

		public void Stop(bool immediate)
		{
            lock (_lock)
            {
                shuttingDown = true;
            }
            Divers.allEngineClosers.Remove(this);
			timer?.Dispose();
			timer = null;
		}
        private void OnTimerElapsed(object sender)
		{
            if (!shuttingDown)
            {
                try
                {
                    lock (_lock)
                    {
                        // Duration makes the gap absolute: with TagDateTime at 10:00 and ts of 30
                        // minutes, the engine is closed on the first tick after 10:30. MinValue
                        // means no time is recorded, and such an engine is never closed. The test
                        // is repeated under lock(engine) so the engine is checked again once its
                        // lock is held.
                        if (engine.TagDateTime != DateTime.MinValue && engine.TagDateTime.Subtract(DateTime.Now).Duration() > ts)
							lock (engine)
							{
							if (engine.TagDateTime != DateTime.MinValue && engine.TagDateTime.Subtract(DateTime.Now).Duration() > ts)
							{
								log($"Closing Engine {engine.DocLockIdent} because inactive for more than {ts.TotalMinutes} minute(s)!");
                                engine.Dispose();
								}
							}
					}
                }
                catch (Exception ex)
                {
                    log("Exception in EngineCloser.OnTimerElapsed of " + engine.DocLockIdent + " \r\n" + ex.ToString());
                }
            }
		}
	}
}
