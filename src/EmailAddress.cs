/*
 * Name and address pair that SendEmail reads for the sender and each recipient.
 */
namespace MailChimpAmazon.SES {
    public class EmailAddress {
        /// <summary>
        /// Both arguments default to null, so an empty instance can be filled later through the
        /// properties.
        /// </summary>
        public EmailAddress(string name = null, string email = null) {
            Name = name;
            Email = email;
        }

        public string Name { get; set; }
        public string Email { get; set; }

        public override string ToString() {
            return string.Format("Name: {0}, Email: {1}", Name, Email);
        }
    }
}
