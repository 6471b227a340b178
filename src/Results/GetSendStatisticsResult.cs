/*
 * Holds one statistics data point as read from the service's JSON reply, and formats it as a
 * single line of name and value pairs for printing.
 */
#region


#endregion

namespace MailChimpAmazon.SES.Results {
    /// <summary>
    /// One 15-minute data point. Names match the JSON fields.
    /// </summary>
    public class GetSendStatisticsResult {
        /// <summary>
        /// The time stays the reply's text and is not parsed; the stub server writes it as
        /// yyyy-MM-dd HH:mm:ss.
        /// </summary>
        public string timestamp { get; set; }
        public long delivery_attempts { get; set; }
        public long bounces { get; set; }
        public long complaints { get; set; }
        public long rejects { get; set; }

        public override string ToString() {
            return string.Format("timestamp: {0}, delivery_attempts: {1}, bounces: {2}, complaints: {3}, rejects: {4}", timestamp, delivery_attempts, bounces, complaints, rejects);
        }
    }
}
