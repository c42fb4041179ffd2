using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalvaRo.Model
{
    /// <summary>
    /// Converter controlling the format used to serialize a DateTime object.
    /// </summary>
    class DateTimeConverter : IsoDateTimeConverter
    {
        /// <summary>
        /// Millisecond precision with a literal Z. The format itself does not convert the value to
        /// UTC, so a local value is turned to UTC first; one read back is taken as UTC.
        /// </summary>
        public DateTimeConverter()
        {
            this.DateTimeFormat = APIConstants.DateTimeFormat;
            this.DateTimeStyles = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
        }
    }
}
