using System;
using System.Collections.Generic;
using System.Text;

namespace PridaNor.Helpers
{
    public class HoursOfOperation
    {
        public static List<StoreTimes> TheHours { get; set; }

        public HoursOfOperation()
        {
            TheHours = new List<StoreTimes>();
        }

        public static void Add(StoreTimes newOpsHours)
        {
            if (newOpsHours == null)
            {
                return;
            }
            TheHours.Add(newOpsHours);
        }


        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (var store in TheHours)
            {
                stringBuilder.AppendLine(store.HoursOfOperation());
            }
            return stringBuilder.ToString();
        }


        public class StoreTimes
        {

            public static DayOfWeek Day { get; protected set; }
            public static string OpenTime { get; protected set; }
            public static string CloseTime { get; protected set; }
            public string HoursOfOperation()
            {
                return $"{Day} : {OpenTime} to {CloseTime}";
            }

        }
    }
}
