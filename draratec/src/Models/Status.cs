/*
 * Room and connection states used by ChatStatus messages.
 */
namespace draratec.Models
{
    public enum Status
    {
        /// <summary>
        /// Values run from 0 (Init) to 11 (Unlook) in declaration order.
        /// </summary>
        Init,
        Declined,
        Authenticated,
        Joined,
        Found,
        NotFound,
        Created,
        Join,
        Delete,
        Leave,
        Look,
        Unlook
    }
}
