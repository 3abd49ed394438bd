using System;
using System.Collections.Generic;
using System.Text;

namespace PridaNor.Helpers
{
    public class HoursOfOperation
    {
        public static List<StoreTimes> TheHours { get; set; } = new List<StoreTimes>();

        public HoursOfOperation()
        {
            TheHours = TheHours ?? new List<StoreTimes>();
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

            public DayOfWeek Day { get; protected set; }
            public string OpenTime { get; protected set; }
            public string CloseTime { get; protected set; }
            public string HoursOfOperation()
            {
                return $"{Day} : {OpenTime} to {CloseTime}";
            }

        }
    }
}
