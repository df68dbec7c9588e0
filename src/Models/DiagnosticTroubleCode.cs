/*
 * One diagnostic trouble code, with a numeric index and short and long descriptions in plain and
 * tank variants. When the device's TankEnabled is true, Title and Desc pick the tank variant but
 * fall back to the plain text when the tank text is null or empty. IsDormant, IsActive and
 * IsExpanded notify on every set. The description strings and Index do not notify.
 */
using MideVik.Controllers;

namespace MideVik.Models
{
    public class DiagnosticTroubleCode : BaseModel
    {
        // static collection of troubles for this device
        public static List<DiagnosticTroubleCode> TroubleCodes { get; set; }

        public DiagnosticTroubleCode(byte index, string shortDescription, string shortDescriptionTank,
            string longDescription, string longDescriptionTank)
        {
            Index = index;
            ShortDescription = shortDescription;
            ShortDescriptionTank = shortDescriptionTank;
            LongDescription = longDescription;
            LongDescriptionTank = longDescriptionTank;
        }

        /// <summary>
        /// Formats the index in decimal after '#', so Index 7 gives "#7".
        /// </summary>
        public string Identifier => $"#{Index:D}";

        public byte Index { get; set; }

        public string ShortDescription { get; set; }
        public string ShortDescriptionTank { get; set; }
        public string LongDescription { get; set; }
        public string LongDescriptionTank { get; set; }

        private bool isDormant;
        public bool IsDormant
        {
            get => isDormant;
            set
            {
                isDormant = value;
                OnPropertyChanged(nameof(IsDormant));
            }
        }

        private bool isActive;
        public bool IsActive
        {
            get => isActive;
            set
            {
                isActive = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }

        private bool isExpanded;
        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        /// <summary>
        /// Appends a space and Identifier to the chosen short text, for example "text #7". String
        /// concatenation treats a null text as empty, so a missing description gives " #7".
        /// </summary>
        public string Title(MideVikDevice mideVik)
        {
            return mideVik.TankEnabled
                ? (string.IsNullOrEmpty(ShortDescriptionTank) ? ShortDescription : ShortDescriptionTank) + " " + Identifier
                : ShortDescription + " " + Identifier;
        }

        /// <summary>
        /// Picks the chosen long text the same way. It returns "" rather than null when that text
        /// is missing.
        /// </summary>
        public string Desc(MideVikDevice mideVik)
        {
            return mideVik.TankEnabled ?
                (string.IsNullOrEmpty(LongDescriptionTank) ? LongDescription : LongDescriptionTank) ?? ""
                : LongDescription ?? "";
        }
    }
}
