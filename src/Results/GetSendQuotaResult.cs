#region


#endregion

namespace MailChimpAmazon.SES.Results {
    /// <summary>
    /// Names match the JSON fields. daily_quota is -1 while the account is in the sandbox.
    /// </summary>
    public class GetSendQuotaResult {
        public double daily_quota { get; set; }
        public double max_send_rate { get; set; }
        public double sent_last_24_hours { get; set; }

        public override string ToString() {
            return string.Format("daily_quota: {0}, max_send_rate: {1}, sent_last_24_hours: {2}", daily_quota, max_send_rate, sent_last_24_hours);
        }
    }
}
