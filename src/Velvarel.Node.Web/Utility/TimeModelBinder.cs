/*
 * Builds a TimeModel from posted values named after the model with ".Period" and ".TimeString"
 * suffixes, and records any problems under the "Time" key. The text is parsed as a time span and a
 * 12 o'clock hour is folded to zero. Twelve hours are added when the period is PM, and the sum is
 * assigned through TimeModel.Time.
 */
using System;
using System.Web.Mvc;
using Velvarel.Node.Web.Models;

namespace Velvarel.Node.Web.Utility
{
    /// <summary>
    /// Class is responsible for binding the time data from the
    /// UI with that of the time data model
    /// </summary>
    public class TimeModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            ValueProviderResult timePeriod = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + ".Period");
            ValueProviderResult timeString = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + ".TimeString");
            var timePeriodValue = Meridiem.AM;
            var timeValue = new TimeSpan();
            if (String.IsNullOrEmpty(((string) timeString.ConvertTo(typeof (string))).Trim()))
                bindingContext.ModelState.AddModelError("Time", "Time cannot be blank");

            if (!TimeSpan.TryParse((string) timeString.ConvertTo(typeof (string)), out timeValue))
                bindingContext.ModelState.AddModelError("Time", "Time is not valid");
            // Hours of 13 or more are flagged, but binding goes on and a model is still returned.
            if (timeValue.Hours >= 13)
                bindingContext.ModelState.AddModelError("Time", "Time is not valid");
            if (timeValue.Hours == 12)
                timeValue = timeValue.Add(TimeSpan.FromHours(-12));

            timePeriodValue = (Meridiem)Enum.Parse(typeof(Meridiem), (string)timePeriod.ConvertTo(typeof(string)));

            // For example, "12:15" with PM becomes 0:15, then 0:15 plus 12 hours gives 12:15.
            return new TimeModel
                       {
                           Time = timeValue.Add(TimeSpan.FromHours((int)timePeriodValue == (int)Meridiem.AM ? 0 : 12))
                       };
        }
    }
}
