/*
 * Carries the verified sender addresses read from the reply, and ToString prints them on one line,
 * joined by a comma and a space.
 */
#region

using System.Collections.Generic;

#endregion

namespace MailChimpAmazon.SES.Results {
    /// <summary>
    /// Names match the JSON fields.
    /// </summary>
    public class ListVerifiedEmailAddressesResult {
        public List<string> email_addresses { get; set; }

        public override string ToString() {
            return string.Format("email_addresses: {0}", string.Join(", ", email_addresses));
        }
    }
}
