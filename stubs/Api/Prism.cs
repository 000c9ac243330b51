// Stand-in for Prism's events and commands (Prism.Events, Prism.Commands), which no reachable
// registry serves: written from the members that the module calls.
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEvent GetEvent<TEvent>() where TEvent : new();
    }

    /// <summary>Hands out one event instance per event type.</summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, object> events = new Dictionary<Type, object>();

        public TEvent GetEvent<TEvent>() where TEvent : new()
        {
            lock (events)
            {
                if (!events.TryGetValue(typeof(TEvent), out var found))
                {
                    found = new TEvent();
                    events.Add(typeof(TEvent), found);
                }
                return (TEvent)found;
            }
        }
    }

    /// <summary>Delivers a published payload to every current subscriber.</summary>
    public class PubSubEvent<TPayload>
    {
        private readonly List<Action<TPayload>> subscribers = new List<Action<TPayload>>();

        /// <summary>
        /// Actions are held by strong reference and no token is returned; Prism holds subscribers
        /// weakly by default and returns a SubscriptionToken.
        /// </summary>
        public void Subscribe(Action<TPayload> action)
        {
            lock (subscribers)
                subscribers.Add(action);
        }

        public void Unsubscribe(Action<TPayload> action)
        {
            lock (subscribers)
                subscribers.Remove(action);
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] current;
            lock (subscribers)
                current = subscribers.ToArray();
            foreach (var subscriber in current)
                subscriber(payload);
        }
    }
}

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        /// <summary>
        /// Null delegates are accepted here, and a null execute fails only when run; Prism's
        /// constructor throws ArgumentNullException.
        /// </summary>
        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute() => execute();

        public bool CanExecute() => canExecute?.Invoke() ?? true;

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        bool ICommand.CanExecute(object parameter) => CanExecute();

        void ICommand.Execute(object parameter) => Execute();
    }
}
