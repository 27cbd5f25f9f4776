/*
 * Records one check of a target node carried out by a tester node: both overlay IDs, the scheduled
 * time and the outcome, marked for the model serializer. The parameterless constructor sets the
 * minimum overlay ID, the default DateTime and an undefined result, so a new instance starts from
 * known values before the serializer assigns its properties.
 */
using System;
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    [ModelSerializable]
    public class BcheckReport
    {
        #region Constructors

        public BcheckReport()
        {
            // Required by deserialization framework.
            TargetNodeId = OverlayId.MinValue;
            TesterNodeId = OverlayId.MinValue;
            ScheduledTime = new DateTime();
            Result = BcheckResult.Undefined;
        }

        public BcheckReport(OverlayId targetNodeId, OverlayId testerNodeId, DateTime scheduledTime, BcheckResult result)
        {
            TargetNodeId = targetNodeId;
            TesterNodeId = testerNodeId;
            ScheduledTime = scheduledTime;
            Result = result;
        }
        #endregion

        #region Properties

        public OverlayId TargetNodeId { get; set; }

        public OverlayId TesterNodeId { get; set; }

        public DateTime ScheduledTime { get; set; }

        public BcheckResult Result { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Puts all four fields on one line for log output.
        /// </summary>
        public override string ToString()
        {
            return String.Format("BcheckReport: target={0} tester={1} scheduledTime={2} result={3}", TargetNodeId, TesterNodeId, ScheduledTime, Result);
        }
        #endregion
    }
}
