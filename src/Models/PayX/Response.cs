/*
 * Holds one response: integer status and status code, text fields for status, printer state and
 * error, and a nested Transaction.
 */
using WelraRix.Eftpos.PayXCloudLink.Extensions;

namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    public class Response
    {
        public int Status { get; set; }
        /// <summary>
        /// IsCancelable is text rather than a bool, so callers compare strings.
        /// </summary>
        public string IsCancelable    { get; set; } 
        public Transaction Transaction   { get; set; } 
        public string StatusText   { get; set; } 
        public string PrinterStatus   { get; set; } 
        public string ErrMessage   { get; set; } 
        public int StatusCode   { get; set; }
    }



}
