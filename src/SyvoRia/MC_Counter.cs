/*
 * Times an operation in milliseconds using Environment.TickCount, keeps named checkpoints as
 * offsets from the start, and writes the total and each checkpoint's timings through MC_Logger in
 * LogTimer. The constructor calls Start, so a counter runs from the moment it is created. Stop
 * must be called before LogTimer, or the logged total is zero or comes from an earlier Stop.
 */
using System;
using System.Collections.Generic;

namespace SyvoRia
{
    public class MC_Counter
    {
        private int   startTime;
        private int   endTime;
        private int   totalElapsedTime;
        public int TotalElapsedTime 
        {
            get
            {
                return totalElapsedTime;
            }
        }
        private string name = "";

        struct CheckPointData
        {
            public string name;
            public int offsetFromStart;
        };
        private List<CheckPointData> checkPoints = new List<CheckPointData>();

        // public methods
        public MC_Counter(string name)
        {
            this.name = name;
            Start();
        }
        public void Start()
        {
            startTime = System.Environment.TickCount;
        }
        public void Stop()
        {
            endTime = System.Environment.TickCount;
            // In C#'s default unchecked context this difference stays correct even if TickCount
            // wrapped between Start and Stop.
            totalElapsedTime = endTime - startTime;
        }
        public void CheckPoint(string name)
        {
            if (startTime != 0)
            {
                CheckPointData data;
                // Offsets are measured from the latest Start, not from the previous checkpoint.
                data.offsetFromStart = System.Environment.TickCount - startTime;
                data.name            = name;
                checkPoints.Add(data);
            }
        }
        public void LogTimer()
        {
            string str = String.Format("Counter [{0}] statistics:\r\n\tTotal Time: {1} ms",
                name, totalElapsedTime);
            MC_Logger.logit(str);

            int prevTime = 0;
            foreach (CheckPointData data in checkPoints)
            {
                int timeFromStart     = data.offsetFromStart;
                // prevTime starts at 0, so checkpoints at 120 ms and 300 ms log 120/120 and
                // 300/180.
                int timeFromPrevPoint = data.offsetFromStart - prevTime;

                str = "CheckPoint [" + data.name + "]. " +
                      "Time from start: " + timeFromStart.ToString() + " ms. " +
                      "Time from previous: " + timeFromPrevPoint.ToString() + " ms.";
                MC_Logger.logit(str);
                prevTime = data.offsetFromStart;
            }
        }
    }
}
