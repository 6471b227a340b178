/*
 * Holds a send response; SendEmail rewrites status and msg when aws_code is Throttling or
 * MessageRejected, instead of raising an error.
 */
#region


#endregion

namespace MailChimpAmazon.SES.Results {
    public class SendEmailResult {
        public string message_id { get; set; }
        public string aws_code { get; set; }
        public string msg { get; set; }
        public string status { get; set; }

        public override string ToString() {
            return string.Format("message_id: {0}, aws_code: {1}, msg: {2}, status: {3}", message_id, aws_code, msg, status);
        }
    }
}
