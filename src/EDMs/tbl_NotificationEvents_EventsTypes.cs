/*
 * Ties one event type code to a notification event.
 */
namespace EDMs
{
    public partial class tbl_NotificationEvents_EventsTypes
    {
        public int NotificationEventId { get; set; }
        public int EventType { get; set; }
    }
}
