using System;

namespace Free_Ringtone_Maker
{
    /// <summary>
    /// Holds a marked segment as start and end times plus an integer minimum and maximum, all set
    /// at once by the constructor.
    /// </summary>
    public class SplitMarkedPoint
    {
        public DateTime startPoint;
        public DateTime endPoint;
        public int minvalue = 0;
        public int maxvalue = 0;

        public SplitMarkedPoint(DateTime d1,DateTime d2,int min,int max)
        {
            startPoint = d1;
            endPoint = d2;
            minvalue = min;
            maxvalue = max;
        }
    }
}
