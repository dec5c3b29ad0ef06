/*
 * Keeps a pausable stopwatch and a pausable countdown, both read in seconds from one clock. An
 * injected clock is used if given, otherwise Stopwatch timestamps.
 */
using System;
using System.Diagnostics;

namespace Norvetra {
    public class TimingSession {
        private Func<double> now;
        private double watchStart;
        private double accumulated;
        private double countStart;
        private double remaining;
        public bool WatchRunning,CountRunning,Completed;
        public TimingSession(Func<double> clock=null) {
            now=clock ?? delegate{return Stopwatch.GetTimestamp()/(double)Stopwatch.Frequency;};
        }
        public double Elapsed=>accumulated+(WatchRunning?now()-watchStart:0);
        public double Remaining=>Math.Max(0,remaining-(CountRunning?now()-countStart:0));
        public void ToggleWatch(){
            // Stopping reads Elapsed while still running, which folds in the current span. For
            // example, start at 10 and stop at 15 gives 5, and 3 seconds after a restart Elapsed
            // is 8.
            if(WatchRunning)accumulated=Elapsed;else watchStart=now();WatchRunning=!WatchRunning;
        }
        public void ResetWatch(){WatchRunning=false;accumulated=0;}
        public void StartCount(double seconds){remaining=seconds;countStart=now();CountRunning=true;Completed=false;}
        public void ToggleCount(){
            if(CountRunning){remaining=Remaining;CountRunning=false;}
            else if(remaining>0){countStart=now();CountRunning=true;}
        }
        public void ResetCount(){CountRunning=false;remaining=0;Completed=false;}
        public bool Tick(){
            // The tick that finds no time left stops the count, so later ticks return false until
            // StartCount runs again.
            if(CountRunning&&Remaining<=0){CountRunning=false;remaining=0;Completed=true;return true;}
            return false;
        }
    }
}
