using System;

namespace RaceAbsLogic.ImportFiles
{
    /// <summary>
    /// The result of the last delivery or parameter check: the checked file's header and what the
    /// check found.
    /// </summary>
    public class IntegrityHeader
    {
        private static readonly IntegrityHeader _instance = new IntegrityHeader();

        private IntegrityHeader()
        {
        }

        public static IntegrityHeader GetInstance()
        {
            return _instance;
        }

        /// <summary>The licence the checked file was created under.</summary>
        public string License { get; set; }

        public string CustomerName { get; set; }

        public DateTime Date { get; set; }

        public string Comment { get; set; }

        /// <summary>Whether the check ran against the unit or offline, as text.</summary>
        public string ConnectionState { get; set; }

        /// <summary>The check's verdict as text.</summary>
        public string Verification { get; set; }

        public DeliveryCheckResult DeliverCheckResult { get; set; }

        public DeliveryCheckResult ParameterCheckResult { get; set; }

        /// <summary>The delivery report that is written beside the checked file.</summary>
        public string DeliveryCheckString { get; set; }

        /// <summary>The unit's bar code, which names the delivery report.</summary>
        public string BarCode { get; set; }
    }
}
