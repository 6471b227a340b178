/*
 * Exception thrown by SesApi when a response carries an inner exception, kept as the cause.
 */
#region

using System;

#endregion

namespace MailChimpAmazon.SES {
    public class ApiException : Exception {
        public ApiException(string msg, Exception e) : base(msg, e) { }
    }
}
