using System;
using System.Globalization;

namespace SlimMath
{
    public class ClassDates
    {
        /// <summary>
        /// The date alone as yyyyMMdd, which SQL Server reads the same under any language setting.
        /// </summary>
        public string ConvertDateToSqlDate(DateTime Date)
        {
            return Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }
    }
}
