/*
 * Data holder that carries one expiry date as plain text.
 */
namespace RalleZa.Views
{
    public class ValidateResponse
    {
        /// <summary>
        /// Stored as an unparsed string; null until assigned.
        /// </summary>
        public string expiry_date { get; set; }
    }
}
