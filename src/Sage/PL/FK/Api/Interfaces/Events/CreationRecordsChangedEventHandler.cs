/*
 * A Prism publish/subscribe event signalling that creation records changed; its arguments carry
 * only the publishing object.
 */
using Prism.Events;

namespace Sage.PL.FK.Api.Interfaces.Events
{
    public class CreationRecordsChangedEventHandler : PubSubEvent<CreationRecordsChangedArgs>
    {
    }

    public class CreationRecordsChangedArgs
    {
        public object Sender { get; }

        public CreationRecordsChangedArgs(object sender)
        {
            this.Sender = sender;
        }
    }
}
