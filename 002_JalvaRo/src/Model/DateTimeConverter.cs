using System;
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
        /// UTC.
        /// </summary>
        public DateTimeConverter()
        {
            this.DateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";
        }
    }
}
