using System.Data;

namespace Example
{
    /// <summary>
    /// Subscriptions, and the notifications queued for them.
    /// </summary>
    public class SubscriptionsDataSet : DataSet
    {
        public SubscriptionsDataSet()
        {
            DataTable subscription = Tables.Add("Subscription");
            subscription.PrimaryKey = new[] { subscription.Columns.Add("Id", typeof(int)) };
            subscription.Columns.Add("NotifyTo", typeof(string));
            DataTable notification = Tables.Add("Notification");
            notification.PrimaryKey = new[] { notification.Columns.Add("Id", typeof(int)) };
            notification.Columns.Add("SubscriptionId", typeof(int));
            notification.Columns.Add("Body", typeof(string));
        }
    }

    /// <summary>
    /// The subscriptions whose Id lies between two values, and their notifications.
    /// </summary>
    public class SubscriptionRangeDataSet : SubscriptionsDataSet
    {
    }
}
