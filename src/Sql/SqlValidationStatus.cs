/*
 * Holds one validation result: the status code and an optional message.
 */
namespace ZalteVik.Sql
{
    public class SqlValidationStatus
    {
        public SqlStatusCode StatusCode { get; set; }
        public string StatusString { get; set; }
    }
}
