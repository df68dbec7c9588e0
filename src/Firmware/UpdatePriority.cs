/*
 * String-valued priority levels, with CheckPriority picking the highest level named by either an
 * application priority or a bootloader priority.
 */
namespace MideVik.Firmware
{
    public class UpdatePriority
    {
        private UpdatePriority(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }

        /// <summary>
        /// Each static property returns a new instance, so levels must be compared by Value or the
        /// Is methods, not by reference.
        /// </summary>
        public static UpdatePriority Critical
        {
            get { return new UpdatePriority("critical"); }
        }

        public static UpdatePriority Important
        {
            get { return new UpdatePriority("important"); }
        }

        public static UpdatePriority Normal
        {
            get { return new UpdatePriority("normal"); }
        }

        public static UpdatePriority Unknown
        {
            get { return new UpdatePriority("unknown"); }
        }

        public static UpdatePriority Optional
        {
            get { return new UpdatePriority("optional"); }
        }

        public bool IsCritical()
        {
            return Value == "critical";
        }

        public bool IsImportant()
        {
            return Value == "important";
        }


        public bool IsNormal()
        {
            return Value == "normal";
        }

        /// <summary>
        /// Checks critical, then important, then normal, in either argument; anything else,
        /// including optional, gives Unknown. Example: normal and important give Important.
        /// Matching is case-sensitive, and both arguments must be non-null because Equals is called
        /// on each.
        /// </summary>
        public static UpdatePriority CheckPriority(string applicationPriority, string bootloaderPriority)
        {
            if (applicationPriority.Equals(Critical.Value) || bootloaderPriority.Equals(Critical.Value))
            {
                return Critical;
            }

            if (applicationPriority.Equals(Important.Value) || bootloaderPriority.Equals(Important.Value))
            {
                return Important;
            }

            if (applicationPriority.Equals(Normal.Value) || bootloaderPriority.Equals(Normal.Value))
            {
                return Normal;
            }

            return Unknown;
        }

    }
}
