/*
 * Accumulates byte counts into fixed time windows and appends one line per non-empty window to a
 * log file. Each log call adds to the running total until the current time reaches stopClock. The
 * first call after that flushes the old total, stamped with the window's end, and starts a new
 * window holding only that call's bytes.
 */
using System;
using System.IO;

namespace SecmuxServer;

public class ActivityLogger
{    
    public static int BASE_INTERVAL = 5;
    private DateTime stopClock;
    private int interval;
    private int acc = 0;
    private string logFileName = "";

    public ActivityLogger(string logFileName, int interval)
    {
        this.logFileName = logFileName;
        this.interval = interval;
        var dt = DateTime.Now;
        stopClock = getNewStopClock();
        Console.WriteLine("ActivityLogger: Created " + dt.Hour + ":" + dt.Minute);
    }

    public void log(int inputLength)
    {
        var dt = DateTime.Now;
        if (isClockCurrent(dt))
        {
            acc += inputLength;
        } else
        {
            // The entry is stamped with the old stopClock, so the flush must happen before
            // stopClock is replaced.
            writeFile();
            stopClock = getNewStopClock();
            acc = inputLength;
        }
        Console.WriteLine("ActivityLogger: acc=" + acc + ", clock=" + stopClock.ToString("yyyy-MM-dd HH:mm"));
    }

    private bool isClockCurrent(DateTime currentDateTime)
    {
        return currentDateTime < stopClock;
    }

    public void writeFile()
    {
        if(acc == 0)
        {
            return;
        }
        var dtString = stopClock.ToString("yyyy-MM-dd HH:mm") + ":00";
        var entry = dtString + ", " + acc + "B";
        using StreamWriter outputFile = File.AppendText(logFileName);
        outputFile.WriteLine(entry);
        Console.WriteLine("ActivityLogger: writing to log.");
        acc = 0;
    }

    private DateTime getNewStopClock()
    {
        // Adds interval minutes, then rounds up to the next whole minute. At 10:00:20 with
        // interval 5, this gives 10:05:20 plus 40 seconds, which is 10:06:00. A time already on
        // second 0 gets a full 60 seconds added. Milliseconds are not cleared.
        var dt = DateTime.Now.AddMinutes(interval);
        var seconds = 60 - dt.Second;
        dt = dt.AddSeconds(seconds);
        return dt;
    }
}
