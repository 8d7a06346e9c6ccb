/*
 * Ties one alert type code to a notification event.
 */
namespace EDMs
{
    public partial class tbl_NotificationEvents_AlertTypes
    {
        public int NotificationEventId { get; set; }
        public int AlertType { get; set; }
    }
}
