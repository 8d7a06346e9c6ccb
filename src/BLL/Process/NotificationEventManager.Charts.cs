using BLL.Log;

namespace BLL.Process.NotificationMnagaer
{
    /// <summary>
    /// Event notifications of charts: rules registered on a chart (ObjectType.Chart) watch its
    /// events.
    /// </summary>
    public partial class NotificationEventManager
    {
        /// <summary>
        /// The events of a chart: its structure (chart type) changed, its settings changed, it
        /// was switched on, it was switched off.
        /// </summary>
        public enum Event
        {
            EditChartEvent = 1,
            EditChartDetailEvent = 2,
            ChartUnDisabled = 3,
            ChartDisabled = 4
        }

        /// <summary>
        /// The message of an event of a chart.
        /// </summary>
        public class GetChartMessage : IGetMesssage
        {
            private readonly Chart chart;

            public GetChartMessage(Chart chart)
            {
                this.chart = chart;
            }

            public MessageInfo GetMessage(int alertType) => new MessageInfo { title = "تغییر نمودار", content = $"نمودار «{chart?.Name}» تغییر کرد", chartId = chart?.Id ?? 0 };
        }

        public void notifyEvent(int chartId, Event chartEvent, GetChartMessage message, LogManager.RouteInfo routeInfo)
        {
            notifyEvent(chartId, (int)chartEvent, message, routeInfo);
        }

        /// <summary>
        /// Tells, by the rules registered on the chart (or on every chart, ObjectId 0) that watch
        /// the event, their users and the members of their roles.
        /// </summary>
        public void notifyEvent(int chartId, int eventType, GetChartMessage message, LogManager.RouteInfo routeInfo)
        {
            notifyEvent(ObjectType.Chart, chartId, eventType, message, routeInfo);
        }
    }
}
