/*
 * Edits a node's bandwidth and business-hours settings. The constructor marks Monday to Friday as
 * business days and builds the two dropdown lists. LoadFromNode copies the node's business days
 * over those defaults and may seed default speeds. SaveToNode writes the speeds, the day mask and
 * the start and end times back before handing the node to the base class. GetBusinessDays and
 * SetBusinessDays convert between the seven day flags and one ThrottleDayOfWeek mask, so a load
 * followed by a save keeps the same days.
 */
using Velvarel.Node.Api;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Mvc;
using Velvarel.Node.Web.Utility;

namespace Velvarel.Node.Web.Models
{
    public class EnvironmentModel : MasterViewModel
    {
        public EnvironmentModel()
        {
            // Weekdays default to business days and the weekend flags stay false; SetBusinessDays
            // replaces all seven when a node is loaded.
            MondayIsBusinessDay    = true;
            TuesdayIsBusinessDay   = true;
            WednesdayIsBusinessDay = true;
            ThursdayIsBusinessDay  = true;
            FridayIsBusinessDay    = true;

            // Each entry's value is the enum's integer, while AmPm below uses the name. The
            // projection runs lazily, so new SelectListItem objects are built on every
            // enumeration.
            KbpsOrMbps = from TransferSpeedSuffix e in System.Enum.GetValues(typeof(TransferSpeedSuffix))
                            select new SelectListItem { Text = e.ToString(), Value = ((int)e).ToString() };

            AmPm = from Meridiem e in System.Enum.GetValues(typeof(Meridiem))
                      select new SelectListItem { Text = e.ToString(), Value = e.ToString() };
        }

        public IEnumerable<SelectListItem> AmPm { get; private set; }

        public bool SundayIsBusinessDay { get; set; }

        public bool MondayIsBusinessDay { get; set; }

        public bool TuesdayIsBusinessDay { get; set; }

        public bool WednesdayIsBusinessDay { get; set; }

        public bool ThursdayIsBusinessDay { get; set; }

        public bool FridayIsBusinessDay { get; set; }

        public bool SaturdayIsBusinessDay { get; set; }

        public IEnumerable<SelectListItem> KbpsOrMbps { get; private set; }

        public void LoadFromNode(Velvarel.Node.Api.Node node, int completedStep, bool isOobe)
        {
            LoadFromNode(node, "environment", completedStep, isOobe);
            string label = IsSyncEnabled ? Resources._.Folders : Resources._.Contribution;
            ButtonLabel = isOobe ? string.Format("{0}: {1}", Resources._.Step3, label) : Resources._.Apply;

            // Overwrites the constructor's weekday defaults with the node's stored mask.
            SetBusinessDays(node.SyncService.BusinessDays);

            // Seeds 5 for download and 1 for upload only for a new node whose stored capacities
            // are both zero; if either is non-zero, the display speeds are left as they are.
            if (node.IsNew && node.NodeSettings.UploadBandwidthCapacity == 0 && node.NodeSettings.DownloadBandwidthCapacity == 0)
            {
                DownloadSpeedDisplay = double.Parse("5");
                UploadSpeedDisplay = double.Parse("1");
            }
        }

        public override void SaveToNode(Velvarel.Node.Api.Node node)
        {
            node.DownloadBandwidthCapacity = DownloadSpeed;
            node.UploadBandwidthCapacity = UploadSpeed;

            // These setttings aren't use anymore. This is to replicate what happens in the OOBE.
            node.SyncService.BusinessHoursDownloadBandwidth = 0;
            node.SyncService.OffHoursDownloadBandwidth = 0;
            node.SyncService.BusinessHoursUploadBandwidth = 0;
            node.SyncService.OffHoursUploadBandwidth = 0;

            node.SyncService.BusinessDays = GetBusinessDays();
            // Anchors the time of day on the minimum date, so only the time part matters; a Time
            // of 9:30 gives that date at 09:30.
            node.SyncService.BusinessHourStartTime = new System.DateTime(1, 1, 1).Add(BusinessHoursStart.Time);
            node.SyncService.BusinessHoursEndTime = new System.DateTime(1, 1, 1).Add(BusinessHoursEnd.Time);

            base.SaveToNode(node);
        }

        private ThrottleDayOfWeek GetBusinessDays()
        {
            // Starts from None and ORs in one flag per checked day. The defaults give
            // Monday|Tuesday|Wednesday|Thursday|Friday, and with no day checked the result is
            // None.
            ThrottleDayOfWeek businessDays = ThrottleDayOfWeek.None;

            if (SundayIsBusinessDay)    { businessDays |= ThrottleDayOfWeek.Sunday; }
            if (MondayIsBusinessDay)    { businessDays |= ThrottleDayOfWeek.Monday; }
            if (TuesdayIsBusinessDay)   { businessDays |= ThrottleDayOfWeek.Tuesday; }
            if (WednesdayIsBusinessDay) { businessDays |= ThrottleDayOfWeek.Wednesday; }
            if (ThursdayIsBusinessDay)  { businessDays |= ThrottleDayOfWeek.Thursday; }
            if (FridayIsBusinessDay)    { businessDays |= ThrottleDayOfWeek.Friday; }
            if (SaturdayIsBusinessDay)  { businessDays |= ThrottleDayOfWeek.Saturday; }
            return businessDays;
        }

        private void SetBusinessDays(ThrottleDayOfWeek businessDays)
        {
            // Each day is true only when its bit is set in the mask; a mask of Saturday|Sunday
            // sets just those two and clears the five weekdays.
            SundayIsBusinessDay    = (businessDays & ThrottleDayOfWeek.Sunday)    == ThrottleDayOfWeek.Sunday;
            MondayIsBusinessDay    = (businessDays & ThrottleDayOfWeek.Monday)    == ThrottleDayOfWeek.Monday;
            TuesdayIsBusinessDay   = (businessDays & ThrottleDayOfWeek.Tuesday)   == ThrottleDayOfWeek.Tuesday;
            WednesdayIsBusinessDay = (businessDays & ThrottleDayOfWeek.Wednesday) == ThrottleDayOfWeek.Wednesday;
            ThursdayIsBusinessDay  = (businessDays & ThrottleDayOfWeek.Thursday)  == ThrottleDayOfWeek.Thursday;
            FridayIsBusinessDay    = (businessDays & ThrottleDayOfWeek.Friday)    == ThrottleDayOfWeek.Friday;
            SaturdayIsBusinessDay  = (businessDays & ThrottleDayOfWeek.Saturday)  == ThrottleDayOfWeek.Saturday;
        }
    }
}
