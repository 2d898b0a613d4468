/*
 * Holds a status and a message, both plain text that may be null.
 */
namespace PrilaRen.Drivers.Entities
{
    public class Response
    {
        public string Status { get; set; }
        public string Message { get; set; }
    }
}
