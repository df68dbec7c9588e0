/*
 * Progress type and base class shared by firmware programmers. MyProgress receives the reports,
 * and setting Progress as a percentage sends one report with the current Status. Example: setting
 * Progress to 45 reports 0.45, and a null Status is sent as an empty string.
 */
using System;

namespace MideVik.Firmware
{   
    public class FirmwareProgress
    {
        public string Status;
        public double Progress;
    }

    public class Programmer
    {
        public IProgress<FirmwareProgress> MyProgress { get; set; }

        /// <summary>
        /// A public field, so subclasses such as OtaProgrammer set it directly; IsBusy reads and
        /// writes the same value.
        /// </summary>
        public bool isBusy;
        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
            set
            {
                isBusy = value;
            }
        }

        private string status;
        public string Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
            }
        }

        private int progress;
        public int Progress
        {
            get
            {
                return progress;
            }
            set
            {
                progress = value;
                MyProgress?.Report(new FirmwareProgress
                {
                    Status = Status ?? "",
                    Progress = progress / 100f
                });
            }
        }
    }

}
